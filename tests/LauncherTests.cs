/*
 * Drives the station's main window against a running StationServer. Each test prepares server
 * state through direct HTTP calls, opens the form with Station.Open, then acts on it by clicking
 * controls or calling private members through reflection, and waits for the asynchronous outcome
 * with Station.Pump. The helpers seed two cloud events and wait for their rendering, send a job to
 * the photo printer, and read the form's private fields such as the job ListView and its
 * savedSettings object. Every test closes the form in a finally block inside the server's using
 * block, so a failed assertion still closes the window before the server is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    /// <summary>
    /// The main window against the server stand-in: the request helper, the settings save, the job list and
    /// the mark-printed selection, reached through the controls the layout attached.
    /// </summary>
    public class LauncherTests
    {
        /// <summary>
        /// Printer named in every print request below; the offset test also expects it as the
        /// printer value in the server's saved settings.
        /// </summary>
        const string PhotoPrinter = "CyveRel Photo Printer";

        /// <summary>Two cloud events (two photos and one photo), connected and synced; waits until all are rendered.</summary>
        static void SyncTwoEvents(StationServer server)
        {
            // Source photos go under the server's root folder, in one subfolder per event, so the
            // two events never share a file name.
            string made = Path.Combine(server.Root, "made");
            server.AddCloudEvent("Wedding", "CODE-1", Input.Photo(Path.Combine(made, "w"), "a.jpg", Color.Red), Input.Photo(Path.Combine(made, "w"), "b.jpg", Color.Green));
            // The second event is added with no code; the filter test still expects its single job
            // in the list after the sync.
            server.AddCloudEvent("Party", null, Input.Photo(Path.Combine(made, "p"), "c.jpg", Color.Blue));
            server.Call("/api/cloud/connect", "POST", new Dictionary<string, object> { { "code", "CODE-1" } });
            server.Call("/api/cloud/sync", "POST", new Dictionary<string, object>());
            // Rendering runs on the server after the sync returns, so this loop polls the job list
            // every 200 ms until no job reports "rendering". It fails with a TimeoutException
            // after 60 seconds instead of hanging the run, and it sleeps rather than pumping
            // because no window is open yet.
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while (server.Jobs().Any(job => (string)job["status"] == "rendering"))
            {
                if (wait.Elapsed.TotalSeconds > 60) throw new TimeoutException("The stand-in did not render the jobs.");
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Sends one job to the physical printer with confirmPhysical set and returns its id, so
        /// callers can look the job up again later; the filter test counts such a job under its
        /// third button.
        /// </summary>
        static string Print(StationServer server, Dictionary<string, object> job)
        {
            string id = (string)job["id"];
            server.Call("/api/jobs/" + id + "/print", "POST", new Dictionary<string, object> { { "printer", PhotoPrinter }, { "paper", "10x15" }, { "confirmPhysical", true } });
            return id;
        }

        /// <summary>
        /// Fetches the whole list again on each call, so a status polled through it is always
        /// current; First throws if no job has this id.
        /// </summary>
        static Dictionary<string, object> Job(StationServer server, string id) { return server.Jobs().First(job => (string)job["id"] == id); }

        /// <summary>
        /// Reads one member of the form's savedSettings object as text, so numbers compare as
        /// strings: an offset of 3 reads as "3".
        /// </summary>
        static string Saved(Form form, string name) { return Convert.ToString(Station.Field<object>(Station.Field<object>(form, "savedSettings"), name)); }

        static ListView Jobs(Form form) { return Station.Field<ListView>(form, "jobs"); }

        /// <summary>
        /// Item names are job ids; sorting them makes comparisons with expected id arrays
        /// independent of the list's display order.
        /// </summary>
        static string[] Shown(Form form) { return Jobs(form).Items.Cast<ListViewItem>().Select(item => item.Name).OrderBy(id => id).ToArray(); }

        [Fact]
        public void ARefusedActionShowsTheServersMessage()
        {
            using (var server = new StationServer())
            {
                SyncTwoEvents(server);
                // The Party job is printed before the window opens, so the window loads it in its
                // sent state.
                string id = Print(server, server.Jobs().First(job => (string)job["campaignName"] == "Party"));
                Form form = Station.Open(server);
                try
                {
                    // The job is confirmed elsewhere after the window loaded, so the window's copy still allows it.
                    server.Call("/api/jobs/" + id + "/printed", "POST", new Dictionary<string, object> { { "confirmPrinted", true } });
                    // Indexing Items by id works because each item's Name is its job id, the same
                    // key Shown reads.
                    Jobs(form).Items[id].Selected = true;
                    // Queues OK as the answer to the confirmation the click raises, so the modal
                    // box does not block the test.
                    Station.Answer(DialogResult.OK);
                    Station.Click(form, "markPrinted");
                    var message = Station.Field<Label>(form, "message");
                    // The request finishes asynchronously, so the test pumps until the label shows
                    // the text the server sent with its refusal.
                    Station.Pump(() => message.Text.Contains("Отметить напечатанным можно только отправленное на физический принтер задание."));
                    // The summary line reports that none of the one selected job was confirmed.
                    Assert.StartsWith("Подтверждено отпечатков: 0 / 1", message.Text);

                    // Calling the private Request helper directly shows how it reports a refusal:
                    // an InvalidOperationException whose message is the server's text and whose
                    // Data["StatusCode"] holds the HTTP status, here 409.
                    var error = Assert.Throws<InvalidOperationException>(() => Station.Call(form, "Request", "/api/jobs/" + id + "/printed", "POST", new { confirmPrinted = true }));
                    Assert.Equal("Отметить напечатанным можно только отправленное на физический принтер задание.", error.Message);
                    Assert.Equal(409, error.Data["StatusCode"]);

                    // Without the ready line's key the server refuses every call.
                    Station.SetField(form, "key", "wrong");
                    error = Assert.Throws<InvalidOperationException>(() => Station.Call(form, "Request", "/api/jobs", "GET", null));
                    Assert.Equal(403, error.Data["StatusCode"]);

                    // A server that answers nothing reads as unavailable, and a print sent to it as an unknown result.
                    server.Call("/api/shutdown", "POST", new Dictionary<string, object>());
                    // Waiting for the process to exit means the next requests meet a closed port
                    // rather than a server that is still shutting down.
                    Station.Pump(() => server.HasExited);
                    error = Assert.Throws<InvalidOperationException>(() => Station.Call(form, "Request", "/api/jobs", "GET", null));
                    Assert.Equal("Станция CyveRel временно недоступна.", error.Message);
                    // A print request that fails gets its own message, separate from the
                    // unavailable text the GET produced.
                    error = Assert.Throws<InvalidOperationException>(() => Station.Call(form, "Request", "/api/jobs/" + id + "/print", "POST", new { }));
                    Assert.StartsWith("Результат печати неизвестен.", error.Message);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void ChangingAnOffsetSavesTheControlsAndAppliesTheReply()
        {
            using (var server = new StationServer())
            {
                Form form = Station.Open(server);
                try
                {
                    // Each change is saved once the previous save is done: the controls are disabled while one runs.
                    Input.Choose(Station.Field<object>(form, "scaleMode"), 1);
                    Station.Pump(() => !Station.Field<bool>(form, "loading") && Saved(form, "scaleMode") == "actual");
                    // Setting Value raises the control's change handling exactly as typing would,
                    // which starts the second save.
                    Station.Field<NumericUpDown>(form, "offsetX").Value = 3;
                    Station.Pump(() => !Station.Field<bool>(form, "loading") && Saved(form, "offsetXmm") == "3");
                    var settings = server.Settings();
                    // After both saves the server holds the default printer, paper and autoPrint
                    // off together with the new scale and offset.
                    Assert.Equal(new object[] { PhotoPrinter, "10x15", false, "actual", 3 }, new[] { settings["printer"], settings["paper"], settings["autoPrint"], settings["scaleMode"], settings["offsetXmm"] });
                    // The window's message reports the auto-print stop that the settings change
                    // caused.
                    Assert.StartsWith("Автопечать остановлена после изменения настроек", Station.Field<Label>(form, "message").Text);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void TheJobListFiltersByStatusAndEvent()
        {
            using (var server = new StationServer())
            {
                SyncTwoEvents(server);
                var all = server.Jobs();
                // Sorted ids make wedding[0], the job printed below, the same on every run.
                var wedding = all.Where(job => (string)job["campaignName"] == "Wedding").Select(job => (string)job["id"]).OrderBy(id => id).ToArray();
                string party = all.Where(job => (string)job["campaignName"] == "Party").Select(job => (string)job["id"]).Single();
                // With one Wedding job sent, the counts become three in all, two waiting, one sent
                // and none printed or failed.
                string sent = Print(server, Job(server, wedding[0]));
                Form form = Station.Open(server);
                try
                {
                    var filters = Station.Field<Button[]>(form, "filterButtons");
                    // Button captions carry the live count for each status.
                    Assert.Equal(new[] { "Все 3", "Ждут печати 2", "Отправлены 1", "Напечатаны 0", "Ошибки 0" }, filters.Select(button => button.Text).ToArray());
                    Assert.Equal(3, Jobs(form).Items.Count);
                    // PerformClick filters on the UI thread within the click, so the list is
                    // checked without pumping.
                    filters[1].PerformClick();
                    Assert.Equal(new[] { wedding[1], party }.OrderBy(id => id).ToArray(), Shown(form));
                    filters[2].PerformClick();
                    Assert.Equal(new[] { sent }, Shown(form));

                    filters[0].PerformClick();
                    // The event dropdown's Items collection is read through reflection; the option
                    // is found by a label that starts with the event name, since its text may
                    // continue after the name.
                    var campaigns = Station.Field<System.Collections.ObjectModel.Collection<object>>(Station.Field<object>(form, "campaignFilter"), "Items");
                    Input.Choose(Station.Field<object>(form, "campaignFilter"), campaigns.ToList().FindIndex(option => option.ToString().StartsWith("Wedding", StringComparison.Ordinal)));
                    Assert.Equal(wedding, Shown(form));
                    // Counts follow the event filter: only one Wedding job still waits, because
                    // the other was sent.
                    Assert.Equal("Ждут печати 1", filters[1].Text);
                    filters[1].PerformClick();
                    // The status filter and the event filter apply together.
                    Assert.Equal(new[] { wedding[1] }, Shown(form));
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void MarkPrintedTakesOnlyTheJobsThatAllowIt()
        {
            using (var server = new StationServer())
            {
                SyncTwoEvents(server);
                var all = server.Jobs();
                // The first two jobs are sent to the printer; the third stays ready and is never
                // printed.
                string first = Print(server, all[0]), second = Print(server, all[1]);
                string waiting = (string)all[2]["id"];
                Form form = Station.Open(server);
                try
                {
                    // Select all also takes the waiting job, so the batch has to skip it.
                    Station.Click(form, "selectAll");
                    Assert.Equal(3, Jobs(form).SelectedItems.Count);
                    Station.Answer(DialogResult.OK);
                    Station.Click(form, "markPrinted");
                    // The server's statuses are the completion signal, since the marks are sent
                    // one request at a time after the click.
                    Station.Pump(() => (string)Job(server, first)["status"] == "printed" && (string)Job(server, second)["status"] == "printed");
                    // The job that was never sent keeps its ready status.
                    Assert.Equal("ready", Job(server, waiting)["status"]);
                    // A batch that took the waiting job too would stop at it and report "… / 3".
                    var message = Station.Field<Label>(form, "message");
                    Station.Pump(() => message.Text.StartsWith("Подтверждено отпечатков: 2.", StringComparison.Ordinal));
                }
                finally { Station.Close(form); }
            }
        }
    }
}
