/*
 * Builds the station's main window. The constructor creates every control first, then splits the
 * station URL into a base address and a key, lets BuildLayout arrange the controls, and scales the
 * minimum window and split sizes to the real DPI. A 15-second poll timer drives RefreshAsync, and
 * a 350 ms timer reloads thumbnails while the photos tab is showing. Localization works in two
 * passes: CaptureLocalizedControls records the canonical text of the built control tree, and
 * LanguageChanged replays it through StationLanguage, translating runtime texts from
 * displayedLanguage. A user close only hides the window unless AllowClose is set; a real close
 * stops both timers and disposes images, menus and cached bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CyveRel.Station
{
    internal sealed partial class StationForm : Form
    {
        private AutoPrintStatus autoPrintStatus;
        private readonly Label autoPrintProgress;
        private bool changingDisplayMode;
        private StorageStatus storageStatus;
        private DateTime lastStorageRefresh;
        private readonly Label storageText;
        private ArchiveStatus archiveStatus;
        private int archiveRefreshVersion;
        private string archiveConnectionId;
        private readonly CheckBox savePhotosLocally;
        private readonly CheckBox cleanupPrintedFiles;
        private readonly Label archiveText;
        private readonly Label archiveError;
        private readonly TextBox archiveDirectory;
        private readonly StationCard archivePathHost;
        private readonly StationButton openArchive;
        private readonly StationButton clearCompleted;
        private readonly StationButton clearEvent;
        private readonly StationButton cleanupMore;
        private readonly ContextMenuStrip cleanupMenu;
        private readonly ToolStripMenuItem cleanupCompletedMenu;
        private readonly ToolStripMenuItem cleanupStationMenu;
        private readonly StationComboBox cleanupEvent;
        private readonly StationButton cancelSpool;
        /// <summary>
        /// Field initializers run before the constructor body, so this label is translated with
        /// whatever language is current when the form is created.
        /// </summary>
        private readonly ToolStripMenuItem menuCancelSpool = new ToolStripMenuItem(T("Отменить задание Windows…"));
        private readonly Uri baseUri;
        private readonly string key;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private StationUpdateManifest availableUpdate;
        private bool checkingUpdate;
        private bool downloadingUpdate;
        private bool preparingUpdate;
        private readonly TableLayoutPanel updateBanner;
        private readonly Label updateBannerText;
        private readonly StationButton installUpdate;
        private readonly StationButton checkUpdates;
        private readonly Label updateStatusText;
        /// <summary>
        /// Supplied by the host. When it is null, the Shown handler skips the update check
        /// entirely.
        /// </summary>
        internal Func<Task<StationUpdateManifest>> CheckForUpdate { get; set; }
        internal Func<string, Task<bool>> InstallUpdate { get; set; }
        /// <summary>
        /// While false, a close started by the user hides the window instead of closing it (see the
        /// FormClosing handler).
        /// </summary>
        internal bool AllowClose { get; set; }
        /// <summary>
        /// Payloads longer than 15 × 1024 × 1024 = 15,728,640 characters make the serializer throw
        /// instead of deserializing.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 15 * 1024 * 1024 };

        // Connection state.
        private readonly Label connection;
        private readonly Label connectionWarning;
        private readonly StationButton openCabinet;
        private readonly StationButton openLicenseCabinet;
        private readonly StationButton retryLicense;
        private readonly Label connectionCodeLabel;
        private readonly StationButton changeStation;
        private readonly TextBox code;
        private readonly StationButton connect;

        // Settings controls.
        private readonly StationComboBox printer;
        private readonly StationComboBox paper;
        private readonly Label settingsHint;
        private readonly Label printerWarning;
        private readonly Label printerState;
        private readonly StationButton openQueue;
        private readonly StationButton diagnostics;
        private readonly StationComboBox scaleMode;
        private readonly StationComboBox language;
        /// <summary>
        /// Maps each control captured after layout to three canonical strings: Text (null when the
        /// text is set at runtime), AccessibleName and AccessibleDescription. LanguageChanged
        /// replays them.
        /// </summary>
        private readonly Dictionary<Control, string[]> localizedControls = new Dictionary<Control, string[]>();
        /// <summary>
        /// The language the runtime texts are currently written in. LanguageChanged passes it to
        /// TranslateDisplay as the source language and updates it only after every text has been
        /// converted.
        /// </summary>
        private string displayedLanguage;
        private bool changingLanguage;
        private readonly NumericUpDown offsetX;
        private readonly NumericUpDown offsetY;
        private readonly StationButton testSheet;
        private readonly StationButton clearStation;
        private readonly StationButton sync;
        private readonly StationButton refresh;
        private readonly StationButton toggleAutoPrint;
        private readonly Label printMode;
        private readonly StationButton choosePrinter;
        private readonly StationButton launchGuide;
        private readonly StationButton folderSource;
        private readonly Label galleryArchive;
        private readonly Label settingsNotice;
        private readonly ProgressBar originalsProgress;
        private readonly ProgressBar galleryOriginalsProgress;
        private readonly Label emptyPreviewHint;
        private readonly StationButton deleteJob;
        private readonly StationButton print;
        private readonly StationButton markPrinted;

        // Gallery controls and cached state.
        private readonly StationGallery jobs;
        private readonly ImageList thumbnails;
        /// <summary>
        /// The form owns these cached source bitmaps and disposes each of them in the FormClosed
        /// handler.
        /// </summary>
        private readonly Dictionary<string, Bitmap> thumbnailSources = new Dictionary<string, Bitmap>();
        private readonly Queue<string> thumbnailOrder = new Queue<string>();
        private readonly HashSet<string> failedThumbnails = new HashSet<string>();
        private readonly Dictionary<string, int> thumbnailRevisions = new Dictionary<string, int>();
        private readonly Label emptyGallery;
        private readonly StationComboBox sortOrder;
        private readonly StationComboBox campaignFilter;
        private readonly StationButton selectAll;
        private readonly StationButton clearSelection;
        private bool updatingCampaigns;
        private readonly System.Windows.Forms.Timer thumbnailPoll;
        private bool pollRunning;
        private readonly Label galleryConnection;
        private readonly Label galleryWarning;
        private readonly Label selectedStatus;
        private readonly Label selectedHint;
        /// <summary>
        /// Slots are indexed by filter number. CaptureLocalizedControls treats any control found in
        /// this array as having runtime text.
        /// </summary>
        private readonly StationButton[] filterButtons = new StationButton[5];
        /// <summary>
        /// LanguageChanged pairs these three buttons by index with its three size names, so the
        /// array length has to stay at three.
        /// </summary>
        private readonly StationViewButton[] viewButtons = new StationViewButton[3];
        private readonly ToolTip viewTips = new ToolTip();
        private int selectedFilter;
        /// <summary>
        /// Index into viewButtons. LanguageChanged marks the button at this index with the
        /// selected-size description.
        /// </summary>
        private int selectedDisplayMode = 1;
        private readonly Panel photosTab;
        private readonly Panel settingsTab;
        private readonly StationSectionButton photosNav;
        private readonly StationSectionButton settingsNav;
        private readonly TableLayoutPanel previewPlacement;
        private SplitContainer mainSplit;
        private double previewSplitRatio = 0.55;
        private bool arrangingPreviewSplit;
        private bool previewLayoutInitialized;
        private bool draggingPreview;
        private int previewDragStartY;
        private int previewDragStartOffset;
        private readonly ContextMenuStrip jobMenu;
        private readonly ToolStripMenuItem menuPrint;
        private readonly ToolStripMenuItem menuRetry;
        private readonly ToolStripMenuItem menuReprint;
        private readonly ToolStripMenuItem menuMarkPrinted;
        private readonly ToolStripMenuItem menuDelete;

        // Preview and status footer.
        private readonly PictureBox preview;
        private readonly Label message;
        private readonly Image brandSymbol;
        private readonly Image brandWordmark;
        private readonly Icon brandIcon;
        private readonly System.Windows.Forms.Timer poll;
        /// <summary>
        /// Both arrays start empty rather than null, so the thumbnail timer can pass currentJobs
        /// before the first poll has filled it.
        /// </summary>
        private Printer[] printers = new Printer[0];
        private bool loading;
        private bool suppressSettingsEvents;
        private int previewGeneration = 0;
        private string previewJobId;
        private string previewLoadingJobId;
        private bool suppressSelectionEvents;
        private bool thumbnailsLoading;
        private bool modeChanging;
        private bool compactLayout;
        private bool arrangingCompact;
        private Action applyCompactLayout;
        private bool stationConnected;
        private bool editingStationConnection;
        private Job[] currentJobs = new Job[0];
        private string renderedJobsVersion;
        private Settings savedSettings = new Settings();

        /// <summary>
        /// Win32 SendMessage: sends a message to a window handle and returns the handler's result.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// stationUrl must be an absolute URI, because the Uri constructor throws on a relative or
        /// malformed string before any layout happens.
        /// </summary>
        internal StationForm(string stationUrl)
        {
            // These labels must exist before BuildLayout wires every filter, view and menu item.
            autoPrintProgress = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = StationPalette.Chocolate };
            storageText = new Label();
            savePhotosLocally = new CheckBox { Checked = true, AutoSize = false, Height = 40 };
            cleanupPrintedFiles = new CheckBox { AutoSize = false, Height = 48 };
            archiveText = new Label { AutoSize = true };
            archiveError = new Label { AutoSize = true, ForeColor = Color.FromArgb(185, 62, 55) };
            archiveDirectory = new TextBox { ReadOnly = true, Multiline = false, AutoSize = false, WordWrap = false, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = StationPalette.Chocolate };
            archivePathHost = new StationCard { Padding = new Padding(10, 6, 10, 6), Height = 36 };
            openArchive = new StationButton();
            clearCompleted = new StationButton();
            clearEvent = new StationButton { Destructive = true };
            cleanupMore = new StationButton { AutoSize = true };
            cleanupMenu = new ContextMenuStrip();
            cleanupCompletedMenu = new ToolStripMenuItem();
            cleanupStationMenu = new ToolStripMenuItem();
            cleanupEvent = new StationComboBox();
            cancelSpool = new StationButton { Destructive = true };
            updateBanner = new TableLayoutPanel();
            updateBannerText = new Label { AutoSize = true };
            installUpdate = new StationButton { Primary = true, AutoSize = true };
            checkUpdates = new StationButton { AutoSize = true };
            updateStatusText = new Label { AutoSize = true };
            // Connection state.
            connection = new Label();
            connectionWarning = new Label { AutoSize = true, ForeColor = Color.FromArgb(153, 101, 32) };
            openCabinet = new StationButton { AutoSize = true };
            openLicenseCabinet = new StationButton { AutoSize = true, Visible = false };
            retryLicense = new StationButton { AutoSize = true, Visible = false };
            connectionCodeLabel = new Label();
            changeStation = new StationButton { AutoSize = true };
            code = new TextBox();
            connect = new StationButton { Primary = true };

            // Settings controls.
            printer = new StationComboBox();
            paper = new StationComboBox();
            settingsHint = new Label();
            printerWarning = new Label();
            printerState = new Label();
            openQueue = new StationButton();
            diagnostics = new StationButton();
            scaleMode = new StationComboBox();
            language = new StationComboBox();
            offsetX = new NumericUpDown();
            offsetY = new NumericUpDown();
            testSheet = new StationButton();
            clearStation = new StationButton { Destructive = true };
            sync = new StationButton();
            refresh = new StationButton();
            toggleAutoPrint = new StationButton { Primary = true };
            printMode = new Label();
            choosePrinter = new StationButton { AutoSize = true };
            launchGuide = new StationButton { AutoSize = true };
            folderSource = new StationButton { AutoSize = true };
            galleryArchive = new Label { AutoSize = true };
            settingsNotice = new Label { AutoSize = true, ForeColor = Color.FromArgb(153, 101, 32) };
            originalsProgress = new ProgressBar { Height = 6, Width = 260, Margin = new Padding(3, 1, 3, 1) };
            galleryOriginalsProgress = new ProgressBar { Height = 10, Width = 260 };
            emptyPreviewHint = new Label { AutoSize = true };
            deleteJob = new StationButton { Destructive = true };
            print = new StationButton { Primary = true };
            markPrinted = new StationButton();

            // Gallery controls and cached state.
            jobs = new StationGallery();
            thumbnails = new ImageList();
            emptyGallery = new Label();
            sortOrder = new StationComboBox();
            campaignFilter = new StationComboBox();
            selectAll = new StationButton();
            clearSelection = new StationButton();
            // Interval is in milliseconds, so thumbnails are rechecked about three times a second
            // while the tick condition holds.
            thumbnailPoll = new System.Windows.Forms.Timer { Interval = 350 };
            galleryConnection = new Label();
            galleryWarning = new Label { AutoSize = true, ForeColor = Color.FromArgb(153, 101, 32) };
            selectedStatus = new Label();
            selectedHint = new Label();
            photosTab = new Panel();
            settingsTab = new Panel();
            photosNav = new StationSectionButton();
            settingsNav = new StationSectionButton();
            previewPlacement = new TableLayoutPanel();

            // Preview and status footer.
            jobMenu = new ContextMenuStrip();
            menuPrint = new ToolStripMenuItem(T("Отправить на печать"));
            menuRetry = new ToolStripMenuItem(T("Повторить подготовку задания"));
            menuReprint = new ToolStripMenuItem(T("Напечатать ещё одну копию…"));
            menuMarkPrinted = new ToolStripMenuItem(T("Отметить как напечатанное"));
            menuDelete = new ToolStripMenuItem(T("Удалить из очереди"));
            preview = new PictureBox();
            message = new Label();
            brandSymbol = StationBrand.LoadSymbol();
            brandWordmark = StationBrand.LoadWordmark();
            brandIcon = StationBrand.LoadIcon();
            // 15000 ms, so the station refreshes every 15 seconds from the moment the constructor
            // finishes.
            poll = new System.Windows.Forms.Timer { Interval = 15000 };

            // Paired with ResumeLayout(true) after BuildLayout, so adding the whole control tree
            // triggers one layout pass instead of one per control.
            SuspendLayout();
            // Declares the layout as designed at 96 DPI; with Dpi scaling, WinForms multiplies
            // sizes by the current DPI divided by 96.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Uri requestedUri = new Uri(stationUrl);
            // GetLeftPart(Authority) keeps only scheme, host and port. A URL with a path, query
            // and fragment is reduced to its origin, and all requests are built against that base.
            baseUri = new Uri(requestedUri.GetLeftPart(UriPartial.Authority));
            // The key travels in the fragment: "#abc" yields "abc". The path and query are
            // discarded.
            key = requestedUri.Fragment.TrimStart('#');
            Text = T("CyveRel — станция печати") + " · 0.2.78";
            Icon = brandIcon;
            StartPosition = FormStartPosition.CenterScreen;
            // Large enough for the four-card settings grid. The minimum is scaled to the real
            // screen DPI and clamped to the monitor's work area once the layout is built.
            MinimumSize = new Size(960, 600);
            Size = new Size(1280, 790);
            BackColor = StationPalette.Canvas;
            ForeColor = StationPalette.Chocolate;
            Font = new Font("Segoe UI", 10F);

            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                // Only UserClosing is intercepted. Closes from Windows shutdown, Task Manager or
                // an application exit call proceed even while AllowClose is false.
                if (!AllowClose && args.CloseReason == CloseReason.UserClosing)
                {
                    args.Cancel = true;
                    Hide();
                }
            };

            // Cleanup runs only on a real close, never on the hide path above.
            FormClosed += delegate
            {
                // The subscription is removed first, so a later language switch cannot reach this
                // disposed form.
                StationLanguage.Changed -= LanguageChanged;
                // Both timers are stopped before disposal, so no tick can touch controls being
                // torn down.
                poll.Stop();
                poll.Dispose();
                thumbnailPoll.Stop();
                thumbnailPoll.Dispose();
                // The image is detached from the PictureBox before it is disposed, so the box
                // never paints a disposed bitmap.
                Image displayed = preview.Image;
                preview.Image = null;
                if (displayed != null) displayed.Dispose();
                jobMenu.Dispose();
                cleanupMenu.Dispose();
                clearCompleted.Dispose();
                clearStation.Dispose();
                viewTips.Dispose();
                thumbnails.Dispose();
                // The source bitmaps are separate from the ImageList and are released here
                // explicitly.
                foreach (Bitmap source in thumbnailSources.Values) source.Dispose();
                brandSymbol.Dispose();
                brandWordmark.Dispose();
                brandIcon.Dispose();
            };

            // BuildLayout must come before CaptureLocalizedControls, because only controls already
            // in the tree get recorded. It must also assign mainSplit, which is dereferenced
            // below.
            BuildLayout();
            CaptureLocalizedControls(this);
            // Recorded before subscribing, so the first Changed event translates runtime texts
            // from the language they were created in.
            displayedLanguage = StationLanguage.Current;
            StationLanguage.Changed += LanguageChanged;
            ResumeLayout(true);

            // Convert the 960×600 baseline using this form's real DPI, clamped to the
            // monitor's work area.
            using (Graphics graphics = CreateGraphics())
            {
                // Worked example at 144 DPI (scale 1.5): the 960×600 baseline becomes 1440×900. On
                // a 1366×728 work area, each dimension is clamped to 1366×728.
                Rectangle monitor = Screen.FromControl(this).WorkingArea;
                MinimumSize = new Size(
                    Math.Min(monitor.Width, (int)Math.Ceiling(960F * graphics.DpiX / 96F)),
                    Math.Min(monitor.Height, (int)Math.Ceiling(600F * graphics.DpiY / 96F)));
                // Shrinks the 1280×790 starting size to fit the work area, so the window never
                // opens larger than the monitor.
                Size = new Size(Math.Min(Width, monitor.Width), Math.Min(Height, monitor.Height));

                // At 144 DPI the split panels need at least 825 and 420 pixels, computed from 550
                // and 280 at 96 DPI.
                mainSplit.Panel1MinSize = (int)Math.Ceiling(550F * graphics.DpiX / 96F);
                mainSplit.Panel2MinSize = (int)Math.Ceiling(280F * graphics.DpiX / 96F);
            }

            // The update check runs once, when the window first appears. Any exception from the
            // check or from showing its result is swallowed, so a failed check never affects
            // startup.
            Shown += async delegate { if (CheckForUpdate != null) { try { ShowUpdate(await CheckForUpdate(), true); } catch { } } };
            // Every tick awaits RefreshAsync, which runs the poll tick handler synchronously.
            poll.Tick += async delegate { await RefreshAsync(); };
            poll.Start();
            // Thumbnail loading is skipped while the form is hidden or the settings tab is
            // showing, so a hidden window does no thumbnail work.
            thumbnailPoll.Tick += delegate { if (Visible && photosTab.Visible) LoadThumbnails(currentJobs); };
            thumbnailPoll.Start();
        }

        /// <summary>
        /// Every user-facing string goes through StationLanguage.Text, which maps a source string
        /// to the current language.
        /// </summary>
        private static string T(string text) { return StationLanguage.Text(text); }

        /// <summary>
        /// Walks the tree depth-first, recording every control and its descendants. The indexer
        /// assignment overwrites any earlier entry, so a control captured twice keeps only its
        /// latest canonical strings.
        /// </summary>
        private void CaptureLocalizedControls(Control control)
        {
            // Input controls, and labels or buttons whose text is rewritten at runtime, are marked
            // dynamic. Their Text is never restored from the capture; LanguageChanged refreshes
            // them through their own update methods or TranslateDisplay instead.
            bool dynamicText = control is TextBoxBase || control is StationComboBox || control is NumericUpDown || control is ListView ||
                control == storageText || control == archiveText || control == archiveError || control == connection || control == connectionWarning || control == galleryWarning || control == changeStation ||
                control == galleryConnection || control == selectedStatus || control == selectedHint || control == emptyGallery || control == message || control == galleryArchive ||
                control == autoPrintProgress || control == settingsNotice || control == launchGuide || control == updateBannerText || control == updateStatusText || control == installUpdate || control == printMode || control == toggleAutoPrint || control == print || control == deleteJob || control == markPrinted || Array.IndexOf(filterButtons, control) >= 0;
            localizedControls[control] = new string[] { dynamicText ? null : StationLanguage.Canonical(control.Text),
                StationLanguage.Canonical(control.AccessibleName), StationLanguage.Canonical(control.AccessibleDescription) };
            foreach (Control child in control.Controls) CaptureLocalizedControls(child);
        }

        /// <summary>
        /// Can be raised from any thread. The call is re-posted to the UI thread with BeginInvoke,
        /// and it returns immediately once the form is disposed.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs args)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)(() => LanguageChanged(sender, args))); return; }
            SuspendLayout();
            // The previous suppression state is saved and restored rather than reset to false, so
            // a language switch during an outer suppressed update leaves it suppressed. Setting
            // SelectedIndex below would otherwise fire settings handlers.
            bool previousSuppression = suppressSettingsEvents;
            suppressSettingsEvents = true;
            changingLanguage = true;
            try
            {
                foreach (KeyValuePair<Control, string[]> entry in localizedControls)
                {
                    if (entry.Key.IsDisposed) continue;
                    if (entry.Value[0] != null) entry.Key.Text = T(entry.Value[0]);
                    entry.Key.AccessibleName = T(entry.Value[1]); entry.Key.AccessibleDescription = T(entry.Value[2]);
                }
                // TranslateDisplay converts from displayedLanguage, which still holds the old
                // language at this point. This is why displayedLanguage is updated only at the
                // end.
                connection.Text = StationLanguage.TranslateDisplay(connection.Text, displayedLanguage);
                galleryConnection.Text = StationLanguage.TranslateDisplay(galleryConnection.Text, displayedLanguage);
                connectionWarning.Text = StationLanguage.TranslateDisplay(connectionWarning.Text, displayedLanguage);
                galleryWarning.Text = StationLanguage.TranslateDisplay(galleryWarning.Text, displayedLanguage);
                UpdateConnectionEditor(); message.Text = StationLanguage.TranslateDisplay(message.Text, displayedLanguage);
                updateBannerText.Text = StationLanguage.TranslateDisplay(updateBannerText.Text, displayedLanguage);
                updateStatusText.Text = StationLanguage.TranslateDisplay(updateStatusText.Text, displayedLanguage);
                // Chosen directly from the language code: "en" gets the English label, and every
                // other code gets the other one.
                installUpdate.Text = StationLanguage.Current == "en" ? "Update" : "Обновить";
                // Assumes the language combo lists its two entries in that order, with English at
                // index 1.
                language.SelectedIndex = StationLanguage.Current == "en" ? 1 : 0;
                // Replacing a combo item can disturb its selection, so both indexes are saved
                // first and restored after the new item texts are written.
                int mode = scaleMode.SelectedIndex, order = sortOrder.SelectedIndex;
                scaleMode.Items[0] = T("Вписать в область печати"); scaleMode.Items[1] = T("По размеру файла, 300 DPI");
                scaleMode.SelectedIndex = mode;
                sortOrder.Items[0] = T("Сначала новые"); sortOrder.Items[1] = T("Сначала старые"); sortOrder.Items[2] = T("По статусу");
                sortOrder.SelectedIndex = order;
                jobs.Columns[0].Text = T("Фотография"); jobs.Columns[1].Text = T("Статус");
                // Menu items and list columns are not Controls, so the tree capture never records
                // them; their texts are reassigned here directly.
                menuPrint.Text = T("Отправить на печать"); menuRetry.Text = T("Повторить подготовку задания");
                UpdateCleanupMenu();
                menuReprint.Text = T("Напечатать ещё одну копию…"); menuDelete.Text = T("Удалить из очереди");
                // One name per view button, in the same index order as viewButtons.
                string[] sizes = new string[] { T("Мелкие миниатюры"), T("Средние миниатюры"), T("Крупные миниатюры") };
                for (int i = 0; i < viewButtons.Length; i++)
                {
                    viewButtons[i].AccessibleName = sizes[i]; viewTips.SetToolTip(viewButtons[i], sizes[i]);
                    viewButtons[i].AccessibleDescription = T(i == selectedDisplayMode ? "Выбранный размер миниатюр" : "Изменить размер миниатюр");
                }
                // These calls rebuild the texts that depend on runtime state in the new language.
                // SelectSection re-applies whichever section is currently active.
                UpdateCampaigns(); UpdateCleanupEvents(); RenderJobs(); UpdateStorageText(); UpdateArchiveText(); UpdatePrintModeUi(); SelectSection(photosNav.Active);
                // Reached only if every step above succeeds. After an exception, the old language
                // remains the source for the next switch.
                displayedLanguage = StationLanguage.Current;
            }
            finally
            {
                // Runs even after an exception, so the flag is never left set and the suppression
                // state is restored.
                changingLanguage = false; suppressSettingsEvents = previousSuppression;
                ResumeLayout(true);
                // Compact layout is re-applied after ResumeLayout, because new text lengths can
                // change the sizes it depends on.
                if (applyCompactLayout != null) applyCompactLayout();
                Invalidate(true);
            }
        }

        /// <summary>
        /// Each caption gets its own semibold font, with extra top margin to separate it from the
        /// controls above.
        /// </summary>
        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 8, 0, 4) };
        }

        /// <summary>
        /// Forwards the manifest to SetAvailableUpdate, which stores and presents the available
        /// update.
        /// </summary>
        private void ShowUpdate(StationUpdateManifest manifest, bool checkedNow) { SetAvailableUpdate(manifest); }

        /// <summary>
        /// Runs the poll tick handler synchronously, with the poll timer as sender, and returns an
        /// already completed task. The await in the timer handler therefore finishes as soon as
        /// PollTimerTick returns.
        /// </summary>
        private Task RefreshAsync() { PollTimerTick(poll, EventArgs.Empty); return Task.FromResult(0); }
    }
}
