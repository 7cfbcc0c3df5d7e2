/*
 * Wires the station window's cleanup buttons, timers and refresh button to asynchronous work, and
 * sends JSON requests to routes under baseUri. The cleanup handlers pass a scope of "completed",
 * or "all" together with the selected campaign key, to ClearScoped. The status tick resets the
 * archive state and redraws the jobs, and refreshes the archive only when no dropdown is open.
 * SendRequest adds the key header and writes an optional JSON body. An error reply that carries an
 * "error" field becomes an InvalidOperationException, and ReadResponse buffers response bodies
 * while letting cancellation close the stream.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

#endregion

namespace CyveRel.Station
{
    internal sealed partial class StationForm : Form
    {
        private async void CleanupCompletedButtonClick(object sender, EventArgs e)
        {
            await ClearScoped("completed", null);
        }

        private async void CleanupAllButtonClick(object sender, EventArgs e)
        {
            // Reads the cleanupEvent selection, not campaignFilter; nothing is cleared unless a
            // campaign with a non-empty key is chosen, so an "all" clear is never sent without a
            // key.
            CampaignOption campaign = cleanupEvent.SelectedItem as CampaignOption;

            if (campaign == null || string.IsNullOrEmpty(campaign.Key))
            {
                return;
            }

            await ClearScoped("all", campaign.Key);
        }

        private async void RematchStatusTimerTick(object sender, EventArgs e)
        {
            // The enabled state of the clearCompleted control doubles as the switch for timed
            // clearing, so disabling that control also stops this tick's work.
            if (!clearCompleted.Enabled)
            {
                return;
            }

            await ClearScoped("completed", null);
        }

        private async void StatusTimerTick(object sender, EventArgs e)
        {
            // The whole tick is skipped while campaigns are being updated, leaving the archive
            // state as it was.
            if (updatingCampaigns)
            {
                return;
            }

            archiveRefreshVersion++;
            archiveStatus = null;
            UpdateArchiveText();

            RenderJobs();
            LoadThumbnails(currentJobs);

            // The archive refresh waits while any dropdown is open and is tried again on a later
            // tick.
            if (!HasOpenDropdown())
            {
                await RefreshArchive();
            }
        }

        private async void RefreshButtonClick(object sender, EventArgs e)
        {
            if (IsDisposed) return;

            CampaignOption selectedBefore = campaignFilter.SelectedItem as CampaignOption;
            UpdateCampaigns();
            CampaignOption selectedAfter = campaignFilter.SelectedItem as CampaignOption;
            // Null selections map to "", so two null selections compare equal; jobs are redrawn
            // only when UpdateCampaigns changed the effective key.
            if ((selectedBefore == null ? "" : selectedBefore.Key) != (selectedAfter == null ? "" : selectedAfter.Key)) RenderJobs();
            await RefreshArchive();
        }

        private static async Task<byte[]> ReadResponse(WebResponse response, CancellationToken token)
        {
            using (response)
            using (Stream stream = response.GetResponseStream())
            using (token.Register(stream.Dispose))
            using (MemoryStream memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory, 81920, token);
                token.ThrowIfCancellationRequested();
                return memory.ToArray();
            }
        }

        private async Task<string> SendRequest(string route, string method, object body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, route));
            request.Method = method;
            request.Headers["X-Print-Key"] = key;
            // Redirect replies are not followed, so the request and its key header go only to the
            // resolved route.
            request.AllowAutoRedirect = false;
            request.Proxy = null;

            using (CancellationTokenSource cancellation = RequestCancellation(route))
            using (cancellation.Token.Register(request.Abort))
            {
                CancellationToken token = cancellation.Token;

                try
                {
                    token.ThrowIfCancellationRequested();

                    if (body != null)
                    {
                        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(body));
                        request.ContentType = "application/json";
                        // Uses the encoded byte count, because UTF-8 can take several bytes for
                        // one character.
                        request.ContentLength = payload.Length;
                        request.Headers["Origin"] = baseUri.GetLeftPart(UriPartial.Authority);

                        using (Stream stream = await request.GetRequestStreamAsync())
                        using (token.Register(stream.Dispose))
                        {
                            await stream.WriteAsync(payload, 0, payload.Length, token);
                        }
                    }

                    WebResponse response = null;
                    WebException failure = null;

                    try
                    {
                        response = await request.GetResponseAsync();
                    }
                    catch (WebException e)
                    {
                        // Only failures that carry a response are read here; errors with no
                        // response propagate to the outer catch.
                        if (e.Response == null) throw;
                        response = e.Response;
                        failure = e;
                    }

                    if (failure != null)
                    {
                        // The status code is 0 when the response is not HTTP.
                        int statusCode = response is HttpWebResponse
                            ? (int)((HttpWebResponse)response).StatusCode
                            : 0;
                        string text = Encoding.UTF8.GetString(await ReadResponse(response, token));
                        string message;

                        try
                        {
                            // The body must be a flat JSON object of strings; if it cannot be read
                            // that way, message stays null and the original WebException is
                            // rethrown.
                            Dictionary<string, string> values = json.Deserialize<Dictionary<string, string>>(text);
                            message = values != null && values.ContainsKey("error")
                                ? values["error"]
                                : null;
                        }
                        catch (ArgumentException)
                        {
                            message = null;
                        }
                        catch (InvalidOperationException)
                        {
                            message = null;
                        }

                        if (!string.IsNullOrEmpty(message))
                        {
                            InvalidOperationException error = new InvalidOperationException(message);
                            // The status travels in Data, so a 404 with body {"error":"x"} becomes
                            // an exception whose message is x and whose Data["StatusCode"] is 404.
                            error.Data["StatusCode"] = statusCode;
                            throw error;
                        }

                        throw failure;
                    }

                    return Encoding.UTF8.GetString(await ReadResponse(response, token));
                }
                catch (InvalidOperationException exception) when (!(exception is WebException))
                {
                    if (!token.IsCancellationRequested) throw;
                    throw RequestFailure(route, token, exception);
                }
                catch (Exception exception)
                {
                    // Every other failure, including a rethrown WebException, is passed with the
                    // route and token to RequestFailure.
                    throw RequestFailure(route, token, exception);
                }
            }
        }
    }
}
