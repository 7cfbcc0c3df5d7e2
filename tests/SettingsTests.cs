/*
 * Provides the Input helpers the station tests share and checks the settings section against a
 * running StationServer: a print-profile change that is saved and stops auto-print, the test sheet
 * job, and the diagnostics file. The helpers build JPEG photos, connect and sync a cloud event
 * until its jobs are ready, and change the station's dropdowns through their non-public
 * SelectedIndex. After each change the tests pump until the server reports the new value and the
 * form's loading flag is clear, so the next change starts only after the previous save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    /// <summary>Photos and controls the station tests share: input is made here, controls are changed as a user changes them.</summary>
    internal static class Input
    {
        /// <summary>
        /// Always saves a 600 by 900 JPEG whatever extension the name has, creating the folder
        /// first when it is missing.
        /// </summary>
        internal static string Photo(string folder, string name, Color color)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            using (var image = new Bitmap(600, 900))
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(color);
                image.Save(file, ImageFormat.Jpeg);
            }
            return file;
        }

        /// <summary>Connects the station with the cabinet's code and downloads its events, then waits until every job is ready.</summary>
        internal static void Download(StationServer server, string code)
        {
            server.Call("/api/cloud/connect", "POST", new Dictionary<string, object> { { "code", code } });
            server.Call("/api/cloud/sync", "POST", new Dictionary<string, object>());
            // All is true for an empty list, so the pump stops at once if the sync has not
            // produced any job yet.
            Station.Pump(() => server.Jobs().All(job => (string)job["status"] == "ready"));
        }

        /// <summary>Picks an item of a station dropdown, as a click on the list does.</summary>
        internal static void Choose(object dropdown, int index)
        {
            // SelectedIndex is non-public on the station's dropdown type; when the property is
            // absent GetProperty returns null and this call throws.
            dropdown.GetType().GetProperty("SelectedIndex", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dropdown, index);
        }

        /// <summary>Opens the settings section, as the "Настройки" tab does, so its buttons can be pressed.</summary>
        internal static void Settings(Form form)
        {
            // Passing false to SelectSection shows the settings section.
            Station.Call(form, "SelectSection", false);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void PrintProfileChangesAreSavedAndStopAutoPrint()
        {
            using (var server = new StationServer())
            {
                string photo = Input.Photo(Path.Combine(server.Root, "in"), "a.jpg", Color.SteelBlue);
                server.AddCloudEvent("Wedding", "CODE-1", photo);
                Input.Download(server, "CODE-1");
                var form = Station.Open(server);
                try
                {
                    // Auto-print runs for the event, then the paper, the scale and an offset are changed in the settings section.
                    var preview = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(server.Call("/api/autoprint/preview"));
                    server.Call("/api/autoprint/activate", "POST", new Dictionary<string, object> { { "token", preview["token"] }, { "eventKey", "cloud:Wedding" }, { "mode", "new_only" } });
                    // Index 1 of the paper dropdown saves as 13x18.
                    Input.Choose(Station.Field<object>(form, "paper"), 1);
                    Station.Pump(() => (string)server.Settings()["paper"] == "13x18" && !Station.Field<bool>(form, "loading"));
                    // The saved change turned auto-print off and cleared its policy, and the
                    // window's message is the same text as the settings notice.
                    Assert.False((bool)server.Settings()["autoPrint"]);
                    Assert.Null(server.Settings()["autoPrintPolicy"]);
                    Assert.Equal(Station.Text(form, "settingsNotice"), Station.Text(form, "message"));

                    Input.Choose(Station.Field<object>(form, "scaleMode"), 1);
                    Station.Pump(() => (string)server.Settings()["scaleMode"] == "actual" && !Station.Field<bool>(form, "loading"));
                    Station.Field<NumericUpDown>(form, "offsetX").Value = -3;
                    Station.Pump(() => Convert.ToDecimal(server.Settings()["offsetXmm"]) == -3 && !Station.Field<bool>(form, "loading"));
                    // Choosing the second printer also changes the server's paper to A4, so the
                    // paper setting follows the printer choice.
                    Input.Choose(Station.Field<object>(form, "printer"), 1);
                    Station.Pump(() => (string)server.Settings()["printer"] == "Microsoft Print to PDF" && !Station.Field<bool>(form, "loading"));
                    Assert.Equal("A4", (string)server.Settings()["paper"]);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void TestSheetIsAddedAndSelected()
        {
            using (var server = new StationServer())
            {
                var form = Station.Open(server);
                try
                {
                    Input.Settings(form);
                    // The test sheet becomes a single local job in the ready state. The pump waits
                    // for the list to select it, because the selection comes after the request
                    // completes.
                    Station.Click(form, "testSheet");
                    Station.Pump(() => Station.Field<ListView>(form, "jobs").SelectedItems.Count == 1);
                    var job = server.Jobs().Single();
                    Assert.Equal("local", (string)job["source"]);
                    Assert.Equal("ready", (string)job["status"]);
                    Assert.Equal((string)job["id"], Station.Field<ListView>(form, "jobs").SelectedItems[0].Name);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void DiagnosticsAreSavedToTheChosenFile()
        {
            using (var server = new StationServer())
            {
                var form = Station.Open(server);
                string target = Path.Combine(server.Root, "diagnostics.json");
                try
                {
                    // The save dialog is answered as a user does: the file name is typed and Save is pressed.
                    Station.Answer(dialog =>
                    {
                        var name = Station.Descendants(dialog).OfType<ComboBox>().FirstOrDefault(box => box.Text.EndsWith(".json", StringComparison.Ordinal));
                        var save = Station.Descendants(dialog).OfType<Button>().FirstOrDefault(button => button.Text.Replace("&", "") == "Save");
                        if (name == null || save == null) return false;
                        // Typing the full path puts the file in the server's root whatever folder
                        // the dialog opened in.
                        name.Text = target;
                        save.PerformClick();
                        return true;
                    });
                    Input.Settings(form);
                    Station.Click(form, "diagnostics");
                    Station.Pump(() => File.Exists(target) && !Station.Field<bool>(form, "loading"));
                    // The file must parse as a JSON object whose keys include settings.
                    var saved = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(target));
                    Assert.Contains("settings", saved.Keys);
                    Assert.Equal("Диагностика сохранена.", Station.Text(form, "message"));
                }
                finally { Station.Close(form); }
            }
        }
    }
}
