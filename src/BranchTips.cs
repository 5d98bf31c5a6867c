/*
 * Builds per-layer maps of foliage edges and tips from tree bitmaps, keeps each ornament canvas's
 * opacity mask in step with its children, and supplies wind sway offsets and a canopy hit surface.
 * BranchTips reads the layer bitmaps into coverage arrays once, in its constructor. Bind must then
 * be called with a BranchMotion and the canvases; until then Refresh returns at once. Refresh
 * redraws a plane's mask only when its bounds or opaque geometries changed. BranchWind is a set of
 * pure functions that turn a strength and an eight-way direction into a small oscillating vector.
 * CanopyHitSurface answers hit tests from a downscaled canopy mask whose gaps and holes are
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {
    sealed class BranchTips {
        readonly int width, height;
        /// <summary>
        /// The per-plane arrays hold three entries, so Bind accepts at most three canvases.
        /// </summary>
        readonly WriteableBitmap[] opening = new WriteableBitmap[3];
        readonly DrawingBrush[] masks = new DrawingBrush[3];
        readonly FrameworkElement[] warped = new FrameworkElement[3];
        readonly Brush[] liveMasks = new Brush[3];
        readonly DrawingGroup[] drawings = new DrawingGroup[3];
        readonly Geometry[][] ribbons = new Geometry[3][];
        readonly Size[] ribbonSize = new Size[3];
        readonly Rect[] maskBounds = new Rect[3];
        /// <summary>
        /// childCounts and ribbonSize record what the last Refresh saw; Bounds compares against
        /// them to decide whether the cached mask bounds can be reused.
        /// </summary>
        readonly int[] childCounts = new int[3];
        readonly Size[] maskDeviceSizes = new Size[3];
        /// <summary>
        /// One byte per pixel for each layer, row-major at width by height, where a high value
        /// marks a pixel on a thin, bright edge of the foliage.
        /// </summary>
        readonly byte[][] coverage;
        Canvas[] ornaments;
        BranchMotion branches;

        public BranchTips(BitmapSource[] layers) {
            // The working height is capped at 848 pixels and the width follows the first layer's
            // aspect ratio; for example, a 1000x1600 layer gives height 848 and width 530. Every
            // later layer is resampled to this size.
            height = Math.Min(848, layers[0].PixelHeight);
            width = (int)Math.Round(height * (double)layers[0].PixelWidth / layers[0].PixelHeight);
            coverage = new byte[layers.Length][];
            for (int i = 0; i < layers.Length; i++) coverage[i] = ExtractEdges(Pixels(layers[i]));
        }
        byte[] Pixels(BitmapSource image) {
            if (image.PixelWidth != width || image.PixelHeight != height)
                image = new TransformedBitmap(image,
                    new ScaleTransform((double)width / image.PixelWidth, (double)height / image.PixelHeight));
            // The code after this reads bytes as B, G, R, A in premultiplied form, so every source
            // is converted to Pbgra32 first.
            if (image.Format != PixelFormats.Pbgra32)
                image = new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
            var pixels = new byte[width * height * 4];
            image.CopyPixels(pixels, width * 4, 0);
            return pixels;
        }
        byte[] ExtractEdges(byte[] pixels) {
            const int Radius = 6;
            // Both integral tables carry an extra zero row and column, so a box sum at the image
            // edge needs no bounds checks.
            int sumWidth = width + 1;
            var coverageIntegral = new int[sumWidth * (height + 1)];
            var greenIntegral = new int[coverageIntegral.Length];
            for (int row = 0; row < height; row++) {
                int rowCoverage = 0, rowGreen = 0;
                for (int x = 0; x < width; x++) {
                    int offset = (row * width + x) * 4;
                    int index = (row + 1) * sumWidth + x + 1;
                    rowCoverage += pixels[offset + 3];
                    rowGreen += pixels[offset + 1];
                    // Each entry adds the running sum of its row to the entry directly above, so
                    // it holds the total for every pixel above and to the left of it, inclusive.
                    coverageIntegral[index] = coverageIntegral[index - sumWidth] + rowCoverage;
                    greenIntegral[index] = greenIntegral[index - sumWidth] + rowGreen;
                }
            }
            var coverage = new byte[width * height];
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    int index = y * width + x;
                    int offset = index * 4;
                    int pixelAlpha = pixels[offset + 3];
                    // Pixels with alpha below 55 keep coverage 0. Because such a pixel always lies
                    // inside its own box, the alpha sum used below as a divisor is never zero.
                    if (pixelAlpha < 55) continue;
                    var x0 = Math.Max(0, x - Radius);
                    var x1 = Math.Min(width, x + Radius + 1);
                    var y0 = Math.Max(0, y - Radius);
                    var y1 = Math.Min(height, y + Radius + 1);
                    int alpha = Box(coverageIntegral, x0, x1, y0, y1);
                    // fill is the mean opacity over the clipped box, which is up to 13x13 pixels;
                    // it is low near the silhouette and at branch tips.
                    double fill = alpha / (255.0 * (x1 - x0) * (y1 - y0));
                    // Green is stored premultiplied, so dividing the green sum by the alpha sum
                    // gives the alpha-weighted mean of the straight green value.
                    double meanGreen = 255.0 * Box(greenIntegral, x0, x1, y0, y1) / alpha;
                    // structure measures how much brighter this pixel's unpremultiplied green is
                    // than its neighbourhood mean; it reaches 1 at 21 levels above the mean.
                    double structure = Math.Min(1, Math.Max(0, (255.0 * pixels[offset + 1] / pixelAlpha - meanGreen + 1) / 22));
                    double lowFill = Math.Min(1, Math.Max(0, (0.90 - fill) * 2.4));
                    // Smoothstep of lowFill: a fill of 0.9 or more gives 0, 0.4833 or less gives
                    // 1, and a fill of 0.5 gives lowFill 0.96 and weight about 0.995. Flat,
                    // non-bright pixels still keep 20% of that weight.
                    double interior = lowFill * lowFill * (3 - 2 * lowFill) * (0.20 + 0.80 * structure);
                    coverage[index] = (byte)Math.Round(pixelAlpha * interior);
                }
            }
            return coverage;
        }
        /// <summary>
        /// Inclusion-exclusion on the integral table gives the sum over columns x0 to x1-1 and rows
        /// y0 to y1-1.
        /// </summary>
        int Box(int[] table, int x0, int x1, int y0, int y1) {
            int sumWidth = width + 1;
            return table[y1 * sumWidth + x1] - table[y1 * sumWidth + x0]
                - table[y0 * sumWidth + x1] + table[y0 * sumWidth + x0];
        }

        /// <summary>
        /// Each plane's opening bitmap is filled before CreatePlane receives it. The live alpha
        /// masks are numbered from 3 upward, so plane 0 uses mask 3.
        /// </summary>
        public void Bind(BranchMotion branches, Canvas[] canvases) {
            ornaments = canvases;
            this.branches = branches;
            for (int plane = 0; plane < canvases.Length; plane++) {
                int capturedPlane = plane;
                opening[plane] = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                RefreshSurface(plane);
                warped[plane] = branches.CreatePlane(opening[plane]);
                var drawing = new DrawingGroup();
                drawings[plane] = drawing;
                liveMasks[plane] = branches.CreateAlphaMask(3 + plane);
                // With absolute units the brush maps the Viewbox, in unit drawing space, onto the
                // Viewport in canvas pixels. Refresh sets both from the same bounds, so the
                // drawing's unit square always covers the whole canvas.
                masks[plane] = new DrawingBrush(drawing) { ViewboxUnits = BrushMappingMode.Absolute,
                    ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
                // plane is copied so each handler refers to its own plane and not to the loop
                // variable.
                canvases[plane].SizeChanged += (_, __) => Fit(capturedPlane);
                Fit(plane);
            }
            Refresh();
        }

        /// <summary>
        /// Refreshes every plane, not only the one given.
        /// </summary>
        void Fit(int plane) {
            Refresh();
        }
        /// <summary>
        /// Converts the canvas size to device pixels through the composition target's transform,
        /// with scale 1 when the canvas has no presentation source or the scale is not a positive
        /// finite number. The alpha mask is resized only when the rounded-up size changes.
        /// </summary>
        void FitDeviceMask(int plane, Size logicalSize) {
            var source = PresentationSource.FromVisual(ornaments[plane]);
            var deviceMatrix = source == null || source.CompositionTarget == null
                ? Matrix.Identity : source.CompositionTarget.TransformToDevice;
            double scaleX = Math.Abs(deviceMatrix.M11), scaleY = Math.Abs(deviceMatrix.M22);
            if (!Scene.IsFinite(scaleX) || scaleX <= 0) scaleX = 1;
            if (!Scene.IsFinite(scaleY) || scaleY <= 0) scaleY = 1;
            var deviceSize = new Size(Math.Ceiling(logicalSize.Width * scaleX),
                Math.Ceiling(logicalSize.Height * scaleY));
            if (deviceSize == maskDeviceSizes[plane]) return;
            maskDeviceSizes[plane] = deviceSize;
            branches.SetAlphaMaskSize(3 + plane, deviceSize);
        }

        /// <summary>
        /// Returns the union of the canvas and every sized child's painted, transformed extent,
        /// normalised to canvas units, padded and snapped outward to an eighth. The previous bounds
        /// are kept while they still contain the new unpadded bounds and are at most twice the area
        /// of the new result, so small movements do not force a redraw.
        /// </summary>
        Rect Bounds(int plane, double w, double h) {
            var canvas = ornaments[plane];
            var bounds = new Rect(0, 0, w, h);
            foreach (FrameworkElement child in canvas.Children) {
                var width = Scene.IsFinite(child.Width) ? child.Width : child.ActualWidth;
                var height = Scene.IsFinite(child.Height) ? child.Height : child.ActualHeight;
                if (width <= 0 || height <= 0) continue;
                var local = new Rect(0, 0, width, height);
                // The child's layout box is widened by its descendant bounds so painting that
                // overflows the box still counts.
                var painted = VisualTreeHelper.GetDescendantBounds(child);
                if (!painted.IsEmpty && Finite(painted)) local.Union(painted);
                double left = Canvas.GetLeft(child), top = Canvas.GetTop(child);
                if (!Scene.IsFinite(left)) left = 0;
                if (!Scene.IsFinite(top)) top = 0;
                double originX = width * child.RenderTransformOrigin.X;
                double originY = height * child.RenderTransformOrigin.Y;
                // The render transform is applied about RenderTransformOrigin, then the child is
                // moved to its Canvas.Left and Canvas.Top, taken as 0 when unset.
                var transform = Matrix.Identity;
                transform.Translate(-originX, -originY);
                if (child.RenderTransform != null) transform.Append(child.RenderTransform.Value);
                transform.Translate(originX + left, originY + top);
                var placed = local;
                placed.Transform(transform);
                if (Finite(placed)) bounds.Union(placed);
            }
            bounds = new Rect(bounds.X / w, bounds.Y / h, bounds.Width / w, bounds.Height / h);
            var padded = bounds;
            // Padding is the larger of 4% and 8 pixels on each side. For an 800x600 canvas with no
            // overflow, the unit square becomes -0.04 to 1.04, which snaps to -0.125 to 1.125.
            padded.Inflate(Math.Max(0.04, 8.0 / w), Math.Max(0.04, 8.0 / h));
            const double q = 0.125;
            double left8 = Math.Floor(padded.Left / q) * q, top8 = Math.Floor(padded.Top / q) * q;
            var quantized = new Rect(left8, top8,
                Math.Ceiling(padded.Right / q) * q - left8, Math.Ceiling(padded.Bottom / q) * q - top8);
            var cached = maskBounds[plane];
            return cached.Width > 0 && cached.Height > 0 && childCounts[plane] == canvas.Children.Count
                && ribbonSize[plane] == new Size(w, h)
                && cached.Contains(bounds) && cached.Width * cached.Height <= quantized.Width * quantized.Height * 2
                ? cached : quantized;
        }

        static bool Finite(Rect bounds) {
            return Scene.IsFinite(bounds.X) && Scene.IsFinite(bounds.Y)
                && Scene.IsFinite(bounds.Width) && Scene.IsFinite(bounds.Height);
        }

        /// <summary>
        /// Fills the part of the mask bounds outside the unit square with white, so ornaments that
        /// extend past the canvas stay fully visible. The top and bottom strips span the full
        /// width, so the side strips only cover rows 0 to 1.
        /// </summary>
        static void WhiteBorder(DrawingContext dc, Rect bounds) {
            if (bounds.Top < 0)
                dc.DrawRectangle(Brushes.White, null, new Rect(bounds.Left, bounds.Top, bounds.Width, -bounds.Top));
            if (bounds.Bottom > 1)
                dc.DrawRectangle(Brushes.White, null, new Rect(bounds.Left, 1, bounds.Width, bounds.Bottom - 1));
            if (bounds.Left < 0)
                dc.DrawRectangle(Brushes.White, null, new Rect(bounds.Left, 0, -bounds.Left, 1));
            if (bounds.Right > 1)
                dc.DrawRectangle(Brushes.White, null, new Rect(1, 0, bounds.Right - 1, 1));
        }

        /// <summary>
        /// Rebuilds the mask drawing per plane: white outside the canvas, the live alpha mask over
        /// the canvas, and each child's opaque geometry in white on top.
        /// </summary>
        public void Refresh() {
            if (ornaments == null) return;
            for (int plane = 0; plane < ornaments.Length; plane++) {
                if (drawings[plane] == null) continue;
                bool visible = ornaments[plane].Children.Count != 0;
                warped[plane].Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                ornaments[plane].OpacityMask = visible ? masks[plane] : null;
                var ribbonList = new List<Geometry>();
                foreach (FrameworkElement child in ornaments[plane].Children) {
                    var art = child as StrandArt;
                    // A PhotoOrnament's body replaces any ribbon found for the same child.
                    var geometry = art == null ? null : art.OpaqueRibbon;
                    var photo = child as PhotoOrnament;
                    if (photo != null) geometry = photo.OpaqueBody;
                    if (geometry != null) ribbonList.Add(geometry);
                }
                var size = new Size(ornaments[plane].ActualWidth, ornaments[plane].ActualHeight);
                if (size.Width <= 0 || size.Height <= 0) continue;
                FitDeviceMask(plane, size);
                var bounds = Bounds(plane, size.Width, size.Height);
                // Bounds returns the cached rectangle itself when it reuses it, so equality here
                // means the bounds have not changed.
                bool boundsMatched = bounds == maskBounds[plane];
                var viewport = new Rect(bounds.X * size.Width, bounds.Y * size.Height,
                    bounds.Width * size.Width, bounds.Height * size.Height);
                // Each brush property is assigned only when its value differs, so an unchanged
                // value does not invalidate the brush.
                if (masks[plane].Viewport != viewport) masks[plane].Viewport = viewport;
                if (masks[plane].Viewbox != bounds) masks[plane].Viewbox = bounds;
                // The geometries match only if each one is the same object in the same order. The
                // canvas size must also be unchanged when there is at least one geometry, because
                // the geometries are scaled by that size.
                bool geometryMatched = ribbons[plane] != null && ribbons[plane].Length == ribbonList.Count
                    && (ribbonList.Count == 0 || size == ribbonSize[plane]);
                if (geometryMatched)
                    for (int i = 0; i < ribbonList.Count; i++)
                        if (!ReferenceEquals(ribbons[plane][i], ribbonList[i])) { geometryMatched = false; break; }
                // These are recorded before the early exit so the next call to Bounds compares
                // against the latest child count and size.
                childCounts[plane] = ornaments[plane].Children.Count;
                ribbonSize[plane] = size;
                if (geometryMatched && boundsMatched) continue;
                maskBounds[plane] = bounds;
                ribbons[plane] = ribbonList.ToArray();
                using (var dc = drawings[plane].Open()) {
                    WhiteBorder(dc, bounds);
                    dc.DrawRectangle(liveMasks[plane], null, new Rect(0, 0, 1, 1));
                    double sceneWidth = ornaments[plane].ActualWidth;
                    double sceneHeight = ornaments[plane].ActualHeight;
                    if (sceneWidth > 0 && sceneHeight > 0) {
                        // Ribbon geometry is in canvas pixels; scaling by the inverse canvas size
                        // puts it into the unit space of the live mask.
                        dc.PushTransform(new ScaleTransform(1 / sceneWidth, 1 / sceneHeight));
                        foreach (Geometry ribbon in ribbonList) dc.DrawGeometry(Brushes.White, null, ribbon);
                        dc.Pop();
                    }
                }
            }
        }

        /// <summary>
        /// Writes black pixels whose alpha is 255 minus coverage, so strong edges become
        /// transparent openings. Premultiplied black stays valid at any alpha.
        /// </summary>
        void RefreshSurface(int plane) {
            var pixels = new int[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (255 - coverage[plane][i]) << 24;
            opening[plane].WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        }
        public bool Covers(Point rest, int plane) {
            if (rest.X < 0 || rest.X >= 1 || rest.Y < 0 || rest.Y >= 1) return false;
            // The normalized point maps row-major into the coverage grid, and a point counts as
            // covered at coverage 190 or above.
            int x = (int)(rest.Y * height) * width + (int)(rest.X * width);
            return coverage[plane][x] >= 190;
        }
    }
    static class BranchWind {
        internal static double Strength(double value) {
            return Scene.IsFinite(value) ? Math.Max(0, Math.Min(1, value)) : 0;
        }
        internal static Vector Direction(double strength, int direction) {
            // Reduces the direction modulo 8 into 0 to 7, negatives included, then converts it to
            // 45-degree steps; for example, -1 becomes 7, which is 315 degrees.
            double angle = (((direction % 8) + 8) % 8) * Math.PI / 4;
            return Strength(strength) * new Vector(Math.Cos(angle), Math.Sin(angle));
        }
        internal static double Frequency(double strength) {
            double force = Strength(strength);
            // Sway frequency rises with the square of strength, from 0.12 at zero strength to 0.70
            // at full strength.
            return 0.12 + 0.58 * force * force;
        }
        internal static Vector Sample(Vector wind, double seconds, double phase, double branchLength) {
            // The phase angle is elapsed seconds times 2π times a frequency that depends on the
            // wind's own length.
            return SampleAtPhase(wind, seconds * 2 * Math.PI * Frequency(wind.Length), phase, branchLength);
        }
        internal static Vector SampleAtPhase(Vector wind, double angle, double phase, double branchLength) {
            double strength = Strength(wind.Length);
            // Near-zero or non-finite wind returns the zero vector and skips the division below.
            if (strength < 0.00001) return default(Vector);
            double sway = angle + phase;
            // The sway multiplier ranges from 0.30 to 1.00, so the offset never reverses against
            // the wind.
            double applied = 0.65 + 0.28 * Math.Sin(sway) + 0.07 * Math.Sin(sway * 2.13 + 0.6);
            // At full strength the base amplitude is 0.018. Branches shorter than 0.6 are damped
            // toward 65% of that, so a length of 0.3 gives 0.018 times 0.825.
            double amplitude = (0.008 * Math.Sqrt(strength) + 0.010 * strength)
                * (0.65 + 0.35 * Math.Min(1, branchLength / 0.6));
            // The offset always points along the wind, while its size comes only from the clamped
            // strength.
            return wind / Math.Max(0.00001, wind.Length) * (amplitude * applied);
        }
    }
    sealed class CanopyHitSurface : FrameworkElement {
        readonly int width, height;
        readonly bool[] canopy;
        readonly BitmapSource mask;
        public CanopyHitSurface(BitmapSource originalTree) {
            // The longest side is scaled down to at most 384 pixels and never scaled up.
            double scale = Math.Min(1, 384.0 / Math.Max(originalTree.PixelWidth, originalTree.PixelHeight));
            var scaledTree = new TransformedBitmap(originalTree, new ScaleTransform(scale, scale));
            var wpfBitmap = new FormatConvertedBitmap(scaledTree, PixelFormats.Pbgra32, null, 0);
            width = wpfBitmap.PixelWidth; height = wpfBitmap.PixelHeight;
            var pixels = new byte[width * height * 4];
            wpfBitmap.CopyPixels(pixels, width * 4, 0);
            canopy = new bool[width * height];
            // A pixel with alpha 18 or more marks itself and its eight neighbours as canopy, which
            // widens the foliage by one pixel.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (pixels[(y * width + x) * 4 + 3] >= 18)
                        for (int yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1); yy++)
                            for (int xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++)
                                canopy[yy * width + xx] = true;
            // Short horizontal gaps between foliage pixels count as foliage.
            for (int y = 0; y < height; y++) BridgeShortGaps(y);
            // Holes enclosed by foliage count as canopy too.
            FillInterior();
            Array.Clear(pixels, 0, pixels.Length);
            // Canopy pixels get alpha 1 and everything else stays fully transparent, so the
            // rendered mask is almost invisible.
            for (int i = 0; i < canopy.Length; i++) if (canopy[i]) pixels[i * 4 + 3] = 1;
            mask = BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Pbgra32, null, pixels, width * 4); mask.Freeze();
            // Nearest-neighbour scaling keeps the mask's pixel boundaries sharp when it is
            // stretched.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        }
        /// <summary>
        /// Fills each run of non-canopy pixels in the row that lies between two canopy pixels at
        /// most 5 apart, which bridges gaps of up to 4 pixels.
        /// </summary>
        void BridgeShortGaps(int y) {
            int start = -1, row = y * width;
            for (int x = 0; x < width; x++) {
                if (!canopy[row + x]) continue;
                if (start >= 0 && x - start <= 5)
                    for (int gap = start + 1; gap < x; gap++) canopy[row + gap] = true;
                start = x;
            }
        }
        /// <summary>
        /// Flood-fills non-canopy pixels in four directions, starting from the image border. Any
        /// pixel the fill does not reach, whether canopy or an enclosed hole, becomes canopy.
        /// </summary>
        void FillInterior() {
            bool[] outside = new bool[canopy.Length];
            var pending = new Queue<int>();
            for (int x = 0; x < width; x++) { Visit(x, outside, pending); Visit((height - 1) * width + x, outside, pending); }
            for (int y = 0; y < height; y++) { Visit(y * width, outside, pending); Visit(y * width + width - 1, outside, pending); }
            while (pending.Count > 0) { int p = pending.Dequeue(); if (p % width > 0) Visit(p - 1, outside, pending);
                if (p % width + 1 < width) Visit(p + 1, outside, pending); if (p >= width) Visit(p - width, outside, pending);
                if (p + width < canopy.Length) Visit(p + width, outside, pending); }
            for (int i = 0; i < canopy.Length; i++) canopy[i] = !outside[i];
        }
        /// <summary>
        /// Canopy pixels stop the fill, and the outside flag keeps a pixel from being queued twice.
        /// </summary>
        void Visit(int p, bool[] outside, Queue<int> pending) {
            if (canopy[p] || outside[p]) return;
            outside[p] = true; pending.Enqueue(p);
        }
        public bool ContainsAt(Point normalized) {
            // The negated comparisons also reject NaN coordinates.
            if (!(normalized.X >= 0) || !(normalized.X < 1) || !(normalized.Y >= 0) || !(normalized.Y < 1)) return false;
            return canopy[(int)(normalized.Y * height) * width + (int)(normalized.X * width)];
        }
        protected override HitTestResult HitTestCore(PointHitTestParameters input) {
            var point = input.HitPoint;
            // When the element has zero size the division gives infinity or NaN, which ContainsAt
            // rejects, so nothing is hit.
            return ContainsAt(new Point(point.X / ActualWidth, point.Y / ActualHeight))
                ? new PointHitTestResult(this, point) : null;
        }
        /// <summary>
        /// Draws the mask stretched across the element's render size.
        /// </summary>
        protected override void OnRender(DrawingContext dc) {
            dc.DrawImage(mask, new Rect(RenderSize));
        }
    }
}
