/*
 * Adds guided flows to the station's main form: a picker for ready-made themes fed by the local
 * API, a five-step setup dialog, and handlers for full refresh, cloud sync and job preview
 * selection. SelectThemeAsync downloads a four-entry catalog and its previews, shows a modal
 * picker, then fetches the chosen overlay and returns it as PNG base64. The setup dialog rebuilds
 * one card from a shared step counter and closes itself before moving the main form to the
 * matching section. The async handlers wrap their work in SetBusy and send exceptions to
 * ShowError. The preview handler uses a generation counter so that only the latest request sets
 * the image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyveRel.Station {
    internal sealed partial class StationForm : Form {
        /// <summary>
        /// Shared colours for the dialogs built below: canvasColor fills dialog and preview
        /// backgrounds, and surfaceColor fills cards and the setup body.
        /// </summary>
        private static readonly Color foregroundColor = StationPalette.Chocolate, mutedColor = StationPalette.Muted, canvasColor = StationPalette.Canvas, surfaceColor = Color.White;
        // Headings use this colour too, so it is the palette's dark outline colour, not the light card border.
        private static readonly Color outlineColor = StationPalette.Chocolate, accentColor = StationPalette.Coral, accentSoftColor = Color.FromArgb(255, 237, 182);
        /// <summary>
        /// ShowWizard checks this first, and if it holds a form that is not disposed, that form is
        /// activated instead of a second dialog being built.
        /// </summary>
        private Form wizard;
        /// <summary>
        /// Returns the form's own Font, so the dialogs and labels use whatever font the main form
        /// currently has.
        /// </summary>
        private Font uiFont { get { return Font; } }

        /// <summary>
        /// Returns null if the owner was disposed while previews downloaded or if the picker was
        /// dismissed. Throws when the catalog fails validation, and the message says the user's
        /// layout is kept.
        /// </summary>
        private async Task<SelectedTheme> SelectThemeAsync(Form owner) {
            // The current language goes in the query so the returned titles and descriptions match
            // the UI.
            var response = json.Deserialize<ReadyThemes>(await Request("/api/template-themes?language=" + StationLanguage.Current, "GET"));
            var catalog = response == null ? null : response.data;
            var allowed = new[] { "wedding", "corporate", "graduation", "universal" };
            // The catalog needs exactly four entries, and each category must be one of the allowed
            // four. Repeats still pass, so four "wedding" entries are accepted, while a null
            // category gives IndexOf -1 and throws.
            if (catalog == null || catalog.Length != 4 || Array.Exists(catalog, item => Array.IndexOf(allowed, item.category) < 0)) throw new InvalidOperationException(T("Не удалось загрузить готовые макеты. Ваш макет сохранён."));
            // The list is declared outside the try so the finally block disposes every preview
            // already downloaded, even when a later download throws.
            var previews = new List<Image>();
            try
            {
                // Previews download one at a time in catalog order, so previews[i] belongs to
                // catalog[i], which the picker relies on by index.
                foreach (var item in catalog) previews.Add(await RequestImage(item.previewUrl));
                // The owner can close during the awaits above, and returning null here avoids
                // opening a modal picker over a disposed form.
                if (owner.IsDisposed) return null;
                var template = ShowReadyThemePicker(catalog, previews, owner);
                if (template == null) return null;
                // The overlay is fetched only after a choice, so the three themes not chosen never
                // have their overlays downloaded.
                var overlay = await RequestImage(template.overlayUrl);
                using (overlay) using (var png = new MemoryStream())
                    {
                    // Whatever its source format, the overlay is re-encoded as PNG in memory
                    // before base64. The using block disposes the image once it is encoded.
                    overlay.Save(png, ImageFormat.Png);
                    return new SelectedTheme { theme = template, overlayBase64 = Convert.ToBase64String(png.ToArray()) };
                }
            }
            finally { foreach (var preview in previews) preview.Dispose(); }
        }

        /// <summary>
        /// Builds a fixed-size modal with one card per catalog entry in a two-column grid. Returns
        /// the theme whose button was clicked, or null for any other close. The preview images are
        /// only displayed here; the caller owns and disposes them.
        /// </summary>
        private ReadyTheme ShowReadyThemePickerLegacy(ReadyTheme[] catalog, IList<Image> previews, Form owner) {
            using (var dialog = new Form()) {
                dialog.Text = T("Готовые макеты"); dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false;
                // Centering on the parent needs a visible owner, so a hidden owner falls back to
                // the screen centre.
                dialog.Width = 980; dialog.Height = 560; dialog.StartPosition = owner.Visible ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                dialog.BackColor = canvasColor; dialog.Font = uiFont; dialog.Padding = new Padding(24);
                var title = new Label { Text = T("Готовые макеты · 4 категории"), Location = new Point(24, 18), Width = 900, Height = 28, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = outlineColor };
                var subtitle = new Label { Text = T("Для каждой категории готово 3 макета. Выбранный макет нажатием кнопки будет добавлен слева вашим текущим слоем."), Location = new Point(24, 48), Width = 900, Height = 22, ForeColor = mutedColor };
                dialog.Controls.AddRange(new Control[] { title, subtitle });
                ReadyTheme selected = null;
                for (var index = 0; index < catalog.Length; index++) {
                    var theme = catalog[index];
                    // Column is index % 2 and row is index / 2, so index 3 gives Left 24 + 470 =
                    // 494 and Top 82 + 216 = 298, the bottom-right card.
                    var card = new Panel { Left = 24 + (index % 2) * 470, Top = 82 + (index / 2) * 216, Width = 466, Height = 202, BackColor = surfaceColor };
                    var preview = new PictureBox { Location = new Point(12, 12), Width = 104, Height = 172, BackColor = canvasColor, Image = previews[index], SizeMode = PictureBoxSizeMode.Zoom };
                    var name = new Label { Text = theme.title, Location = new Point(136, 16), Width = 318, Height = 22, Font = new Font("Segoe UI Semibold", 12, FontStyle.Bold), ForeColor = outlineColor };
                    var badge = new Label { Text = T(theme.badge) + " · " + T(StationLanguage.CategoryTitle(theme.category)), Location = new Point(136, 48), Width = 318, Height = 22, ForeColor = accentColor, Font = StationLanguage.LatinFont(new Font("Segoe UI Semibold", 9), "Inter") };
                    var description = new Label { Text = T(theme.description), Location = new Point(136, 75), Width = 318, Height = 70, ForeColor = mutedColor };
                    var use = new StationButton { Text = T("Добавить макет"), Location = new Point(136, 160), Width = 144, Height = 30, Primary = true };
                    // theme is declared inside the loop body, so each button's handler captures
                    // its own card's theme and not the last one.
                    use.Click += (sender, e) => { selected = theme; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                    card.Controls.AddRange(new Control[] { preview, name, badge, description, use }); dialog.Controls.Add(card);
                }
                // selected is set only by a card button, so closing through the title bar gives a
                // result other than OK and returns null.
                return dialog.ShowDialog(owner) == DialogResult.OK ? selected : null;
                }
        }

        /// <summary>
        /// Shows a modal five-step guide, with step running from 0 to 4. Action buttons close the
        /// guide and then drive the main form, so only one of the two has focus at a time.
        /// </summary>
        private void ShowWizard(bool automatic) {
            if (wizard != null && !wizard.IsDisposed) { wizard.Activate(); return; }
                    using (var dialog = new Form()) {
                dialog.Text = T("Первоначальная настройка CyveRel Station");
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false; dialog.Width = 520; dialog.Height = 480;
                dialog.StartPosition = FormStartPosition.CenterParent;
                var progress = new StationCard { Left = 22, Top = 144, Width = 74, Height = 23, Padding = new Padding(0, 2, 0, 2), SurfaceColor = accentSoftColor, BorderColor = accentSoftColor };
                var progressLabel = new Label { Text = "25%", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = StationLanguage.LatinFont(new Font("Segoe UI Semibold", 9), "Inter"), ForeColor = accentColor };
                progress.Controls.Add(progressLabel);
                                var caption = new Label { Text = T("Шаг 1 из 5"), Left = 108, Top = 142, Width = 372, Font = new Font("Segoe UI Semibold", 9), ForeColor = mutedColor };
                var body = new StationCard { Left = 22, Top = 178, Width = 454, Height = 238, Padding = new Padding(23) };
                body.SetSurfaceTones(surfaceColor, outlineColor);
                var title = new Label { Text = T("Подключите станцию"), Left = 26, Top = 22, Width = 402, Height = 41, Font = new Font("Segoe UI Semibold", 19, FontStyle.Bold), ForeColor = outlineColor };
                var description = new Label { Left = 26, Top = 70, Width = 400, Height = 76, Font = uiFont, ForeColor = mutedColor };
                var actions = new FlowLayoutPanel { Left = 26, Top = 152, Width = 400, Height = 76, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                                body.Controls.AddRange(new Control[] { title, description, actions });
                                var dots = new Label();
                var back = new StationButton { Text = T("Назад"), Left = 22, Width = 112, Height = 34 };
                var next = new StationButton { Text = T("Далее"), Left = 364, Width = 112, Height = 34, Primary = true };
                                dialog.Controls.AddRange(new Control[] { progress, caption, body, dots, back, next });
                                // physicalPaper is computed once when the dialog opens: true only
                                // for a selected printer that is not virtual, with a paper size
                                // chosen. It gates the auto-print button on the last step.
                                var selectedPrinter = Array.Find(printers, IsSelectedPrinter);
                                var physicalPaper = selectedPrinter != null && !selectedPrinter.isVirtual && paper.SelectedItem != null;
                var verified = new CheckBox { Text = T("Я напечатал этот тестовый макет как обычный фотопринтер и увидел бумажную пробу"), AutoSize = false, Width = 360, Height = 48, ForeColor = foregroundColor };
                // The verification is keyed to this exact printer and paper pair. Changing either
                // one makes the stored value stop matching, so the box appears unticked again.
                var profile = savedSettings.printer + "||" + savedSettings.paper;
                // A failed registry read is reported but the dialog still opens, and the box stays
                // unticked.
                try { using (var key = Registry.CurrentUser.CreateSubKey("Software\\CyveRel\\PrintStation")) verified.Checked = string.Equals((key.GetValue("VerifiedPrintProfile") as string) ?? "", profile, StringComparison.Ordinal); }
                catch (Exception ex) { ShowError(ex); }
                // Each toggle stores the profile or an empty string. An empty value can never
                // match, because profile always contains the separator.
                verified.CheckedChanged += (sender, e) => {
                    try { using (var key = Registry.CurrentUser.CreateSubKey("Software\\CyveRel\\PrintStation")) key.SetValue("VerifiedPrintProfile", verified.Checked ? profile : ""); }
                    catch (Exception ex) { ShowError(ex); }
                };
                // The event list is copied from the main campaign filter. The choice is written
                // back only through selectEvent, from the last step's actions.
                var eventChoice = new StationComboBox { Width = body.ClientSize.Width - body.Padding.Horizontal, Height = 24 };
                foreach (CampaignOption option in campaignFilter.Items) eventChoice.Items.Add(option);
                // A null selection leaves the main filter unchanged.
                Action selectEvent = () => { if (eventChoice.SelectedItem != null) campaignFilter.SelectedItem = eventChoice.SelectedItem; };
                var step = 0;
                // Buttons are appended to the actions panel in call order, and the last step
                // relies on its second button being at index 1.
                Action<string, EventHandler> action = (text, handler) => { var button = new StationButton { Text = T(text), AutoSize = true, Margin = new Padding(0, 2, 0, 4) }; button.Click += handler; actions.Controls.Add(button); };
                Action showPage = null;
                showPage = () => {
                    // verified and eventChoice are detached before the dispose pass so they
                    // survive page changes and keep their state. Each page's own buttons are
                    // disposed and rebuilt.
                    actions.Controls.Remove(verified);
                    actions.Controls.Remove(eventChoice);
                    // The children are copied into a new list first because disposing a control
                    // removes it from the collection being walked.
                    foreach (var control in new List<Control>(GetChildControls(actions))) control.Dispose();
                    actions.Controls.Clear();
                    var steps = new[] { T("Аккаунт"), T("Принтер и бумага"), T("Тестовый отпечаток"), T("Мероприятие"), T("Режим печати") };
                    // For step 2 this formats the third of five step titles, so the caption shows
                    // step 3 of 5 with the test-print label.
                    caption.Text = string.Format(T("Шаг {0} из 5 · {1}"), step + 1, steps[step]);
                    back.Enabled = step > 0;
                    next.Text = step == 4 ? T("Готово") : T("Далее");
                    if (step == 0) {
                        description.Text = stationConnected ? connection.Text : T("Введите одноразовый код станции из личного кабинета CyveRel.");
                        action(stationConnected ? "Открыть подключение" : "Подключить аккаунт", (sender, e) => { dialog.Close(); SelectSection(false); if (!stationConnected) code.Focus(); else changeStation.Focus(); });
                    } else if (step == 1) {
                        description.Text = T("Выберите физический фотопринтер и размер бумаги. Для ручного сохранения в файл поддерживается Microsoft Print to PDF.") + "\n\n" + (savedSettings.printer ?? "") + " · " + (savedSettings.paper ?? "");
                        action("Выбрать принтер и бумагу", (sender, e) => { dialog.Close(); SelectSection(false); printer.Focus(); printer.DroppedDown = true; });
                    } else if (step == 2) {
                        description.Text = T("Создайте тестовый макет, напечатайте его вручную и проверьте бумажный лист. Создание макета само по себе не отправляет его на принтер.");
                        // Forwards the button and its event args to TestSheetClick as though the
                        // main form's test-sheet control had been clicked.
                        action("Создать тестовый макет", (button, click) => { dialog.Close(); TestSheetClick(button, click); });
                                                // Added after the action button, so the confirmation
                                                // checkbox appears below it in the top-down flow.
                                                actions.Controls.Add(verified);
                    } else if (step == 3) {
                        description.Text = eventChoice.Items.Count == 0 ? T("Скачанных мероприятий пока нет. Получите задания из облака, затем выберите мероприятие.") : T("Выберите одно мероприятие. Фильтр «Все мероприятия» не задаёт область автопечати.");
                        eventChoice.Width = Math.Max(100, body.ClientSize.Width - body.Padding.Horizontal);
                        actions.Controls.Add(eventChoice);
                        // The download button appears only when there are no events, and it is
                        // enabled only while connected. It is the control most recently added to
                        // the panel.
                        if (eventChoice.Items.Count == 0) { action("Скачать задания мероприятия", (button, click) => { dialog.Close(); SelectSection(true); SyncClick(button, click); }); actions.Controls[actions.Controls.Count - 1].Enabled = stationConnected; }
                    } else {
                        description.Text = T("Печатайте выбранные фотографии вручную или включите автопечать. Перед запуском автопечати отдельно подтвердите мероприятие, принтер и обработку накопленных заданий.");
                        action("Перейти к ручной печати", (sender, e) => { selectEvent(); dialog.Close(); SelectSection(true); });
                        action("Настроить автопечать…", (button, click) => { selectEvent(); dialog.Close(); SelectSection(true); ToggleAutoPrintClick(button, click); });
                        // Auto-print setup needs all five conditions: a physical printer with
                        // paper, a ticked verification, a connection, a chosen event, and
                        // auto-print not already on. They are checked each time this page is
                        // shown.
                        actions.Controls[1].Enabled = physicalPaper && verified.Checked && stationConnected && eventChoice.SelectedItem != null && !savedSettings.autoPrint;
                    }
                };
                // Next closes on the last step, and Back stops at zero, so step always stays
                // between 0 and 4 for the steps array.
                next.Click += (sender, e) => { if (step == 4) dialog.Close(); else { step++; showPage(); } };
                back.Click += (sender, e) => { if (step > 0) { step--; showPage(); } };
                showPage();
                // Blocks until the dialog closes. The using block then disposes the dialog along
                // with verified and eventChoice.
                dialog.ShowDialog(this);
                            }
        }

        /// <summary>
        /// Refreshes each area in order. The first failure skips the rest and is shown as an error,
        /// and the busy state is cleared either way.
        /// </summary>
        private async void RefreshAll(object sender, EventArgs args) {
            SetBusy(true, T("Обновляем список…"));
            try {
                await RefreshConnection();
                await RefreshPrinters(false);
                await RefreshJobs();
                await RefreshStorage(true);
                await RefreshArchive();
                await RefreshAutoPrintStatus();
                message.Text = T("Принтеры, настройки и фотографии обновлены.");
            }
            catch (Exception ex) { ShowError(ex); }
            finally { SetBusy(false, null); }
        }
        private async void SyncClick(object sender, EventArgs args) {
            SetBusy(true, T("Получаем новые задания…"));
            try {
                SyncResult result;
                // Jobs and connection are refreshed before the null check, so the queue is updated
                // even when the sync response cannot be parsed.
                result = json.Deserialize<SyncResult>(await Request("/api/cloud/sync", "POST", new { }));
                await RefreshJobs();
                await RefreshConnection();
                if (result == null) throw new InvalidOperationException(T("Не удалось получить статус подключения."));
                // Messages take priority in this order: storage quota, then upload errors, then
                // pending previews or a partial sync, then plain success. With errors 2 and
                // partial true, the upload-error text wins.
                message.Text = result.errorCode == "STORAGE_QUOTA" || result.warningCode == "STORAGE_QUOTA" ? T("Облачное хранилище заполнено. Макеты на ПК сохранены. Освободите место в личном кабинете; повторим автоматически.") : result.errors > 0 ? T("Часть фотографий не загружена. Повторите синхронизацию.") : result.pendingPreviews > 0 || result.partial ? T("Очередь на ПК обновлена. Не все предпросмотры переданы на сайт; повторим автоматически.") : T("Очередь обновлена.");
            } catch (Exception ex) { ShowError(ex); }
            finally { SetBusy(false, null); }
        }
        private async void SelectedIndexChanged(object sender, EventArgs args) {
            // Skips changes made by code that suppresses selection events and any that fire while
            // the form is being torn down.
            if (suppressSelectionEvents || IsDisposed || Disposing) return;
            var selected = jobs.SelectedItems.Count == 1 ? (Job)jobs.SelectedItems[0].Tag : null;
            var selectedId = selected == null ? null : selected.id;
            // Leaves the preview as it is when the same job is already shown or still loading, so
            // reselecting does not start a duplicate request.
            if (selectedId != null && ((selectedId == previewJobId && preview.Image != null) || selectedId == previewLoadingJobId)) { UpdateJobActions(); return; }
                        // Each new selection bumps the generation, and any earlier request still
                        // in flight will see a mismatch and throw its result away.
                        var generation = ++previewGeneration;
            previewJobId = null; previewLoadingJobId = selectedId;
            print.Enabled = false; deleteJob.Enabled = false;
            // The old image is detached before disposal so the PictureBox never paints a disposed
            // bitmap.
            var oldImage = preview.Image; preview.Image = null; if (oldImage != null) oldImage.Dispose();
            UpdateJobActions();
            // Zero or several selected jobs leave the preview empty.
            if (jobs.SelectedItems.Count != 1) return;
            var job = (Job)jobs.SelectedItems[0].Tag;
            // A job with status "rendering" gets no preview request, and its loading marker is
            // cleared at once.
            if (job.status == "rendering") { previewLoadingJobId = null; return; }
            try {
                var image = await RequestImage("/api/jobs/" + Uri.EscapeDataString(job.id) + "/preview");
                // A result that arrives after disposal or after the selection changed is disposed
                // instead of shown.
                if (IsDisposed || generation != previewGeneration || jobs.SelectedItems.Count != 1 || ((Job)jobs.SelectedItems[0].Tag).id != job.id) { image.Dispose(); return; }
                preview.Image = image; previewJobId = job.id; previewLoadingJobId = null; UpdateJobActions();
            }
            catch (Exception ex) { if (!IsDisposed && !Disposing && generation == previewGeneration) { previewLoadingJobId = null; ShowError(ex); } }
        }
    }
}
