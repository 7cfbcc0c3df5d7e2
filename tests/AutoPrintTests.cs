/*
 * Drives the main window's auto-print switch against a StationServer and checks what the server
 * and the window report afterwards. Plan registers its answer before the toggle is clicked, so the
 * modal plan dialog is filled in and confirmed as soon as it opens. The first test plans one of
 * two cloud events, first with its waiting jobs and then with new jobs only, and reads job
 * statuses, the stored policy mode and the status label after each switch. The second test writes
 * a verified print profile under the current user's registry key, walks the guide to its last page
 * and puts the previous value back afterwards.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CyveRel.Tests
{
    public class AutoPrintTests
    {
        /// <summary>Answers the plan dialog: the event is picked in its list, the mode by its radio button, then "Включить".</summary>
        static void Plan(string eventName, bool backlog)
        {
            Station.Answer(dialog =>
            {
                // The event list is found by its type name and its items are read through the
                // helper's field access.
                var events = Station.Descendants(dialog).FirstOrDefault(control => control.GetType().Name == "StationComboBox");
                var radios = Station.Descendants(dialog).OfType<RadioButton>().ToList();
                var enable = Station.Descendants(dialog).OfType<Button>().FirstOrDefault(button => button.DialogResult == DialogResult.OK);
                // Returning false when any of the three controls is missing leaves the window
                // unanswered, so another modal window is not taken for the plan dialog.
                if (events == null || radios.Count != 2 || enable == null) return false;
                var items = Station.Field<System.Collections.IList>(events, "Items").Cast<object>().ToList();
                // Items are matched on their displayed text, so eventName must equal an item's
                // ToString exactly.
                Input.Choose(events, items.FindIndex(item => item.ToString() == eventName));
                // The second radio button picks the mode with waiting jobs: Plan("Wedding", true)
                // later shows up as the stored mode "include_backlog".
                radios[backlog ? 1 : 0].Checked = true;
                enable.PerformClick();
                return true;
            });
        }

        [Fact]
        public void AutoPrintPrintsOnlyTheChosenEventInBothModes()
        {
            using (var server = new StationServer())
            {
                string folder = Path.Combine(server.Root, "in");
                // Wedding gets two photos and Party one, so two jobs are expected at the spooler
                // and one left waiting.
                server.AddCloudEvent("Wedding", "CODE-1", Input.Photo(folder, "w1.jpg", Color.Plum), Input.Photo(folder, "w2.jpg", Color.Peru));
                server.AddCloudEvent("Party", null, Input.Photo(folder, "p1.jpg", Color.Teal));
                Input.Download(server, "CODE-1");
                var form = Station.Open(server);
                try
                {
                    // New and waiting jobs of the Wedding: both print, the Party's job waits.
                    Plan("Wedding", true);
                    Station.Click(form, "toggleAutoPrint");
                    // Exactly two spooled jobs means both Wedding jobs and nothing else.
                    Station.Pump(() => server.Jobs().Count(job => (string)job["status"] == "submitted_to_spooler") == 2);
                    Assert.All(server.Jobs().Where(job => (string)job["eventKey"] == "cloud:Party"), job => Assert.Equal("ready", (string)job["status"]));
                    Assert.Equal("include_backlog", (string)((System.Collections.Generic.Dictionary<string, object>)server.Settings()["autoPrintPolicy"])["mode"]);
                    // The status is refreshed directly so the label is read for the current state
                    // without waiting.
                    Station.Call(form, "RefreshAutoPrintStatus");
                    Assert.Contains("Новые и накопленные: Wedding", Station.Text(form, "autoPrintProgress"));
                    Assert.Equal("Выключить автопечать", Station.Text(form, "toggleAutoPrint"));

                    Station.Click(form, "toggleAutoPrint");
                    // Both the server setting and the form's modeChanging flag are waited on, so
                    // the button text and label visibility are read after the switch has settled.
                    Station.Pump(() => !(bool)server.Settings()["autoPrint"] && !Station.Field<bool>(form, "modeChanging"));
                    Assert.Equal("Включить автопечать", Station.Text(form, "toggleAutoPrint"));
                    Assert.False(Station.Field<Control>(form, "autoPrintProgress").Visible);

                    // Only new jobs of the Party: its waiting job is left out and counted.
                    Plan("Party", false);
                    Station.Click(form, "toggleAutoPrint");
                    Station.Pump(() => (bool)server.Settings()["autoPrint"] && !Station.Field<bool>(form, "loading"));
                    Station.Call(form, "RefreshAutoPrintStatus");
                    // The one waiting Party job is counted in the label as "Старые 1".
                    Assert.Contains("Party: только новые. Старые 1 не печатаются.", Station.Text(form, "autoPrintProgress"));
                    // The pause gives the server time in which a print of the waiting Party job
                    // would show; the next line checks it is still "ready".
                    System.Threading.Thread.Sleep(2000);
                    Assert.Equal("ready", (string)server.Jobs().Single(job => (string)job["eventKey"] == "cloud:Party")["status"]);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void GuideOffersAutoPrintOnceTheTestPrintOfThePhotoPrinterIsVerified()
        {
            const string VerifiedKey = "Software\\CyveRel\\PrintStation";
            object saved;
            // The current value, null when absent, is kept so the finally block can restore it.
            using (var key = Registry.CurrentUser.CreateSubKey(VerifiedKey)) saved = key.GetValue("VerifiedPrintProfile");
            using (var server = new StationServer())
            {
                string folder = Path.Combine(server.Root, "in");
                server.AddCloudEvent("Wedding", "CODE-1", Input.Photo(folder, "w1.jpg", Color.Plum));
                Input.Download(server, "CODE-1");
                var form = Station.Open(server);
                try
                {
                    var settings = server.Settings();
                    // The value joins the station's printer and paper with "||", so it matches the
                    // profile the server is using.
                    using (var key = Registry.CurrentUser.CreateSubKey(VerifiedKey)) key.SetValue("VerifiedPrintProfile", settings["printer"] + "||" + settings["paper"]);
                    // The guide is walked to its event page, the event is picked, and its last page is read.
                    bool? offered = null;
                    Station.Answer(dialog =>
                    {
                        var next = Station.Descendants(dialog).OfType<Button>().First(button => button.Text == "Далее");
                        // Three clicks on "Далее" bring the guide to its event page.
                        for (int page = 0; page < 3; page++) next.PerformClick();
                        var events = Station.Descendants(dialog).First(control => control.GetType().Name == "StationComboBox");
                        // StartsWith is used because the item's text begins with the event name
                        // but may carry more.
                        Input.Choose(events, Station.Field<System.Collections.IList>(events, "Items").Cast<object>().ToList().FindIndex(item => item.ToString().StartsWith("Wedding")));
                        next.PerformClick();
                        // offered stays null if the handler never runs, which makes Assert.True
                        // fail.
                        offered = Station.Descendants(dialog).OfType<Button>().Single(button => button.Text == "Настроить автопечать…").Enabled;
                        // Closing the guide ends its modal loop, so the Click below returns.
                        dialog.Close();
                        return true;
                    });
                    // The click returns once the modal guide is closed.
                    Station.Click(form, "launchGuide");
                    Assert.True(offered);
                }
                finally
                {
                    Station.Close(form);
                    // DeleteValue with false does not throw when the value is already gone.
                    using (var key = Registry.CurrentUser.CreateSubKey(VerifiedKey))
                        if (saved == null) key.DeleteValue("VerifiedPrintProfile", false); else key.SetValue("VerifiedPrintProfile", saved);
                }
            }
        }
    }
}
