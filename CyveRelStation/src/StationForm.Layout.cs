/*
 * Builds the station window: its control tree, the event wiring and the compact arrangement. It
 * also holds a timer handler that refreshes the station's state, and small data holders for
 * folder, theme and auto-print values. BuildLayout creates the root table: a header, a hidden
 * update banner, the section buttons with the photos and settings pages, and a message row. The
 * photos page puts the gallery and the preview in a split container, and the settings page stacks
 * cards made by SettingsCard, SettingsRow and SettingsHint. A compact-layout delegate runs on
 * resize, layout and Shown, and is stored in applyCompactLayout. The poll tick runs the refresh
 * calls in turn, and the pollRunning flag keeps the next tick from overlapping them.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CyveRel.Station {
internal sealed partial class StationForm : Form {
    /// <summary>
    /// Holds one folder profile with its counts, an error text and the theme strings allowed for
    /// it. Every member is a settable property.
    /// </summary>
    private sealed class FolderStatus {
        public FolderProfile profile { get; set; }
        public int baselineCount { get; set; }
        public int importedCount { get; set; }
        public int pending { get; set; }
        public string error { get; set; }
        public string[] allowedThemes { get; set; }
    }
    /// <summary>
    /// Describes one ready theme: its identifiers and captions, two URLs, a category, a badge and a
    /// description. layout is typed object, so it can hold a value of any shape.
    /// </summary>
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
    /// <summary>
    /// Wraps the theme array under a property named data.
    /// </summary>
    private sealed class ReadyThemes {
        public ReadyTheme[] data { get; set; }
    }
    /// <summary>
    /// Pairs a chosen theme with its overlay as Base64 text. Unlike the classes around it, it uses
    /// public fields rather than properties.
    /// </summary>
    private sealed class SelectedTheme {
        public ReadyTheme theme;
        public string overlayBase64;
    }
    /// <summary>
    /// Holds one auto-print event: its key, its campaign name, and the counts of waiting, ready and
    /// importing items.
    /// </summary>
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
    /// <summary>
    /// Holds an auto-print preview: a token, the printer and paper names, and the events it lists.
    /// </summary>
    private sealed class AutoPrintPreview {
        public string token { get; set; }
        public string printer { get; set; }
        public string paper { get; set; }
        public AutoPrintEvent[] events { get; set; }
    }

    /// <summary>
    /// Being async void lets it serve as an event handler. It returns to the caller at the first
    /// await, and LoadAll finishes later on the UI thread.
    /// </summary>
    private async void LanguageChangedLegacy(object sender, EventArgs args) {
        await LoadAll();
    }

    /// <summary>
    /// Each refresh is awaited before the next starts, so they never overlap. A throw from any of
    /// them skips the ones after it and goes to the catch.
    /// </summary>
    private async void PollTimerTick(object sender, EventArgs args) {
        // A tick is skipped while the form is hidden, while a load is running, while the previous
        // poll is still awaiting, or while a dropdown is open. Refreshing then could change the
        // list under an open dropdown.
        if (!Visible || loading || pollRunning || HasOpenDropdown()) return;
        // Set before the first await, so a tick that fires during the refreshes sees the flag and
        // returns.
        pollRunning = true;
        try {
            // The order is connection, jobs, printers, storage, archive, then auto-print status.
            // RefreshPrinters gets true and RefreshStorage gets false.
            await RefreshConnection();
            await RefreshJobs();
            await RefreshPrinters(true);
            await RefreshStorage(false);
            await RefreshArchive();
            await RefreshAutoPrintStatus();
        } catch (Exception error) {
            // The dropdown is checked again because one may have opened during the awaits. If one
            // is open, the error is dropped rather than shown.
            if (!HasOpenDropdown()) ShowError(error);
        } finally {
            // Cleared in finally, so a failed refresh doesn't block every later tick.
            pollRunning = false;
        }
    }

    /// <summary>
    /// Needs the fields it uses (buttons, labels, lists) to exist already, since it only sets their
    /// properties. SuspendLayout here pairs with ResumeLayout(false) at the end, so the many
    /// additions don't each trigger a layout pass.
    /// </summary>
    private void BuildLayout() {
        SuspendLayout();
        // Row 0 is the header, row 1 the update banner, row 2 the sections (which take the
        // remaining height) and row 3 the status message. The padding of 20 is replaced by the
        // compact arrangement with a DPI-scaled value.
        TableLayoutPanel root = new TableLayoutPanel { BackColor = StationPalette.Canvas, ColumnCount = 1, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }, Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 4,
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100F), new RowStyle(SizeType.AutoSize) } };
        // WrapContents is false, so the symbol, the wordmark and, in compact mode, the section
        // buttons stay on a single line.
        FlowLayoutPanel header = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0), WrapContents = false };
        // These sizes and margins are the full-mode values at 96 DPI; the compact arrangement
        // recomputes them once a handle exists.
        PictureBox symbol = new PictureBox { Image = brandSymbol, Margin = new Padding(0, 0, 8, 12), Size = new Size(48, 54), SizeMode = PictureBoxSizeMode.Zoom };
        PictureBox wordmark = new PictureBox { Image = brandWordmark, Margin = new Padding(0, 0, 0, 12), Size = new Size(180, 60), SizeMode = PictureBoxSizeMode.Zoom };
        header.Controls.Add(symbol); header.Controls.Add(wordmark);
        // The navigation row sizes to its buttons and the pages row takes the rest. In compact
        // mode the navigation moves out of row 0 into the header.
        TableLayoutPanel sections = new TableLayoutPanel { ColumnCount = 1, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }, Dock = DockStyle.Fill, Margin = new Padding(0), RowCount = 2,
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100F) } };
        FlowLayoutPanel navigation = new FlowLayoutPanel { AutoSize = true, BackColor = StationPalette.Segment, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 16), Padding = new Padding(4), WrapContents = false };
        // The chained assignment gives both section buttons the same 145 x 36 size. The compact
        // arrangement later sets 100 x 30 or 145 x 36 times the display scale.
        photosNav.Size = settingsNav.Size = new Size(145, 36);
        photosNav.Text = T("Фотографии"); settingsNav.Text = T("Настройки");
        navigation.Controls.AddRange(new Control[] { photosNav, settingsNav });
        Panel pages = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        // Both tabs fill the same panel, so they lie on top of each other. Which one is seen is
        // left to SelectSection, called with true near the end of this method.
        photosTab.Dock = settingsTab.Dock = DockStyle.Fill;
        pages.Controls.AddRange(new Control[] { photosTab, settingsTab });
        sections.Controls.Add(navigation, 0, 0); sections.Controls.Add(pages, 0, 1);

        // The banner stays hidden until SetAvailableUpdate finds a newer version.
        updateBanner.AutoSize = true; updateBanner.BackColor = Color.FromArgb(255, 237, 182); updateBanner.ColumnCount = 2; updateBanner.Dock = DockStyle.Fill;
        updateBanner.Margin = new Padding(0, 0, 0, 12); updateBanner.Padding = new Padding(12, 6, 12, 6); updateBanner.RowCount = 1; updateBanner.Visible = false;
        updateBanner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); updateBanner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        updateBannerText.Anchor = AnchorStyles.Left; installUpdate.Text = T("Обновить");
        updateBanner.Controls.Add(updateBannerText, 0, 0); updateBanner.Controls.Add(installUpdate, 1, 0);

        // Photos: queue state, filters and views, queue actions, auto-print state, then the
        // gallery beside the preview.
        TableLayoutPanel photosLayout = new TableLayoutPanel { ColumnCount = 1, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }, Dock = DockStyle.Fill, Margin = new Padding(0), RowCount = 6,
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100F) } };
        // Wrapping lets the connection text and the warning drop to a new line when the window is
        // narrow.
        FlowLayoutPanel queueState = new FlowLayoutPanel { AccessibleName = T("Состояние очереди"), AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0), WrapContents = true };
        Label queueTitle = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 15F), Margin = new Padding(0, 0, 16, 4), Text = T("Очередь печати") };
        galleryConnection.AutoSize = true; galleryConnection.Font = new Font("Segoe UI Semibold", 10F); galleryConnection.Margin = new Padding(3, 0, 0, 10);
        galleryConnection.Text = T("Проверяем подключение к CyveRel…");
        // A maximum height of 0 leaves the height unlimited, so the 640-pixel width cap makes long
        // text wrap rather than widen the row.
        galleryWarning.MaximumSize = new Size(640, 0); galleryWarning.Visible = false;
        queueState.Controls.AddRange(new Control[] { queueTitle, galleryConnection, galleryWarning });
        // Holds, left to right: the filter buttons, the campaign and sort boxes, the three view
        // buttons, then select-all and clear-selection.
        FlowLayoutPanel toolbar = new FlowLayoutPanel { AccessibleName = T("Фильтры и действия очереди"), AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 12), WrapContents = true };
        // RenderJobs writes the filter captions with their counts.
        for (int index = 0; index < filterButtons.Length; index++) filterButtons[index] = new StationButton { AutoSize = true, Compact = true };
        // The view index is the display mode: 0 small (three cells), 1 medium, 2 large (one cell).
        string[] sizes = new string[] { T("Мелкие миниатюры"), T("Средние миниатюры"), T("Крупные миниатюры") };
        // GridSize runs 3, 2, 1 for indexes 0, 1, 2. The loop reads sizes[index], so a viewButtons
        // array longer than three would run past the caption array. The click handlers below also
        // use indexes 0 to 2 directly.
        for (int index = 0; index < viewButtons.Length; index++) {
            viewButtons[index] = new StationViewButton { AccessibleName = sizes[index], GridSize = 3 - index, Size = new Size(38, 36) };
            viewTips.SetToolTip(viewButtons[index], sizes[index]);
        }
        campaignFilter.AccessibleName = T("Фильтр по мероприятию"); campaignFilter.Width = 195;
        sortOrder.AccessibleName = T("Порядок фотографий"); sortOrder.Width = 195;
        // The index is set before any SelectedIndexChanged handler is attached further down, so
        // this first selection doesn't render the job list. The same holds for scaleMode and
        // language.
        sortOrder.Items.AddRange(new object[] { T("Сначала новые"), T("Сначала старые"), T("По статусу") }); sortOrder.SelectedIndex = 0;
        selectAll.AutoSize = clearSelection.AutoSize = true;
        selectAll.Text = T("Выбрать все"); clearSelection.Text = T("Снять выбор");
        toolbar.Controls.AddRange(filterButtons);
        toolbar.Controls.AddRange(new Control[] { campaignFilter, sortOrder });
        toolbar.Controls.AddRange(viewButtons);
        toolbar.Controls.AddRange(new Control[] { selectAll, clearSelection });
        FlowLayoutPanel queueActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 8), WrapContents = true };
        // The chained assignment makes refresh and toggleAutoPrint auto-size along with sync.
        sync.AccessibleName = T("Получить новые фотографии"); sync.AutoSize = refresh.AutoSize = toggleAutoPrint.AutoSize = true;
        sync.Text = T("Скачать новые задания"); refresh.Text = T("Обновить состояние"); choosePrinter.Text = T("Выбрать принтер");
        // The tooltip on choosePrinter is fixed here; the compact arrangement doesn't change it.
        viewTips.SetToolTip(choosePrinter, T("Принтер не выбран — откройте настройки"));
        // printMode wraps at 560 pixels; its text and visibility are left to UpdatePrintModeUi.
        printMode.AutoSize = true; printMode.MaximumSize = new Size(560, 0);
        queueActions.Controls.AddRange(new Control[] { sync, refresh, toggleAutoPrint, folderSource, launchGuide, choosePrinter, printMode });
        // Row 3 of the photos page; while it is hidden the auto-sized row takes no height.
        autoPrintProgress.AccessibleName = T("Автопечать"); autoPrintProgress.Margin = new Padding(3, 0, 3, 8); autoPrintProgress.Visible = false;
        FlowLayoutPanel galleryOriginals = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 8), WrapContents = true };
        // The originals progress starts hidden, beside the archive text, which wraps at 640
        // pixels.
        galleryArchive.MaximumSize = new Size(640, 0); galleryOriginalsProgress.Margin = new Padding(12, 4, 3, 3); galleryOriginalsProgress.Visible = false;
        galleryOriginals.Controls.AddRange(new Control[] { galleryArchive, galleryOriginalsProgress });

        // The gallery goes in Panel1 and the preview in Panel2. The initial 1240 x 560 size is
        // only a starting point until docking gives the real size.
        SplitContainer content = new SplitContainer { AccessibleDescription = T("Ширина: перетащите вертикальный разделитель слева"), BackColor = StationPalette.Canvas,
            Dock = DockStyle.Fill, Margin = new Padding(0), Size = new Size(1240, 560), SplitterWidth = 6 };
        // Kept in a field so other code can reach the split container after this method returns.
        mainSplit = content;
        StationCard galleryCard = new StationCard { Dock = DockStyle.Fill, Padding = new Padding(16) };
        // 32-bit depth keeps the alpha channel of the thumbnails in the image list.
        thumbnails.ColorDepth = ColorDepth.Depth32Bit;
        jobs.AccessibleName = T("Фотографии в очереди печати"); jobs.AccessibleDescription = T("Выберите фото — откроется предпросмотр и кнопка печати.");
        // HideSelection false keeps the selected cards marked when focus leaves the list.
        // OwnerDraw hands drawing to DrawJobCard, wired further down. LargeIcon view takes its
        // images from thumbnails.
        jobs.BorderStyle = BorderStyle.None; jobs.Dock = DockStyle.Fill; jobs.HideSelection = false; jobs.LargeImageList = thumbnails;
        jobs.MultiSelect = true; jobs.OwnerDraw = true; jobs.ShowItemToolTips = true; jobs.View = View.LargeIcon;
        // These two columns are shown only in Details view; in LargeIcon view they don't appear.
        jobs.Columns.Add(T("Фотография"), 220); jobs.Columns.Add(T("Статус"), 160);
        emptyGallery.BackColor = Color.White; emptyGallery.Dock = DockStyle.Fill; emptyGallery.ForeColor = StationPalette.Muted; emptyGallery.TextAlign = ContentAlignment.MiddleCenter;
        // The empty-queue text is added first, so it lies over the gallery while shown.
        galleryCard.Controls.Add(emptyGallery); galleryCard.Controls.Add(jobs);
        // Panel1 holds only the gallery card, with the empty-queue label and the job list in it.
        content.Panel1.Controls.Add(galleryCard);
        // Row 0 is the offset the preview card is dragged down by (SetPreviewOffset).
        previewPlacement.ColumnCount = 1; previewPlacement.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); previewPlacement.Dock = DockStyle.Fill; previewPlacement.Margin = new Padding(0); previewPlacement.RowCount = 2;
        // The first row starts at 0 pixels, so the preview card sits at the top until an offset is
        // applied.
        previewPlacement.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F)); previewPlacement.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // The left margin of 6 keeps the card off the splitter, and the top padding of 20 is also
        // the band in which a drag can start.
        StationCard previewCard = new StationCard { AccessibleDescription = T("Перетащите верхнюю границу вверх или вниз, чтобы переместить панель"), AccessibleName = T("Предпросмотр отпечатка"),
            Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0), Padding = new Padding(20) };
        viewTips.SetToolTip(previewCard, T("Перемещайте панель за верхнюю границу"));
        // Row 0 is the caption, row 1 the preview (which fills the height), then the status, the
        // hint, the empty-preview hint and the actions.
        TableLayoutPanel previewLayout = new TableLayoutPanel { ColumnCount = 1, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F) }, Dock = DockStyle.Fill, RowCount = 6,
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100F), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) } };
        // The right padding of 20 keeps the image clear of the card edge; the compact arrangement
        // shrinks it to 4 times the scale.
        Panel previewHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 20, 8) };
        preview.AccessibleName = T("Предпросмотр выбранного отпечатка"); preview.BackColor = StationPalette.Canvas; preview.Dock = DockStyle.Fill; preview.SizeMode = PictureBoxSizeMode.Zoom;
        previewHost.Controls.Add(preview);
        selectedStatus.AutoSize = true; selectedStatus.Font = new Font("Segoe UI Semibold", 11F);
        selectedHint.AutoSize = true; selectedHint.ForeColor = StationPalette.Muted; selectedHint.MaximumSize = new Size(480, 0);
        emptyPreviewHint.ForeColor = StationPalette.Muted; emptyPreviewHint.MaximumSize = new Size(480, 0);
        emptyPreviewHint.Text = T("Нажмите на миниатюру слева, чтобы увидеть готовый отпечаток.");
        FlowLayoutPanel previewActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 8, 0, 0), WrapContents = true };
        // cancelSpool, retryLicense and openLicenseCabinet get their captions here, while print,
        // markPrinted and deleteJob are only set to auto-size.
        print.AutoSize = markPrinted.AutoSize = deleteJob.AutoSize = cancelSpool.AutoSize = true;
        cancelSpool.Text = T("Отменить задание Windows…"); retryLicense.Text = T("Повторить подготовку"); openLicenseCabinet.Text = T("Открыть кабинет CyveRel");
        // The action row wraps, so the six buttons spill onto a second line in a narrow preview.
        previewActions.Controls.AddRange(new Control[] { print, markPrinted, deleteJob, cancelSpool, retryLicense, openLicenseCabinet });
        previewLayout.Controls.Add(Caption(T("Предпросмотр отпечатка")), 0, 0); previewLayout.Controls.Add(previewHost, 0, 1);
        previewLayout.Controls.Add(selectedStatus, 0, 2); previewLayout.Controls.Add(selectedHint, 0, 3);
        previewLayout.Controls.Add(emptyPreviewHint, 0, 4); previewLayout.Controls.Add(previewActions, 0, 5);
        previewCard.Controls.Add(previewLayout);
        // Row 1 sits under the absolute offset row, so a larger row 0 height pushes the card down.
        previewPlacement.Controls.Add(previewCard, 0, 1);
        content.Panel2.Controls.Add(previewPlacement);
        // These positions follow the six row styles declared above, with only row 5 stretching.
        photosLayout.Controls.Add(queueState, 0, 0); photosLayout.Controls.Add(toolbar, 0, 1); photosLayout.Controls.Add(queueActions, 0, 2);
        photosLayout.Controls.Add(autoPrintProgress, 0, 3); photosLayout.Controls.Add(galleryOriginals, 0, 4); photosLayout.Controls.Add(content, 0, 5);
        photosTab.Controls.Add(photosLayout);

        // Settings: connection and printer in the first row, local copies and cleanup in the
        // second, language, updates and diagnostics below.
        connection.AutoSize = true; connection.MaximumSize = new Size(440, 0); connection.Text = T("Проверяем подключение…");
        // The warning wraps at 440 pixels like the connection text and stays hidden until needed.
        connectionWarning.MaximumSize = new Size(440, 0); connectionWarning.Visible = false;
        connectionCodeLabel.AutoSize = true; connectionCodeLabel.Margin = new Padding(0, 8, 0, 2); connectionCodeLabel.Text = T("Одноразовый код подключения станции");
        code.AccessibleName = T("Новый код станции"); code.Width = 320;
        connect.AutoSize = true; connect.Text = T("Подключить"); openCabinet.Text = T("Открыть кабинет CyveRel"); openCabinet.Visible = false;
        // SettingsCard stacks its arguments top-down under a caption, and SettingsRow puts the
        // three buttons side by side.
        StationCard connectionCard = SettingsCard(T("Подключение к CyveRel"), connection, connectionWarning, connectionCodeLabel, code, SettingsRow(connect, changeStation, openCabinet));
        // One chained assignment gives the printer, paper and scale boxes the same 320-pixel
        // width.
        printer.AccessibleName = T("Принтер"); paper.AccessibleName = T("Формат бумаги"); printer.Width = paper.Width = scaleMode.Width = 320;
        printerState.AutoSize = true; printerState.ForeColor = StationPalette.Muted;
        printerWarning.AutoSize = true; printerWarning.ForeColor = Color.FromArgb(153, 101, 32); printerWarning.MaximumSize = new Size(440, 0); printerWarning.Visible = false;
        scaleMode.AccessibleName = T("Масштаб");
        scaleMode.Items.AddRange(new object[] { T("Вписать в область печати"), T("По размеру файла, 300 DPI") }); scaleMode.SelectedIndex = 0;
        // The range is -10 to 10; NumericUpDown clamps a value outside that range to the nearest
        // limit. With the default of no decimal places, the values step by whole units.
        foreach (NumericUpDown offset in new[] { offsetX, offsetY }) { offset.Maximum = 10; offset.Minimum = -10; offset.Width = 70; }
        offsetX.AccessibleName = T("Смещение по горизонтали в миллиметрах"); offsetY.AccessibleName = T("Смещение по вертикали в миллиметрах");
        Label offsetXLabel = new Label { AutoSize = true, Margin = new Padding(0, 6, 4, 0), Text = T("X, мм") };
        Label offsetYLabel = new Label { AutoSize = true, Margin = new Padding(12, 6, 4, 0), Text = T("Y, мм") };
        settingsHint.AutoSize = true; settingsHint.ForeColor = StationPalette.Muted; settingsHint.MaximumSize = new Size(440, 0);
        settingsHint.Text = T("Изменения сохраняются автоматически и выключают автопечать. Тип бумаги, качество и печать без полей задаются в драйвере Windows.");
        settingsNotice.MaximumSize = new Size(440, 0); settingsNotice.Visible = false;
        testSheet.AutoSize = openQueue.AutoSize = diagnostics.AutoSize = openArchive.AutoSize = clearEvent.AutoSize = true;
        testSheet.Text = T("Создать тестовый отпечаток"); openQueue.Text = T("Открыть очередь Windows");
        // Captions are interleaved with the controls because SettingsCard lays its arguments out
        // in order, top to bottom.
        StationCard printerCard = SettingsCard(T("Принтер"), printer, printerState, printerWarning, Caption(T("Формат бумаги")), paper,
            Caption(T("Масштаб отпечатка")), scaleMode, Caption(T("Смещение отпечатка")), SettingsRow(offsetXLabel, offsetX, offsetYLabel, offsetY),
            settingsHint, settingsNotice, SettingsRow(testSheet, openQueue));
        savePhotosLocally.Text = T("Сохранять фотографии на этом компьютере"); savePhotosLocally.Width = 440;
        archiveText.MaximumSize = archiveError.MaximumSize = new Size(440, 0);
        // The path box fills a 440-pixel host, so its width follows the host's width rather than
        // the text.
        archiveDirectory.Dock = DockStyle.Fill; archivePathHost.Width = 440; archivePathHost.Controls.Add(archiveDirectory);
        openArchive.Text = T("Открыть папку");
        StationCard archiveCard = SettingsCard(T("Копии на компьютере"), savePhotosLocally,
            SettingsHint(T("Уже сохранённые оригиналы и отпечатки останутся на этом ПК после очистки облака. Для скачивания оставшихся фотографий держите PrintStation запущенной.")),
            archiveText, originalsProgress, archiveError, Caption(T("Папка локальных копий")), archivePathHost, openArchive);
        storageText.AutoSize = true; storageText.ForeColor = StationPalette.Muted; storageText.MaximumSize = new Size(440, 0);
        cleanupPrintedFiles.Text = T("Удалять рабочие файлы после подтверждения печати"); cleanupPrintedFiles.Width = 440;
        cleanupEvent.AccessibleName = T("Мероприятие для очистки"); cleanupEvent.Width = 320;
        clearEvent.Text = T("Удалить фотографии мероприятия…"); cleanupMore.Text = T("Другие действия");
        // Both menu items are added before StationMenus.Apply is given the menu.
        cleanupMenu.Items.AddRange(new ToolStripItem[] { cleanupCompletedMenu, cleanupStationMenu });
        StationMenus.Apply(cleanupMenu);
        StationCard cleanupCard = SettingsCard(T("Очистка станции"), storageText, cleanupPrintedFiles,
            SettingsHint(T("Действует на новые подтверждения «Напечатано». Локальные копии и исходные файлы Автопринтера сохраняются.")),
            Caption(T("Мероприятие для очистки")), cleanupEvent,
            SettingsHint(T("Удаление фотографий и заданий выбранного мероприятия только из этой станции. Облако и папка локальных копий сохранятся.")),
            SettingsRow(clearEvent, cleanupMore));
        language.AccessibleName = T("Язык интерфейса"); language.Width = 220;
        // Only "en" selects index 1; any other current language shows index 0.
        language.Items.AddRange(new object[] { "Русский", "English" }); language.SelectedIndex = StationLanguage.Current == "en" ? 1 : 0;
        updateStatusText.MaximumSize = new Size(440, 0); updateStatusText.Text = T("Версия PrintStation: ") + "0.2.78";
        checkUpdates.Text = T("Проверить обновления"); diagnostics.Text = T("Сохранить диагностику…");
        StationCard systemCard = SettingsCard(T("Язык интерфейса"), language, updateStatusText, SettingsRow(checkUpdates, diagnostics));
        // Two equal columns and three auto-sized rows. AutoSize with Dock Top lets the grid grow
        // to its content height, which is what gives the tab something to scroll.
        TableLayoutPanel settingsGrid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top, Margin = new Padding(0), RowCount = 3,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 50F), new ColumnStyle(SizeType.Percent, 50F) },
            RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) } };
        settingsGrid.Controls.Add(connectionCard, 0, 0); settingsGrid.Controls.Add(printerCard, 1, 0);
        settingsGrid.Controls.Add(archiveCard, 0, 1); settingsGrid.Controls.Add(cleanupCard, 1, 1);
        // Row 2 has only the system card, so its right cell stays empty.
        settingsGrid.Controls.Add(systemCard, 0, 2);
        // The tab scrolls the grid: a scrolling TableLayoutPanel shows no scroll bar under Mono.
        settingsTab.AutoScroll = true; settingsTab.Controls.Add(settingsGrid);

        message.AutoSize = true; message.Dock = DockStyle.Fill; message.Margin = new Padding(0, 8, 0, 0); message.Text = T("Запускаем станцию…");
        // The four children go into the four rows declared for root, in order.
        root.Controls.Add(header, 0, 0); root.Controls.Add(updateBanner, 0, 1); root.Controls.Add(sections, 0, 2); root.Controls.Add(message, 0, 3);
        Controls.Add(root);

        menuPrint.Image = StationMenus.Icon("print"); menuMarkPrinted.Image = StationMenus.Icon("check"); menuDelete.Image = StationMenus.Icon("delete");
        // The separator sets cancel-spool and delete apart from the print and retry items.
        jobMenu.Items.AddRange(new ToolStripItem[] { menuPrint, menuMarkPrinted, menuReprint, menuRetry, new ToolStripSeparator(), menuCancelSpool, menuDelete });
        StationMenus.Apply(jobMenu);
        // Right-clicking the list opens this menu; JobMouseDown, wired below, also sees the mouse
        // press.
        jobs.ContextMenuStrip = jobMenu;

        // Example: a splitter at 744 in a 1240-wide container stores a ratio of 0.6.
        content.SplitterMoved += delegate(object sender, SplitterEventArgs args) {
            // Only splitter moves made outside arrangingPreviewSplit are stored as the ratio. The
            // width check avoids dividing by zero when the container has no size.
            if (previewLayoutInitialized && !arrangingPreviewSplit && !content.Panel2Collapsed && content.ClientSize.Width > 0)
                previewSplitRatio = (double)content.SplitterDistance / content.ClientSize.Width;
        };
        // Example: with a top padding of 20, a press at Y from 0 to 19 starts a drag and one at 20
        // or lower does not. In compact mode the band is 10 times the scale.
        previewCard.MouseDown += delegate(object sender, MouseEventArgs args) {
            // A drag starts only in the top padding band of the preview card.
            if (args.Y < previewCard.Padding.Top) PreviewDragStart(sender, args);
        };
        // PreviewDragMove is called on every move, whether or not a drag is running.
        previewCard.MouseMove += delegate(object sender, MouseEventArgs args) {
            // The resize cursor shows over the top band and for the whole of a drag, even when the
            // pointer leaves the band.
            previewCard.Cursor = !draggingPreview && args.Y >= previewCard.Padding.Top ? Cursors.Default : Cursors.SizeNS;
            PreviewDragMove(sender, args);
        };
        // During a drag the resize cursor is kept even after the pointer leaves the card.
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
            // Returns on re-entry and before a handle exists, since Shown and later resizes will
            // call it again.
            if (arrangingCompact || !IsHandleCreated) return;
            arrangingCompact = true;
            try {
            // The Graphics object is disposed when the block ends; it is only needed to read DpiX.
            using (Graphics graphics = CreateGraphics()) {
            // At 144 DPI the scale is 1.5.
            float displayScale = graphics.DpiX / 96F;
            // A 1366 x 768 client at 1.5 scale is about 911 x 512 logical, so it is compact
            // because 512 < 720. Either dimension alone is enough.
            bool compact = ClientSize.Height / displayScale < 720 || ClientSize.Width / displayScale < 1100;
            // Stored in a field so code outside this delegate can read the current mode.
            compactLayout = compact;
            // Paired with ResumeLayout(true) at the end, so all these property changes produce one
            // layout pass.
            SuspendLayout();
            // At a scale of 1.5 the padding is 30 pixels in full mode and 12 in compact mode.
            root.Padding = new Padding((int)Math.Round((compact ? 8 : 20) * displayScale));
            // At a scale of 1.5 the compact symbol is 48 x 54, the same size the full symbol has
            // at 96 DPI.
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
            // In compact mode the bottom margin is dropped, because the buttons then sit in the
            // header row.
            navigation.Margin = new Padding(0, 0, 0, (int)((compact ? 0 : 16) * displayScale));
            navigation.Padding = new Padding((int)((compact ? 2 : 4) * displayScale));
            foreach (StationSectionButton button in new[] { photosNav, settingsNav }) {
                button.Size = new Size((int)((compact ? 100 : 145) * displayScale), (int)((compact ? 30 : 36) * displayScale));
                // A font is replaced only when its size differs. Assigning a new Font on every
                // pass would raise layout again each time.
                if (Math.Abs(button.Font.Size - (compact ? 9F : 10F)) > 0.01F)
                    button.Font = new Font("Segoe UI", compact ? 9F : 10F);
            }
            // Paddings are rescaled on each pass, so a change of DPI or mode gives consistent
            // spacing.
            galleryCard.Padding = new Padding((int)((compact ? 10 : 16) * displayScale));
            previewCard.Padding = new Padding((int)((compact ? 10 : 20) * displayScale));
            previewHost.Padding = new Padding(0, (int)((compact ? 4 : 8) * displayScale), (int)((compact ? 4 : 20) * displayScale), (int)((compact ? 4 : 8) * displayScale));
            // The same size check as for the section buttons keeps a new Font from raising another
            // layout.
            if (Math.Abs(queueTitle.Font.Size - (compact ? 12F : 15F)) > 0.01F)
                queueTitle.Font = new Font("Segoe UI Semibold", compact ? 12F : 15F);
            if (Math.Abs(galleryConnection.Font.Size - (compact ? 9F : 10F)) > 0.01F)
                galleryConnection.Font = new Font("Segoe UI Semibold", compact ? 9F : 10F);
            galleryConnection.Margin = new Padding(3, 0, 0, (int)((compact ? 4 : 10) * displayScale));
            toolbar.Margin = new Padding(0, 0, 0, (int)((compact ? 4 : 12) * displayScale));
            // IndexOf keeps the filter buttons compact in both modes; any other StationButton in
            // the toolbar follows the mode. Clearing MinimumSize lets the buttons shrink to their
            // text.
            foreach (Control control in toolbar.Controls) {
                if (control is StationButton button) {
                    button.Compact = compact || Array.IndexOf(filterButtons, button) >= 0;
                    if (Math.Abs(button.Font.Size - 9F) > 0.01F) button.Font = new Font("Segoe UI", 9F);
                    button.MinimumSize = Size.Empty;
                    button.Margin = new Padding(0, 0, (int)(3 * displayScale), (int)(3 * displayScale));
                }
            }
            // The boxes are 195 logical pixels wide in full mode and 155 in compact mode. Their
            // height is taken from the preferred size after the font is set, so it matches the
            // 9-point font.
            foreach (StationComboBox filterBox in new[] { campaignFilter, sortOrder }) {
                filterBox.Compact = compact;
                filterBox.Width = (int)((compact ? 155 : 195) * displayScale);
                if (Math.Abs(filterBox.Font.Size - 9F) > 0.01F) filterBox.Font = new Font("Segoe UI", 9F);
                filterBox.Margin = new Padding(0, 0, (int)(3 * displayScale), (int)(3 * displayScale));
                filterBox.Height = filterBox.GetPreferredSize(Size.Empty).Height;
            }
            // View buttons are 38 x 36 in full mode and 28 x 28 in compact mode, times the scale.
            foreach (StationViewButton viewButton in viewButtons) viewButton.Size = new Size((int)((compact ? 28 : 38) * displayScale), (int)((compact ? 28 : 36) * displayScale));
            // Compact mode shows a shorter caption, and the tooltip carries the full meaning in
            // both modes.
            sync.Text = compact ? StationForm.T("Скачать задания") : StationForm.T("Скачать новые задания"); viewTips.SetToolTip(sync, StationForm.T("Загрузить новые задания печати из облака на эту станцию."));
            printMode.Margin = new Padding(0, (int)(2 * displayScale), 0, 0);
            // Runs under the arrangingCompact flag, so any layout events it raises don't restart
            // the arrangement.
            UpdatePrintModeUi();
            // ResumeLayout(true) lays the controls out at once. The Layout event it raises on root
            // comes back here and returns on the flag.
            ResumeLayout(true);
            }} finally { arrangingCompact = false; }
        };
        // Ending the drag on mouse-up pairs with the capture-change handler above, which also
        // clears draggingPreview.
        previewCard.MouseUp += PreviewDragEnd;
        // LanguageChanged runs the arrangement again once relabelled text widths are known.
        applyCompactLayout = arrangeCompactLayout;
        // The form resize, the root resize and the root layout all re-run the arrangement.
        // Repeated runs at the same size set the same values, and the font checks keep them from
        // creating new fonts.
        Resize += delegate { arrangeCompactLayout(); }; root.Resize += delegate { arrangeCompactLayout(); }; root.Layout += delegate { arrangeCompactLayout(); };
        // This Shown handler is attached before the LoadStation one below, so the layout is
        // arranged before loading starts.
        Shown += delegate { arrangeCompactLayout(); };
        // Counts the buttons so each click handler can learn its own position in filterButtons.
        int filterIndex = 0;
        foreach (StationButton filter in filterButtons) {
            // The loop counter is shared by every closure. Copying it gives each button its own
            // index.
            int buttonIndex = filterIndex;
            // Renders the list first, then loads thumbnails for currentJobs.
            filter.Click += delegate {
                selectedFilter = buttonIndex;
                RenderJobs(); LoadThumbnails(currentJobs);
            };
            filterIndex++;
        }
        // The mode set here is the one ApplyDisplayMode reads; clicks pass true, while the initial
        // call near the end passes false.
        viewButtons[0].Click += delegate { selectedDisplayMode = 0; ApplyDisplayMode(true); };
        viewButtons[1].Click += delegate { selectedDisplayMode = 1; ApplyDisplayMode(true); };
        viewButtons[2].Click += delegate { selectedDisplayMode = 2; ApplyDisplayMode(true); };
        campaignFilter.SelectedIndexChanged += delegate {
            // UpdateCampaigns rebuilds the items under this flag; the list is rendered after it.
            if (updatingCampaigns) return;
            RenderJobs(); LoadThumbnails(currentJobs);
        };
        // Changing the sort re-renders the list and reloads the thumbnails, as a filter click
        // does.
        sortOrder.SelectedIndexChanged += delegate { RenderJobs(); LoadThumbnails(currentJobs); };
        selectAll.Click += delegate { ChangeSelection(true); };
        clearSelection.Click += delegate { ChangeSelection(false); };
        // true shows the photos section and false shows settings.
        photosNav.Click += delegate { SelectSection(true); };
        settingsNav.Click += delegate { SelectSection(false); };
        // Switches to settings first, so the printer box is on the visible page when it takes
        // focus.
        choosePrinter.Click += delegate { SelectSection(false); printer.Focus(); };
        connect.Click += ConnectStation;
        // SetBusy enables connect only for a typed code, so typing re-checks it.
        code.TextChanged += delegate { connect.Enabled = !loading && !string.IsNullOrWhiteSpace(code.Text); };
        // Each click flips edit mode; the code box gets focus only when editing starts.
        changeStation.Click += delegate {
            editingStationConnection = !editingStationConnection;
            UpdateConnectionEditor();
            if (editingStationConnection) code.Focus();
        };
        sync.Click += SyncClick;
        refresh.Click += RefreshAll;
        toggleAutoPrint.Click += ToggleAutoPrint;
        folderSource.Click += OpenFolderSettings;
        launchGuide.Click += LaunchGuideClick;
        jobs.SelectedIndexChanged += SelectedIndexChanged;
        jobs.MouseDown += JobMouseDown;
        jobs.DrawItem += DrawJobCard;
        // The toolbar buttons and the context-menu items share the same handlers, so both act on
        // the same selection.
        print.Click += OnPrintSelected; menuPrint.Click += OnPrintSelected;
        markPrinted.Click += ConfirmSelected; menuMarkPrinted.Click += ConfirmSelected;
        deleteJob.Click += OnDeleteJobs; menuDelete.Click += OnDeleteJobs;
        retryLicense.Click += OnRetry; menuRetry.Click += OnRetry;
        menuReprint.Click += ReprintSelected;
        cancelSpool.Click += OnCancelSpool; menuCancelSpool.Click += OnCancelSpool;
        // These handlers are attached after the initial SelectedIndex and Value settings above, so
        // building the form doesn't fire them.
        printer.SelectedIndexChanged += PrinterChanged;
        paper.SelectedIndexChanged += PaperChanged;
        scaleMode.SelectedIndexChanged += PrintModeChanged;
        offsetX.ValueChanged += PrintModeChanged;
        offsetY.ValueChanged += PrintModeChanged;
        openQueue.Click += OpenQueueClick;
        testSheet.Click += TestSheetClicked;
        savePhotosLocally.CheckedChanged += OnSavePhotosLocallyChanged;
        cleanupPrintedFiles.CheckedChanged += OnCleanupPrintedFilesChanged;
        openArchive.Click += OnOpenArchiveClick;
        clearEvent.Click += CleanupAllButtonClick;
        // UpdateCleanupMenu runs before the menu opens, so the items reflect the current state.
        // Point(0, Height) is relative to the button, which places the menu just below it.
        cleanupMore.Click += delegate { UpdateCleanupMenu(); cleanupMenu.Show(cleanupMore, new Point(0, cleanupMore.Height)); };
        cleanupCompletedMenu.Click += CleanupCompletedButtonClick;
        cleanupStationMenu.Click += OnClearStation;
        checkUpdates.Click += OnCheckUpdatesClick;
        installUpdate.Click += OnInstallUpdateClick;
        diagnostics.Click += SaveDiagnostics;
        language.SelectedIndexChanged += delegate {
            // LanguageChanged sets the index itself while relabelling.
            if (changingLanguage || language.SelectedIndex < 0) return;
            // If Set throws InvalidOperationException, the error is shown and the box is reset to
            // match StationLanguage.Current.
            try { StationLanguage.Set(language.SelectedIndex == 1 ? "en" : "ru"); }
            catch (InvalidOperationException error) { ShowError(error); language.SelectedIndex = StationLanguage.Current == "en" ? 1 : 0; }
        };
        // LoadStation is awaited only inside this handler; Shown itself doesn't wait for it.
        Shown += async delegate { await LoadStation(); };

        // Stored under the key "empty" before any rendering, so a job without its own thumbnail
        // has a placeholder to use.
        thumbnailSources["empty"] = CreateEmptyThumbnail();
        // The saved mode is read before ApplyDisplayMode, so the first layout already uses it.
        selectedDisplayMode = ReadDisplayMode();
        ApplyDisplayMode(false);
        SelectSection(true);
        // These run once here to set the starting state of the campaign list, the connection
        // editor, the print mode text and the cleanup menu.
        UpdateCampaigns(); UpdateConnectionEditor(); UpdatePrintModeUi(); UpdateCleanupMenu();
        // false defers the layout pass until the next layout request rather than doing it now.
        ResumeLayout(false);
    }

    /// <summary>
    /// The caption comes first, then the controls in argument order, stacked top-down without
    /// wrapping. The right and bottom margins of 12 leave gaps between cards in the settings grid.
    /// </summary>
    private static StationCard SettingsCard(string caption, params Control[] controls) {
        FlowLayoutPanel body = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        body.Controls.Add(Caption(caption));
        body.Controls.AddRange(controls);
        StationCard card = new StationCard { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 12), Padding = new Padding(16, 8, 16, 14) };
        card.Controls.Add(body);
        return card;
    }

    /// <summary>
    /// The row wraps its controls, and the top margin of 6 separates it from the control above.
    /// </summary>
    private static FlowLayoutPanel SettingsRow(params Control[] controls) {
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 6, 0, 0), WrapContents = true };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// A muted, auto-sized label that wraps at 440 pixels, the same width cap as the other settings
    /// text.
    /// </summary>
    private static Label SettingsHint(string text) {
        return new Label { AutoSize = true, ForeColor = StationPalette.Muted, Margin = new Padding(3, 2, 3, 6), MaximumSize = new Size(440, 0), Text = text };
    }
}
}
