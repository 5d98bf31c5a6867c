/*
 * Holds the ornament catalogue: id lists for toys, strands and toppers, a display name and RGB
 * colour for each id, and predicates that sort ids into those groups. Ids known to CollectionArt
 * are passed to it for names, colours, size and pictures. Picture loads art on demand under one
 * lock. The first request for a family reads a three-slot sheet from the assembly's embedded
 * resources and crops each slot into the shared cache. Coloured variants are then made by
 * recolouring the base photo in linear light and are cached too. The colour conversion tables and
 * metal tone ramps are built once, when the type is initialised.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Linq;
using System.IO;

namespace DesktopFir
{
    internal static class Catalog
    {
        /// <summary>
        /// Order matters: the first three ids are the left-to-right slots of the glass sheet and
        /// the last three are the slots of the keepsake sheet, because Picture picks the sheet by
        /// position and ReadSheet assigns slot i to ids[first + i].
        /// </summary>
        private static readonly string[] OriginalPhotos = {
            "ball","drop","star","cone","mushroom","bell"
        };
        /// <summary>
        /// The three base glass families come first, followed by the pattern ids from
        /// CollectionArt.
        /// </summary>
        public static readonly string[] Toys = new[] { "ball", "drop", "star" }.Concat(CollectionArt.Patterns).ToArray();
        public static readonly string[][] ToyCollections = { Toys, CollectionArt.Soviet, CollectionArt.European };
        /// <summary>
        /// Each colour list starts with its family's base id, whose picture is the untinted sheet
        /// photo; FamilyOf returns element 0, and every other entry is produced by TintGlass.
        /// </summary>
        public static readonly string[] BallColors = { "ball", "ball-blue", "ball-green", "ball-gold",
                                                       "ball-silver", "ball-violet" };
        private static readonly string[] DropColors = { "drop", "drop-ruby", "drop-teal", "drop-gold", "drop-silver", "drop-violet" };
        private static readonly string[] StarColors = { "star", "star-ruby", "star-blue", "star-teal", "star-silver", "star-violet" };
        /// <summary>
        /// Strands have no picture: Picture returns null for them and AllPhotos leaves them out.
        /// </summary>
        public static readonly string[] Strands = { "globes", "lights", "lights-multicolor", "retro",
                                                    "ribbon", "beads" };
        /// <summary>
        /// Order must match the slots of star-toppers.png, and Toppers[0] doubles as the marker
        /// that this sheet is already cached; top-spire and top-snowflake are drawn separately and
        /// are not in this list, though IsTopper accepts them.
        /// </summary>
        public static readonly string[] Toppers = { "top-ruby", "top-gold", "top-wire" };

        private sealed class Item
        {
            public readonly string Name;
            public readonly Color Color;
            public Item(string name, byte red, byte green, byte blue)
            { Name = name; Color = Color.FromRgb(red, green, blue); }
        }

        /// <summary>
        /// Name and ColorOf read this table for any id not owned by CollectionArt, so an id missing
        /// from both makes them throw KeyNotFoundException. For tintable variants the colour is
        /// also the target hue in TintGlass.
        /// </summary>
        private static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>
        {
            { "ball", new Item(AppLanguage.T("Рубиновый шар"), 174, 35, 49) },
            { "ball-blue", new Item(AppLanguage.T("Сапфировый шар"), 51, 99, 201) },
            { "ball-green", new Item(AppLanguage.T("Изумрудный шар"), 32, 143, 91) },
            { "ball-gold", new Item(AppLanguage.T("Золотой шар"), 239, 194, 91) },
            { "ball-silver", new Item(AppLanguage.T("Серебряный шар"), 232, 237, 245) },
            { "ball-violet", new Item(AppLanguage.T("Аметистовый шар"), 150, 76, 197) },
            { "drop", new Item(AppLanguage.T("Синяя капля"), 45, 88, 164) },
            { "drop-ruby", new Item(AppLanguage.T("Рубиновая капля"), 181, 40, 62) },
            { "drop-teal", new Item(AppLanguage.T("Бирюзовая капля"), 36, 163, 154) },
            { "drop-gold", new Item(AppLanguage.T("Золотая капля"), 239, 194, 91) },
            { "drop-silver", new Item(AppLanguage.T("Серебряная капля"), 232, 237, 245) },
            { "drop-violet", new Item(AppLanguage.T("Аметистовая капля"), 154, 86, 199) },
            { "star", new Item(AppLanguage.T("Золотая звёздочка"), 217, 165, 69) },
            { "star-ruby", new Item(AppLanguage.T("Рубиновая звёздочка"), 184, 52, 68) },
            { "star-blue", new Item(AppLanguage.T("Сапфировая звёздочка"), 56, 100, 189) },
            { "star-teal", new Item(AppLanguage.T("Бирюзовая звёздочка"), 44, 163, 148) },
            { "star-silver", new Item(AppLanguage.T("Серебряная звёздочка"), 224, 232, 245) },
            { "star-violet", new Item(AppLanguage.T("Аметистовая звёздочка"), 151, 88, 190) },
            { "cone", new Item(AppLanguage.T("Шишка"), 150, 107, 67) },
            { "mushroom", new Item(AppLanguage.T("Мухомор"), 189, 53, 40) },
            { "bell", new Item(AppLanguage.T("Колокольчик"), 208, 172, 107) },
            { "lights", new Item(AppLanguage.T("Тёплая нить"), 255, 210, 132) },
            { "lights-multicolor", new Item(AppLanguage.T("Разноцветная нить"), 255, 210, 132) },
            { "globes", new Item(AppLanguage.T("Шарики"), 252, 220, 166) },
            { "retro", new Item(AppLanguage.T("Ретролампы"), 225, 104, 65) },
            { "ribbon", new Item(AppLanguage.T("Атласная лента"), 159, 38, 45) },
            { "beads", new Item(AppLanguage.T("Золотые бусы"), 216, 176, 95) },
            { "top-ruby", new Item(AppLanguage.T("Рубиновая"), 167, 35, 44) },
            { "top-gold", new Item(AppLanguage.T("Вифлеемская"), 205, 159, 75) },
            { "top-wire", new Item(AppLanguage.T("Ажурная"), 229, 187, 109) },
            { "top-spire", new Item(AppLanguage.T("Советская пика"), 190, 38, 65) },
            { "top-snowflake", new Item(AppLanguage.T("Хрустальная снежинка"), 121, 190, 223) },
        };

        /// <summary>
        /// A null id gives false here rather than failing in a dictionary lookup.
        /// </summary>
        public static bool Contains(string id)
        { return id != null && (Items.ContainsKey(id) || CollectionArt.Contains(id)); }

        public static bool IsBall(string id)
        { return Array.IndexOf(BallColors, id) >= 0 || Array.IndexOf(CollectionArt.Patterns, id) >= 0; }

        public static double SizeFactor(string id) { return CollectionArt.SizeFactor(id); }

        public static IEnumerable<string> AllPhotos
        { get { return Items.Keys.Where(id => !IsStrand(id)).Concat(CollectionArt.Ids); } }

        public static bool IsStrand(string id) { return Array.IndexOf(Strands, id) >= 0; }

        public static bool IsTopper(string id)
        { return Array.IndexOf(Toppers, id) >= 0 || id == "top-spire" || id == "top-snowflake"; }

        /// <summary>
        /// Ribbon and beads count as strands but not as light strands.
        /// </summary>
        public static bool IsLightStrand(string id)
        { return id == "lights" || id == "lights-multicolor" || id == "globes" || id == "retro"; }

        /// <summary>
        /// Ids with the "su-" prefix, cone and mushroom are excluded; a null id gives false.
        /// </summary>
        public static bool CanTint(string id)
        { return id != null && !id.StartsWith("su-", StringComparison.Ordinal) && id != "cone" && id != "mushroom"; }

        /// <summary>
        /// Returns the shared catalogue array itself, not a copy. Any id outside the three tintable
        /// families, toppers included, gives null.
        /// </summary>
        public static string[] VariantsOf(string id)
        {
            if (Array.IndexOf(BallColors, id) >= 0) return BallColors;
            if (Array.IndexOf(DropColors, id) >= 0) return DropColors;
            if (Array.IndexOf(StarColors, id) >= 0) return StarColors;
            return null;
        }

        /// <summary>
        /// Example: "drop-teal" maps to "drop", while "cone", which has no variant list, maps to
        /// itself.
        /// </summary>
        public static string FamilyOf(string id)
        {
            var variants = VariantsOf(id);
            return variants == null ? id : variants[0];
        }

        public static string Name(string id)
        { return CollectionArt.Contains(id) ? CollectionArt.Name(id) : Items[id].Name; }

        public static Color ColorOf(string id)
        { return CollectionArt.Contains(id) ? CollectionArt.ColorOf(id) : Items[id].Color; }

        /// <summary>
        /// Cache of both cropped sheet photos and tinted variants, keyed by id. It is only touched
        /// inside Picture's lock, including through ReadSheet.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Pictures = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Maps an sRGB byte to linear light in 0..1 using the standard sRGB decoding curve.
        /// </summary>
        private static readonly double[] Linear = BuildLinearTable();
        /// <summary>
        /// Inverse of Linear, indexed by linear value times 4096. It holds 4097 entries, so a value
        /// of exactly 1.0 still has a slot.
        /// </summary>
        private static readonly byte[] Srgb = BuildSrgbTable();
        /// <summary>
        /// Maps the 0..255 brightness of a pixel's main channel to a gold colour. The exposure
        /// points pin each stop colour to a brightness.
        /// </summary>
        private static readonly Color[] GoldGlass = BuildMetalTones(new[] { 0, 28, 62, 90, 146, 215, 255 }, new[] {
            Color.FromRgb(0, 0, 0), Color.FromRgb(75, 43, 11), Color.FromRgb(164, 119, 41), Color.FromRgb(213, 172, 77),
            Color.FromRgb(245, 212, 125), Color.FromRgb(255, 243, 199), Color.FromRgb(255, 255, 248) });
        private static readonly Color[] SilverGlass = BuildMetalTones(new[] { 0, 16, 32, 50, 72, 97, 150, 210, 255 }, new[] {
            Color.FromRgb(23, 28, 36), Color.FromRgb(63, 73, 84), Color.FromRgb(104, 116, 133), Color.FromRgb(160, 171, 183),
            Color.FromRgb(204, 214, 226), Color.FromRgb(229, 235, 242), Color.FromRgb(242, 247, 252),
            Color.FromRgb(251, 252, 255), Colors.White });
        /// <summary>
        /// Used instead of SilverGlass only for silver stars; see TintGlass.
        /// </summary>
        private static readonly Color[] SilverLeaf = BuildMetalTones(new[] { 0, 40, 85, 130, 180, 225, 255 }, new[] {
            Color.FromRgb(7, 11, 17), Color.FromRgb(46, 53, 66), Color.FromRgb(98, 107, 121), Color.FromRgb(153, 163, 179),
            Color.FromRgb(202, 214, 228), Color.FromRgb(236, 240, 246), Colors.White });

        /// <summary>
        /// Fills 256 entries by linear interpolation between neighbouring stops. The exposure list
        /// must rise from 0 to 255, or some entries stay black. Shared end points are written twice
        /// with the same stop colour. Example with GoldGlass: value 45 lies halfway between 28 and
        /// 62, so red = 75 + 89 × 0.5 + 0.5 = 120, green = 81 and blue = 26.
        /// </summary>
        private static Color[] BuildMetalTones(int[] exposure, Color[] stops)
        {
            var result = new Color[256];
            for (int segment = 1; segment < stops.Length; segment++)
                for (int value = exposure[segment - 1]; value <= exposure[segment]; value++)
                {
                    double amount = (value - exposure[segment - 1]) /
                                    (double)(exposure[segment] - exposure[segment - 1]);
                    Color a = stops[segment - 1], b = stops[segment];
                    result[value] = Color.FromRgb(
                        (byte)(a.R + (b.R - a.R) * amount + 0.5),
                        (byte)(a.G + (b.G - a.G) * amount + 0.5),
                        (byte)(a.B + (b.B - a.B) * amount + 0.5));
                }
            return result;
        }

        private static double[] BuildLinearTable()
        {
            var result = new double[256];
            for (int value = 0; value < result.Length; value++)
            {
                double x = value / 255.0;
                // Below the 0.04045 threshold the curve is linear; above it, a 2.4 power is
                // applied to the offset value.
                result[value] = x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            return result;
        }

        private static byte[] BuildSrgbTable()
        {
            var result = new byte[4097];
            for (int value = 0; value < result.Length; value++)
            {
                double x = value / 4096.0;
                // Example: index 2048 (linear 0.5) gives 1.055 × 0.5^(1/2.4) − 0.055 ≈ 0.7354,
                // which becomes byte 188.
                result[value] = (byte)Math.Round(255 * (x <= 0.0031308 ?
                                12.92 * x : 1.055 * Math.Pow(x, 1 / 2.4) - 0.055));
            }
            return result;
        }

        /// <summary>
        /// Moves a linear channel toward the target by the given weight, clamps to 0..1, rounds to
        /// the nearest 1/4096 and converts back to an sRGB byte. Example: old 0, target 1, weight
        /// 0.5 gives index 2048 and byte 188.
        /// </summary>
        private static byte TintChannel(double old, double target, double weight)
        {
            int linear = (int)Math.Round(4096 * Math.Max(0, Math.Min(1, old + weight * (target - old))));
            return Srgb[linear];
        }

        /// <summary>
        /// Recolours a family's base photo into the colour of id. Non-metal variants get a hue that
        /// keeps each pixel's luminance; gold and silver variants are mapped through a tone ramp.
        /// The result is a frozen Pbgra32 bitmap.
        /// </summary>
        private static BitmapSource TintGlass(BitmapSource source, string id, string family)
        {
            int width = source.PixelWidth, height = source.PixelHeight;
            // The Bgra32 copy is only read, to judge each pixel; result starts as the source's own
            // bytes, so any pixel the loop skips keeps its original value.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[width * height * 4];
            converted.CopyPixels(pixels, width * 4, 0);
            var result = new byte[pixels.Length];
            source.CopyPixels(result, width * 4, 0);
            Color target = ColorOf(id);
            bool drop = family == "drop", star = family == "star";
            // Gold and silver variants skip the hue path and take colours from a metal ramp;
            // silver stars use SilverLeaf.
            Color[] metal = id.EndsWith("-gold", StringComparison.Ordinal) ? GoldGlass :
                            id.EndsWith("-silver", StringComparison.Ordinal) ? (star ? SilverLeaf : SilverGlass) : null;
            double targetRed = Linear[target.R], targetGreen = Linear[target.G], targetBlue = Linear[target.B];
            double targetLuma = 0.2126 * targetRed + 0.7152 * targetGreen + 0.0722 * targetBlue;
            // Headroom is how far each target channel stands above the target's luminance,
            // relative to it. Example for ball-blue: the linear target is about (0.033, 0.125,
            // 0.584) with luminance 0.139, so blue headroom ≈ 3.2, green ≈ −0.10 and red ≈ −0.76.
            double headroomRed = targetRed / targetLuma - 1, headroomGreen = targetGreen / targetLuma - 1,
                   headroomBlue = targetBlue / targetLuma - 1;
            double maxHeadroom = Math.Max(headroomRed, Math.Max(headroomGreen, headroomBlue));
            // Rows above this fraction of the height are never visited, so they keep the source
            // pixels.
            double minimumY = (drop ? 0.17 : (star ? 0.164 : 0.255)) * height;
            for (int index = (int)minimumY * width * 4; index < pixels.Length; index += 4)
            {
                int blue = pixels[index], green = pixels[index + 1], red = pixels[index + 2];
                // Brightness is judged on the base photo's own hue channel: blue for the drop, red
                // for the ball and the star.
                int value = drop ? blue : red;
                // How far that hue channel rises above the others; a near-neutral highlight scores
                // close to zero.
                int colour = drop ? blue - Math.Max(red, green) :
                             (star ? red - blue : red - Math.Max(green, blue));
                // Skips transparent pixels and pixels with almost no colour. On the ball only,
                // yellowish pixels in the top 28% of rows, where green exceeds blue by more than
                // 0.35 of the colour score, are also left alone.
                if (pixels[index + 3] == 0 || colour <= 3 ||
                    (!drop && !star && index < height * 0.28 * width * 4 && green - blue > colour * 0.35))
                    continue;
                double chroma = colour / (double)Math.Max(1, value);
                // Coverage ramps from 0 to 1 over the chroma range 0.035 to 0.285, or 0.017 to
                // 0.197 for stars. Example: a ball pixel with chroma 0.16 gives 0.5, which the
                // smoothstep on the next line keeps at 0.5.
                double coverage = Math.Min(1, Math.Max(0, (chroma - (star ? 0.017 : 0.035)) /
                                                          (star ? 0.18 : 0.25)));
                coverage = coverage * coverage * (3 - 2 * coverage);
                int alpha = pixels[index + 3];
                if (metal != null)
                {
                    Color stop = metal[value];
                    // Measures how close the two other channels are to the main one, then squares
                    // it and scales by 0.52. When they equal it, green and blue move 52% of the
                    // way toward the stop's red, which pales the metal tone on near-neutral
                    // pixels.
                    double selective = (green + (drop ? red : blue)) / (2.0 * value);
                    selective *= selective * 0.52;
                    double stopRed = Linear[stop.R];
                    double stopGreen = Linear[stop.G] + selective * (stopRed - Linear[stop.G]);
                    double stopBlue = Linear[stop.B] + selective * (stopRed - Linear[stop.B]);
                    // Channels are premultiplied by alpha with rounding, to match the Pbgra32
                    // bitmap created below.
                    result[index] = (byte)((TintChannel(Linear[blue], stopBlue, coverage) * alpha + 127) / 255);
                    result[index + 1] = (byte)((TintChannel(Linear[green], stopGreen, coverage) * alpha + 127) / 255);
                    result[index + 2] = (byte)((TintChannel(Linear[red], stopRed, coverage) * alpha + 127) / 255);
                    continue;
                }
                double baseLuma = 0.2126 * Linear[red] + 0.7152 * Linear[green] + 0.0722 * Linear[blue];
                // At full luminance both curves leave the value unchanged. The star curve darkens
                // midtones (0.5 becomes 0.425), while the drop curve brightens them (0.2 becomes
                // 0.344).
                if (star)
                    baseLuma *= 0.7 + 0.3 * baseLuma;
                if (drop)
                    baseLuma *= 1.9 - 0.9 * baseLuma;
                // Sets how far the pixel moves from grey toward the full target hue: 0 gives a
                // grey of the same luminance, and 1 scales the target colour to that luminance.
                double channels = Math.Min(1, chroma * (star ? 3.1 : 1.36));
                // Keeps the brightest channel at or below 1. For ball-blue at base luminance 0.5,
                // channels is capped near 0.31, so blue becomes about 0.5 × (1 + 0.31 × 3.2) ≈
                // 1.0.
                if (maxHeadroom > 0 && baseLuma > 0)
                    channels = Math.Min(channels, (1 / baseLuma - 1) / maxHeadroom);
                // Because the luminance weights of the three headroom terms sum to zero, the
                // target luminance stays equal to baseLuma.
                result[index] = (byte)((TintChannel(Linear[blue],
                    baseLuma * (1 + channels * headroomBlue), coverage) * alpha + 127) / 255);
                result[index + 1] = (byte)((TintChannel(Linear[green],
                    baseLuma * (1 + channels * headroomGreen), coverage) * alpha + 127) / 255);
                result[index + 2] = (byte)((TintChannel(Linear[red],
                    baseLuma * (1 + channels * headroomRed), coverage) * alpha + 127) / 255);
            }
            var tinted = BitmapSource.Create(
                width, height, 96, 96, PixelFormats.Pbgra32, null, result, width * 4);
            // Freezing makes the bitmap immutable, so the cached instance can be shared across
            // threads.
            tinted.Freeze();
            return tinted;
        }

        /// <summary>
        /// Order of checks: CollectionArt ids first, then null, unknown ids and strands give null.
        /// Under the lock come the cache, the two separately drawn toppers, the sheet for the
        /// family, and finally tinting. CanTint is not consulted here.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource Picture(string id)
        {
            if (id != null && CollectionArt.Contains(id)) return CollectionArt.Picture(id);
            if (!Contains(id) || IsStrand(id)) return null;
            lock (Pictures)
            {
                BitmapSource cached;
                if (Pictures.TryGetValue(id, out cached)) return cached;
                if (id == "top-spire" || id == "top-snowflake")
                {
                    cached = TopperArt.Picture(id);
                    Pictures.Add(id, cached);
                    return cached;
                }
                string family = FamilyOf(id);
                if (Array.IndexOf(Toppers, family) >= 0)
                {
                    // A topper's family is the topper itself, so once the sheet is read, the cache
                    // lookup below returns it directly.
                    if (!Pictures.ContainsKey(Toppers[0]))
                        ReadSheet(Pictures, "star-toppers.png", Toppers, 0);
                }
                else
                {
                    int position = Array.IndexOf(OriginalPhotos, family);
                    if (position < 0) return null;
                    // Positions 0–2 come from the glass sheet and 3–5 from the keepsake sheet. The
                    // first id of each sheet marks that the sheet is already loaded.
                    int sheet = position < 3 ? 0 : 3;
                    if (!Pictures.ContainsKey(OriginalPhotos[sheet]))
                        ReadSheet(Pictures, sheet == 0 ? "glass-ornaments.png" :
                                  "keepsake-ornaments.png", OriginalPhotos, sheet);
                }
                // A hit here means id is itself a sheet slot; otherwise it is a coloured variant
                // made from its family's photo.
                if (Pictures.TryGetValue(id, out cached)) return cached;
                cached = TintGlass(Pictures[family], id, family);
                Pictures.Add(id, cached);
                return cached;
            }
        }
        /// <summary>
        /// Splits a sheet into three equal-width columns, crops each to its visible pixels and adds
        /// the crops to pictures under ids[first] to ids[first + 2]. Dictionary.Add throws if any
        /// of those ids is already present, which is why callers check the sheet's first id before
        /// calling.
        /// </summary>
        private static void ReadSheet(Dictionary<string, BitmapSource> pictures, string file,
                                      string[] ids, int first)
        {
            BitmapSource sheet;
            using (var stream = Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream("DesktopFir." + file))
            {
                // The resource name is the namespace prefix followed by the file name; a missing
                // resource throws FileNotFoundException with the file name.
                if (stream == null) throw new FileNotFoundException(AppLanguage.T("В сборке отсутствует изображение ") + file);
                // OnLoad decodes the whole image before the stream is disposed at the end of the
                // using block.
                var decoder = new PngBitmapDecoder(stream,
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var original = decoder.Frames[0];
                sheet = new FormatConvertedBitmap(original, PixelFormats.Pbgra32, null, 0);
                sheet.Freeze();
            }
            {
            int width = sheet.PixelWidth, height = sheet.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            sheet.CopyPixels(pixels, stride, 0);
            for (int part = 0; part < 3; part++)
            {
                // Integer division splits the width; for a width of 1000 the columns are 0–332,
                // 333–665 and 666–999.
                int left = part * width / 3, right = (part + 1) * width / 3;
                int minX = right, maxX = left - 1, minY = height, maxY = -1;
                for (int y = 0; y < height; y++)
                {
                    // Byte offset 3 of each 4-byte pixel is the alpha channel.
                    int alpha = y * stride + left * 4 + 3;
                    for (int x = left; x < right; x++, alpha += 4)
                        if (pixels[alpha] >= 18)
                        {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                }
                // A column with no pixel of alpha 18 or more leaves maxX below minX, and the sheet
                // is rejected with InvalidDataException.
                if (maxX < minX) throw new InvalidDataException(AppLanguage.T("Пустой образец в ") + file);
                // Pads the bounding box by 4 pixels but clamps it to its own column and to the
                // image, so neighbouring ornaments never leak into a crop.
                minX = Math.Max(left, minX - 4); minY = Math.Max(0, minY - 4);
                maxX = Math.Min(right - 1, maxX + 4); maxY = Math.Min(height - 1, maxY + 4);
                var crop = new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
                var picture = PackedImage.Crop(sheet, crop);
                pictures.Add(ids[first + part], picture);
            }
            }
        }
    }
}
