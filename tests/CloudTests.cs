/*
 * Checks the main window's cloud connection and job download against a StationServer. Photo draws
 * a 900×600 JPEG, a sky-blue field with a 300×300 disc centred at (450, 300), for use as event
 * photos. OnScreen decides whether a control is really shown by walking up its parents and
 * comparing each native parent handle through the platform's internal GetParent. The first test
 * tries a wrong code, a padded valid code and the same code again, reading the window's message
 * and labels and the server's status; the second connects through the API, syncs, waits for
 * rendering and checks thumbnails, preview and that a second sync adds nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    // The cloud jobs of the main window: connect with a one-time code, change the connection,
    // the cloud status labels, downloading new jobs with their thumbnails and previews.
    public class CloudTests
    {
        /// <summary>A photo made for the test: a gradient with a disc, saved as JPEG.</summary>
        internal static string Photo(string folder, string name, Color color)
        {
            // The folder is created first so saving works into a new directory.
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(900, 600))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var sky = new SolidBrush(Color.LightSkyBlue))
            using (var disc = new SolidBrush(color))
            {
                graphics.FillRectangle(sky, 0, 0, 900, 600);
                graphics.FillEllipse(disc, 300, 150, 300, 300);
                bitmap.Save(file, ImageFormat.Jpeg);
            }
            return file;
        }

        /// <summary>
        /// The control shows in the window: it and its containers are visible and each native window sits in its parent's
        /// (Mono leaves a window made before its parent's outside it when the control is hidden at that time).
        /// </summary>
        internal static bool OnScreen(Control control)
        {
            // The internal static XplatUI.GetParent(IntPtr, bool) is looked up by reflection in
            // the Windows Forms assembly.
            var parentOf = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")
                .GetMethod("GetParent", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), typeof(bool) }, null);
            // The walk stops below the top-level form and fails on the first hidden control or on
            // a native parent that differs from the managed one.
            for (; control.Parent != null; control = control.Parent)
                if (!control.Visible || (IntPtr)parentOf.Invoke(null, new object[] { control.Handle, false }) != control.Parent.Handle) return false;
            return true;
        }

        [Fact]
        public void WrongCodeIsRefusedThenTheCodeConnectsAndTheConnectionCanBeChanged()
        {
            using (var server = new StationServer())
            {
                // The account file supplies the name and email that the connection labels are
                // expected to show.
                File.WriteAllText(Path.Combine(server.Cloud, "account.json"), "{\"accountName\":\"Студия Север\",\"accountEmail\":\"studio@example.org\"}");
                server.AddCloudEvent("Wedding", "ABC123");
                var form = Station.Open(server);
                try
                {
                    Station.Click(form, "settingsNav");
                    var code = Station.Field<TextBox>(form, "code");
                    code.Text = "WRONG1";
                    Station.Click(form, "connect");
                    // A wrong code leaves its text in the box and the server still disconnected.
                    Station.Pump(() => Station.Text(form, "message") == "Некорректный код станции.");
                    Assert.Equal("WRONG1", code.Text);
                    Assert.Contains("\"connected\":false", server.Call("/api/cloud/status"));

                    // The code padded with spaces still connects.
                    code.Text = " ABC123 ";
                    Station.Click(form, "connect");
                    Station.Pump(() => Station.Text(form, "message") == "CyveRel подключён.");
                    Assert.Contains("Аккаунт: Студия Север · studio@example.org", Station.Text(form, "connection"));
                    Assert.Equal("Станция привязана к CyveRel · Студия Север · studio@example.org · Синхронизация: ещё не выполнена", Station.Text(form, "galleryConnection"));
                    // After connecting, the code box is hidden and changeStation is shown in its
                    // place.
                    Assert.False(code.Visible);
                    Assert.True(OnScreen(Station.Field<Control>(form, "changeStation")));

                    // Changing the connection opens the code box again; a used code is refused.
                    Station.Click(form, "changeStation");
                    Assert.True(OnScreen(code) && OnScreen(Station.Field<Control>(form, "connect")));
                    code.Text = "ABC123";
                    Station.Click(form, "connect");
                    // ABC123 was used by the first connect, so the second attempt is refused.
                    Station.Pump(() => Station.Text(form, "message") == "Код станции истёк или уже использован.");
                    Station.Click(form, "changeStation");
                    // Clicking changeStation again hides the code box.
                    Assert.False(code.Visible);
                }
                finally { Station.Close(form); }
            }
        }

        [Fact]
        public void DownloadingNewJobsFillsTheGalleryWithThumbnailsAndTheSelectedJobShowsItsPreview()
        {
            using (var server = new StationServer())
            {
                string photos = Path.Combine(server.Root, "photos");
                server.AddCloudEvent("Wedding", "ABC123", Photo(photos, "a.jpg", Color.Red), Photo(photos, "b.jpg", Color.Green));
                // Connecting through the API before opening the window makes it start connected
                // with an empty job list.
                server.Call("/api/cloud/connect", "POST", new { code = "ABC123" });
                var form = Station.Open(server);
                try
                {
                    var jobs = Station.Field<ListView>(form, "jobs");
                    Assert.Empty(jobs.Items);
                    Station.Click(form, "sync");
                    Station.Pump(() => Station.Text(form, "message") == "Очередь обновлена.");
                    // Two photos in the event give two jobs.
                    Assert.Equal(2, jobs.Items.Count);
                    Assert.All(server.Jobs(), job => Assert.Equal("cloud:Wedding", job["eventKey"]));
                    Assert.Contains("Синхронизация: ", Station.Text(form, "galleryConnection"));

                    // The layouts are rendered by the server; the refresh then brings thumbnails.
                    Station.Pump(() => server.Jobs().All(job => (string)job["status"] == "ready"), 120);
                    Station.Click(form, "refresh");
                    var thumbnails = Station.Field<System.Collections.IDictionary>(form, "thumbnailSources");
                    // Thumbnails are keyed by row Name, so every row needs its own entry.
                    Station.Pump(() => jobs.Items.Cast<ListViewItem>().All(row => thumbnails.Contains(row.Name)));

                    jobs.Items[0].Selected = true;
                    var preview = Station.Field<PictureBox>(form, "preview");
                    Station.Pump(() => preview.Image != null);
                    // A taller than wide preview means the layout is rendered upright.
                    Assert.True(preview.Image.Height > preview.Image.Width);
                    Assert.Equal("Ждёт печати", Station.Text(form, "selectedStatus"));

                    // Photos already downloaded are not downloaded again.
                    Station.Click(form, "sync");
                    // The sync button turning enabled again marks the end of the second sync.
                    Station.Pump(() => Station.Field<Control>(form, "sync").Enabled);
                    Assert.Equal(2, server.Jobs().Length);
                }
                finally { Station.Close(form); }
            }
        }
    }
}
