/*
 * Loads a sheet of tree-base art from an embedded PNG, crops it into named pictures, and derives
 * recoloured, relit and shaded variants from them. Picture serves the lazily loaded dictionary and
 * builds the tinted entries on first request. ApplyStyle dyes a base through DyeBase, which for
 * gifts reads the per-pixel GiftRegions mask so paper and ribbon take separate dyes, then passes
 * the result to the material's Apply and caches it weakly. Shade darkens a base under sampled
 * foliage coverage and relights it with normals from Map, a cached procedural height relief. Each
 * shared dictionary is locked on itself while used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DesktopFir;

internal static class BaseArt
{
    /// <summary>
    /// Per-pixel arrays in row-major order: pixel (x, y) of a w-wide image is at index y * w + x.
    /// </summary>
    internal sealed class Relief
    {
        public readonly Relighting.Normal[] Normals;
        public readonly float[] Height;
        public Relief(int count) { Normals = new Relighting.Normal[count]; Height = new float[count]; }
    }

    /// <summary>
    /// Keyed by "style:w:h"; entries are added but never removed.
    /// </summary>
    private static readonly Dictionary<string, Relief> reliefs = new();
    /// <summary>
    /// Weakly keyed by the source bitmap, so a bitmap's entries can go once the bitmap itself is
    /// collected. The inner keys are "style|ribbon tint" and then the material, and each holds a
    /// weak reference to the styled result.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, Dictionary<string, Dictionary<OrnamentStyle, WeakReference>>> dyedBases = new();

    // Numbered gift wrap. 0 ground, 1 paper, 2 ribbon. The bow counts as ribbon.
    internal static byte[] GiftRegions { get { return giftRegions.Value; } }
    private static readonly Lazy<byte[]> giftRegions = new(BuildGiftRegions);
    /// <summary>
    /// Classifies each pixel of the gifts picture from the colour averaged over its 5x5
    /// neighbourhood, together with fixed pixel areas of that picture. The coordinates are tied to
    /// the picture's layout, so they must change if the sheet's gifts crop changes.
    /// </summary>
    private static byte[] BuildGiftRegions()
    {
        BitmapSource sheet = Picture("gifts");
        int width = sheet.PixelWidth, height = sheet.PixelHeight;
        // Converting to Bgra32 fixes the byte order at blue, green, red, alpha, with straight
        // alpha.
        byte[] pixels = new byte[width * height * 4];
        new FormatConvertedBitmap(sheet,
            System.Windows.Media.PixelFormats.Bgra32, null, 0).CopyPixels(pixels, width * 4, 0);
        byte[] regions = new byte[width * height];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int pixel = y * width + x, offset = pixel * 4;
            // Fully transparent pixels keep region 0, so no dye reaches them.
            if (pixels[offset + 3] == 0) continue;
            double red = 0, green = 0, blue = 0, count = 0;
            // The window is clipped at the edges, so at corner (0, 0) it covers only 3x3 pixels.
            // Samples with alpha below 128 are ignored.
            for (int yy = Math.Max(0, y - 2); yy <= Math.Min(height - 1, y + 2); yy++)
            for (int xx = Math.Max(0, x - 2); xx <= Math.Min(width - 1, x + 2); xx++)
            {
                int sample = (yy * width + xx) * 4;
                if (pixels[sample + 3] < 128) continue;
                red += pixels[sample + 2]; green += pixels[sample + 1];
                blue += pixels[sample]; count++;
            }
            // If every sample was ignored, the averages stay 0, and both the ribbon test and the
            // paper test fail.
            if (count > 0) { red /= count; green /= count; blue /= count; }
            // Decor pixels are left at region 0, so DyeBase leaves their colour unchanged.
            if (GiftDecor(x, y, pixels[offset + 2], pixels[offset + 1],
                pixels[offset])) continue;
            // Example: an average of red 150, green 100, blue 100 passes, because 150 > 148 and
            // 150 > 135.
            bool ribbon = red > green * 1.48 && red > blue * 1.35;
            bool paper = green > red * 1.05 && green > blue * 1.03;
            bool foreground = y >= 139 && x >= 228 && x <= 530;
            // && binds tighter than ||, so this reads as (x >= 365 && y < 175) || x > 654.
            bool leftFold = x >= 365 && y < 175 || x > 654;
            bool sprig = x >= 530 && y >= 125 && x <= 700;
            bool berry = sprig && pixels[offset + 2] > pixels[offset + 1] * 1.12 &&
                pixels[offset + 2] > pixels[offset] * 1.15;
            // The order decides conflicts. The bow polygon and its fixed rectangle win first, then
            // sprig pixels, then the ribbon test, then the paper test. Both sprig branches of the
            // last case give 2.
            if (GiftBowLoop(x, y) || x >= 380 && x <= 404 && y >= 153 && y <= 166) regions[pixel] = 2;
            else if (sprig && (!paper || berry)) regions[pixel] = 2;
            else if (ribbon) regions[pixel] = (byte)(leftFold ? 2 : 1);
            else if (paper) regions[pixel] = (byte)(foreground || x >= 255 && x < 480 && y >= 96 && y < 139 ? 2 : 1);
            else regions[pixel] = (byte)(foreground ? 1 : leftFold ? 1 : sprig ? 2 : 2);
        }
        return regions;
    }

    /// <summary>
    /// Vertices of a twelve-point polygon, paired by index.
    /// </summary>
    private static readonly int[] giftBowX = { 389, 412, 425, 434, 444, 456, 459, 448, 436, 418, 400, 389 };
    private static readonly int[] giftBowY = { 128, 102, 95, 94, 97, 104, 112, 115, 123, 135, 145, 140 };
    /// <summary>
    /// Even-odd ray casting after a bounding-box reject. Each edge that the rightward ray from (x,
    /// y) crosses flips inside.
    /// </summary>
    private static bool GiftBowLoop(int x, int y)
    {
        if (x < 389 || x > 459 || y < 94 || y > 145) return false;
        bool inside = false; int previous = giftBowX.Length - 1;
        for (int i = 0; i < giftBowX.Length; previous = i++)
        {
            // The half-open y test counts a shared vertex only once. It also ensures the two y
            // values differ, so the division never has a zero divisor.
            if ((giftBowY[i] > y) != (giftBowY[previous] > y) &&
                x < (double)(giftBowX[previous] - giftBowX[i]) * (y - giftBowY[i]) /
                (giftBowY[previous] - giftBowY[i]) + giftBowX[i]) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// True when (x, y) lies within width of segment a-b. t is the projection onto the segment,
    /// clamped so points past either end measure to the nearer endpoint.
    /// </summary>
    private static bool NearGiftSprig(int x, int y,
        double ax, double ay, double bx, double by, double width)
    {
        double dx = bx - ax, dy = by - ay;
        double t = ((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy);
        t = Math.Max(0, Math.Min(1, t));
        double cx = ax + t * dx - x, cy = ay + t * dy - y;
        return cx * cx + cy * cy < width * width;
    }

    /// <summary>
    /// Uses the pixel's own colour, not the neighbourhood average. The first three short segments
    /// match on position alone. Otherwise a pixel near one of the longer segments must also pass
    /// the green-dominant berry test or the dark test.
    /// </summary>
    private static bool GiftDecor(int x, int y, int r, int g, int b)
    {
        if (NearGiftSprig(x, y, 389, 134, 389, 135, 8) ||
            NearGiftSprig(x, y, 380, 148, 380, 149, 8) ||
            NearGiftSprig(x, y, 400, 148, 400, 149, 8)) return true;
        bool sprig = NearGiftSprig(x, y, 389, 141, 363, 104, 15) ||
            NearGiftSprig(x, y, 380, 151, 338, 178, 12) ||
            NearGiftSprig(x, y, 404, 142, 479, 155, 17);
        bool berry = g > b * 1.35 + 2 && r < g * 1.52 && g > 12;
        bool dark = x >= 430 && Math.Max(r, Math.Max(g, b)) < 110 &&
            NearGiftSprig(x, y, 404, 142, 479, 155, 12);
        return sprig && (berry || dark);
    }

    // A procedural height relief per base; its normals are computed once
    // and cached per size.
    internal static Relief Map(string style, int w, int h)
    {
        string key = style + ":" + w + ":" + h;
        // The lock is held for the whole build, so callers asking for other sizes wait until it
        // finishes.
        lock (reliefs)
        {
            Relief cached;
            if (reliefs.TryGetValue(key, out cached)) return cached;
            BitmapSource source = Picture(style);
            var scaled = new TransformedBitmap(source,
                new System.Windows.Media.ScaleTransform(
                    (double)w / source.PixelWidth, (double)h / source.PixelHeight));
            byte[] pixels = new byte[w * h * 4];
            new FormatConvertedBitmap(scaled,
                System.Windows.Media.PixelFormats.Pbgra32, null, 0).CopyPixels(pixels, w * 4, 0);
            // Records the first and last row in each column whose alpha exceeds 64. A column with
            // no such pixel keeps top = h and bottom = 0.
            var top = new double[w]; var bottom = new double[w];
            for (int x = 0; x < w; x++) { top[x] = h;
                for (int y = 0; y < h; y++)
                    if (pixels[(y * w + x) * 4 + 3] > 64) { top[x] = Math.Min(top[x], y); bottom[x] = y; }
            }
            cached = new Relief(w * h);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x; if (pixels[i * 4 + 3] < 10) continue;
                // v is 0 at the top of the column and 1 at its bottom. Max(1, …) avoids dividing
                // by zero in a one-pixel column.
                double v = (y - top[x]) / Math.Max(1, bottom[x] - top[x]);
                double lateral = (x + 0.5) / w * 2 - 1;
                // Gifts rise to full height over the first 20% of a column and then stay flat.
                // Other styles form a dome: the centre column at v = 0.5 gives 1, while lateral
                // 0.6 scales that by sqrt(0.64) = 0.8.
                double mound = style == "gifts"
                    ? Math.Min(1, Math.Max(0, v) / 0.20)
                    : Math.Sqrt(Math.Max(0, 1 - lateral * lateral)) *
                      Math.Sin(Math.PI * Math.Max(0, Math.Min(1, v)));
                // The peak height is 0.30 of the smaller side; for 756x230 that is 69.
                cached.Height[i] = (float)(mound * 0.30 * Math.Min(w, h));
            }
            // The difference stencil grows with width; w = 756 gives span 4, because integer
            // division gives 756 / 180 = 4.
            int span = Math.Max(1, w / 180);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                int left = y * w + Math.Max(0, x - span);
                int right = y * w + Math.Min(w - 1, x + span);
                int above = Math.Max(0, y - span) * w + x;
                int below = Math.Min(h - 1, y + span) * w + x;
                // A central difference. It is 0 when either neighbour is mostly transparent, so
                // silhouette edges face straight out of the image.
                double dx = pixels[left * 4 + 3] > 64 && pixels[right * 4 + 3] > 64
                    ? (cached.Height[right] - cached.Height[left]) / (2 * span) : 0;
                double dy = pixels[above * 4 + 3] > 64 && pixels[below * 4 + 3] > 64
                    ? (cached.Height[below] - cached.Height[above]) / (2 * span) : 0;
                cached.Normals[i] = new Relighting.Normal(-dx, -dy, 1);
            }
            reliefs.Add(key, cached);
            return cached;
        }
    }

    private static readonly Lazy<Dictionary<string, BitmapSource>> Images =
        new(Load);
    /// <summary>
    /// Returns null for a null id or an unknown id. The two derived tints are built once from their
    /// plain bases and then stored beside them.
    /// </summary>
    public static BitmapSource Picture(string id)
    {
        if (id == null) return null;
        Dictionary<string, BitmapSource> images = Images.Value;
        lock (images)
        {
            BitmapSource image;
            if (images.TryGetValue(id, out image)) return image;
            if (id == "tinsel-gold")
                image = Tint(images["tinsel"], 1.13, 0.88, 0.43);
            else if (id == "knit-red")
                image = Tint(images["knit"], 1.08, 0.31, 0.32);
            else return null;
            images.Add(id, image);
            return image;
        }
    }

    /// <summary>
    /// Replaces each pixel's colour with its luminance times the per-channel factor, clamped to
    /// alpha to keep the premultiplied data valid. Example: luminance 100 with red factor 1.13
    /// gives 113, if alpha allows. It assumes four bytes per pixel.
    /// </summary>
    private static BitmapSource Tint(BitmapSource source, double red, double green, double blue)
    {
        int width = source.PixelWidth, height = source.PixelHeight;
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int alpha = pixels[i + 3];
            double luminance = 0.21 * pixels[i + 2] + 0.71 * pixels[i + 1] + 0.08 * pixels[i];
            pixels[i] = (byte)Math.Min(alpha, luminance * blue + 0.5);
            pixels[i + 1] = (byte)Math.Min(alpha, luminance * green + 0.5);
            pixels[i + 2] = (byte)Math.Min(alpha, luminance * red + 0.5);
        }
        var tinted = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32, null, pixels, width * 4);
        tinted.Freeze();
        return tinted;
    }

    // The family of a base image, recognised by identity.
    internal static string SnowFamily(BitmapSource source)
    {
        var images = Images.Value;
        lock (images)
        {
            if (ReferenceEquals(source, images["gifts"])) return "gifts";
            BitmapSource tinted;
            return ReferenceEquals(source, images["knit"]) ||
                   images.TryGetValue("knit-red", out tinted) && ReferenceEquals(source, tinted)
                ? "knit" : "tinsel";
        }
    }
    internal static BitmapSource ApplyStyle(string baseStyle, BitmapSource source, OrnamentStyle material)
    {
        return ApplyStyle(baseStyle, source, material, null);
    }
    /// <summary>
    /// OrnamentStyle is a value type, so the changes made to material here stay local. A Basis is
    /// applied first, and its result becomes the source that is dyed and cached.
    /// </summary>
    internal static BitmapSource ApplyStyle(string baseStyle, BitmapSource source,
        OrnamentStyle material, System.Windows.Media.Color? ribbonTint)
    {
        if (source == null) return null;
        if (material.Basis != null)
        {
            source = ApplyStyle(baseStyle, source, material.Basis.Value);
            material.Basis = null;
        }
        // Snow bases are never dyed.
        if (baseStyle == "snow") material.Tint = null;
        // Gift wrap has two independent color jobs: the paper and the ribbon.
        if (source == null || material.Tint == null &&
            !(baseStyle == "gifts" && ribbonTint != null)) return material.Apply(source);

        var dyedCache = dyedBases.GetOrCreateValue(source);
        lock (dyedCache)
        {
            string kind = baseStyle ?? ""; string key = kind + "|" +
                (ribbonTint == null ? "original" : ribbonTint.Value.ToString());
            Dictionary<OrnamentStyle, WeakReference> styledCache;
            if (!dyedCache.TryGetValue(key, out styledCache))
            {
                // Keeps at most four dye keys per source; when full it clears them all rather than
                // evicting one.
                if (dyedCache.Count >= 4) dyedCache.Clear();
                dyedCache.Add(key, styledCache = new Dictionary<OrnamentStyle, WeakReference>());
            }
            WeakReference cached;
            BitmapSource styled;
            // A weak target may have been collected, in which case the variant is rebuilt.
            if (styledCache.TryGetValue(material, out cached))
            {
                styled = cached.Target as BitmapSource;
                if (styled != null) return styled;
            }
            BitmapSource dyed = DyeBase(source, material.Tint, ribbonTint, kind);
            // The tint is already baked in by DyeBase, so it is cleared before Apply to avoid
            // tinting twice. The cache key keeps the original material.
            OrnamentStyle dyedMaterial = material; dyedMaterial.Tint = null;
            styled = dyedMaterial.Apply(dyed);
            // Cap the variants kept per dyed base.
            if (styledCache.Count >= 2) styledCache.Clear();
            styledCache[material] = new WeakReference(styled);
            return styled;
        }
    }

    /// <summary>
    /// Returns a premultiplied Pbgra32 copy. Region 2 takes ribbonDye, region 1 takes baseDye, and
    /// region 0 is only premultiplied. Every non-gift kind counts as region 1 throughout.
    /// </summary>
    private static BitmapSource DyeBase(BitmapSource source,
        System.Windows.Media.Color? baseDye, System.Windows.Media.Color? ribbonDye, string kind)
    {
        int width = source.PixelWidth, height = source.PixelHeight;
        BitmapSource bgra = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[width * height * 4];
        bgra.CopyPixels(pixels, width * 4, 0);
        byte[] regions = kind == "gifts" ? GiftRegions : null;
        BitmapSource giftsPicture = regions == null ? null : Picture("gifts");
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int alpha = pixels[i + 3];
            if (alpha == 0) { pixels[i] = pixels[i + 1] = pixels[i + 2] = 0; continue; }
            double blue0 = pixels[i], green0 = pixels[i + 1], red0 = pixels[i + 2];
            int pixel = i / 4;
            // Maps the pixel onto the gifts mask by nearest-neighbour scaling. Example: for a
            // 366x145 source, pixel (100, 50) reads mask row 50 * 290 / 145 = 100 and column 100 *
            // 733 / 366 = 200.
            int regionIndex = giftsPicture == null ? 0 : pixel / width * giftsPicture.PixelHeight / height * giftsPicture.PixelWidth +
                pixel % width * giftsPicture.PixelWidth / width;
            byte region = regions == null ? (byte)1 : regions[regionIndex];
            System.Windows.Media.Color? dye = region == 2 ? ribbonDye : region == 1 ? baseDye : null;
            if (dye == null)
            {
                pixels[i] = (byte)(blue0 * alpha / 255.0 + 0.5);
                pixels[i + 1] = (byte)(green0 * alpha / 255.0 + 0.5);
                pixels[i + 2] = (byte)(red0 * alpha / 255.0 + 0.5);
                continue;
            }
            // The dye takes its hue from the ink and its shading from the pixel;
            // tinsel bases also keep a sheen on their brightest highlights.
            System.Windows.Media.Color ink = dye.Value;
            // strength is the brightest ink channel, and i0..k0 rescale the ink so that channel
            // equals 1. Example: ink (128, 64, 0) gives strength 0.502, depth ≈ 0.80, and i0, j0,
            // k0 = 1, 0.5, 0.
            double strength = Math.Max(ink.R, Math.Max(ink.G, ink.B)) / 255.0;
            double depth = Math.Pow(strength, 0.32);
            double i0 = ink.R / (255 * Math.Max(strength, 0.001));
            double j0 = ink.G / (255 * Math.Max(strength, 0.001));
            double k0 = ink.B / (255 * Math.Max(strength, 0.001));
            // Rec. 709 luminance, scaled to the range 0 to 1.
            double w0 = (0.2126 * pixels[i + 2] + 0.7152 * pixels[i + 1] + 0.0722 * pixels[i]) / 255;
            // Gift wrap mixes in the brightest channel and flattens the darkest
            // original colors toward their luminance.
            double s0 = regions == null ? w0 : 0.35 * w0 + 0.65 * Math.Max(
                pixels[i + 2], Math.Max(pixels[i + 1], pixels[i])) / 255;
            // A slight gamma, then a lift in the midtones, scaled by depth. Example: s0 = 0.5
            // gives 0.491 and then 0.520 before depth.
            double r0 = Math.Pow(s0, 1.025);
            r0 = (r0 + 0.08 * Math.Sqrt(r0) * (1 - r0)) * depth;
            // Zero up to s0 = 0.92 and rising to 0.1 at s0 = 1. It blends the dyed colour toward
            // white.
            double sheen = kind == "tinsel" || kind == "tinsel-gold"
                ? 0.1 * Math.Pow(Math.Max(0, (s0 - 0.92) / 0.08), 2) : 0;
            // dyeWeight is the weight of the dyed colour. It is 0 at s0 <= 0.04 and at s0 = 1, and
            // full between 0.22 and 0.84. Example: s0 = 0.9 gives 0.625.
            double dyeWeight = Math.Min(1, Math.Max(0, (s0 - 0.04) / 0.18)) *
                Math.Min(1, Math.Max(0, (1 - s0) / 0.16));
            if (regions != null)
            {
                // Example: s0 = 0.175 mixes the original colour halfway toward grey.
                double reliefDepth = Math.Max(0, 1 - s0 / 0.35);
                double flatValue = w0 * 255;
                red0 = red0 * (1 - reliefDepth) + flatValue * reliefDepth;
                green0 = green0 * (1 - reliefDepth) + flatValue * reliefDepth;
                blue0 = blue0 * (1 - reliefDepth) + flatValue * reliefDepth;
            }
            double r = 255 * r0 * (i0 + (1 - i0) * sheen);
            double g0 = 255 * r0 * (j0 + (1 - j0) * sheen);
            double b0 = 255 * r0 * (k0 + (1 - k0) * sheen);
            // Blends dyed and original colour by dyeWeight, premultiplies by alpha, and clamps to
            // the range 0 to alpha.
            pixels[i] = (byte)Math.Max(0, Math.Min(alpha,
                (b0 * dyeWeight + blue0 * (1 - dyeWeight)) * alpha / 255.0 + 0.5));
            pixels[i + 1] = (byte)Math.Max(0, Math.Min(alpha,
                (g0 * dyeWeight + green0 * (1 - dyeWeight)) * alpha / 255.0 + 0.5));
            pixels[i + 2] = (byte)Math.Max(0, Math.Min(alpha,
                (r * dyeWeight + red0 * (1 - dyeWeight)) * alpha / 255.0 + 0.5));
        }
        var dyed = BitmapSource.Create(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32, null, pixels, width * 4);
        dyed.Freeze();
        return dyed;
    }

    /// <summary>
    /// Returns the picture unchanged when depth &lt;= 0. Otherwise it builds a 49x25 grid of shade
    /// values over bounds, interpolates the grid bilinearly at each pixel, and combines it with
    /// relief lighting.
    /// </summary>
    public static BitmapSource Shade(string style, Rect bounds, FirLayers foliage, string direction, double depth)
    {
        BitmapSource source = Picture(style);
        if (depth <= 0) return source;
        const int W = 48, H = 24;
        var shade = new double[(H + 1) * (W + 1)];
        // lean and sun are the horizontal and vertical offsets per unit step toward the light.
        double lean = direction == "left" ? -0.19 : direction == "right" ? 0.19 : 0;
        double sun = direction == "front" ? 0.035 : direction == "above" ? 0.20 : 0.145;
        for (int v = 0; v <= H; v++)
        for (int u = 0; u <= W; u++)
        {
            double x = bounds.X + bounds.Width * u / W, y = bounds.Y + bounds.Height * v / H, cover = 0;
            for (int lateral = -2; lateral <= 2; lateral++)
            for (int step = 1; step <= 5; step++)
            {
                double d = step / 5.0;
                // Takes 25 samples per grid point: five lateral offsets times five steps. The sum
                // is divided by 25 below.
                cover += foliage.CoverageAt(new Point(
                    x + d * (lean + lateral * 0.018), y - d * sun));
            }
            // Example: the top row with no lean gives 0.07 + 0.15 = 0.22. A lean adds up to 0.13,
            // rising across the grid away from the lean side.
            double direct = 0.07 + 0.15 * (1 - v / (double)H) +
                0.13 * (lean < 0 ? u / (double)W : lean > 0 ? 1 - u / (double)W : 0);
            shade[v * (W + 1) + u] = depth * Math.Min(0.94, 0.8 * cover / 25 + direct);
        }
        int pw = source.PixelWidth, ph = source.PixelHeight;
        var relief = Map(style, pw, ph);
        var sunNormal = direction == "left" ? new Relighting.Normal(-0.86, -0.35, 0.46) :
            direction == "right" ? new Relighting.Normal(0.86, -0.35, 0.46) :
            direction == "above" ? new Relighting.Normal(0, -0.93, 0.38) :
            new Relighting.Normal(0, -0.08, 1);
        var pixels = new byte[pw * ph * 4];
        source.CopyPixels(pixels, pw * 4, 0);
        for (int y = 0; y < ph; y++)
        {
            // y0 never exceeds H - 1 because (y + 0.5) * H / ph < H. Likewise x0 <= W - 1, so
            // reading u + 1 in the next row stays inside the grid.
            double yw = (y + 0.5) * H / ph; int y0 = (int)yw; yw -= y0;
            for (int x = 0; x < pw; x++)
            {
                int i = (y * pw + x) * 4; if (pixels[i + 3] == 0) continue;
                double xw = (x + 0.5) * W / pw; int x0 = (int)xw; xw -= x0; int u = y0 * (W + 1) + x0;
                double a = shade[u] + xw * (shade[u + 1] - shade[u]); u += W + 1;
                double b = shade[u] + xw * (shade[u + 1] - shade[u]); double value = a + yw * (b - a);
                // Relief facing away from the light counts as zero exposure.
                double exposure = Math.Max(0, relief.Normals[y * pw + x].Dot(sunNormal));
                // Example: exposure 1 gives 1.08, while exposure 0 at depth 1 gives 0.96 * 0.77 ≈
                // 0.74.
                double caught = (0.96 + 0.12 * exposure) * (1 - 0.23 * depth * (1 - exposure));
                for (int c = 0; c < 3; c++) pixels[i + c] = (byte)Math.Min(
                    pixels[i + 3], pixels[i + c] * caught + 0.5);
                // Blue is darkened least and red most, which cools the shadows.
                pixels[i] = (byte)(pixels[i] * (1 - 0.40 * value) + 0.5);
                pixels[i + 1] = (byte)(pixels[i + 1] * (1 - 0.44 * value) + 0.5);
                pixels[i + 2] = (byte)(pixels[i + 2] * (1 - 0.46 * value) + 0.5);
            }
        }
        var shaded = BitmapSource.Create(pw, ph, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
            null, pixels, pw * 4);
        shaded.Freeze(); return shaded;
    }

    /// <summary>
    /// Throws FileNotFoundException if the resource is absent. The sheet is converted to Pbgra32
    /// and frozen before the four named crops are cut.
    /// </summary>
    private static Dictionary<string, BitmapSource> Load()
    {
        const string resource = "DesktopFir.tree-bases.png";
        using (Stream stream = typeof(BaseArt).Assembly.GetManifestResourceStream(resource))
        {
            if (stream == null) throw new FileNotFoundException(resource);
            var decoder = new PngBitmapDecoder(stream,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var sheet = new FormatConvertedBitmap(decoder.Frames[0], System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            sheet.Freeze();
            return new Dictionary<string, BitmapSource>
            {
                { "tinsel", Crop(sheet, new System.Windows.Int32Rect(6, 35, 756, 230)) },
                { "gifts", Crop(sheet, new System.Windows.Int32Rect(17, 305, 733, 290)) },
                { "knit", Crop(sheet, new System.Windows.Int32Rect(6, 644, 756, 212)) },
                { "snow", Crop(sheet, new System.Windows.Int32Rect(6, 937, 756, 225)) }};
        }
    }

    private static BitmapSource Crop(BitmapSource sheet, System.Windows.Int32Rect bounds)
    {
        return PackedImage.Crop(sheet, bounds);
    }
}
