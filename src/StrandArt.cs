/*
 * Draws one garland (light string, bead string, retro bulbs or silk ribbon) as a WPF element
 * between two points, and exposes its lamps, snow ledges and hit area to the rest of the scene.
 * Setters store state, raise dirty flags and call InvalidateVisual. OnRender calls EnsureLayout,
 * which rebuilds the tree-relative canopy path, resamples foliage shading, sags the pixel path and
 * places the pieces, then paints with DrawRibbon or DrawString from cached processed bitmaps.
 * Static caches share lighting variants, lamp paints, shaded textures and hit masks across every
 * instance. A background timer feeds SetTwinkleTime, which retints retained brushes when it can
 * and otherwise forces a full redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Reflection;

namespace DesktopFir
{
    /// <summary>
    /// A self-drawing garland element. All geometry is rebuilt lazily inside EnsureLayout, so any
    /// code that reads pieces, path or distances must call EnsureLayout first, as PieceCount,
    /// AppendBulbs, GetSnowSupport and HitTestCore do.
    /// </summary>
    public sealed class StrandArt : FrameworkElement
    {
        /// <summary>
        /// Set by SetLighting when the light comes from the right. Illuminate flips lamp sprites
        /// horizontally for that direction, so HitTestCore mirrors the local X coordinate to keep
        /// the hit mask aligned with the drawn picture.
        /// </summary>
        private bool mirrorLamps;
        /// <summary>
        /// Process-wide cache of one relit sprite set. Every strand asking for the same direction
        /// and quantized depth receives this same object, which lets SetLighting skip work through
        /// a reference comparison.
        /// </summary>
        private static Details lastLighting;
        /// <summary>
        /// Direction key that lastLighting was built for. It is compared together with lastLevel
        /// before any rebuild.
        /// </summary>
        private static string lastDirection;
        /// <summary>
        /// Shadow depth quantized to 0..20, the second key for lastLighting.
        /// </summary>
        private static int lastLevel;
        /// <summary>
        /// Sprite set used for drawing. It starts as the unlit Original set and is swapped by
        /// SetLighting; styledPhotos is keyed by these bitmaps, so the two are cleared together.
        /// </summary>
        private Details photos = Original;
        private readonly string kind;
        private Point start;
        private Point end;
        /// <summary>
        /// Horizontal sway factor kept within -0.30..0.30 by SetSwing. It shifts the sag sideways
        /// in GravityBend and adds up to 18 degrees of lamp tilt.
        /// </summary>
        private double swing;
        private double detailScale = 1;
        /// <summary>
        /// Zero means the piece count follows the strand length; any positive value fixes the count
        /// regardless of length.
        /// </summary>
        private int pinnedCount;
        /// <summary>
        /// Pixel polyline of the sagging strand. Its first and last points are always exactly start
        /// and end.
        /// </summary>
        private Point[] path = new Point[0];
        /// <summary>
        /// Cumulative pixel length at each path point, ascending from 0, used for binary searches
        /// in AtDistance.
        /// </summary>
        private double[] distances = new double[0];
        /// <summary>
        /// Laid-out lamps or beads. For ribbons only the length of this array matters, because
        /// ribbon layout returns before filling it.
        /// </summary>
        private Piece[] pieces = new Piece[0];
        /// <summary>
        /// Endpoints in tree-normalized coordinates; they only take effect once SetCanopySpan has
        /// allocated canopyPath.
        /// </summary>
        private Point canopyStart;
        private Point canopyEnd;
        /// <summary>
        /// 33 samples of the strand shape in tree-normalized space. Null means the strand is
        /// free-hanging and every canopy-based adjustment is skipped.
        /// </summary>
        private Point[] canopyPath;
        /// <summary>
        /// Cumulative aspect-corrected length along canopyPath, with X stretched by canopyAspect.
        /// </summary>
        private double[] canopyDistances;
        /// <summary>
        /// Cumulative length with each segment divided by the perspective scale at its midpoint, so
        /// stretches drawn smaller count for more.
        /// </summary>
        private double[] canopyMaterial;
        /// <summary>
        /// Extra downward offset per canopy sample as a fraction of height, zero at both ends.
        /// </summary>
        private double[] coneDrop;
        /// <summary>
        /// Viewport aspect the canopy path was last built for; a change larger than 1e-5 triggers a
        /// rebuild.
        /// </summary>
        private double canopyAspect;
        private bool canopyDirty;
        /// <summary>
        /// Incremented on every canopy rebuild so the ribbon sample cache can tell it is stale.
        /// </summary>
        private int canopyPathVersion;
        /// <summary>
        /// 257 perspective scale samples evenly spaced by canopy arc length, read by Perspective.
        /// </summary>
        private double[] canopyScale;
        /// <summary>
        /// Perspective factor at each path point, used to widen or narrow the wire outline.
        /// </summary>
        private double[] wireScales = new double[0];
        /// <summary>
        /// Detail unit used by the last layout. A change alone forces a new layout even when no
        /// dirty flag is set.
        /// </summary>
        private double lastUnit;
        private bool layoutDirty = true;
        /// <summary>
        /// Foliage lighting source. When null, no shading is applied and wires use flat brushes.
        /// </summary>
        private FirLayers canopyLight;
        private double shadowDepth;
        private bool shadeDirty;
        /// <summary>
        /// Starts at -1 so the first comparison with the foliage version forces a sample.
        /// </summary>
        private int sampledFoliageVersion = -1;
        /// <summary>
        /// 33 shade steps along the strand, each between 0 and 8, read through ShadeAt.
        /// </summary>
        private double[] shadeLevels;
        /// <summary>
        /// Depth plane 0..2; the larger the plane, the larger the perspective factor and the less
        /// shading.
        /// </summary>
        private int plane = 2;
        private double twinkleTime;
        private bool snowy;
        private double brightness = 1;
        private Color lampColor;
        private bool customTint;
        private string lightMode;
        /// <summary>
        /// Offset added to each piece index before asking GarlandModes for power, so adjoining
        /// strands can continue one chase sequence.
        /// </summary>
        private int sequenceStart;
        /// <summary>
        /// Ambient darkness passed to SceneLighting and to the lamp glass baking.
        /// </summary>
        private double darkness;
        /// <summary>
        /// 75 ms ticker that advances twinkle time while the strand is shown and animated;
        /// UpdateDemo starts and stops it.
        /// </summary>
        private readonly DispatcherTimer demoTimer = new DispatcherTimer(DispatcherPriority.Background);
        /// <summary>
        /// Detached copy used by AppendRestBulbsAt so bulbs can be computed for another time
        /// without touching this instance's state or caches.
        /// </summary>
        private StrandArt restLightProbe;
        private OrnamentStyle materialStyle;
        /// <summary>
        /// Per-source cache of Material results. It is cleared whenever the style or the sprite set
        /// changes.
        /// </summary>
        private readonly Dictionary<BitmapSource, BitmapSource> styledPhotos =
            new Dictionary<BitmapSource, BitmapSource>();
        /// <summary>
        /// Filled wire outline. Setting it to null is the signal for DrawString to rebuild the wire
        /// geometry and brushes.
        /// </summary>
        private StreamGeometry jacket;
        /// <summary>
        /// Narrower outline shifted toward wireSide, painted with wireShade as the shadowed side of
        /// the cord.
        /// </summary>
        private StreamGeometry wireEdge;
        private StreamGeometry twists;
        private Brush wireMaterial;
        private Brush twistMaterial;
        private Brush wireShade = FrozenBrush(Color.FromArgb(80, 14, 16, 13));
        /// <summary>
        /// Direction of the shadow offset on the wire, derived from the lighting direction.
        /// </summary>
        private Vector wireSide = new Vector(0.8, 0.6);
        /// <summary>
        /// Retained per-lamp brushes. Keeping the same objects between renders lets twinkling
        /// change their opacity without redrawing the element.
        /// </summary>
        private LampBrushPair[] lampBrushes = new LampBrushPair[0];
        /// <summary>
        /// Reused rotation-and-translation transforms, one per piece, updated in place only when
        /// the matrix changes.
        /// </summary>
        private MatrixTransform[] lampTransforms = new MatrixTransform[0];
        /// <summary>
        /// True only after a full DrawString in pulse mode has bound every retained brush, which
        /// TryPulseBrushes requires.
        /// </summary>
        private bool pulseBrushesReady;
        /// <summary>
        /// Count of animation frames served by retuning brush opacities only.
        /// </summary>
        internal long PulseBrushUpdates;
        /// <summary>
        /// Count of animation frames that needed a full InvalidateVisual.
        /// </summary>
        internal long PulseVisualInvalidations;
        internal long StrandRenderCount;
        /// <summary>
        /// When true, the ribbon narrows to a point over its first reach; the next field does the
        /// same for the end.
        /// </summary>
        private bool taperStart = true;
        private bool taperEnd = true;
        /// <summary>
        /// Cached ribbon outline returned by OpaqueRibbon, cleared on every relayout.
        /// </summary>
        private Geometry opaqueRibbon;
        /// <summary>
        /// Arc fraction at each strip boundary (strips + 1 entries), from equal material steps.
        /// </summary>
        private double[] ribbonArcs = new double[0];
        /// <summary>
        /// Arc fraction at each strip's middle, used for shade lookup.
        /// </summary>
        private double[] ribbonCenters = new double[0];
        /// <summary>
        /// Perspective factor at each strip's middle, scaling the ribbon width.
        /// </summary>
        private double[] ribbonScales = new double[0];
        /// <summary>
        /// Canopy version the ribbon samples were built for; -1 forces the first build.
        /// </summary>
        private int ribbonPathVersion = -1;
        private int ribbonPlane = -1;
        /// <summary>
        /// Pixel positions of the strip boundaries on the current path.
        /// </summary>
        private Point[] ribbonPose = new Point[0];
        private MatrixTransform[] ribbonTransforms = new MatrixTransform[0];
        private bool ribbonPoseReady;
        /// <summary>
        /// Arc length over which the ribbon start tapers, limited to 0.01..40% of the total.
        /// </summary>
        private double ribbonFirstReach;
        private double ribbonLastReach;

        /// <summary>
        /// The timer runs only when the element is loaded, visible and actually twinkling, and not
        /// when its Tag holds a Decoration.
        /// </summary>
        private void UpdateDemo()
        {
            // Any change to these conditions must be followed by a call here; Loaded, Unloaded,
            // IsVisibleChanged and the light setters do so.
            if (IsLoaded && IsVisible && Twinkles && !(Tag is Decoration))
                demoTimer.Start();
            else
                demoTimer.Stop();
        }

        internal void SetLightMode(string value)
        {
            // The mode is normalized per kind before comparing, so two spellings of the same mode
            // cause no redraw.
            string normalized = GarlandModes.Normalize(kind, value);
            if (lightMode == normalized)
                return;

            // The timer state depends on the mode through Twinkles, so it is refreshed before
            // repainting.
            lightMode = normalized;
            UpdateDemo();
            InvalidateVisual();
        }

        internal void SetSequenceStart(int value)
        {
            if (sequenceStart == value)
                return;

            sequenceStart = value;
            InvalidateVisual();
        }

        internal void SetAmbient(double value)
        {
            // Exact equality check; any different value, however small, redraws.
            if (darkness == value)
                return;

            darkness = value;
            InvalidateVisual();
        }
        internal void SetStyle(OrnamentStyle style)
        {
            // An equal style keeps every cache; otherwise styled bitmaps and the wire geometry are
            // discarded, because both depend on the style.
            if (materialStyle.Equals(style))
                return;

            materialStyle = style;
            styledPhotos.Clear();
            jacket = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Returns the style-processed version of a sprite, computing it once per source and
        /// storing it in styledPhotos.
        /// </summary>
        private BitmapSource Material(BitmapSource source)
        {
            if (!styledPhotos.TryGetValue(source, out BitmapSource styled))
            {
                OrnamentStyle localStyle = materialStyle;
                // For light strands the tint is removed from the style and from its basis, so lamp
                // color comes only from the emission path in EmittedColor.
                if (Catalog.IsLightStrand(kind))
                {
                    localStyle.Tint = null;
                    if (localStyle.Basis != null)
                    {
                        OrnamentStyle basis = localStyle.Basis.Value;
                        basis.Tint = null;
                        // A basis left at its default after clearing the tint is dropped entirely.
                        localStyle.Basis = basis.IsDefault ? null : new OrnamentBasis(basis);
                    }
                }

                styled = localStyle.Apply(source);
                if (Catalog.IsLightStrand(kind))
                {
                    // When the source is one of the current lamp sprites, its index selects the
                    // mounting-line shape used by GlassMaterial, which keeps the style only on the
                    // glass part.
                    int lamp = Array.IndexOf(photos.Lamps, source);
                    if (lamp >= 0)
                        styled = LampPaint.GlassMaterial(source, styled, lamp);
                }

                styledPhotos.Add(source, styled);
            }

            return styled;
        }

        /// <summary>
        /// Darkness is applied on top of the cached style result, so changing darkness does not
        /// clear styledPhotos.
        /// </summary>
        private BitmapSource StyledMaterial(BitmapSource source) =>
            SceneLighting.Dim(Material(source), darkness);

        private bool IsDew => kind == "lights" || kind == "lights-multicolor";

        /// <summary>
        /// Picks the light color for a piece. Multicolor strings cycle through MulticolorLights by
        /// piece index (piece 7 gives 7 % 5 = 2, the green entry), retro bulbs use their sprite's
        /// color, and everything else or any custom tint uses lampColor.
        /// </summary>
        private Color EmittedColor(int sprite, int pieceIndex)
        {
            Color source = kind == "lights-multicolor" && !customTint ?
                                MulticolorLights[pieceIndex % MulticolorLights.Length] :
                                kind == "retro" && !customTint ? LightColors[sprite] : lampColor;
            Color styled = materialStyle.EmissionColor(source);
            // The styled color is then modulated by the current mode and twinkle time.
            return GarlandModes.Color(styled, GarlandModes.Normalize(kind, lightMode), twinkleTime);
        }

        internal Point Start => start;
        internal Point End => end;
        /// <summary>
        /// Zero brightness turns the strand into a dark decoration: no bulbs, halos or twinkle
        /// timer.
        /// </summary>
        internal bool EmitsLight => brightness > 0 && Catalog.IsLightStrand(kind);
        internal bool Twinkles =>
            EmitsLight && GarlandModes.Normalize(kind, lightMode) != "steady";

        /// <summary>
        /// Brightness is clamped to 0..1, alpha is dropped from the color, and NaN levels are
        /// ignored.
        /// </summary>
        public void SetLampStyle(double level, Color color)
        {
            if (double.IsNaN(level))
                return;

            level = Math.Max(0, Math.Min(1, level));
            Color normalized = Color.FromRgb(color.R, color.G, color.B);
            if (brightness == level && lampColor == normalized)
                return;

            brightness = level;
            lampColor = normalized;
            // The tint counts as custom only when the color differs from the catalog default for
            // the kind; this also decides which LampPaint cache is used.
            customTint = normalized != Catalog.ColorOf(kind);
            UpdateDemo();
            InvalidateVisual();
        }

        internal void SetSnowy(bool value)
        {
            if (snowy == value)
                return;
            snowy = value;
            InvalidateVisual();
        }

        /// <summary>
        /// The comparison uses the raw index before clamping, so an out-of-range value such as 5 is
        /// stored as 2.
        /// </summary>
        public void SetPlane(int index)
        {
            if (plane == index)
                return;
            plane = Math.Max(0, Math.Min(2, index));
            // The plane changes both shading strength and perspective, so shade and layout are
            // both marked dirty.
            shadeDirty = true;
            layoutDirty = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Stores the foliage and clamps shadow depth to 0..1. There is no equality check, so each
        /// call forces a resample and a wire rebuild.
        /// </summary>
        internal void SetCanopyLight(FirLayers foliage, double shadows)
        {
            canopyLight = foliage;
            shadowDepth = Math.Max(0, Math.Min(1, shadows));
            shadeDirty = true;
            jacket = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Reads an integer shade 0..8 for a position along the strand by linear interpolation
        /// between neighbouring samples. Fraction 0.5 lands on sample 16; fraction 1 gives position
        /// 32 with the index clamped to 31 and weight 1, returning sample 32. With no shading data
        /// it returns 0.
        /// </summary>
        private int ShadeAt(double fraction)
        {
            if (shadeLevels == null || canopyLight == null)
                return 0;

            double position = Math.Max(0, Math.Min(1, fraction)) * (shadeLevels.Length - 1);
            int index = Math.Min((int)position, shadeLevels.Length - 2);
            return (int)Math.Round(shadeLevels[index] + (shadeLevels[index + 1] -
                shadeLevels[index]) * (position - index));
        }

        /// <summary>
        /// Recomputes shadeLevels from the foliage and clears the wire brushes and jacket so they
        /// pick up the new shading. It records the foliage version first, so EnsureLayout will not
        /// resample until that version changes.
        /// </summary>
        private void SampleCanopyLight()
        {
            shadeDirty = false;
            wireMaterial = null;
            twistMaterial = null;
            jacket = null;
            if (canopyLight == null || canopyPath == null)
                return;
            sampledFoliageVersion = canopyLight.LightVersion;
            if (shadeLevels == null)
                shadeLevels = new double[33];

            // Ribbons get one uniform level; for example shadow depth 1 on plane 0 gives 8 × 1 × 2
            // × 0.05 = 0.8, which ShadeAt rounds to 1.
            if (kind == "ribbon")
            {
                double turned = 8 * shadowDepth * (2 - plane) * 0.05;
                for (int index = 0; index < shadeLevels.Length; index++)
                    shadeLevels[index] = turned;
                return;
            }

            double total = canopyDistances[canopyDistances.Length - 1];
            for (int index = 0; index < shadeLevels.Length; index++)
            {
                // Each of the 33 samples reads the foliage color at an equal arc-length step along
                // the canopy path.
                Point point = AtDistance(canopyPath, canopyDistances, total * index /
                    (shadeLevels.Length - 1));
                Color color = canopyLight.FoliageColor(point, plane);
                // Luminance uses the Rec. 709 weights on 0..255 values.
                double luminance = 0.213 * color.R + 0.715 * color.G + 0.072 * color.B;
                // Exposure is 1 for foliage at or below luminance 4, falls linearly, and reaches 0
                // at luminance 118 and above.
                double exposure = Math.Max(0, Math.Min(1, (118 - luminance) / 114.0));
                // For example, depth 1, exposure 1 and plane 0 give 8 × min(1, 1 × (0.9 + 0.1)) =
                // 8, the deepest shade.
                shadeLevels[index] = 8 * Math.Min(1, (0.15 + 0.85 * shadowDepth) *
                    (exposure * 0.9 + (2 - plane) * 0.05));
            }
        }

        /// <summary>
        /// Returns a darkened copy of a sprite for shade 1..8, cached per source and shade, with
        /// separate slots for luminous lamps. Shade 0 returns the source unchanged.
        /// </summary>
        private static BitmapSource ShadeMaterial(BitmapSource source, int shade, bool luminous)
        {
            if (shade == 0)
                return source;

            // The weak table ties the 18 cached variants to the source bitmap's lifetime; slot
            // shade + 9 holds the luminous version.
            BitmapSource[] values = LocalTextures.GetValue(source, key => new BitmapSource[18]);
            int valueIndex = shade + (luminous ? 9 : 0);
            if (values[valueIndex] != null)
                return values[valueIndex];
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            byte[] pixels = new byte[width * height * 4];
            new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0)
                .CopyPixels(pixels, width * 4, 0);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int index = 4 * (y * width + x);
                    int alpha = pixels[index + 3];
                    if (alpha == 0)
                        continue;

                    // Pixels are premultiplied, so dividing the brightest channel by alpha
                    // recovers the unpremultiplied brightness.
                    double paintValue = Math.Max(pixels[index], Math.Max(pixels[index + 1],
                        pixels[index + 2])) / (double)alpha;
                    // Highlights above 0.70 brightness resist shading by up to 48%.
                    double highlight = Math.Max(0, Math.Min(1, (paintValue - 0.70) / 0.30)) * 0.48;
                    // On luminous lamps, rows below the top 28% (the glass) are protected more
                    // strongly, up to not darkening at all.
                    if (luminous && y > 0.28 * height)
                        highlight = Math.Max(highlight, Math.Min(1, paintValue * 1.30));
                    // With shade 8 and no highlight, the surface factor is 1 - 8 × 0.105 = 0.16.
                    // Alpha is untouched, so scaling the channels down keeps the pixels valid
                    // premultiplied values.
                    double surface = 1 - shade * 0.105 * (1 - highlight);
                    for (int channel = 0; channel < 3; channel++)
                        pixels[index + channel] = (byte)(pixels[index + channel] * surface + 0.5);
                }

            BitmapSource shaded = BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Pbgra32, null, pixels, width * 4);
            shaded.Freeze();
            values[valueIndex] = shaded;
            return shaded;
        }

        /// <summary>
        /// Advances the animation clock. It is ignored while the strand is not twinkling or when
        /// the time is unchanged.
        /// </summary>
        internal void SetTwinkleTime(double seconds)
        {
            if (!Twinkles || seconds == twinkleTime)
                return;

            twinkleTime = seconds;
            // When the retained brushes can take the new opacities directly, no redraw is
            // requested.
            if (TryPulseBrushes())
                return;
            PulseVisualInvalidations++;
            InvalidateVisual();
        }

        /// <summary>
        /// Brightness scaled by the mode's power curve at the current time for this piece's
        /// position in the sequence.
        /// </summary>
        private double Power(int index) => brightness *
            GarlandModes.Power(GarlandModes.Normalize(kind, lightMode), twinkleTime,
                               sequenceStart + index);

        /// <summary>
        /// Reading the count runs layout first, so it reflects the current size and endpoints.
        /// </summary>
        public int PieceCount
        {
            get
            {
                EnsureLayout();
                return pinnedCount > 0 ? pinnedCount : pieces.Length;
            }
        }

        /// <summary>
        /// Nominal spacing in pixels between pieces of each kind at detail unit 1.
        /// </summary>
        private static double Spacing(string type)
        {
            switch (type)
            {
                case "ribbon": return 88;
                case "beads": return 9.5;
                case "lights": return 12;
                case "lights-multicolor": return 12;
                case "retro": return 22;
                default: return 26;
            }
        }

        /// <summary>
        /// Suggests a piece count from a normalized span on a tree of the given aspect. The X
        /// extent is stretched by the aspect and the length measured against a 475-pixel reference;
        /// for example beads spanning 0.2 horizontally at aspect 1 give 0.2 × 475 / 9.5 = 10. The
        /// result is limited to 1..60 for ribbons and 1..512 otherwise.
        /// </summary>
        public static int RecommendedCount(string kind, Point normalizedStart,
                                           Point normalizedEnd, double treeAspect)
        {
            Vector span = normalizedEnd - normalizedStart;
            span.X *= treeAspect;
            return Math.Max(1, Math.Min(kind == "ribbon" ? 60 : 512,
                (int)Math.Round(span.Length * 475 / Spacing(kind))));
        }

        public void SetPieceCount(int count)
        {
            // The same limits as RecommendedCount apply, and the equality check runs after
            // clamping.
            int normalized = Math.Max(1, Math.Min(kind == "ribbon" ? 60 : 512, count));
            if (normalized == pinnedCount)
                return;
            pinnedCount = normalized;
            layoutDirty = true;
            InvalidateVisual();
        }

        /// <summary>
        /// One light source handed to the scene, in this element's pixel coordinates.
        /// </summary>
        internal struct Bulb
        {
            public Point Position;
            public Color Color;
            public double Radius;
            public double Fraction;
            public double Intensity;
        }

        /// <summary>
        /// Adds one bulb per piece when the strand emits light. The glow radius is widened per kind
        /// and the intensity combines the animated power with the piece's crowding exposure.
        /// </summary>
        internal void AppendBulbs(List<Bulb> output)
        {
            if (!EmitsLight)
                return;

            EnsureLayout();
            for (int index = 0; index < pieces.Length; index++)
            {
                Piece piece = pieces[index];
                Color color = EmittedColor(piece.Sprite, index);
                output.Add(new Bulb
                {
                    Position = piece.Emitter,
                    Color = color,
                    Radius = piece.Radius * (IsDew ? 3.65 : kind == "globes" ? 1.57 : 1.88),
                    Fraction = piece.Fraction,
                    Intensity = Power(index) * piece.Exposure
                });
            }
        }

        /// <summary>
        /// Same as AppendRestBulbsAt at the strand's current twinkle time.
        /// </summary>
        internal void AppendRestBulbs(List<Bulb> output)
        {
            AppendRestBulbsAt(output, twinkleTime);
        }

        /// <summary>
        /// Computes bulbs at an arbitrary time through the probe strand. The probe copies size,
        /// color, style, mode, count, plane and detail, then receives endpoints in pixels, so its
        /// layout matches this strand without disturbing this strand's own state.
        /// </summary>
        internal void AppendRestBulbsAt(List<Bulb> output, double seconds)
        {
            if (!EmitsLight)
                return;
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            // A zero, negative or NaN size yields no bulbs.
            if (!(width > 0) || !(height > 0))
                return;
            if (restLightProbe == null)
                restLightProbe = new StrandArt(kind, lampColor, new Point(), new Point());
            StrandArt probe = restLightProbe;
            // The probe sets Width and Height explicitly because EnsureLayout falls back to them
            // when ActualWidth and ActualHeight are zero.
            probe.Width = width;
            probe.Height = height;
            probe.brightness = brightness;
            probe.lampColor = lampColor;
            probe.customTint = customTint;
            probe.materialStyle = materialStyle;
            probe.lightMode = lightMode;
            probe.twinkleTime = seconds;
            // The private fields are written directly, so the layout flag must be raised by hand
            // when the pinned count changes.
            if (probe.pinnedCount != pinnedCount)
            {
                probe.pinnedCount = pinnedCount;
                probe.layoutDirty = true;
            }
            probe.sequenceStart = sequenceStart;
            probe.SetPlane(plane);
            probe.DetailScale = detailScale;
            // A canopy-bound strand gives the probe the same normalized span and converts its ends
            // to pixels with the current size.
            if (canopyPath != null)
            {
                probe.SetCanopySpan(canopyStart, canopyEnd);
                probe.SetEnds(new Point(canopyStart.X * width, canopyStart.Y * height),
                              new Point(canopyEnd.X * width, canopyEnd.Y * height));
            }
            else
                probe.SetEnds(start, end);
            probe.AppendBulbs(output);
        }

        /// <summary>
        /// Wires the twinkle timer to the shared clock and lifecycle events, picks
        /// nearest-neighbour-like scaling for light strands, and lays the strand between the given
        /// points.
        /// </summary>
        public StrandArt(string kind, Color accent, Point start, Point end)
        {
            this.kind = kind;
            demoTimer.Interval = TimeSpan.FromMilliseconds(75);
            demoTimer.Tick += (s, e) => SetTwinkleTime(SnowFlight.Now);
            Loaded += delegate { UpdateDemo(); };
            Unloaded += delegate { demoTimer.Stop(); };
            IsVisibleChanged += delegate { UpdateDemo(); };
            lampColor = accent;
            // The tint counts as custom when the initial accent differs from the kind's catalog
            // color.
            customTint = accent != Catalog.ColorOf(kind);
            RenderOptions.SetBitmapScalingMode(this,
                Catalog.IsLightStrand(kind) ? BitmapScalingMode.LowQuality :
                                              BitmapScalingMode.HighQuality);
            SetEnds(start, end);
        }

        /// <summary>
        /// Multiplier on all piece and wire sizes. NaN, infinite, zero, negative or unchanged
        /// values are ignored.
        /// </summary>
        public double DetailScale
        {
            get => detailScale;
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) ||
                    value <= 0 || value == detailScale)
                    return;

                detailScale = value;
                layoutDirty = true;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Unlit sprite set loaded once from the embedded sheet. Lamp sizes, hit masks and relit
        /// variants are all derived from it, so it must be declared before LampMasks and
        /// RibbonMasks.
        /// </summary>
        private static readonly Details Original = new Details();

        /// <summary>
        /// Relights the sprites for a light direction and shadow depth, and updates the wire shadow
        /// to match. NaN or infinite depth is ignored.
        /// </summary>
        public void SetLighting(string direction, double shadowDepth)
        {
            if (double.IsNaN(shadowDepth) || double.IsInfinity(shadowDepth))
                return;
            // Depth is quantized to 21 steps; for example 0.37 becomes 7.4, rounds to 7 and is
            // rebuilt as 0.35.
            int level = (int)Math.Round(Math.Max(0, Math.Min(1, shadowDepth)) * 20);
            // Only one lighting variant is cached for the whole process, so strands that keep
            // asking for different keys rebuild it each time.
            if (lastLighting == null || direction != lastDirection || level != lastLevel)
            {
                lastLighting = new Details(Original, direction, level / 20.0);
                lastDirection = direction;
                lastLevel = level;
            }

            // A strand already using the shared variant keeps its caches and skips the redraw.
            if (ReferenceEquals(photos, lastLighting))
                return;

            photos = lastLighting;
            styledPhotos.Clear();
            mirrorLamps = direction == "right";
            // The wire shadow falls opposite the light horizontally, and lower for lights from
            // above.
            wireSide = new Vector(direction == "left" ? 0.8 :
                                  direction == "right" ? -0.8 : 0.0,
                                  direction == "above" ? 1.0 :
                                  direction == "front" ? 0.35 : 0.6);
            // Shadow alpha grows with depth, from 20 at level 0 to 220 at level 20.
            wireShade = FrozenBrush(Color.FromArgb((byte)(20 + 10 * level), 5, 7, 5));
            jacket = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Pixel endpoints of the strand; identical values cause no relayout.
        /// </summary>
        public void SetEnds(Point start, Point end)
        {
            if (this.start == start && this.end == end)
                return;
            this.start = start;
            this.end = end;
            layoutDirty = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Binds the strand to a tree-normalized span. The first call allocates the 33-sample
        /// canopy arrays, after which layout sags and perspective-scales the strand along the tree.
        /// </summary>
        public void SetCanopySpan(Point normalizedStart, Point normalizedEnd)
        {
            if (canopyPath != null && canopyStart == normalizedStart &&
                canopyEnd == normalizedEnd)
                return;
            if (canopyPath == null)
            {
                canopyPath = new Point[33];
                canopyDistances = new double[canopyPath.Length];
                canopyMaterial = new double[canopyPath.Length];
                coneDrop = new double[canopyPath.Length];
            }
            canopyStart = normalizedStart;
            canopyEnd = normalizedEnd;
            canopyDirty = true;
            shadeDirty = true;
            layoutDirty = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Rebuilds the canopy samples for a viewport aspect. The curve is the straight span plus a
        /// parabolic sag and a drop where Facing at a sample exceeds the value interpolated between
        /// the end Facing values. It then accumulates visual and depth-weighted lengths and fills
        /// canopyScale.
        /// </summary>
        private void UpdateCanopyPath(double aspect)
        {
            canopyDirty = false;
            canopyAspect = aspect;
            canopyPathVersion++;
            Vector span = canopyEnd - canopyStart;
            // X is multiplied by the aspect so lengths and the sag are measured in on-screen
            // proportions.
            Vector visualSpan = new Vector(span.X * aspect, span.Y);
            double length = visualSpan.Length;
            // The sag targets 18% of the visual length, but GravityBend caps it at 15%, and the
            // bend's X is converted back into normalized units.
            Vector visualBend = GravityBend(visualSpan, 0.18, 0);
            Vector bend = new Vector(visualBend.X / aspect, visualBend.Y);
            double startFacing = TreePerspective.Facing(canopyStart);
            double endFacing = TreePerspective.Facing(canopyEnd);
            for (int index = 0; index < canopyPath.Length; index++)
            {
                double proportion = index / (double)(canopyPath.Length - 1);
                Point point = canopyStart + span * proportion;
                double expectedFacing = startFacing + (endFacing - startFacing) * proportion;
                double radialRecession = Math.Max(0, TreePerspective.Facing(point) - expectedFacing);
                // The drop is only positive and is limited both to 16% of the span and to 0.025 +
                // 0.095 × y, so it grows lower on the tree.
                coneDrop[index] = radialRecession * Math.Min(length * 0.16,
                    0.025 + Math.Max(0, point.Y) * 0.095);
                // The factor 4p(1 - p) is 0 at the ends and 1 at the middle, so the full bend is
                // reached at the midpoint.
                canopyPath[index] = point +
                    bend * (4 * proportion * (1 - proportion)) +
                    new Vector(0, coneDrop[index]);
                // Both ends are pinned exactly to the requested points with no drop, so the strand
                // attaches where it was placed.
                if (index == 0)
                {
                    canopyPath[index] = canopyStart;
                    coneDrop[index] = 0;
                }
                else if (index == canopyPath.Length - 1)
                {
                    canopyPath[index] = canopyEnd;
                    coneDrop[index] = 0;
                }
                if (index == 0)
                    continue;
                Vector visual = canopyPath[index] - canopyPath[index - 1];
                visual.X *= aspect;
                // Index 0 of both cumulative arrays is never written and stays 0 from allocation,
                // so both start at zero.
                canopyDistances[index] = canopyDistances[index - 1] + visual.Length;
                double depth = TreePerspective.ScaleAt(
                    canopyPath[index - 1] +
                    (canopyPath[index] - canopyPath[index - 1]) * 0.5);
                // Dividing each segment's length by the scale at its midpoint makes material grow
                // faster where pieces appear smaller, so evenly spaced material crowds pieces
                // together there.
                canopyMaterial[index] = canopyMaterial[index - 1] +
                    visual.Length / depth;
            }
            // 257 scale samples give a finer lookup than the 33-point path for Perspective.
            if (canopyScale == null)
                canopyScale = new double[257];
            double total = canopyDistances[canopyDistances.Length - 1];
            for (int index = 0; index < canopyScale.Length; index++)
                canopyScale[index] = TreePerspective.ScaleAt(AtDistance(canopyPath,
                    canopyDistances, total * index / (canopyScale.Length - 1)));
        }

        /// <summary>
        /// Converts an even material fraction into an arc fraction along the canopy path. Without a
        /// canopy, or with zero material length, the value passes through unchanged.
        /// </summary>
        private double ArcFraction(double material)
        {
            if (canopyPath == null)
                return material;
            int last = canopyPath.Length - 1;
            return canopyMaterial[last] <= 0 ? material :
                Interpolate(canopyMaterial, canopyDistances, material * canopyMaterial[last]) /
                canopyDistances[last];
        }

        /// <summary>
        /// Inverse of ArcFraction, turning an arc fraction into a material fraction; it passes
        /// through unchanged without a canopy or with zero length.
        /// </summary>
        private double MaterialFraction(double arc)
        {
            if (canopyPath == null)
                return arc;
            int last = canopyPath.Length - 1;
            return canopyDistances[last] <= 0 ? arc :
                Interpolate(canopyDistances, canopyMaterial,
                            arc * canopyDistances[last]) / canopyMaterial[last];
        }

        /// <summary>
        /// Piecewise-linear lookup in an ascending grid, as required by the binary search. A value
        /// before the first grid point returns the first value, and one past the last returns the
        /// last.
        /// </summary>
        private static double Interpolate(double[] grid, double[] values, double at)
        {
            int index = Array.BinarySearch(grid, at);
            if (index >= 0)
                return values[index];
            index = ~index;
            if (index == 0)
                return values[0];
            if (index == grid.Length)
                return values[index - 1];
            return values[index - 1] + (values[index] - values[index - 1]) *
                (at - grid[index - 1]) / (grid[index] - grid[index - 1]);
        }

        /// <summary>
        /// Perspective factor at an arc fraction, interpolated from canopyScale and scaled by 0.76,
        /// 0.88 or 1.00 for planes 0, 1 and 2. A free-hanging strand always gets 1, with no plane
        /// factor.
        /// </summary>
        private double Perspective(double fraction)
        {
            if (canopyScale == null)
                return 1;
            double position = Math.Max(0, Math.Min(1, fraction)) * (canopyScale.Length - 1);
            int index = Math.Min((int)position, canopyScale.Length - 2);
            double depth = canopyScale[index] + (position - index) *
                (canopyScale[index + 1] - canopyScale[index]);
            return depth * (0.76 + 0.12 * plane);
        }

        /// <summary>
        /// Sideways sway, clamped to ±0.30. NaN and infinite values are ignored.
        /// </summary>
        public void SetSwing(double displacement)
        {
            if (double.IsNaN(displacement) || double.IsInfinity(displacement))
                return;

            double limited = Math.Max(-0.30, Math.Min(0.30, displacement));
            if (swing == limited)
                return;
            swing = limited;
            layoutDirty = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Brings all derived data up to date in a fixed order: canopy path, then shading, then the
        /// pixel path, wire scales and pieces. Each stage depends on the previous one, and the last
        /// stage is skipped when neither the layout flag nor the detail unit changed.
        /// </summary>
        private void EnsureLayout()
        {
            // Falls back to the explicit Height before the element is arranged; a NaN height is
            // treated as 0.
            double height = ActualHeight > 0 ? ActualHeight : Height;
            if (double.IsNaN(height))
                height = 0;
            double viewportWidth = ActualWidth > 0 ? ActualWidth : Width;
            // Without a usable size the aspect defaults to 1.
            double pathAspect = viewportWidth > 0 && height > 0 ?
                                 viewportWidth / height : 1;
            if (canopyPath != null && (canopyDirty ||
                Math.Abs(pathAspect - canopyAspect) > 1e-5))
            {
                UpdateCanopyPath(pathAspect);
                shadeDirty = true;
                layoutDirty = true;
            }
            // The foliage can change its light without calling back, so its version number is
            // checked on every pass.
            if (shadeDirty || canopyLight != null &&
                sampledFoliageVersion != canopyLight.LightVersion)
                SampleCanopyLight();
            // The unit is detailScale times the height over 360, held within 0.95..1.4, and the
            // result within 0.4..3; for example height 720 and detail 1 give 1.4.
            double unit = Math.Max(0.4, Math.Min(3, detailScale *
                Math.Max(0.95, Math.Min(1.4, height / 360.0))));
            if (!layoutDirty && lastUnit == unit)
                return;

            layoutDirty = false;
            // The outline, ribbon pose and wire geometry all depend on the path, so they are
            // invalidated together.
            opaqueRibbon = null;
            ribbonPoseReady = false;
            jacket = null;
            lastUnit = unit;
            Vector span = end - start;
            double length = span.Length;
            // A span shorter than 1 pixel, NaN or infinite clears all pieces and the path;
            // OnRender then draws nothing.
            if (!(length >= 1) || double.IsInfinity(length))
            {
                pieces = new Piece[0];
                lampBrushes = new LampBrushPair[0];
                path = new Point[0];
                return;
            }
            // About one path point every three units, within 12..1024 divisions; for example 300
            // pixels at unit 1 give 100.
            int divisions = (int)Math.Min(1024, Math.Max(12, Math.Ceiling(length / (3 * unit))));
            if (path.Length != divisions + 1)
            {
                path = new Point[divisions + 1];
                distances = new double[divisions + 1];
                wireScales = new double[divisions + 1];
            }
            // A free strand may sag 85 units; a canopy strand may sag 18% of the height.
            // GravityBend still caps either at 15% of the span.
            double maximumSag = canopyPath == null ? 85 * unit : 0.18 * height;
            // Light strands sway less the longer they are: with a 255-pixel span and an 85-pixel
            // sag, the swing is divided by 1 + 255 / 127.5 = 3.
            double furnitureSwing = Catalog.IsLightStrand(kind) ?
                                    swing / (1 + length / Math.Max(1, maximumSag * 1.5)) : swing;
            Vector bend = GravityBend(span, maximumSag, furnitureSwing);
            for (int index = 0; index <= divisions; index++)
            {
                double proportion = index / (double)divisions;
                path[index] = start + span * proportion +
                              bend * (4 * proportion * (1 - proportion));
                // The canopy drop is a fraction of height, interpolated between the 33 samples and
                // converted to pixels here.
                if (coneDrop != null)
                {
                    double dropPosition = proportion * (coneDrop.Length - 1);
                    int lower = Math.Min((int)dropPosition, coneDrop.Length - 2);
                    path[index].Y += height * (coneDrop[lower] + (coneDrop[lower + 1] -
                        coneDrop[lower]) * (dropPosition - lower));
                }
                // Both ends are reset exactly, so the pixel path starts and ends on the requested
                // points despite the sag and drop.
                if (index == 0)
                    path[index] = start;
                else if (index == divisions)
                    path[index] = end;
                if (index > 0)
                    distances[index] = distances[index - 1] + (path[index] - path[index - 1]).Length;
            }
            double total = distances[divisions];
            // Each path point gets the perspective factor for its fraction of the total length.
            for (int index = 0; index <= divisions; index++)
                wireScales[index] = Perspective(distances[index] / total);

            // An unpinned count is the length divided by the scaled spacing, within 1..512; for
            // example 300 pixels of lights at unit 1 give 25.
            int count = pinnedCount > 0 ? pinnedCount :
                        Math.Max(1, (int)Math.Min(512, Math.Round(total / (Spacing(kind) * unit))));
            if (pieces.Length != count)
            {
                pieces = new Piece[count];
                // Resizing rather than reallocating keeps the existing retained brushes for the
                // surviving lamps.
                Array.Resize(ref lampBrushes, count);
            }
            // Ribbons only need the piece count; their strips are laid out separately in
            // EnsureRibbonPose.
            if (kind == "ribbon")
                return;

            bool lightBeads = IsDew;
            bool regularBeads = kind == "beads";
            bool retro = kind == "retro";
            for (int index = 0; index < count; index++)
            {
                Piece piece = new Piece();
                // Pieces sit at the centers of equal material steps, converted to arc positions so
                // they follow the canopy's depth spacing.
                double surfaceFraction = ArcFraction((index + 0.5) / count);
                piece.Fraction = surfaceFraction;
                double scale = unit * Perspective(surfaceFraction);
                piece.Center = AtDistance(path, distances, total * surfaceFraction);
                // Sprite 5 is used for dew lights, 4 for beads, 1..3 in turn for retro bulbs, and
                // 0 for all other kinds.
                piece.Sprite = lightBeads ? 5 : regularBeads ? 4 :
                               retro ? 1 + index % 3 : 0;
                // Beads alternate between a large and a small size on even and odd indexes.
                piece.Height = (lightBeads ? 5.3 : regularBeads ?
                    (index % 2 == 0 ? 8.4 : 5.9) : retro ? 21 : 16) * scale;
                BitmapSource image = Original.Lamps[piece.Sprite];
                // Width keeps the sprite's pixel aspect ratio.
                piece.Width = piece.Height * image.PixelWidth / image.PixelHeight;
                // Lamps tilt in a repeating -1, 0, +1 pattern of 22 degrees for dew lights or 9
                // degrees otherwise, plus 60 degrees per unit of swing; beads never rotate. For
                // example, piece 0 of a dew string at zero swing leans -22 degrees.
                piece.Angle = regularBeads ? 0 : (index % 3 - 1) * (lightBeads ? 22 : 9) + swing * 60;
                // Top is the sprite's offset from the wire: beads are centered on it, dew lights
                // hang mostly below it, and other lamps hang just below.
                piece.Top = regularBeads ? -piece.Height / 2 :
                            lightBeads ? -piece.Height * 0.32 : -0.6 * scale;
                piece.Radius = (lightBeads ? 11 : retro ? 22 : 39) * scale;
                double glassLow = piece.Top + 0.67 * piece.Height;
                double rotation = piece.Angle * Math.PI / 180;
                // The light source sits 67% down the sprite, rotated with it, so halos center on
                // the glass rather than on the socket.
                piece.Emitter = piece.Center + new Vector(-Math.Sin(rotation) * glassLow,
                                                          Math.Cos(rotation) * glassLow);
                pieces[index] = piece;
            }
            // A second pass is needed because crowding depends on the neighbours' final centers.
            for (int index = 0; index < count; index++)
            {
                Piece piece = pieces[index];
                // A single piece counts as uncrowded; otherwise the nearest neighbour distance
                // decides.
                double surface = count == 1 ? 2 * piece.Radius : double.MaxValue;
                if (index > 0)
                {
                    Vector visual = piece.Center - pieces[index - 1].Center;
                    surface = visual.Length;
                }
                if (index + 1 < count)
                    surface = Math.Min(surface, (piece.Center - pieces[index + 1].Center).Length);

                // For example a neighbour 0.65 radius away gives proximity 0.5, bloom 0.27 + 0.73
                // × 0.25 ≈ 0.45 and exposure 0.755, dimming tightly packed lamps.
                double proximity = Math.Min(1, surface / (1.3 * piece.Radius));
                piece.Bloom = 0.27 + 0.73 * proximity * proximity;
                piece.Exposure = 0.51 + 0.49 * proximity;
                pieces[index] = piece;
            }
        }

        /// <summary>
        /// Renders layout first, then the strand itself, then the snow layer, so snow always lies
        /// on top of the garland.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            StrandRenderCount++;
            base.OnRender(dc);
            EnsureLayout();
            if (path.Length == 0)
                return;
            if (kind == "ribbon")
                DrawRibbon(dc, path, distances, lastUnit);
            else
                DrawString(dc, path, lastUnit);
            FirSnow.DrawOn(this, dc);
        }

        /// <summary>
        /// Number of snow ledges per piece: nine for ribbons, one for beads, three for lamps.
        /// </summary>
        private int BedsPerPiece =>
            kind == "ribbon" ? 9 : kind == "beads" ? 1 : 3;
        internal int SnowSupportCount
        {
            get
            {
                EnsureLayout();
                return pieces.Length * BedsPerPiece;
            }
        }

        /// <summary>
        /// Returns the left and right ends of one snow ledge. An out-of-range index or an empty
        /// path yields a zero-length ledge at start.
        /// </summary>
        internal void GetSnowSupport(int index, out Point left, out Point right)
        {
            EnsureLayout();
            left = right = start;
            int perPiece = BedsPerPiece;
            if (index < 0 || index >= pieces.Length * perPiece || path.Length == 0)
                return;
            int pieceIndex = index / perPiece;
            // Beads, and the middle ledge of each lamp, rest on the piece itself along its rotated
            // horizontal axis.
            if (kind != "ribbon" &&
                (kind == "beads" || index % perPiece == 1))
            {
                Piece piece = pieces[pieceIndex];
                double rotation = piece.Angle * Math.PI / 180;
                double cos = Math.Cos(rotation);
                double sin = Math.Sin(rotation);
                // The ledge sits 15% down a bead or 34% down a lamp from its Top.
                double bedCenterOffset = piece.Top +
                    piece.Height * (kind == "beads" ? 0.15 : 0.34);
                Point center = piece.Center + new Vector(-sin * bedCenterOffset,
                                                        cos * bedCenterOffset);
                Vector horizontal = new Vector(cos, sin) * ((IsDew ? 0.56 : 0.42) * piece.Width);
                left = center - horizontal;
                right = center + horizontal;
                return;
            }
            // Other ledges lie on the wire or ribbon at evenly spaced positions; for a lamp
            // string, ledge 6 falls at 6.5 / (3 × piece count) of the way along.
            int support = index % perPiece;
            bool foldSeat = kind == "ribbon" && support >= 7;
            // Ribbon ledges 0..6 are evenly spaced inside each piece, and ledges 7 and 8 are fold
            // seats at 24% and 68% of the piece.
            double fraction = kind == "ribbon" ?
                (pieceIndex + (foldSeat ? support == 7 ? 0.24 : 0.68 :
                               (support + 0.5) / 7)) / pieces.Length :
                (index + 0.5) / (pieces.Length * perPiece);
            double surfaceFraction = ArcFraction(fraction);
            double total = distances[path.Length - 1];
            double center2D = total * surfaceFraction;
            double scale = lastUnit * Perspective(surfaceFraction);
            // Half-width is the smaller of 62% of the ledge spacing and a scaled size, so
            // neighbouring ledges do not overlap.
            double halfWidth = Math.Min(total / (pieces.Length * perPiece) * 0.62, scale *
                                        (kind == "ribbon" ? 5.8 : 4.4));
            if (kind == "ribbon")
            {
                if (foldSeat)
                    halfWidth *= 0.74;
                left = RibbonSnowEdge(Math.Max(0, center2D - halfWidth) / total, foldSeat);
                right = RibbonSnowEdge(Math.Min(total, center2D + halfWidth) / total, foldSeat);
            }
            else
            {
                // Wire ledges are raised by 0.6 units so snow rests on top of the cord.
                Vector hangingSensorOffset = new Vector(0, -scale * 0.6);
                left = AtDistance(path, distances, Math.Max(0, center2D - halfWidth)) +
                    hangingSensorOffset;
                right = AtDistance(path, distances, Math.Min(total, center2D + halfWidth)) +
                    hangingSensorOffset;
            }
            // Callers rely on left being the ledge end with the smaller X.
            if (left.X > right.X)
            {
                Point swap = left;
                left = right;
                right = swap;
            }
        }

        /// <summary>
        /// Finds the visible top edge of the ribbon at an arc fraction. It locates the strip by
        /// material position, reads the mask edge there, and moves outward from the strip chord by
        /// that amount within the tapered height.
        /// </summary>
        private Point RibbonSnowEdge(double fraction, bool foldSeat)
        {
            int strips = RibbonMasks.Length * Math.Min(60, pieces.Length);
            EnsureRibbonPose(strips);
            double material = MaterialFraction(fraction) * strips;
            int strip = Math.Min(strips - 1, (int)material);
            double total = distances[distances.Length - 1];
            Point origin = ribbonPose[strip];
            Point neighbor = ribbonPose[strip + 1];
            Vector visual = neighbor - origin;
            if (visual.LengthSquared < 1e-8)
                return origin;
            double localU = material - strip;
            Point center = origin + visual * localU;
            visual.Normalize();
            HitMask mask = RibbonMasks[strip % RibbonMasks.Length];
            // A strip running leftwards is drawn upside down, so the mask's lower edge is then the
            // visual top.
            double edgeV = mask.EdgeAt(localU, visual.X < 0);
            if (foldSeat)
                edgeV += (mask.EdgeAt(localU, visual.X >= 0) - edgeV) * 0.39;
            double u = Math.Min(12.5 * lastUnit * ribbonScales[strip], total * 0.2);
            RibbonProfile(strip, strips, fraction, u, total,
                          out double drawnWidth, out double drawnHeight);
            // The first output of RibbonProfile is the larger taper height and the second the
            // interpolated one; the offset scales by the first and is clamped to half the second.
            return center + new Vector(-visual.Y, visual.X) * Math.Max(
                -drawnHeight * 0.5, Math.Min(drawnHeight * 0.5, (edgeV - 0.5) * drawnWidth));
        }

        /// <summary>
        /// Draws the ribbon as a chain of silk strips, 16 per piece for at most 60 pieces, each
        /// rotated along the chord between consecutive pose points. Where the ribbon is straight,
        /// short and evenly shaded, four strips are drawn as one packed image.
        /// </summary>
        private void DrawRibbon(DrawingContext dc, Point[] path, double[] distances, double unit)
        {
            double total = distances[distances.Length - 1];
            int pieceCount = Math.Min(60, pieces.Length);
            int strips = photos.Ribbon.Length * pieceCount;
            EnsureRibbonPose(strips);
            double firstReach = ribbonFirstReach;
            double lastReach = ribbonLastReach;
            Point previous = path[0];
            for (int strip = 0; strip < strips; strip++)
            {
                int knot = strip + 1;
                int shade = ShadeAt(ribbonCenters[strip]);
                Point end = ribbonPose[knot];
                BitmapSource sampled = null;
                // A merge starts only on every fourth strip, outside both tapers, with the same
                // shade at both ends of the run.
                if (strip % 4 == 0 && strip + 4 <= strips &&
                    (!taperStart || total * ribbonArcs[strip] >= firstReach) &&
                    (!taperEnd || total * (1 - ribbonArcs[strip + 4]) >= lastReach) &&
                    ShadeAt(ribbonCenters[strip + 3]) == shade)
                {
                    Point secondEnd = ribbonPose[strip + 4];
                    Point sectionCenter = ribbonPose[strip + 2];
                    Vector chording = sectionCenter - (previous + (secondEnd - previous) * 0.5);
                    // The run must be nearly straight, its midpoint within 0.3 pixels of the
                    // chord, and shorter than 10 pixels.
                    if (chording.LengthSquared < 0.09 &&
                        (secondEnd - previous).LengthSquared < 100)
                    {
                        knot = strip + 4;
                        end = secondEnd;
                        sampled = RibbonPack(strip % photos.Ribbon.Length, shade);
                    }
                }
                Vector visual = end - previous;
                double length = visual.Length;
                // Zero-length chords are skipped without moving previous, so the next strip starts
                // from the same point.
                if (length < 0.001)
                    continue;
                visual /= length;
                dc.PushTransform(RibbonTransform(strip, previous, visual));
                double scale = unit * ribbonScales[strip];
                double u = Math.Min(12.5 * scale, total * 0.2);
                double leftTaper = RibbonTaper(total * ribbonArcs[strip], total,
                                               firstReach, lastReach);
                double rightTaper = RibbonTaper(total * ribbonArcs[knot], total,
                                                firstReach, lastReach);
                double height = u * Math.Max(leftTaper, rightTaper);
                // Every strip but the last is lengthened by 0.45 units so neighbouring strips
                // overlap and no seams show.
                double drawnLength = length + (strip + 1 < strips ? 0.45 * scale : 0);
                // Strips whose two ends have different taper heights are clipped to a trapezoid so
                // the point is smooth.
                bool sampledTaper = Math.Abs(rightTaper - leftTaper) > 1e-5;
                if (sampledTaper)
                    dc.PushClip(TipClip(drawnLength, u * 0.5 * leftTaper, u * 0.5 * rightTaper));
                dc.DrawImage(sampled ?? ShadeMaterial(StyledMaterial(
                    photos.Ribbon[strip % photos.Ribbon.Length]), shade, false),
                    new Rect(0, -height * 0.5, drawnLength, height));
                if (sampledTaper)
                    dc.Pop();
                dc.Pop();
                previous = end;
                // Setting the loop variable to knot - 1 makes the increment continue after the
                // merged run.
                strip = knot - 1;
            }
        }

        /// <summary>
        /// Draws a lamp or bead string in three layers: halos first so they glow behind everything,
        /// then the wire with its shadow edge and twists, then each piece in its rotated frame.
        /// </summary>
        private void DrawString(DrawingContext dc, Point[] path, double unit)
        {
            // In brightness pulse mode every lamp draws through retained brushes, so later frames
            // can change only their opacity.
            bool pulseGeometry = BrightnessPulseMode;
            pulseBrushesReady = false;
            PresentationSource presentation = PresentationSource.FromVisual(this);
            // The device scale, the larger of the X and Y scale factors, lets FadeImage pick a
            // texture size matching real pixels.
            double pixelScale = presentation?.CompositionTarget == null ? 1 :
                Math.Max(presentation.CompositionTarget.TransformToDevice.M11,
                         presentation.CompositionTarget.TransformToDevice.M22);
            bool lightBeads = IsDew;
            bool regularBeads = kind == "beads";
            if (EmitsLight)
            {
                for (int index = 0; index < pieces.Length; index++)
                {
                    Piece piece = pieces[index];
                    double level = piece.Bloom * Power(index);
                    Rect extent = new Rect(piece.Emitter.X - piece.Radius,
                                           piece.Emitter.Y - piece.Radius,
                                           2 * piece.Radius, 2 * piece.Radius);
                    LampBrushPair brushes = BrushesFor(index);
                    // The halo gain is remembered so TryPulseBrushes can reapply bloom times
                    // power.
                    brushes.HaloGain = piece.Bloom;
                    brushes.PulseGeometry = pulseGeometry;
                    // Outside pulse mode the unlit glass brush is detached from its image.
                    if (!pulseGeometry && brushes.Off != null)
                        brushes.Off.ImageSource = null;
                    LampMaterial(piece.Sprite, index).DrawHalo(dc, extent, snowy, level, pixelScale,
                        brushes.Halo, pulseGeometry);
                }
            }
            double wireWidth = (lightBeads ? 0.72 : regularBeads ? 0.65 : 1.35) * unit;
            // The wire is rebuilt only after something cleared jacket, such as a new layout,
            // style, lighting or foliage light.
            if (jacket == null)
            {
                jacket = WireOutline(wireWidth, new Vector());
                wireEdge = WireOutline(wireWidth * 0.44, wireSide * (wireWidth * 0.23));
                wireMaterial = ShadedWire(lightBeads ? Copper : regularBeads ? Thread : Cord,
                                          wireMaterial);
                if (!regularBeads && !lightBeads)
                {
                    twists = WireTwists(unit);
                    twistMaterial = ShadedWire(Twist, twistMaterial);
                }
            }
            dc.DrawGeometry(wireMaterial, null, jacket);
            dc.DrawGeometry(wireShade, null, wireEdge);
            if (!regularBeads && !lightBeads)
                dc.DrawGeometry(twistMaterial, null, twists);

            for (int index = 0; index < pieces.Length; index++)
            {
                Piece piece = pieces[index];
                dc.PushTransform(LampTransform(index, piece));
                Rect rect = new Rect(-piece.Width / 2, piece.Top, piece.Width, piece.Height);
                // Beads use the dimmed material directly; lamps skip the dimming because DrawGlass
                // applies darkness itself.
                BitmapSource image = regularBeads ? StyledMaterial(photos.Lamps[piece.Sprite]) :
                                                    Material(photos.Lamps[piece.Sprite]);
                BitmapSource shaded = ShadeMaterial(image, ShadeAt(piece.Fraction), !regularBeads);
                if (regularBeads)
                    dc.DrawImage(shaded, rect);
                else
                {
                    LampBrushPair brushes = BrushesFor(index);
                    LampMaterial(piece.Sprite, index).DrawGlass(dc, shaded, rect, Power(index), darkness,
                        pixelScale, brushes.Glass, brushes.OffForPulse, pulseGeometry);
                }
                dc.Pop();
            }
            // Readiness is claimed only after a complete pulse-mode pass has bound brushes for
            // every piece.
            pulseBrushesReady = pulseGeometry && pieces.Length > 0;
        }

        /// <summary>
        /// Turns a flat wire color into a gradient following the foliage shading, or returns it
        /// flat when there is no shading. An existing gradient is reused with only its endpoints
        /// updated, so shading changes reach the wire only after wireMaterial is cleared.
        /// </summary>
        private Brush ShadedWire(Brush material, Brush previous)
        {
            if (canopyLight == null || shadeLevels == null)
                return material;
            if (previous is LinearGradientBrush current)
            {
                if (current.StartPoint != start)
                    current.StartPoint = start;
                if (current.EndPoint != end)
                    current.EndPoint = end;
                return current;
            }
            // Absolute mapping from start to end projects shading along the straight span, not
            // along the curve.
            LinearGradientBrush gradient = new LinearGradientBrush
            {
                StartPoint = start,
                EndPoint = end,
                MappingMode = BrushMappingMode.Absolute
            };
            // The wire material passed in must be a solid color brush.
            Color lit = ((SolidColorBrush)material).Color;
            for (int stop = 0; stop <= 12; stop++)
            {
                double fraction = stop / 12.0;
                // Each shade step darkens by 9.4%; shade 8 leaves 1 - 0.752 = 0.248 of the color.
                double exposure = 1 - 0.094 * ShadeAt(fraction);
                gradient.GradientStops.Add(new GradientStop(
                    Color.FromRgb((byte)(exposure * lit.R), (byte)(exposure * lit.G),
                                  (byte)(exposure * lit.B)), fraction));
            }
            // Only the stops are frozen, so the brush's endpoints can still be updated on reuse.
            gradient.GradientStops.Freeze();
            return gradient;
        }

        /// <summary>
        /// Builds a closed ribbon polygon around the path, down one side and back along the other.
        /// Width and offset are scaled per point by wireScales, so the outline narrows where the
        /// strand recedes.
        /// </summary>
        private StreamGeometry WireOutline(double width, Vector offset)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                int count = path.Length - 1;
                for (int side = 0; side < 2; side++)
                    for (int i = 0; i <= count; i++)
                    {
                        int index = side == 0 ? i : count - i;
                        // The tangent is a central difference, one-sided at the ends.
                        Vector tangent = path[Math.Min(count, index + 1)] -
                                         path[Math.Max(0, index - 1)];
                        // Repeated points fall back to the overall span direction to avoid
                        // normalizing a zero vector.
                        if (tangent.LengthSquared < 1e-6)
                            tangent = end - start;
                        tangent.Normalize();
                        Vector normal = new Vector(-tangent.Y, tangent.X);
                        Point point = path[index] + wireScales[index] *
                            (offset + (side == 0 ? 0.5 : -0.5) * width * normal);
                        if (side == 0 && i == 0)
                            context.BeginFigure(point, true, true);
                        else
                            context.LineTo(point, true, false);
                    }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Builds small slanted quads along the wire to suggest a twisted cord. Each quad is 1.3
        /// depth units long and one depth unit wide, repeated every 4.4 depth units, with depth
        /// following the perspective.
        /// </summary>
        private StreamGeometry WireTwists(double unit)
        {
            StreamGeometry geometry = new StreamGeometry();
            double total = distances[distances.Length - 1];
            using (StreamGeometryContext context = geometry.Open())
                for (double position = 0; position < total;)
                {
                    double depth = 0.7 * unit * Perspective(position / total);
                    Point turnStart = AtDistance(path, distances, position);
                    Point turnEnd = AtDistance(path, distances,
                                               Math.Min(total, position + depth * 1.3));
                    Vector direction = turnEnd - turnStart;
                    // The position advances before the zero-length check, so the loop always ends.
                    position += depth * 4.4;
                    if (direction.LengthSquared < 1e-6)
                        continue;
                    direction.Normalize();
                    Vector normal = new Vector(-direction.Y, direction.X) * (0.5 * depth);
                    context.BeginFigure(turnStart - normal, true, true);
                    context.LineTo(turnEnd - normal, true, false);
                    context.LineTo(turnEnd + normal, true, false);
                    context.LineTo(turnStart + normal, true, false);
                }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Hits lamps by their sprite alpha masks, then the wire within a width-based tolerance, or
        /// the ribbon by its strip masks and taper.
        /// </summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters input)
        {
            EnsureLayout();
            Point point = input.HitPoint;
            if (path.Length == 0)
                return null;
            if (kind != "ribbon")
                foreach (Piece piece in pieces)
                {
                    Vector delta = point - piece.Center;
                    // A cheap box test on the piece height rejects distant points before rotating.
                    if (Math.Abs(delta.X) > piece.Height + 2 ||
                        Math.Abs(delta.Y) > piece.Height + 2)
                        continue;
                    double angle = piece.Angle * Math.PI / 180;
                    double cos = Math.Cos(angle);
                    double sin = Math.Sin(angle);
                    double localX = cos * delta.X + sin * delta.Y;
                    // The point is rotated into the sprite's frame and measured from its Top.
                    double localY = -sin * delta.X + cos * delta.Y - piece.Top;
                    localX = 0.5 * piece.Width + (mirrorLamps ? -localX : localX);
                    if (LampMasks[piece.Sprite].Contains(localX, localY,
                                                         piece.Width, piece.Height, 1.5))
                        return new PointHitTestResult(this, point);
                }

            double total = distances[path.Length - 1];
            // Here unit holds the wire width, matching DrawString's wire widths.
            double unit = (IsDew ? 0.72 : kind == "beads" ? 0.65 : 1.35) * lastUnit;
            for (int index = 1; index < path.Length; index++)
            {
                Vector segment = path[index] - path[index - 1];
                double length = distances[index] - distances[index - 1];
                if (length < 1e-5)
                    continue;
                // along is the projection onto the segment and may run past either end; the
                // clamped value gives the nearest point.
                double along = Vector.Multiply(point - path[index - 1], segment) / length;
                double limitedAlong = Math.Max(0, Math.Min(length, along));
                Vector normal = point - (path[index - 1] + limitedAlong / length * segment);
                if (kind != "ribbon")
                {
                    // The wire tolerance is 2 pixels plus half the perspective-scaled wire width.
                    double tolerance = 2 + 0.5 * unit * wireScales[index];
                    if (normal.LengthSquared <= tolerance * tolerance)
                        return new PointHitTestResult(this, point);
                    continue;
                }
                // A coarse band check runs before the costlier strip lookup.
                double halfWidth = Math.Min(8.35 * lastUnit, total * 0.1) + 1.5;
                if (normal.LengthSquared > halfWidth * halfWidth)
                    continue;
                double fraction = (distances[index - 1] + limitedAlong) / total;
                int strips = RibbonMasks.Length * Math.Min(60, pieces.Length);
                double material = MaterialFraction(fraction) * strips;
                int strip = Math.Min(strips - 1, (int)material);
                double stripLength = total * (ArcFraction((strip + 1.0) / strips) -
                                              ArcFraction((double)strip / strips));
                double u = Math.Min(12.5 * lastUnit * Perspective(
                    ArcFraction((strip + 0.5) / strips)), total * 0.2);
                // The cross product gives a signed perpendicular distance, telling which side of
                // the ribbon the point is on.
                double acrossU = Vector.CrossProduct(segment, normal) / length;
                RibbonProfile(strip, strips, fraction, u, total,
                              out double maximumHalfWidth, out double drawnHeight);
                if (Math.Abs(acrossU) > drawnHeight * 0.5 + 1.5)
                    continue;
                u = maximumHalfWidth;
                // The local position adds the overshoot beyond the segment end, so a hit past the
                // chord still maps into the strip.
                double localU = (material - strip) * stripLength + along - limitedAlong;
                if (RibbonMasks[strip % RibbonMasks.Length].Contains(
                    localU, acrossU + 0.5 * u, stripLength, u, 1.5))
                    return new PointHitTestResult(this, point);
            }
            return null;
        }

        /// <summary>
        /// Point at a given arc length along a polyline, with cumulative lengths searched in
        /// ascending order; values outside the range clamp to the end points.
        /// </summary>
        private static Point AtDistance(Point[] points, double[] distances, double distance)
        {
            int index = Array.BinarySearch(distances, distance);
            if (index >= 0)
                return points[index];
            index = ~index;
            if (index == 0)
                return points[0];
            if (index == points.Length)
                return points[index - 1];
            double local = (distance - distances[index - 1]) / (distances[index] -
                                                                 distances[index - 1]);
            return points[index - 1] + (points[index] - points[index - 1]) * local;
        }

        /// <summary>
        /// Default emission colors indexed by sprite. The bead sprite's entry is transparent, and
        /// the last entry belongs to dew lights.
        /// </summary>
        private static readonly Color[] LightColors =
        {
            Color.FromRgb(255, 226, 170),
            Color.FromRgb(255, 42, 16),
            Color.FromRgb(54, 122, 255),
            Color.FromRgb(51, 255, 91),
            Colors.Transparent,
            Color.FromRgb(255, 183, 75)
        };

        /// <summary>
        /// Cycle of colors for multicolor strings, chosen by piece index.
        /// </summary>
        private static readonly Color[] MulticolorLights =
        {
            Color.FromRgb(255, 76, 72),
            Color.FromRgb(255, 205, 95),
            Color.FromRgb(81, 224, 119),
            Color.FromRgb(76, 157, 255),
            Color.FromRgb(238, 109, 235)
        };

        /// <summary>
        /// Static fields initialize in textual order, so these glow brushes must follow LightColors
        /// and the frost variants must follow the plain ones.
        /// </summary>
        private static readonly Brush[] Halos = MakeGlowBrushes(false);
        private static readonly Brush[] Cores = MakeGlowBrushes(true);
        private static readonly Brush GlobeBloom = GlobeGlow();
        private static readonly Brush[] FrostHalos = Array.ConvertAll(Halos, FrostGlow);
        private static readonly Brush FrostBloom = FrostGlow(GlobeBloom);

        /// <summary>
        /// Builds one radial brush per light color: cores have a whitened center, halos start
        /// brighter and fade sooner. Sprite 0's halo uses its own warm six-stop gradient.
        /// </summary>
        private static Brush[] MakeGlowBrushes(bool core)
        {
            Brush[] values = new Brush[LightColors.Length];
            for (int index = 0; index < values.Length; index++)
            {
                Color color = LightColors[index];
                RadialGradientBrush brush = new RadialGradientBrush();
                if (index == 0 && !core)
                {
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(205, 255, 249, 209), 0.00));
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(91, 255, 225, 161), 0.15));
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(39, 255, 203, 123), 0.34));
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(14, 255, 182, 96), 0.59));
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(4, 255, 172, 90), 0.83));
                    brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 156, 77), 1.00));
                    brush.Freeze();
                    values[index] = brush;
                    continue;
                }
                if (core)
                    brush.GradientStops.Add(new GradientStop(
                        Color.FromArgb(251, (byte)(192 + color.R / 4),
                                       (byte)(178 + color.G / 4),
                                       (byte)(165 + color.B / 4)), 0.00));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(
                    core ? (byte)192 : (byte)167, color.R, color.G, color.B),
                    core ? 0.29 : 0.00));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(core ? (byte)94 : (byte)53,
                    color.R, color.G, color.B), core ? 0.65 : 0.40));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1.00));
                brush.Freeze();
                values[index] = brush;
            }
            return values;
        }

        private static Brush GlobeGlow()
        {
            RadialGradientBrush brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 255, 253, 227), 0.00));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(103, 255, 241, 197), 0.28));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(18, 255, 218, 151), 0.67));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 199, 113), 1.00));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Copies a glow brush with alpha raised more toward the outside, from ×0.97 at the center
        /// to ×1.42 at the rim, capped at 255; for example alpha 53 at offset 0.40 becomes 60.
        /// </summary>
        private static Brush FrostGlow(Brush source)
        {
            RadialGradientBrush brush = ((RadialGradientBrush)source).Clone();
            foreach (GradientStop stop in brush.GradientStops)
            {
                Color color = stop.Color;
                stop.Color = Color.FromArgb((byte)Math.Min(255, color.A * (0.97 + 0.45 * stop.Offset)),
                    color.R, color.G, color.B);
            }
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// One shared paint per sprite for default colors, created on first use.
        /// </summary>
        private static readonly LampPaint[] StandardPaint = new LampPaint[LightColors.Length];
        /// <summary>
        /// Paints for custom or animated colors, keyed by color and sprite; the whole table is
        /// cleared once it holds 96 entries.
        /// </summary>
        private static readonly Dictionary<int, LampPaint> ColoredPaint = new Dictionary<int, LampPaint>();
        private static readonly Brush Copper = FrozenBrush(Color.FromRgb(137, 88, 46));
        private static readonly Brush Cord = FrozenBrush(Color.FromRgb(37, 52, 42));
        private static readonly Brush Thread = FrozenBrush(Color.FromRgb(119, 85, 48));
        private static readonly Brush Twist = FrozenBrush(Color.FromRgb(86, 92, 68));
        /// <summary>
        /// Masks come from the unlit sprites, so hit testing does not change with lighting.
        /// </summary>
        private static readonly HitMask[] LampMasks = Array.ConvertAll(
            Original.Lamps, image => new HitMask(image));
        private static readonly HitMask[] RibbonMasks = Array.ConvertAll(
            Original.Ribbon, image => new HitMask(image));
        private static readonly ConditionalWeakTable<BitmapSource, BitmapSource[]> LocalTextures =
            new ConditionalWeakTable<BitmapSource, BitmapSource[]>();

        private static Brush FrozenBrush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Sideways shift is length times swing. Downward sag is the requested drop held between
        /// zero and 15% of the length; for example a 200-pixel span with drop 85 sags 30 pixels.
        /// </summary>
        private static Vector GravityBend(Vector span, double maximumDrop, double signedSwing)
        {
            double length = span.Length;
            return new Vector(length * signedSwing,
                              Math.Min(length * 0.15, Math.Max(0, maximumDrop)));
        }

        /// <summary>
        /// Alpha plane of a sprite for hit tests, with per-column top and bottom extents of its
        /// solid area.
        /// </summary>
        private sealed class HitMask
        {
            private readonly int width;
            private readonly int height;
            private readonly byte[] alpha;
            private readonly double[] upper;
            private readonly double[] lower;

            public HitMask(BitmapSource image)
            {
                width = image.PixelWidth;
                height = image.PixelHeight;
                byte[] pixels = new byte[width * height * 4];
                new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0)
                    .CopyPixels(pixels, width * 4, 0);
                alpha = new byte[width * height];
                for (int index = 0; index < alpha.Length; index++)
                    alpha[index] = pixels[index * 4 + 3];
                upper = new double[width];
                lower = new double[width];
                for (int x = 0; x < width; x++)
                {
                    int top = 0;
                    while (top < height && alpha[top * width + x] < 74)
                        top++;
                    int bottom = height - 1;
                    while (bottom >= 0 && alpha[bottom * width + x] < 74)
                        bottom--;
                    // Columns with no pixel at alpha 74 or more report the middle, 0.5, for both
                    // edges.
                    upper[x] = top == height ? 0.5 : (top + 0.5) / height;
                    lower[x] = bottom < 0 ? 0.5 : (bottom + 0.5) / height;
                }
            }

            /// <summary>
            /// Edge height for a horizontal fraction u; values outside 0..1 clamp to the outer
            /// columns.
            /// </summary>
            public double EdgeAt(double u, bool bottom)
            {
                int x = Math.Max(0, Math.Min(width - 1, (int)(u * width)));
                return bottom ? lower[x] : upper[x];
            }

            /// <summary>
            /// Tests a point in drawn coordinates. It rejects points outside the rectangle grown by
            /// the tolerance, then samples a 3×3 grid spaced by the tolerance and reports a hit on
            /// any pixel with alpha of 40 or more.
            /// </summary>
            public bool Contains(double x, double y, double drawnWidth, double drawnHeight,
                                 double tolerance)
            {
                if (x < -tolerance || x > drawnWidth + tolerance ||
                    y < -tolerance || y > drawnHeight + tolerance)
                    return false;
                for (int yOffset = -1; yOffset <= 1; yOffset++)
                {
                    int row = (int)Math.Floor((y + yOffset * tolerance) * height /
                                              drawnHeight);
                    if (row < 0 || row >= height)
                        continue;
                    for (int xOffset = -1; xOffset <= 1; xOffset++)
                    {
                        int column = (int)Math.Floor((x + xOffset * tolerance) * width /
                                                     drawnWidth);
                        if (column >= 0 && column < width && alpha[row * width + column] >= 40)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Draws one bitmap at a variable strength through an ImageBrush's opacity. Large sources
        /// are first replaced by cached downsampled copies close to the on-screen size.
        /// </summary>
        private sealed class FadeImage
        {
            private readonly BitmapSource image;
            private readonly bool sampled;
            private readonly Dictionary<int, FadeImage> reduced = new Dictionary<int, FadeImage>();
            private readonly LinkedList<int> reducedOrder = new LinkedList<int>();

            public FadeImage(BitmapSource image, bool sampled = false)
            {
                this.image = image;
                this.sampled = sampled;
            }

            public void Draw(DrawingContext dc, Rect rect, double power, double pixelScale,
                             ImageBrush exposure, bool retain = false)
            {
                // The needed size is the rectangle's longer side in device pixels times 1.35,
                // rounded up to a multiple of 4; for example 30 pixels at scale 1 gives 44.
                int required = Math.Max(4, (int)Math.Ceiling(Math.Max(rect.Width, rect.Height) *
                                                             pixelScale * 1.35 / 4.0) * 4);
                int longest = Math.Max(image.PixelWidth, image.PixelHeight);
                // Only sources more than 1.6 times the needed size are reduced, and reduced copies
                // are marked sampled so they never reduce again.
                if (!sampled && longest > required * 1.6)
                {
                    if (!reduced.TryGetValue(required, out FadeImage scaled))
                    {
                        TransformedBitmap resized = new TransformedBitmap(image,
                            new ScaleTransform((double)required / longest, (double)required / longest));
                        FormatConvertedBitmap converted = new FormatConvertedBitmap(resized,
                            PixelFormats.Pbgra32, null, 0);
                        int width = converted.PixelWidth;
                        int height = converted.PixelHeight;
                        byte[] pixels = new byte[width * height * 4];
                        converted.CopyPixels(pixels, width * 4, 0);
                        BitmapSource downsampled = BitmapSource.Create(width, height, 96, 96,
                            PixelFormats.Pbgra32, null, pixels, width * 4);
                        downsampled.Freeze();
                        // At most eight sizes are kept; the least recently used one is dropped
                        // first.
                        if (reduced.Count >= 8)
                        {
                            int oldest = reducedOrder.First.Value;
                            reducedOrder.RemoveFirst();
                            reduced.Remove(oldest);
                        }
                        reduced.Add(required, scaled = new FadeImage(downsampled, true));
                        reducedOrder.AddLast(required);
                    }
                    else if (reducedOrder.Last.Value != required)
                    {
                        var remembered = reducedOrder.Find(required);
                        reducedOrder.Remove(remembered);
                        reducedOrder.AddLast(remembered);
                    }
                    scaled.Draw(dc, rect, power, pixelScale, exposure, retain);
                    return;
                }

                // Power is quantized to 0..255; below about 0.002 it rounds to zero.
                int supplied = Math.Min(255, (int)(power * 255 + 0.5));
                // Retained drawing always goes through the brush, even at full or zero power, so
                // later opacity changes take effect without a redraw.
                if (retain)
                {
                    if (!ReferenceEquals(exposure.ImageSource, image))
                        exposure.ImageSource = image;
                    PulseOpacity(exposure, power);
                    dc.DrawRectangle(exposure, null, rect);
                    return;
                }
                // Fully off draws nothing and fully on draws the image directly, releasing the
                // brush's image in both cases.
                if (supplied <= 0 || supplied == 255)
                {
                    if (exposure != null && exposure.ImageSource != null)
                        exposure.ImageSource = null;
                    if (supplied == 255)
                        dc.DrawImage(image, rect);
                    return;
                }
                if (!ReferenceEquals(exposure.ImageSource, image))
                    exposure.ImageSource = image;
                double opacity = supplied / 255.0;
                if (exposure.Opacity != opacity)
                    exposure.Opacity = opacity;
                dc.DrawRectangle(exposure, null, rect);
            }
        }

        /// <summary>
        /// Per sprite and color lamp painter. It owns the core color ramp, the plain and frosty
        /// halo discs, and baked glass faces for each lamp photo.
        /// </summary>
        private sealed class LampPaint
        {
            private const double RearGlassOpacity = 0.30;
            private readonly int sprite;
            private readonly Color color;
            private readonly bool tint;
            private readonly FadeImage halo;
            private readonly FadeImage frostyHalo;
            private readonly Color[] core;
            private readonly ConditionalWeakTable<BitmapSource, LampFace> faces =
                new ConditionalWeakTable<BitmapSource, LampFace>();

            public LampPaint(int sprite, Color color, bool colored)
            {
                this.sprite = sprite;
                this.color = color;
                tint = colored;
                core = Ramp(Cores[sprite], true, 0.33);
                halo = MakeHalo(false);
                frostyHalo = MakeHalo(true);
            }

            public void DrawHalo(DrawingContext dc, Rect r, bool snowy, double level,
                                 double pixelScale, ImageBrush exposure, bool retain = false)
            {
                (snowy ? frostyHalo : halo).Draw(dc, r, level, pixelScale, exposure, retain);
            }

            /// <summary>
            /// Draws a lamp as an unlit underlay at full strength plus the lit face at the square
            /// root of the level; for example a level of 0.25 gives opacity 0.5. Darkness selects a
            /// cached variant of the face.
            /// </summary>
            public void DrawGlass(DrawingContext dc, BitmapSource photo, Rect r, double level,
                                  double darkness, double pixelScale, ImageBrush exposure,
                                  ImageBrush offExposure = null, bool retain = false)
            {
                LampFace face = faces.GetValue(photo, Bake);
                if (darkness > 0)
                {
                    // Darkness is keyed in percent, so values differing by less than 0.005 share a
                    // variant.
                    int key = (int)Math.Round(darkness * 100);
                    if (!face.Ambient.TryGetValue(key, out LampFace values))
                    {
                        int width = face.Bright.PixelWidth;
                        int height = face.Bright.PixelHeight;
                        byte[] pixels = new byte[width * height * 4];
                        face.Bright.CopyPixels(pixels, width * 4, 0);
                        double floor = SceneLighting.Gain(key / 100.0);
                        for (int y = 0; y < height; y++)
                        {
                            // Rows above 27% of the height get the darkness floor, which smoothly
                            // rises to full light over the next twelfth of the height.
                            double high = Math.Max(0, Math.Min(1, (y / (double)height - 0.27) * 12));
                            high = high * high * (3 - 2 * high);
                            double factor = floor + (1 - floor) * high;
                            for (int x = 0; x < width; x++)
                                for (int channel = 0; channel < 3; channel++)
                                    pixels[4 * (y * width + x) + channel] =
                                        (byte)(pixels[4 * (y * width + x) + channel] * factor + 0.5);
                        }
                        values = new LampFace
                        {
                            Bright = Bitmap(pixels, width, height),
                            WhiteUnderlay = SceneLighting.Dim(face.WhiteUnderlay, key / 100.0)
                        };
                        // At most three darkness variants are kept per face; the set is emptied
                        // when full.
                        if (face.Ambient.Count >= 3)
                            face.Ambient.Clear();
                        face.Ambient.Add(key, values);
                    }
                    face = values;
                }
                if (face.SimpleUnder == null)
                {
                    face.SimpleUnder = new FadeImage(face.WhiteUnderlay);
                    face.SimpleColor = new FadeImage(face.Bright);
                }
                // A throwaway brush is created when the caller keeps no unlit brush.
                if (offExposure == null)
                    offExposure = new ImageBrush { Stretch = Stretch.Fill };
                face.SimpleUnder.Draw(dc, r, 1, pixelScale, offExposure, true);
                face.SimpleColor.Draw(dc, r, Math.Sqrt(level), pixelScale, exposure, retain);
            }

            private sealed class LampFace
            {
                public BitmapSource Bright;
                public BitmapSource WhiteUnderlay;
                public FadeImage SimpleUnder;
                public FadeImage SimpleColor;
                public readonly Dictionary<int, LampFace> Ambient = new Dictionary<int, LampFace>();
            }

            /// <summary>
            /// Returns 0 above a curved mounting line and 1 more than two rows below it, with rows
            /// measured on a 184-pixel sprite scale. The line sits lower toward the sprite's sides,
            /// and sprite 0 has the lowest line.
            /// </summary>
            internal static double GlassCoverage(int sprite, int x, int y, int width, int height)
            {
                double center = Math.Min(1, Math.Abs((2 * x + 1) / (double)width - 1));
                double mounting = sprite == 5 ? 54 + 5 * center * center :
                    sprite == 0 ? 61 + 11 * center * center : 54 + 10 * center * center;
                return Math.Max(0, Math.Min(1, (((y + 0.5) * 184d / height) - mounting) / 2));
            }

            /// <summary>
            /// Blends the styled sprite into the original by GlassCoverage, so the style shows only
            /// below the mounting line. Alpha always comes from the original, and an unchanged
            /// sprite returns the original object.
            /// </summary>
            internal static BitmapSource GlassMaterial(BitmapSource original,
                                                      BitmapSource styled, int sprite)
            {
                if (ReferenceEquals(original, styled))
                    return original;
                int width = original.PixelWidth;
                int height = original.PixelHeight;
                byte[] before = new byte[width * height * 4];
                byte[] after = new byte[before.Length];
                new FormatConvertedBitmap(original, PixelFormats.Pbgra32, null, 0)
                    .CopyPixels(before, width * 4, 0);
                new FormatConvertedBitmap(styled, PixelFormats.Pbgra32, null, 0)
                    .CopyPixels(after, width * 4, 0);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int index = 4 * (y * width + x);
                        double material = GlassCoverage(sprite, x, y, width, height);
                        for (int channel = 0; channel < 3; channel++)
                            after[index + channel] = material <= 0 ? before[index + channel] :
                                (byte)Math.Round(before[index + channel] + material *
                                    (after[index + channel] - before[index + channel]));
                        after[index + 3] = before[index + 3];
                    }
                return Bitmap(after, width, height);
            }

            /// <summary>
            /// Splits a lamp photo into two premultiplied layers by GlassCoverage. Above the
            /// mounting line the rear layer keeps the photo and the front is empty; below it the
            /// rear keeps a 30% ghost and the front carries the baked emission.
            /// </summary>
            private void SplitGlass(BitmapSource photo, byte[] emission, int width, int height,
                                    out BitmapSource rear, out BitmapSource front)
            {
                byte[] pixels = new byte[width * height * 4];
                new FormatConvertedBitmap(photo, PixelFormats.Pbgra32, null, 0)
                    .CopyPixels(pixels, width * 4, 0);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int index = (y * width + x) * 4;
                        int alpha = pixels[index + 3];
                        int emitted = emission[index + 3];
                        double metal = GlassCoverage(sprite, x, y, width, height);
                        double glassCoverage = 1 - metal;
                        // The luminance weights are in blue, green, red order to match the pixel
                        // layout.
                        double luminance = alpha == 0 ? 0 :
                            (0.0722 * pixels[index] + 0.7152 * pixels[index + 1] +
                             0.2126 * pixels[index + 2]) / alpha;
                        double ghost = (0.20 + 0.80 * Math.Sqrt(luminance)) * alpha * RearGlassOpacity;
                        int rearAlpha = (int)Math.Round(alpha * glassCoverage +
                            alpha * RearGlassOpacity * metal);
                        int frontAlpha = (int)Math.Round(alpha * metal);
                        for (int channel = 0; channel < 3; channel++)
                        {
                            // Channels are limited to the new alpha so the pixels stay valid
                            // premultiplied values.
                            pixels[index + channel] = (byte)Math.Min(rearAlpha,
                                Math.Round(pixels[index + channel] * glassCoverage +
                                           ghost * metal));
                            // Emission channels are rescaled from their old alpha to the new front
                            // alpha.
                            emission[index + channel] = emitted == 0 ? (byte)0 :
                                (byte)Math.Min(frontAlpha,
                                    Math.Round((double)emission[index + channel] * frontAlpha / emitted));
                        }
                        pixels[index + 3] = (byte)rearAlpha;
                        emission[index + 3] = (byte)frontAlpha;
                    }
                rear = Bitmap(pixels, width, height);
                front = Bitmap(emission, width, height);
            }

            /// <summary>
            /// Bakes a lamp photo into an underlay and a lit face. Tinted paints recolor the glass,
            /// then a core glow ellipse is blended in around 67% of the height, and finally
            /// SplitGlass separates the layers.
            /// </summary>
            private LampFace Bake(BitmapSource image)
            {
                int width = image.PixelWidth;
                int height = image.PixelHeight;
                byte[] pixels = new byte[width * height * 4];
                if (image.Format != PixelFormats.Pbgra32)
                    image = new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
                image.CopyPixels(pixels, width * 4, 0);
                if (tint)
                {
                    // Recoloring starts at 27% of the height and fades in over the next ninth.
                    for (int row = (int)(0.27 * height); row < height; row++)
                        for (int column = 0; column < width; column++)
                        {
                            int index = (row * width + column) * 4;
                            int originalAlpha = pixels[index + 3];
                            if (originalAlpha == 0)
                                continue;
                            double mask = Math.Min(1, Math.Max(0, (row / (double)height - 0.27) * 9));
                            // Each channel becomes the pixel's brightest channel times the target
                            // color, so the glass keeps its shading.
                            double maximum = Math.Max(pixels[index],
                                                      Math.Max(pixels[index + 1], pixels[index + 2]));
                            double saturation = Math.Min(1, Math.Max(0,
                                (maximum / originalAlpha - 0.64) / 0.36));
                            // Leave a faint amount of material detail in heavily saturated
                            // filaments; otherwise the colored bulbs can read as flat clip art.
                            double preserveMaterial = 0.025 + 0.38 * saturation * saturation;
                            pixels[index] = Mix(pixels[index],
                                (int)(maximum * (color.B / 255d * (1 - preserveMaterial) +
                                                 preserveMaterial) + 0.5), mask);
                            pixels[index + 1] = Mix(pixels[index + 1],
                                (int)(maximum * (color.G / 255d * (1 - preserveMaterial) +
                                                 preserveMaterial) + 0.5), mask);
                            pixels[index + 2] = Mix(pixels[index + 2],
                                (int)(maximum * (color.R / 255d * (1 - preserveMaterial) +
                                                 preserveMaterial) + 0.5), mask);
                        }
                }
                // The core ellipse is slightly narrower on the dew sprite.
                double radiusX = sprite == 5 ? 0.36 : 0.39;
                double radiusY = sprite == 5 ? 0.24 : 0.245;
                for (int y = (int)((0.67 - radiusY) * height);
                     y < Math.Min(height, (int)Math.Ceiling((0.67 + radiusY) * height)); y++)
                    for (int x = (int)((0.5 - radiusX) * width);
                         x < Math.Min(width, (int)Math.Ceiling((0.5 + radiusX) * width)); x++)
                    {
                        double dx = ((x + 0.5) / width - 0.5) / radiusX;
                        double dy = ((y + 0.5) / height - 0.67) / radiusY;
                        double distance = Math.Sqrt(dx * dx + dy * dy);
                        int index = (y * width + x) * 4;
                        // Nearly transparent pixels, alpha 32 or less, receive no core glow.
                        if (distance < 1 && pixels[index + 3] > 32)
                            Blend(pixels, index, core[(int)(distance * 255 + 0.5)]);
                    }
                BitmapSource colorImage;
                BitmapSource rear;
                SplitGlass(image, pixels, width, height, out rear, out colorImage);
                return new LampFace
                {
                    Bright = colorImage,
                    WhiteUnderlay = rear
                };
            }

            /// <summary>
            /// Samples a radial brush into 256 colors by offset. With colored set, the paint color
            /// is used, whitened toward the center by white × (1 - offset)²; for example white 0.33
            /// mixes 33% toward white at the center. The brush needs at least two stops in
            /// ascending order.
            /// </summary>
            private Color[] Ramp(Brush source, bool colored, double white)
            {
                RadialGradientBrush radial = (RadialGradientBrush)source;
                GradientStopCollection stops = radial.GradientStops;
                Color[] result = new Color[256];
                int segment = 1;
                for (int index = 0; index < result.Length; index++)
                {
                    double offset = index / 255.0;
                    while (segment + 1 < stops.Count && offset > stops[segment].Offset)
                        segment++;
                    GradientStop lower = stops[segment - 1];
                    GradientStop upper = stops[segment];
                    double local = (offset - lower.Offset) / (upper.Offset - lower.Offset);
                    Color a = lower.Color;
                    Color b = upper.Color;
                    byte alpha = Mix(a.A, b.A, local);
                    if (colored)
                    {
                        double boost = white * (1 - offset) * (1 - offset);
                        result[index] = Color.FromArgb(alpha,
                            Mix(color.R, 255, boost), Mix(color.G, 255, boost),
                            Mix(color.B, 255, boost));
                    }
                    else
                        result[index] = Color.FromArgb(alpha,
                            Mix(a.R, b.R, local), Mix(a.G, b.G, local),
                            Mix(a.B, b.B, local));
                }
                return result;
            }

            /// <summary>
            /// Linear mix, rounded and clamped to a byte.
            /// </summary>
            private static byte Mix(int a, int b, double t)
            {
                return (byte)Math.Max(0, Math.Min(255, a + (b - a) * t + 0.5));
            }

            /// <summary>
            /// Renders a 112×112 halo disc from the halo ramp by distance from the center; sprite 0
            /// also gets a brighter bloom inside 41% of the radius.
            /// </summary>
            private FadeImage MakeHalo(bool snow)
            {
                Color[] halo = Ramp((snow ? FrostHalos : Halos)[sprite], true, 0.02);
                Color[] bloom = sprite == 0 ?
                    Ramp(snow ? FrostBloom : GlobeBloom, true, 0.13) : null;
                byte[] pixels = new byte[112 * 112 * 4];
                for (int row = 0; row < 112; row++)
                    for (int column = 0; column < 112; column++)
                    {
                        double dx = (column + 0.5) * 2 / 112 - 1;
                        double dy = (row + 0.5) * 2 / 112 - 1;
                        double distance = Math.Sqrt(dx * dx + dy * dy);
                        if (distance >= 1)
                            continue;
                        int index = (row * 112 + column) * 4;
                        Blend(pixels, index, halo[(int)(distance * 255 + 0.5)]);
                        if (bloom != null && distance < 0.41)
                            Blend(pixels, index, bloom[(int)(distance / 0.41 * 255 + 0.5)]);
                    }
                return new FadeImage(Bitmap(pixels, 112, 112));
            }

            /// <summary>
            /// Straight-alpha source-over onto a premultiplied BGRA pixel.
            /// </summary>
            private static void Blend(byte[] p, int k, Color c)
            {
                int a = c.A, inverse = 255 - a;
                p[k] = (byte)((c.B * a + p[k] * inverse + 127) / 255);
                p[k + 1] = (byte)((c.G * a + p[k + 1] * inverse + 127) / 255);
                p[k + 2] = (byte)((c.R * a + p[k + 2] * inverse + 127) / 255);
                p[k + 3] = (byte)(a + (p[k + 3] * inverse + 127) / 255);
            }

            private static BitmapSource Bitmap(byte[] px, int w, int h)
            {
                BitmapSource image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32,
                                                         null, px, w * 4);
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Layout of one lamp or bead in element pixels. Angle is in degrees, Fraction is the arc
        /// position, and Bloom and Exposure are crowding factors.
        /// </summary>
        private struct Piece
        {
            public Point Center;
            public Point Emitter;
            public double Height;
            public double Width;
            public double Angle;
            public double Top;
            public double Radius;
            public double Fraction;
            public double Bloom;
            public double Exposure;
            public int Sprite;
        }

        /// <summary>
        /// A set of lamp and ribbon sprites, either cut from the embedded sheet or relit from
        /// another set.
        /// </summary>
        private sealed class Details
        {
            public readonly BitmapSource[] Lamps;
            public readonly BitmapSource[] Ribbon = new BitmapSource[16];

            public Details()
            {
                BitmapFrame sheet;
                using (Stream stream = typeof(StrandArt).Assembly
                           .GetManifestResourceStream("DesktopFir.StrandDetails.png"))
                {
                    // A missing resource stops construction with InvalidDataException.
                    if (stream == null)
                        throw new InvalidDataException("В сборке отсутствуют фотографии гирлянд.");
                    sheet = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                                              BitmapCacheOption.OnLoad);
                }
                sheet.Freeze();

                // Six lamp crops, all 184 pixels tall; their order fixes the sprite numbers used
                // throughout the class.
                Lamps = new BitmapSource[6];
                Lamps[0] = Crop(sheet, 4, 4, 122, 184);
                Lamps[1] = Crop(sheet, 196, 4, 84, 184);
                Lamps[2] = Crop(sheet, 388, 4, 83, 184);
                Lamps[3] = Crop(sheet, 4, 196, 86, 184);
                Lamps[4] = Crop(sheet, 196, 196, 183, 184);
                Lamps[5] = Crop(sheet, 388, 196, 102, 184);
                // Sixteen 36×64 ribbon strips in one row, each with its interior made fully
                // opaque.
                for (int index = 0; index < 16; index++)
                    Ribbon[index] = SolidSilk(Crop(sheet, index * 36, 386, 36, 64));
            }

            /// <summary>
            /// Relit copy of another set; lamps use their sprite index and ribbon strips their
            /// strip index.
            /// </summary>
            public Details(Details source, string direction, double shadowDepth)
            {
                Lamps = new BitmapSource[source.Lamps.Length];
                for (int index = 0; index < Lamps.Length; index++)
                    Lamps[index] = Illuminate(source.Lamps[index], direction, shadowDepth,
                                              sprite: index, strip: 0);
                for (int index = 0; index < Ribbon.Length; index++)
                    Ribbon[index] = Illuminate(source.Ribbon[index], direction, shadowDepth,
                                               sprite: -1, strip: index);
            }

            /// <summary>
            /// Returns a copy with the glass below 27% of the height darkened, more so for
            /// non-retro lamps and less for whiter pixels.
            /// </summary>
            internal static BitmapSource DimGlass(BitmapSource image, bool retro)
            {
                int width = image.PixelWidth;
                int height = image.PixelHeight;
                byte[] pixels = new byte[width * height * 4];
                new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0)
                    .CopyPixels(pixels, width * 4, 0);
                for (int y = (int)(height * 0.27); y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int index = (y * width + x) * 4;
                        int alpha = pixels[index + 3];
                        if (alpha == 0)
                            continue;
                        // The smallest channel over alpha measures how close the pixel is to
                        // white.
                        double paintedSaturation = Math.Min(pixels[index],
                            Math.Min(pixels[index + 1], pixels[index + 2])) / (double)alpha;
                        double factor = 1 - Smooth(((double)y / height - 0.27) * 7) *
                            ((retro ? 0.22 : 0.66) - 0.30 * paintedSaturation);
                        for (int channel = 0; channel < 3; channel++)
                            pixels[index + channel] = (byte)(pixels[index + channel] * factor);
                    }
                BitmapSource result = BitmapSource.Create(width, height, 96, 96,
                    PixelFormats.Pbgra32, null, pixels, width * 4);
                result.Freeze();
                return result;
            }

            private static double Smooth(double value)
            {
                double position = Math.Max(0, Math.Min(1, value));
                return position * position * (3 - 2 * position);
            }

            /// <summary>
            /// Applies directional light using a synthetic normal per pixel: lamps curve left to
            /// right and top to bottom, and ribbon strips follow a wave that completes one cycle
            /// over all 16 strips. Shaded paint darkens with the shadow depth, while highlights and
            /// white glass keep their brightness.
            /// </summary>
            private static BitmapSource Illuminate(BitmapSource source, string direction,
                                                   double shadowDepth, int sprite, int strip)
            {
                int width = source.PixelWidth;
                int height = source.PixelHeight;
                int stride = width * 4;
                byte[] before = new byte[stride * height];
                new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0)
                    .CopyPixels(before, stride, 0);
                byte[] after = new byte[before.Length];
                bool segment = sprite < 0;
                double lightX = direction == "right" ? 0.76 : direction == "left" ? -0.76 : 0;
                double lightY = direction == "above" ? -0.93 :
                                direction == "front" ? -0.12 : -0.48;
                // The light vector is unit length; for example light from the right gives (0.76,
                // -0.48, ≈0.44).
                double lightZ = Math.Sqrt(1 - lightX * lightX - lightY * lightY);
                for (int y = 0; y < height; y++)
                {
                    double u = (y + 0.5) / height;
                    for (int x = 0; x < width; x++)
                    {
                        int index = (y * width + x) * 4;
                        // Lamps are mirrored for light from the right; ribbon strips are not.
                        int sourceX = !segment && direction == "right" ? width - x - 1 : x;
                        int sourceIndex = (y * width + sourceX) * 4;
                        int alpha = before[sourceIndex + 3];
                        if (alpha == 0)
                            continue;
                        double v = (x + 0.5) / width;
                        double normalX = segment ?
                            0.64 * Math.Cos(2 * Math.PI * (strip + v) / 16) : 2 * v - 1;
                        double normalY = (2 * u - 1) * (segment ? 0.48 : 0.82);
                        double normalZ = Math.Sqrt(Math.Max(0,
                            1 - normalX * normalX - normalY * normalY));
                        double facing = Math.Max(0, normalX * lightX + normalY * lightY +
                                                    normalZ * lightZ);
                        int maximum = Math.Max(before[sourceIndex],
                            Math.Max(before[sourceIndex + 1], before[sourceIndex + 2]));
                        double highlight = Smooth((maximum - 192) / 50.0);
                        double whiteGlass = (sprite == 0 || sprite == 5) && u > 0.32 ?
                            Smooth((maximum - 108) / 85.0) : 0;
                        double paint = (1 - Smooth((facing - 0.15) / 0.55)) *
                                       (1 - Math.Max(highlight, whiteGlass));
                        // Lit faces reach up to 1.06, slightly above the source brightness.
                        double shadow = 0.89 + 0.17 * facing;
                        double exposure = shadow * (1 - 0.94 * shadowDepth * paint);
                        // On the octagonal retro bulbs the glass gets a gamma lift and a minimum
                        // exposure, so it never falls too dark.
                        bool octagon = sprite >= 1 && sprite <= 3 && u > 0.27;
                        if (octagon)
                            exposure = Math.Max(exposure, 0.78 + 0.12 * facing);
                        after[index + 3] = (byte)alpha;
                        for (int channel = 0; channel < 3; channel++)
                        {
                            double original = before[sourceIndex + channel] / 255.0;
                            if (octagon)
                                original = Math.Pow(original, 0.64) * 0.93 + 0.04;
                            after[index + channel] = (byte)Math.Min(255,
                                255 * original * exposure + 0.5);
                        }
                    }
                }
                BitmapSource result = BitmapSource.Create(width, height, 96, 96,
                    PixelFormats.Bgra32, null, after, stride);
                result.Freeze();
                return result;
            }

            private static BitmapSource Crop(BitmapSource source, int x, int y, int width, int height)
            {
                return PackedImage.Crop(source, new Int32Rect(x, y, width, height));
            }
        }

        /// <summary>
        /// Brushes kept for one lamp between renders: halo, lit glass and a lazily created unlit
        /// glass brush, plus the state needed to retune opacity without redrawing.
        /// </summary>
        private sealed class LampBrushPair
        {
            public readonly ImageBrush Halo = new ImageBrush { Stretch = Stretch.Fill };
            public readonly ImageBrush Glass = new ImageBrush { Stretch = Stretch.Fill };
            public ImageBrush Off;
            public double HaloGain;
            public bool PulseGeometry;
            public ImageBrush OffForPulse => Off ?? (Off = new ImageBrush { Stretch = Stretch.Fill });
        }

        /// <summary>
        /// Rotates by the piece angle about the origin, then moves to the center, updating the
        /// stored transform only when the matrix differs.
        /// </summary>
        private MatrixTransform LampTransform(int index, Piece piece)
        {
            if (lampTransforms.Length != pieces.Length)
                Array.Resize(ref lampTransforms, pieces.Length);

            MatrixTransform transform = lampTransforms[index];
            if (transform == null)
                lampTransforms[index] = transform = new MatrixTransform();

            Matrix matrix = Matrix.Identity;
            matrix.Rotate(piece.Angle);
            matrix.Translate(piece.Center.X, piece.Center.Y);
            if (transform.Matrix != matrix)
                transform.Matrix = matrix;
            return transform;
        }

        /// <summary>
        /// Creates the lamp's brushes on first use. The index must be within lampBrushes, which
        /// EnsureLayout resizes to the piece count.
        /// </summary>
        private LampBrushPair BrushesFor(int piece)
        {
            if (lampBrushes[piece] == null)
                lampBrushes[piece] = new LampBrushPair();
            return lampBrushes[piece];
        }

        /// <summary>
        /// Returns the paint for a piece's current color. Default colors without a custom tint
        /// share one paint per sprite; others are looked up by a key packing RGB into the low 24
        /// bits and the sprite into the top byte, so red (255, 42, 16) on sprite 1 gives
        /// 0x01FF2A10.
        /// </summary>
        private LampPaint LampMaterial(int sprite, int pieceIndex)
        {
            Color color = EmittedColor(sprite, pieceIndex);
            if (!customTint && color == LightColors[sprite])
                return StandardPaint[sprite] ?? (StandardPaint[sprite] =
                    new LampPaint(sprite, color, false));

            int key = color.B | color.G << 8 | color.R << 16 | sprite << 24;
            if (!ColoredPaint.TryGetValue(key, out LampPaint paint))
            {
                if (ColoredPaint.Count >= 96)
                    ColoredPaint.Clear();
                ColoredPaint.Add(key, paint = new LampPaint(sprite, color, true));
            }
            return paint;
        }

        /// <summary>
        /// True for twinkling modes other than "colors" and "combination"; those two change color,
        /// which needs freshly baked paint rather than an opacity change.
        /// </summary>
        private bool BrightnessPulseMode
        {
            get
            {
                if (!Twinkles)
                    return false;
                string mode = GarlandModes.Normalize(kind, lightMode);
                return mode != "colors" && mode != "combination";
            }
        }

        /// <summary>
        /// Opacity is quantized to 1/255 steps and only assigned when it changes.
        /// </summary>
        private static void PulseOpacity(ImageBrush brush, double power)
        {
            double opacity = Math.Min(255, (int)(power * 255 + 0.5)) / 255.0;
            if (brush.Opacity != opacity)
                brush.Opacity = opacity;
        }

        /// <summary>
        /// Updates each retained brush's opacity for the current power instead of redrawing. It
        /// declines whenever layout or shading is dirty, the counts differ, or any lamp was not
        /// drawn in pulse mode. The opacities match DrawString: halo at gain times power, glass at
        /// the square root of power.
        /// </summary>
        private bool TryPulseBrushes()
        {
            if (!BrightnessPulseMode || !pulseBrushesReady || layoutDirty || shadeDirty ||
                lampBrushes.Length != pieces.Length)
                return false;
            for (int index = 0; index < lampBrushes.Length; index++)
                if (lampBrushes[index] == null || !lampBrushes[index].PulseGeometry ||
                    lampBrushes[index].Off == null)
                    return false;
            for (int index = 0; index < lampBrushes.Length; index++)
            {
                LampBrushPair brushes = lampBrushes[index];
                double power = Power(index);
                PulseOpacity(brushes.Halo, brushes.HaloGain * power);
                PulseOpacity(brushes.Glass, Math.Sqrt(power));
                if (brushes.Off.Opacity != 1)
                    brushes.Off.Opacity = 1;
            }
            PulseBrushUpdates++;
            return true;
        }

        /// <summary>
        /// Places the strip boundaries on the pixel path and sets the taper reaches. The result is
        /// reused until a relayout clears ribbonPoseReady or the strip count changes.
        /// </summary>
        private void EnsureRibbonPose(int strips)
        {
            if (ribbonPoseReady && ribbonPose.Length == strips + 1)
                return;
            EnsureRibbonSamples(strips);
            if (ribbonPose.Length != strips + 1)
            {
                ribbonPose = new Point[strips + 1];
                ribbonTransforms = new MatrixTransform[strips];
            }
            double total = distances[distances.Length - 1];
            for (int index = 0; index <= strips; index++)
                ribbonPose[index] = AtDistance(path, distances, total * ribbonArcs[index]);
            // Each reach is 21 perspective-scaled units at its end, limited to 0.01..40% of the
            // total length.
            ribbonFirstReach = Math.Max(0.01, Math.Min(total * 0.4, 21 * lastUnit *
                                                      Perspective(0)));
            ribbonLastReach = Math.Max(0.01, Math.Min(total * 0.4, 21 * lastUnit *
                                                     Perspective(1)));
            ribbonPoseReady = true;
        }

        /// <summary>
        /// Maps strip space, X along the axis and Y across it, to element pixels at the origin; the
        /// stored transform is reused per strip.
        /// </summary>
        private MatrixTransform RibbonTransform(int strip, Point origin, Vector axis)
        {
            Matrix matrix = new Matrix(axis.X, axis.Y, -axis.Y, axis.X, origin.X, origin.Y);
            MatrixTransform transform = ribbonTransforms[strip];
            if (transform == null)
                ribbonTransforms[strip] = transform = new MatrixTransform(matrix);
            else if (transform.Matrix != matrix)
                transform.Matrix = matrix;
            return transform;
        }

        /// <summary>
        /// Packed four-strip images indexed by group of four strips and by shade 0..8.
        /// </summary>
        private readonly BitmapSource[,] ribbonPacks = new BitmapSource[4, 9];

        /// <summary>
        /// First-strip bitmap each pack was built from; a different object means the pack must be
        /// rebuilt.
        /// </summary>
        private readonly BitmapSource[,] ribbonPackKeys = new BitmapSource[4, 9];

        /// <summary>
        /// Places four consecutive shaded strips side by side in one image. The stride spans four
        /// strip widths, and each strip is written at its column offset. First must be a multiple
        /// of four, as DrawRibbon guarantees.
        /// </summary>
        private BitmapSource RibbonPack(int first, int shade)
        {
            int group = first / 4;
            BitmapSource priority = ShadeMaterial(StyledMaterial(photos.Ribbon[first]),
                                                  shade, false);
            if (ReferenceEquals(ribbonPackKeys[group, shade], priority))
                return ribbonPacks[group, shade];
            int width = priority.PixelWidth;
            int height = priority.PixelHeight;
            int stride = width * 16;
            byte[] pixels = new byte[height * stride];
            for (int offset = 0; offset < 4; offset++)
            {
                BitmapSource strip = offset == 0 ? priority :
                    ShadeMaterial(StyledMaterial(photos.Ribbon[first + offset]),
                                  shade, false);
                FormatConvertedBitmap converted = new FormatConvertedBitmap(strip,
                    PixelFormats.Pbgra32, null, 0);
                converted.CopyPixels(Int32Rect.Empty, pixels, stride, offset * width * 4);
            }
            BitmapSource pack = BitmapSource.Create(width * 4, height, 96, 96,
                PixelFormats.Pbgra32, null, pixels, stride);
            pack.Freeze();
            ribbonPackKeys[group, shade] = priority;
            ribbonPacks[group, shade] = pack;
            return pack;
        }

        /// <summary>
        /// Recomputes strip boundary fractions, center fractions and scales when the strip count,
        /// canopy version or plane changed.
        /// </summary>
        private void EnsureRibbonSamples(int strips)
        {
            if (ribbonArcs.Length == strips + 1 && ribbonPathVersion == canopyPathVersion &&
                ribbonPlane == plane)
                return;
            if (ribbonArcs.Length != strips + 1)
            {
                ribbonArcs = new double[strips + 1];
                ribbonCenters = new double[strips];
                ribbonScales = new double[strips];
            }
            for (int index = 0; index <= strips; index++)
                ribbonArcs[index] = ArcFraction(index / (double)strips);
            for (int index = 0; index < strips; index++)
            {
                ribbonCenters[index] = ArcFraction((index + 0.5) / strips);
                ribbonScales[index] = Perspective(ribbonCenters[index]);
            }
            ribbonPathVersion = canopyPathVersion;
            ribbonPlane = plane;
        }

        /// <summary>
        /// Outline of the ribbon at full width, for callers that need its covered area. It is null
        /// for other kinds or for paths shorter than two points.
        /// </summary>
        internal Geometry OpaqueRibbon
        {
            get
            {
                if (kind != "ribbon")
                    return null;
                EnsureLayout();
                if (path.Length < 2)
                    return null;
                Geometry outline = opaqueRibbon;
                if (outline == null)
                    outline = opaqueRibbon = WireOutline(Math.Min(12.5 * lastUnit,
                        distances[distances.Length - 1] * 0.2), new Vector());
                return outline;
            }
        }

        /// <summary>
        /// Chooses whether each ribbon end tapers. Other kinds ignore the call.
        /// </summary>
        public void SetRibbonEnds(bool first, bool last)
        {
            if (kind != "ribbon" || taperStart == first && taperEnd == last)
                return;
            taperStart = first;
            taperEnd = last;
            InvalidateVisual();
        }

        /// <summary>
        /// Computes the taper with the same reaches that EnsureRibbonPose stores, without requiring
        /// the pose.
        /// </summary>
        private double RibbonTaper(double distance, double total)
        {
            return RibbonTaper(distance, total, Math.Max(0.01, Math.Min(
                total * 0.4, 21 * lastUnit * Perspective(0))), Math.Max(0.01,
                Math.Min(total * 0.4, 21 * lastUnit * Perspective(1))));
        }

        /// <summary>
        /// Width factor 0..1 near the tapered ends: linear over each reach, then shaped by w(1.5 -
        /// 0.5w), so 0 stays 0, 0.5 becomes 0.625 and 1 stays 1.
        /// </summary>
        private double RibbonTaper(double distance, double total, double firstReach,
                                   double lastReach)
        {
            double width = 1;
            if (taperStart)
                width = Math.Min(width, distance / firstReach);
            if (taperEnd)
                width = Math.Min(width, (total - distance) / lastReach);
            width = Math.Max(0, width);
            return width * (1.5 - 0.5 * width);
        }

        /// <summary>
        /// Gives a strip's larger end height and its height interpolated at a fraction between the
        /// strip's ends.
        /// </summary>
        private void RibbonProfile(int strip, int strips, double fraction, double height,
                                   double total, out double drawn, out double edge)
        {
            EnsureRibbonPose(strips);
            double start = ribbonArcs[strip];
            double finish = ribbonArcs[strip + 1];
            double left = height * RibbonTaper(start * total, total, ribbonFirstReach,
                                               ribbonLastReach);
            double right = height * RibbonTaper(finish * total, total, ribbonFirstReach,
                                                ribbonLastReach);
            drawn = Math.Max(left, right);
            edge = left + (right - left) * Math.Max(0, Math.Min(1, (fraction - start) /
                Math.Max(1e-6, finish - start)));
        }

        /// <summary>
        /// Trapezoid from half-height left at x = 0 to half-height right at the far end, used to
        /// clip a tapering strip.
        /// </summary>
        private static Geometry TipClip(double width, double left, double right)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(new Point(0, -left), true, true);
                context.LineTo(new Point(width, -right), true, false);
                context.LineTo(new Point(width, right), true, false);
                context.LineTo(new Point(0, left), true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Makes a ribbon strip solid. In each column, every pixel strictly between the first and
        /// last rows with alpha of 90 or more becomes fully opaque, while the edge rows keep their
        /// soft alpha.
        /// </summary>
        private static BitmapSource SolidSilk(BitmapSource source)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            byte[] pixels = new byte[4 * width * height];
            new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0)
                .CopyPixels(pixels, width * 4, 0);
            for (int x = 0; x < width; x++)
            {
                int upper = 0;
                while (upper < height && pixels[(upper * width + x) * 4 + 3] < 90)
                    upper++;
                int lower = height - 1;
                while (lower > upper && pixels[(lower * width + x) * 4 + 3] < 90)
                    lower--;
                for (int y = upper + 1; y < lower; y++)
                    pixels[(y * width + x) * 4 + 3] = 255;
            }
            BitmapSource solid = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32,
                                                    null, pixels, width * 4);
            solid.Freeze();
            return solid;
        }
    }
}
