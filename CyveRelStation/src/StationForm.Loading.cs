/*
 * Loads station data from the HTTP API behind baseUri into the form: preview images for job
 * thumbnails, printers and settings, and auto-print status. RequestImage sends a keyed GET, or a
 * JSON POST when a body is given, decodes the reply into a Bitmap and wraps any failure through
 * RequestFailure. LoadThumbnails fetches previews only for list items currently on screen and
 * keeps them in a size-limited cache, while LoadStation runs the refresh steps in a fixed order
 * behind a busy indicator. The refresh methods snapshot shared state before awaiting and discard
 * their results if that state changed meanwhile.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;

namespace CyveRel.Station
{
    sealed partial class StationForm : Form
    {
        /// <summary>
        /// The decoded image is copied into a new Bitmap so the result no longer depends on the
        /// memory stream, which is disposed on return.
        /// </summary>
        async Task<Image> RequestImage(string route, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, route));
            request.Headers["X-Print-Key"] = key;
            // Redirects are not followed, so the key header is only ever sent to the requested
            // address.
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            // Cancelling the per-route token aborts the request in flight, which surfaces as an
            // exception and is wrapped in the catch below.
            using (var cancellation = RequestCancellation(route))
            using (cancellation.Token.Register(request.Abort))
            {
                try
                {
                    // Stops before any network work if the token is already cancelled.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (body != null)
                    {
                        request.Method = "POST";
                        request.ContentType = "application/json";
                        // GetLeftPart(Authority) gives scheme, host and port without a path.
                        request.Headers["Origin"] = baseUri.GetLeftPart(UriPartial.Authority);
                        var data = Encoding.UTF8.GetBytes(json.Serialize(body));
                        // Content length comes from the UTF-8 byte count, not the character count,
                        // and must be set before the request stream is opened.
                        request.ContentLength = data.Length;
                        using (var stream = await request.GetRequestStreamAsync())
                        {
                            // Disposing the stream on cancellation stops a write that is still
                            // pending.
                            using (cancellation.Token.Register(stream.Dispose))
                                await stream.WriteAsync(data, 0, data.Length, cancellation.Token);
                        }
                    }
                    using (var response = await request.GetResponseAsync())
                    {
                        var bytes = await ReadResponse(response, cancellation.Token);
                        using (var memory = new MemoryStream(bytes))
                        using (var image = Image.FromStream(memory))
                            return new Bitmap(image);
                    }
                }
                catch (Exception e)
                {
                    // The status is read before the error response is disposed; 0 means no HTTP
                    // reply was available, as with network failure, cancellation or undecodable
                    // image data.
                    var web = e as WebException;
                    int status = web != null && web.Response is HttpWebResponse
                        ? (int)((HttpWebResponse)web.Response).StatusCode : 0;
                    if (web != null && web.Response != null) web.Response.Dispose();
                    var failure = RequestFailure(route, cancellation.Token, e);
                    // Callers can read the HTTP status from Data["StatusCode"] only when one was
                    // received.
                    if (status != 0) failure.Data["StatusCode"] = status;
                    throw failure;
                }
            }
        }
        async Task LoadThumbnails(Job[] items)
        {
            // The flag keeps passes from overlapping; finally resets it even if a pass throws.
            if (thumbnailsLoading || IsDisposed) return;
            thumbnailsLoading = true;
            try
            {
                // Visible jobs are collected first because the awaits below can change the list
                // during the loop.
                var visible = new List<Job>();
                foreach (ListViewItem item in jobs.Items)
                    if (item.Bounds.IntersectsWith(jobs.ClientRectangle)) visible.Add((Job)item.Tag);
                foreach (var job in visible)
                {
                    if (IsDisposed) break;
                    // Skips jobs still rendering, jobs that failed before, jobs already cached and
                    // jobs no longer in the list.
                    if (job.status == "rendering" || failedThumbnails.Contains(job.id) ||
                        thumbnailSources.ContainsKey(job.id) || !jobs.Items.ContainsKey(job.id)) continue;
                    int revision;
                    // A missing revision reads as 0, so it compares equal to a still-missing one
                    // after the download.
                    thumbnailRevisions.TryGetValue(job.id, out revision);
                    try
                    {
                        using (var source = await RequestImage("/api/jobs/" + Uri.EscapeDataString(job.id) +
                                                               "/preview", null))
                        {
                            if (IsDisposed) break;
                            if (!jobs.Items.ContainsKey(job.id)) continue;
                            int currentRevision;
                            thumbnailRevisions.TryGetValue(job.id, out currentRevision);
                            // A changed revision means the job changed during the download, so the
                            // preview is dropped without being marked failed and a later pass can
                            // fetch it again.
                            if (currentRevision != revision) continue;
                            thumbnailSources[job.id] = CreateThumbnail(source);
                            thumbnailOrder.Enqueue(job.id);
                            // Holds at most 160 cached thumbnails, evicting oldest first: the
                            // 161st enqueue dequeues the first id and disposes its bitmap; ids
                            // already gone from the cache are just dequeued.
                            while (thumbnailOrder.Count > 160)
                            {
                                var stale = thumbnailOrder.Dequeue();
                                Bitmap image;
                                if (!thumbnailSources.TryGetValue(stale, out image)) continue;
                                thumbnailSources.Remove(stale);
                                image.Dispose();
                            }
                        }
                        // Repaints only this item's rectangle instead of the whole list.
                        if (jobs.Items.ContainsKey(job.id)) jobs.Invalidate(jobs.Items[job.id].Bounds);
                    }
                    catch (Exception)
                    {
                        // Any failure marks the job so later passes skip it.
                        failedThumbnails.Add(job.id);
                    }
                }
            }
            finally
            {
                thumbnailsLoading = false;
            }
        }
        async Task LoadStation()
        {
            if (loading) return;
            SetBusy(true, T("Загружаем настройки станции…"));
            try
            {
                // Steps run in sequence; an exception in any step skips the remaining ones and is
                // shown by ShowError.
                await RefreshConnection();
                await RefreshPrinters(false);
                await RefreshJobs();
                await RefreshStorage(true);
                await RefreshArchive();
                await RefreshAutoPrintStatus();
                // The closing hint replaces the status text only after every step succeeded.
                message.Text = T("Окно можно закрыть: станция продолжит работу в фоне. " +
                                 "Для загрузки и печати компьютер должен оставаться включённым.");
            }
            catch (Exception e)
            {
                ShowError(e);
            }
            finally
            {
                // The busy state is cleared on success and on failure alike.
                SetBusy(false, null);
            }
        }
        async Task RefreshPrinters(bool onlyWhenIdle = false)
        {
            // Reference snapshot: if settings are saved while the requests run, an idle refresh
            // discards its results.
            var beforeSettings = savedSettings;
            var loadedPrinters = json.Deserialize<Printer[]>(await Request("/api/printers")) ?? new Printer[0];
            var settings = json.Deserialize<Settings>(await Request("/api/settings"));
            // In idle mode nothing is applied while a load or mode change is running or any
            // dropdown is open, so a background refresh does not change lists under the user.
            if (onlyWhenIdle && (loading || modeChanging || printer.DroppedDown || paper.DroppedDown || scaleMode.DroppedDown ||
                campaignFilter.DroppedDown || sortOrder.DroppedDown || language.DroppedDown || cleanupEvent.DroppedDown ||
                !ReferenceEquals(beforeSettings, savedSettings))) return;
            // Suppresses settings event handlers while dropdown items and settings are set
            // programmatically.
            suppressSettingsEvents = true;
            try
            {
                printers = loadedPrinters;
                var names = new List<string>();
                foreach (var item in printers) names.Add(item.name);
                SetDropdownItems(printer, names);
                ApplySettings(settings);
                // With auto-print on but no printer selected after applying, settings are
                // persisted again and the print mode controls are updated.
                if (savedSettings.autoPrint && printer.SelectedItem == null)
                {
                    await PersistSettings(false);
                    UpdatePrintModeUi();
                }
            }
            finally
            {
                suppressSettingsEvents = false;
            }
        }
        async Task RefreshAutoPrintStatus()
        {
            // The policy activation id and archive connection are snapshotted to detect changes
            // made while the request runs.
            string before = savedSettings.autoPrintPolicy == null
                            ? null : savedSettings.autoPrintPolicy.activationId;
            string beforeArchive = archiveConnectionId;
            try
            {
                var status = json.Deserialize<AutoPrintStatus>(
                    await Request("/api/autoprint/status"));
                string current = savedSettings.autoPrintPolicy == null
                                 ? null : savedSettings.autoPrintPolicy.activationId;
                // The status is dropped if the form closed or the policy or archive connection
                // changed meanwhile.
                if (IsDisposed || before != current || beforeArchive != archiveConnectionId) return;
                autoPrintStatus = status;
                UpdateAutoPrintText();
            }
            catch (Exception)
            {
                // A failed request clears the status only under the same conditions, so a
                // superseded request cannot wipe newer state.
                if (!IsDisposed && before == (savedSettings.autoPrintPolicy == null
                                              ? null : savedSettings.autoPrintPolicy.activationId)
                    && beforeArchive == archiveConnectionId)
                {
                    autoPrintStatus = null;
                    UpdateAutoPrintText();
                }
            }
        }
    }
}
