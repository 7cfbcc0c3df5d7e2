using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.Drawing;

using System.Drawing.Imaging;

using System.Drawing.Printing;

using System.IO;

using System.Linq;


using System.Security.Cryptography;

using System.Text;

using System.Text.RegularExpressions;

using System.Threading.Tasks;

using System.Runtime.InteropServices;

using System.Web.Script.Serialization;

using System.Windows.Forms;

using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;



namespace CyveRel.Station

{
    internal sealed partial class StationForm : Form

    {

        /// <summary>
        /// Shows a modal grid with one zoomed preview and one button per theme, in four equal
        /// columns. It returns the chosen theme, or null when the dialog is cancelled or closed
        /// another way. themes and previews are paired by index, so previews needs at least
        /// themes.Length entries.
        /// </summary>
        private ReadyTheme ShowReadyThemePicker(ReadyTheme[] themes, IList<Image> previews, Form owner)

        {

            // CreateStationDialog hands back the body and actions panels to fill, and the finally
            // block disposes the card however the dialog ends.
            var card = CreateStationDialog("Готовые макеты", out var body, out var actions);

            try

            {

                card.ClientSize = new Size(660, 420);

                var grid = new TableLayoutPanel {

                    Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2,

                    Margin = Padding.Empty

                };

                // Four columns of 25% each; row 0 takes the remaining height for previews and row
                // 1 sizes itself to the buttons.
                for (var column = 0; column < 4; column++)

                    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                // The click delegates below write this; it stays null unless a theme button was
                // pressed.
                ReadyTheme selected = null;

                for (var index = 0; index < themes.Length; index++)

                {

                    // A local declared per iteration, so each click delegate captures its own
                    // theme and not the shared loop index.
                    var theme = themes[index];

                    grid.Controls.Add(new PictureBox {

                        Dock = DockStyle.Fill, Image = previews[index],

                        SizeMode = PictureBoxSizeMode.Zoom,

                        Margin = new Padding(4, 4, 4, 8), AccessibleName = theme.name

                    }, index, 0);

                    var choose = new StationButton {

                        Text = theme.name, Dock = DockStyle.Fill, AutoSize = true,

                        Compact = true, Margin = new Padding(4)

                    };

                    // Setting DialogResult on the modal card closes it, so ShowDialog returns OK
                    // with selected already set.
                    choose.Click += delegate { selected = theme; card.DialogResult = DialogResult.OK; };

                    grid.Controls.Add(choose, index, 1);

                }

                body.Controls.Add(grid);

                var cancel = new StationButton { Text = T("Отмена"), AutoSize = true, DialogResult = DialogResult.Cancel };

                actions.Controls.Add(cancel);

                card.CancelButton = cancel;

                // Declares 96-DPI design dimensions so autoscaling adjusts the added controls,
                // then performs the pending layout before the dialog is shown.
                card.AutoScaleDimensions = new SizeF(96F, 96F);

                card.ResumeLayout(true);

                // Only an OK result returns the theme; the Cancel button, Escape and the close box
                // all give null.
                return card.ShowDialog(owner) == DialogResult.OK ? selected : null;

            }

            finally { if (card != null) card.Dispose(); }

        }

        /// <summary>
        /// The guide button opens the wizard; the inline five-step dialog in LaunchGuideClickLegacy
        /// is not wired here.
        /// </summary>
        private void LaunchGuideClick(object sender, EventArgs args) { ShowWizard(false); }

        /// <summary>
        /// Builds a five-step guide (step 0 to 4) whose Next and Back buttons move step and call
        /// showPage to rebuild the caption, description and per-step action buttons. showPage takes
        /// page text from the step-th control named guideTitle and guideDescription found anywhere
        /// under the card, so the card must contain one of each per step.
        /// </summary>
        private void LaunchGuideClickLegacy(object sender, EventArgs args)

        {

            var card = CreateStationDialog("Подготовка к первой печати", out var body, out var actions);

            try

            {

                var close = new StationButton { Text = T("Закрыть"), AutoSize = true, DialogResult = DialogResult.Cancel };

                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };

                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                body.Controls.Add(layout);

                // Starts empty; showPage fills it on every page change.
                var caption = DialogLine(""); caption.Font = new Font("Segoe UI Semibold", 11F);

                var description = new Label {

                    Dock = DockStyle.Fill, ForeColor = StationPalette.Muted,

                    AutoEllipsis = true, Margin = new Padding(0, 8, 0, 8),

                    UseMnemonic = false

                };

                var guideActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };

                layout.Controls.Add(caption, 0, 0);

                layout.Controls.Add(description, 0, 1);

                layout.Controls.Add(guideActions, 0, 2);

                var next = new StationButton { Text = T("Далее"), AutoSize = true, Primary = true, Name = "guideNext" };

                var back = new StationButton { Text = T("Назад"), AutoSize = true, Name = "guideBack" };

                actions.Controls.Add(next);

                actions.Controls.Add(back);

                actions.Controls.Add(close);

                card.CancelButton = close;

                // Looks the printer up by the combo's displayed text; null when nothing is
                // selected or no printer has that name.
                var selectedPrinter = Array.Find(printers, item => item.name == Convert.ToString(printer.SelectedItem));

                // The paper-check box only applies to a non-virtual printer with a paper size
                // chosen; otherwise it is disabled and starts unchecked.
                var physicalPaper = selectedPrinter != null && !selectedPrinter.isVirtual && paper.SelectedItem != null;

                var verified = new CheckBox {

                    Text = T("Бумажный тестовый отпечаток проверен"),

                    AutoSize = true, Enabled = physicalPaper,

                    Margin = new Padding(0, 8, 0, 0)

                };

                // A hash of the saved print settings. The box starts checked only when the
                // registry holds this same hash, so changing printer, paper, scale mode or offsets
                // clears an earlier verification.
                var profile = PrintProfileKey();

                using (var state = Registry.CurrentUser.OpenSubKey("Software\\CyveRel\\PrintStation"))

                    verified.Checked = physicalPaper && state != null

                        && Convert.ToString(state.GetValue("VerifiedPrintProfile", "")) == profile;

                // Each toggle writes to the registry at once, storing the profile hash when
                // checked and an empty string when unchecked.
                verified.CheckedChanged += delegate {

                    using (var state = Registry.CurrentUser.CreateSubKey("Software\\CyveRel\\PrintStation"))

                        state.SetValue("VerifiedPrintProfile", verified.Checked ? profile : "");

                };

                var eventChoice = new StationComboBox {

                    Compact = true, Width = 480, Margin = Padding.Empty,

                    AccessibleName = T("Мероприятие для печати")

                };

                // Copies every campaign except the entry with an empty key, which is the "all
                // shoots" entry added by sync.
                foreach (CampaignOption item in campaignFilter.Items)

                    if (!string.IsNullOrEmpty(item.Key)) eventChoice.Items.Add(item);

                // Defaults to the first campaign, then prefers the main filter's current choice
                // when it is a real campaign.
                if (eventChoice.Items.Count > 0) eventChoice.SelectedIndex = 0;

                if (campaignFilter.SelectedItem is CampaignOption current

                    && !string.IsNullOrEmpty(current.Key))

                    eventChoice.SelectedItem = current;

                // Pushes the guide's chosen event into the main filter, then brings the main
                // window forward maximized and switches section.
                Action selectEvent = delegate {

                    if (eventChoice.SelectedItem != null) campaignFilter.SelectedItem = eventChoice.SelectedItem;

                    Activate();

                    WindowState = FormWindowState.Maximized;

                    SelectSection(true);

                };

                // Shared by every closure below and kept in 0..4 by the clamps on Next and Back.
                int step = 0;

                Action showPage = null;

                // Each page button first sets OK, which closes the guide, then runs its own
                // handler, which may set None to keep the guide open. Only the step-4 button is
                // drawn as primary.
                Action<string, EventHandler> action = delegate (string text, EventHandler click) {

                    var item = new StationButton { Text = text, Primary = step == 4, AutoSize = true, Margin = new Padding(0, 4, 0, 4) };

                    // The OK handler is added before the step's own handler, so the step handler
                    // runs second and can override it with None.
                    item.Click += delegate { card.DialogResult = DialogResult.OK; }; item.Click += click;

                    guideActions.Controls.Add(item);

                };

                showPage = delegate {

                    // Clear removes the previous page's controls without disposing them, which
                    // lets verified and eventChoice be re-added on later pages.
                    guideActions.Controls.Clear();

                    // The regex removes a leading number, dot and spaces from the title, so a
                    // title "3. Paper" on step 2 becomes "Paper" after the "Step 3 of 5." prefix.
                    caption.Text = T("Шаг ") + (step + 1) + T(" из 5. ") + Regex.Replace(

                        card.Controls.Find("guideTitle", true)[step].Text, @"^\d+\.\s+", "");

                    description.Text = card.Controls.Find("guideDescription", true)[step].Text;

                    // Back is hidden on the first page and Next on the last, where the close
                    // button is relabelled as done.
                    back.Visible = step > 0; next.Visible = step < 4; close.Text = step == 4 ? T("Готово") : T("Закрыть");

                    if (step == 0) action(T("Открыть Автоматизацию"), delegate { SelectSection(false); });

                    else if (step == 1) action(selectedPrinter == null ? T("Выбрать принтер") : T("Принтер выбран: ") + selectedPrinter.name, delegate { SelectSection(false); });

                    else if (step == 2) action(T("Открыть согласованную бумагу"), delegate { OpenPrintPaperPicker(); });

                    else if (step == 3)

                    {

                        // The verified checkbox appears only on the test-print page, above its
                        // action button.
                        guideActions.Controls.Add(verified);

                        action(selectedPrinter != null && selectedPrinter.isVirtual

                            ? T("Сохранить цветовую проверку")

                            : T("Распечатать и проверить"), delegate {

                            // For a virtual printer the test sheet is produced without asking,
                            // verification is marked, and the guide closes because OK was set
                            // first.
                            if (selectedPrinter != null && selectedPrinter.isVirtual)

                            { PrintTest(null, EventArgs.Empty); verified.Checked = true; return; }

                            // Holds the guide open while asking; only a Yes answer prints, marks
                            // verification and closes it.
                            card.DialogResult = DialogResult.None;

                            var answer = MessageBox.Show(

                                T("Распечатайте проверочный шаблон на выбранном принтере. Совпадают ли размер, центровка и кромка кадра?"),

                                StationTitle, MessageBoxButtons.YesNo,

                                MessageBoxIcon.Question);

                            // PrintTest runs before verified is checked, so the checkbox handler
                            // stores the profile hash only after the test sheet call returns.
                            if (answer == DialogResult.Yes) { PrintTest(null, EventArgs.Empty); verified.Checked = true; card.DialogResult = DialogResult.OK; }

                        });

                    }

                    if (step == 4) { guideActions.Controls.Add(eventChoice); action(T("Перейти к мероприятиям и печати"), delegate { selectEvent(); }); }

                };

                // Clamping keeps repeated clicks within 0..4 even though the button is hidden on
                // the last page.
                next.Click += delegate { step = Math.Min(4, step + 1); showPage(); };

                back.Click += delegate { step = Math.Max(0, step - 1); showPage(); };

                // Renders page one before the dialog is shown.
                showPage();

                card.AutoScaleDimensions = new SizeF(96F, 96F);

                card.ResumeLayout(true);

                card.ShowDialog(this);

                // These two may have been removed from the card's control tree by Clear, so
                // card.Dispose might not reach them and they are disposed here.
                verified.Dispose(); eventChoice.Dispose();

            }

            finally { if (card != null) card.Dispose(); }

        }

        /// <summary>
        /// Copies only direct children, not descendants, into a new list that callers can iterate
        /// while changing parent.Controls.
        /// </summary>
        private static List<Control> GetChildControls(Control parent)

        {

            var result = new List<Control>();

            foreach (Control child in parent.Controls) result.Add(child);

            return result;

        }

        /// <summary>
        /// Returns the Base64 SHA-256 of the JSON for five saved print fields. The anonymous type
        /// fixes field order, so the same settings produce the same string, while any change to one
        /// field produces a different string.
        /// </summary>
        private string PrintProfileKey()

        {

            var material = json.Serialize(new {

                savedSettings.printer, savedSettings.paper,

                savedSettings.scaleMode, savedSettings.offsetXmm, savedSettings.offsetYmm

            });

            using (var sha = System.Security.Cryptography.SHA256.Create())

                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(material)));

        }

        /// <summary>
        /// Shows the auto-print stop notice in the settings banner and mirrors it in the main
        /// status line.
        /// </summary>
        private void ShowSettingsNotice()
        {
            settingsNotice.Text = T("Автопечать остановлена после изменения настроек. Проверьте тестовый отпечаток и включите её снова.");
            settingsNotice.Visible = true;
            message.Text = settingsNotice.Text;
        }

        /// <summary>
        /// Fetches the campaign list from the configured server, rebuilds the filter with the
        /// empty-key "all" entry first, reselects the campaign whose key equals CampaignFolder(),
        /// then refreshes jobs and storage.
        /// </summary>
        private async void SyncClickLegacy(object sender, EventArgs args)
        {
            SetBusy(true, T("Обновляем список съемок…"));

            try

            {

                var baseUrl = settingsUrl.Text.Trim().TrimEnd('/');

                if (!Regex.IsMatch(baseUrl, "^https://[^\\s]+$")) throw new InvalidOperationException("Укажите адрес https:// из настроек съемки.");

                var uri = new Uri(baseUrl + "/api/print-station/campaigns");

                // The api instance is used only when the host ends in the suffix tested here and
                // ConnectSelectedIp returns true; every other case uses Api.
                var client = uri.Host.EndsWith(".cyverel.example", StringComparison.OrdinalIgnoreCase) && ConnectSelectedIp() ? api : Api;

                var campaigns = await client.GetCampaignsAsync(uri, settingsToken.Text);

                // Raised while the items are rebuilt and also cleared in finally, so an exception
                // mid-rebuild cannot leave it set.
                updatingCampaigns = true;

                campaignFilter.Items.Clear(); campaignFilter.Items.Add(new CampaignOption { Key = "", Label = "Все съемки" });

                foreach (var campaign in campaigns)

                    campaignFilter.Items.Add(new CampaignOption { Key = campaign.key, Label = campaign.name });

                // The loop keeps the last matching index; no match leaves -1, which Math.Max turns
                // into 0, the "all" entry.
                var folder = CampaignFolder(); var selected = -1;

                for (var index = 0; index < campaignFilter.Items.Count; index++)

                    if (((CampaignOption)campaignFilter.Items[index]).Key == folder) selected = index;

                campaignFilter.SelectedIndex = Math.Max(0, selected);

                updatingCampaigns = false;

                await RefreshState(); await RefreshStorage();

                SetBusy(false, T("Список съемок обновлён."));

            }

            catch (Exception error) { SetBusy(false, LocalizeException(error)); }

            finally { updatingCampaigns = false; }

        }

        /// <summary>
        /// Ensures the state directory exists, then reloads printers, jobs and storage in that
        /// order. On failure the queue is emptied and redrawn so stale jobs are not left on screen.
        /// </summary>
        private async void RefreshClick(object sender, EventArgs args)
        {
            SetBusy(true, T("Обновляем очередь…"));

            try { Directory.CreateDirectory(StateDirectory); await LoadPrinters(); await RefreshState(); await RefreshStorage(); SetBusy(false, T("Очередь обновлена.")); }

            catch (Exception error) { currentJobs = new Job[0]; RenderJobs(); SetBusy(false, LocalizeException(error)); }

        }

        private void JobSelected(object sender, EventArgs args) { SelectedIndexChanged(sender, args); }

        /// <summary>
        /// Reports the selection in the status line after a job refresh: the row's text for one
        /// job, otherwise a count. While loading it returns after refreshing the cleanup list,
        /// before any refresh.
        /// </summary>
        private async void JobSelectedLegacy(object sender, EventArgs args)

        {

            UpdateCleanupEvents();

            if (loading) return;

            try

            {

                await RefreshState();

                if (settingsTab.Visible)

                {

                    SetBusy(false, CurrentSelection().Length == 1 ? jobs.SelectedItems[0].Text : T("Выбрано фотографий: ") + CurrentSelection().Length + ".");

                    return;

                }

                SetBusy(false, CurrentSelection().Length == 1 ? jobs.SelectedItems[0].Text : T("Выбрано фотографий: ") + CurrentSelection().Length + ".");

            }

            catch (Exception error) { SetBusy(false, LocalizeException(error)); }

        }

        /// <summary>
        /// Rebuilds the cleanup-event combo from the distinct eventKey values in currentJobs, in
        /// first-seen order. Each label prefers the matching campaign filter label, then the job's
        /// campaignName, then a local-jobs label. It does nothing while the list is open, and
        /// replaces items only when a key or label differs.
        /// </summary>
        private void UpdateCleanupEvents()
        {
            if (cleanupEvent.DroppedDown) return;
            var selected = cleanupEvent.SelectedItem as CampaignOption;
            var values = new List<CampaignOption>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in currentJobs)
            {
                // Jobs without an event key are skipped; HashSet.Add returns false for an ordinal
                // duplicate, so each key appears once.
                if (String.IsNullOrEmpty(item.eventKey) || !keys.Add(item.eventKey)) continue;
                var label = String.IsNullOrEmpty(item.campaignName) ? T("Локальные задания") : item.campaignName;
                foreach (CampaignOption filter in campaignFilter.Items)
                    if (filter.Key == item.eventKey) { label = filter.Label; break; }
                values.Add(new CampaignOption { Key = item.eventKey, Label = label });
            }
            // Compares count, then keys and labels pairwise; for example, existing [A, B] against
            // new [A, B] with equal labels leaves the combo untouched and keeps its selection.
            var changed = values.Count != cleanupEvent.Items.Count;
            for (var index = 0; !changed && index < values.Count; index++) changed = ((CampaignOption)cleanupEvent.Items[index]).Key != values[index].Key || ((CampaignOption)cleanupEvent.Items[index]).Label != values[index].Label;
            if (changed)
            {
                cleanupEvent.BeginUpdate(); cleanupEvent.Items.Clear();
                foreach (var value in values) cleanupEvent.Items.Add(value);
                // Selects the first entry, then moves back to the previously selected key if it is
                // still present.
                if (values.Count > 0) cleanupEvent.SelectedIndex = 0;
                for (var index = 0; selected != null && index < values.Count; index++) if (values[index].Key == selected.Key) cleanupEvent.SelectedIndex = index;
                cleanupEvent.EndUpdate();
            }
            // The clear button needs a selected event and no load in progress.
            clearEvent.Enabled = !loading && cleanupEvent.SelectedIndex >= 0;
        }

        /// <summary>
        /// Values of 1 GiB or more show one decimal in GB, and smaller values show whole MB in the
        /// current culture's format. For example, 1610612736 gives "1.5 GB", 5242880 gives "5 MB"
        /// and null gives the unknown text.
        /// </summary>
        private static string FormatBytes(Nullable<Int64> bytes)

        {

            if (!bytes.HasValue) return T("неизвестно");

            return bytes.Value >= 1024L * 1024 * 1024

                ? (bytes.Value / 1024.0 / 1024 / 1024).ToString("0.0") + T(" ГБ")

                : (bytes.Value / 1024.0 / 1024).ToString("0") + T(" МБ");

        }

        private void UpdateStorageText()

        {

            // A null status means no check has finished yet, for example just after a settings
            // save clears it.
            if (storageStatus == null) { storageText.Text = T("Проверяем место на диске…"); return; }

            storageText.Text = T("Фотографии и история: ") + FormatBytes(storageStatus.usedBytes) + T(" · Свободно: ") + FormatBytes(storageStatus.freeBytes);

            if (storageStatus.lowSpace) storageText.Text += "\n" + T("Мало места на диске. Освободите место перед загрузкой фотографий.");

            // Low space switches the text to a red warning colour; otherwise it uses the muted
            // palette colour.
            storageText.ForeColor = storageStatus.lowSpace ? Color.FromArgb(185, 62, 55) : StationPalette.Muted;

        }

        /// <summary>
        /// Stores the manifest only if it is newer than the running version, otherwise null. While
        /// a download or preparation is running the field still updates, but the banner and button
        /// are left alone.
        /// </summary>
        internal void SetAvailableUpdate(StationUpdateManifest manifest)
        {
            if (IsDisposed) return;
            availableUpdate = manifest != null && StationUpdates.IsNewer(manifest) ? manifest : null;
            if (downloadingUpdate || preparingUpdate) return;
            updateBanner.Visible = availableUpdate != null;
            if (availableUpdate != null)
            {
                updateBannerText.Text = T("Доступна версия ") + availableUpdate.version;
                updateStatusText.Text = T("Доступно обновление PrintStation ") + availableUpdate.version;
            }
            installUpdate.Enabled = !loading && availableUpdate != null;
        }



        /// <summary>
        /// A manifest that is not newer is treated as none. IsDisposed is checked after the await
        /// because the window may have closed during the check.
        /// </summary>
        private async void CheckUpdatesClick(object sender, EventArgs args)
        {
            try
            {
                SetBusy(true, T("Проверяем обновления…"));
                var manifest = await StationUpdates.CheckAsync(lifetime.Token);
                if (!StationUpdates.IsNewer(manifest)) manifest = null;
                if (IsDisposed) return;
                SetAvailableUpdate(manifest);
                SetBusy(false, manifest == null ? T("Эта версия уже актуальна") : T("Найдено обновление ") + manifest.version);
                if (manifest == null)
                    MessageBox.Show(this, T("Эта версия уже актуальна."), StationTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                SetBusy(false, LocalizeException(error));
                MessageBox.Show(this, LocalizeException(error), StationTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }



        private async void InstallUpdateClick(object sender, EventArgs args)
        {
            // Snapshot of the manifest, so a SetAvailableUpdate call during the awaits cannot
            // change what gets installed.
            var manifest = availableUpdate;
            if (manifest == null || downloadingUpdate || preparingUpdate) return;
            var originalText = installUpdate.Text;
            var originalEnabled = installUpdate.Enabled;
            // Blocks a second click and stops SetAvailableUpdate from touching the banner until
            // download and verification finish or fail.
            preparingUpdate = true;
            try
            {
                installUpdate.Enabled = false;
                installUpdate.Text = T("Скачиваем…");
                updateStatusText.Text = T("Скачиваем обновление…");
                // The Progress instance has no handler, so download progress is not shown. If
                // verification throws, InstallUpdate never runs and the catch restores the button.
                var file = await StationUpdates.DownloadAsync(manifest, new Progress<int>(), lifetime.Token); await StationUpdates.VerifyInstallerAsync(file, manifest, lifetime.Token);
                preparingUpdate = false;
                updateBanner.Visible = false;
                updateStatusText.Text = T("Обновление проверено. Устанавливаем…");
                // Leaves the "verified, installing" text on screen for 400 ms before installation
                // starts.
                await Task.Delay(400);
                await InstallUpdate(file);
                // The window closes only after InstallUpdate completes without throwing.
                Close();
            }
            catch (Exception error)
            {
                preparingUpdate = false;
                installUpdate.Text = originalText;
                installUpdate.Enabled = originalEnabled;
                updateStatusText.Text = LocalizeException(error);
                MessageBox.Show(this, LocalizeException(error), StationTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }



        /// <summary>
        /// Renders archiveStatus into the detailed archive text, the one-line gallery text, two
        /// progress bars and the directory and error labels. A null status shows a checking message
        /// and hides both bars.
        /// </summary>
        private void UpdateArchiveText()

        {

            if (archiveStatus == null) { archiveText.Text = galleryArchive.Text = T("Проверяем локальные копии…"); originalsProgress.Visible = galleryOriginalsProgress.Visible = false; return; }

            // "event" scope describes the selected campaign; any other scope describes every event
            // in the local folder.
            var eventScope = archiveStatus.scope == "event";

            var scope = eventScope

                ? T("Мероприятие: ") + (archiveStatus.eventName ?? "")

                : T("Все мероприятия в папке CyveRel на этом ПК");

            var text = scope + "\n" + T("Оригиналов на ПК: ") + archiveStatus.saved + (eventScope ? " / " + (archiveStatus.total.HasValue ? archiveStatus.total.Value.ToString() : "…") + T(" в облаке") : "") + "\n" + T("Отпечатков на ПК: ") + archiveStatus.prints;

            if (!eventScope) text += "\n" + T("В облаке подключённого аккаунта: ") + (archiveStatus.total.HasValue ? archiveStatus.total.Value.ToString() : "…");

            // Remaining originals are total minus saved, floored at 0, and 0 when the total is
            // unknown. For example, total 120 and saved 95 gives 25.
            var remaining = archiveStatus.total.HasValue ? Math.Max(0, archiveStatus.total.Value - archiveStatus.saved) : 0;

            // Checks run in order: archiving disabled, save error, unknown total or not event
            // scope, originals still remaining, all saved, and finally an empty cloud.
            var mediaAction = !archiveStatus.enabled ? T("Сохранение оригиналов выключено. Включите его в настройках, чтобы иметь копии после удаления облака.")

                : !String.IsNullOrEmpty(archiveStatus.error) ? T("Не удалось сохранить все оригиналы. Проверьте ошибку в настройках локальных копий.")

                : !archiveStatus.total.HasValue || !eventScope ? T("Проверяем количество оригиналов текущего мероприятия…")

                : remaining > 0 ? T("Оригиналы: ") + archiveStatus.saved + " / " + archiveStatus.total.Value + ". " + T("Не выключайте компьютер: осталось ") + remaining + T(" фотографий. Окно можно закрыть — загрузка продолжится в фоне.")

                : archiveStatus.total.Value != 0 ? T("Все оригиналы сохранены: ") + archiveStatus.saved + " / " + archiveStatus.total.Value + "."

                : T("В облаке нет оригиналов для загрузки. Локальные копии сохранены.");

            galleryArchive.Text = (eventScope && !String.IsNullOrEmpty(archiveStatus.eventName) ? archiveStatus.eventName + " · " : "") + mediaAction;

            text += "\n" + (archiveStatus.enabled ? String.IsNullOrEmpty(archiveStatus.error)

                ? eventScope ? (archiveStatus.total.HasValue ? remaining > 0 ? T("Не выключайте компьютер: осталось ") + remaining + T(" фото.") : archiveStatus.total.Value == 0 ? T("В облаке нет оригиналов для загрузки.") : T("Все оригиналы сохранены.") : T("Проверяем количество оригиналов…")) : T("Проверяем количество оригиналов…")

                : T("Ошибка сохранения: проверьте сообщение ниже.") : T("Сохранение новых копий выключено."));

            // Amber while downloads remain, after an error or when archiving is off; muted
            // otherwise.
            galleryArchive.ForeColor = remaining > 0 || !String.IsNullOrEmpty(archiveStatus.error) || !archiveStatus.enabled ? Color.FromArgb(153, 101, 32) : StationPalette.Muted;

            foreach (var progress in new[] { originalsProgress, galleryOriginalsProgress }) {

                // Bars show only for an enabled event-scope archive with a known positive total.
                progress.Visible = archiveStatus.enabled && eventScope && archiveStatus.total.HasValue && archiveStatus.total.Value > 0;

                // Maximum is at least 1 and Value is clamped into 0..Maximum; saved 130 against
                // total 120 shows a full bar at 120.
                progress.Maximum = Math.Max(1, archiveStatus.total ?? 1);

                progress.Value = Math.Max(0, Math.Min(progress.Maximum, archiveStatus.saved));

            }

            // Assigned only when different, so an unchanged status leaves the label as it is.
            if (archiveText.Text != text) archiveText.Text = text;

            archiveDirectory.Text = archiveStatus.directory ?? "";

            archiveError.Text = String.IsNullOrEmpty(archiveStatus.error) ? "" : T(archiveStatus.error);

            archiveError.Visible = !String.IsNullOrEmpty(archiveError.Text);

            // Opening is allowed only outside loading and when a directory path is known.
            openArchive.Enabled = !loading && !String.IsNullOrEmpty(archiveStatus.directory);

        }



        /// <summary>
        /// Callers go through RefreshArchiveAsync; RefreshArchiveLegacy below is not called from
        /// here.
        /// </summary>
        private Task RefreshArchive() { return RefreshArchiveAsync(); }

        /// <summary>
        /// Skipped while loading or while another run of this method is in progress. A result is
        /// dropped if a newer refresh started during the await. If the campaign selection changed
        /// meanwhile, it bumps the version and runs the refresh again with settings events
        /// suppressed.
        /// </summary>
        private async Task RefreshArchiveLegacy()
        {
            if (loading || refreshingArchive) return;
            var selectionKey = ArchiveSelectionKey();
            refreshingArchive = true;
            try
            {
                var id = ++archiveRefreshVersion;
                var status = await Controllers.StationArchive.ArchiveStatus(settings, (CampaignOption)campaignFilter.SelectedItem);
                if (IsDisposed || id != archiveRefreshVersion)
                    return;
                if (ArchiveSelectionKey() != selectionKey)
                {
                    suppressSettingsEvents = true;
                    archiveRefreshVersion++;
                    try { await RefreshArchive(); }
                    finally { suppressSettingsEvents = false; }
                    return;
                }
                archiveStatus = status;
                UpdateArchiveText();
                if (archiveStatus != null)
                {
                    var done = archiveStatus.scope == "event"
                        && archiveStatus.total.HasValue && archiveStatus.saved >= archiveStatus.total.Value;
                    // A fully saved event polls every 5 minutes and stops the cloud retry timer;
                    // otherwise it polls every 15 seconds. After an error it polls every 30
                    // seconds.
                    archiveTimer.Interval = done ? 300000 : 15000;
                    if (done) cloudRetryTimer.Stop();
                }
            }
            catch (Exception error)
            {
                if (IsDisposed)
                    return;
                // After an error the status is cleared, so the renderer shows its checking text
                // and the raw error message is placed below it.
                archiveStatus = null;
                UpdateArchiveText();
                archiveError.Text = error.Message;
                archiveError.Visible = true;
                archiveTimer.Interval = 30000;
            }
            finally { refreshingArchive = false; }
        }

        /// <summary>
        /// Returns the selected campaign's key, or "" when nothing is selected or the key is null;
        /// "" also matches the "all" entry.
        /// </summary>
        private string ArchiveSelectionKey()

        {

            var selected = campaignFilter.SelectedItem as CampaignOption;

            return selected == null ? "" : selected.Key ?? "";

        }



        /// <summary>
        /// Saves the printer settings with the new checkbox value. A null result means the save did
        /// not take, so the box is flipped back with events suppressed, which stops the revert from
        /// re-entering this handler. The box stays disabled during the save to block double
        /// toggles.
        /// </summary>
        private async void SavePhotosLocallyChanged(object sender, EventArgs args)
        {
            if (suppressSettingsEvents) return;
            savePhotosLocally.Enabled = false;
            try
            {
                var saved = Controllers.StationConfigStore.SavePrinterSettings(new Controllers.StationPrinterSettingsSave {
                    print_failure_retry_limit = (int)printFailureRetries.Value,
                    original_archive = savePhotosLocally.Checked,
                    original_archive_directory = originalArchiveDirectory.Text,
                    print_fixed_paper = printFixedPaper.Checked
                }, StationConfigFile, normalValues);
                if (saved == null)
                {
                    suppressSettingsEvents = true;
                    savePhotosLocally.Checked = !savePhotosLocally.Checked;
                    suppressSettingsEvents = false;
                }
                await RefreshArchive();
            }
            catch (Exception error) { message.Text = settingsNotice.Text = LocalizeException(error); settingsNotice.Visible = true; }
            finally { savePhotosLocally.Enabled = true; }
        }

        /// <summary>
        /// Saves the general settings with the new cleanup flag. On success it adopts the returned
        /// settings and clears storageStatus, so the storage text shows the checking message until
        /// the next refresh. A null result reverts the box the same way as the handler above.
        /// </summary>
        private async void CleanupPrintedFilesChanged(object sender, EventArgs args)
        {
            if (suppressSettingsEvents) return;
            cleanupPrintedFiles.Enabled = false;
            try
            {
                var saved = await Controllers.StationConfigStore.SaveGeneralSettings(new Controllers.StationGeneralSettingsSave {
                    cleanup = cleanupPrintedFiles.Checked,
                    storage_limit_bytes = Controllers.StationStorage.StorageLimitBytes(storageLimitGb.Value),
                    archive_directory = userArchiveDirectory.Text
                }, StationConfigFile, normalValues);
                if (saved != null) { settings = saved; storageStatus = null; UpdateStorageText(); }
                else { suppressSettingsEvents = true; cleanupPrintedFiles.Checked = !cleanupPrintedFiles.Checked; suppressSettingsEvents = false; }
            }
            catch (Exception error) { message.Text = settingsNotice.Text = LocalizeException(error); settingsNotice.Visible = true; }
            finally { cleanupPrintedFiles.Enabled = true; }
        }

        /// <summary>
        /// Uses the cached archive directory and, if it is empty, refreshes the connection once and
        /// reads it again. If it is still empty, it throws a message shown as an information box.
        /// </summary>
        private async void OpenArchiveClick(object sender, EventArgs args)
        {
            try
            {
                var directory = settings == null ? "" : settings.archive_copy_directory;
                if (String.IsNullOrEmpty(directory))
                {
                    await RefreshStationStatus();
                    directory = settings == null ? "" : settings.archive_copy_directory;
                }
                if (String.IsNullOrEmpty(directory)) throw new InvalidOperationException("Папка локальных копий ещё не создана агентом станции. Запустите станцию и повторите попытку.");
                OpenArchiveDirectory(directory);
            }
            catch (Exception error)
            {
                SetBusy(false, LocalizeException(error));
                MessageBox.Show(this, LocalizeException(error), StationTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Accepts only a rooted path to an existing directory. Any failure, including a failed
        /// process start, is rethrown as an IOException with a fixed message and the original
        /// exception kept as inner.
        /// </summary>
        internal static void OpenArchiveDirectory(string directory)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory) || !Directory.Exists(directory))
                    throw new DirectoryNotFoundException();
                // The using disposes the returned Process handle at once; a shell start may return
                // null, which using tolerates.
                using (Process.Start(ShellOpen(new ProcessStartInfo {
                    FileName = Path.GetFullPath(directory), UseShellExecute = true,
                    Verb = "open", WindowStyle = ProcessWindowStyle.Normal
                }))) { }
            }
            catch (Exception error)
            {
                throw new IOException("Не удалось открыть папку локальных копий в Проводнике Windows. Папку можно открыть по указанному пути.", error);
            }
        }

        /// <summary>
        /// Mono on Linux never reaches its own xdg-open fallback for a shell start of a folder, so
        /// there the folder is handed to xdg-open directly. Windows keeps the shell start.
        /// </summary>
        private static ProcessStartInfo ShellOpen(ProcessStartInfo info)
        {
            // Non-Unix platforms get the original shell-execute start unchanged.
            if (Environment.OSVersion.Platform != PlatformID.Unix) return info;
            // The path is wrapped in quotes so paths with spaces reach xdg-open as one argument.
            return new ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false };
        }

        /// <summary>
        /// Callers go through RefreshStorageAsync; RefreshStorageLegacy below is not called from
        /// here.
        /// </summary>
        private Task RefreshStorage(bool force = false) { return RefreshStorageAsync(force); }

        /// <summary>
        /// Skipped while a refresh is running unless force is true. The id check drops a result
        /// when a newer refresh started during the await. A failure clears the status and shows the
        /// error in the status line.
        /// </summary>
        private async Task RefreshStorageLegacy(bool force = false)
        {
            if (storageRefreshing && !force) return;
            storageRefreshing = true;
            try
            {
                var id = ++storageRefreshId;
                var result = await Controllers.StationStorage.StorageStatus(settings, settingsUrl.Text, settingsToken.Text, StorageDirectory(), Library.UriWithinOrigin);
                if (!IsDisposed && id == storageRefreshId)
                {
                    storageStatus = result.status;
                    UpdateStorageText();
                }
            }
            catch (Exception error)
            {
                if (!IsDisposed)
                {
                    storageStatus = null;
                    UpdateStorageText();
                    message.Text = LocalizeException(error);
                }
            }
            finally
            {
                storageRefreshing = false;
                storageTimer.Interval = storageStatus != null && storageStatus.lowSpace ? 30000 : 30000;
            }
        }

        private Task ClearScoped(string scope, string eventKey) { return ClearCampaign(scope, eventKey); }

        /// <summary>
        /// Clears jobs for the scope through StationJobs.ClearScoped, passing callbacks for
        /// progress, for running the local operation, for resuming printing and for errors. A null
        /// result ends here; otherwise it refreshes the archive, shows the result message and
        /// restores automatic printing and its controls.
        /// </summary>
        private async Task ClearScopedLegacy(string scope, string eventKey)
        {
            // With no campaign selected, an empty CampaignOption is sent so the request never
            // carries null.
            var campaign = (CampaignOption)campaignFilter.SelectedItem ?? new CampaignOption();
            var result = await Controllers.StationJobs.ClearScoped(new Controllers.StationClearRequest {
                settings = settings, scope = scope, event_key = eventKey ?? "",
                items = currentJobs, campaign = campaign
            },
                delegate (string text) { SetBusy(true, text); },
                delegate (Func<Task> action) { return RunLocalOperation(action); },
                delegate (int active) { ResumeAutomaticPrinting(); },
                delegate (Exception error) { message.Text = LocalizeException(error); EnsureAutomaticPrinting(); });
            if (result == null) return;
            await RefreshArchive();
            SetBusy(false, result.message);
            EnsureAutomaticPrinting();
            UpdateAutomaticPrintingControls();
        }

        private async void CancelSpoolClick(object sender, EventArgs args)
        {
            // Targets the first spool job that can be cancelled and has no earlier cancel request;
            // without one, or without OK in the confirmation, nothing happens.
            var active = currentJobs.FirstOrDefault(item => item.kind == "spool" && item.canCancelSpool && String.IsNullOrEmpty(item.spoolCancelRequestedAt));
            if (active == null || MessageBox.Show(this, T("Отправленное в Windows задание будет отменено, только если оно ещё остановлено в очереди."), StationTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            try
            {
                await Controllers.StationSpool.CancelActive(active.id);
                await RefreshState(); SetBusy(false, T("Отмена задания запрошена."));
            }
            catch (Exception error) { SetBusy(false, LocalizeException(error)); }
        }

        private async void ClearStationClick(object sender, EventArgs args)
        {
            // Station scope uses an empty event key.
            await ClearScoped("station", "");
        }

        /// <summary>
        /// Requires every selected row to have status delivery_canceled first. When every selected
        /// job has canDelete, an extra irreversible-deletion confirmation is shown. Items are
        /// deleted one at a time and the loop stops at the first null result, so items after it are
        /// left alone.
        /// </summary>
        private async void DeleteClick(object sender, EventArgs args)

        {

            var selected = CurrentSelection(); if (CurrentSelection().Length == 0) return;

            var label = T("Будут удалены ") + CurrentSelection().Length + T(" локальных фотографий. Облачные задания не меняются."); var destructive = CurrentSelection().All(item => item.canDelete);

            if (jobs.SelectedItems.Cast<ListViewItem>().Any(item => ((Job)item.Tag).status != "delivery_canceled"))

            { MessageBox.Show(this, T("Перед удалением отмените фотографии/задания, чтобы агент не пытался отправить удалённый файл."), StationTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            if (destructive && MessageBox.Show(this, T("Будут безвозвратно удалены ") + selected.Length + T(" локальных выбранных фотографий и их журнальные записи. Действие нельзя отменить."), StationTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

            if (MessageBox.Show(this, T(destructive ? "Файлы и журнальные записи будут удалены навсегда." : label + " Уже напечатанные файлы удаляются."), StationTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

            SetBusy(true, T("Удаляем файлы 0 / ") + selected.Length + T("…"));

            // The progress count is the zero-based index, so it shows how many items came before
            // the current one. The predicate lets a file be removed only if the storage directory
            // exists and the file lies inside it.
            foreach (var item in selected) { SetBusy(true, T("Удаляем файлы ") + selected.ToList().IndexOf(item) + " / " + selected.Length + T("…")); var result = await Controllers.StationActions.DeleteSelection(item, destructive, file => Directory.Exists(StorageDirectory()) && Library.IsWithin(StorageDirectory(), file)); if (result == null) return; storageStatus = null; }

            await RefreshArchive();
            await RefreshState(); SetBusy(false, T("Выбранная очередь удалена."));

        }

        /// <summary>
        /// Resumes automatic printing, then asks PrintSelected to validate the selection; a
        /// non-empty message means the request was refused and is shown instead. Otherwise the
        /// selection is captured before the list selection is cleared and handed to RunBatch, as
        /// "one" when runOnce is set.
        /// </summary>
        private async void PrintClick(object sender, EventArgs args)

        {

            try

            {

                ResumeAutomaticPrinting();

                var result = await Controllers.StationJobs.PrintSelected(new Controllers.StationPrintSelectionRequest {
                    jobs = currentJobs, selected = jobs.SelectedItems.Cast<ListViewItem>()
                        .Select(item => (Job)item.Tag).ToArray(), copies = (int)copies.Value
                });

                if (result.message != "") { SetBusy(false, result.message); return; }

                var selection = CurrentSelection().ToList();

                jobs.SelectedItems.Clear();

                RunBatch(runOnce ? "one" : "selected", selection, null, T("возобновлена"));

            }

            catch (Exception error) { SetBusy(false, LocalizeException(error)); }

        }

        /// <summary>
        /// Every selected job must allow retry, or nothing is submitted. Each job gets a request id
        /// from the registry, so a job whose earlier submit failed is resubmitted with the same id.
        /// The id is removed after a successful submit, and the batch then runs as "one" or
        /// "retry".
        /// </summary>
        private async void RetryClick(object sender, EventArgs args)

        {

            try

            {

                ResumeAutomaticPrinting(); var selected = CurrentSelection();

                if (selected.Length == 0) throw new InvalidOperationException("Сначала выберите задание.");

                if (CurrentSelection().Any(item => !item.canRetry)) throw new InvalidOperationException(T("Обычную повторную печать можно запустить только для выбранных завершённых, непечатавшихся отказом заданий. Для отказа/частичной печати используйте её кнопку."));

                SetBusy(true, T("Создаём спокойные запросы повторной печати…"));

                foreach (var item in selected)

                {

                    SetBusy(true, T("Запрос ") + (selected.ToList().IndexOf(item) + 1) + " / " + selected.Length + T("…"));

                    var requestId = ReprintOperationId(item.id);

                    await Controllers.StationJobs.SubmitReprint(api, item.id, requestId);

                    CompleteReprintOperation(item.id, requestId);

                }

                await RefreshState(); SetBusy(false, T("Печать запущена."));

                RunBatch(runOnce ? "one" : "retry", selected.ToList(), null, T("возобновлена"));

            }

            catch (Exception error) { SetBusy(false, LocalizeException(error)); }

        }

        /// <summary>
        /// Returns the stored GUID for the job if the registry value parses as one; otherwise it
        /// creates a new GUID, stores it as a string and returns it.
        /// </summary>
        private static string ReprintOperationId(string jobId)

        {

            using (var requests = Registry.CurrentUser.CreateSubKey("Software\\CyveRel\\PrintStation\\ReprintRequests"))

            {

                Guid stored;

                if (Guid.TryParse(Convert.ToString(requests.GetValue(jobId)), out stored)) return stored.ToString();

                var created = Guid.NewGuid().ToString();

                requests.SetValue(jobId, created, RegistryValueKind.String);

                return created;

            }

        }

        /// <summary>
        /// Deletes the value only if it still equals requestId, so an id that was replaced in the
        /// meantime is kept.
        /// </summary>
        private static void CompleteReprintOperation(string jobId, string requestId)

        {

            using (var requests = Registry.CurrentUser.OpenSubKey("Software\\CyveRel\\PrintStation\\ReprintRequests", true))

                if (requests != null && Convert.ToString(requests.GetValue(jobId)) == requestId) requests.DeleteValue(jobId, false);

        }

        /// <summary>
        /// Every selected job must allow mark-printed and the warning must be confirmed.
        /// MarkPrinted then updates only the status records, and the queue is refreshed.
        /// </summary>
        private async void MarkPrintedClick(object sender, EventArgs args)

        {

            try

            {

                ResumeAutomaticPrinting(); var selected = CurrentSelection();

                if (selected.FirstOrDefault(item => !item.canMarkPrinted) != null) throw new InvalidOperationException("Напечатанным можно отметить только картиночное задание с повреждённой квитанцией отправки. Не используйте этот вариант после электронного отказа.");

                if (MessageBox.Show(this, "Операция восстановит только электронную запись состояния и больше ничего не печатает.", StationTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

                SetBusy(true, T("Обновляем статус печати…"));

                await Controllers.StationActions.MarkPrinted(api, selected.Select(item => item.id));

                await RefreshState(); SetBusy(false, T("Статус печати обновлён без отправки фотографии."));

            }

            catch (Exception error) { SetBusy(false, LocalizeException(error)); }

        }

        /// <summary>
        /// Resets the cancellation flag, then treats the run as bulk when it holds several jobs or
        /// any job of kind "bulk". Copies can be edited only for a single non-bulk job with noTimer
        /// checked, and the field is re-enabled when the run ends. A null result skips the message
        /// and automatic-printing restart.
        /// </summary>
        private async Task RunBatchLegacy(string action, List<Job> selected, Func<Job, Task<string>> operation, string completion)

        {

            batchCancel.Reset(); var bulk = selected.Count > 1 || selected.Any(item => item.kind == "bulk");

            copies.Enabled = !bulk && noTimer.Checked;

            SetBusy(true, T("Выполняем ") + selected.Count + T(" задач…"));

            var result = await Controllers.StationJobs.RunSelected(

                new Controllers.StationBatchRequest {

                    action = action, selected = selected,

                    operation = operation,

                    completion = completion,
                    active = delegate () {return runTimer.Enabled;},

                    cancellationRequested = delegate () {return batchCancel.IsCancellationRequested;},

                    showMessage = delegate (string text) {SetBusy(false, text);},

                    showProgress = delegate (string text) {SetBusy(true, text);}},

                delegate (int index, int total) {SetBusy(true, T("Выполняем ") + (index + 1) + " / " + total + T("…"));});

            if (result == null) {copies.Enabled = true; return;}

            SetBusy(false, result.message);

            copies.Enabled = true;

            EnsureAutomaticPrinting();

        }

        private const string StationTitle = "CyveRel";

        /// <summary>
        /// The message text is passed through T, so only messages known to T are translated.
        /// </summary>
        private static string LocalizeException(Exception error) { return T(error.Message); }

        /// <summary>
        /// An always-true filter returns every selected job.
        /// </summary>
        private Job[] CurrentSelection() { return SelectedJobs(item => true).ToArray(); }

        private Task RefreshState() { return RefreshJobs(); }

        private Task LoadPrinters() { return RefreshPrinters(false); }

        private Task RefreshStationStatus() { return RefreshConnection(); }

        private void PrintTest(object sender, EventArgs args) { TestSheetClicked(sender, args); }

        /// <summary>
        /// Switches section, focuses the paper combo and opens its list so the user can choose
        /// paper at once.
        /// </summary>
        private void OpenPrintPaperPicker() { SelectSection(false); paper.Focus(); paper.DroppedDown = true; }

        private void UpdateAutomaticPrintingControls() { UpdatePrintModeUi(); }

    }

}
