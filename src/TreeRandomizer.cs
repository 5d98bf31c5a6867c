/*
 * Builds a repeatable decorated-tree layout from a seed: a seeded Random picks one of five themes,
 * then ornaments are placed row by row along branch spans measured from the foliage's support
 * test, and a candidate is kept only if it has support, stays inside the picture and clears every
 * toy already placed. Two strands and a topper are added last. Because every choice comes from one
 * Random in a fixed order of draws, the same seed over the same foliage gives the same layout, and
 * reordering any draw changes every later result. Bounds fills a shared per-shape aspect cache on
 * first use.
 */
namespace DesktopFir
{
    using System; using System.Collections.Generic; using System.Windows; using System.Windows.Media; using System.Windows.Media.Imaging;
    /// <summary>Builds a deterministic tree layout from a seed: theme palette and ornament placement.</summary>
    internal static class TreeRandomizer
    {
        /// <summary>
        /// In each theme, Slots runs parallel to Shapes and picks the Palette entry (0 to 2) that
        /// tints that shape; LightSlot is likewise a Palette index.
        /// </summary>
        private static readonly Theme[] themes = { new Theme {
            Name = AppLanguage.T("Рубин и золото"), Topper = "top-gold", Light = "globes", Accent = "ribbon", LightSlot = 2,
            Palette = new[] { C(174, 35, 49), C(239, 194, 91), C(255, 218, 157) }, Shapes = new[] { "ball", "ball-gold", "drop-gold", "star", "bauble-scroll", "bauble-stripe", "eu-bow-velvet" }, Slots = new[] { 0, 1, 1, 1, 0, 1, 0 } }, new Theme {
            Name = AppLanguage.T("Серебряный иней"), Topper = "top-wire", Light = "lights", Accent = "beads", LightSlot = 2,
            Palette = new[] { C(51, 99, 201), C(232, 237, 245), C(210, 229, 255) }, Shapes = new[] { "ball-blue", "ball-silver", "drop-silver", "star-silver", "bauble-frost", "bauble-fern", "eu-snowflake-silver" }, Slots = new[] { 0, 1, 1, 1, 0, 0, 1 } }, new Theme {
            Name = AppLanguage.T("Лесное золото"), Topper = "top-gold", Light = "globes", Accent = "lights", LightSlot = 1,
            Palette = new[] { C(32, 143, 91), C(239, 194, 91), C(150, 107, 67) }, Shapes = new[] { "ball-green", "ball-gold", "drop-gold", "star", "bauble-lattice", "cone", "eu-bow-gold" }, Slots = new[] { 0, 1, 1, 1, 0, 2, 1 } }, new Theme {
            Name = AppLanguage.T("Рубин и серебро"), Topper = "top-ruby", Light = "globes", Accent = "beads", LightSlot = 2,
            Palette = new[] { C(174, 35, 49), C(232, 237, 245), C(255, 218, 157) }, Shapes = new[] { "ball", "ball-silver", "drop-ruby", "star-silver", "eu-heart", "eu-bow-velvet", "eu-snowflake-silver" }, Slots = new[] { 0, 1, 0, 1, 0, 0, 1 } }, new Theme {
                Name = AppLanguage.T("Тёплая классика"), Topper = "top-gold", Light = "retro", Accent = "beads", LightSlot = 0,
                Palette = new[] { C(239, 194, 91), C(189, 53, 40), C(150, 107, 67) }, Shapes = new[] { "ball-gold", "drop-gold", "star", "bauble-stripe", "cone", "mushroom" }, Slots = new[] { 0, 0, 0, 0, 2, 1 } } };
        /// <summary>
        /// Width-over-height of each shape's catalog picture, filled lazily by Bounds and kept for
        /// the life of the process.
        /// </summary>
        private static readonly Dictionary<string, double> aspect = new Dictionary<string, double>();
        private static Color C(byte r, byte g, byte b) { return Color.FromRgb(r, g, b); }

        /// <summary>Creates candidate positions from the live fir surface, then rejects overlapping toys.</summary>
        internal static Layout Create(FirLayers foliage, int seed)
        {
            if (foliage == null) throw new ArgumentNullException("foliage");
            Random random = new Random(seed);
            // The theme is the first value drawn, so the seed alone decides it.
            Theme theme = themes[random.Next(themes.Length)];
            // The palette is cloned so later edits to a layout cannot change the shared theme.
            Layout layout = new Layout { Name = theme.Name, Palette = (Color[])theme.Palette.Clone() };
            List<Rect> occupied = new List<Rect>();
            // Converts normalized heights into normalized widths in Bounds.
            double aspectRatio = (double)foliage.Composite.PixelWidth / foliage.Composite.PixelHeight;
            // More toys on the wide skirt rows; the crown just below the topper stays bare.
            double[] rows = { .21, .37, .49, .61, .76, .87 };
            // Toy counts per row, parallel to rows, for at most 21 toys in all.
            int[] counts = { 2, 3, 3, 4, 4, 5 };
            for (int row = 0; row < rows.Length; row++)
            {
                double left, right; BranchSpan(foliage, rows[row], out left, out right);
                for (int item = 0; item < counts[row]; item++)
                {
                    // Spreads toys evenly from 6% to 94% of the span; with three toys the
                    // fractions are .06, .50 and .94. The Max guard avoids dividing by zero if a
                    // row had a single toy.
                    double x = left + (right - left) * (.06 + .88 * item / Math.Max(1, counts[row] - 1));
                    // If all 28 attempts fail, this slot stays empty and the row simply has fewer
                    // toys.
                    for (int attempt = 0; attempt < 28; attempt++)
                    {
                        int assignment = random.Next(theme.Shapes.Length);
                        string shape = theme.Shapes[assignment];
                        // Jitters the target by up to ±.0225 horizontally and ±.013 vertically.
                        Point requested = new Point(x + (random.NextDouble() - .5) * .045, rows[row] + (random.NextDouble() - .5) * .026);
                        Point anchor;
                        if (!foliage.Support(requested, 0.026, out anchor)) continue; // no continuous base: candidate rejected, no fake toy.
                        // Dividing by SizeFactor cancels the same factor in Bounds, so a toy's
                        // height does not depend on its catalog size: 0.07275 × perspective ×
                        // plane factor × 0.84 to 1.04.
                        double scale = (0.84 + 0.20 * random.NextDouble()) / Catalog.SizeFactor(shape);
                        int plane = foliage.ResolveDepth(anchor, -1, 0.08);
                        Decoration candidate = new Decoration { Shape = shape, Anchor = anchor, Plane = plane, Scale = scale, Color = theme.Palette[theme.Slots[assignment]] };
                        if (Catalog.CanTint(shape)) candidate.Style = new OrnamentStyle { Tint = candidate.Color };
                        Rect bounds = Bounds(candidate, aspectRatio);
                        // Keep the toy inside the picture and clear of the topper area.
                        if (bounds.Left < .012 || bounds.Right > .988 || bounds.Top < .16 || bounds.Bottom > .975) continue;
                        // Only the test box is padded by .01 on each side; occupied keeps the
                        // unpadded box, which leaves a gap of about .01 between toys.
                        Rect guarded = bounds;
                        guarded.Inflate(.01, .01);
                        bool overlaps = false;
                        foreach (Rect existing in occupied) if (guarded.IntersectsWith(existing)) { overlaps = true; break; }
                        if (overlaps) continue;
                        // The first accepted candidate ends the attempts for this slot.
                        occupied.Add(bounds); layout.Items.Add(candidate); break;
                    }
                }
            }
            // A 12-piece light strand across y = .34, tinted from the theme's LightSlot.
            AddStrand(layout, foliage, theme.Light, theme.Palette[theme.LightSlot], .34, 12, random);
            // A ribbon takes palette slot 0 and beads take slot 1; any other accent reuses
            // LightSlot, so the theme with a "lights" accent uses slot 1.
            int accentSlot = theme.Accent == "ribbon" ? 0 : (theme.Accent == "beads" ? 1 : theme.LightSlot);
            // A ribbon strand has 3 pieces and any other strand has 16, placed lower at y = .71.
            AddStrand(layout, foliage, theme.Accent, theme.Palette[accentSlot], .71, theme.Accent == "ribbon" ? 3 : 16, random);
            string topper = theme.Topper;
            // The topper is added last at top centre on plane 2. It is tinted palette 0 for
            // "top-ruby", palette 1 for "top-wire", and otherwise a fixed gold.
            layout.Items.Add(new Decoration { Shape = topper, Anchor = new Point(.5, .035), Plane = 2, Scale = .88 + .08 * random.NextDouble(), Color = topper == "top-ruby" ? theme.Palette[0] : (topper == "top-wire" ? theme.Palette[1] : C(239, 194, 91)), Style = new OrnamentStyle { Tint = topper == "top-ruby" ? theme.Palette[0] : (topper == "top-wire" ? theme.Palette[1] : C(239, 194, 91)) }, Lit = false });
            return layout;
        }
        /// <summary>Finds horizontal branch extent by evaluating the same raster support used for placement.</summary>
        internal static void BranchSpan(FirLayers foliage, double y, out double left, out double right)
        {
            // Starting at the centre keeps .5 inside every span; if no sample has support, the
            // span collapses to .5..5.
            left = .5; right = .5;
            // Samples x from .01 to .99 in steps of .005 and widens the span with the supported
            // anchor X, not the sampled x.
            for (int step = 2; step < 199; step++)
            {
                double x = step / 200.0; Point ignored;
                if (foliage.Support(new Point(x, y), 0.008, out ignored)) { left = Math.Min(left, ignored.X); right = Math.Max(right, ignored.X); }
            }
        }
        private static void AddStrand(Layout layout, FirLayers foliage, string shape, Color color, double y, int pieces, Random random)
        {
            double left, right; BranchSpan(foliage, y, out left, out right);
            // The inset is the smaller of .018 and 3.5% of the span width; a span of .4 gives
            // .014.
            double inset = Math.Min(.018, (right - left) * .035);
            Point start; if (!foliage.Support(new Point(left + inset, y), 0.035, out start)) return; // rejected if the span is not continuous.
            // The end is probed .012 lower than the start, which gives the strand a slight
            // downward slope.
            Point end; if (!foliage.Support(new Point(right - inset, y + .012), 0.035, out end)) return;
            // Light strands draw in their catalog colour, while the tint still carries the theme
            // colour. Lamp brightness falls between .52 and .64.
            layout.Items.Add(new Decoration { Shape = shape, Color = Catalog.IsLightStrand(shape) ? Catalog.ColorOf(shape) : color, Style = new OrnamentStyle { Tint = color }, Anchor = start, End = end, Plane = 2, PieceCount = pieces, LampMode = "steady", LampBrightness = .52 + .12 * random.NextDouble() });
        }
        /// <summary>Returns the normalized image rectangle of a toy.</summary>
        internal static Rect Bounds(Decoration toy, double photoAspect)
        {
            double imageAspect; if (!aspect.TryGetValue(toy.Shape, out imageAspect)) { BitmapSource picture = Catalog.Picture(toy.Shape); imageAspect = (double)picture.PixelWidth / picture.PixelHeight; aspect.Add(toy.Shape, imageAspect); }
            // The plane factor is .78 + .11 × plane, giving 1.0 on plane 2 and .78 on plane 0.
            double height = 0.07275 * Catalog.SizeFactor(toy.Shape) * TreePerspective.ScaleAt(toy.Anchor) * (.78 + .11 * toy.Plane) * toy.Scale;
            // Divides by the photo's aspect so the box keeps the picture's shape in normalized
            // units; a square picture on a .75-aspect photo gets width = height / .75.
            double width = height * imageAspect / photoAspect;
            // The hanger point, given as fractions of the box, is placed exactly on the anchor.
            Point offset = CollectionArt.Hanger(toy.Shape);
            return new Rect(toy.Anchor.X - width * offset.X, toy.Anchor.Y - height * offset.Y, width, height);
        }
        internal sealed class Layout { internal string Name; internal Color[] Palette; internal readonly List<Decoration> Items = new List<Decoration>(); }
        private sealed class Theme { internal string Name, Topper, Light, Accent; internal string[] Shapes; internal int[] Slots; internal Color[] Palette; internal int LightSlot; }
    }
}
