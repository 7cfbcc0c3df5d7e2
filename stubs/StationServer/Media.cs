// Stand-in for the local server CyveRel.StationServer.exe, written from the launcher's calls only.
// Layouts: templates in the format bin/CyveRel.PrintPrototype.exe reads, rendering through it, the
// ready-made themes, and the PDF file the "Microsoft Print to PDF" stand-in writes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CyveRel.StationServer
{
    static class Media
    {
        internal static readonly string[] Presets = { "classic_portrait", "full_portrait", "classic_landscape" };
        static readonly object themeGate = new object();

        sealed class Theme
        {
            public string id, category, preset, caption;
            public string[] name, badge, description;
            public Color frame, accent;
        }

        static readonly Theme[] themes =
        {
            new Theme { id = "wedding-ivory", category = "wedding", preset = "classic_portrait", caption = "С любовью", frame = Color.FromArgb(0xF3, 0xE9, 0xD8), accent = Color.FromArgb(0xB8, 0x92, 0x5A),
                name = new[] { "Свадебная классика", "Wedding classic" }, badge = new[] { "Свадьба", "Wedding" }, description = new[] { "Светлая рамка с золотой линией и подписью.", "A light frame with a golden line and a caption." } },
            new Theme { id = "corporate-navy", category = "corporate", preset = "classic_landscape", caption = "CyveRel", frame = Color.FromArgb(0x1F, 0x3A, 0x5F), accent = Color.FromArgb(0x9F, 0xC3, 0xE7),
                name = new[] { "Корпоративный", "Corporate" }, badge = new[] { "Корпоратив", "Corporate" }, description = new[] { "Строгая тёмно-синяя рамка для деловых событий.", "A strict navy frame for business events." } },
            new Theme { id = "graduation-green", category = "graduation", preset = "classic_portrait", caption = "Выпускной", frame = Color.FromArgb(0x2E, 0x5E, 0x4E), accent = Color.FromArgb(0xE8, 0xC5, 0x6B),
                name = new[] { "Выпускной", "Graduation" }, badge = new[] { "Выпускной", "Graduation" }, description = new[] { "Зелёная рамка с золотой линией.", "A green frame with a golden line." } },
            new Theme { id = "universal-terracotta", category = "universal", preset = "classic_landscape", caption = "CyveRel", frame = Color.FromArgb(0xC0, 0x64, 0x3C), accent = Color.FromArgb(0xFF, 0xF4, 0xE6),
                name = new[] { "Универсальный", "Universal" }, badge = new[] { "Для любого события", "Any event" }, description = new[] { "Тёплая рамка для любого мероприятия.", "A warm frame for any event." } }
        };

        internal static string[] ThemeIds { get { return themes.Select(theme => theme.id).ToArray(); } }

        static string Number(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }

        static Dictionary<string, object> Picture(int x, int y, int width, int height)
        {
            string rect = x + "," + y + "," + width + "," + height;
            return new Dictionary<string, object> { { "Rect", rect }, { "FallbackRect", rect }, { "FillMode", 0 }, { "Order", 0 }, { "PhotoIndex", 0 } };
        }

        static Dictionary<string, object> Caption(int x, int y, string color)
        {
            return new Dictionary<string, object> { { "TextSource", 8 }, { "Text", "" }, { "Position", x + "," + y }, { "FontFamily", "Arial" }, { "FontSize", 24 }, { "FontStyle", 0 }, { "FontColor", color } };
        }

        static Dictionary<string, object> Preset(string preset)
        {
            bool landscape = preset == "classic_landscape";
            var template = new Dictionary<string, object> { { "Width", landscape ? 1800 : 1200 }, { "Height", landscape ? 1200 : 1800 }, { "BackgroundColor", "White" } };
            if (preset == "full_portrait")
            {
                template["BakingPictures"] = new object[] { Picture(0, 0, 1200, 1800) };
                template["BakingTexts"] = new object[] { Caption(60, 1660, "White") };
            }
            else if (landscape)
            {
                template["BakingPictures"] = new object[] { Picture(60, 60, 1680, 900) };
                template["BakingTexts"] = new object[] { Caption(60, 1020, "#3A2A20") };
            }
            else
            {
                template["BakingPictures"] = new object[] { Picture(60, 60, 1080, 1440) };
                template["BakingTexts"] = new object[] { Caption(60, 1580, "#3A2A20") };
            }
            return template;
        }

        /// <summary>
        /// The template for one photo: a ready layout (from a theme) or a preset, the caption in its
        /// static texts, the photo above or below the frame. The demo watermark always stays on.
        /// </summary>
        internal static Dictionary<string, object> BuildTemplate(string preset, string caption, string layer, object layout)
        {
            var custom = layout as Dictionary<string, object>;
            var template = custom != null ? (Dictionary<string, object>)Program.Json().DeserializeObject(Program.Json().Serialize(custom)) : Preset(Array.IndexOf(Presets, preset) < 0 ? "classic_portrait" : preset);
            caption = (caption ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            object texts;
            if (caption.Length == 0 || !template.TryGetValue("BakingTexts", out texts) || !(texts is object[])) template["BakingTexts"] = new object[0];
            else
                foreach (var text in ((object[])texts).OfType<Dictionary<string, object>>())
                    if (Convert.ToString(text["TextSource"], CultureInfo.InvariantCulture) == "8") text["Text"] = caption;
            template.Remove("OverlayImageFileName");
            template.Remove("BackgroundImageFileName");
            template["ExplicitLayout"] = layer == "above_frame";
            template["Demo"] = true;
            return template;
        }

        internal static void WriteTemplate(string directory, Dictionary<string, object> template, string overlay)
        {
            if (overlay != null)
            {
                File.Copy(overlay, Path.Combine(directory, "overlay.png"), true);
                template["OverlayImageFileName"] = "overlay.png";
            }
            File.WriteAllText(Path.Combine(directory, "template.json"), Program.Json().Serialize(template), Program.Utf8);
        }

        static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>Runs bin/CyveRel.PrintPrototype.exe; its error text becomes the exception's message.</summary>
        internal static void RunRenderer(params string[] args)
        {
            if (!File.Exists(Station.Renderer)) throw new FileNotFoundException("CyveRel.PrintPrototype.exe не найден.", Station.Renderer);
            var start = new ProcessStartInfo(Station.Renderer, string.Join(" ", args.Select(Quote).ToArray()))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(Station.Renderer)
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                if (!process.WaitForExit(180000))
                {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException("Макет не готов за 3 минуты.");
                }
                output.Wait();
                if (process.ExitCode != 0) throw new InvalidOperationException(error.Trim().Length > 0 ? error.Trim() : "Код выхода " + process.ExitCode);
            }
        }

        internal static byte[] RenderPreview(string directory, Dictionary<string, object> template, string overlay, string photo)
        {
            WriteTemplate(directory, template, overlay);
            string output = Path.Combine(directory, "preview.png");
            RunRenderer("render", Path.Combine(directory, "template.json"), output, photo);
            return File.ReadAllBytes(output);
        }

        /// <summary>Stores an overlay sent as base64 as PNG; only PNG or JPEG up to 10 MB is taken.</summary>
        internal static void SaveOverlay(string base64, string file)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(base64); }
            catch (FormatException) { throw new ApiError(400, "Требуется изображение PNG или JPEG до 10 МБ."); }
            if (bytes.Length == 0 || bytes.Length > Station.PhotoLimit) throw new ApiError(400, "Требуется изображение PNG или JPEG до 10 МБ.");
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (var image = Image.FromStream(stream))
                {
                    if (!image.RawFormat.Equals(ImageFormat.Png) && !image.RawFormat.Equals(ImageFormat.Jpeg)) throw new ApiError(400, "Требуется изображение PNG или JPEG до 10 МБ.");
                    using (var copy = new Bitmap(image)) copy.Save(file, ImageFormat.Png);
                }
            }
            catch (ArgumentException) { throw new ApiError(400, "Требуется изображение PNG или JPEG до 10 МБ."); }
        }

        /// <summary>A generated stand-in photo for previews when the folder has none.</summary>
        internal static string SamplePhoto()
        {
            string file = Path.Combine(Station.DataDir, "sample.jpg");
            lock (themeGate)
            {
                if (File.Exists(file)) return file;
                using (var bitmap = new Bitmap(1600, 1200, PixelFormat.Format24bppRgb))
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var sky = new LinearGradientBrush(new Rectangle(0, 0, 1600, 800), Color.FromArgb(0x7F, 0xB2, 0xE5), Color.FromArgb(0xF6, 0xD8, 0xAE), 90f))
                        graphics.FillRectangle(sky, 0, 0, 1600, 800);
                    using (var sun = new SolidBrush(Color.FromArgb(0xFF, 0xE0, 0x82))) graphics.FillEllipse(sun, 1100, 180, 240, 240);
                    using (var hills = new SolidBrush(Color.FromArgb(0x5B, 0x8C, 0x51))) graphics.FillEllipse(hills, -300, 650, 1400, 900);
                    using (var hills = new SolidBrush(Color.FromArgb(0x3F, 0x6E, 0x3A))) graphics.FillEllipse(hills, 600, 720, 1400, 900);
                    bitmap.Save(file, ImageFormat.Jpeg);
                }
                return file;
            }
        }

        static Rectangle[] Windows(Theme theme)
        {
            return theme.preset == "classic_landscape"
                ? new[] { new Rectangle(90, 90, 1620, 840), new Rectangle(90, 960, 1620, 150) }
                : new[] { new Rectangle(90, 90, 1020, 1380), new Rectangle(90, 1500, 1020, 210) };
        }

        static Dictionary<string, object> ThemeLayout(Theme theme)
        {
            var windows = Windows(theme);
            bool landscape = theme.preset == "classic_landscape";
            return new Dictionary<string, object> {
                { "Width", landscape ? 1800 : 1200 }, { "Height", landscape ? 1200 : 1800 }, { "BackgroundColor", "White" },
                { "BakingPictures", new object[] { Picture(windows[0].X, windows[0].Y, windows[0].Width, windows[0].Height) } },
                { "BakingTexts", new object[] { Caption(windows[1].X + 30, windows[1].Y + 40, ColorTranslator.ToHtml(theme.frame.GetBrightness() < 0.5f ? theme.frame : theme.accent)) } }
            };
        }

        internal static List<Dictionary<string, object>> Themes(string language)
        {
            int index = language == "en" ? 1 : 0;
            return themes.Select(theme => new Dictionary<string, object> {
                { "id", theme.id }, { "category", theme.category }, { "name", theme.name[index] }, { "title", theme.name[index] }, { "badge", theme.badge[index] },
                { "description", theme.description[index] }, { "caption", theme.caption }, { "preset", theme.preset }, { "layout", BuildTemplate(theme.preset, theme.caption, "below_frame", ThemeLayout(theme)) },
                { "previewUrl", "/api/template-themes/" + theme.id + "/preview.png" }, { "overlayUrl", "/api/template-themes/" + theme.id + "/overlay.png" }
            }).ToList();
        }

        /// <summary>The theme's frame (drawn here, transparent where the photo and caption go) or its preview (rendered).</summary>
        internal static string ThemeImage(string id, string kind)
        {
            var theme = themes.FirstOrDefault(item => item.id == id);
            if (theme == null || (kind != "overlay.png" && kind != "preview.png")) throw new ApiError(404, "Изображение недоступно.");
            string directory = Path.Combine(Station.DataDir, "themes", theme.id);
            string overlay = Path.Combine(directory, "overlay.png"), preview = Path.Combine(directory, "preview.png");
            lock (themeGate)
            {
                Directory.CreateDirectory(directory);
                if (!File.Exists(overlay))
                {
                    var layout = ThemeLayout(theme);
                    using (var bitmap = new Bitmap((int)layout["Width"], (int)layout["Height"], PixelFormat.Format32bppArgb))
                    using (var graphics = Graphics.FromImage(bitmap))
                    using (var line = new Pen(theme.accent, 8))
                    using (var clear = new SolidBrush(Color.Transparent))
                    {
                        graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        graphics.Clear(theme.frame);
                        foreach (var window in Windows(theme))
                        {
                            var border = window;
                            border.Inflate(24, 12);
                            graphics.DrawRectangle(line, border);
                        }
                        graphics.DrawRectangle(line, 30, 30, bitmap.Width - 60, bitmap.Height - 60);
                        graphics.CompositingMode = CompositingMode.SourceCopy;
                        foreach (var window in Windows(theme)) graphics.FillRectangle(clear, window);
                        bitmap.Save(overlay, ImageFormat.Png);
                    }
                }
                if (kind == "preview.png" && !File.Exists(preview))
                {
                    string work = Path.Combine(directory, "render");
                    Directory.CreateDirectory(work);
                    try { File.WriteAllBytes(preview + ".tmp", RenderPreview(work, BuildTemplate(theme.preset, theme.caption, "below_frame", ThemeLayout(theme)), overlay, SamplePhoto())); }
                    finally { Directory.Delete(work, true); }
                    File.Move(preview + ".tmp", preview);
                }
            }
            return kind == "overlay.png" ? overlay : preview;
        }

        /// <summary>
        /// Writes the sheet as a one-page PDF on the paper's size: the sheet is a 300 dpi JPEG image,
        /// turned to the paper's orientation, fitted or at actual size, moved by the offsets.
        /// </summary>
        internal static void WritePdf(string sheet, string output, PaperEntry paper, string scaleMode, decimal offsetXmm, decimal offsetYmm)
        {
            double pageWidth = (double)paper.width * 72 / 25.4, pageHeight = (double)paper.height * 72 / 25.4;
            byte[] jpeg;
            int width, height;
            using (var source = Image.FromFile(Path.GetFullPath(sheet)))
            using (var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                }
                if ((bitmap.Width > bitmap.Height) != (pageWidth > pageHeight)) bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                width = bitmap.Width; height = bitmap.Height;
                using (var stream = new MemoryStream())
                {
                    var codec = ImageCodecInfo.GetImageEncoders().First(item => item.FormatID == ImageFormat.Jpeg.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                        bitmap.Save(stream, codec, parameters);
                    }
                    jpeg = stream.ToArray();
                }
            }
            double imageWidth = width / 300.0 * 72, imageHeight = height / 300.0 * 72;
            if (scaleMode != "actual")
            {
                double scale = Math.Min(pageWidth / imageWidth, pageHeight / imageHeight);
                imageWidth *= scale; imageHeight *= scale;
            }
            double x = (pageWidth - imageWidth) / 2 + (double)offsetXmm * 72 / 25.4;
            double y = (pageHeight - imageHeight) / 2 - (double)offsetYmm * 72 / 25.4;
            string content = "q " + Number(imageWidth) + " 0 0 " + Number(imageHeight) + " " + Number(x) + " " + Number(y) + " cm /Im0 Do Q\n";
            var pdf = new MemoryStream();
            var offsets = new List<long>();
            Action<string> write = text => { var bytes = Encoding.ASCII.GetBytes(text); pdf.Write(bytes, 0, bytes.Length); };
            write("%PDF-1.4\n");
            pdf.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);
            offsets.Add(pdf.Position); write("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            offsets.Add(pdf.Position); write("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
            offsets.Add(pdf.Position); write("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(pageWidth) + " " + Number(pageHeight) + "] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");
            offsets.Add(pdf.Position); write("4 0 obj\n<< /Type /XObject /Subtype /Image /Width " + width + " /Height " + height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
            pdf.Write(jpeg, 0, jpeg.Length); write("\nendstream\nendobj\n");
            offsets.Add(pdf.Position); write("5 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
            long xref = pdf.Position;
            write("xref\n0 6\n0000000000 65535 f \n");
            foreach (long offset in offsets) write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            write("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllBytes(output, pdf.ToArray());
        }
    }
}
