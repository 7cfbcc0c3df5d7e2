/*
 * Runs the print prototype executable as a child process and checks the images it writes and the
 * error text it prints. Each test instance gets its own temporary folder, created in the
 * constructor and deleted with all its contents in Dispose, and every photo, JSON template and
 * output is written there. Run quotes each argument, captures standard error and returns it with
 * the exit code. The render command takes a template, an output path and photos, while calibration
 * takes only an output path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace CyveRel.Tests
{
    public sealed class PrintPrototypeTests : IDisposable
    {
        /// <summary>
        /// The "N" Guid format gives a folder name without dashes; xUnit creates a new instance for
        /// every test, so no two tests share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cyverel-prototype-" + Guid.NewGuid().ToString("N"));

        public PrintPrototypeTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Fills a solid colour; names ending in ".jpg" are saved as JPEG, all others as PNG.
        /// </summary>
        private string Photo(string name, Color colour, int width = 300, int height = 200)
        {
            string path = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(colour);
                bitmap.Save(path, name.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return path;
        }

        private string Template(string json, string name = "template.json")
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>
        /// A 600 by 900 layout with two picture slots, one Rect written as an object and one as an
        /// "X,Y,Width,Height" string, and one text line at y 870. The "{0}" marks where extra
        /// top-level options go.
        /// </summary>
        private const string TwoPhotos = "{\"Width\":600,\"Height\":900,\"BackgroundColor\":\"White\"{0}," +
            "\"BakingPictures\":[{\"Rect\":{\"X\":20,\"Y\":20,\"Width\":560,\"Height\":400},\"PhotoIndex\":0}," +
            "{\"Rect\":\"20,460,560,400\",\"PhotoIndex\":1,\"FillMode\":2}]," +
            "\"BakingTexts\":[{\"TextSource\":8,\"Text\":\"Test\",\"Position\":\"20,870\",\"FontSize\":20}]}";

        /// <summary>
        /// Replace is used instead of string.Format because the JSON's own braces would make Format
        /// throw. Options must start with a comma, as in ",\"Demo\":false"; an empty string leaves
        /// the template unchanged.
        /// </summary>
        private static string WithOptions(string options) { return TwoPhotos.Replace("{0}", options); }

        private static Tuple<int, string> Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyveRel.PrintPrototype.exe");
            // Each argument is wrapped in double quotes, so a path containing spaces still arrives
            // as one argument.
            var info = new ProcessStartInfo(exe, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true
            };
            using (var process = Process.Start(info))
            {
                // Standard error is read to its end before waiting for exit, so a full pipe cannot
                // stall the child while the test waits.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, error);
            }
        }

        [Fact]
        public void RenderPlacesBothPhotosIntoTheLayout()
        {
            string output = Path.Combine(folder, "out.png");
            var result = Run("render", Template(WithOptions("")), output, Photo("a.png", Color.Red), Photo("b.jpg", Color.Blue));
            Assert.Equal(0, result.Item1);
            using (var image = new Bitmap(output))
            {
                Assert.Equal(new Size(600, 900), image.Size);
                // (300, 30) lies inside the first slot, which spans x 20 to 580 and y 20 to 420.
                // Red comes from a lossless PNG, so the colour must match exactly.
                Assert.Equal(Color.Red.ToArgb(), image.GetPixel(300, 30).ToArgb());
                // (300, 600) lies in the second slot (y 460 to 860). Its photo is a JPEG, so blue
                // is checked within a tolerance rather than exactly.
                Assert.True(image.GetPixel(300, 600).B > 240 && image.GetPixel(300, 600).R < 16);
            }
        }

        [Fact]
        public void CalibrationSheetHasThe50MillimetreSquareAt300Dpi()
        {
            // The output's "sheet" subfolder does not exist yet, so a zero exit also shows the
            // command creates missing folders.
            string output = Path.Combine(folder, "sheet", "calibration.png");
            Assert.Equal(0, Run("calibration", output).Item1);
            using (var image = new Bitmap(output))
            {
                // 1181 by 1772 px is 100 by 150 mm at 300 dpi: 100 / 25.4 × 300 ≈ 1181.1 and 150 /
                // 25.4 × 300 ≈ 1771.7.
                Assert.Equal(new Size(1181, 1772), image.Size);
                Assert.True(image.GetPixel(600, 413).GetBrightness() < 0.5f);
                // The second sample is 590 px lower, which is 50 mm at 300 dpi (50 / 25.4 × 300 ≈
                // 590.6); both points must be dark.
                Assert.True(image.GetPixel(600, 413 + 590).GetBrightness() < 0.5f);
            }
        }

        [Fact]
        public void DemoWatermarkIsOnUnlessTheTemplateTurnsItOff()
        {
            string photo = Photo("white.png", Color.White);
            string marked = Path.Combine(folder, "marked.png"), plain = Path.Combine(folder, "plain.png");
            // The same all-white photo is rendered twice, once with Demo off, so any extra dark
            // pixels can only come from the watermark.
            Assert.Equal(0, Run("render", Template(WithOptions("")), marked, photo, photo).Item1);
            Assert.Equal(0, Run("render", Template(WithOptions(",\"Demo\":false"), "plain.json"), plain, photo, photo).Item1);
            Assert.True(DarkPixels(marked) > DarkPixels(plain) + 100);
        }

        /// <summary>
        /// Samples every second pixel in each direction and only rows above 840, which leaves out
        /// the text line at y 870 that both images share.
        /// </summary>
        private static int DarkPixels(string path)
        {
            int count = 0;
            using (var image = new Bitmap(path))
                for (int y = 0; y < 840; y += 2)
                    for (int x = 0; x < image.Width; x += 2)
                        if (image.GetPixel(x, y).GetBrightness() < 0.5f) count++;
            return count;
        }

        [Fact]
        public void RenderRefusesBadInputWithAMessageAndNonZeroExit()
        {
            string photo = Photo("p.jpg", Color.Green);
            string good = Template(WithOptions(""));
            // The failing cases are a width of 99, five photos, an overlay path that leaves the
            // template folder, a rotated slot, and render with no output or photos. The first four
            // are each matched to a fragment of their error text.
            var cases = new[]
            {
                Run("render", Template("{\"Width\":99,\"Height\":900,\"BakingPictures\":[{\"Rect\":\"0,0,10,10\"}]}", "small.json"), Path.Combine(folder, "1.png"), photo),
                Run("render", good, Path.Combine(folder, "2.png"), photo, photo, photo, photo, photo),
                Run("render", Template(WithOptions(",\"OverlayImageFileName\":\"../outside.png\""), "asset.json"), Path.Combine(folder, "3.png"), photo, photo),
                Run("render", Template("{\"Width\":600,\"Height\":900,\"BakingPictures\":[{\"Rect\":\"0,0,100,100\",\"RotationAngle\":90}]}", "rotated.json"), Path.Combine(folder, "4.png"), photo),
                Run("render", good),
            };
            Assert.Contains("от 100 до 6000", cases[0].Item2);
            Assert.Contains("от одной до четырёх", cases[1].Item2);
            Assert.Contains("за пределами папки шаблона", cases[2].Item2);
            Assert.Contains("без поворота", cases[3].Item2);
            foreach (var result in cases) Assert.NotEqual(0, result.Item1);
            // No output file may be left behind by any failed render.
            for (int index = 1; index <= 4; index++) Assert.False(File.Exists(Path.Combine(folder, index + ".png")));
        }

        [Fact]
        public void ExistingOutputIsNeverOverwritten()
        {
            string output = Path.Combine(folder, "taken.png");
            // A file that already exists must make both render and calibration fail and keep its
            // content.
            File.WriteAllText(output, "keep");
            var result = Run("render", Template(WithOptions("")), output, Photo("p.jpg", Color.Red), Photo("q.jpg", Color.Red));
            Assert.NotEqual(0, result.Item1);
            Assert.Contains("уже существует", result.Item2);
            Assert.Equal("keep", File.ReadAllText(output));
            Assert.NotEqual(0, Run("calibration", output).Item1);
            Assert.Equal("keep", File.ReadAllText(output));
        }
    }
}
