/*
 * Drives the station's main window against a local StationServer holding a connected cloud event,
 * checking the server's job records and the window's controls after each action. ServerWithJobs
 * adds photos, connects, syncs and polls until every job is ready. Select and ClickAndWait then
 * act on one row and block until the footer message and the loading flag show the action finished.
 * Confirmation boxes are answered Yes before any click, and each test closes its form in finally
 * before the server is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CyveRel.Tests
{
    // The job actions of the main window, each through its button or menu item: print, confirm
    // printed, delete, retry, reprint and cancel the Windows job.
    public class JobActionTests
    {
        /// <summary>Starts a server with a connected cloud event of the given photos, downloaded and rendered.</summary>
        static StationServer ServerWithJobs(int count)
        {
            var server = new StationServer();
            string photos = Path.Combine(server.Root, "photos");
            // Each photo gets its own colour, e.g. index 1 is (200, 40, 60) and index 2 is (200,
            // 80, 60); green stays within 255 only while count is at most 7.
            var files = Enumerable.Range(0, count).Select(index => CloudTests.Photo(photos, "p" + index + ".jpg", Color.FromArgb(200, 40 * index, 60))).ToArray();
            server.AddCloudEvent("Wedding", "ABC123", files);
            server.Call("/api/cloud/connect", "POST", new { code = "ABC123" });
            // The sync after the connect turns the event's photos into print jobs.
            server.Call("/api/cloud/sync", "POST", new Dictionary<string, object>());
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 200 ms for up to 120 s; All is true on an empty list, so with no jobs
            // the loop ends at once.
            while (!server.Jobs().All(job => (string)job["status"] == "ready"))
            {
                if (watch.Elapsed.TotalSeconds > 120) throw new TimeoutException("The layouts were not rendered.");
                System.Threading.Thread.Sleep(200);
            }
            return server;
        }

        /// <summary>
        /// Returns null once the job is gone, which the delete test relies on.
        /// </summary>
        static Dictionary<string, object> Job(StationServer server, string id) { return server.Jobs().FirstOrDefault(job => (string)job["id"] == id); }

        /// <summary>Selects the one row of the job, as a click on its thumbnail does.</summary>
        static void Select(Form form, string id)
        {
            var jobs = Station.Field<ListView>(form, "jobs");
            // Waits until the list has a row keyed by the job id before selecting it.
            Station.Pump(() => jobs.Items.ContainsKey(id));
            // Every row is set, so exactly one row ends up selected; DoEvents lets the selection
            // handlers run before the caller clicks.
            foreach (ListViewItem row in jobs.Items) row.Selected = row.Name == id;
            Application.DoEvents();
        }

        /// <summary>Clicks and waits until the window is no longer busy and the footer shows the text.</summary>
        static void ClickAndWait(Form form, string control, string message)
        {
            Station.Click(form, control);
            // Both must hold: the expected message alone could show while the window is still
            // loading.
            Station.Pump(() => Station.Text(form, "message").StartsWith(message, StringComparison.Ordinal) && !Station.Field<bool>(form, "loading"));
        }

        static string Printer(Form form)
        {
            var printer = Station.Field<object>(form, "printer");
            // Read by reflection since the control's type is not known here; Convert.ToString
            // turns a null selection into an empty string.
            return Convert.ToString(printer.GetType().GetProperty("SelectedItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(printer));
        }

        /// <summary>
        /// Files the server wrote to that printer's output folder, or an empty array when the
        /// folder was never created.
        /// </summary>
        static string[] Output(StationServer server, string printer) { return Directory.Exists(Path.Combine(server.Data, "printers", printer)) ? Directory.GetFiles(Path.Combine(server.Data, "printers", printer)) : new string[0]; }

        [Fact]
        public void PrintToThePhotoPrinterThenConfirmPrinted()
        {
            using (var server = ServerWithJobs(1))
            {
                string id = (string)server.Jobs()[0]["id"];
                var form = Station.Open(server);
                try
                {
                    Station.Answer(DialogResult.Yes);
                    Select(form, id);
                    // The photo printer is expected to be selected by default, with no change in
                    // settings.
                    Assert.Equal("CyveRel Photo Printer", Printer(form));
                    ClickAndWait(form, "print", "Передано Windows: 1.");
                    Assert.Equal("submitted_to_spooler", Job(server, id)["status"]);
                    // Exactly one output file shows the job reached the printer once.
                    Assert.Single(Output(server, "photo"));
                    Assert.Equal("Отправлено", Station.Text(form, "selectedStatus"));

                    // Confirming moves the job from submitted to printed.
                    ClickAndWait(form, "markPrinted", "Подтверждено отпечатков: 1.");
                    Assert.Equal("printed", Job(server, id)["status"]);
                    Assert.Equal("Напечатано", Station.Text(form, "selectedStatus"));
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void PrintToMicrosoftPrintToPdfWritesAPdfFileThatNeedsNoConfirmation()
        {
            using (var server = ServerWithJobs(1))
            {
                string id = (string)server.Jobs()[0]["id"];
                var form = Station.Open(server);
                try
                {
                    Station.Answer(DialogResult.Yes);
                    // The printer is chosen in the settings section, as the user picks it from the list.
                    Station.Click(form, "settingsNav");
                    var printer = Station.Field<object>(form, "printer");
                    // IndexOf gives -1 when the PDF printer is not in the list.
                    int index = Station.Field<IList<object>>(printer, "Items").Select(Convert.ToString).ToList().IndexOf("Microsoft Print to PDF");
                    printer.GetType().GetProperty("SelectedIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(printer, index);
                    // Waits until the choice reached the server's settings, so the print below
                    // uses it.
                    Station.Pump(() => (string)server.Settings()["printer"] == "Microsoft Print to PDF" && !Station.Field<bool>(form, "loading"));
                    Assert.Equal("Microsoft Print to PDF", Printer(form));
                    Station.Click(form, "photosNav");
                    Select(form, id);
                    ClickAndWait(form, "print", "Передано Windows: 1.");
                    var pdf = Assert.Single(Output(server, "pdf"));
                    Assert.EndsWith(".pdf", pdf);
                    // The first five bytes must be the PDF header.
                    Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 5));
                    Assert.True((bool)Job(server, id)["pdf"]);
                    // A PDF job needs no confirmation, so the confirm button stays disabled.
                    Assert.False(Station.Field<Control>(form, "markPrinted").Enabled);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void DeletedJobLeavesTheQueueAndIsNotDownloadedAgain()
        {
            using (var server = ServerWithJobs(2))
            {
                string id = (string)server.Jobs()[0]["id"];
                var form = Station.Open(server);
                try
                {
                    Station.Answer(DialogResult.Yes);
                    Select(form, id);
                    // Deleting the selected job removes it from the server and from the list.
                    ClickAndWait(form, "deleteJob", "Удалено: 1.");
                    Assert.Null(Job(server, id));
                    Assert.False(Station.Field<ListView>(form, "jobs").Items.ContainsKey(id));

                    // Syncing again must not bring the deleted photo back: two jobs became one.
                    ClickAndWait(form, "sync", "Очередь обновлена.");
                    Assert.Single(server.Jobs());
                    Assert.Single(Station.Field<ListView>(form, "jobs").Items.Cast<ListViewItem>());
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void CancelTheWindowsJobThenRetryPreparesItAgain()
        {
            using (var server = ServerWithJobs(1))
            {
                string id = (string)server.Jobs()[0]["id"];
                var form = Station.Open(server);
                try
                {
                    Station.Answer(DialogResult.Yes);
                    Select(form, id);
                    ClickAndWait(form, "print", "Передано Windows: 1.");
                    // The cancel button appears only once the job has gone to the spooler.
                    Assert.True(CloudTests.OnScreen(Station.Field<Control>(form, "cancelSpool")));

                    ClickAndWait(form, "cancelSpool", "Отмена запрошена.");
                    var job = Job(server, id);
                    // Cancelling leaves the job needing attention with no output file.
                    Assert.Equal("canceled", job["spoolCancelState"]);
                    Assert.Equal("needs_attention", job["status"]);
                    Assert.Empty(Output(server, "photo"));
                    Assert.Equal("Проверьте задание", Station.Text(form, "selectedStatus"));
                    Assert.False(Station.Field<ToolStripItem>(form, "menuCancelSpool").Enabled);

                    // The job that needs attention is prepared again and comes back ready.
                    ClickAndWait(form, "menuRetry", "Повторная подготовка запрошена.");
                    // Re-preparing renders again, so this wait allows up to 120 s.
                    Station.Pump(() => (string)Job(server, id)["status"] == "ready", 120);
                    Assert.Null(Job(server, id)["spoolCancelState"]);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void ReprintMakesOneNewJobPerRequestId()
        {
            using (var server = ServerWithJobs(1))
            {
                string id = (string)server.Jobs()[0]["id"];
                var form = Station.Open(server);
                try
                {
                    Station.Answer(DialogResult.Yes);
                    Select(form, id);
                    ClickAndWait(form, "print", "Передано Windows: 1.");
                    // The request id the form would send for this job, read before the first
                    // reprint.
                    string requestId = (string)Station.Call(Station.Type("StationForm"), "ReprintOperationId", id);

                    ClickAndWait(form, "menuReprint", "Дополнительная копия запрошена.");
                    // The first reprint adds one job, both on the server and in the list.
                    Assert.Equal(2, server.Jobs().Length);
                    Assert.Equal(2, Station.Field<ListView>(form, "jobs").Items.Count);

                    // A reply lost after the server made the copy leaves the id stored: the next
                    // attempt sends the same id and makes no second copy.
                    using (var requests = Registry.CurrentUser.CreateSubKey("Software\\CyveRel\\PrintStation\\ReprintRequests"))
                        requests.SetValue(id, requestId);
                    Select(form, id);
                    ClickAndWait(form, "menuReprint", "Дополнительная копия запрошена.");
                    // Sending the same id again makes no second copy, so the count stays 2.
                    Assert.Equal(2, server.Jobs().Length);
                }
                finally { Station.Close(form); }
            }
        }
    }
}
