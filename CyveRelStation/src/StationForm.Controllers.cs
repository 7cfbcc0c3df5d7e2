// The smallest typed members for the unattached variants in StationForm.Handlers.cs (the Controllers
// family) and StationForm.Jobs.cs: names those variants call that have no equivalent in the core.
// Nothing attaches these variants; the members only let them compile and do nothing real.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyveRel.Station
{
    internal sealed partial class StationForm : Form
    {
        /// <summary>
        /// These settings text boxes are readonly, so only a StationForm constructor or field
        /// initializer can assign them. Until one does, each reads as null.
        /// </summary>
        private readonly TextBox settingsUrl, settingsToken, originalArchiveDirectory, userArchiveDirectory;

        /// <summary>
        /// NumericUpDown.Value is a decimal, which is the parameter type of
        /// StationStorage.StorageLimitBytes used for storageLimitGb.
        /// </summary>
        private readonly NumericUpDown printFailureRetries, storageLimitGb, copies;

        private readonly CheckBox printFixedPaper, noTimer, autoPrint;

        private readonly StationComboBox profile;

        /// <summary>
        /// The qualified name selects the Windows Forms timer, whose Tick event runs on the UI
        /// thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer archiveTimer, cloudRetryTimer, storageTimer, runTimer;

        /// <summary>
        /// C# is case-sensitive, so api and Api are two separate fields of the same type.
        /// </summary>
        private readonly Controllers.StationApi api, Api;

        private readonly Controllers.StationBatchCancellation batchCancel;

        /// <summary>
        /// This dictionary is the third argument to both StationConfigStore save methods.
        /// </summary>
        private readonly Dictionary<string, string> normalValues;

        /// <summary>
        /// This field is not readonly, so it can be replaced by the StationSettings that
        /// SavePrinterSettings returns or that SaveGeneralSettings completes with.
        /// </summary>
        private Controllers.StationSettings settings;

        /// <summary>
        /// Unassigned, these flags start as false.
        /// </summary>
        private bool refreshingArchive, storageRefreshing, runOnce;

        /// <summary>
        /// Unassigned, this id starts at 0.
        /// </summary>
        private int storageRefreshId;

        /// <summary>
        /// Reading this property throws NotSupportedException, as does every property getter and
        /// method body in this file.
        /// </summary>
        private static string StateDirectory { get { throw new NotSupportedException(); } }

        private static string StationConfigFile { get { throw new NotSupportedException(); } }

        private string StorageDirectory() { throw new NotSupportedException(); }

        private string CampaignFolder() { throw new NotSupportedException(); }

        private bool ConnectSelectedIp() { throw new NotSupportedException(); }

        private void ResumeAutomaticPrinting() { throw new NotSupportedException(); }

        private void EnsureAutomaticPrinting() { throw new NotSupportedException(); }

        /// <summary>
        /// This method's signature fits the Func&lt;Func&lt;Task&gt;, Task&gt; runLocal parameter
        /// of StationJobs.ClearScoped, so it can be passed as a method group.
        /// </summary>
        private Task RunLocalOperation(Func<Task> operation) { throw new NotSupportedException(); }

        /// <summary>
        /// This class is private and nested, so only StationForm code can reach Library.
        /// </summary>
        private static class Library
        {
            internal static bool IsWithin(string directory, string path) { throw new NotSupportedException(); }

            /// <summary>
            /// UriWithinOrigin has the shape Func&lt;Uri, Uri, bool&gt; that
            /// StationStorage.StorageStatus takes as withinOrigin.
            /// </summary>
            internal static bool UriWithinOrigin(Uri uri, Uri origin) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Because Controllers is a private static nested class, code elsewhere in the form names
        /// these types with the Controllers. prefix.
        /// </summary>
        private static class Controllers
        {
            internal sealed class StationApi
            {
                /// <summary>
                /// The call takes a URI and a token and completes with an array of campaigns, each
                /// carrying a key and a name.
                /// </summary>
                internal Task<StationCampaign[]> GetCampaignsAsync(Uri uri, string token) { throw new NotSupportedException(); }
            }

            internal sealed class StationBatchCancellation
            {
                /// <summary>
                /// Reading IsCancellationRequested throws rather than returning false.
                /// </summary>
                internal bool IsCancellationRequested { get { throw new NotSupportedException(); } }

                internal void Reset() { throw new NotSupportedException(); }
            }

            internal sealed class StationCampaign
            {
                public string key { get; set; }
                public string name { get; set; }
            }

            /// <summary>
            /// Callers reference these lower-case and snake_case property names exactly as written.
            /// </summary>
            internal sealed class StationSettings
            {
                public string archive_copy_directory { get; set; }
            }

            internal sealed class StationResult
            {
                public string message { get; set; }
            }

            internal sealed class StationStorageResult
            {
                public StorageStatus status { get; set; }
            }

            internal sealed class StationPrinterSettingsSave
            {
                /// <summary>
                /// print_failure_retry_limit is an int, while the printFailureRetries control holds
                /// a decimal, so a cast is needed between them.
                /// </summary>
                public int print_failure_retry_limit { get; set; }
                public bool original_archive { get; set; }
                public string original_archive_directory { get; set; }
                public bool print_fixed_paper { get; set; }
            }

            internal sealed class StationGeneralSettingsSave
            {
                public bool cleanup { get; set; }
                /// <summary>
                /// storage_limit_bytes is a long, which is the return type of
                /// StationStorage.StorageLimitBytes.
                /// </summary>
                public long storage_limit_bytes { get; set; }
                public string archive_directory { get; set; }
            }

            internal sealed class StationClearRequest
            {
                public StationSettings settings { get; set; }
                public string scope { get; set; }
                public string event_key { get; set; }
                /// <summary>
                /// The clear request carries its jobs as an array plus an optional campaign and an
                /// event key.
                /// </summary>
                public Job[] items { get; set; }
                public CampaignOption campaign { get; set; }
            }

            internal sealed class StationPrintSelectionRequest
            {
                public Job[] jobs { get; set; }
                public Job[] selected { get; set; }
                public int copies { get; set; }
            }

            internal sealed class StationBatchRequest
            {
                public string action { get; set; }
                /// <summary>
                /// This property is a List&lt;Job&gt;, unlike the Job[] arrays used in the other
                /// requests.
                /// </summary>
                public List<Job> selected { get; set; }
                /// <summary>
                /// The operation runs per job and yields a string. The active and
                /// cancellationRequested callbacks are queried as functions rather than read as
                /// flags.
                /// </summary>
                public Func<Job, Task<string>> operation { get; set; }
                public string completion { get; set; }
                public Func<bool> active { get; set; }
                public Func<bool> cancellationRequested { get; set; }
                public Action<string> showMessage { get; set; }
                public Action<string> showProgress { get; set; }
            }

            internal static class StationArchive
            {
                internal static Task<ArchiveStatus> ArchiveStatus(StationSettings settings, CampaignOption campaign) { throw new NotSupportedException(); }
            }

            internal static class StationConfigStore
            {
                /// <summary>
                /// SavePrinterSettings returns the settings directly, while SaveGeneralSettings
                /// returns them through a Task.
                /// </summary>
                internal static StationSettings SavePrinterSettings(StationPrinterSettingsSave values, string file, Dictionary<string, string> normalValues) { throw new NotSupportedException(); }

                internal static Task<StationSettings> SaveGeneralSettings(StationGeneralSettingsSave values, string file, Dictionary<string, string> normalValues) { throw new NotSupportedException(); }
            }

            internal static class StationStorage
            {
                internal static long StorageLimitBytes(decimal gigabytes) { throw new NotSupportedException(); }

                internal static Task<StationStorageResult> StorageStatus(StationSettings settings, string url, string token, string directory, Func<Uri, Uri, bool> withinOrigin) { throw new NotSupportedException(); }
            }

            internal static class StationJobs
            {
                /// <summary>
                /// ClearScoped receives its progress text, local runner, resume and failure
                /// handling as callbacks instead of touching the form.
                /// </summary>
                internal static Task<StationResult> ClearScoped(StationClearRequest request, Action<string> showProgress, Func<Func<Task>, Task> runLocal, Action<int> resume, Action<Exception> fail) { throw new NotSupportedException(); }

                internal static Task<StationResult> PrintSelected(StationPrintSelectionRequest request) { throw new NotSupportedException(); }

                internal static Task SubmitReprint(StationApi api, string jobId, string requestId) { throw new NotSupportedException(); }

                /// <summary>
                /// The progress callback takes two ints.
                /// </summary>
                internal static Task<StationResult> RunSelected(StationBatchRequest request, Action<int, int> progress) { throw new NotSupportedException(); }
            }

            internal static class StationSpool
            {
                /// <summary>
                /// CancelActive takes only a job id.
                /// </summary>
                internal static Task CancelActive(string jobId) { throw new NotSupportedException(); }
            }

            internal static class StationActions
            {
                /// <summary>
                /// canDeleteFile has the shape Func&lt;string, bool&gt;, and the destructive flag
                /// is passed separately.
                /// </summary>
                internal static Task<StationResult> DeleteSelection(Job job, bool destructive, Func<string, bool> canDeleteFile) { throw new NotSupportedException(); }

                /// <summary>
                /// MarkPrinted accepts any IEnumerable&lt;string&gt; of job ids, together with the
                /// API instance.
                /// </summary>
                internal static Task MarkPrinted(StationApi api, IEnumerable<string> jobIds) { throw new NotSupportedException(); }
            }
        }
    }
}
