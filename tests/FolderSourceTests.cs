/*
 * Drives the folder dialog against a fresh StationServer per test, since xUnit makes a new
 * instance for each test, and checks what the server's folder status and job list record. Dialog
 * opens the window once, registers an answer that runs its steps in order, clicks folderSource and
 * pumps until every step has run and no window with the dialog's title is left. Steps come from On
 * and When, which post their act and report success so the step counter moves on; ReadyLayoutThen,
 * Confirm and ReadyPreview are shared steps. Dispose closes the window and then the server. The
 * tests cover saving the profile, preview re-rendering, replacing a ready layout, importing old
 * photos once and watching the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace CyveRel.Tests
{
    // The folder dialog ("Автопринтер — папка") is modal: it is driven from inside, one step per tick of the
    // harness's answer timer (each act posted, so a window it opens does not stop the timer), while the window's folderSource button has it open.
    public sealed class FolderSourceTests : IDisposable
    {
        /// <summary>
        /// The title tells the dialog apart from its message box and the theme picker.
        /// </summary>
        const string Title = "Автопринтер — папка";
        readonly StationServer server = new StationServer();
        readonly string photos;
        /// <summary>
        /// Opened by the first Dialog call and reused by later calls in the same test.
        /// </summary>
        Form window;

        public FolderSourceTests()
        {
            photos = Path.Combine(server.Root, "photos");
            Directory.CreateDirectory(photos);
        }

        public void Dispose()
        {
            if (window != null) Station.Close(window);
            server.Dispose();
        }

        void Photo(string name, Color color) { Input.Photo(photos, name, color); }

        /// <summary>
        /// Gives the first matching control of type T anywhere in the dialog, or null.
        /// </summary>
        static T Find<T>(Form dialog, Func<T, bool> match) where T : Control
        {
            return Station.Descendants(dialog).OfType<T>().FirstOrDefault(match);
        }

        static Button Button(Form dialog, string text) { return Find<Button>(dialog, b => b.Text == text); }

        /// <summary>
        /// Text boxes are found by AccessibleName, not by Name.
        /// </summary>
        static TextBox Text(Form dialog, string accessibleName) { return Find<TextBox>(dialog, t => t.AccessibleName == accessibleName); }

        static void Select(Form dialog, string accessibleName, int index)
        {
            // Combo boxes need both the AccessibleName and the type name to match.
            Input.Choose(Find<Control>(dialog, c => c.AccessibleName == accessibleName && c.GetType().Name == "StationComboBox"), index);
        }

        /// <summary>The dialog's preview once it reports it ready ("Обновить превью"), else null.</summary>
        static Image ReadyPreview(Form form)
        {
            // Null while another window is answered or while the state button shows any text other
            // than "Обновить превью".
            if (form.Text != Title || Find<Button>(form, b => b.Name == "folderPreviewState").Text != "Обновить превью") return null;
            return Find<PictureBox>(form, p => p.Name == "folderDraftPreview").Image;
        }

        /// <summary>Opens the dialog with the folderSource button and runs the steps in turn on the open
        /// modal windows (the dialog, its message box, the theme picker) until the dialog has closed.</summary>
        void Dialog(params Func<Form, bool>[] steps)
        {
            if (window == null) window = Station.Open(server);
            // Index of the step still waiting to run.
            int next = 0;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            bool gaveUp = false;
            // A step that never comes closes the open windows after 90 s, so the test fails instead of waiting in them.
            Station.Answer(form => watch.Elapsed.TotalSeconds > 90 ? gaveUp = Give(form) : next < steps.Length && steps[next](form) && ++next > 0);
            // folderSource is clicked only once the window has finished loading.
            Station.Pump(() => !Station.Field<bool>(window, "loading"));
            Station.Click(window, "folderSource");
            // Both conditions are needed: all steps done and the dialog closed, so a test does not
            // read the server while the dialog is still open.
            Station.Pump(() => (next == steps.Length || gaveUp) && !Application.OpenForms.Cast<Form>().Any(f => f.Text == Title), 120);
            // The message names step next + 1, the first one that did not run.
            Assert.True(next == steps.Length && !gaveUp, "The dialog did not reach step " + (next + 1) + " or did not close.");
        }

        /// <summary>
        /// True marks the window as answered so the answer stops there.
        /// </summary>
        static bool Give(Form form) { form.Close(); return true; }

        static Func<Form, bool> On(string title, Action<Form> act)
        {
            return When(form => form.Text == title, act);
        }

        /// <summary>A step that acts once the condition holds on an open modal window.</summary>
        static Func<Form, bool> When(Func<Form, bool> ready, Action<Form> act)
        {
            // The act is posted: a modal window it opens would otherwise stop the answer timer, whose tick runs it.
            return form => { if (!ready(form)) return false; form.BeginInvoke((Action)(() => act(form))); return true; };
        }

        /// <summary>Steps that set the photo folder, choose the ready layout "Выпускной", then act on the dialog.</summary>
        Func<Form, bool>[] ReadyLayoutThen(Action<Form> act)
        {
            // The third step waits until the button "Готовый макет выбран" appears before running
            // act.
            return new[] {
                On(Title, dialog => { Text(dialog, "Папка с фотографиями").Text = photos; Button(dialog, "Готовые макеты…").PerformClick(); }),
                On("Готовые макеты", picker => Button(picker, "Выпускной").PerformClick()),
                When(form => form.Text == Title && Button(form, "Готовый макет выбран") != null, act) };
        }

        /// <summary>The message box the dialog asks before adding old photos: OK.</summary>
        static bool Confirm(Form form)
        {
            // The dialog itself is skipped, so only the message box in front of it is answered.
            if (form.Text == Title) return false;
            // The OK button is found by its DialogResult or by its text.
            Station.Descendants(form).OfType<Button>().First(b => b.DialogResult == DialogResult.OK || b.Text == "OK").PerformClick();
            return true;
        }

        Dictionary<string, object> Status()
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(server.Call("/api/folder/status"));
        }

        int FolderJobs()
        {
            // Folder jobs are the ones whose eventKey starts with "folder:", compared ordinally.
            return server.Jobs().Count(job => ((string)job["eventKey"]).StartsWith("folder:", StringComparison.Ordinal));
        }

        [Fact]
        public void SaveStoresTheDialogsFolderLayoutCaptionLayerAndReadyFrame()
        {
            Photo("a.jpg", Color.SteelBlue);
            // Index 1 of "Расположение фото" is the choice stored as "above_frame".
            Dialog(ReadyLayoutThen(dialog => { Text(dialog, "Подпись на отпечатке").Text = "Выпуск 2026"; Select(dialog, "Расположение фото", 1); Button(dialog, "Сохранить").PerformClick(); }));

            var profile = (Dictionary<string, object>)Status()["profile"];
            Assert.Equal(Path.GetFullPath(photos), profile["directory"]);
            Assert.Equal("classic_portrait", profile["templatePreset"]);
            Assert.Equal("Выпуск 2026", profile["templateCaption"]);
            Assert.Equal("above_frame", profile["templatePhotoLayer"]);
            Assert.Equal("custom", profile["layoutSource"]);
            Assert.NotNull(profile["templateLayout"]);
            Assert.NotNull(profile["overlay"]);
            Assert.True(File.Exists(Path.Combine(server.Data, "folder-overlay.png")));
            // Saving stores the profile without enabling watching, so no jobs are made.
            Assert.Equal(false, profile["enabled"]);
            Assert.Equal(0, FolderJobs());
        }

        [Fact]
        public void PreviewIsRenderedAgainForANewCaptionAndPreset()
        {
            var images = new List<Bitmap>();
            Image shown = null;
            // Takes a copy of each new preview once the dialog reports it ready.
            Func<Form, bool> rendered = form =>
            {
                var image = ReadyPreview(form);
                // Comparing by reference keeps the same preview from counting twice, so each
                // rendered step needs a new image.
                if (image == null || image == shown) return false;
                shown = image;
                // A separate Bitmap is kept so the pixels can be compared independently of the
                // dialog's PictureBox.
                images.Add(new Bitmap(image));
                return true;
            };
            // Order: first render, new caption, second render, preset at index 2, third render,
            // close.
            Dialog(
                rendered,
                On(Title, dialog => Text(dialog, "Подпись на отпечатке").Text = "Другая подпись"),
                rendered,
                On(Title, dialog => Select(dialog, "Макет для фотографий из папки", 2)),
                rendered,
                On(Title, dialog => Button(dialog, "Закрыть").PerformClick()));

            Assert.True(images[0].Height > images[0].Width, "classic_portrait renders upright");
            Assert.Equal(images[0].Size, images[1].Size);
            // At least one pixel must differ between the first two previews.
            Assert.False(Enumerable.Range(0, images[0].Height).All(y => Enumerable.Range(0, images[0].Width).All(x => images[0].GetPixel(x, y) == images[1].GetPixel(x, y))), "the caption changes the preview");
            Assert.True(images[2].Width > images[2].Height, "classic_landscape renders across");
        }

        [Fact]
        public void AnotherPresetAfterAReadyLayoutDropsItFromPreviewSaveAndPrints()
        {
            Photo("a.jpg", Color.SteelBlue);
            Dialog(ReadyLayoutThen(dialog => Button(dialog, "Сохранить").PerformClick()));
            Assert.NotNull(((Dictionary<string, object>)Status()["profile"])["templateLayout"]);

            // Reopened with the saved ready layout: "Альбомный с подписью", then the preview must turn landscape before saving.
            Dialog(
                On(Title, dialog => Select(dialog, "Макет для фотографий из папки", 2)),
                When(form => { var image = ReadyPreview(form); return image != null && image.Width > image.Height; }, dialog => Button(dialog, "Сохранить").PerformClick()));
            var profile = (Dictionary<string, object>)Status()["profile"];
            Assert.Equal("classic_landscape", profile["templatePreset"]);
            // A null templateLayout shows the saved ready layout was dropped.
            Assert.Null(profile["templateLayout"]);

            Dialog(On(Title, dialog => Button(dialog, "Добавить старые фото…").PerformClick()), Confirm);
            Station.Pump(() => server.Jobs().Any(job => (string)job["status"] == "ready"));
            // The single job's sheet.png must be landscape, coming from the preset.
            using (var sheet = Image.FromFile(Path.Combine(server.Data, "jobs", (string)server.Jobs().Single()["id"], "sheet.png")))
                Assert.True(sheet.Width > sheet.Height, "the photo is printed in the landscape preset, not the ready layout");
        }

        [Fact]
        public void AddOldPhotosMakesOneJobPerFileAndNoneTwice()
        {
            Photo("a.jpg", Color.SteelBlue);
            Photo("b.jpg", Color.IndianRed);
            // Two photos give two jobs; the pump also waits until the window's list shows both.
            Dialog(On(Title, dialog => { Text(dialog, "Папка с фотографиями").Text = photos; Button(dialog, "Добавить старые фото…").PerformClick(); }), Confirm);
            Station.Pump(() => FolderJobs() == 2 && Station.Field<System.Collections.ICollection>(Station.Field<object>(window, "jobs"), "Items").Count == 2);

            Photo("c.jpg", Color.Goldenrod);
            Dialog(On(Title, dialog => Button(dialog, "Добавить старые фото…").PerformClick()), Confirm);
            // Importing the same folder again adds only c.jpg: 2 + 1 = 3 jobs and an imported
            // count of 3.
            Assert.Equal(3, FolderJobs());
            Assert.Equal(3L, Convert.ToInt64(Status()["importedCount"]));
        }

        [Fact]
        public void WatchingImportsNewPhotosUntilTurnedOff()
        {
            Photo("old.jpg", Color.SteelBlue);
            // The dialog is closed only once the button has switched to "Выключить Автопринтер".
            Dialog(On(Title, dialog => { Text(dialog, "Папка с фотографиями").Text = photos; Button(dialog, "Включить Автопринтер").PerformClick(); }),
                When(form => form.Text == Title && Button(form, "Выключить Автопринтер") != null, dialog => Button(dialog, "Закрыть").PerformClick()));
            Assert.Equal(true, ((Dictionary<string, object>)Status()["profile"])["enabled"]);

            Photo("new.jpg", Color.IndianRed);
            File.SetLastWriteTimeUtc(Path.Combine(photos, "new.jpg"), DateTime.UtcNow.AddSeconds(-5));
            // old.jpg was already there when watching started and gets no job; only new.jpg gives
            // one.
            Station.Pump(() => Station.Field<System.Collections.ICollection>(Station.Field<object>(window, "jobs"), "Items").Count == 1);
            Assert.Equal(1, FolderJobs());

            Dialog(On(Title, dialog => Button(dialog, "Выключить Автопринтер").PerformClick()),
                When(form => form.Text == Title && Button(form, "Включить Автопринтер") != null, dialog => Button(dialog, "Закрыть").PerformClick()));
            Assert.Equal(false, ((Dictionary<string, object>)Status()["profile"])["enabled"]);
            Photo("later.jpg", Color.Goldenrod);
            File.SetLastWriteTimeUtc(Path.Combine(photos, "later.jpg"), DateTime.UtcNow.AddSeconds(-5));
            // The pause gives the folder time to be picked up; the count stays at 1 because
            // watching is off.
            System.Threading.Thread.Sleep(3000);
            Assert.Equal(1, FolderJobs());
        }
    }
}
