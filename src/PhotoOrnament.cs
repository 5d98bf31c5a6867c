/*
 * Shows one ornament photograph, restyled and relit as the scene's light, canopy shade, foliage
 * colour and room darkness change. UpdateShading records the latest lighting inputs and ignores
 * repeats, and ApplyShading turns them into the displayed Source. Once a light has arrived, the
 * style, mirroring, reflection and ambient setters rerun ApplyShading. A solid body outline is
 * traced from the alpha of the material photograph, cached per bitmap in static weak tables, and
 * posed with a matrix that copies the element's placement. Rendering can swap in a topper glow and
 * adds reflection, garland and snow overlays; hit testing reads per-pixel alpha.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir
{
    // Each ornament body is its OWN image element, so it can be given a rotation
    // (RenderTransform) and the fir renders it at that angle.
    internal sealed class PhotoOrnament : Image
    {
        /// <summary>
        /// Scratch buffer for the single BGRA pixel that HitTestCore reads; it is reused on every
        /// hit test of this element.
        /// </summary>
        private readonly byte[] pixel = new byte[4];

        /// <summary>
        /// Last inputs passed to UpdateShading. They are compared to skip repeated calls and reused
        /// when a setter reshades without new light.
        /// </summary>
        private BitmapSource previousLight;
        private Point previousCenter;
        private string previousDirection;
        private double previousHeight;
        private double previousShadows;
        /// <summary>
        /// Starts at -1 so that a first call with plane 0 is not mistaken for a repeat.
        /// </summary>
        private int previousPlane = -1;
        private int previousFoliageVersion = -1;
        /// <summary>
        /// Glow currently drawn in place of the plain image, or null; only SetTopperLight sets it.
        /// </summary>
        private TopperGlow topper;
        // The finish we dress it in.
        private OrnamentStyle style;
        /// <summary>
        /// Last arguments to SetTopperLight, kept so SetStyle can rebuild the glow under a new
        /// style; topperPower stays within 0 to 1.
        /// </summary>
        private string topperShape;
        private bool topperOn;
        private double topperPower = 1;
        /// <summary>
        /// Unlit photograph captured before any light arrives, so a style is applied to the
        /// original rather than to an already styled Source.
        /// </summary>
        private BitmapSource previewSource;
        private BitmapSource treeSource;

        /// <summary>
        /// Foliage layers and anchor from the last UpdateShading, sampled by ApplyShading for the
        /// branch light colour.
        /// </summary>
        private FirLayers branchLayers;
        private Point previousAnchor;
        /// <summary>
        /// A catalog key, or "base:" followed by an article name for base materials.
        /// </summary>
        private string materialShape;
        /// <summary>
        /// Ribbon tint handed to BaseArt.ApplyStyle for base pictures; null when none was given.
        /// </summary>
        private Color? baseRibbonTint;

        private bool mirrored; // flipped left-right (stored mirrored image, flipped at paint time)
        /// <summary>
        /// Room light level given to SceneLighting.Dim as the final shading step.
        /// </summary>
        private double darkness;
        private bool environmentReflections = true;
        /// <summary>
        /// Per-instance wrapper around a shared cached silhouette, with its own pose transform;
        /// both are cleared when the material changes.
        /// </summary>
        private GeometryGroup opaqueBody;
        private MatrixTransform opaqueBodyPose;

        /// <summary>
        /// Passing the current value does nothing; otherwise the ornament reshades at once if light
        /// has arrived, or waits for UpdateShading.
        /// </summary>
        internal void SetEnvironmentReflections(bool enabled)
        {
            if (environmentReflections == enabled) return;
            environmentReflections = enabled;
            if (previousLight != null) ApplyShading();
        }

        // The room's light level, by which the shaded picture is dimmed.
        internal void SetAmbient(double value)
        {
            // Any exact change reshades, provided a light has already been received.
            if (darkness == value) return;
            darkness = value;
            if (previousLight != null) ApplyShading();
        }

        /// <summary>
        /// Drawn over the body in OnRender, stretched to the full render size.
        /// </summary>
        internal BitmapSource SceneReflection { get; set; }

        internal BitmapSource SnowExposureSource { get; set; }

        // What this ornament is made of.
        internal string MaterialShape { get { return materialShape; } }

        // The picture this surface is made of: normally the ornament's own photograph,
        // and for a base the same article drawn around this thread.
        internal BitmapSource Reflectance
        {
            get
            {
                // Tag may hold a Decoration, whose Legacy flag decides which photograph is used
                // below.
                var own = Tag as Decoration;
                // For base materials the article name is what follows the 5-character prefix, so
                // "base:x" gives "x".
                if (materialShape != null && materialShape.StartsWith("base:", StringComparison.Ordinal))
                {
                    var article = materialShape.Substring(5);
                    return BaseArt.ApplyStyle(article,
                        BaseArt.Picture(article),
                        style, baseRibbonTint);
                }
                // Catalog materials use their own material photograph unless the decoration is
                // legacy; otherwise the fallback order is the preview, then the last light, then
                // the current Source.
                var source = materialShape != null && Catalog.Contains(materialShape) &&
                    (own == null || !own.Legacy)
                    ? Relighting.MaterialPhoto(materialShape) // the photograph its finish was chosen for
                    : previewSource ?? previousLight ?? Source as BitmapSource;
                // The style is applied on top, so the result is styled but not lit.
                return style.Apply(source, materialShape);
            }
        }

        // The body flipped about its vertical centre.
        internal bool Mirrored { get { return mirrored; } }

        /// <summary>
        /// Maps a point to where it is painted after the flip; with Width 100, X 30 becomes 70.
        /// </summary>
        internal Point PaintedPoint(Point p)
        {
            return mirrored ? new Point(Width - p.X, p.Y) : p;
        }

        /// <summary>
        /// The pose is refreshed so OpaqueBody follows the flip, then the ornament reshades because
        /// MirrorLighting depends on the flag. It also repaints because OnRender applies the flip.
        /// </summary>
        internal void SetMirrored(bool value)
        {
            if (mirrored == value) return;
            mirrored = value;
            RefreshOpaqueBodyPose();
            if (previousLight != null) ApplyShading();
            InvalidateVisual();
        }

        /// <summary>
        /// The new shape reaches the picture on the next ApplyShading. Clearing the body makes the
        /// next OpaqueBody read trace it again.
        /// </summary>
        internal void SetMaterialShape(string shape)
        {
            if (materialShape == shape) return;
            materialShape = shape;
            // The solid body is traced from the material's photograph, so a new
            // material has it traced again.
            opaqueBody = null;
            opaqueBodyPose = null;
        }

        // The thread is the ornament: this picture belongs to a base, and the
        // style says what its articles amount to.
        internal void SetBaseMaterial(string shape, OrnamentStyle value)
        {
            SetBaseMaterial(shape, value, null);
        }

        /// <summary>
        /// Stores the prefixed shape, style and tint read by Reflectance; no reshade is started
        /// here.
        /// </summary>
        internal void SetBaseMaterial(string shape, OrnamentStyle value,
                                      Color? ribbonTint)
        {
            materialShape = "base:" + shape;
            style = value;
            baseRibbonTint = ribbonTint;
        }

        public PhotoOrnament()
        {
            // Fill stretches the bitmap over Width×Height, matching the unit-square coordinates
            // used by the silhouettes and the hit test.
            Stretch = Stretch.Fill;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        // A card that carries its own glow (a topper) says so.
        internal void SetTopperLight(string shape, bool enabled)
        { SetTopperLight(shape, enabled, 1); }

        internal void SetTopperLight(string shape, bool enabled, double power)
        {
            // Previous power, kept so a power change alone still triggers a repaint.
            var old = topperPower;
            topperShape = shape;
            topperOn = enabled;
            // Clamped into 0 to 1: 1.7 becomes 1 and -0.2 becomes 0.
            topperPower = Math.Max(0, Math.Min(1, power));
            // A glow exists only when enabled, with positive power, for a topper shape; it is
            // fetched with the current style, so a restyle yields another glow.
            var next = enabled && power > 0 && Catalog.IsTopper(shape)
                ? TopperGlow.Get(shape, style) : null;
            // The same glow object at the same power needs no repaint.
            if (next == topper && old == topperPower) return;
            topper = next;
            InvalidateVisual();
        }

        internal double EmissionPower { get { return topperPower; } }

        internal void SetStyle(OrnamentStyle value)
        {
            // An equal style is a no-op.
            if (style.Equals(value)) return;
            style = value;
            if (previousLight != null) ApplyShading();
            else
            {
                // Nothing has cast a shadow on this surface yet -- it is still
                // showing its source photograph -- so the finish is dressed off
                // that rather than waiting for the light to move.
                if (previewSource == null) previewSource = Source as BitmapSource;
                if (previewSource != null) Source = style.Apply(previewSource, materialShape);
            }
            // The glow depends on the style, so it is rebuilt with the stored topper arguments.
            if (topperShape != null) SetTopperLight(topperShape, topperOn, topperPower);
        }

        // Where this topper's emitter lies right now, in decoration coordinates.
        internal bool TryGetTopperEmission(out Point center, out double radius, out Color color)
        {
            // Outputs get defaults so every false return leaves them defined.
            center = new Point(); radius = 0; color = Colors.Transparent;
            // The negated comparisons also reject NaN, which is an unset size.
            if (topper == null || !(Width > 0) || !(Height > 0)) return false;
            var left = Canvas.GetLeft(this);
            var topArt = Canvas.GetTop(this);
            // Emission is only reported for an ornament with explicit Canvas placement.
            if (double.IsNaN(left) || double.IsNaN(topArt)) return false;
            // topper.Center is fractional: with Left 100, Width 40 and Center.X 0.5, the x value
            // is 120.
            center = new Point(left + Width * topper.Center.X,
                               topArt + Height * topper.Center.Y);
            // The radius is 1.35 times the larger side, so a 40×60 ornament gives 81.
            radius = Math.Max(Width, Height) * 1.35;
            color = topper.Color;
            return true;
        }

        internal void UpdateShading(BitmapSource lit, BitmapSource tree,
                                    Point center, double height, string direction,
                                    double shadows, FirLayers foliage, Point anchor, int plane)
        {
            // The lit bitmap is compared by reference, so a new bitmap object always reshades.
            // Height uses a 1e-6 tolerance; every other input must match exactly.
            if (ReferenceEquals(previousLight, lit) && previousCenter == center &&
                previousDirection == direction &&
                previousFoliageVersion == foliage.LightVersion &&
                previousAnchor == anchor &&
                Math.Abs(previousHeight - height) < 1e-6 && previousShadows == shadows && previousPlane == plane)
                return;
            previousLight = lit;
            previousCenter = center;
            previousHeight = height;
            previousDirection = direction;
            previousShadows = shadows;
            previousPlane = plane;
            // The foliage's LightVersion is recorded rather than the layers object, so relit
            // foliage counts as a change.
            previousFoliageVersion = foliage.LightVersion;
            treeSource = tree;
            branchLayers = foliage;
            previousAnchor = anchor;
            ApplyShading();
        }

        /// <summary>
        /// The order is mirror, style, canopy shade, optional branch light, then dim, so dimming
        /// scales the finished picture.
        /// </summary>
        private void ApplyShading()
        {
            // A mirrored body is painted flipped, so its lighting is recomputed through
            // MirrorLighting rather than reused.
            var onBody = mirrored
                ? Relighting.MirrorLighting(previousLight, materialShape, previousDirection,
                                            previousShadows)
                : previousLight;
            var styled = style.Apply(onBody, materialShape);
            var shaded = Relighting.ApplyCanopyShade(styled, treeSource,
                            previousCenter, previousHeight, previousDirection,
                            previousShadows, mirrored);
            // The golden bows take the foliage's light even when environment
            // reflections are off.
            var gold = materialShape == "eu-bow-gold" ||
                       materialShape == "eu-bow-velvet";
            // Branch light takes the foliage colour sampled at the anchor and plane, scaled by the
            // style's contrast.
            if (environmentReflections || gold)
                shaded = Relighting.ApplyBranchLight(shaded,
                    branchLayers.FoliageColor(previousAnchor, previousPlane), previousPlane,
                    materialShape, style.Contrast);
            Source = SceneLighting.Dim(shaded, darkness);
        }

        internal Geometry OpaqueBody
        {
            // Returns null for non-catalog, strand or topper shapes, and when neither the set size
            // nor the laid-out size is positive.
            get
            {
                if (!Catalog.Contains(materialShape) ||
                    Catalog.IsStrand(materialShape) ||
                    Catalog.IsTopper(materialShape)) return null;
                var w = Scene.IsFinite(Width) ? Width : ActualWidth;
                var h = Scene.IsFinite(Height) ? Height : ActualHeight;
                if (!(w > 0) || !(h > 0)) return null;
                // Built once per material. The silhouette itself is shared between ornaments
                // through static tables keyed by the article bitmap.
                if (opaqueBody == null)
                {
                    var article = Catalog.Picture(materialShape);
                    Geometry cachedBody;
                    // Balls get a single row-profile outline; other families get a rectangle-run
                    // silhouette with their hardware cut out.
                    if (Catalog.FamilyOf(materialShape) == "ball")
                    {
                        cachedBody = solidBallBodies.GetValue(article, BallBodySilhouette);
                    }
                    else
                    {
                        // The hardware is masked out of the body, so the solid is
                        // traced per hardware outline.
                        var hardware = OrnamentHardware.For(materialShape);
                        // With no hardware, Rect.Empty disables masking.
                        var mask = hardware == null ? Rect.Empty : hardware.HardwareBounds;
                        var masks = solidPhotoBodies.GetValue(article,
                            key => new BodyMasks());
                        // The table lookup returns one shared dictionary per bitmap, so adding to
                        // it is locked.
                        lock (masks.Shapes)
                            if (!masks.Shapes.TryGetValue(mask, out cachedBody))
                                masks.Shapes.Add(mask, cachedBody = PhotoBodySilhouette(article, mask));
                    }
                    opaqueBodyPose = new MatrixTransform();
                    opaqueBody = new GeometryGroup { Transform = opaqueBodyPose };
                    opaqueBody.Children.Add(cachedBody);
                }
                // The pose is refreshed on every read, so placement changes since the last read
                // are picked up.
                RefreshOpaqueBodyPose();
                return opaqueBody;
            }
        }

        /// <summary>
        /// Entries live only as long as their bitmap key is reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<BitmapSource, Geometry> solidBallBodies =
            new ConditionalWeakTable<BitmapSource, Geometry>();
        private static readonly ConditionalWeakTable<BitmapSource, BodyMasks> solidPhotoBodies =
            new ConditionalWeakTable<BitmapSource, BodyMasks>();

        /// <summary>
        /// Per bitmap, a map from hardware rectangle to the silhouette traced with that mask.
        /// </summary>
        private sealed class BodyMasks
        {
            internal readonly Dictionary<Rect, Geometry> Shapes = new Dictionary<Rect, Geometry>();
        }

        // The body geometry is separate from the element's own RenderTransform and
        // placement, so it is moved with those values explicitly.
        internal void RefreshOpaqueBodyPose()
        {
            // Does nothing until OpaqueBody has been built.
            if (opaqueBodyPose == null) return;
            var w = Scene.IsFinite(Width) ? Width : ActualWidth;
            var h = Scene.IsFinite(Height) ? Height : ActualHeight;
            if (!(w > 0) || !(h > 0)) return;
            var left = Canvas.GetLeft(this);
            var top = Canvas.GetTop(this);
            if (!Scene.IsFinite(left)) left = 0;
            if (!Scene.IsFinite(top)) top = 0;
            // The unit-square body is scaled to size, flipped about the centre if mirrored, and
            // moved so the transform origin sits at zero. The element's RenderTransform is
            // applied, then it is moved back and offset by the Canvas position. With w 40, h 60,
            // origin (0.5,0.5), no transform and left 100, corner (0,0) ends at (100,0).
            var originX = w * RenderTransformOrigin.X;
            var originY = h * RenderTransformOrigin.Y;
            var pose = Matrix.Identity;
            pose.Scale(w, h);
            if (mirrored) pose.ScaleAt(-1.0, 1.0, w * 0.5, 0.0);
            pose.Translate(-originX, -originY);
            if (RenderTransform != null) pose.Append(RenderTransform.Value);
            pose.Translate(originX + left, originY + top);
            // Assigning only on change avoids raising a change when nothing moved.
            if (opaqueBodyPose.Matrix != pose) opaqueBodyPose.Matrix = pose;
        }

        /// <summary>
        /// Each row from about a quarter down adds its first and last pixels with alpha at least
        /// 18. Left edges run down and right edges run back up to close one polygon in unit
        /// coordinates. Rows with no such pixel are skipped, and an image with none gives empty
        /// geometry.
        /// </summary>
        private static Geometry BallBodySilhouette(BitmapSource source)
        {
            var w = source.PixelWidth;
            var h = source.PixelHeight;
            var pixels = new byte[w * h * 4];
            new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0).CopyPixels(pixels, w * 4, 0);

            var left = new List<Point>();
            var right = new List<Point>();
            // Start below the top quarter, where the body begins.
            for (int y = (int)Math.Ceiling(h * 0.255); y < h; y++)
            {
                int a = 0;
                for (; a < w && pixels[4 * (y * w + a) + 3] < 18; a++) ;
                int b = w - 1;
                for (; b >= a && pixels[4 * (y * w + b) + 3] < 18; b--) ;
                if (b >= a)
                {
                    left.Add(new Point((double)a / w, (double)y / h));
                    // Right points use b+1 and y+1 so the outline covers the last pixel: column 99
                    // of w 100 maps to 1.0.
                    right.Add(new Point((b + 1.0) / w, (y + 1.0) / h));
                }
            }
            var geometry = new StreamGeometry();
            if (left.Count > 0)
                using (var c = geometry.Open())
                {
                    c.BeginFigure(left[0], true, true);
                    for (int i = 1; i < left.Count; i++) c.LineTo(left[i], true, false);
                    for (int i = right.Count - 1; i >= 0; i--) c.LineTo(right[i], true, false);
                }
            // Frozen so the one geometry can be shared by every ornament using this bitmap.
            geometry.Freeze();
            return geometry;
        }

        // The body this particular photograph prints, as a silhouette: maximal row
        // intervals of opaque pixels, joined down the rows into rectangles.
        private static Geometry PhotoBodySilhouette(BitmapSource source, Rect suspension)
        {
            // Runs of body pixels are keyed per row, and a run matching one in the row above keeps
            // its start row. Any open run not continued is closed as a rectangle. For example, a
            // run from 10 to 20 present on rows 5 to 8 closes at y 9, spanning 5/h to 9/h.
            var w = source.PixelWidth;
            var h = source.PixelHeight;
            var pixels = new byte[w * h * 4];
            new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0)
                .CopyPixels(pixels, w * 4, 0);
            var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
            var open = new Dictionary<long, int>();
            using (var c = geometry.Open())
                for (int y = 0; y <= h; y++)
                {
                    var runs = new Dictionary<long, int>();
                    if (y < h)
                    {
                        // A row belongs to the hardware when its centre falls within the
                        // suspension's vertical span, given as fractions of the height.
                        var hardwareRow = !suspension.IsEmpty &&
                            (y + 0.5) / h >= suspension.Top && (y + 0.5) / h <= suspension.Bottom;
                        for (int x = 0; x < w; )
                        {
                            while (x < w && !BodyPixel(pixels, x, y, w, hardwareRow, suspension)) x++;
                            int s = x;
                            while (x < w && BodyPixel(pixels, x, y, w, hardwareRow, suspension)) x++;
                            // The key packs the start column into the high 32 bits and the
                            // exclusive end column into the low bits.
                            if (s != x) runs.Add(((long)s << 32) | (uint)x,
                                                 open.TryGetValue(((long)s << 32) | (uint)x, out var top) ? top : y);
                        }
                    }
                    foreach (var r in open)
                        if (!runs.ContainsKey(r.Key))
                        {
                            var left = (double)(r.Key >> 32) / w;
                            var right = (double)(r.Key & 0xffffffffL) / w;
                            var ty = (double)r.Value / h;
                            var by = (double)y / h;
                            c.BeginFigure(new Point(left, ty), true, true);
                            c.LineTo(new Point(right, ty), true, false);
                            c.LineTo(new Point(right, by), true, false);
                            c.LineTo(new Point(left, by), true, false);
                        }
                    open = runs;
                }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Body pixels need alpha at least 18, and on hardware rows their centre must lie outside
        /// the suspension's horizontal span.
        /// </summary>
        private static bool BodyPixel(byte[] pixels, int x, int y, int w, bool hardwareRow, Rect suspension)
        {
            if (pixels[4 * (y * w + x) + 3] < 18) return false;
            var p = (x + 0.5) / w;
            return !hardwareRow || p < suspension.Left || p > suspension.Right;
        }

        protected override void OnRender(DrawingContext context)
        {
            // One flip wraps all the drawing, so the glow, reflection, garland and snow are
            // mirrored with the body; it is popped at the end.
            if (mirrored)
                context.PushTransform(new ScaleTransform(-1, 1, ActualWidth * 0.5, 0));
            var source = Source as BitmapSource;
            // A topper draws its glow in place of the base image.
            if (topper != null && source != null)
                topper.Draw(context, source, RenderSize, topperPower);
            else
                base.OnRender(context);
            // Over the body and its glow: the scene's reflection, then the garland
            // lights and the snow on it.
            if (SceneReflection != null)
                context.DrawImage(SceneReflection, new Rect(RenderSize));
            GarlandLighting.DrawOn(this, context);
            FirSnow.DrawOn(this, context);
            if (mirrored) context.Pop();
        }

        /// <summary>
        /// Points outside the rendered area miss. Non-alpha formats fall back to base hit testing,
        /// and otherwise a sampled alpha below 32 lets the click pass through.
        /// </summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters input)
        {
            // Anything without a real alpha is left hitting its own bounds.
            var source = Source as BitmapSource;
            var point = input.HitPoint;
            if (source == null || point.X < 0 || point.Y < 0 || point.X >= ActualWidth || point.Y >= ActualHeight)
                return null;
            if (source.Format != PixelFormats.Bgra32 && source.Format != PixelFormats.Pbgra32)
                return base.HitTestCore(input);
            // A mirrored point is mapped back to source pixels: with ActualWidth 50, PixelWidth
            // 100 and X 10, the sampled column is 80.
            int x = Math.Min(source.PixelWidth - 1, (int)((mirrored ? ActualWidth - point.X : point.X) / ActualWidth * source.PixelWidth));
            int y = (int)(point.Y / ActualHeight * source.PixelHeight);
            source.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            return pixel[3] < 32 ? null : new PointHitTestResult(this, point);
        }
    }
}
