/*
 * Renders a fixed 1080×1350 postcard of a tree scene and saves it as a JPEG. CaptureTree
 * rasterizes a live WPF element with its clip lifted, then crops the result to its visible pixels.
 * Render draws that bitmap onto a themed background with a title, item counts, an optional byline
 * and footer text, and returns a frozen, opaque Bgr32 image. ShareCardStatistics.FromScene
 * supplies the counts, and SaveJpeg accepts only an image of the card's exact size, writing it
 * through a temporary file in the destination directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {
    /// <summary>
    /// Holds no state except three embedded images loaded once by the static initializer; if any of
    /// them is missing, the type initializer throws and no member of the class can be used.
    /// </summary>
    internal static class ShareCardRenderer {
        /// <summary>
        /// Card size in pixels at 96 DPI: Render draws in these units, DrawBackground scales from
        /// them, and SaveJpeg rejects any bitmap of another size.
        /// </summary>
        internal const int Width = 1080;
        internal const int Height = 1350;
        internal const string Challenge = "Попробуй собрать ёлку красивее моей.";
        internal const string Attribution = "Собрано в приложении СНЕЖНО";
        internal const string Website = "wintertree.example";
        /// <summary>
        /// All parts are constants, so the three-line caption is composed at compile time.
        /// </summary>
        internal const string Caption = Challenge
            + "\n" + Attribution + "\n" + Website;
        internal const double FooterFontSize = 24;
        private static readonly Color navy = Color.FromRgb(22, 55, 90);
        /// <summary>
        /// Loaded during static initialization in declaration order; Load throws if the resource is
        /// absent.
        /// </summary>
        private static readonly BitmapSource night = Load("night");
        private static readonly BitmapSource day = Load("day");
        private static readonly BitmapSource logo = Load("logo");

        /// <summary>
        /// Reads the embedded PNG for a key; OnLoad caching decodes the whole image inside EndInit,
        /// so the stream can be disposed on return, and Freeze lets the bitmap be used from any
        /// thread.
        /// </summary>
        private static BitmapSource Load(string name) {
            using (Stream stream = typeof(ShareCardRenderer).Assembly
                    .GetManifestResourceStream(
                        "DesktopFir.Share-" + name + ".png")) {
                if (stream == null)
                    throw new InvalidOperationException(
                        "Card artwork is unavailable.");
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Returns a frozen bitmap of the element, including drawing that spills outside its layout
        /// box, trimmed to visible pixels plus a small margin. The element's Clip is removed for
        /// the capture and restored in finally, even when a check throws.
        /// </summary>
        internal static BitmapSource CaptureTree(FrameworkElement tree) {
            if (tree == null) throw new ArgumentNullException("tree");
            // Forces a layout pass so ActualWidth, ActualHeight and descendant bounds reflect the
            // current state before they are checked.
            tree.UpdateLayout();
            if (tree.ActualWidth <= 0 || tree.ActualHeight <= 0 || tree.Opacity <= 0)
                throw new InvalidOperationException(AppLanguage.IsEnglish
                    ? "Wait until the tree is ready."
                    : "Дождитесь появления ёлки.");

            Geometry clip = tree.Clip;
            try {
                tree.Clip = null;
                // Descendant bounds can extend past the element's own box, for example through
                // negative offsets; the union keeps both so the viewbox covers the whole drawing.
                Rect content = VisualTreeHelper.GetDescendantBounds(tree);
                content.Union(new Rect(0, 0, tree.ActualWidth, tree.ActualHeight));
                // Extents above 50000 are rejected before any scaling or pixel buffer size is
                // derived from them.
                if (content.IsEmpty || content.Width <= 0 || content.Height <= 0
                        || content.Width > 50000 || content.Height > 50000)
                    throw new InvalidOperationException("Invalid tree bounds.");

                // Scales so the longer side becomes 1600 pixels, enlarging small content too. E.g.
                // 800×1200 content gives a scale of 1600/1200 ≈ 1.333 and, after Ceiling, a
                // 1067×1600 bitmap.
                double measurementScale = Math.Min(
                    1600.0 / content.Width, 1600.0 / content.Height);
                int measureWidth = Math.Max(1, (int) Math.Ceiling(
                    content.Width * measurementScale));
                int measureHeight = Math.Max(1, (int) Math.Ceiling(
                    content.Height * measurementScale));
                tree.UpdateLayout();
                // An absolute viewbox with Fill maps exactly the content rectangle onto the
                // target; both axes share one scale, so Fill does not distort.
                VisualBrush measurement = new VisualBrush(tree) {
                    Stretch = Stretch.Fill,
                    Viewbox = content,
                    ViewboxUnits = BrushMappingMode.Absolute
                };
                DrawingVisual measured = new DrawingVisual();
                using (DrawingContext dc = measured.RenderOpen())
                    dc.DrawRectangle(measurement, null, new Rect(
                        0, 0, measureWidth, measureHeight));
                RenderTargetBitmap measurementBitmap =
                    new RenderTargetBitmap(measureWidth, measureHeight, 96, 96,
                        PixelFormats.Pbgra32);
                measurementBitmap.Render(measured);
                // Pbgra32 uses 4 bytes per pixel with alpha as the fourth byte, so the stride is
                // width*4 and alpha sits at offset +3.
                byte[] source = new byte[measureWidth * measureHeight * 4];
                measurementBitmap.CopyPixels(source, measureWidth * 4, 0);
                // Starts with an inverted box so the first visible pixel sets all four edges; if
                // no pixel qualifies, right stays below left.
                int cropLeft = measureWidth, cropTop = measureHeight,
                    cropRight = -1, cropBottom = -1;
                for (int y = 0; y < measureHeight; y++)
                    for (int x = 0; x < measureWidth; x++)
                        if (source[(y * measureWidth + x) * 4 + 3] > 3) {
                            cropLeft = Math.Min(cropLeft, x);
                            cropRight = Math.Max(cropRight, x);
                            cropTop = Math.Min(cropTop, y);
                            cropBottom = Math.Max(cropBottom, y);
                        }
                if (cropRight < cropLeft || cropBottom < cropTop)
                    throw new InvalidOperationException(AppLanguage.IsEnglish
                        ? "The tree has no visible content." : "Ёлка пока не отрисована.");
                // Adds 8 pixels of margin on each side, clamped to the bitmap; e.g. a left edge at
                // 5 becomes 0.
                const int crop_padding = 8;
                cropLeft = Math.Max(0, cropLeft - crop_padding);
                cropTop = Math.Max(0, cropTop - crop_padding);
                cropRight = Math.Min(measureWidth - 1, cropRight + crop_padding);
                cropBottom = Math.Min(measureHeight - 1, cropBottom + crop_padding);

                // The edges are inclusive, hence the +1 in width and height.
                BitmapSource cropped = new CroppedBitmap(measurementBitmap, new Int32Rect(
                    cropLeft, cropTop, cropRight - cropLeft + 1,
                    cropBottom - cropTop + 1));
                cropped.Freeze();
                return cropped;
            } finally {
                tree.Clip = clip;
            }
        }

        /// <summary>
        /// Composes the card at fixed coordinates in the 1080×1350 space. Throws if tree or stats
        /// is null (author may be null) and for any theme other than night, day or paper; day and
        /// paper share the navy ink and muted colors.
        /// </summary>
        internal static BitmapSource Render(BitmapSource tree, string theme, string author,
                ShareCardStatistics stats, bool english) {
            if (tree == null || stats == null)
                throw new ArgumentNullException();
            if (theme != "night" && theme != "day" && theme != "paper")
                throw new ArgumentException("Unknown card theme.");
            bool nightTheme = theme == "night";
            Color ink = nightTheme ? Color.FromRgb(244, 246, 245) : navy;
            Brush inkBrush = new SolidColorBrush(ink);
            Brush muted = new SolidColorBrush(nightTheme
                ? Color.FromRgb(202, 218, 232) : Color.FromRgb(71, 99, 116));
            // An empty or whitespace-only name is normalized to empty, which drops the byline and
            // moves the challenge text up.
            author = NormalizeAuthor(author);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext v = visual.RenderOpen()) {
                DrawBackground(v, theme, new Rect(0, 0, Width, Height));

                // Legibility veil behind the logo on the light backgrounds.
                if (!nightTheme)
                    v.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(235, 22, 55, 90)), null,
                        new Rect(54, 35, 200, 56), 8, 8);

                // The logo is 180 units wide, with its height kept to the image's pixel aspect
                // ratio.
                v.DrawImage(logo, new Rect(64, 45, 180, 180.0 * logo.PixelHeight / logo.PixelWidth));
                DrawText(v, english ? "WINTER POSTCARD" : "ЗИМНЯЯ ОТКРЫТКА",
                    new Rect(610, 49, 403, 30), 16, FontWeights.Normal,
                    muted, false, TextAlignment.Right);

                DrawText(v, english ? "My Christmas tree" : "Моя ёлка",
                    new Rect(66, 116, Width - 132, 94), 76, FontWeights.Normal, inkBrush,
                    true);

                Rect treeBounds = new Rect(84, 232, 912, 770);
                // Fits the capture inside the box without distortion, centered horizontally and
                // resting on the bottom edge above the shadow. E.g. a 1067×1600 capture gives
                // factor min(0.855, 0.481) = 0.481 and is drawn at about 513×770.
                double factor = Math.Min(treeBounds.Width / tree.PixelWidth,
                    treeBounds.Height / tree.PixelHeight);
                double treeWidth = tree.PixelWidth * factor;
                double treeHeight = tree.PixelHeight * factor;
                double treeLeft = treeBounds.X + (treeBounds.Width - treeWidth) / 2;
                double treeTop = treeBounds.Bottom - treeHeight;
                // The shadow follows 61% of the tree width, clamped to 70–430.
                double shadowWidth = Math.Max(70,
                    Math.Min(430, treeWidth * 0.61));

                // Nine stacked ellipses with alpha 2 or 3, drawn widest first, add up to a soft
                // shadow that darkens toward the center, where all nine overlap.
                for (int i = 9; i >= 1; i--) {
                    double pad = i * 4;
                    v.DrawEllipse(new SolidColorBrush(Color.FromArgb(nightTheme ? (byte) 3 : (byte) 2,
                            15, 34, 48)), null,
                        new Point(Width / 2, treeBounds.Bottom - 5),
                        shadowWidth / 2 + pad, 8 + pad * 0.27);
                }

                // Drawn after the shadow so the tree sits on top of it.
                v.DrawImage(tree, new Rect(treeLeft, treeTop, treeWidth, treeHeight));

                // The Russian counts take their noun forms from Plural; the English text does not
                // vary with the count.
                string totals = english
                    ? stats.Ornaments + " ornaments  ·  " + stats.Garlands + " garlands"
                    : stats.Ornaments + " " + Plural(stats.Ornaments,
                          "украшение", "украшения", "украшений") + "  ·  "
                    + stats.Garlands + " " + Plural(stats.Garlands,
                          "гирлянда", "гирлянды", "гирлянд");
                DrawText(v, totals, new Rect(70, 1028, Width - 140, 38), 25,
                    FontWeights.Normal, muted, false);
                if (author.Length > 0)
                    DrawText(v, (english ? "By " : "Автор: ") + author,
                        new Rect(95, 1070, Width - 190, 30), 21, FontWeights.Normal, muted, false);

                // The challenge block starts at 1112 under a byline or at 1100 without one, and
                // the divider line sits 12 units above it.
                double y = author.Length > 0 ? 1112 : 1100;
                v.DrawLine(new Pen(new SolidColorBrush(nightTheme
                        ? Color.FromArgb(95, 200, 220, 235)
                        : Color.FromArgb(75, 22, 55, 90)), 1), new Point(440, y - 12), new Point(640, y - 12));
                DrawText(v, "Попробуй собрать ёлку",
                    new Rect(62, y, Width - 124, 72), 54, FontWeights.Bold, inkBrush,
                    true);
                DrawText(v, "красивее моей.",
                    new Rect(62, y + 62, Width - 124, 72), 54, FontWeights.Bold, inkBrush,
                    true);
                DrawText(v, Attribution, new Rect(70, 1243, Width - 140, 34),
                    FooterFontSize, FontWeights.Normal, inkBrush, false);
                DrawText(v, Website, new Rect(70, 1278, Width - 140, 34),
                    FooterFontSize, FontWeights.Bold, inkBrush, false);
            }

            // At 96 DPI one drawing unit equals one pixel, so the coordinates above are pixel
            // positions.
            RenderTargetBitmap target = new RenderTargetBitmap(Width, Height, 96, 96,
                PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            // Converting to Bgr32 drops the alpha channel; the veils were already composited into
            // opaque pixels, and JPEG stores no alpha.
            FormatConvertedBitmap image = new FormatConvertedBitmap(target,
                PixelFormats.Bgr32, null, 0);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Null becomes empty; CR, LF and tab become spaces, and the result is trimmed, then cut to
        /// 40 UTF-16 units. If the cut ends on a high surrogate, that unit is dropped so no half
        /// pair remains. E.g. a 41-unit name whose 40th and 41st units form a pair comes back 39
        /// units long.
        /// </summary>
        internal static string NormalizeAuthor(string author) {
            author = (author ?? "").Replace('\r', ' ')
                .Replace('\n', ' ').Replace('\t', ' ').Trim();
            if (author.Length > 40) {
                author = author.Substring(0, 40);
                if (char.IsHighSurrogate(author[author.Length - 1]))
                    author = author.Substring(0, author.Length - 1);
            }
            return author;
        }

        /// <summary>
        /// Draws a theme background into any rectangle by clipping to it and mapping the card's
        /// 1080×1350 space onto it. Valid theme names come from MarketCardRenderer.Backgrounds, and
        /// the three pushes are matched by the three pops at the end.
        /// </summary>
        internal static void DrawBackground(DrawingContext dc, string theme, Rect area) {
            if (dc == null || area.Width <= 0 || area.Height <= 0
                    || Array.IndexOf(MarketCardRenderer.Backgrounds, theme) < 0)
                throw new ArgumentException("Invalid card background.");
            bool nightTheme = theme == "night";
            dc.PushClip(new RectangleGeometry(area));
            dc.PushTransform(new TranslateTransform(area.X, area.Y));
            // The translation is pushed first, so drawing is scaled and then moved: a card point
            // (x, y) lands at (area.X + x·sx, area.Y + y·sy). E.g. a 540×675 area gives a scale of
            // 0.5.
            dc.PushTransform(new ScaleTransform(area.Width / Width,
                area.Height / Height));
            dc.DrawRectangle(new SolidColorBrush(nightTheme
                ? Color.FromRgb(5, 18, 37)
                : Color.FromRgb(244, 248, 250)), null, new Rect(0, 0, Width, Height));
            if (theme == "paper") {
                DrawPaper(dc);
            } else {
                BitmapSource background = nightTheme ? night : day;
                // The larger ratio makes the image cover the whole card; the overflow is centered
                // and hidden by the clip.
                double factor = Math.Max(Width / (double) background.PixelWidth,
                    Height / (double) background.PixelHeight);
                double backgroundWidth = background.PixelWidth * factor;
                double backgroundHeight = background.PixelHeight * factor;
                dc.DrawImage(background, new Rect((Width - backgroundWidth) / 2,
                    (Height - backgroundHeight) / 2,
                    backgroundWidth, backgroundHeight));
                // A vertical veil lightly tints the top, is clear from 64% of the height, and
                // turns strongly dark (night) or light (day) toward the bottom, where the counts
                // and text sit.
                LinearGradientBrush textVeil = new LinearGradientBrush {
                    StartPoint = new Point(0, 0), EndPoint = new Point(0, 1)
                };
                textVeil.GradientStops.Add(new GradientStop(nightTheme
                    ? Color.FromArgb(28, 5, 18, 37)
                    : Color.FromArgb(45, 244, 248, 250), 0));
                textVeil.GradientStops.Add(new GradientStop(Colors.Transparent, 0.64));
                textVeil.GradientStops.Add(new GradientStop(nightTheme
                    ? Color.FromArgb(172, 5, 18, 37)
                    : Color.FromArgb(205, 244, 248, 250), 1));
                dc.DrawRectangle(textVeil, null, new Rect(0, 0, Width, Height));
            }
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// Chooses the Russian noun form: endings 11–14 take "many"; otherwise a last digit of 1
        /// takes "one", 2–4 take "few", and the rest take "many". E.g. 21 → one, 23 → few, 112 →
        /// many.
        /// </summary>
        private static string Plural(int n, string one, string few, string many) {
            n = Math.Abs(n) % 100;
            if (n >= 11 && n <= 14) return many;
            n %= 10;
            return n == 1 ? one : n >= 2 && n <= 4 ? few : many;
        }

        /// <summary>
        /// Draws a fixed paper texture: a warm base, a corner glow, 14000 faint specks with alpha
        /// 4–14 and radii 0.35–1.0, then two inset borders.
        /// </summary>
        private static void DrawPaper(DrawingContext dc) {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(248, 245, 234)), null,
                new Rect(0, 0, Width, Height));
            RadialGradientBrush glow = new RadialGradientBrush(
                Color.FromArgb(75, 150, 190, 200), Colors.Transparent) {
                Center = new Point(.08, .16), GradientOrigin = new Point(.08, .16),
                RadiusX = .7, RadiusY = .65
            };
            dc.DrawRectangle(glow, null, new Rect(0, 0, Width, Height));
            // The fixed seed makes the speck pattern identical on every render.
            Random random = new Random(90521);
            for (int i = 0; i < 14000; i++) {
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte) random.Next(4, 15),
                    94, 111, 115)), null,
                    new Point(random.Next(Width), random.Next(Height)),
                    .35 + random.NextDouble() * .65, .35 + random.NextDouble() * .65);
            }
            dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(
                Color.FromArgb(95, 111, 136, 143)), 1.3),
                new Rect(28, 28, Width - 56, Height - 56), 8, 8);
            dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(
                Color.FromArgb(60, 111, 136, 143)), .7),
                new Rect(37, 37, Width - 74, Height - 74), 5, 5);
        }

        /// <summary>
        /// Wraps text to the box width, caps it at the box height and ends cut-off text with an
        /// ellipsis; alignment applies within MaxTextWidth, so Center centers the text in the box.
        /// The pixels-per-dip value of 1 matches the 96 DPI target.
        /// </summary>
        private static void DrawText(DrawingContext dc, string value, Rect bounds,
                double size, FontWeight weight, Brush brush, bool serif,
                TextAlignment alignment = TextAlignment.Center, bool italic = false) {
            FontFamily family = new FontFamily(serif ? "Georgia" : "Segoe UI");
            FormattedText formatted = new FormattedText(value,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(family, italic ? FontStyles.Italic : FontStyles.Normal,
                    weight, FontStretches.Normal),
                size, brush, 1);
            formatted.MaxTextWidth = bounds.Width;
            formatted.MaxTextHeight = bounds.Height;
            formatted.TextAlignment = alignment;
            formatted.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(formatted, new Point(bounds.X, bounds.Y));
        }

        /// <summary>
        /// Encodes at quality 94 into a uniquely named temporary file in the destination directory,
        /// then replaces or moves it into place, so the destination is changed only after the full
        /// image has been written and flushed to disk. The finally block deletes the temporary file
        /// if any step fails.
        /// </summary>
        internal static void SaveJpeg(BitmapSource card, string path) {
            if (card == null || card.PixelWidth != Width || card.PixelHeight != Height)
                throw new ArgumentException("Invalid postcard.");
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            string temporary = Path.Combine(directory, ".rendano-card-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 94 };
                encoder.Frames.Add(BitmapFrame.Create(card));
                // CreateNew makes the open fail rather than overwrite a file that already has this
                // name.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None)) {
                    encoder.Save(stream);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Counts a scene's catalog items by kind; the values are set only by FromScene.
    /// </summary>
    internal sealed class ShareCardStatistics {
        internal int Ornaments { get; private set; }
        internal int Garlands { get; private set; }
        internal int Toppers { get; private set; }

        /// <summary>
        /// Skips null items and shapes not in the Catalog. Strands that share a chain Guid count as
        /// one garland, compared in N format so differences in braces, hyphens or case still match.
        /// E.g. strands with chains A, A and one unparseable value count as 2 garlands.
        /// </summary>
        internal static ShareCardStatistics FromScene(Scene scene) {
            if (scene == null) throw new ArgumentNullException("scene");
            ShareCardStatistics result = new ShareCardStatistics();
            HashSet<string> chains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Decoration item in scene.Items) {
                if (item == null || !Catalog.Contains(item.Shape)) continue;
                if (Catalog.IsStrand(item.Shape)) {
                    Guid chain;
                    if (!Guid.TryParse(item.Chain, out chain)) {
                        // Each strand without a valid chain identifier counts
                        // as its own garland.
                        result.Garlands++;
                    } else if (chains.Add(chain.ToString("N"))) {
                        result.Garlands++;
                    }
                } else if (Catalog.IsTopper(item.Shape)) {
                    result.Toppers++;
                } else {
                    result.Ornaments++;
                }
            }
            return result;
        }
    }
}
