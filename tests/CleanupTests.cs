/*
 * Clears the station in four stages against a StationServer: printed work files, completed jobs,
 * one event's jobs, then the whole station. Each stage acts through the window's controls or its
 * drop-down menu and pumps until the server's jobs or settings show the result; Idle then waits
 * for the form's loading flag to clear so the next stage starts on a settled window. The starting
 * queue holds three jobs, two of the Wedding and one of the Party, and each stage's expected count
 * follows from that.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    public class CleanupTests
    {
        static void Menu(Form form, string item)
        {
            // "Другие действия" opens the menu; choosing an item closes it and runs the item.
            Station.Click(form, "cleanupMore");
            // The drop-down is shut before the item is clicked, as it would be after a real
            // choice.
            Station.Field<ToolStripDropDown>(form, "cleanupMenu").Close();
            Station.Click(form, item);
        }

        static void Idle(Form form) { Station.Pump(() => !Station.Field<bool>(form, "loading")); }

        [Fact]
        public void WorkFilesCompletedJobsOneEventAndTheWholeStationAreCleared()
        {
            using (var server = new StationServer())
            {
                string folder = Path.Combine(server.Root, "in");
                server.AddCloudEvent("Wedding", "CODE-1", Input.Photo(folder, "w1.jpg", Color.Plum), Input.Photo(folder, "w2.jpg", Color.Peru));
                server.AddCloudEvent("Party", null, Input.Photo(folder, "p1.jpg", Color.Teal));
                Input.Download(server, "CODE-1");
                var form = Station.Open(server);
                try
                {
                    // OK is registered as the answer to the confirmations the cleanup actions ask.
                    Station.Answer(DialogResult.OK);
                    // Work files go once the print is confirmed.
                    Input.Settings(form);
                    Station.Field<CheckBox>(form, "cleanupPrintedFiles").Checked = true;
                    // The checkbox saves through the server; the test waits until the setting is
                    // stored before printing.
                    Station.Pump(() => (bool)server.Settings()["cleanupPrintedFiles"]);
                    Idle(form);
                    string id = (string)server.Jobs().First(job => (string)job["eventKey"] == "cloud:Wedding")["id"];
                    // The print is sent through the API with confirmPhysical true, so the job can
                    // then be marked printed from the window.
                    server.Call("/api/jobs/" + id + "/print", "POST", new Dictionary<string, object> { { "printer", "CyveRel Photo Printer" }, { "paper", "10x15" }, { "confirmPhysical", true } });
                    Station.Call(form, "RefreshJobs");
                    Station.Call(form, "SelectSection", true);
                    // Rows of the job list are keyed by job id.
                    Station.Field<ListView>(form, "jobs").Items[id].Selected = true;
                    Station.Click(form, "markPrinted");
                    Station.Pump(() => (string)server.Jobs().Single(job => (string)job["id"] == id)["status"] == "printed");
                    // Both PNG and JPEG files must be gone from the printed job's folder.
                    Assert.Empty(Directory.GetFiles(Path.Combine(server.Data, "jobs", id), "*.png").Concat(Directory.GetFiles(Path.Combine(server.Data, "jobs", id), "*.jpg")));
                    Idle(form);

                    // Completed jobs go; the waiting ones stay.
                    Input.Settings(form);
                    Menu(form, "cleanupCompletedMenu");
                    // Three jobs minus the one printed Wedding job leaves two.
                    Station.Pump(() => server.Jobs().Length == 2);
                    Idle(form);

                    // One event: the Party's jobs go.
                    var events = Station.Field<object>(form, "cleanupEvent");
                    var items = Station.Field<System.Collections.IList>(events, "Items").Cast<object>().ToList();
                    // The event item is matched by its Key field, not by its text.
                    Input.Choose(events, items.FindIndex(item => Station.Field<string>(item, "Key") == "cloud:Party"));
                    Station.Click(form, "clearEvent");
                    // Once Party's job is gone, only Wedding jobs remain.
                    Station.Pump(() => server.Jobs().All(job => (string)job["eventKey"] == "cloud:Wedding"));
                    Idle(form);

                    // The whole station: everything goes and auto-print turns off.
                    var preview = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(server.Call("/api/autoprint/preview"));
                    // Auto-print is switched on through the API with the preview's token, so the
                    // station cleanup has it on to turn off.
                    server.Call("/api/autoprint/activate", "POST", new Dictionary<string, object> { { "token", preview["token"] }, { "eventKey", "cloud:Wedding" }, { "mode", "new_only" } });
                    Menu(form, "cleanupStationMenu");
                    // Zero jobs and a settled form show the whole station was cleared.
                    Station.Pump(() => server.Jobs().Length == 0 && !Station.Field<bool>(form, "loading"));
                    Assert.False((bool)server.Settings()["autoPrint"]);
                    Assert.Equal("Включить автопечать", Station.Text(form, "toggleAutoPrint"));
                    Assert.Equal("Станция очищена. Автопечать выключена. Подключение и настройки сохранены.", Station.Text(form, "message"));
                }
                finally { Station.Close(form); }
            }
        }
    }
}
