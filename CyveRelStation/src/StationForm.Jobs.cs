/*
 * Builds and refreshes the station's photo job gallery. RenderJobs filters currentJobs by the
 * chosen campaign and status filter, sorts them and puts counts on the filter buttons. It then
 * either patches the existing list items in place or rebuilds them, and finally syncs the preview
 * and the action buttons. DrawJobCard paints each item from the Job stored in its Tag and from the
 * bitmaps in thumbnailSources, which RenderJobs prunes and invalidates. UpdateJobActions derives
 * button states and hint text from the selection, while the click handlers post settings and
 * commands to the station's HTTP routes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyveRel.Station
{
    internal sealed partial class StationForm : Form
    {
        /// <summary>
        /// Must be called again whenever currentJobs, the campaign filter, the status filter or the
        /// sort order changes. Items are keyed by Job.id in ListViewItem.Name, so ids are expected
        /// to be unique within currentJobs.
        /// </summary>
        private void RenderJobs()
        {
            // Selected ids are captured before any item is cleared, so the selection can be
            // restored on rebuilt items.
            var selectedIds = new HashSet<string>();
            foreach (ListViewItem selected in jobs.SelectedItems) selectedIds.Add(((Job)selected.Tag).id);
            var campaignJobs = new List<Job>();
            // Status counts cover only the chosen campaign, and the "all" count includes statuses
            // that no filter button targets, such as rendering.
            foreach (var job in currentJobs) if (MatchesCampaign(job)) campaignJobs.Add(job);
            int ready = 0, sent = 0, printed = 0, failed = 0;
            foreach (var job in campaignJobs)
            {
                if (job.status == "ready") ready++;
                else if (job.status == "submitted_to_spooler" || job.status == "submitting") sent++;
                else if (job.status == "printed") printed++;
                else if (job.status == "needs_attention") failed++;
            }
            // The label, count and button index must line up with MatchesFilter: 0 is all, 1 is
            // ready, 2 is submitting or submitted, 3 is printed and 4 is needs_attention.
            string[] labels = { T("Все"), T("Ждут печати"), T("Отправлены"), T("Напечатаны"), T("Ошибки") };
            int[] counts = { campaignJobs.Count, ready, sent, printed, failed };
            for (int i = 0; i < filterButtons.Length; i++)
            {
                filterButtons[i].Text = labels[i] + " " + counts[i];
                // Selected is assigned only when it differs, which avoids a redundant update on
                // every render.
                if (filterButtons[i].Selected != (i == selectedFilter)) filterButtons[i].Selected = i == selectedFilter;
                filterButtons[i].AccessibleDescription = i == selectedFilter ? T("Выбранный фильтр") : T("Показать фотографии с этим статусом");
            }
            // Selection events raised by clearing or re-adding items are ignored until the finally
            // block resets this flag.
            suppressSelectionEvents = true;
            var order = new Dictionary<string, int>();
            // The position of each job in currentJobs is its natural order, used for the caption
            // number and as the sort tie-breaker.
            for (int i = 0; i < currentJobs.Length; i++) order[currentJobs[i].id] = i;
            // Sort option 1 reverses the natural order. Option 2 sorts by StatusOrder and falls
            // back to the natural index, because List.Sort is not stable and equal statuses would
            // otherwise shuffle between renders.
            if (sortOrder.SelectedIndex == 1) campaignJobs.Reverse();
            else if (sortOrder.SelectedIndex == 2) campaignJobs.Sort(delegate(Job left, Job right)
            {
                int statusDifference = StatusOrder(left.status) - StatusOrder(right.status);
                return statusDifference != 0 ? statusDifference : order[left.id] - order[right.id];
            });
            // The status filter runs after sorting, so the visible order is the sorted campaign
            // order.
            var visible = campaignJobs.FindAll(job => MatchesFilter(job));
            // The list is rebuilt only when the visible id sequence differs in length or in any
            // position. Otherwise existing items are updated in place, which keeps scroll position
            // and selection untouched.
            bool needsRecreate = jobs.Items.Count != visible.Count;
            for (int i = 0; !needsRecreate && i < visible.Count; i++) needsRecreate = jobs.Items[i].Name != visible[i].id;
            var topAnchors = new List<KeyValuePair<string, int>>();
            var oldItems = new Dictionary<string, Job>();
            // Jobs currently attached to items are kept by id so that status changes can still be
            // detected after the items are cleared.
            foreach (ListViewItem oldItem in jobs.Items) if (oldItem.Tag is Job) oldItems[oldItem.Name] = (Job)oldItem.Tag;
            // Before a rebuild, every item that intersects the visible area is recorded with its
            // top coordinate, in list order, as a candidate anchor for restoring the view.
            if (needsRecreate)
                foreach (ListViewItem oldItem in jobs.Items)
                    if (oldItem.Bounds.IntersectsWith(jobs.ClientRectangle))
                        topAnchors.Add(new KeyValuePair<string, int>(oldItem.Name, oldItem.Bounds.Top));
            string previousFocus = jobs.FocusedItem == null ? null : jobs.FocusedItem.Name;
            if (needsRecreate) jobs.BeginUpdate();
            try
            {
                if (needsRecreate) jobs.Items.Clear();
                var liveIds = new HashSet<string>();
                foreach (var job in currentJobs) liveIds.Add(job.id);
                // Keys are copied first because entries are removed during the loop. Bitmaps of
                // jobs no longer present in any campaign are disposed, while the shared "empty"
                // placeholder always stays.
                foreach (var key in new List<string>(thumbnailSources.Keys))
                {
                    if (key == "empty" || liveIds.Contains(key)) continue;
                    Bitmap staleImage;
                    if (thumbnailSources.TryGetValue(key, out staleImage)) { thumbnailSources.Remove(key); staleImage.Dispose(); }
                }
                for (int i = 0; i < visible.Count; i++)
                {
                    var job = visible[i];
                    string text = JobStatus(job.status);
                    // With 10 jobs, the job at index 0 is captioned number 10 and the one at index
                    // 9 is number 1, whatever the sort or filter.
                    string caption = string.Format(T("Фото {0}"), currentJobs.Length - order[job.id]);
                    ListViewItem item;
                    if (needsRecreate)
                    {
                        item = new ListViewItem(caption);
                        item.Name = job.id;
                        // New items start on the placeholder image, and DrawJobCard paints the
                        // real thumbnail from thumbnailSources when one exists.
                        item.ImageKey = "empty";
                        item.SubItems.Add(text);
                        item.SubItems.Add(caption);
                        jobs.Items.Add(item);
                        if (selectedIds.Contains(job.id)) item.Selected = true;
                        if (previousFocus == job.id) item.Focused = true;
                    }
                    else item = jobs.Items[i];
                    // Rebuilt items have no Tag yet, so the previous Job for the same id is taken
                    // from oldItems. A job that was not listed before yields null and counts as a
                    // visual change.
                    Job oldJob = item.Tag as Job ?? (oldItems.TryGetValue(job.id, out oldJob) ? oldJob : null);
                    bool visualChanged = oldJob == null || oldJob.status != job.status || oldJob.errorCode != job.errorCode || item.SubItems[2].Text != caption;
                    // A status change into or out of rendering, or from needs_attention back to
                    // ready, means the picture may differ. The cached bitmap and the failure mark
                    // are dropped and the revision counter is bumped, for example from 2 to 3, or
                    // from 0 to 1 when none was stored.
                    if (oldJob != null && oldJob.status != job.status &&
                        (oldJob.status == "rendering" || job.status == "rendering" ||
                         (oldJob.status == "needs_attention" && job.status == "ready")))
                    {
                        Bitmap imageToClear;
                        if (thumbnailSources.TryGetValue(job.id, out imageToClear)) { thumbnailSources.Remove(job.id); imageToClear.Dispose(); }
                        failedThumbnails.Remove(job.id);
                        int revision; thumbnailRevisions.TryGetValue(job.id, out revision);
                        thumbnailRevisions[job.id] = revision + 1;
                        // If this job is being previewed or loaded, bumping previewGeneration and
                        // clearing both ids makes the selection check at the end of RenderJobs
                        // request the preview again.
                        if (oldJob.id == previewJobId || oldJob.id == previewLoadingJobId) { previewGeneration++; previewJobId = null; previewLoadingJobId = null; }
                    }
                    // The Tag is replaced by the new Job object even when nothing visible changed,
                    // so later reads see current flags such as canPrint.
                    item.Tag = job;
                    if (item.Text != caption) item.Text = caption;
                    if (item.SubItems[1].Text != text) item.SubItems[1].Text = text;
                    if (item.SubItems[2].Text != caption) item.SubItems[2].Text = caption;
                    string tooltip = caption + " · " + text + " · " + job.id;
                    if (item.ToolTipText != tooltip) item.ToolTipText = tooltip;
                    // Red for needs_attention, green for printed, and the palette colour for every
                    // other status.
                    Color color = job.status == "needs_attention" ? Color.FromArgb(172, 55, 37)
                        : job.status == "printed" ? Color.FromArgb(47, 122, 78) : StationPalette.Chocolate;
                    if (item.ForeColor != color) item.ForeColor = color;
                    // Only in-place updates need an explicit repaint. A rebuild repaints through
                    // EndUpdate.
                    if (visualChanged && !needsRecreate) jobs.Invalidate(item.Bounds);
                }
            }
            finally
            {
                if (needsRecreate) jobs.EndUpdate();
                suppressSelectionEvents = false;
            }
            // When NormalizeCardLayout reports true, the image list is emptied and refilled with
            // only the "empty" placeholder, which is why that key must survive pruning.
            if (!changingDisplayMode && needsRecreate && jobs.NormalizeCardLayout(thumbnails))
            { thumbnails.Images.Clear(); thumbnails.Images.Add("empty", thumbnailSources["empty"]); }
            // The first recorded anchor that still exists after the rebuild is scrolled into view.
            // The message sent to the list carries the difference between its new top and its
            // recorded top; for example, a recorded top of 40 and a new top of 10 passes -30.
            if (needsRecreate && !changingDisplayMode)
                foreach (var anchor in topAnchors)
                {
                    if (!jobs.Items.ContainsKey(anchor.Key)) continue;
                    ListViewItem topmost = jobs.Items[anchor.Key];
                    topmost.EnsureVisible();
                    SendMessage(jobs.Handle, 0x1014, IntPtr.Zero, new IntPtr(topmost.Bounds.Top - anchor.Value));
                    break;
                }
            emptyGallery.Visible = jobs.Items.Count == 0;
            // The message distinguishes a station with no jobs at all from a filter or campaign
            // that merely hides every job.
            emptyGallery.Text = currentJobs.Length == 0
                ? T("Фотографий пока нет.\nПодключите станцию и получите одобренные фотографии мероприятия.")
                : T("В этом разделе фотографий пока нет.\nВыберите другой фильтр.");
            if (emptyGallery.Visible) emptyGallery.BringToFront();
            // A preview id exists only when exactly one item is selected.
            string selectedId = jobs.SelectedItems.Count == 1 ? ((Job)jobs.SelectedItems[0].Tag).id : null;
            // The preview is reloaded through JobSelected when nothing is selected but something
            // is still shown or loading, or when the single selected job is neither loading nor
            // already previewed with an image. In all other cases only the buttons are refreshed.
            if ((selectedId == null && (previewJobId != null || previewLoadingJobId != null || preview.Image != null))
                || (selectedId != null && selectedId != previewLoadingJobId && (selectedId != previewJobId || preview.Image == null)))
                JobSelected(this, EventArgs.Empty);
            else UpdateJobActions();
        }

        /// <summary>
        /// The event key takes precedence, then local jobs share one group, and the rest are
        /// grouped by connection and campaign with null read as empty. For example, connection "a"
        /// with no campaign gives "legacy:a:".
        /// </summary>
        private static string CampaignKey(Job job)
        {
            if (!string.IsNullOrEmpty(job.eventKey)) return job.eventKey;
            if (job.source == "local") return "local";
            return "legacy:" + (job.connectionId ?? "") + ":" + (job.campaignId ?? "");
        }

        /// <summary>
        /// The first option has an empty key and matches every job, as does a missing selection.
        /// </summary>
        private bool MatchesCampaign(Job job)
        {
            var option = campaignFilter.SelectedItem as CampaignOption;
            return option == null || option.Key == "" || option.Key == CampaignKey(job);
        }

        /// <summary>
        /// Rebuilds the campaign drop-down from currentJobs. Each distinct CampaignKey gets one
        /// entry, and the label is taken from the first job seen with that key.
        /// </summary>
        private void UpdateCampaigns()
        {
            // The drop-down is left alone while open, so the list does not change under the user's
            // pointer.
            if (campaignFilter.DroppedDown) return;
            var option = campaignFilter.SelectedItem as CampaignOption;
            string previous = option == null ? "" : option.Key;
            var items = new List<CampaignOption> { new CampaignOption { Key = "", Label = T("Все мероприятия") } };
            var seen = new HashSet<string>();
            foreach (var job in currentJobs)
            {
                string key = CampaignKey(job); if (!seen.Add(key)) continue;
                string label = key == "local" ? T("Локальные тестовые задания") : (!string.IsNullOrEmpty(job.campaignName) ? job.campaignName : (!string.IsNullOrEmpty(job.campaignHashtag) ? "#" + job.campaignHashtag : T("История без названия")));
                // The appended number is the entry's position, so the first campaign after "all"
                // ends in " · 1", which keeps labels distinct when names repeat.
                if (key != "local") label += " · " + (job.currentConnection ? T("это подключение") : T("архив")) + " · " + items.Count;
                items.Add(new CampaignOption { Key = key, Label = label });
            }
            // When every key and label already match, nothing is touched and the selection stays
            // as it is.
            bool same = items.Count == campaignFilter.Items.Count;
            for (int i = 0; same && i < items.Count; i++)
            {
                var existing = (CampaignOption)campaignFilter.Items[i];
                same = existing.Key == items[i].Key && existing.Label == items[i].Label;
            }
            if (same) return;
            // updatingCampaigns marks that the selection changes below come from this rebuild and
            // not from the user.
            updatingCampaigns = true;
            campaignFilter.BeginUpdate();
            try
            {
                // Index 0 is selected first so that a previously chosen campaign that has
                // disappeared falls back to showing all campaigns.
                campaignFilter.Items.Clear(); foreach (var item in items) campaignFilter.Items.Add(item); campaignFilter.SelectedIndex = 0;
                for (int i = 0; i < campaignFilter.Items.Count; i++) if (((CampaignOption)campaignFilter.Items[i]).Key == previous) campaignFilter.SelectedIndex = i;
            }
            finally { campaignFilter.EndUpdate(); updatingCampaigns = false; }
        }

        /// <summary>
        /// Ranks statuses for the status sort: problems first, then ready, in-progress and printed
        /// jobs, with unknown statuses last at 6.
        /// </summary>
        private static int StatusOrder(string status)
        {
            if (status == "needs_attention") return 0;
            if (status == "ready") return 1;
            if (status == "rendering") return 2;
            if (status == "submitting") return 3;
            if (status == "submitted_to_spooler") return 4;
            return status == "printed" ? 5 : 6;
        }

        /// <summary>
        /// Selects or deselects every listed item as one batch, then runs JobSelected once instead
        /// of once per item. Nothing happens while a request is in progress.
        /// </summary>
        private void ChangeSelection(bool selected)
        {
            if (loading) return;
            suppressSelectionEvents = true;
            jobs.BeginUpdate();
            try { foreach (ListViewItem item in jobs.Items) item.Selected = selected; }
            finally { jobs.EndUpdate(); suppressSelectionEvents = false; }
            JobSelected(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the selected items' Jobs that satisfy the predicate, in selection order. An
        /// empty selection gives an empty list.
        /// </summary>
        private List<Job> SelectedJobs(Predicate<Job> eligible)
        {
            var result = new List<Job>();
            foreach (ListViewItem selected in jobs.SelectedItems)
            {
                Job job = (Job)selected.Tag;
                if (eligible(job)) result.Add(job);
            }
            return result;
        }

        /// <summary>
        /// The cell is CardSize + 12 pixels square and the card frame is inset 4 pixels, so a
        /// CardSize of 160 gives a 172-pixel cell and a 152-pixel frame. The clip and modes changed
        /// here are undone by the Restore at the end.
        /// </summary>
        private void DrawJobCard(object sender, DrawListViewItemEventArgs args)
        {
            var job = (Job)args.Item.Tag;
            var graphics = args.Graphics;
            GraphicsState state = graphics.Save();
            var cell = new Rectangle(args.Bounds.Left, args.Bounds.Top, jobs.CardSize + 12, jobs.CardSize + 12);
            graphics.SetClip(cell, CombineMode.Intersect);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var backgroundBrush = new SolidBrush(jobs.BackColor)) graphics.FillRectangle(backgroundBrush, cell);
            int thumbnailSize = jobs.CardSize;
            var frame = new Rectangle(args.Bounds.Left + 4, args.Bounds.Top + 4, thumbnailSize - 8, thumbnailSize - 8);
            using (GraphicsPath cardPath = StationPalette.RoundRectangle(frame, 10))
            using (var background = new SolidBrush(StationPalette.Canvas))
            using (var pen = new Pen(args.Item.Selected ? StationPalette.Yellow : StationPalette.Border, args.Item.Selected ? 3 : 1))
            {
                graphics.FillPath(background, cardPath);
                graphics.DrawPath(pen, cardPath);
            }
            // The header row scales with DPI: 22 pixels at 96 DPI and 33 at 144 DPI. The status
            // pill at the bottom uses the same height.
            int headerHeight = (int)Math.Ceiling(22f * graphics.DpiY / 96f);
            var number = new Rectangle(frame.Left + 9, frame.Top + 5, frame.Width - 18, headerHeight);
            // The card number reuses the caption kept in sub-item 2, with the caption prefix
            // replaced by the numero sign.
            using (var numberFont = new Font("Segoe UI", 8))
                TextRenderer.DrawText(graphics, args.Item.SubItems[2].Text.Replace(T("Фото "), "№"), numberFont, number, StationPalette.Muted, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // The image area is what remains between the number row and the status pill, and it is
            // never smaller than 1 pixel high.
            var imageArea = new Rectangle(frame.Left + 8, number.Bottom + 3, frame.Width - 16, Math.Max(1, frame.Height - headerHeight * 2 - 16));
            Bitmap image;
            if (thumbnailSources.TryGetValue(job.id, out image))
            {
                // The image is fitted inside the area while keeping its aspect ratio. A 400×300
                // bitmap in a 100×80 area scales by 0.25 to 100×75 and is centred 2 pixels down.
                float scale = Math.Min((float)imageArea.Width / image.Width, (float)imageArea.Height / image.Height);
                int width = Math.Max(1, (int)(image.Width * scale)), height = Math.Max(1, (int)(image.Height * scale));
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, new Rectangle(imageArea.Left + (imageArea.Width - width) / 2, imageArea.Top + (imageArea.Height - height) / 2, width, height));
            }
            else TextRenderer.DrawText(graphics, job.status == "rendering" ? T("Выпекается…") : T("Загрузка…"), Font, imageArea, StationPalette.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // Amber is the default pill colour, covering ready, rendering and unknown statuses.
            var foreground = Color.FromArgb(137, 99, 27); var fill = Color.FromArgb(255, 237, 182);
            if (job.status == "submitted_to_spooler" || job.status == "submitting") { foreground = Color.FromArgb(47, 103, 145); fill = Color.FromArgb(225, 239, 248); }
            else if (job.status == "printed") { foreground = Color.FromArgb(47, 122, 78); fill = Color.FromArgb(225, 241, 230); }
            else if (job.status == "needs_attention") { foreground = Color.FromArgb(185, 62, 55); fill = Color.FromArgb(252, 229, 225); }
            var status = new Rectangle(frame.Left + 8, frame.Bottom - headerHeight - 5, frame.Width - 16, headerHeight);
            using (GraphicsPath statusPath = StationPalette.RoundRectangle(status, 6))
            using (var fillBrush = new SolidBrush(fill)) graphics.FillPath(fillBrush, statusPath);
            using (var statusFont = new Font("Segoe UI", thumbnailSize < 150 ? 7 : 8))
            {
                string text = job.status == "ready" ? T("Ждёт печати") : job.status == "needs_attention" ? T("Ошибка") : JobStatus(job.status);
                TextRenderer.DrawText(graphics, text, statusFont, status, foreground, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            // The focus rectangle appears only when the list itself has keyboard focus.
            if (args.Item.Focused && jobs.Focused) { var focus = frame; focus.Inflate(-4, -4); ControlPaint.DrawFocusRectangle(graphics, focus, StationPalette.Chocolate, StationPalette.Canvas); }
            graphics.Restore(state);
        }

        /// <summary>
        /// Filter indexes follow the button order used for the counts in RenderJobs. Index 0 or any
        /// other value shows every job.
        /// </summary>
        private bool MatchesFilter(Job job)
        {
            if (selectedFilter == 1) return job.status == "ready";
            if (selectedFilter == 2) return job.status == "submitted_to_spooler" || job.status == "submitting";
            if (selectedFilter == 3) return job.status == "printed";
            if (selectedFilter == 4) return job.status == "needs_attention";
            return true;
        }

        private static string JobStatus(string status)
        {
            if (status == "rendering") return T("Выпекается");
            if (status == "ready") return T("Ждёт печати");
            if (status == "submitting") return T("Отправляется на принтер");
            if (status == "submitted_to_spooler") return T("Отправлено");
            if (status == "printed") return T("Напечатано");
            return status == "needs_attention" ? T("Проверьте задание") : T("Состояние неизвестно");
        }

        /// <summary>
        /// Derives all selection-dependent button, menu and hint states. Every command is disabled
        /// while loading is set.
        /// </summary>
        private void UpdateJobActions()
        {
            Job job = jobs.SelectedItems.Count == 1 ? (Job)jobs.SelectedItems[0].Tag : null;
            int printable = SelectedJobs(item => item.canPrint).Count;
            int removable = SelectedJobs(item => item.canDelete).Count;
            int confirmable = SelectedJobs(item => item.canMarkPrinted).Count;
            // The target printer is looked up by the name shown in the printer box, and an
            // unmatched name yields null, which disables printing.
            Printer destination = Array.Find(printers, item => item.name == Convert.ToString(printer.SelectedItem));
            deleteJob.Enabled = !loading && removable > 0;
            // Printing also requires either a non-virtual printer or the PDF printer by that exact
            // name, plus a selected paper.
            print.Enabled = !loading && printable > 0 && destination != null && (!destination.isVirtual || destination.name == "Microsoft Print to PDF") && paper.SelectedItem != null;
            markPrinted.Enabled = !loading && confirmable > 0;
            // Cancel stays visible after a cancel request so its state can be seen, but it is
            // enabled only while the job still allows cancelling.
            cancelSpool.Visible = job != null && (job.canCancelSpool || !string.IsNullOrEmpty(job.spoolCancelRequestedAt));
            cancelSpool.Enabled = !loading && job != null && job.canCancelSpool;
            // The licence correction buttons are shown only for a single selected job with this
            // error code.
            bool licenseCorrection = job != null && job.errorCode == "license_change_required";
            retryLicense.Visible = openLicenseCabinet.Visible = licenseCorrection;
            retryLicense.Enabled = !loading && licenseCorrection && job.canRetry;
            openLicenseCabinet.Enabled = loading ? false : licenseCorrection;
            menuCancelSpool.Enabled = cancelSpool.Enabled;
            menuCancelSpool.Text = T("Отменить задание Windows…");
            UpdateStorageText();
            bool multi = jobs.SelectedItems.Count > 1;
            print.Text = T("Печатать выбранные: ") + printable;
            deleteJob.Text = T("Удалить со станции: ") + removable;
            markPrinted.Text = T("Отметить как напечатанное") + (multi ? ": " + confirmable : "");
            SetPreviewVisible(photosNav.Active && jobs.SelectedItems.Count > 0);
            emptyPreviewHint.Visible = jobs.SelectedItems.Count == 0;
            menuPrint.Text = print.Text; menuDelete.Text = deleteJob.Text;
            menuMarkPrinted.Text = multi ? T("Подтвердить отпечатки: ") + confirmable : T("Отметить как напечатанное");
            selectedStatus.Text = multi ? T("Выбрано: ") + jobs.SelectedItems.Count : (job == null ? T("Выберите фотографию") : JobStatus(job.status));
            string hint;
            // The hint is chosen in priority order: multiple selection, then no selection, then
            // the single job's status, with the licence correction case checked before the generic
            // needs_attention case.
            if (multi) hint = string.Format(T("Готовы к печати: {0}. Можно удалить: {1}. Ждут подтверждения листа: {2}. Остальные задания будут пропущены."), printable, removable, confirmable);
            else if (job == null) hint = T("Выбирайте фотографии с Ctrl или Shift. Ctrl+A — выбрать все в текущем фильтре.");
            else if (job.status == "submitted_to_spooler") hint = job.pdf ? T("PDF сохранён; бумажной печати не было.") : T("Windows приняла задание. Подтвердите выход листа.");
            else if (job.status == "printed") hint = T("Подтверждено оператором.");
            else if (job.status == "ready") hint = T("Макет готов к печати.");
            else if (licenseCorrection) hint = T("Режим доступа изменился. Макет сохранён, автопечать выключена. Продлите доступ в кабинете или нажмите «Повторить подготовку»: макет будет создан в текущем режиме, без отправки на принтер.");
            else if (job.status == "needs_attention") hint = job.canRetry ? T("Подготовку можно повторить через меню правой кнопки мыши.") : T("Проверьте принтер и очередь Windows. Результат предыдущей отправки может быть неизвестен.");
            else hint = T("Подождите готовности.");
            // For a single job, notes about cancellation and remote sync are appended, followed by
            // the campaign name and every timestamp that parses.
            if (job != null)
            {
                if (!string.IsNullOrEmpty(job.spoolCancelRequestedAt)) hint += "\n" + T("Отмена запрошена. Проверьте очередь Windows и бумажные отпечатки.");
                if (job.source == "pb4" && !string.IsNullOrEmpty(job.remoteResult)) hint += "\n" + T("Статус сохранён на ПК; ожидает передачи в кабинет.");
                else if (job.source == "pb4" && (job.status == "printed" || job.status == "submitted_to_spooler")) hint += "\n" + T("Статус передан в кабинет.");
                else if (job.status == "ready") hint += "\n" + T("Макет сохранён на ПК.");
                string times = string.IsNullOrEmpty(job.campaignName) ? "" : job.campaignName;
                times += FormatJobTime("Получено: ", job.importedAt);
                times += FormatJobTime("Отправлено: ", job.submittedAt);
                times += FormatJobTime("Подтверждено: ", job.printedAt);
                if (!string.IsNullOrEmpty(times)) hint += "\n" + times;
            }
            // The text is assigned only when it differs, which avoids needless relayout.
            if (selectedHint.Text != hint) selectedHint.Text = hint;
        }

        private static string PrinterStatus(string status)
        {
            if (status == "ready") return T("Принтер готов");
            if (status == "offline") return T("Принтер не в сети");
            if (status == "paused") return T("Принтер приостановлен");
            if (status == "paper_out") return T("Нет бумаги");
            if (status == "paper_jam") return T("Замятие бумаги");
            return status == "error" ? T("Ошибка принтера") : T("Состояние принтера неизвестно");
        }

        /// <summary>
        /// Opens the print queue window of the selected printer through rundll32 from the system
        /// folder.
        /// </summary>
        private void OpenQueueClick(object sender, EventArgs args)
        {
            string selected = Convert.ToString(printer.SelectedItem);
            if (string.IsNullOrEmpty(selected)) return;
            // The name is placed inside a quoted argument, so a quote or line break in it would
            // change the command line. Such names are refused with a message.
            if (selected.IndexOf('"') >= 0 || selected.IndexOf('\r') >= 0 || selected.IndexOf('\n') >= 0)
            {
                message.Text = T("Не удалось открыть очередь Windows."); return;
            }
            try
            {
                string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
                Process.Start(new ProcessStartInfo
                {FileName = Path.Combine(system, "rundll32.exe"), Arguments = "printui.dll,PrintUIEntry /o /n \"" + selected + "\"", UseShellExecute = false, CreateNoWindow = true});
            }
            catch (Exception error) { ShowError(error); }
        }

        /// <summary>
        /// Returns an empty string for a null, empty or unparsable value. Otherwise it returns a
        /// line break, the translated caption and the local time in the current culture's short
        /// date and time pattern.
        /// </summary>
        private static string FormatJobTime(string caption, string value)
        {
            DateTimeOffset stamp;
            if (!DateTimeOffset.TryParse(value, out stamp)) return "";
            return "\n" + T(caption) + stamp.ToLocalTime().ToString("g");
        }

        private bool ConfirmPrintCheck()
        {
            return MessageBox.Show(T("Результат отправки неизвестен. Проверьте бумажные отпечатки и очередь Windows. Подтверждаете, что проверка завершена?"), "CyveRel", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK;
        }

        private async void DiagnosticsClick(object sender, EventArgs args)
        {
            SetBusy(false);
            try
            {
                // The report path comes from the diagnostics response and is empty when the key is
                // missing or null.
                var result = json.Deserialize<Dictionary<string, object>>(await Request("/api/diagnostics", "POST"));
                string path = Str(result, "reportPath");
                message.Text = path == "" ? T("Диагностика создана.") : string.Format(T("Диагностика создана: {0}"), path);
                // Explorer is opened with the report selected only when the path points to an
                // existing file.
                if (path != "" && File.Exists(path))
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch (Exception error) { ShowError(error); }
            finally { SetBusy(true); }
        }

        /// <summary>
        /// A right click on an unselected item selects only that item, so the context menu acts on
        /// it. A right click on an already selected item keeps a multi-selection, and a click on
        /// empty space clears the selection.
        /// </summary>
        private void JobMouseDown(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Right) return;
            ListViewItem clicked = jobs.GetItemAt(args.X, args.Y);
            if (clicked != null && clicked.Selected) return;
            jobs.SelectedItems.Clear();
            if (clicked != null) clicked.Selected = true;
        }

        private async void ConnectClick(object sender, EventArgs args)
        {
            // The button stays disabled until the request and the state reload finish or fail.
            connect.Enabled = false; message.Text = T("Проверяем код подключения…");
            try
            {
                // A new device id is generated on every attempt. The code is trimmed, and the
                // current printer selection is sent along.
                await RequestNoContent("POST", "/api/connect", JsonText(new Dictionary<string, object> {
                {"code", code.Text.Trim()},{"deviceId", Guid.NewGuid().ToString("N")},
                {"deviceName", Environment.MachineName},{"printer", printer.SelectedItem}}));
                // The code box is cleared only after a successful connect.
                code.Clear(); await LoadState();
            }
            catch (Exception error) { ShowError(error); }
            finally { connect.Enabled = true; }
        }

        private async void PrinterChangedLegacy(object sender, EventArgs args)
        {
            // The loading flag stops overlapping requests, and UpdateJobActions keeps commands
            // disabled while it is set.
            if (loading) return;
            loading = true;
            try { await RequestNoContent("POST", "/api/selection", JsonText(new Dictionary<string, object> { { "printer", printer.SelectedItem } })); UpdatePrinterAndPaper(); UpdateJobActions(); }
            catch (Exception error) { ShowError(error); }
            finally { loading = false; }
        }

        private async void PaperChangedLegacy(object sender, EventArgs args)
        {
            // A cleared paper selection sends nothing.
            if (loading || paper.SelectedItem == null) return;
            loading = true; try { await RequestNoContent("POST", "/api/selection", JsonText(new Dictionary<string, object> { { "paper", paper.SelectedItem } })); UpdatePrinterAndPaper(); UpdateJobActions(); }
            catch (Exception error) { ShowError(error); } finally { loading = false; }
        }

        private async void ProfileChanged(object sender, EventArgs args)
        {
            if (loading) return; loading = true;
            // A profile change reloads the whole station state instead of only the printer and
            // paper controls.
            try { await RequestNoContent("POST", "/api/profile", JsonText(new Dictionary<string, object> { { "paperId", profile.SelectedItem as string } })); await LoadState(); }
            catch (Exception error) { ShowError(error); } finally { loading = false; }
        }

        private void TestSheetClick(object sender, EventArgs args) { TestSheetClicked(sender, args); }

        private async void TestSheetClickLegacy(object sender, EventArgs args)
        {
            // Every precondition failure stops with a message except a printer name that cannot be
            // found in printers, which returns silently.
            if (printers.Length == 0 || printer.SelectedItem == null || paper.SelectedItem == null)
            { message.Text = T("Выберите принтер и бумагу."); return; }
            var current = Array.Find(printers, item => item.name == Convert.ToString(printer.SelectedItem));
            if (current == null) return;
            if (current.isVirtual && current.name != "Microsoft Print to PDF")
            { message.Text = T("Тестовый лист можно печатать только на физическом принтере или в Microsoft Print to PDF."); return; }
            // Cancel in the confirmation dialog sends nothing.
            if (MessageBox.Show(string.Format(T("Напечатать тестовый лист на «{0}» с бумагой «{1}»?"), current.name, Convert.ToString(paper.SelectedItem)), "CyveRel", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            testSheet.Enabled = false;
            try { await RequestNoContent("POST", "/api/test-sheet", JsonText(new Dictionary<string, object> { { "printer", printer.SelectedItem } })); message.Text = T("Тестовый лист отправлен на станцию."); }
            catch (Exception error) { ShowError(error); }
            finally { testSheet.Enabled = true; }
        }

        private void ToggleAutoPrintClick(object sender, EventArgs args) { ToggleAutoPrint(sender, args); }

        private async void ToggleAutoPrintClickLegacy(object sender, EventArgs args)
        {
            // The state before the click decides the request: the opposite value is sent and
            // applied only after the request succeeds.
            bool originallyEnabled = autoPrint.Checked;
            // Switching auto-print off asks for confirmation, and a refusal puts the check back
            // on.
            if (originallyEnabled && MessageBox.Show(T("Выключить автопечать? Одобренные фотографии будут ждать ручной кнопки."), "CyveRel", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            { autoPrint.Checked = true; return; }
            autoPrint.Enabled = false;
            try { await RequestNoContent("POST", "/api/auto-print", JsonText(new Dictionary<string, object> { { "enabled", !originallyEnabled } })); autoPrint.Checked = !originallyEnabled; UpdatePrinterAndPaper(); }
            catch (Exception error) { ShowError(error); }
            finally { autoPrint.Enabled = true; }
        }

        private Task LoadState() { return LoadStation(); }

        private void UpdatePrinterAndPaper() { UpdatePrintModeUi(); }

        private string JsonText(Dictionary<string, object> values) { return json.Serialize(values); }

        /// <summary>
        /// The JSON text is parsed back into an object before being passed to Request along with
        /// the route and method.
        /// </summary>
        private Task RequestNoContent(string method, string route, string body) { return Request(route, method, json.DeserializeObject(body)); }

        /// <summary>
        /// A missing dictionary, key or null value yields an empty string, and callers compare
        /// against "".
        /// </summary>
        private static string Str(Dictionary<string, object> values, string name)
        {
            object value;
            return values != null && values.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : "";
        }
    }
}
