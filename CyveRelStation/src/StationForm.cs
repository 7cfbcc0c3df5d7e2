/*
 * Implements part of the CyveRel station window: the photo preview panel and splitter, section
 * switching, HTTP calls to the local print service on the loopback port, thumbnail building and
 * caching, the busy state, and loading and saving printer and auto-print settings. LoadAll checks
 * health, then loads settings, connection, auto-print status, printers and jobs in that order,
 * each filling shared fields such as savedSettings, printers, currentJobs and autoPrintStatus that
 * the UI update methods read. Each request gets a timeout linked to the form's lifetime token, and
 * disposing the form cancels every request still running. Async loaders snapshot modelGeneration
 * and drop their results if it changed while they waited.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CyveRel.Station {
internal sealed partial class StationForm : Form {
    /// <summary>
    /// Clamps the preview row offset so at least 380 logical pixels, scaled by the vertical DPI,
    /// stay for the preview. Example at 96 DPI with a 900 px client height: maxOffset is 520, so
    /// 600 becomes 520 and -10 becomes 0. At 120 DPI the minimum height is 475 instead.
    /// </summary>
    private void SetPreviewOffset(int offset) {
        using (Graphics graphics = CreateGraphics()) {
            int minPreviewHeight = (int)Math.Ceiling(380f * graphics.DpiY / 96f);
            int maxOffset = Math.Max(0, previewPlacement.ClientSize.Height - minPreviewHeight);
            int clamped = Math.Max(0, Math.Min(maxOffset, offset));
            // The row height is written only when it changes, so repeated mouse moves to the same
            // clamped value do not trigger a relayout.
            if ((int)previewPlacement.RowStyles[0].Height != clamped)
                previewPlacement.RowStyles[0].Height = clamped;
        }
    }

    /// <summary>
    /// Only the left button starts a drag. The start position is taken in screen coordinates so the
    /// distance stays correct if the sender moves with the layout. Capturing the mouse keeps move
    /// events coming while the pointer leaves the control.
    /// </summary>
    private void PreviewDragStart(object sender, MouseEventArgs args) {
        if (args.Button != MouseButtons.Left) return;
        draggingPreview = true;
        previewDragStartY = ((Control)sender).PointToScreen(args.Location).Y;
        previewDragStartOffset = (int)previewPlacement.RowStyles[0].Height;
        ((Control)sender).Capture = true;
    }

    /// <summary>
    /// Moves by the total distance from where the drag started rather than step by step, so
    /// clamping at a limit does not build up error. Example: start offset 200, start Y 500, pointer
    /// at 560 gives 260 before clamping.
    /// </summary>
    private void PreviewDragMove(object sender, MouseEventArgs args) {
        if (!draggingPreview) return;
        int delta = ((Control)sender).PointToScreen(args.Location).Y - previewDragStartY;
        SetPreviewOffset(previewDragStartOffset + delta);
    }

    /// <summary>
    /// Ends the drag for any button release and releases the mouse capture taken in
    /// PreviewDragStart.
    /// </summary>
    private void PreviewDragEnd(object sender, MouseEventArgs args) {
        draggingPreview = false;
        ((Control)sender).Capture = false;
    }

    /// <summary>
    /// Returns early when the split does not exist yet or panel 2 is already in the requested
    /// state. arrangingPreviewSplit is set for the whole change and always cleared in the finally
    /// block.
    /// </summary>
    private void SetPreviewVisible(bool visible) {
        if (mainSplit == null || mainSplit.Panel2Collapsed == !visible) return;
        arrangingPreviewSplit = true;
        try {
            // Before hiding, saves the splitter position as a share of the width. It is saved only
            // once the preview has been laid out and the width is positive, which avoids dividing
            // by zero.
            if (!visible && previewLayoutInitialized && mainSplit.ClientSize.Width > 0)
                previewSplitRatio = (double)mainSplit.SplitterDistance / mainSplit.ClientSize.Width;
            mainSplit.Panel2Collapsed = !visible;
            if (visible) {
                int width = mainSplit.ClientSize.Width;
                // When showing, restores the saved share within the allowed range. Example: width
                // 1000 with ratio 0.6 gives 600, clamped between Panel1MinSize and width minus
                // Panel2MinSize minus SplitterWidth. If the panel is too narrow for both minimums,
                // the distance is left as it is.
                int maxDistance = width - mainSplit.Panel2MinSize - mainSplit.SplitterWidth;
                if (maxDistance >= mainSplit.Panel1MinSize)
                    mainSplit.SplitterDistance = Math.Max(mainSplit.Panel1MinSize, Math.Min(maxDistance, (int)Math.Round(width * previewSplitRatio)));
                previewLayoutInitialized = true;
            }
        } finally { arrangingPreviewSplit = false; }
    }

    /// <summary>
    /// Switches between the photos and settings sections. The preview panel is shown only in the
    /// photos section and only when at least one job is selected. Both nav buttons are repainted so
    /// their active state shows.
    /// </summary>
    private void SelectSection(bool photos) {
        photosTab.Visible = photos;
        settingsTab.Visible = !photos;
        SetPreviewVisible(photos && jobs.SelectedItems.Count > 0);
        photosNav.Active = photos; settingsNav.Active = !photos;
        photosNav.AccessibleDescription = photos ? T("Активный раздел") : T("Открыть фотографии");
        settingsNav.AccessibleDescription = photos ? T("Открыть настройки") : T("Активный раздел");
        photosNav.Invalidate(); settingsNav.Invalidate();
    }

    /// <summary>
    /// Ctrl+A and Escape are handled only while the job list has focus, calling ChangeSelection
    /// with true and false, and are consumed so the list does not handle them too.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (jobs.ContainsFocus && keyData == (Keys.Control | Keys.A)) { ChangeSelection(true); return true; }
        if (jobs.ContainsFocus && keyData == Keys.Escape) { ChangeSelection(false); return true; }
        // Keys.Back combined with Keys.LButton equals the Tab key code, so this matches Ctrl+Tab
        // and Ctrl+Shift+Tab. Either one toggles the section and moves focus to the button of the
        // newly active section.
        if (keyData == (Keys.Control | Keys.Back | Keys.LButton)
            || keyData == (Keys.Control | Keys.Shift | Keys.Back | Keys.LButton)) {
            SelectSection(!photosNav.Active);
            if (photosNav.Active) photosNav.Focus(); else settingsNav.Focus();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Builds a per-request cancellation source linked to the form lifetime. Cloud sync gets 300
    /// seconds and every other route 180 seconds. The caller owns the returned source and must
    /// dispose it.
    /// </summary>
    private CancellationTokenSource RequestCancellation(string route) {
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        source.CancelAfter(route == "/api/cloud/sync" ? 300000 : 180000);
        return source;
    }

    /// <summary>
    /// Reads the whole response body into memory in 8 KB chunks. The registration closes the
    /// response when the token is cancelled, so a read that is blocked in the network stream is
    /// interrupted and does not hang. An empty body returns an empty array.
    /// </summary>
    private static async Task<byte[]> ReadResponseLegacy(WebResponse response, CancellationToken token) {
        using (response)
        using (Stream stream = response.GetResponseStream())
        using (CancellationTokenRegistration registration = token.Register(delegate { response.Close(); })) {
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            byte[] buffer = new byte[8192];
            using (MemoryStream stored = new MemoryStream())
            while (true) {
                token.ThrowIfCancellationRequested();
                int count = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                if (count <= 0) return stored.ToArray();
                stored.Write(buffer, 0, count);
            }
        }
    }

    /// <summary>
    /// Chooses the exception shown to the user. Form shutdown always becomes a plain cancellation.
    /// Any route ending in /print reports an unknown print result, even on timeout, because the job
    /// may already be queued in Windows. Other routes report a timeout when the request token was
    /// cancelled and the station being unavailable otherwise. The original error is kept as the
    /// inner exception.
    /// </summary>
    private Exception RequestFailure(string route, CancellationToken token, Exception error) {
        if (lifetime.IsCancellationRequested) return new OperationCanceledException(lifetime.Token);
        if (route.EndsWith("/print", StringComparison.Ordinal))
            return new InvalidOperationException(T("Результат печати неизвестен. Проверьте список заданий и очередь Windows перед повтором."), error);
        return new InvalidOperationException(T(token.IsCancellationRequested
            ? "Время ожидания станции истекло. Операция могла продолжиться; обновите список перед повтором."
            : "Станция CyveRel временно недоступна."), error);
    }

    /// <summary>
    /// Every caller in this file goes through this wrapper, which forwards to SendRequest.
    /// </summary>
    private Task<string> Request(string route, string method = "GET", object body = null) => SendRequest(route, method, body);

    /// <summary>
    /// Sends a request to the local station service and returns the body as UTF-8 text. Timeout
    /// limits the wait for the connection and response headers to 20 seconds, and ReadWriteTimeout
    /// limits stream I/O to 120 seconds. The overall token from RequestCancellation aborts the
    /// request whenever it fires.
    /// </summary>
    private async Task<string> RequestLegacy(string route, string method = "GET", object body = null) {
        using (CancellationTokenSource timeout = RequestCancellation(route)) {
            CancellationToken token = timeout.Token;
            try {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47042" + route);
                req.Method = method; req.Timeout = 20000; req.ReadWriteTimeout = 120000;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (CancellationTokenRegistration registration = token.Register(delegate { req.Abort(); })) {
                    // The body is serialized to JSON. Turning off write buffering requires
                    // ContentLength to be set first, so the bytes are encoded before the stream is
                    // opened.
                    if (body != null) {
                        string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body);
                        byte[] data = Encoding.UTF8.GetBytes(json);
                        req.ContentType = "application/json"; req.ContentLength = data.Length; req.AllowWriteStreamBuffering = false;
                        using (var stream = await req.GetRequestStreamAsync()) await stream.WriteAsync(data, 0, data.Length, token);
                    }
                    // Checks the token between sending and waiting for the reply, so a timeout
                    // during the upload does not wait for the response.
                    token.ThrowIfCancellationRequested();
                    var resp = (HttpWebResponse)await req.GetResponseAsync();
                    return Encoding.UTF8.GetString(await ReadResponse(resp, token));
                }
            } catch (Exception error) {
                throw RequestFailure(route, token, error);
            }
        }
    }

    /// <summary>
    /// Same transport as RequestLegacy, but the method follows the body (GET without a body, POST
    /// with one) and the reply is decoded as an image.
    /// </summary>
    private async Task<Image> RequestImageLegacy(string route, object body = null) {
        using (CancellationTokenSource timeout = RequestCancellation(route)) {
            CancellationToken token = timeout.Token;
            try {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47042" + route);
                request.Method = body == null ? "GET" : "POST"; request.Timeout = 20000; request.ReadWriteTimeout = 120000;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (CancellationTokenRegistration registration = token.Register(delegate { request.Abort(); })) {
                    if (body != null) {
                        byte[] payload = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body));
                        request.ContentType = "application/json"; request.ContentLength = payload.Length; request.AllowWriteStreamBuffering = false;
                        using (Stream stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(payload, 0, payload.Length, token);
                    }
                    token.ThrowIfCancellationRequested();
                    var response = (HttpWebResponse)await request.GetResponseAsync();
                    byte[] data = await ReadResponse(response, token);
                    // GDI+ needs the source stream to stay open for the life of an image read with
                    // FromStream. Copying into a new Bitmap lets the stream and the temporary
                    // image be disposed here.
                    using (var stream = new MemoryStream(data)) using (var image = Image.FromStream(stream)) return new Bitmap(image);
                }
            } catch (Exception error) {
                throw RequestFailure(route, token, error);
            }
        }
    }

    /// <summary>
    /// Cancelling lifetime aborts every request whose token is linked to it before the controls are
    /// torn down. The check stops it from being cancelled twice.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && !lifetime.IsCancellationRequested) lifetime.Cancel();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The placeholder thumbnail is a 150x170 light panel with a 2 px border inset about 17 px on
    /// every side. It is stored under the "empty" key, which the cache clean-up never removes.
    /// </summary>
    private static Bitmap CreateEmptyThumbnail() {
        var thumbnail = new Bitmap(150, 170);
        using (Graphics graphics = Graphics.FromImage(thumbnail)) {
            graphics.Clear(Color.FromArgb(235, 232, 246));
            using (Pen pen = new Pen(Color.FromArgb(195, 188, 218), 2f))
                graphics.DrawRectangle(pen, 17, 18, 116, 134);
        }
        return thumbnail;
    }

    /// <summary>
    /// Applies the thumbnail size mode to the nav buttons and the job list. When persist is true
    /// the mode is also saved to the registry.
    /// </summary>
    private void ApplyDisplayMode(bool persist)
    {
        int mode = selectedDisplayMode;
        for (int index = 0; index < viewButtons.Length; index++) {
            viewButtons[index].Selected = index == mode;
            viewButtons[index].AccessibleDescription = index == mode ? T("Выбранный размер миниатюр") : T("Изменить размер миниатюр");
        }
        jobs.BeginUpdate(); changingDisplayMode = true;
        try {
            jobs.View = View.LargeIcon;
            // Mode 0 is small (edge 120, item 160), mode 2 is large (240, 256), and any other
            // value uses medium (176, 208).
            int logicalEdge = mode == 0 ? 120 : (mode == 2 ? 240 : 176);
            int logicalItem = mode == 0 ? 160 : (mode == 2 ? 256 : 208);
            // The edge is scaled by the horizontal DPI but never exceeds the item size. Example:
            // mode 1 at 144 DPI gives 264, capped to 208; at 96 DPI it stays 176.
            using (Graphics graphics = CreateGraphics())
                logicalEdge = Math.Min(logicalItem, (int)Math.Round(logicalEdge * graphics.DpiX / 96f));
            Size size = new Size(logicalEdge, logicalEdge);
            // Changing ImageSize invalidates the stored images, so the list is cleared and only
            // the placeholder is added back. RenderJobs then fills in the rest from
            // thumbnailSources.
            thumbnails.Images.Clear();
            thumbnails.ImageSize = size;
            thumbnails.Images.Add("empty", thumbnailSources["empty"]);
            jobs.SetTileSize(logicalEdge);
            RenderJobs();
        } finally {
            jobs.EndUpdate();
            changingDisplayMode = false;
        }
        // If NormalizeCardLayout reports a change, the list is reset to the placeholder again
        // after the update block has ended.
        if (jobs.NormalizeCardLayout(thumbnails)) {
            thumbnails.Images.Clear();
            thumbnails.Images.Add("empty", thumbnailSources["empty"]);
        }
        if (persist) SaveDisplayMode(mode);
    }

    /// <summary>
    /// Returns the saved thumbnail mode. It falls back to 1 (medium) when the key or value is
    /// missing, when the value does not parse as an integer, or when the registry cannot be read.
    /// The value is not checked against the range here.
    /// </summary>
    private static int ReadDisplayMode() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\CyveRel\Station\View")) {
                int mode;
                return key != null && int.TryParse(Convert.ToString(key.GetValue("DisplayMode", 1)), out mode) ? mode : 1;
            }
        } catch (UnauthorizedAccessException) { return 1; }
        catch (System.Security.SecurityException) { return 1; }
        catch (IOException) { return 1; }
    }

    /// <summary>
    /// Stores the mode as a DWORD under the current user. Access and I/O failures are ignored, so
    /// the setting may not persist without any error being shown.
    /// </summary>
    private static void SaveDisplayMode(int mode) {
        try {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\CyveRel\Station\View"))
                key.SetValue("DisplayMode", mode, RegistryValueKind.DWord);
        } catch (UnauthorizedAccessException) {
        } catch (System.Security.SecurityException) {
        } catch (IOException) {
        }
    }

    /// <summary>
    /// Scales the image to fit inside 216x252, keeping its aspect ratio, and centres it on a
    /// 220x256 canvas, which leaves at least a 2 px margin. Example: a 1000x500 image gives scale
    /// min(0.216, 0.504) = 0.216, so a 216x108 image drawn at (2, 74).
    /// </summary>
    private static Bitmap CreateThumbnail(Image image) {
        var thumbnail = new Bitmap(220, 256);
        using (Graphics graphics = Graphics.FromImage(thumbnail)) {
            graphics.Clear(StationPalette.Canvas); graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float scale = Math.Min(216f / image.Width, 252f / image.Height);
            // Each side is at least 1 px, so extremely thin images still produce a drawable
            // rectangle.
            int width = Math.Max(1, (int)(image.Width * scale)), height = Math.Max(1, (int)(image.Height * scale));
            graphics.DrawImage(image, new Rectangle((220 - width) / 2, (256 - height) / 2, width, height));
        }
        return thumbnail;
    }

    /// <summary>
    /// Fetches and caches thumbnails for the given jobs, then re-renders the list. It runs as
    /// fire-and-forget async void, and each chunk's failures are swallowed so one bad batch does
    /// not stop the rest.
    /// </summary>
    private async void LoadThumbnailsLegacy(Job[] items) 
    {
        var jobModes = new List<string>();
        var keys = new HashSet<string>();
        foreach (Job sample in items) {
            string mode = sample.printMode;
            // A job's mode comes from printMode, then from the editor page mode, then from
            // editorMode. The first job's mode becomes jobModes[0]. Each later job whose mode
            // differs from that first one appends another entry, so the same value can appear more
            // than once.
            if (string.IsNullOrWhiteSpace(mode) && sample.editorPage != null && sample.editorPage.mode != null)
                mode = sample.editorPage.mode;
            else if (string.IsNullOrWhiteSpace(mode))
                mode = sample.editorMode;
            if (jobModes.Count == 0 || jobModes[0] != mode) { jobModes.Add(mode ?? ""); keys.Add(mode ?? ""); }
        }
        // Builds the set of keys still in use. Every file gets a key in the primary mode, and each
        // extra mode adds a key for the first file only.
        foreach (Job job in items) {
            for (int index = 0; index < job.files.Length; index++)
                keys.Add(ThumbnailKey(job.id, index, job.revision, job.files[index], jobModes[0]));
            for (int page = 1; page < jobModes.Count; page++)
                keys.Add(ThumbnailKey(job.id, 0, job.revision, job.files[0], jobModes[page]));
        }
        // Makes sure the placeholder exists before stale entries are removed, because RenderJobs
        // falls back to "empty".
        if (thumbnails.Images.Count == 0) thumbnails.Images.Add("empty", thumbnailSources["empty"]);
        // Any cached source not in the live key set is removed from the image list, disposed and
        // dropped from the cache. The keys are copied first so the dictionary is not changed while
        // it is being enumerated.
        foreach (var stale in new List<string>(thumbnailSources.Keys)) {
            if (stale == "empty" || keys.Contains(stale)) continue;
            if (thumbnails.Images.ContainsKey(stale)) thumbnails.Images.RemoveByKey(stale);
            thumbnailSources[stale].Dispose();
            thumbnailSources.Remove(stale);
        }
        // Queues requests only for keys that are not cached yet. targets keeps the cache key in
        // the same order as the request items, so replies can be matched by position.
        var request = new List<object>(); var targets = new List<string>(); int generation = modelGeneration;
        foreach (Job job in items) {
            for (int index = 0; index < job.files.Length; index++) {
                string key = ThumbnailKey(job.id, index, job.revision, job.files[index], jobModes[0]);
                if (!thumbnailSources.ContainsKey(key)) { request.Add(new { jobId = job.id, idIndex = index, type = "file", path = job.files[index], mode = jobModes[0] }); targets.Add(key); }
            }
            for (int page = 1; page < jobModes.Count; page++) {
                string key = ThumbnailKey(job.id, 0, job.revision, job.files[0], jobModes[page]);
                if (!thumbnailSources.ContainsKey(key)) { request.Add(new { jobId = job.id, idIndex = 0, type = "file", path = job.files[0], mode = jobModes[page] }); targets.Add(key); }
            }
        }
        // Sends requests in chunks of 24 items. If modelGeneration changes while a chunk is in
        // flight, the whole load stops without rendering, because a newer load owns the cache.
        for (int start = 0; start < request.Count; start += 24) {
            int startPosition = start; var chunk = request.GetRange(start, Math.Min(24, request.Count - start));
            try {
                string raw = await Request("/api/materialized_thumbnails", "POST", new { items = chunk });
                if (generation != modelGeneration) return;
                var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
                object[] resultItems = (object[])result["items"];
                foreach (object item in resultItems) {
                    var entry = (Dictionary<string, object>)item;
                    // Items with ok set to false or with no dataUrl are skipped. Their keys stay
                    // uncached and the placeholder keeps showing.
                    if (!(bool)entry["ok"] || DictValue(entry, "dataUrl", null) == null) continue;
                    string dataUrl = (string)entry["dataUrl"];
                    // Accepts either a data URL, using the part after the first comma, or a bare
                    // base64 string.
                    string[] parts = dataUrl.Split(new[] { ',' }, 2);
                    byte[] bytes = Convert.FromBase64String(parts.Length == 2 ? parts[1] : dataUrl);
                    // The reply is mapped to its cache key by its index in this chunk plus the
                    // chunk's start offset. This relies on the service returning items in request
                    // order.
                    using (var mem = new MemoryStream(bytes)) using (Image source = Image.FromStream(mem))
                        thumbnailSources[targets[startPosition + Array.IndexOf(resultItems, item)]] = CreateThumbnail(source);
                }
            } catch { continue; }
        }
        // Renders once after all chunks, including when some chunks failed and were skipped.
        RenderJobs();
    }

    /// <summary>
    /// Enables or disables every interactive control according to the busy flag. Some controls also
    /// need extra conditions: a code must be typed before connecting, an event must be selected
    /// before clearing it, the update buttons follow their own check, download and prepare flags,
    /// and the archive button needs a known archive directory.
    /// </summary>
    private void SetBusy(bool value, string text = null) {
        loading = value;
        connect.Enabled = !value && !string.IsNullOrWhiteSpace(code.Text);
        sync.Enabled = !value; refresh.Enabled = !value;
        changeStation.Enabled = !value;
        choosePrinter.Enabled = folderSource.Enabled = launchGuide.Enabled = !value;
        openCabinet.Enabled = !value;
        clearStation.Enabled = clearCompleted.Enabled = !value;
        cleanupMore.Enabled = !value; UpdateCleanupMenu();
        cleanupEvent.Enabled = !value;
        clearEvent.Enabled = !value && cleanupEvent.SelectedIndex >= 0;
        code.Enabled = !value; printer.Enabled = paper.Enabled = scaleMode.Enabled = offsetX.Enabled = offsetY.Enabled = testSheet.Enabled = !value;
        savePhotosLocally.Enabled = cleanupPrintedFiles.Enabled = !value;
        checkUpdates.Enabled = !value && !checkingUpdate && !downloadingUpdate;
        installUpdate.Enabled = !value && !downloadingUpdate && !preparingUpdate;
        openArchive.Enabled = !value && archiveStatus != null && !string.IsNullOrEmpty(archiveStatus.directory);
        campaignFilter.Enabled = sortOrder.Enabled = selectAll.Enabled = clearSelection.Enabled =
        clearStation.Enabled = clearCompleted.Enabled = cleanupEvent.Enabled = !value;
        clearEvent.Enabled = !value && cleanupEvent.SelectedIndex >= 0;
        UpdatePrintModeUi(); UpdateJobActions();
        // A status text given here is always shown in the success colour. Errors are written to
        // message directly by the callers.
        if (text != null) { message.Text = text; message.ForeColor = Color.FromArgb(47, 122, 78); }
        UseWaitCursor = value;
    }

    /// <summary>
    /// Runs the full startup load. The health reply must be JSON whose "ok" field is true; a
    /// missing or non-boolean value counts as a failure.
    /// </summary>
    private async Task LoadAll() {
        SetBusy(true, T("Загружаем..."));
        bool connected = false;
        bool printersLoaded = false;
        bool jobsLoaded = false;
        try {
            string health = await Request("/api/health");
            if (!API.TryParse(health, out JsonValue healthValue) || healthValue[API.OkKey].Bool != true)
                throw new InvalidOperationException(T("Не удалось проверить связь с программой печати."));

            // Settings are read before the connection refresh but applied only after it succeeds,
            // so the editor reflects the live connection state.
            string raw = await Request("/api/settings");
            Settings settings = json.Deserialize<Settings>(raw);
            await RefreshConnection();
            connected = true;
            ApplySettings(settings);

            // autoPrintStatus is cleared before the refresh so no stale worker status is shown if
            // the refresh fails. Toast positioning is posted with BeginInvoke so it runs after the
            // current layout.
            autoPrintStatus = null; await RefreshAutoPrintStatus();
            BeginInvoke(new Action(delegate { PositionAutoToast(); }));
            await RefreshPrinters();
            printersLoaded = true;
            await RefreshJobs();
            jobsLoaded = true;
            // The storage check runs last, after printers and jobs have loaded.
            try {
                await Request("/api/system/storage_check");
            } catch {
                // Storage diagnostics are helpful but must not interrupt printing.
            }
        } catch (Exception error) {
            message.Text = error.Message;
            message.ForeColor = Color.Firebrick;
        } finally {
            SetBusy(false);
            UpdateConnectionEditor();
            if (connected && printersLoaded && jobsLoaded && message.ForeColor != Color.Firebrick)
                message.Text = T("Станция готова.");
        }
    }

    /// <summary>
    /// Reloads the printer list and the papers for the selected printer. With onlyWhenIdle it skips
    /// while busy or while any dropdown or the cleanup menu is open. This is checked again after
    /// the await, because either can change while the request is pending.
    /// </summary>
    private async Task RefreshPrintersLegacy(bool onlyWhenIdle = false) {
        try {
            if (onlyWhenIdle && (loading || HasOpenDropdown())) return;
            string raw = await Request("/api/printers");
            if (onlyWhenIdle && (loading || HasOpenDropdown())) return;
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
            var list = (object[])result["printers"];
            printers = new Printer[list.Length];
            var names = new List<string>();
            for (int i = 0; i < list.Length; i++) {
                var item = (Dictionary<string, object>)list[i];
                // The papers and isVirtual fields are optional. The name, isDefault, status and
                // queuedJobs fields are required; if one is missing or has the wrong type, the
                // cast throws and the catch below shows the error instead.
                object[] rawPapers = (object[])DictValue(item, "papers", new object[0]);
                var parsedPapers = new System.Collections.Generic.List<Paper>();
                for (int p = 0; p < rawPapers.Length; p++) {
                    var paper = (Dictionary<string, object>)rawPapers[p];
                    parsedPapers.Add(new Paper { key = DictValue(paper, "key", ""), name = DictValue(paper, "name", ""), width = DictDouble(paper, "width", 0), height = DictDouble(paper, "height", 0) });
                }
                printers[i] = new Printer {
                    name = (string)item["name"], isDefault = (bool)item["isDefault"], status = Convert.ToString(item["status"]),
                    queuedJobs = (int)item["queuedJobs"],
                    isVirtual = (bool)DictValue(item, "isVirtual", false),
                    papers = parsedPapers.ToArray()
                };
                names.Add(printers[i].name);
            }
            // The combo box is rebuilt only when the names differ. If it has items but nothing is
            // selected, the first printer is picked.
            SetDropdownItems(printer, names);
            if (printer.Items.Count > 0 && printer.SelectedIndex < 0) printer.SelectedIndex = 0;
            FillPapers(savedSettings == null ? null : savedSettings.paper);
            UpdatePrinterMode();
        } catch (Exception err) { message.Text = err.Message; message.ForeColor = Color.Firebrick; }
        finally { UpdateJobActions(); }
    }


    /// <summary>
    /// Returns true if the cleanup menu is visible or any of the listed combo boxes is dropped
    /// down.
    /// </summary>
    private bool HasOpenDropdown()
    {
        return cleanupMenu.Visible || printer.DroppedDown || paper.DroppedDown || scaleMode.DroppedDown || language.DroppedDown
            || cleanupEvent.DroppedDown || campaignFilter.DroppedDown || sortOrder.DroppedDown;
    }

    /// <summary>
    /// Updates the cleanup menu texts and makes the menu items follow the enabled state of the
    /// matching clear buttons, and they are always disabled while loading.
    /// </summary>
    private void UpdateCleanupMenu() {
        cleanupCompletedMenu.Text = T("Удалить завершённые задания всех мероприятий…");
        cleanupStationMenu.Text = T("Очистить всю станцию…");
        cleanupCompletedMenu.Enabled = !loading && clearCompleted.Enabled;
        cleanupStationMenu.Enabled = !loading && clearStation.Enabled;
    }

    /// <summary>
    /// Compares the current items with the new values using ordinal string equality, position by
    /// position. When they match the combo box is left alone, so its selection survives a refresh.
    /// Otherwise it is cleared and refilled inside one update block, which drops the selection.
    /// </summary>
    private static void SetDropdownItems(StationComboBox dropdown, List<string> values) {
        bool same = dropdown.Items.Count == values.Count;
        for (int index = 0; same && index < values.Count; index++)
            same = string.Equals(Convert.ToString(dropdown.Items[index]), values[index], StringComparison.Ordinal);
        if (same) return;
        dropdown.BeginUpdate();
        try {
            dropdown.Items.Clear();
            foreach (string value in values) dropdown.Items.Add(value);
        } finally { dropdown.EndUpdate(); }
    }

    /// <summary>
    /// Lists the papers of the printer whose name matches the selected item. The requested paper is
    /// kept if that printer offers it; otherwise the first paper is picked. With no matching
    /// printer the list becomes empty.
    /// </summary>
    private void FillPapers(string selected = null)
    {
        Printer selectedPrinter = Array.Find(printers, item => item.name == Convert.ToString(printer.SelectedItem));
        var names = new List<string>();
        if (selectedPrinter != null && selectedPrinter.papers != null) foreach (Paper paper in selectedPrinter.papers) names.Add(paper.name);
        SetDropdownItems(paper, names);
        if (!string.IsNullOrEmpty(selected) && paper.Items.Contains(selected)) paper.SelectedItem = selected;
        else if (paper.Items.Count > 0) paper.SelectedIndex = 0;
    }

    private void UpdatePrinterMode()
    {
        UpdatePrintModeUi();
    }

    /// <summary>
    /// Recomputes the print-mode panel from savedSettings, the printers list and the selected
    /// printer and paper. "Ready" requires a real (non-virtual) printer other than Microsoft Print
    /// to PDF, with a paper selected.
    /// </summary>
    private void UpdatePrintModeUi()
    {
        folderSource.Running = savedSettings.folderProfile != null && savedSettings.folderProfile.enabled;
        folderSource.Text = T(folderSource.Running ? "Автопринтер включён" : "Автопринтер — папка");
        bool auto = savedSettings.autoPrint;
        Printer selected = Array.Find(printers, item => item.name == Convert.ToString(printer.SelectedItem));
        bool ready = selected != null && !selected.isVirtual && Convert.ToString(printer.SelectedItem) != "Microsoft Print to PDF" && paper.SelectedItem != null;
        openQueue.Enabled = selected != null;
        // The status line shows PDF, unsupported or the printer state, followed by the queue
        // count, and stays blank when no printer is selected.
        printerState.Text = selected == null ? "" : (selected.isVirtual
            ? (selected.name == "Microsoft Print to PDF" ? T("Ручная печать в PDF") : T("Не поддерживается в PrintStation"))
            : PrinterStatus(selected.status)) + " · " + T("В очереди: ") + selected.queuedJobs;
        printerWarning.Visible = !string.IsNullOrEmpty(savedSettings.printer) && selected == null;
        // state starts as two lines: the connection line, then the printer or setup line.
        string state = (!stationConnected
            ? T("CyveRel не подключён. Откройте настройки и введите код станции.")
            : T("CyveRel подключён."))
            + "\n" + (selected == null
            ? T("Для печати выберите принтер и размер бумаги.")
            : (selected.isVirtual
                ? (selected.name == "Microsoft Print to PDF"
                    ? T("Выбран PDF-принтер: только ручная печать в файл. Для печати на бумаге выберите фотопринтер.")
                    : T("Этот виртуальный принтер не поддерживается. Для файла выберите Microsoft Print to PDF, для бумаги — фотопринтер."))
            : selected.name + " · " + Convert.ToString(paper.SelectedItem) + " · " + (auto ? T("Автопечать включена") : T("Ручная печать")) + " · " + PrinterStatus(selected.status)));
        printMode.ForeColor = selected != null && !selected.isVirtual ? StationPalette.Chocolate : Color.FromArgb(153, 101, 32);
        launchGuide.Text = stationConnected && ready != false ? T("Помощник запуска") : T("Настроить печать по шагам");
        toggleAutoPrint.Text = auto ? T("Выключить автопечать") : T("Включить автопечать");
        viewTips.SetToolTip(toggleAutoPrint, T("Выберите мероприятие и режим: только новые задания или также накопленные. Перед запуском будет показан принтер и количество заданий."));
        if (toggleAutoPrint.Engaged != auto) toggleAutoPrint.Engaged = auto;
        // Auto-print can always be switched off, unless a mode change is running. Switching it on
        // also needs the UI not to be loading and the printer to be ready.
        toggleAutoPrint.Enabled = !modeChanging && (auto || (!loading && ready));
        if (storageStatus != null && storageStatus.lowSpace) state += T(" · Мало места на диске");
        // A missing saved printer replaces the whole text, including the low-disk note added just
        // before.
        if (printerWarning.Visible) state = T("Сохранённый принтер недоступен. Выберите замену вручную: ") + savedSettings.printer;
        // When connected with a printer selected, only the text after the first newline is kept,
        // which drops the connection line. Example: "CyveRel connected.\nPrinter · 10x15 · …"
        // becomes "Printer · 10x15 · …".
        if (stationConnected && selected != null) state = state.Substring(state.IndexOf("\n") + 1);
        // Folder mode with auto-print on, but a policy whose event key does not start with
        // "folder:", gets a note that auto-print targets another source.
        if (folderSource.Running && auto && savedSettings.autoPrintPolicy != null)
            if (!(savedSettings.autoPrintPolicy.eventKey ?? "").StartsWith("folder:", StringComparison.Ordinal))
            state += "\n" + T("Автопечать настроена на другой источник. Для папки откройте «Автопринтер».");
        if (printMode.Text != state) printMode.Text = state;
        UpdateAutoPrintText();
    }

    /// <summary>
    /// Builds the auto-print progress text. The label is visible when auto-print is saved as on or
    /// the worker reports a live activation.
    /// </summary>
    private void UpdateAutoPrintText() {
        bool live = autoPrintStatus != null && !string.IsNullOrEmpty(autoPrintStatus.activationId);
        autoPrintProgress.Visible = savedSettings.autoPrint || live;
        if (!autoPrintProgress.Visible) return;
        string text;
        AutoPrintPolicy policy = savedSettings.autoPrintPolicy;
        // Shows a "checking" placeholder until the worker reports an activation whose id matches
        // the saved policy's id. This stops counts from an earlier activation being shown as
        // current.
        if (!live || (savedSettings.autoPrint && (policy == null || autoPrintStatus.activationId != policy.activationId)))
            text = T("Проверяем состояние автопечати…");
        else {
            AutoPrintStatus item = autoPrintStatus;
            text = T("Передано в Windows: ") + item.sentToWindows + (item.historyComplete ? "" : T(" (с обновления)"));
            text += T(" · Готовы: ") + item.pending + T(" · Ошибки: ") + item.errors;
            if (item.processing > 0) text += T(" · Отправляется: ") + item.processing;
            if (item.preparing > 0) text += T(" · Подготовка: ") + item.preparing;
            string campaign = item.campaignName ?? "";
            // Campaign names longer than 25 characters are cut to 24 plus an ellipsis. Example: a
            // 30-character name becomes 25 characters.
            if (campaign.Length > 25) campaign = campaign.Substring(0, 24) + "…";
            if (!item.enabled) text += "\n" + T("Автопечать остановлена: ") + campaign;
            else if (item.mode == "new_only") text += "\n" + campaign + T(": только новые. Старые ") + item.excludedExisting + T(" не печатаются.");
            else text += "\n" + T("Новые и накопленные: ") + campaign;
            // Only one closing note is added, in this order of priority: unconfirmed sends, then
            // unknown earlier history, then waiting for new jobs.
            if (item.uncertain > 0) text += "\n" + T("Проверьте результат отправки: ") + item.uncertain;
            else if (!item.historyComplete) text += "\n" + T("Прежние отправки неизвестны.");
            else if (item.enabled && item.waitingForNew && item.preparing == 0) text += T(" Ждём новые.");
        }
        if (autoPrintProgress.Text != text) autoPrintProgress.Text = text;
        FitAutoPrintProgress();
        viewTips.SetToolTip(autoPrintProgress, (autoPrintStatus == null ? "" : autoPrintStatus.campaignName + "\n")
            + T("Передано в Windows — принятые очередью Windows задания этого запуска автопечати, не подтверждение бумажного отпечатка. «Готовы» — подходящие задания на станции; облачные ещё могут загружаться. При неполной истории учёт начинается с обновления."));
    }

    /// <summary>
    /// Resizes the label to its word-wrapped text height at the current width, plus 2 px. It does
    /// nothing until the label has a width.
    /// </summary>
    private void FitAutoPrintProgress()
    {
        if (autoPrintProgress.ClientSize.Width < 1) return;
        int textHeight = TextRenderer.MeasureText(autoPrintProgress.Text, autoPrintProgress.Font,
            new Size(autoPrintProgress.ClientSize.Width, int.MaxValue),
            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
        int height = textHeight + 2;
        if (autoPrintProgress.Height != height) autoPrintProgress.Height = height;
    }

    /// <summary>
    /// Fetches the worker status. A status whose activationId is not the empty string is stored.
    /// Otherwise the status is cleared, unless a mode change is running.
    /// </summary>
    private async Task RefreshAutoPrintStatusLegacy() {
        try {
            AutoPrintStatus status = json.Deserialize<AutoPrintStatus>(await Request("/api/auto_print/status"));
            if (status.activationId != string.Empty) {
                autoPrintStatus = status;
            } else if (!modeChanging) {
                autoPrintStatus = null;
            } else {
                // A freshly saved mode may not be reported yet; retry a few times
                // before presenting locally saved state without a worker status.
                for (int attempt = 0; attempt < 4; attempt++) {
                    await Task.Delay(500);
                    status = json.Deserialize<AutoPrintStatus>(await Request("/api/auto_print/status"));
                    if (status.activationId != string.Empty) {
                        autoPrintStatus = status;
                        break;
                    }
                }
            }
        }
        catch { autoPrintStatus = null; }
        UpdateAutoPrintText();
    }

    /// <summary>
    /// Copies settings into the controls, using defaults when settings is null.
    /// suppressSettingsEvents stays set while the controls are filled and is cleared in finally,
    /// even if a step throws.
    /// </summary>
    private void ApplySettings(Settings settings)
    {
        savedSettings = settings ?? new Settings();
        suppressSettingsEvents = true;
        try {
            // Picks the saved printer if it is listed, the first printer if none was saved, and no
            // selection if the saved printer is missing. The last case also shows the warning.
            if (!string.IsNullOrEmpty(savedSettings.printer) && printer.Items.Contains(savedSettings.printer)) printer.SelectedItem = savedSettings.printer;
            else if (string.IsNullOrEmpty(savedSettings.printer) && printer.Items.Count > 0) printer.SelectedIndex = 0;
            else printer.SelectedIndex = -1;
            printerWarning.Visible = !string.IsNullOrEmpty(savedSettings.printer) && printer.SelectedIndex < 0;
            printerWarning.Text = T("Сохранённый принтер недоступен. Выберите замену вручную: ") + savedSettings.printer;
            FillPapers(savedSettings.paper);
            UpdatePrinterMode();
            scaleMode.SelectedIndex = savedSettings.scaleMode == "actual" ? 1 : 0;
            // Offsets are clamped to the control range, because setting a value outside Minimum or
            // Maximum would throw.
            offsetX.Value = Math.Max(offsetX.Minimum, Math.Min(offsetX.Maximum, savedSettings.offsetXmm));
            offsetY.Value = Math.Max(offsetY.Minimum, Math.Min(offsetY.Maximum, savedSettings.offsetYmm));
            // Saving photos locally defaults to on when the setting is absent.
            savePhotosLocally.Checked = savedSettings.savePhotosLocally.GetValueOrDefault(true);
            cleanupPrintedFiles.Checked = savedSettings.cleanupPrintedFiles;
            UpdatePrintModeUi();
        }
        finally { suppressSettingsEvents = false; }
    }

    /// <summary>
    /// Builds settings from the controls, saves them, then reloads the form from the settings the
    /// server returns. Request failures are passed on to the caller.
    /// </summary>
    private async Task PersistSettingsLegacy(bool enableAutoPrint) {
        Settings settings = new Settings {
            language = savedSettings.language ?? "ru",
            printer = Convert.ToString(printer.SelectedItem),
            paper = Convert.ToString(paper.SelectedItem),
            autoPrint = enableAutoPrint,
            scaleMode = scaleMode.SelectedIndex == 1 ? "actual" : "fill",
            offsetXmm = (int)offsetX.Value,
            offsetYmm = (int)offsetY.Value,
            savePhotosLocally = savePhotosLocally.Checked,
            cleanupPrintedFiles = cleanupPrintedFiles.Checked
        };
        // Preserve folder/event bindings edited by the folder-source window.
        settings.autoPrintPolicy = enableAutoPrint ? savedSettings.autoPrintPolicy : null;
        settings.folderProfile = savedSettings.folderProfile;
        // Saving and starting a worker can exceed 20 seconds on a slow CyveRel; never
        // restore an old checkbox state merely because the HTTP reply was late.
        var raw = await Request("/api/settings/save", "POST", settings);
        settings = json.Deserialize<Settings>(raw);
        await RefreshConnection();
        ApplySettings(settings);
        UpdatePrintModeUi();
        await RefreshAutoPrintStatus();
    }

    /// <summary>
    /// Puts the UI back to what the server has stored. Every step swallows its own failure so the
    /// others still run, and the mode UI is always refreshed at the end.
    /// </summary>
    private async Task RestoreSettingsAfterFailure() {
        // ApplySettings also sets and clears this flag, so it is set again here to cover the wait
        // for the request.
        suppressSettingsEvents = true;
        try { ApplySettings(json.Deserialize<Settings>(await Request("/api/settings"))); } catch { }
        finally {
            suppressSettingsEvents = false;
            try { await RefreshConnection(); } catch { }
            try { await RefreshAutoPrintStatus(); } catch { }
            UpdatePrintModeUi();
        }
    }

    /// <summary>
    /// Reads the connection flag and code. A different code is copied into the input only while
    /// connected, and the edit mode ends once a connection exists.
    /// </summary>
    private async Task RefreshConnectionLegacy() {
        string raw = await Request("/api/connection");
        var item = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(raw);
        stationConnected = (bool)item["connected"];
        if (stationConnected && code.Text != (string)item["code"]) code.Text = (string)item["code"];
        editingStationConnection = editingStationConnection && !stationConnected;
        UpdateConnectionEditor();
    }

    /// <summary>
    /// Makes the control fill the flow panel's width, minus the panel padding and the control
    /// margin, with at least 1 px.
    /// </summary>
    private static void FitFlowWidth(Control control, FlowLayoutPanel flow) {
        control.Width = Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal - control.Margin.Horizontal);
    }

    /// <summary>
    /// Limits the label to the same usable width. A height of 0 in MaximumSize means no height
    /// limit, so the text wraps and grows downward.
    /// </summary>
    private static void BoundFlowLabel(Label label, FlowLayoutPanel flow) {
        label.MaximumSize = new Size(Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal - label.Margin.Horizontal), 0);
    }

    /// <summary>
    /// The code editor is shown when not connected or while changing the connection. Once editing
    /// ends the typed code is cleared.
    /// </summary>
    private void UpdateConnectionEditor() {
        bool editing = !stationConnected || editingStationConnection;
        connect.Visible = code.Visible = connectionCodeLabel.Visible = editing;
        changeStation.Visible = stationConnected;
        changeStation.Text = T(editingStationConnection ? "Отмена" : "Изменить подключение");
        if (!editing && !string.IsNullOrEmpty(code.Text)) code.Clear();
    }

    /// <summary>
    /// Loads the jobs for the current campaign filter and sort order, with defaults "all" and
    /// "editor", both URL-escaped. The reply is ignored if modelGeneration changed meanwhile.
    /// </summary>
    private async Task RefreshJobsLegacy() {
        int generation = modelGeneration;
        try {
            string query = "?view=station&campaign=" + Uri.EscapeDataString(campaignFilter.SelectedItem == null ? "all" : Convert.ToString(campaignFilter.SelectedItem)) + "&sort=" + Uri.EscapeDataString(sortOrder.SelectedItem == null ? "editor" : Convert.ToString(sortOrder.SelectedItem));
            var raw = await Request("/api/jobs" + query);
            if (generation != modelGeneration) return;
            // Jobs are ordered by routeId when present and by id otherwise. JoinId returns the id
            // unchanged, so this sorts by the raw string.
            currentJobs = json.Deserialize<Job[]>(raw).OrderBy(item => item.routeId == null ? JoinId(item.id) : JoinId(item.routeId)).ToArray();
            // Thumbnail loading starts without being awaited, and the selection is cleared
            // afterwards.
            LoadThumbnails(currentJobs);
            ChangeSelection(false);
        }
        catch (Exception error) { message.Text = error.Message; message.ForeColor = Color.Firebrick; }
        finally { AutoClearBusy(); }
    }

    /// <summary>
    /// Generation counter for the job and thumbnail data. Loaders take a copy before awaiting and
    /// drop their results if it no longer matches.
    /// </summary>
    private int modelGeneration;

    private void AutoClearBusy() { }

    private void PositionAutoToast() { FitAutoPrintProgress(); }

    /// <summary>
    /// Returns the id as it is.
    /// </summary>
    private static string JoinId(string id) { return id; }

    /// <summary>
    /// Cache key made of job id, file index, revision, path and mode joined by "|". Example:
    /// "j1|0|3|a.jpg|print". A new revision produces a different key, so edited jobs get a fresh
    /// thumbnail.
    /// </summary>
    private static string ThumbnailKey(string id, int index, int revision, string file, string mode) {
        return id + "|" + index + "|" + revision + "|" + file + "|" + mode;
    }

    /// <summary>
    /// Returns the fallback when the key is absent. A key that is present but holds null returns
    /// null, not the fallback.
    /// </summary>
    private static object DictValue(Dictionary<string, object> values, string name, object fallback) {
        return values.ContainsKey(name) ? values[name] : fallback;
    }

    /// <summary>
    /// Throws InvalidCastException if the stored value is not a string.
    /// </summary>
    private static string DictValue(Dictionary<string, object> values, string name, string fallback) {
        return (string)DictValue(values, name, (object)fallback);
    }

    private static double DictDouble(Dictionary<string, object> values, string name, double fallback) {
        return values.ContainsKey(name) ? Convert.ToDouble(values[name]) : fallback;
    }

    private static class API {
        internal const string OkKey = "ok";

        /// <summary>
        /// Parses any JSON text into a JsonValue. JavaScriptSerializer reports invalid or null
        /// input as ArgumentException or a subclass, which turns into false with a null value.
        /// </summary>
        internal static bool TryParse(string text, out JsonValue value) {
            try { value = new JsonValue(new JavaScriptSerializer().DeserializeObject(text)); return true; }
            catch (ArgumentException) { value = null; return false; }
        }
    }

    /// <summary>
    /// Read-only wrapper over the serializer's object graph that tolerates missing fields.
    /// </summary>
    private sealed class JsonValue {
        private readonly object value;

        internal JsonValue(object value) { this.value = value; }

        /// <summary>
        /// Returns a wrapper around null when the value is not a JSON object or lacks the key, so
        /// chained lookups never throw.
        /// </summary>
        internal JsonValue this[string name] {
            get {
                var values = value as Dictionary<string, object>;
                return new JsonValue(values != null && values.ContainsKey(name) ? values[name] : null);
            }
        }

        /// <summary>
        /// Null unless the wrapped value is a JSON boolean.
        /// </summary>
        internal bool? Bool { get { return value as bool?; } }
    }
}
}
