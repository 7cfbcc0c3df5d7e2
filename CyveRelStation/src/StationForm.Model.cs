/*
 * Handles the station window's error display, its close and teardown, and the order of its startup
 * and reload steps, and sends job actions through Request. It also defines the plain property
 * classes for the station's status, settings, printer, job and archive data, whose lowercase names
 * match the payload fields. Startup and reload both ensure config, refresh from the station, then
 * load thumbnails from currentJobs, which the refresh sets. The two timers start only after the
 * first refresh. The teardown stops them and disposes the images and menus the form holds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyveRel.Station
{
    internal sealed partial class StationForm : Form
    {
        private void ShowError(Exception error)
        {
            // A background poll may call back after explicit quit or parent
            // shutdown has started disposing the form. Never dereference WinForms
            // state in that window; there is no valid UI to receive the error.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            // A call from a background thread is re-posted to the UI thread, where the recursive
            // call checks disposal again before touching any control.
            if (InvokeRequired)
            {
                // BeginInvoke throws InvalidOperationException if the handle is destroyed between
                // the check above and this call; with no window left to show the error, it is
                // dropped.
                try { BeginInvoke(new Action(() => ShowError(error))); } catch (InvalidOperationException) { }
                return;
            }
            message.Text = T(error.Message);
            // A fixed dark red marks the message line as an error.
            message.ForeColor = Color.FromArgb(172, 55, 37);
        }

        private void OnStationClosing(object sender, FormClosingEventArgs args)
        {
            // Only a close made by the user is turned into a hide while AllowClose is false; other
            // close reasons go through, so the form can still end.
            if (!AllowClose && args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = true;
                Hide();
            }
        }

        private void OnStationClosed(object sender, FormClosedEventArgs args)
        {
            // The static event is detached first, because a static subscription keeps the closed
            // form reachable and would still call LanguageChanged on it.
            StationLanguage.Changed -= LanguageChanged;
            // Each timer is stopped before it is disposed so no tick runs against the disposed
            // controls below.
            poll.Stop();
            poll.Dispose();
            thumbnailPoll.Stop();
            thumbnailPoll.Dispose();
            // The image is detached from the control before disposal so the control never paints a
            // disposed bitmap.
            Image previousPreview = preview.Image;
            preview.Image = null;
            if (previousPreview != null) previousPreview.Dispose();
            jobMenu.Dispose();
            cleanupMenu.Dispose();
            clearCompleted.Dispose();
            clearStation.Dispose();
            viewTips.Dispose();
            thumbnails.Dispose();
            // Each image held in the source dictionary is disposed one by one.
            foreach (var thumbnailSource in thumbnailSources.Values) thumbnailSource.Dispose();
            brandSymbol.Dispose();
            brandWordmark.Dispose();
            brandIcon.Dispose();
        }

        /// <summary>
        /// The photos tab is disabled for the whole reload so a second click cannot start an
        /// overlapping reload; finally re-enables it even when a step throws.
        /// </summary>
        private async void ReloadPhotos(object sender, EventArgs args)
        {
            // The grid image is detached before it is disposed, so the grid never holds a disposed
            // image while the reload runs.
            var old = jobs.GridImage;
            jobs.GridImage = null;
            if (old != null) old.Dispose();
            photosTab.Enabled = false;
            try
            {
                await config.EnsureAsync();
                await RefreshFromStation();
                await LoadThumbnails(currentJobs);
            }
            finally
            {
                photosTab.Enabled = true;
            }
        }

        /// <summary>
        /// Config is ensured and the first refresh awaited before either timer starts, so no poll
        /// runs against an unloaded station state.
        /// </summary>
        private async void StationShown(object sender, EventArgs args)
        {
            var old = jobs.GridImage;
            jobs.GridImage = null;
            if (old != null) old.Dispose();
            await config.EnsureAsync();
            await RefreshFromStation();
            poll.Start();
            thumbnailPoll.Start();
            // Thumbnails load last because currentJobs is only set once the refresh above
            // completes.
            await LoadThumbnails(currentJobs);
        }

        /// <summary>
        /// EnsureAsync returns an already completed task, so the awaits on it go on at once.
        /// </summary>
        private readonly StationConfig config = new StationConfig();

        private Task RefreshFromStation() { return LoadStation(); }

        private void ThumbnailPollTick(object sender, EventArgs args)
        {
            // The returned task is not awaited, so a tick can start a load while an earlier one is
            // still running. The load is skipped while the form or tab is not visible: after a
            // user close hides the window, Visible is false and no thumbnails load.
            if (Visible && photosTab.Visible) LoadThumbnails(currentJobs);
        }

        private bool IsSelectedPrinter(Printer item)
        {
            // Matching is by exact, case-sensitive comparison of the printer name with the text of
            // the selected item.
            return item.name == Convert.ToString(printer.SelectedItem);
        }

        private void ShowUpdateProgress(int percent)
        {
            // Progress is shown only in the download phase, not once preparing starts. The percent
            // is appended after T, so for 42 the banner ends in "42%" and the number never enters
            // the text passed to T.
            if (!IsDisposed && downloadingUpdate && !preparingUpdate)
                updateBannerText.Text = T("Загружаем обновление… ") + percent + "%";
        }

        private static bool CanDelete(Job job)
        {
            return job.canDelete;
        }

        private static bool IsDeletable(Job job) { return CanDelete(job); }

        private Task<string> DeleteJob(Job job)
        {
            // The id is escaped so characters such as '/' or '?' in it cannot change the path; the
            // body is an empty object.
            return Request("/api/jobs/" + Uri.EscapeDataString(job.id), "DELETE", new { });
        }

        private static bool CanMarkPrinted(Job job)
        {
            return job.canMarkPrinted;
        }

        private static bool RequiresPrintCheck(Job job)
        {
            return job.requiresPrintCheck;
        }

        private Task<string> MarkJobPrinted(Job job)
        {
            // confirmChecked repeats the job's own requiresPrintCheck flag rather than being fixed
            // to true.
            return Request("/api/jobs/" + Uri.EscapeDataString(job.id) + "/printed", "POST",
                new { confirmPrinted = true, confirmChecked = job.requiresPrintCheck });
        }

        private sealed class CloudStatus
        {
            public bool connected { get; set; }
            public string lastSyncAt { get; set; }
            public string lastError { get; set; }
            public string lastErrorCode { get; set; }
            public string lastWarning { get; set; }
            public string lastWarningCode { get; set; }
            public string connectionId { get; set; }
            public string accountName { get; set; }
            public string accountEmail { get; set; }
            public string workspaceName { get; set; }
        }

        private sealed class SyncResult
        {
            public int imported { get; set; }
            public int errors { get; set; }
            public int pendingPreviews { get; set; }
            public bool partial { get; set; }
            public string warningCode { get; set; }
            public string errorCode { get; set; }
        }

        private sealed class Paper { public string name { get; set; }
            public string key { get; set; }
            public double width { get; set; }
            public double height { get; set; }
        }

        private sealed class Printer
        {
            public string name { get; set; }
            public Paper[] papers { get; set; }
            public bool isVirtual { get; set; }
            public string status { get; set; }
            public int queuedJobs { get; set; }
            public bool isDefault { get; set; }
        }

        private sealed class AutoPrintPolicy
        {
            public string eventKey { get; set; }
            public string campaignName { get; set; }
            public string mode { get; set; }
            public string activationId { get; set; }
        }

        private sealed class AutoPrintStatus
        {
            public bool enabled { get; set; }
            public string activationId { get; set; }
            public string mode { get; set; }
            public int sentToWindows { get; set; }
            public int processing { get; set; }
            public int preparing { get; set; }
            public string campaignName { get; set; }
            public int pending { get; set; }
            public int errors { get; set; }
            public int uncertain { get; set; }
            public int excludedExisting { get; set; }
            public bool waitingForNew { get; set; }
            public bool historyComplete { get; set; }
        }

        private sealed class Settings
        {
            public string printer { get; set; }
            public string paper { get; set; }
            public bool autoPrint { get; set; }
            public AutoPrintPolicy autoPrintPolicy { get; set; }
            public FolderProfile folderProfile { get; set; }
            /// <summary>
            /// Nullable so that a missing value can be told apart from an explicit false.
            /// </summary>
            public bool? savePhotosLocally { get; set; }
            public bool cleanupPrintedFiles { get; set; }
            public string scaleMode { get; set; }
            public decimal offsetXmm { get; set; }
            public decimal offsetYmm { get; set; }
            public string language { get; set; }
        }

        private sealed class Job
        {
            public string id { get; set; }
            public string status { get; set; }
            public string source { get; set; }
            public bool pdf { get; set; }
            public bool canMarkPrinted { get; set; }
            public bool requiresPrintCheck { get; set; }
            public string importedAt { get; set; }
            public string submittedAt { get; set; }
            public string printedAt { get; set; }
            public bool canRetry { get; set; }
            public bool canReprint { get; set; }
            public bool canDelete { get; set; }
            public bool canPrint { get; set; }
            public string errorCode { get; set; }
            public string campaignId { get; set; }
            public string campaignName { get; set; }
            public string connectionId { get; set; }
            public string eventKey { get; set; }
            public string campaignHashtag { get; set; }
            public string workspaceName { get; set; }
            public bool currentConnection { get; set; }
            public string remoteResult { get; set; }
            public bool canCancelSpool { get; set; }
            public string spoolCancelRequestedAt { get; set; }
            public string spoolCancelState { get; set; }
            public string kind { get; set; }
            public string routeId { get; set; }
            public string printMode { get; set; }
            public EditorPage editorPage { get; set; }
            public string editorMode { get; set; }
            public string[] files { get; set; }
            public int revision { get; set; }
        }

        private sealed class StorageStatus
        {
            /// <summary>
            /// Null byte counts mean the size is not known, as distinct from zero.
            /// </summary>
            public long? usedBytes { get; set; }
            public long? freeBytes { get; set; }
            public bool lowSpace { get; set; }
        }

        private sealed class ArchiveStatus
        {
            public bool enabled { get; set; }
            public string directory { get; set; }
            public int saved { get; set; }
            /// <summary>
            /// The total is nullable because it may be unknown while saved still counts.
            /// </summary>
            public int? total { get; set; }
            public int prints { get; set; }
            public string error { get; set; }
            public string scope { get; set; }
            public string eventName { get; set; }
            public bool downloading { get; set; }
        }

        private sealed class CampaignOption
        {
            /// <summary>
            /// Key identifies the choice; Label is what a list control shows, since ToString
            /// returns it.
            /// </summary>
            internal string Key;
            internal string Label;
            public override string ToString() { return Label; }
        }

        private sealed class FolderProfile
        {
            public string id { get; set; }
            public string directory { get; set; }
            public bool enabled { get; set; }
            public string templatePreset { get; set; }
            public string templateCaption { get; set; }
            /// <summary>
            /// Left as object so the nested structure is kept as received rather than bound to a
            /// typed class.
            /// </summary>
            public object overlay { get; set; }
            public string templatePhotoLayer { get; set; }
            public string layoutSource { get; set; }
            public object templateLayout { get; set; }
        }

        private sealed class EditorPage
        {
            public string mode { get; set; }
        }

        private sealed class StationConfig
        {
            /// <summary>
            /// Completes at once with no work done, so callers awaiting it continue without delay.
            /// </summary>
            internal Task EnsureAsync() { return Task.FromResult(0); }
        }
    }
}
