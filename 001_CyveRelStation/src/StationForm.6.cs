using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CyveRel.Station {
internal sealed partial class StationForm : Form {
    private sealed class FolderStatus {
        public FolderProfile profile { get; set; }
        public int baselineCount { get; set; }
        public int importedCount { get; set; }
        public int pending { get; set; }
        public string error { get; set; }
        public string[] allowedThemes { get; set; }
    }
    private sealed class ReadyTheme {
        public object layout { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string caption { get; set; }
        public string preset { get; set; }
        public string overlayUrl { get; set; }
        public string previewUrl { get; set; }
        public string category { get; set; }
        public string title { get; set; }
        public string badge { get; set; }
        public string description { get; set; }
    }
    private sealed class ReadyThemes {
        public ReadyTheme[] data { get; set; }
    }
    private sealed class SelectedTheme {
        public ReadyTheme theme;
        public string overlayBase64;
    }
    private sealed class AutoPrintEvent {
        public string eventKey { get; set; }
        public string campaignName { get; set; }
        public int waitingCount { get; set; }
        public int readyCount { get; set; }
        public int importingCount { get; set; }
        /// <summary>
        /// Lists and combo boxes that have no DisplayMember show ToString, so they show the
        /// campaign name.
        /// </summary>
        public override string ToString() {
            return campaignName;
        }
    }
    private sealed class AutoPrintPreview {
        public string token { get; set; }
        public string printer { get; set; }
        public string paper { get; set; }
        public AutoPrintEvent[] events { get; set; }
    }

    private async void LanguageChangedLegacy(object sender, EventArgs args) {
        await LoadAll();
    }

    private async void PollTimerTick(object sender, EventArgs args) {
        // A tick is skipped while the form is hidden, while a load is running, while the previous
        // poll is still awaiting, or while a dropdown is open. Refreshing then could change the
        // list under an open dropdown.
        if (!Visible || loading || pollRunning || HasOpenDropdown()) return;
        // Set before the first await, so a tick that fires during the refreshes sees the flag and
        // returns.
        pollRunning = true;
        try {
            await RefreshConnection();
            await RefreshJobs();
            await RefreshPrinters(true);
            await RefreshStorage(false);
            await RefreshArchive();
            await RefreshAutoPrintStatus();
        } catch (Exception error) {
            if (!HasOpenDropdown()) ShowError(error);
        } finally {
            // Cleared in finally, so a failed refresh doesn't block every later tick.
            pollRunning = false;
        }
    }

    private void BuildLayout() {
        SuspendLayout();
        TableLayoutPanel root = new TableLayoutPanel { BackColor = T.Background, ColumnCount = 1, Dock = DockStyle.Fill, Padding = Dp(T.Padding), RowCount = 3 };
        FlowLayoutPanel header = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = Dp(new Padding(0, 0, 0, T.Padding.Right)), WrapContents = false };
        PictureBox symbol = new PictureBox { Image = Assets.Icon("icon-symbol.png", 48, 54), Margin = Dp(new Padding(0, 0, 8, 12)), Size = new Size(48, 54), SizeMode = PictureBoxSizeMode.Zoom };
        PictureBox wordmark = new PictureBox { Image = Assets.Icon("icon-wordmark.png", 180, 60), Margin = Dp(new Padding(0, 0, 0, 12)), Size = new Size(180, 60), SizeMode = PictureBoxSizeMode.Zoom };
        TableLayoutPanel sections = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill, Margin = Dp(new Padding(0, 0, 0, 16)), RowCount = 2 };
        FlowLayoutPanel navigation = new FlowLayoutPanel { AutoSize = true, BackColor = T.SurfaceAlt, FlowDirection = FlowDirection.LeftToRight, Margin = Dp(new Padding(0, 0, 0, 16)), Padding = Dp(new Padding(4)), WrapContents = false };
        photosNav = StationUi.SectionButton("Жетоны печати", "photos");
        settingsNav = StationUi.SectionButton("Настройка печати", "settings");
        navigation.Controls.AddRange(new Control[] { photosNav, settingsNav });
        FlowLayoutPanel sidebar = new FlowLayoutPanel { AutoScroll = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = Dp(new Padding(0, 0, 8, 0)), WrapContents = false };
        StationCard connectionGroup = new StationCard { Dock = DockStyle.Top, Padding = Dp(new Padding(14, 12, 14, 12)), Title = "Связь с сервером" };
        StationCard archiveGroup = new StationCard { Dock = DockStyle.Top, Padding = Dp(new Padding(14, 12, 14, 12)), Title = "Архив печати" };
        Margin = Dp(new Padding(0, 0, 0, 12));
        FlowLayoutPanel connectionControls = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        FlowLayoutPanel archiveControls = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        connectionControls.Controls.AddRange(new Control[] { StationUi.Label("Код станции"), code, StationUi.Label("Язык станции"), language });
        FlowLayoutPanel connectionActions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = Dp(new Padding(0, 10, 0, 0)), WrapContents = true };
        connectionActions.Controls.Add(login);
        connectionControls.Controls.Add(connectionActions);
        connectionGroup.Controls.Add(connectionControls);
        archiveControls.Controls.AddRange(new Control[] { savePhotosLocally, StationUi.Label("Папка сохранения"), StationUi.UnscaledControlRow(archiveDirectory, browse, 38), reportArchive });
        archiveGroup.Controls.Add(archiveControls);
        StationCard settingsGroup = new StationCard { Dock = DockStyle.Top, Padding = Dp(new Padding(14, 12, 14, 12)), Title = "Параметры печати" };
        FlowLayoutPanel settingsControls = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Panel printerPaperRow = new Panel { Height = printer.Height, Margin = Dp(new Padding(0, 3, 0, 3)) };
        Label printerLabel = StationUi.Label("Принтер");
        printer.SetBounds(0, Dp(22), 200, printer.Height);
        Label paperLabel = StationUi.Label("Размер бумаги");
        paper.SetBounds(208, Dp(22), 200, paper.Height);
        printerPaperRow.Controls.AddRange(new Control[] { printerLabel, paperLabel, printer, paper });
        scaleMode.DisplayMember = nameof(ScaleOption.Text); scaleMode.ValueMember = nameof(ScaleOption.Value); scaleMode.Items.AddRange(new[] { new ScaleOption("По размеру страницы", 0), new ScaleOption("На всю страницу", 3), new ScaleOption("Разумный размер", 1), new ScaleOption("Без изменения размера", 2) });
        settingsControls.Controls.AddRange(new Control[] { StationUi.Label("Масштаб печати"), scaleMode, printerPaperRow, copies });
        settingsGroup.Controls.Add(settingsControls);

        StationCard clearGroup = new StationCard { Dock = DockStyle.Top, Padding = Dp(new Padding(14, 12, 14, 12)), Title = "Очистка" };
        FlowLayoutPanel clearControls = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        FlowLayoutPanel cleanupActions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = Dp(new Padding(0, 10, 0, 0)), WrapContents = true };
        cleanupActions.Controls.AddRange(new Control[] { clearPath, clearUnavailable, apply });
        clearGroup.Controls.Add(cleanupActions);
        clearControls.Controls.AddRange(new Control[] { cleanupPrintedFiles, cleanupEvent, cleanupActions });
        clearGroup.Controls.Add(clearControls);
        sidebar.Controls.AddRange(new Control[] { connectionGroup, archiveGroup, settingsGroup, clearGroup });
        // leftSettings and rightSettings stay null until further down. arrangeSettings returns at
        // once until a VisibleChanged handler sets settingsLayoutReady, so handlers fired before
        // then can't reach the null panels.
        bool settingsLayoutReady = false, arrangingSettings = false;
        Panel leftSettings = null, rightSettings = null;
        // Lays out the four settings cards as two columns, or as one when the sidebar is narrow.
        // Setting widths and heights here raises the SizeChanged and Layout events hooked below,
        // and arrangingSettings stops that recursion. Widths must be set before heights are
        // measured, and heights before the cards are stacked.
        Action arrangeSettings = delegate {
            if (!settingsLayoutReady || arrangingSettings) return;
            arrangingSettings = true;
            try {
            int gap = Math.Max(8, leftSettings.Margin.Right);
            // The scroll bar width is always reserved, so the column width doesn't change when the
            // auto-scrolling sidebar shows or hides its bar.
            int availableWidth = Math.Max(1, sidebar.ClientSize.Width - sidebar.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            // At a 9 pt font a column needs ceil(380 * 9 / 10) = 342 px. Two columns then need 342
            // * 2 + gap, which is 700 px with a 16 px gap.
            int minimumColumnWidth = (int)Math.Ceiling(380 * Font.Size / 10.0);
            bool twoColumns = availableWidth >= minimumColumnWidth * 2 + gap;
            // With two columns and 900 px available and a 16 px gap, each column is (900 - 16) / 2
            // = 442. Math.Max keeps the width at least 1 when the sidebar is narrower than the
            // gap.
            int columnWidth = Math.Max(1, twoColumns ? (availableWidth - gap) / 2 : availableWidth - gap);
            leftSettings.Width = rightSettings.Width = columnWidth;
            foreach (StationCard card in new[] { connectionGroup, settingsGroup, clearGroup, archiveGroup }) {
                StationCard current = card;
                current.Width = columnWidth;
                current.PerformLayout();
            }
            foreach (FlowLayoutPanel controlGroup in new[] { connectionControls, settingsControls, clearControls, archiveControls })
                foreach (Control control in controlGroup.Controls)
                    if (control is Label label) StationForm.BoundFlowLabel(label, controlGroup);
            StationForm.FitFlowWidth(savePhotosLocally, archiveControls);
            StationForm.FitFlowWidth(archivePathHost, archiveControls);
            archivePathHost.Height = archiveDirectory.PreferredHeight + archivePathHost.Padding.Vertical;
            archivePathHost.PerformLayout();
            StationForm.FitFlowWidth(code, connectionControls);
            StationForm.FitFlowWidth(language, connectionControls);
            StationForm.FitFlowWidth(cleanupPrintedFiles, clearControls);
            StationForm.FitFlowWidth(cleanupEvent, clearControls);
            StationForm.FitFlowWidth(scaleMode, settingsControls);
            StationForm.FitFlowWidth(printerPaperRow, settingsControls);
            int rowGap = gap;
            // Printer and paper sit side by side only when the row is at least 450 * Font.Size /
            // 10 wide, which is 405 px at 9 pt. Otherwise paper stacks under printer.
            bool horizontalFields = printerPaperRow.Width >= 450 * Font.Size / 10.0;
            int rowColumnWidth = horizontalFields ? (printerPaperRow.Width - rowGap) / 2 : printerPaperRow.Width;
            int rowLabelHeight = Math.Max(printerLabel.PreferredHeight, paperLabel.PreferredHeight);
            int rowControlHeight = Math.Max(printer.Height, paper.Height);
            printerLabel.Location = Point.Empty;
            printer.SetBounds(0, rowLabelHeight + 4, rowColumnWidth, printer.Height);
            int paperX = horizontalFields ? rowColumnWidth + rowGap : 0;
            // In the stacked form the paper label starts 8 px below the printer box.
            int paperLabelY = horizontalFields ? 0 : printer.Bottom + 8;
            paperLabel.Location = new Point(paperX, paperLabelY);
            paper.SetBounds(paperX, paperLabelY + rowLabelHeight + 4, rowColumnWidth, paper.Height);
            // The row's height follows whichever box ends lower, so the flow panel makes room for
            // both layouts.
            printerPaperRow.Height = Math.Max(printer.Bottom, paper.Bottom);
            foreach (FlowLayoutPanel flow in new[] { connectionActions, cleanupActions }) {
                FlowLayoutPanel controlGroup = ReferenceEquals(flow, connectionActions) ? connectionControls : clearControls;
                // The button rows get the width left inside their card. A MaximumSize height of 0
                // leaves the height unbounded, so WrapContents breaks the buttons onto new lines
                // instead of widening the card.
                int actionWidth = Math.Max(1, controlGroup.ClientSize.Width - controlGroup.Padding.Horizontal - flow.Margin.Horizontal);
                flow.MaximumSize = new Size(actionWidth, 0);
                flow.Width = actionWidth;
                flow.PerformLayout();
            }
            foreach (StationCard card in new[] { connectionGroup, settingsGroup, clearGroup, archiveGroup }) {
                StationCard current = card;
                FlowLayoutPanel controls = (FlowLayoutPanel)current.Controls[0];
                controls.PerformLayout();
                // Measured at the fixed current width with height 0, so the preferred height
                // includes wrapped rows. The 4 px is added on top of the card padding.
                current.Height = controls.GetPreferredSize(new Size(controls.ClientSize.Width, 0)).Height + current.Padding.Vertical + 4;
                current.PerformLayout();
            }
            // Connection is stacked above archive in the left panel, and settings above clear in
            // the right panel. Each panel's height is the bottom of its lower card.
            connectionGroup.Location = Point.Empty;
            archiveGroup.Location = new Point(0, connectionGroup.Bottom + gap);
            settingsGroup.Location = Point.Empty;
            clearGroup.Location = new Point(0, settingsGroup.Bottom + gap);
            leftSettings.Height = archiveGroup.Bottom;
            rightSettings.Height = clearGroup.Bottom;
            } finally { arrangingSettings = false; }
        };
        sidebar.Resize += delegate { arrangeSettings(); };
        sidebar.Layout += (sender, args) => arrangeSettings();
        connectionControls.SizeChanged += delegate { arrangeSettings(); };
        cleanupActions.SizeChanged += delegate { arrangeSettings(); };
        settingsControls.SizeChanged += delegate { arrangeSettings(); };
        savePhotosLocally.CheckedChanged += delegate { arrangeSettings(); };
        archiveDirectory.TextChanged += delegate { arrangeSettings(); };
        archiveDirectory.FontChanged += delegate { arrangeSettings(); };
        archiveDirectory.SizeChanged += delegate { arrangeSettings(); };
        cleanupPrintedFiles.CheckedChanged += delegate { arrangeSettings(); };
        cleanupEvent.CheckedChanged += delegate { arrangeSettings(); };
        clearPath.CheckedChanged += delegate { arrangeSettings(); };
        clearUnavailable.CheckedChanged += delegate { arrangeSettings(); };
        printer.TextChanged += delegate { arrangeSettings(); };
        paper.TextChanged += delegate { arrangeSettings(); };
        printerPaperRow.SizeChanged += delegate { arrangeSettings(); };
        connectionGroup.PerformLayout();
        archiveGroup.PerformLayout();
        settingsGroup.PerformLayout();
        clearGroup.PerformLayout();
        // A control has one parent, so adding the cards here takes them out of the sidebar.
        leftSettings = new Panel {
            Margin = Dp(new Padding(0, 0, 16, 0)),
            Width = 380
        };
        rightSettings = new Panel {
            Margin = Dp(new Padding(16, 0, 0, 0)),
            Width = 380
        };
        leftSettings.Controls.AddRange(new Control[] { archiveGroup, connectionGroup });
        rightSettings.Controls.AddRange(new Control[] { clearGroup, settingsGroup });
        printPanel = new TableLayoutPanel {
            AutoScroll = true,
            ColumnCount = 2,
            ColumnStyles = {
                new ColumnStyle(SizeType.Absolute, 380f * 96f / 96f),
                new ColumnStyle(SizeType.Absolute, 380f * 96f / 96f)
            },
            Dock = DockStyle.Fill,
            Padding = Dp(new Padding(8, 8, 8, 8)),
            RowCount = 1
        };
        printPanel.Controls.Add(leftSettings, 0, 0);
        printPanel.Controls.Add(rightSettings, 1, 0);
        Label queueTitle = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 15F), ForeColor = T.Text, Text = "Задания на печать" };
        FlowLayoutPanel toolbar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = Dp(new Padding(0, 0, 0, 12)), WrapContents = true };
        filterButtons[0] = StationUi.FilterButton("Ожидающие бэйджи"); filterButtons[0].Click += FilterTilesClick;
        filterButtons[1] = StationUi.FilterButton("Отменённые бэйджи"); filterButtons[1].Click += FilterTilesClick;
        filterButtons[2] = StationUi.FilterButton("Ошибки"); filterButtons[2].Click += FilterTilesClick;
        filterButtons[3] = StationUi.FilterButton("Готово"); filterButtons[3].Click += FilterTilesClick;
        filterButtons[4] = StationUi.FilterButton("В процессе"); filterButtons[4].Click += FilterTilesClick;
        campaignFilter.DisplayMember = nameof(CampaignOption.Label); campaignFilter.ValueMember = nameof(CampaignOption.Value); campaignFilter.Items.Add(new CampaignOption("Все кампании", "")); campaignFilter.SelectedIndex = 0; campaignFilter.Width = 195; campaignFilter.SelectedIndexChanged += FilterChanged; sortOrder.DisplayMember = nameof(SortOption.Label); sortOrder.ValueMember = nameof(SortOption.Value); sortOrder.Items.AddRange(new[] { new SortOption("Порядок печати", ""), new SortOption("Дата", "date") }); sortOrder.SelectedIndex = 0; sortOrder.Width = 195; sortOrder.SelectedIndexChanged += FilterChanged;
        viewButtons[0] = StationUi.ViewModeButton(System.Drawing.Image.FromFile(Assets.Asset("grid.svg"))); viewButtons[0].Click += ViewModeClick;
        viewButtons[1] = StationUi.ViewModeButton(System.Drawing.Image.FromFile(Assets.Asset("compact.svg"))); viewButtons[1].Click += ViewModeClick;
        sync.Text = "Скачать новые задания"; sync.AutoSize = true;
        printMode.DisplayMember = nameof(PrintModeOption.Text); printMode.Items.AddRange(new[] { new PrintModeOption("Печатать вручную", false), new PrintModeOption("Печатать само", true) }); printMode.Width = 130;
        archiveActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, MinimumSize = new Size(300, 0), WrapContents = false };
        archiveActions.Controls.AddRange(new Control[] { selectReportRows, selectAllReport, clearReportSelection, deleteSelectedReportRows, refreshArchive });
        archivePanel = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, Padding = Dp(new Padding(8)), RowCount = 2 };
        archiveGridHost = new Panel { Dock = DockStyle.Fill, MinimumSize = new Size(300, 0) };
        archivePanel.Controls.Add(archiveActions, 0, 0); archivePanel.Controls.Add(archiveGridHost, 0, 1);
        galleryView = new VirtualTileView { Dock = DockStyle.Fill, TileSize = new Size(164, 184) }; galleryView.SelectionChanged += delegate { UpdateSelectionUi(); };
        StationCard galleryCard = new StationCard { Dock = DockStyle.Left, Margin = Dp(new Padding(0, 0, 6, 0)), Padding = Dp(new Padding(16)), Width = 444 };
        galleryCard.Controls.Add(galleryView);
        selectedPreview = new Panel { BackColor = Color.Black, Dock = DockStyle.Fill };
        StationForm.InitialiseDoubleBuffer(selectedPreview);
        previewIndex = new Label { BackColor = Color.FromArgb(190, 0, 0, 0), Font = new Font("Segoe UI Semibold", 12F), ForeColor = Color.White, Location = Dp(new Point(16, 16)), Padding = Dp(new Padding(10, 5, 10, 5)), TextAlign = ContentAlignment.MiddleLeft };
        selectedPreview.Controls.Add(previewIndex); previewIndex.BringToFront();
        Panel previewHost = new Panel { Dock = DockStyle.Fill, Padding = Dp(new Padding(0, 20, 20, 20)) };
        previewHost.Controls.Add(selectedPreview);
        StationCard previewCard = new StationCard { Dock = DockStyle.Fill, Padding = Dp(new Padding(20)) };
        previewCard.Controls.Add(previewHost);

        SplitContainer content = new SplitContainer { BackColor = T.Background, Dock = DockStyle.Fill, Panel1MinSize = 548, TabIndex = 4 };
        StationForm.InitialiseSplitterPadding(content, Dp(6));
        content.Panel1.Padding = Dp(new Padding(0, 0, 6, 0));
        galleryConnection = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.LeftToRight, Margin = Dp(new Padding(3, 0, 0, 10)), WrapContents = false };
        galleryConnection.Controls.AddRange(new Control[] { galleryConnectionLamp, galleryConnectionText, syncTimes });
        galleryCard.Controls.Add(galleryConnection);

        content.Panel1.Controls.Add(galleryCard); content.Panel2.Controls.Add(previewCard);
        target = new TextBox(); printer = new StationComboBox(); paper = new StationComboBox(); scaleMode = new StationComboBox(); showAll = new CheckBox { AutoSize = true, Text = StationForm.T("Все задания") }; serverBase = new TextBox(); sync = StationUi.Button("Скачать новые задания"); print = StationUi.PrimaryButton("Печать"); test = StationUi.Button("Тестовая печать"); login = StationUi.PrimaryButton("Войти"); showCode = StationUi.Button("Показать код 8 часов"); checkForUpdates = StationUi.Button("Проверить обновления"); apply = StationUi.Button("Настроить"); clearUnavailable = StationUi.Button("Удалить недоступные задания"); refreshCampaigns = StationUi.Button("Обновить"); refreshArchive = StationUi.Button("Обновить"); copies = new NumericUpDown { Minimum = 1, Maximum = 99, Value = 1, Width = 70, TabIndex = 19 }; cleanupPrintedFiles = new CheckBox { AutoSize = true, Text = StationForm.T("Удалять все задания на печать после печати"), TabIndex = 21 }; cleanupEvent = new CheckBox { AutoSize = true, Text = StationForm.T("Удалять задания события"), TabIndex = 22 }; savePhotosLocally = new CheckBox { AutoSize = true, Text = StationForm.T("Сохранять в архив печати"), TabIndex = 13 }; archiveDirectory = new TextBox { Text = ArchiveDefaultDirectory() }; archivePathHost = new Panel { AutoSize = true, BackColor = T.Surface, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.IBeam, Margin = Dp(new Padding(0, 0, 0, 6)), Padding = Dp(new Padding(7, 4, 7, 4)) }; archiveDirectory.BackColor = T.Surface; archiveDirectory.BorderStyle = BorderStyle.None; archivePathHost.Controls.Add(archiveDirectory); browse = StationUi.Button("Выбрать"); reportArchive = StationUi.Button("Архив отправленных отчётов"); galleryConnectionLamp = new LampControl { Label = StationForm.T("Подключение к интернету") }; galleryConnectionText = new Label { Font = new Font("Segoe UI Semibold", 10F), Text = StationForm.T("Подключение неизвестно") }; syncTimes = new Label { Font = new Font("Segoe UI", 9F), ForeColor = T.Muted, Margin = new Padding(18, 0, 0, 0), Text = " / " }; printMode.SelectionChangeCommitted += delegate { PrintModeChanged(false); }; code = new TextBox(); language = new StationComboBox { Items = { StationForm.T("Русский"), StationForm.T("English"), StationForm.T("ภาษาไทย") } }; target.ReadOnly = serverBase.ReadOnly = true; paper.Text = printer.Text = depth.Text = temperature.Text = uptime.Text = pressure.Text = disk.Text = gasReady.Text = flameActive.Text = failureCode.Text = hardwareMessage.Text = hardwareUpdated.Text = stationNetwork.Text = stationCode.Text = cloudSync.Text = dbUpdated.Text = jobsUpdated.Text = updateMessage.Text = cameraName.Text = cameraIp.Text = cameraVoltage.Text = cameraSetMode.Text = photoCounter.Text = cameraError.Text = "";
        print.Enabled = false; scaleMode.DropDownStyle = ComboBoxStyle.DropDownList; scaleMode.SelectedIndex = 0; header.Controls.Add(symbol); header.Controls.Add(wordmark);
        navigation.Margin = Dp(new Padding(0, 0, 0, T.Padding.Right)); sections.Controls.Add(navigation, 0, 0);
        sidebar.Margin = Dp(new Padding(0, 0, 0, T.Padding.Right));
        sections.Controls.Add(sidebar, 0, 1); root.Controls.Add(header, 0, 0); root.Controls.Add(sections, 0, 1);
        // Layout stays off until something becomes visible. Measuring before then would use sizes
        // from hidden controls.
        settingsLayoutReady = false;
        EventHandler measureSettings = (sender, args) => {
            settingsLayoutReady = true;
            arrangeSettings();
        };
        printPanel.VisibleChanged += measureSettings;
        leftSettings.VisibleChanged += measureSettings;
        rightSettings.VisibleChanged += measureSettings;
        foreach (StationCard card in new[] { connectionGroup, settingsGroup, clearGroup, archiveGroup })
            card.VisibleChanged += measureSettings;
        foreach (FlowLayoutPanel controls in new[] { connectionControls, clearControls, settingsControls })
            controls.VisibleChanged += measureSettings;
        content.SplitterMoved += delegate(object sender, SplitterEventArgs args) {
            // Only splitter moves made outside arrangingPreviewSplit are stored as the ratio. The
            // width check avoids dividing by zero when the container has no size.
            if (previewLayoutInitialized && !arrangingPreviewSplit && !content.Panel2Collapsed && content.ClientSize.Width > 0)
                previewSplitRatio = (double)content.SplitterDistance / content.ClientSize.Width;
        };
        previewCard.MouseDown += delegate(object sender, MouseEventArgs args) {
            // A drag starts only in the top padding band of the preview card.
            if (args.Y < previewCard.Padding.Top) PreviewDragStart(sender, args);
        };
        previewCard.MouseMove += delegate(object sender, MouseEventArgs args) {
            // The resize cursor shows over the top band and for the whole of a drag, even when the
            // pointer leaves the band.
            previewCard.Cursor = !draggingPreview && args.Y >= previewCard.Padding.Top ? Cursors.Default : Cursors.SizeNS;
            PreviewDragMove(sender, args);
        };
        previewCard.MouseLeave += delegate {
            if (!draggingPreview) previewCard.Cursor = Cursors.Default;
        };
        previewCard.MouseCaptureChanged += delegate {
            // Losing mouse capture, for example when another window takes focus, ends the drag so
            // it can't stick on.
            if (!previewCard.Capture) draggingPreview = false;
        };
        // Switches between full and compact sizes from the client size in logical pixels. It needs
        // a window handle for CreateGraphics. arrangingCompact stops the Resize and Layout events
        // it raises from running it again.
        Action arrangeCompactLayout = delegate {
            if (arrangingCompact || !IsHandleCreated) return;
            arrangingCompact = true;
            try {
            using (Graphics graphics = CreateGraphics()) {
            // At 144 DPI the scale is 1.5.
            float displayScale = graphics.DpiX / 96F;
            // A 1366 x 768 client at 1.5 scale is about 911 x 512 logical, so it is compact
            // because 512 < 720. Either dimension alone is enough.
            bool compact = ClientSize.Height / displayScale < 720 || ClientSize.Width / displayScale < 1100;
            compactLayout = compact;
            SuspendLayout();
            root.Padding = new Padding((int)Math.Round((compact ? 8 : 20) * displayScale));
            symbol.Size = new Size((int)Math.Round((compact ? 32 : 48) * displayScale), (int)Math.Round((compact ? 36 : 54) * displayScale));
            wordmark.Size = new Size((int)Math.Round((compact ? 140 : 180) * displayScale), (int)Math.Round((compact ? 42 : 60) * displayScale));
            symbol.Margin = new Padding(0, 0, (int)(8 * displayScale), (int)((compact ? 4 : 12) * displayScale));
            wordmark.Margin = new Padding(0, 0, (int)((compact ? 12 : 0) * displayScale), (int)((compact ? 4 : 12) * displayScale));
            // In compact mode the section buttons move into the header row to save vertical space.
            // The Parent checks keep a control from being moved when it is already in place.
            if (compact && navigation.Parent != header) {
                sections.Controls.Remove(navigation);
                header.Controls.Add(navigation);
            } else if (!compact && navigation.Parent != sections) {
                header.Controls.Remove(navigation);
                sections.Controls.Add(navigation, 0, 0);
            }
            navigation.Margin = new Padding(0, 0, 0, (int)((compact ? 0 : 16) * displayScale));
            navigation.Padding = new Padding((int)((compact ? 2 : 4) * displayScale));
            foreach (StationSectionButton button in new[] { photosNav, settingsNav }) {
                button.Size = new Size((int)((compact ? 100 : 145) * displayScale), (int)((compact ? 30 : 36) * displayScale));
                // A font is replaced only when its size differs. Assigning a new Font on every
                // pass would raise layout again each time.
                if (Math.Abs(button.Font.Size - (compact ? 9F : 10F)) > 0.01F)
                    button.Font = new Font("Segoe UI", compact ? 9F : 10F);
            }
            galleryCard.Padding = new Padding((int)((compact ? 10 : 16) * displayScale));
            previewCard.Padding = new Padding((int)((compact ? 10 : 20) * displayScale));
            previewHost.Padding = new Padding(0, (int)((compact ? 4 : 20) * displayScale), (int)((compact ? 4 : 20) * displayScale), (int)((compact ? 4 : 20) * displayScale));
            if (Math.Abs(queueTitle.Font.Size - (compact ? 12F : 15F)) > 0.01F)
                queueTitle.Font = new Font("Segoe UI Semibold", compact ? 12F : 15F);
            if (Math.Abs(galleryConnection.Font.Size - (compact ? 9F : 10F)) > 0.01F)
                galleryConnection.Font = new Font("Segoe UI Semibold", compact ? 9F : 10F);
            galleryConnection.Margin = new Padding(3, 0, 0, (int)((compact ? 4 : 10) * displayScale));
            toolbar.Margin = new Padding(0, 0, 0, (int)((compact ? 4 : 12) * displayScale));
            foreach (Control control in toolbar.Controls) {
                if (control is StationButton filter) {
                    filter.Compact = compact || Array.IndexOf(filterButtons, filter) >= 0;
                    if (Math.Abs(filter.Font.Size - 9F) > 0.01F) filter.Font = new Font("Segoe UI", 9F);
                    filter.MinimumSize = Size.Empty;
                    filter.Margin = new Padding(0, 0, (int)(3 * displayScale), (int)(3 * displayScale));
                }
            }
            foreach (StationComboBox filterBox in new[] { campaignFilter, sortOrder }) {
                filterBox.Compact = compact;
                filterBox.Width = (int)((compact ? 155 : 195) * displayScale);
                if (Math.Abs(filterBox.Font.Size - 9F) > 0.01F) filterBox.Font = new Font("Segoe UI", 9F);
                filterBox.Margin = new Padding(0, 0, (int)(3 * displayScale), (int)(3 * displayScale));
                filterBox.Height = filterBox.GetPreferredSize(Size.Empty).Height;
            }
            foreach (StationViewButton viewButton in viewButtons) viewButton.Size = new Size((int)((compact ? 28 : 38) * displayScale), (int)((compact ? 28 : 36) * displayScale));
            sync.Text = compact ? StationForm.T("Скачать задания") : StationForm.T("Скачать новые задания"); viewTips.SetToolTip(sync, StationForm.T("Загрузить новые задания печати из облака на эту станцию."));
            printMode.Margin = new Padding(0, (int)(2 * displayScale), 0, 0);
            UpdatePrintModeUi();
            ResumeLayout(true);
            }} finally { arrangingCompact = false; }
        };
        FormClosedEventHandler localiseOnClose = delegate { Localize(); };
        FormClosingEventHandler stopMaintenanceOnClose = delegate { StopMaintenanceLoop(); };
        EventHandler resetPollOnActivate = delegate {
            // When the window comes back to Normal after being hidden or minimized, the preview
            // split is set again from the current display mode. Math.Min keeps the index inside
            // displayModes.
            if (WindowState == FormWindowState.Normal && previewLayoutInitialized && !wasVisible) SetPreviewSplitRatio(displayModes[Math.Min(selectedDisplayMode, displayModes.Length - 1)].ratio);
            wasVisible = WindowState != FormWindowState.Minimized;
            Interlocked.Exchange(ref pollTick, 1);
        };
        // BeginInvoke runs the reload after the combo box's own event handling has finished.
        // Reloading inside that event would change the control that raised it.
        EventHandler rebuildOnLanguageChange = (sender, args) => BeginInvoke((Action)(() => LanguageChanged(sender, args)));
        LayoutEventHandler compactLayoutOnChange = delegate { arrangeCompactLayout(); };
        LayoutEventHandler stretchPreviewCell = delegate { StretchPreviewGrid(gridTile); };
        language.SelectedIndexChanged += rebuildOnLanguageChange; language.SelectionChangeCommitted += rebuildOnLanguageChange; Setup(root);
        // This returns at once unless a VisibleChanged handler has already set
        // settingsLayoutReady.
        arrangeSettings();
        Layout += delegate { ApplyMinimizedResponse(); };
        // On first show both layouts run again with the final form size and a live handle.
        Shown += delegate { arrangeSettings(); arrangeCompactLayout(); };
        FormClosed += localiseOnClose;
        FormClosing += stopMaintenanceOnClose;
        Activated += resetPollOnActivate;
        int filterIndex = 0;
        foreach (StationButton filter in filterButtons) {
            // The loop counter is shared by every closure. Copying it gives each button its own
            // index.
            int filterIndex_ = filterIndex;
            filter.Click += delegate {
                selectedFilter = filterIndex_;
                RenderJobs(); LoadThumbnails(currentJobs);
            };
            filterIndex++;
        }
        viewButtons[0].Click += delegate { selectedDisplayMode = 0; ApplyDisplayMode(true); };
        viewButtons[1].Click += delegate { selectedDisplayMode = 1; ApplyDisplayMode(true); };
        Resize += delegate { arrangeCompactLayout(); }; root.Resize += delegate { arrangeCompactLayout(); }; root.Layout += compactLayoutOnChange;
        // Preview rendering for visible tiles is queued on scroll only when the display mode is
        // not 1.
        gridContent.Scroll += delegate { if (selectedDisplayMode != 1) QueueVisiblePreviewRender(); };
        gridContent.MouseWheel += delegate { if (selectedDisplayMode != 1) QueueVisiblePreviewRender(); };
        gridContent.Layout += stretchPreviewCell;
        ResumeLayout(false);
    }
}
}
