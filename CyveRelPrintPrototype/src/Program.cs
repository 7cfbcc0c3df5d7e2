/*
 * Command-line tool that composes a print-ready PNG from a JSON layout template plus one to four
 * photos, or draws a fixed 100 × 150 mm calibration sheet. Main dispatches on the first argument
 * and turns any exception into its message and exit code 1. LegacyRenderer.Render reads the
 * template through a small set of typed readers over the deserialized dictionaries, validates
 * sizes, and resolves asset files under the template folder. It then paints layers in a fixed
 * order onto one bitmap and writes it to a path that must not already exist. Calibration draws
 * measured shapes, a ruler and colour bars at 300 DPI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Web.Script.Serialization;

namespace CyveRel.PrintPrototype
{
    /// <summary>
    /// Builds one output bitmap by stacking the colour fill, the overlay, back photos, the
    /// background image, front photos, texts, the overlay again and the watermark, with each layer
    /// included only under the conditions below.
    /// </summary>
    static class LegacyRenderer
    {
        /// <summary>
        /// Single-photo form; it discards the demo flag that the array overload returns.
        /// </summary>
        public static void Render(string templatePath, string photoPath, string outputPath)
        {
            Render(templatePath, new[] { photoPath }, outputPath);
        }

        /// <summary>
        /// Returns true when the demo watermark was drawn. The output path is checked before the
        /// template is read, and the photo count only after the template and asset paths pass
        /// validation.
        /// </summary>
        public static bool Render(string templatePath, string[] photoPaths, string outputPath)
        {
            // FileMode.CreateNew at save time refuses an existing file again, so a file appearing
            // in between still fails.
            if (File.Exists(outputPath)) throw new IOException("Выходной файл уже существует.");

            var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
            var data = Map(serializer.DeserializeObject(File.ReadAllText(templatePath)));
            object demoValue;
            // Demo stays on unless "Demo" holds a real JSON boolean false; a missing key, null or
            // the string "false" all keep the watermark.
            var demo = !data.TryGetValue("Demo", out demoValue) || !(demoValue is bool) || (bool)demoValue;
            // A missing Width or Height reads as 0 and fails the 100–6000 range check.
            int width = Integer(data, "Width", 0), height = Integer(data, "Height", 0);
            if (width < 100 || height < 100 || width > 6000 || height > 6000) throw new ArgumentException("Размер шаблона должен быть от 100 до 6000 пикселей.");
            var pictures = Items(data, "BakingPictures"); var texts = Items(data, "BakingTexts");
            if (pictures.Count == 0 || pictures.Count > 100 || texts.Count > 100) throw new ArgumentException("Требуется 1–100 изображений и не более 100 текстовых элементов.");
            string background = Text(data, "BackgroundImageFileName", "");
            // Relative asset names become full paths under the template's folder; anything
            // escaping it throws.
            if (background.Length > 0) background = AssetPath(templatePath, background);
            string overlay = Text(data, "OverlayImageFileName", "");
            if (overlay.Length > 0) overlay = AssetPath(templatePath, overlay);
            if (photoPaths == null || photoPaths.Length < 1 || photoPaths.Length > 4) throw new ArgumentException("Требуется от одной до четырёх фотографий.");
            var photos = new List<Image>();
            try
            {
                // The pixel total is cumulative across all photos: two 6000×4000 photos reach
                // exactly 48,000,000 and pass, and any further photo exceeds it.
                long megapixels = 0;
                foreach (var photoPath in photoPaths)
                {
                    // Each image joins the list before its limits are checked, so the finally
                    // block disposes it even when the check throws.
                    Image loaded = Image.FromFile(photoPath);
                    photos.Add(loaded);
                    megapixels += (long)loaded.Width * loaded.Height;
                    if (loaded.Width > 12000 || loaded.Height > 12000 || megapixels > 48000000L)
                        throw new ArgumentException("Фотографии превышают общий лимит 48 мегапикселей или 12000 пикселей по стороне.");
                }
                using (var output = new Bitmap(width, height))
                using (var graphics = Graphics.FromImage(output))
                {
                    // Only the DPI metadata changes; the pixel size stays Width×Height from the
                    // template.
                    output.SetResolution(300, 300);
                    foreach (var photo in photos)
                        if (photo.Width > 12000 || photo.Height > 12000) throw new ArgumentException("Исходное изображение превышает 12000 пикселей.");
                    graphics.Clear(ParseColor(Text(data, "BackgroundColor", "White")));
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // hasOverlay true means the overlay is painted first, beneath the photos. It
                    // stays false when the overlay has transparent windows over the picture areas,
                    // and then it is painted last, on top.
                    bool hasOverlay = false;
                    if (overlay.Length > 0)
                    {
                        using (var image = Image.FromFile(overlay))
                        {
                            hasOverlay = Boolean(data, "ExplicitLayout", false) || !HasTransparentWindow(image, pictures, width, height);
                            if (hasOverlay) graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                        }
                    }
                    // FallbackRect is used only when an overlay lacking windows was pushed
                    // underneath and ExplicitLayout is off; DrawPictures falls back to Rect when a
                    // picture has no FallbackRect.
                    string rectangleKey = hasOverlay && !Boolean(data, "ExplicitLayout", false) ? "FallbackRect" : "Rect";
                    // Order 1 pictures go beneath the background image and Order 0 pictures above
                    // it.
                    DrawPictures(graphics, photos, pictures, 1, width, height, rectangleKey);
                    if (background.Length > 0)
                    {
                        using (var image = Image.FromFile(background))
                            graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                    }
                    DrawPictures(graphics, photos, pictures, 0, width, height, rectangleKey);
                    // Texts are drawn only in the windowed-overlay case and before that overlay,
                    // so its opaque parts cover them.
                    if (!hasOverlay)
                        foreach (var item in texts) DrawText(graphics, Map(item), width, height);
                    if (overlay.Length > 0 && !hasOverlay)
                    {
                        using (var image = Image.FromFile(overlay))
                            graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                    }
                    // The watermark goes last so no layer can hide it.
                    if (demo) DrawWatermark(graphics, width, height);
                    using (var stream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        output.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            finally { foreach (var photo in photos) photo.Dispose(); }
            return demo;
        }

        /// <summary>
        /// Draws three white bands at 27%, 57% and 84% of the height, each holding the embedded
        /// symbol and the brand word, centred horizontally. For a 1200×1800 template the cell is
        /// min(192, 270) = 192px, so the icon is 153.6px; the cell never drops below 32px.
        /// </summary>
        private static void DrawWatermark(Graphics graphics, int width, int height)
        {
            float cell = Math.Max(32f, Math.Min(width * 0.16f, height * 0.15f));
            float icon = cell * 0.8f;
            using (var resource = typeof(LegacyRenderer).Assembly.GetManifestResourceStream("CyveRel.Symbol"))
            {
                if (resource == null) throw new InvalidOperationException("Watermark resource is missing.");
                using (var symbol = Image.FromStream(resource))
                using (var font = new Font("Arial", Math.Max(12f, cell * 0.32f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (var band = new SolidBrush(Color.FromArgb(185, Color.White)))
                using (var text = new SolidBrush(Color.FromArgb(210, 55, 35, 26)))
                using (var attributes = new System.Drawing.Imaging.ImageAttributes())
                {
                    // ColorMatrix starts as identity, so setting Matrix33 only scales alpha,
                    // drawing the symbol at 78% opacity.
                    attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.78f });
                    var textWidth = graphics.MeasureString("CyveRel", font).Width;
                    float gap = cell * 0.13f;
                    // Centres the combined icon, gap and measured text as one unit.
                    float iconX = (width - icon - gap - textWidth) / 2f;
                    foreach (var fraction in new[] {0.27f, 0.57f, 0.84f})
                    {
                        // Each band is centred vertically on its fraction of the height.
                        float y = height * fraction - cell / 2f;
                        graphics.FillRectangle(band, 0f, y, width, cell);
                        var rect = new Rectangle((int)iconX, (int)(y + (cell - icon) / 2f), (int)icon, (int)icon);
                        graphics.DrawImage(symbol, rect, 0, 0, symbol.Width, symbol.Height, GraphicsUnit.Pixel, attributes);
                        graphics.DrawString("CyveRel", font, text, iconX + icon + gap, y + (cell - font.GetHeight(graphics)) / 2f);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any one picture's Rect area in the overlay has at least a fifth
        /// of its pixels with alpha ≤ 32. Rect is always used here, never FallbackRect, and
        /// template coordinates are scaled to the overlay's own pixel size.
        /// </summary>
        private static bool HasTransparentWindow(Image image, IList pictures, int templateWidth, int templateHeight)
        {
            // Copying into 32bpp ARGB fixes the byte layout so byte 3 of each pixel is alpha,
            // whatever the overlay's own format.
            using (var source = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(source))
                {
                    // SourceCopy writes the overlay's alpha unchanged instead of blending it onto
                    // the empty bitmap.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.DrawImage(image, new Rectangle(0, 0, source.Width, source.Height));
                }
                var rect = new Rectangle(0, 0, source.Width, source.Height);
                var data = source.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    int bytes = Math.Abs(data.Stride) * data.Height;
                    var pixels = new byte[bytes];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, bytes);
                    foreach (var item in pictures)
                    {
                        var photo = Map(item);
                        float[] area = Coordinates(photo["Rect"], new[] { "X", "Y", "Width", "Height" });
                        // Example: template width 1000, overlay width 2000, Rect X 100 and Width
                        // 300 give left 200 and right 800; floor and ceiling round the area
                        // outward, then it is clamped to the overlay.
                        int left = Math.Max(0, (int)Math.Floor(area[0] * source.Width / templateWidth));
                        int top = Math.Max(0, (int)Math.Floor(area[1] * source.Height / templateHeight));
                        int right = Math.Min(source.Width, (int)Math.Ceiling((area[0] + area[2]) * source.Width / templateWidth));
                        int bottom = Math.Min(source.Height, (int)Math.Ceiling((area[1] + area[3]) * source.Height / templateHeight));
                        long total = (long)(right - left) * (bottom - top);
                        // An area lying wholly outside the overlay has no pixels and is skipped.
                        if (total <= 0) continue;
                        // For a 600×400 area, 240,000 pixels require 48,000 transparent ones; tiny
                        // areas need at least 1.
                        long required = Math.Max(1L, total / 5);
                        long opened = 0;
                        for (int y = top; y < bottom; y++)
                        {
                            int row = y * Math.Abs(data.Stride);
                            for (int x = left; x < right; x++)
                                if (pixels[row + x * 4 + 3] <= 32 && ++opened >= required) return true;
                        }
                    }
                    return false;
                }
                finally { source.UnlockBits(data); }
            }
        }

        /// <summary>
        /// Called once per layer order. Every picture is validated on each pass, including those of
        /// the other order, before non-matching ones are skipped, so an invalid entry fails the
        /// first pass.
        /// </summary>
        private static void DrawPictures(Graphics graphics, IList<Image> photos, IList pictures, int order, int width, int height, string rectangleKey)
        {
            foreach (var item in pictures)
            {
                var picture = Map(item);
                int pictureOrder = Integer(picture, "Order", 0);
                if ((pictureOrder != 0 && pictureOrder != 1) ||
                    Integer(picture, "PictureSource", 0) != 0 || Integer(picture, "PictureScissor", 0) != 0 ||
                    Number(picture, "RotationAngle", 0f) != 0f)
                    throw new NotSupportedException("Поддерживается только Photo без поворота и фигурной обрезки; Order: 0 или 1.");
                int mode = Integer(picture, "FillMode", 0);
                int index = Integer(picture, "PhotoIndex", 0);
                if (mode < 0 || mode > 2) throw new NotSupportedException("Неизвестный FillMode.");
                // PhotoIndex selects among the supplied photos, so a template can show one photo
                // in several areas.
                if (index < 0 || index >= photos.Count) throw new ArgumentException("Для области макета отсутствует фотография.");
                if (pictureOrder != order) continue;
                var photo = photos[index];
                object selected;
                if (!picture.TryGetValue(rectangleKey, out selected)) selected = picture["Rect"];
                float[] area = Coordinates(selected, new[] { "X", "Y", "Width", "Height" });
                var destination = new RectangleF(area[0], area[1], area[2], area[3]);
                // The chosen rectangle must lie wholly inside the template with positive size.
                if (destination.X < 0 || destination.Y < 0 || destination.Width <= 0 || destination.Height <= 0 || destination.Right > width || destination.Bottom > height)
                    throw new ArgumentException("Область фотографии должна находиться внутри шаблона.");
                var source = new RectangleF(0, 0, photo.Width, photo.Height);
                float targetRatio = destination.Width / destination.Height;
                float sourceRatio = (float)photo.Width / photo.Height;
                // Mode 0 crops the photo, centred, to the target ratio: a 4000×3000 photo into a
                // square keeps source width 3000 at X 500.
                if (mode == 0)
                {
                    if (sourceRatio > targetRatio) { source.Width = photo.Height * targetRatio; source.X = (photo.Width - source.Width) / 2f; }
                    else { source.Height = photo.Width / targetRatio; source.Y = (photo.Height - source.Height) / 2f; }
                }
                else if (mode == 2)
                {
                    if (sourceRatio > targetRatio)
                    {
                        float actual = destination.Width / sourceRatio;
                        destination.Y += (destination.Height - actual) / 2f;
                        destination.Height = actual;
                    }
                    else
                    {
                        float actual = destination.Height * sourceRatio;
                        destination.X += (destination.Width - actual) / 2f;
                        destination.Width = actual;
                    }
                }
                // GraphicsUnit.Pixel gives the unit of the source rectangle.
                graphics.DrawImage(photo, destination, source, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Only static single-line text is accepted; a missing TextSource reads as -1 and is
        /// rejected.
        /// </summary>
        private static void DrawText(Graphics graphics, Dictionary<string, object> text, int width, int height)
        {
            if (Integer(text, "TextSource", -1) != 8 || Integer(text, "LineLength", 0) != 0 || Integer(text, "MaxLineCount", 1) != 1)
                throw new NotSupportedException("Поддерживается только статический однострочный TextSource=8 без переноса строк.");
            float[] position = Coordinates(text["Position"], new[] { "X", "Y" });
            float size = Number(text, "FontSize", 12);
            int style = Integer(text, "FontStyle", 0);
            string value = Text(text, "Text", "");
            // Style 0–15 covers every combination of the Bold, Italic, Underline and Strikeout
            // flags. Only the start point must lie inside the template, so text may run past the
            // edge.
            if (size <= 0 || size > 300 || style < 0 || style > 15 || position[0] < 0 || position[1] < 0 || position[0] >= width || position[1] >= height || value.Length > 2000 || value.Contains("\n") || value.Contains("\r"))
                throw new ArgumentException("Недопустимые параметры текста.");
            using (var font = new Font(Text(text, "FontFamily", "Arial"), size, (FontStyle)style))
            using (var brush = new SolidBrush(ParseColor(Text(text, "FontColor", "Black"))))
                graphics.DrawString(value, font, brush, new PointF(position[0], position[1]));
        }

        /// <summary>
        /// Returns the asset's full path inside the template's folder. Rooted names and any colon
        /// are rejected before combining.
        /// </summary>
        private static string AssetPath(string templatePath, string asset)
        {
            // The trailing separator stops the prefix check from accepting a sibling folder whose
            // name merely begins the same way.
            string baseDirectory = Path.GetDirectoryName(Path.GetFullPath(templatePath)) + Path.DirectorySeparatorChar;
            if (Path.IsPathRooted(asset) || asset.IndexOf(':') >= 0) throw new ArgumentException("Ресурс должен иметь относительный путь.");
            string full = Path.GetFullPath(Path.Combine(baseDirectory, asset));
            if (!full.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Ресурс находится за пределами папки шаблона.");
            // Walks from the asset up to the root, refusing any reparse point; File.GetAttributes
            // throws for a missing file, so an absent asset fails here.
            for (string item = full; item != null; item = Path.GetDirectoryName(item))
                if ((File.GetAttributes(item) & System.IO.FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Ссылки в пути ресурса не поддерживаются.");
            return full;
        }

        /// <summary>
        /// JavaScriptSerializer yields Dictionary&lt;string, object&gt; for JSON objects; anything
        /// else throws.
        /// </summary>
        private static Dictionary<string, object> Map(object value)
        {
            var map = value as Dictionary<string, object>;
            if (map == null) throw new ArgumentException("Ожидался JSON-объект.");
            return map;
        }

        /// <summary>
        /// A missing or null key gives an empty list; JSON arrays arrive as object[], which
        /// implements IList.
        /// </summary>
        private static IList Items(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) return new object[0];
            IList list = value as IList;
            if (list == null) throw new ArgumentException("Ожидался массив " + key);
            return list;
        }

        /// <summary>
        /// Converts any present value with invariant culture, so numbers become text like "12.5"
        /// and booleans "True".
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key, string fallback)
        {
            object value;
            return data.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
        }

        /// <summary>
        /// The fallback goes through the same string parse; a non-numeric value throws
        /// FormatException.
        /// </summary>
        private static float Number(Dictionary<string, object> data, string key, float fallback)
        {
            float value = float.Parse(Text(data, key, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentException("Недопустимое число " + key);
            return value;
        }

        /// <summary>
        /// Fractional numbers such as 12.5 or booleans fail int.Parse and throw.
        /// </summary>
        private static int Integer(Dictionary<string, object> data, string key, int fallback)
        {
            return int.Parse(Text(data, key, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert.ToBoolean also accepts the strings "true" and "false".
        /// </summary>
        private static bool Boolean(Dictionary<string, object> data, string key, bool fallback)
        {
            object value;
            return data.TryGetValue(key, out value) && value != null ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : fallback;
        }

        /// <summary>
        /// Accepts either a comma-separated string with exactly one part per field, or an object
        /// whose missing named fields read as 0.
        /// </summary>
        private static float[] Coordinates(object value, string[] fields)
        {
            float[] result = new float[fields.Length];
            string compact = value as string;
            if (compact != null)
            {
                string[] parts = compact.Split(',');
                if (parts.Length != fields.Length) throw new ArgumentException("Некорректные координаты.");
                for (int index = 0; index < parts.Length; index++) result[index] = float.Parse(parts[index], CultureInfo.InvariantCulture);
            }
            else
            {
                var map = Map(value);
                for (int index = 0; index < fields.Length; index++) result[index] = Number(map, fields[index], 0);
            }
            foreach (float number in result) if (float.IsNaN(number) || float.IsInfinity(number)) throw new ArgumentException("Недопустимые координаты.");
            return result;
        }

        private static Color ParseColor(string value)
        {
            return (Color)new ColorConverter().ConvertFromInvariantString(value);
        }
    }

    /// <summary>
    /// Draws a 100 × 150 mm test sheet at 300 DPI; 1181×1772 pixels is that size at
    /// PixelsPerMillimeter.
    /// </summary>
    static class Calibration
    {
        /// <summary>
        /// 300 pixels per inch divided by 25.4 mm per inch.
        /// </summary>
        private const float PixelsPerMillimeter = 11.811024f;

        internal static void Render(string output)
        {
            // Unlike render, calibration creates the output folder if needed.
            output = Path.GetFullPath(output);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            using (var bitmap = new Bitmap(1181, 1772))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var black = new Pen(Color.FromArgb(70, 70, 70), 2))
            using (var title = new Font("Segoe UI", 44, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var body = new Font("Segoe UI", 26, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                bitmap.SetResolution(300, 300);
                graphics.Clear(Color.White);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.DrawString("CyveRel — тест печати", title, Brushes.Black, 60, 65);
                graphics.DrawString("Лист 100 × 150 мм · 300 DPI", body, Brushes.Black, 60, 135);
                graphics.DrawString("Проверьте размер, поля, ориентацию и цвет.", body, Brushes.Black, 60, 180);
                // A 5 mm margin is 59.055px; the frame is inset by it on every side.
                float margin = 5 * PixelsPerMillimeter;
                graphics.DrawRectangle(black, margin, margin, bitmap.Width - 2 * margin, bitmap.Height - 2 * margin);
                // 50 mm in pixels: 590.5512 px.
                float side = 50 * PixelsPerMillimeter;
                // The square and circle start at 25 mm across and 35 mm down.
                graphics.DrawRectangle(black, 295.2756f, 413.38583f, side, side);
                graphics.DrawEllipse(black, 295.2756f, 413.38583f, side, side);
                graphics.DrawString("Квадрат и круг: 50 × 50 мм", body, Brushes.Black, 295.2756f, 413.38583f + side + 30);
                // 100 mm in pixels: 1181.1024 px.
                float rulerY = 1181.1024f;
                // 1122.0472px is 95 mm, so the ruler spans 5–95 mm with 91 ticks for 0 through 90.
                graphics.DrawLine(black, margin, rulerY, 1122.0472f, rulerY);
                for (int millimetre = 0; millimetre <= 90; millimetre++)
                {
                    float x = margin + millimetre * PixelsPerMillimeter;
                    // Ticks every 10 mm are 35px long and labelled; the rest are 15px.
                    graphics.DrawLine(black, x, rulerY, x, rulerY + (millimetre % 10 == 0 ? 35 : 15));
                    if (millimetre % 10 == 0) graphics.DrawString(millimetre.ToString(), body, Brushes.Black, x - 12, rulerY + 40);
                }
                graphics.DrawString("Шаг крупных отметок: 10 мм", body, Brushes.Black, margin, rulerY + 95f);
                Color[] colours = { Color.Cyan, Color.Magenta, Color.Yellow, Color.Black, Color.Red, Color.Green, Color.Blue };
                // Seven 12 mm bars span 84 mm from the margin, each 10 mm tall, starting 118 mm
                // down.
                float band = 12f * PixelsPerMillimeter;
                for (int index = 0; index < colours.Length; index++)
                    using (var brush = new SolidBrush(colours[index])) graphics.FillRectangle(brush, margin + index * band, 1393.7008f, band, 10 * PixelsPerMillimeter);
                // Notes start below the colour bars
                // (1393.7008 + 118.11024 = 1511.8110 px).
                graphics.DrawString("В режиме «Вписать» размеры могут уменьшиться.", body, Brushes.Black, margin, 1582.6772f);
                // The two note lines sit at 134 mm and 139 mm down the sheet.
                graphics.DrawString("Печать без полей включается в драйвере принтера.", body, Brushes.Black, margin, 1641.7323f);
                // CreateNew refuses to overwrite an existing sheet.
                using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// Exit codes are 0 for success, 1 for any exception, with only its message printed, and 2
        /// for unrecognised arguments.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // Argument order is template, output, then photos. With no photos the array is
                // empty and Render's count check throws, giving exit 1.
                if (args.Length >= 3 && args[0] == "render")
                {
                    var photos = new string[args.Length - 3];
                    for (int index = 0; index < photos.Length; index++) photos[index] = Path.GetFullPath(args[index + 3]);
                    // Paths are made absolute first; the demo flag that Render returns is ignored.
                    LegacyRenderer.Render(Path.GetFullPath(args[1]), photos, Path.GetFullPath(args[2]));
                    return 0;
                }
                if (args.Length == 2 && args[0] == "calibration")
                {
                    Calibration.Render(args[1]);
                    return 0;
                }
                Console.Error.WriteLine("Usage: render <template.json> <output.png> <photo> [photo…] (1–4 photos) | calibration <output.png>");
                return 2;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }
    }
}
