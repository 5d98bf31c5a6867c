/*
 * Relights a fir-tree picture and catalogue ornament pictures for a named light direction ("left",
 * "right", "above" or anything else as frontal). Each input bitmap is reduced to a premultiplied
 * BGRA raster and turned into a Surface of per-pixel unit normals. The tree's normals come from an
 * embedded 16-bit depth map; an ornament's come from its silhouette rows plus shape-specific
 * models. Render combines diffuse, specular, glint, cast-shadow and shadowDepth-driven dimming
 * terms into a frozen Pbgra32 bitmap. ApplyBranchLight and ApplyCanopyShade then tint or darken an
 * already lit bitmap. All of these keep weakly referenced caches keyed by the source bitmap,
 * guarded by locks on the shared dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {
    internal static class Relighting {
        /// <summary>
        /// Downsizes the source so its longer side is at most maximum, never enlarging it, and
        /// copies it row-major as 4 bytes per pixel in B, G, R, A order. Pbgra32 stores colour
        /// premultiplied by alpha, which is why later code compares channels against the pixel's
        /// alpha rather than 255.
        /// </summary>
        private class Raster {
            public readonly int Width, Height;
            public readonly byte[] Pixels;
            public Raster(BitmapSource source, int maximum) {
                // For example, a 1696×1200 source with maximum 848 gets scale 0.5 and becomes
                // roughly 848×600; a 400×300 source keeps scale 1 and is not transformed.
                var scale = Math.Min(1.0, (double)maximum / Math.Max(source.PixelWidth, source.PixelHeight));
                if (scale < 1) { source = new TransformedBitmap(source, new ScaleTransform(scale, scale)); }
                var bgra = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
                Width = bgra.PixelWidth; Height = bgra.PixelHeight;
                Pixels = new byte[Width * Height * 4];
                bgra.CopyPixels(Pixels, Width * 4, 0);
            }
        }
        /// <summary>
        /// A unit vector in screen space: x grows to the right, y grows downward, z points toward
        /// the viewer. The constructor normalises whatever it is given, so callers may pass
        /// unscaled components.
        /// </summary>
        internal struct Normal {
            public readonly float X, Y, Z;
            public Normal(double x, double y, double z) {
                var scale = 1 / Math.Sqrt(x * x + y * y + z * z);
                X = (float)(x * scale); Y = (float)(y * scale); Z = (float)(z * scale);
            }
            /// <summary>
            /// With both vectors normalised this is the cosine of the angle between them, in the
            /// range -1 to 1.
            /// </summary>
            public double Dot(Normal other) { return X * other.X + Y * other.Y + Z * other.Z; }
        }
        /// <summary>
        /// Normals has one entry per raster pixel. Depth is filled only by PrepareTree. Albedo and
        /// Reflectance are filled only by PrepareAlbedo. CastShadows holds one shadow mask per
        /// direction string, built lazily by CastShadow.
        /// </summary>
        private sealed class Surface : Raster {
            public readonly Normal[] Normals;
            public ushort[] Depth;
            public byte[] Albedo;
            public BitmapSource Reflectance;
            public readonly Dictionary<string, byte[]> CastShadows = new Dictionary<string, byte[]>();
            public Surface(BitmapSource source, int maximum) : base(source, maximum) {
                Normals = new Normal[Width * Height];
            }
        }
        /// <summary>
        /// A colour layer sampled at the tree resolution, together with its last render and the
        /// geometry, direction and shadow depth that produced it, so RenderTreeLayer can return the
        /// earlier bitmap when nothing changed.
        /// </summary>
        private sealed class LayerRaster : Raster {
            public Surface Geometry;
            public string Direction;
            public double ShadowDepth;
            public BitmapSource Lit;
            public LayerRaster(BitmapSource source) : base(source, TreeResolution) {}
        }
        /// <summary>
        /// Longest side of tree rasters; item rasters use 216. RaySteps distances are also
        /// expressed in pixels at this height and are rescaled by the actual raster height.
        /// </summary>
        private const int TreeResolution = 848;
        /// <summary>
        /// Outer map is keyed by id and locked in GetSurface; each inner weak table ties a Surface
        /// to its source bitmap, so the Surface is dropped once that bitmap is unreachable.
        /// </summary>
        private static readonly Dictionary<string, ConditionalWeakTable<BitmapSource, Surface>> Cache =
            new Dictionary<string, ConditionalWeakTable<BitmapSource, Surface>>();
        private static readonly ConditionalWeakTable<BitmapSource, LayerRaster> Layers =
            new ConditionalWeakTable<BitmapSource, LayerRaster>();
        /// <summary>
        /// A fixed direction used as the fill-light term in Render and as the shading that
        /// PrepareAlbedo divides out of non-snowman material photos.
        /// </summary>
        private static readonly Normal PhotoKey = new Normal(-0.48, -0.42, 0.78);
        /// <summary>
        /// Per lit bitmap, graded canopy-shade variants keyed by the packed four-corner shade
        /// codes; values are weak references and may be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<BitmapSource, Dictionary<int, WeakReference>> CanopyVariants =
            new ConditionalWeakTable<BitmapSource, Dictionary<int, WeakReference>>();
        /// <summary>
        /// Per lit bitmap, branch-light variants keyed by the packed 64-bit key built in
        /// ApplyBranchLight.
        /// </summary>
        private static readonly ConditionalWeakTable<BitmapSource, Dictionary<long, WeakReference>> BranchVariants =
            new ConditionalWeakTable<BitmapSource, Dictionary<long, WeakReference>>();
        /// <summary>
        /// One mirrored render per lit bitmap. Because only the lit bitmap is the key, later calls
        /// with that bitmap return the first result whatever id, direction or shadows they pass.
        /// </summary>
        private static readonly ConditionalWeakTable<BitmapSource, BitmapSource> mirroredLights
            = new ConditionalWeakTable<BitmapSource, BitmapSource>();
        /// <summary>
        /// Renders the catalogue picture of id afresh rather than transforming lit; lit serves only
        /// as the cache key. A null lit, or an id the catalogue does not contain, returns lit
        /// unchanged.
        /// </summary>
        internal static BitmapSource MirrorLighting(BitmapSource lit, string id, string direction, double shadows) {
            if (lit == null || !Catalog.Contains(id)) return lit;
            // The mirror's picture is the lit bitmap left-right reversed, so it is
            // rendered with "left" and "right" exchanged.
            return mirroredLights.GetValue(lit, _ =>
                RenderItem(id, Catalog.Picture(id), direction == "left" ? "right" :
                    direction == "right" ? "left" : direction, shadows));
        }
        /// <summary>
        /// The id "fir" selects depth-map normals, scene exposure and cast shadows in GetSurface
        /// and Render.
        /// </summary>
        public static BitmapSource RenderTree(BitmapSource input, string direction, double shadowDepth) {
            return Render("fir", input, direction, shadowDepth);
        }

        /// <summary>
        /// Uses the shared tree's geometry with the layer's own colours. Both rasters are
        /// downscaled toward TreeResolution and must come out the same size, otherwise an
        /// ArgumentException is thrown. Either argument null returns null.
        /// </summary>
        public static BitmapSource RenderTreeLayer(BitmapSource layer, BitmapSource sharedTree,
                string direction, double shadowDepth) {
            if (layer == null || sharedTree == null) return null;
            var geometry = GetSurface("fir", sharedTree);
            // Creates the layer's raster once per layer bitmap; later calls reuse it and its
            // cached render.
            var cache = Layers.GetValue(layer, image => new LayerRaster(image));
            if (cache.Width != geometry.Width || cache.Height != geometry.Height)
                throw new ArgumentException(AppLanguage.T("Слои хвои и карта рельефа должны быть совмещены."));
            // The lock serialises renders of one layer and keeps Lit and its three recorded inputs
            // consistent. Reuse requires the very same geometry instance, which changes whenever
            // sharedTree is a different bitmap.
            lock (cache) {
                if (cache.Lit != null && ReferenceEquals(cache.Geometry, geometry) &&
                        cache.Direction == direction && cache.ShadowDepth == shadowDepth) return cache.Lit;
                cache.Lit = Render("fir", geometry, cache, direction, shadowDepth);
                cache.Geometry = geometry; cache.Direction = direction; cache.ShadowDepth = shadowDepth;
                return cache.Lit;
            }
        }

        /// <summary>
        /// Any id other than "fir" goes through the item path: silhouette-based normals, no cast
        /// shadows, and no scene exposure.
        /// </summary>
        public static BitmapSource RenderItem(string id, BitmapSource input, string direction, double shadowDepth) {
            return Render(id, input, direction, shadowDepth);
        }

        /// <summary>
        /// X, Y, Z is the direction from which a surface point reflects the viewer's straight-on
        /// line of sight (0, 0, 1); Edge grows toward the silhouette.
        /// </summary>
        internal struct MirrorRay {
            public float X, Y, Z, Edge;
        }

        /// <summary>
        /// Worked example: normal (0, 0, 1) gives ray (0, 0, 1) and Edge 0. Normal (0.6, 0, 0.8)
        /// gives ray (0.96, 0, 0.28) and Edge 0.04, because r = 2(n·v)n − v with v = (0, 0, 1).
        /// </summary>
        internal static MirrorRay[] MirrorRays(string id, int width, int height) {
            var normals = ItemNormals(id, width, height);
            var rays = new MirrorRay[width * height];
            for (var i = 0; i < rays.Length; i++) {
                var n = normals[i];
                rays[i] = new MirrorRay { X = (float)(2 * n.Z * n.X), Y = (float)(2 * n.Z * n.Y),
                    Z = (float)(2 * n.Z * n.Z - 1), Edge = (float)((1 - n.Z) * (1 - n.Z)) };
            }
            return rays;
        }

        /// <summary>
        /// Nearest-neighbour resample of the item's normals at pixel centres, using integer
        /// division. Example: a 216-row surface sampled to 4 rows reads source rows 27, 81, 135 and
        /// 189.
        /// </summary>
        internal static Normal[] ItemNormals(string id, int width, int height) {
            var data = GetSurface(id, Catalog.Picture(id));
            var normals = new Normal[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++) normals[y * width + x] =
                    data.Normals[((2 * y + 1) * data.Height / (2 * height)) * data.Width + (2 * x + 1) * data.Width / (2 * width)];
            return normals;
        }

        // The raw picture the relighting mathematics works on. Baked relighting sets
        // turn their photographs into nearly flat reflectance, so using the displayed
        // picture as input would treat the camera flash as its first light.
        internal static BitmapSource MaterialPhoto(string id) {
            // Only eu-snow and eu-stocking- ids have a flattened reflectance; every other id gets
            // its catalogue picture unchanged.
            var source = Catalog.Picture(id);
            if (!id.StartsWith("eu-snow", StringComparison.Ordinal) &&
                    !id.StartsWith("eu-stocking-", StringComparison.Ordinal)) return source;
            var data = GetSurface(id, source);
            // Building the Surface runs PrepareAlbedo for these prefixes, which sets Reflectance;
            // the fallback returns the plain picture if it is still null.
            return data.Reflectance ?? source;
        }

        /// <summary>
        /// Returns the cached Surface for this id and bitmap, building it on first use. The
        /// dictionary lock covers only finding or adding the per-id table;
        /// ConditionalWeakTable.GetValue handles the per-bitmap entry.
        /// </summary>
        private static Surface GetSurface(string id, BitmapSource input) {
            ConditionalWeakTable<BitmapSource, Surface> bySource;
            lock (Cache) {
                if (!Cache.TryGetValue(id, out bySource)) Cache.Add(id, bySource = new ConditionalWeakTable<BitmapSource, Surface>());
            }
            bool tree = id == "fir";
            return bySource.GetValue(input, image => {
                var data = new Surface(image, tree ? TreeResolution : 216);
                if (tree) PrepareTree(data);
                else {
                    // The shape models in PrepareItem are chosen from the value Catalog.FamilyOf
                    // returns, while the albedo test below uses the full id. PrepareItem must run
                    // first because PrepareAlbedo reads the normals it writes.
                    PrepareItem(Catalog.FamilyOf(id), data);
                    if (id.StartsWith("eu-snow", StringComparison.Ordinal) ||
                            id.StartsWith("eu-stocking-", StringComparison.Ordinal)) PrepareAlbedo(data, id);
                }
                return data;
            });
        }
        /// <summary>
        /// Unit vectors pointing from the surface toward the light, with y negative meaning upward.
        /// Any unrecognised direction, including null, gets a nearly frontal light with a slight
        /// upward tilt.
        /// </summary>
        private static Normal Light(string direction) {
            switch (direction) {
                case "left":  return new Normal(-0.86, -0.35, 0.46);
                case "right": return new Normal(0.86, -0.35, 0.46);
                case "above": return new Normal(-0.06, -0.93, 0.38);
                default:      return new Normal(0, -0.08, 1);
            }
        }

        /// <summary>
        /// uv is a position in the tree raster normalised to 0–1 with y downward. crosswise divides
        /// the horizontal offset from the centre line by a half-width that widens from 0.046 at the
        /// top to 0.546 at the bottom, following a cone.
        /// </summary>
        internal static double SceneExposure(Point uv, string direction) {
            double height = Math.Max(0, Math.Min(1, uv.Y));
            double crosswise = (uv.X - 0.5) / (0.046 + 0.5 * height);
            double raw;
            // Example: direction "left" at uv (0.25, 0.5) gives crosswise −0.845 and raw = 0.47 +
            // 0.473 + 0.01 ≈ 0.953, so the left flank is nearly fully exposed. Frontal light at
            // the centre gives raw 0.975.
            if (direction == "left" || direction == "right")
                raw = 0.47 + 0.56 * (direction == "left" ? -crosswise : crosswise) + 0.1 * (0.6 - height);
            else if (direction == "above") raw = 1.15 - 0.99 * height + 0.05 * (1 - Math.Min(1, Math.Abs(crosswise)));
            else raw = 1.02 - 0.37 * Math.Min(1, Math.Abs(crosswise)) - 0.09 * height;
            raw = Math.Max(0, Math.Min(1, raw));
            // Smoothstep (3r² − 2r³) keeps 0 and 1 fixed and flattens both ends; 0.953 becomes
            // about 0.994.
            return raw * raw * (3 - 2 * raw);
        }

        private static BitmapSource Render(string id, BitmapSource input, string direction, double shadowDepth) {
            // Geometry and colours both come from the same Surface on this path.
            if (input == null) return null;
            var data = GetSurface(id, input);
            return Render(id, data, data, direction, shadowDepth);
        }

        // photo differs from data for the tree: its raster comes from the layer's
        // own picture while the geometry belongs to the cached shared tree.
        private static BitmapSource Render(string id, Surface data, Raster photo, string direction, double shadowDepth) {
            // Clamps to the range 0 to 1; a NaN fails the comparison and becomes 0.
            shadowDepth = shadowDepth > 0 ? Math.Min(1, shadowDepth) : 0;
            bool tree = id == "fir", snow = id == "ball-silver" || id == "drop-silver" || id == "star-silver";
            var light = Light(direction);
            // Half vector between the light and the view direction (0, 0, 1), used for the
            // highlight and glint.
            var eye = new Normal(light.X, light.Y, light.Z + 1);
            string family = Catalog.FamilyOf(id);
            // These shapes receive an extra elliptical glint on top of the ordinary highlight.
            bool ball = Catalog.IsBall(id) || family == "drop" || id == "bell" || id == "mushroom" ||
                id == "top-ruby" || id == "top-spire" || id == "top-snowflake" || CollectionArt.IsGlossy(id);
            // Only the tree gets a cast-shadow mask; a null direction is cached under "front",
            // matching Light's default case.
            var shadows = tree ? CastShadow(data, light, direction ?? "front") : null;
            var pixels = new byte[photo.Pixels.Length];
            // PrepareAlbedo's flattened colours replace the photo when present; alpha is still
            // read from photo.
            var baseColors = data.Albedo ?? photo.Pixels;
            // photo.Pixels is indexed with i * 4, so photo must have data's dimensions.
            // RenderTreeLayer checks this, and on the single-source path the two are the same
            // object.
            for (int i = 0; i < data.Normals.Length; i++) {
                int p = i * 4, alpha = photo.Pixels[p + 3];
                // Fully transparent pixels stay zero in the fresh array.
                if (alpha == 0) continue;
                var normal = data.Normals[i];
                double light_component = normal.Dot(light);
                double blocked = shadows == null ? 0 : shadows[i] / 255.0;
                double exposure = tree ? SceneExposure(new Point((i % data.Width + 0.5) / data.Width,
                    (i / data.Width + 0.5) / data.Height), direction) : 1;
                // Lambert term reduced by the cast shadow: up to 22% for the tree and up to 78%
                // for items.
                double front = Math.Max(0, light_component) * (1 - (tree ? 0.22 : 0.78) * blocked);
                double fillLight = Math.Max(0, normal.Dot(PhotoKey));
                // The 0.36 floor keeps diffuse at 0.6 or more. Example: front 1 with fill 0 gives
                // √2.05 ≈ 1.43; front 0 with fill 1 gives √0.61 ≈ 0.78. With an albedo the term is
                // instead linear, from 0.36 to 1.16.
                double diffuse = Math.Sqrt(Math.Max(0.36, 0.91 + 1.14 * front - 0.30 * fillLight));
                if (data.Albedo != null) diffuse = 0.36 + 0.80 * front;
                double tight = Math.Max(0, normal.Dot(eye));
                // Four squarings raise the half-vector cosine to the 16th power; items square it
                // once more, giving the 32nd power, for a tighter highlight.
                tight *= tight; tight *= tight; tight *= tight; tight *= tight;
                double highlight = tree ? 0.017 * tight : 0.18 * tight * tight;
                if (ball) {
                    // Gaussian spot where the normal's x and y come near the half vector's, with
                    // horizontal scale 0.15 and vertical scale 0.19. It is cut off beyond squared
                    // distance 5 and on normals with z ≤ 0.35. Its peak adds 0.43.
                    double glintX = (normal.X - eye.X) / 0.15,
                        glintY = (normal.Y - eye.Y) / 0.19,
                        glintDistance2 = glintX * glintX + glintY * glintY;
                    if (glintDistance2 < 5 && normal.Z > 0.35)
                        highlight += 0.43 * Math.Exp(-1.24 * glintDistance2);
                }
                // On the bell, rows in the top 28% of the raster keep only 15% of their highlight.
                if (id == "bell" && i / data.Width < 0.28 * data.Height) highlight *= 0.15;
                if (id == "top-wire") highlight *= 0.76;
                // facing remaps the light cosine from −0.035…0.775 onto 0…1. Dimming is therefore
                // 0 on surfaces facing the light, 1 on surfaces turned away, and never less than
                // the cast shadow.
                double facing = Math.Max(0, Math.Min(1, (light_component + 0.035) / 0.81));
                double lightDimming = Math.Max(blocked, 1 - facing * facing * (3 - 2 * facing));
                if (tree) {
                    // For the tree, dimming and diffuse are replaced by terms driven by
                    // SceneExposure, so the silhouette-wide cone lighting dominates the local
                    // normals.
                    lightDimming = 1 - exposure * (0.84 + 0.16 * Math.Max(0, Math.Min(1, 0.5 + 0.5 * light_component))) * (1 - 0.22 * blocked);
                    diffuse = 0.97 + 0.12 * exposure + 0.18 * front - 0.095 * fillLight;
                    highlight *= exposure;
                }
                // At shadowDepth 0 nothing is dimmed; at 1 with full dimming only 1.8% of the
                // light remains. For the silver pieces, part of the lost light returns. Example:
                // depth 0.5 with full dimming gives 0.509, raised for snow by 0.491 × 0.68 × 0.75
                // to about 0.759.
                double bodyTransmission = 1 - 0.982 * shadowDepth * lightDimming;
                if (snow) bodyTransmission += (1 - bodyTransmission) * 0.68 * (1 - shadowDepth * shadowDepth);
                double lit = diffuse * bodyTransmission;
                // Multiplying by alpha turns the highlight into premultiplied byte units, which
                // Shade adds directly.
                double specular = highlight * (1 - blocked * (0.78 + 0.2 * shadowDepth)) * alpha;
                if (!tree) {
                    // The darkest channel over alpha measures how white the painted pixel already
                    // is. Values above 0.42 count as a highlight printed into the photo; those are
                    // darkened further where the light is dimmed, unless an albedo already
                    // flattened them.
                    int paintLuminance = Math.Min(baseColors[p],
                        Math.Min(baseColors[p + 1], baseColors[p + 2]));
                    double paintHighlight = Math.Max(0, (paintLuminance / (double)alpha - 0.42) / 0.58);
                    if (data.Albedo == null) lit *= 1 - 0.84 * paintHighlight * lightDimming * (0.28 + 0.72 * shadowDepth);
                    specular *= 1 - lightDimming * (0.38 + 0.59 * shadowDepth);
                }

                // Positive where the light is strong: there blue is reduced and red raised; in
                // shade the shift reverses.
                double cool = front - 0.4;
                // A small green-weighted additive lift for the tree only, scaled by exposure and
                // transmission.
                double sceneLight = tree ? bodyTransmission * exposure *
                    (0.028 + 0.058 * Math.Max(0, front - 0.44 * fillLight)) * alpha : 0;
                // Byte order is B, G, R, A, so this first line is blue.
                pixels[p]     = Shade(baseColors[p],     lit - 0.036 * cool * bodyTransmission, specular * 0.79 + sceneLight * 0.25, alpha);
                pixels[p + 1] = Shade(baseColors[p + 1], lit,                      specular * 0.94 + sceneLight, alpha);
                pixels[p + 2] = Shade(baseColors[p + 2], lit + 0.026 * cool * bodyTransmission, specular + sceneLight * 0.77, alpha);
                pixels[p + 3] = (byte)alpha;
            }
            var result = BitmapSource.Create(data.Width, data.Height, 96, 96,
                PixelFormats.Pbgra32, null, pixels, data.Width * 4);
            // Freezing makes the bitmap immutable and usable from other threads.
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Multiplies the channel, then adds the highlight scaled by the remaining headroom below
        /// alpha, and clamps to 0…alpha so the premultiplied value stays valid. Example: value 100,
        /// multiplier 0.8, highlight 50, alpha 200 gives 80 + 50 × 0.6 = 110.
        /// </summary>
        private static byte Shade(byte value, double multiplier, double highlight, int alpha) {
            double darkened = value * multiplier;
            double white = darkened + highlight * (1 - Math.Min(1, darkened / alpha));
            return (byte)Math.Max(0, Math.Min(alpha, white + 0.5));
        }

        /// <summary>
        /// Shadow-ray distances in pixels at TreeResolution height, spaced ever wider; CastShadow
        /// and CanopyShadow both march along them.
        /// </summary>
        private static readonly int[] RaySteps = new[] { 3, 6, 11, 19, 31, 49, 72 };

        /// <summary>
        /// Plain grade: no material and zero contrast, so no hardware is looked up.
        /// </summary>
        public static BitmapSource ApplyBranchLight(BitmapSource litPhoto, Color branchColor, int plane) {
            return ApplyBranchLight(litPhoto, branchColor, plane, null, 0);
        }

        // The same branch-light grade, optionally shaped by a material's hardware:
        // with a negative contrast the hardware blends between the coloured and the
        // neutral grade; without a material the plain grade applies.
        internal static BitmapSource ApplyBranchLight(BitmapSource litPhoto, Color branchColor,
                int plane, string material, double contrast) {
            // A fully transparent branch colour leaves the picture unchanged.
            if (litPhoto == null || branchColor.A == 0) return litPhoto;
            plane = Math.Max(0, Math.Min(2, plane));
            bool isBow = material == "eu-bow-gold" || material == "eu-bow-velvet";
            // Only negative contrast produces a tier, from 1 to 100; zero or positive contrast
            // gives tier 0 and no hardware.
            int tier = (int)Math.Round(100 * Math.Max(0, Math.Min(1, -contrast)));

            // The branches' 5-bit colour, not the 8-bit display value.
            int rCode = branchColor.R + 4 >> 3, gCode = branchColor.G + 4 >> 3, bCode = branchColor.B + 4 >> 3;
            var hardware = tier > 0 ? OrnamentHardware.For(material) : null;
            // Branch colour, plane, material flag and tier in the low word; the
            // hardware's own key in the high word.
            var key = (long)(uint)(rCode | gCode << 6 | bCode << 12 | plane << 18 |
                (isBow ? 1 : 0) << 20 | tier << 21) |
                (hardware == null ? 0L : (long)hardware.CacheKey << 32);
            var bySource = BranchVariants.GetOrCreateValue(litPhoto);
            // The lock covers both the lookup and the insert, so two threads cannot both store
            // into the same dictionary at once.
            lock (bySource) {
                WeakReference cachedReference;
                if (bySource.TryGetValue(key, out cachedReference) &&
                        cachedReference.Target is BitmapSource cached) return cached;

                // Code 32 times 8 is 256, hence the cap at 255.
                double red = Math.Min(255, rCode * 8) / 255.0;
                double green = Math.Min(255, gCode * 8) / 255.0;
                double blue = Math.Min(255, bCode * 8) / 255.0;
                double luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;

                // Neutral level, scaled by the plane (0 = 0.8 ... 2 = 1.0).
                double neutral = (0.18 + 0.97 * Math.Sqrt(Math.Min(1, luminance / 0.4))) * (0.8 + 0.1 * plane);
                double calibratedNeutral = 0.18 / (0.2 + luminance);
                double tierTransition = isBow ? 0.12 : 1;
                double anchor = calibratedNeutral * tierTransition;
                // The colour spread shrinks as the tier rises, to 2^−1.55 ≈ 0.34 of the anchor at
                // tier 100; the neutral multipliers below always use the unscaled anchor.
                double normalization = anchor * Math.Pow(2, -1.55 * tier / 100.0);

                double colorR = neutral - 1 + normalization * (red - luminance);
                double colorG = neutral - 1 + normalization * (green - luminance);
                double colorB = neutral - 1 + normalization * (blue - luminance);
                double neutralR = neutral - 1 + anchor * (red - luminance);
                double neutralG = neutral - 1 + anchor * (green - luminance);
                double neutralB = neutral - 1 + anchor * (blue - luminance);

                int width = litPhoto.PixelWidth, height = litPhoto.PixelHeight;
                var source = litPhoto.Format == PixelFormats.Pbgra32 ? litPhoto :
                    new FormatConvertedBitmap(litPhoto, PixelFormats.Pbgra32, null, 0);
                var pixels = new byte[width * height * 4];
                source.CopyPixels(pixels, width * 4, 0);
                for (int row = 0; row < height; row++) {
                    // Rows brighten from a factor of 0.94 at the top to 1.0 at the bottom.
                    double verticalLight = 0.94 + 0.06 * (row + 0.5) / height;
                    for (int p = row * width * 4, end = p + width * 4; p < end; p += 4) {
                        int alpha = pixels[p + 3];
                        if (alpha == 0) continue;
                        int top = Math.Max(pixels[p], Math.Max(pixels[p + 1], pixels[p + 2]));
                        int bottom = Math.Min(pixels[p], Math.Min(pixels[p + 1], pixels[p + 2]));
                        // glass rates how pale a pixel is, as a weighted max/min over alpha mapped
                        // from 0.4…0.9 onto 0…1. glitter rises from 0 at neutral 0.68 to 1 at 1.2.
                        // Together they spare bright pale pixels from part of the grade.
                        double glass = Math.Min(1, Math.Max(0, (0.35 * top + 0.65 * bottom) / alpha - 0.4) / 0.5);
                        double glitter = Math.Max(0, Math.Min(1, (neutral - 0.68) / 0.52));
                        double amount = verticalLight * (1 - glitter * glass * glass * (3 - 2 * glass));
                        double multiplierR = colorR, multiplierG = colorG, multiplierB = colorB;
                        if (hardware != null) {
                            // Only the returned value is used here: 0 or below selects the neutral
                            // multipliers, 1 or above keeps the coloured ones, and values in
                            // between blend linearly.
                            double northBodyLight = hardware.BodyAt(p / 4 % width, row, width, height);
                            if (northBodyLight <= 0) {
                                multiplierR = neutralR; multiplierG = neutralG; multiplierB = neutralB;
                            } else if (northBodyLight < 1) {
                                multiplierR = neutralR + northBodyLight * (colorR - neutralR);
                                multiplierG = neutralG + northBodyLight * (colorG - neutralG);
                                multiplierB = neutralB + northBodyLight * (colorB - neutralB);
                            }
                        }
                        // Each channel is scaled by 1 + amount × multiplier and capped at alpha to
                        // stay premultiplied; blue takes the blue multiplier because of the BGRA
                        // order.
                        pixels[p] = (byte)Math.Min(alpha, pixels[p] * (1 + amount * multiplierB) + 0.5);
                        pixels[p + 1] = (byte)Math.Min(alpha, pixels[p + 1] * (1 + amount * multiplierG) + 0.5);
                        pixels[p + 2] = (byte)Math.Min(alpha, pixels[p + 2] * (1 + amount * multiplierR) + 0.5);
                    }
                }
                var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
                result.Freeze();
                // Once eight variants are held the whole dictionary is emptied; the weak
                // references also let entries lapse earlier.
                if (bySource.Count >= 8) bySource.Clear();
                bySource[key] = new WeakReference(result);
                return result;
            }
        }

        /// <summary>
        /// Darkens an ornament bitmap by the tree canopy's shadow. The shade is sampled at four
        /// points around the body centre on the tree's depth map, then interpolated bilinearly
        /// across the bitmap. Null inputs, and a shadowDepth or heightFraction that is not positive
        /// (including NaN), return the input unchanged.
        /// </summary>
        public static BitmapSource ApplyCanopyShade(BitmapSource litPhoto, BitmapSource treeSource,
                Point bodyCenter, double heightFraction, string direction, double shadowDepth,
                bool mirrored = false) {
            if (litPhoto == null || treeSource == null || !(shadowDepth > 0) || !(heightFraction > 0)) return litPhoto;
            var tree = GetSurface("fir", treeSource);
            // bodyCenter is in 0–1 tree coordinates and is converted here to tree raster pixels.
            double x = bodyCenter.X * (tree.Width - 1), y = bodyCenter.Y * (tree.Height - 1);
            double treeHeight = heightFraction * tree.Height;
            // bodyHeight is treeHeight scaled by the lit bitmap's width-to-height ratio and sets
            // the horizontal spread of the four samples.
            double bodyHeight = treeHeight * litPhoto.PixelWidth / litPhoto.PixelHeight;
            int receiverDepth = DepthAt(tree, x, y);
            double horizontalOffset = bodyHeight * 0.36, verticalOffset = treeHeight * 0.34;
            var light = Light(direction);
            // The full 16-bit depth range spans 0.54 raster heights, the same factor PrepareTree
            // and CastShadow use.
            double depthToPixels = 0.54 * tree.Height / 65535.0;
            // The ornament is placed in front of the tree surface at its centre by at least one
            // pixel, or 16% of the smaller of bodyHeight and treeHeight.
            double receiver = receiverDepth * depthToPixels + Math.Max(1, Math.Min(bodyHeight, treeHeight) * 0.16);
            // Each corner value is at most 0.99 × 15, so it rounds to 0…15 and fits the four bits
            // it gets in the key.
            double darkness = 15 * Math.Min(1, shadowDepth);
            double orthogonal = SceneExposure(bodyCenter, direction);
            double floor = 0.99 * (1 - orthogonal);
            // When the centre falls on empty tree area (depth 0) only the exposure-based floor
            // remains.
            double skyShadow = receiverDepth == 0 ? 0 : 0.78 * orthogonal;
            int c00 = (int)Math.Round(darkness * (floor +
                skyShadow * CanopyShadow(tree, x - horizontalOffset, y - verticalOffset, receiver, depthToPixels, light)));
            int c10 = (int)Math.Round(darkness * (floor +
                skyShadow * CanopyShadow(tree, x + horizontalOffset, y - verticalOffset, receiver, depthToPixels, light)));
            int c01 = (int)Math.Round(darkness * (floor +
                skyShadow * CanopyShadow(tree, x - horizontalOffset, y + verticalOffset, receiver, depthToPixels, light)));
            int c11 = (int)Math.Round(darkness * (floor +
                skyShadow * CanopyShadow(tree, x + horizontalOffset, y + verticalOffset, receiver, depthToPixels, light)));
            // The shadow lives in the world; a mirror presents that same world's
            // silhouette laterally reversed.
            if (mirrored) {
                // Exchanges the left and right corners of both rows.
                int swap = c00; c00 = c10; c10 = swap; swap = c01; c01 = c11; c11 = swap;
            }
            int key = c00 | c10 << 4 | c01 << 8 | c11 << 12;
            // All four corners zero means no shade at all, so the input is returned without
            // caching.
            if (key == 0) return litPhoto;
            var bySource = CanopyVariants.GetOrCreateValue(litPhoto);
            lock (bySource) {
                WeakReference cachedReference;
                if (bySource.TryGetValue(key, out cachedReference) &&
                        cachedReference.Target is BitmapSource cached) return cached;
                int widthPixels = litPhoto.PixelWidth, heightPixels = litPhoto.PixelHeight;
                var bgra = litPhoto.Format == PixelFormats.Pbgra32 ? litPhoto :
                    new FormatConvertedBitmap(litPhoto, PixelFormats.Pbgra32, null, 0);
                var pixels = new byte[widthPixels * heightPixels * 4];
                bgra.CopyPixels(pixels, widthPixels * 4, 0);
                for (int row = 0; row < heightPixels; row++) {
                    double v = (row + 0.5) / heightPixels;
                    double left = c00 + (c01 - c00) * v, right = c10 + (c11 - c10) * v;
                    for (int column = 0; column < widthPixels; column++) {
                        int base_ = (row * widthPixels + column) * 4;
                        if (pixels[base_ + 3] == 0) continue;
                        double u = (column + 0.5) / widthPixels;
                        // Code 15 leaves 6% of the colour; code 5 leaves about 69%. Alpha is
                        // untouched, and multipliers at or below 1 keep channels at or below it.
                        double percent = left + (right - left) * u, multiplier = 1 - percent * (0.94 / 15);
                        pixels[base_] = (byte)(0.5 + multiplier * pixels[base_]);
                        pixels[base_ + 1] = (byte)(0.5 + multiplier * pixels[base_ + 1]);
                        pixels[base_ + 2] = (byte)(0.5 + multiplier * pixels[base_ + 2]);
                    }
                }
                var result = BitmapSource.Create(widthPixels, heightPixels, 96, 96, PixelFormats.Pbgra32,
                    null, pixels, widthPixels * 4);
                result.Freeze();
                // Emptied entirely at sixteen entries.
                if (bySource.Count >= 16) bySource.Clear();
                bySource[key] = new WeakReference(result);
                return result;
            }
        }

        /// <summary>
        /// Nearest pixel with halves rounded up. Anything outside the raster reads 0, which callers
        /// treat as no tree.
        /// </summary>
        private static int DepthAt(Surface tree, double px, double py) {
            int x = (int)Math.Floor(px + 0.5), y = (int)Math.Floor(py + 0.5);
            return x >= 0 && x < tree.Width && y >= 0 && y < tree.Height ? tree.Depth[y * tree.Width + x] : 0;
        }

        /// <summary>
        /// Marches from (x, y) toward the light at each RaySteps distance, with the ray rising by
        /// light.Z per pixel travelled. Where the tree's depth exceeds the ray's, the excess is
        /// softened over a transition that widens with distance. Returns the strongest
        /// smoothstepped value, 0…1; samples on depth 0 are skipped.
        /// </summary>
        private static double CanopyShadow(Surface tree, double x, double y, double receiver, double depthToPixels, Normal light) {
            double lateral = Math.Sqrt(light.X * light.X + light.Y * light.Y);
            double value = 0;
            foreach (int step in RaySteps) {
                double pixelDistance = step * tree.Height / (double)TreeResolution;
                double rayDepth = receiver + pixelDistance * light.Z;
                int sample = DepthAt(tree, x + pixelDistance * light.X, y + pixelDistance * light.Y);
                if (sample == 0) continue;
                double blocking = sample * depthToPixels - rayDepth;
                // The 0.7 offset starts shading slightly before the tree actually reaches the ray;
                // the divisor grows with distance to widen the penumbra.
                double scaled = Math.Max(0, Math.Min(1, (blocking + 0.7) / (2.3 + pixelDistance * lateral * 0.18)));
                value = Math.Max(value, scaled * scaled * (3 - 2 * scaled));
            }
            return value;
        }

        private static void PrepareTree(Surface data) {
            BitmapSource sourceDepth;
            // The depth map is read from the embedded resource each time a tree Surface is built;
            // a missing resource raises FileNotFoundException.
            using (var stream = typeof(Relighting).Assembly.GetManifestResourceStream("DesktopFir.fir-depth.png")) {
                if (stream == null) throw new System.IO.FileNotFoundException("DesktopFir.fir-depth.png");
                sourceDepth = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames[0];
                sourceDepth.Freeze();
            }
            int width = data.Width, height = data.Height;
            var depthImage = sourceDepth;
            // Stretched independently on each axis when its size differs from the raster, so depth
            // and colour pixels line up.
            if (depthImage.PixelWidth != width || depthImage.PixelHeight != height)
                depthImage = new TransformedBitmap(depthImage, new ScaleTransform(
                    width / (double)depthImage.PixelWidth, height / (double)depthImage.PixelHeight));
            var gray16 = new FormatConvertedBitmap(depthImage, PixelFormats.Gray16, null, 0);
            var depths = new ushort[width * height];
            gray16.CopyPixels(depths, width * 2, 0);
            data.Depth = depths;

            // Normals come from depth differences up to 2 pixels away, clamped at the raster
            // edges. Each slope is converted to pixel units and limited to ±3 before building
            // (−sx, −sy, 1), so surfaces tilt away from rising depth.
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++) {
                    int pixel = row * width + column;
                    int left = Math.Max(0, column - 2), right = Math.Min(width - 1, column + 2);
                    int above = Math.Max(0, row - 2), below = Math.Min(height - 1, row + 2);
                    double horizontal = Slope(depths[pixel], depths[row * width + left], depths[row * width + right], column - left, right - column);
                    double vertical = Slope(depths[pixel], depths[above * width + column], depths[below * width + column], row - above, below - row);
                    double depthToPixels = 0.54 * height / 65535.0;
                    data.Normals[pixel] = new Normal(-Math.Max(-3, Math.Min(3, horizontal * depthToPixels)),
                                                     -Math.Max(-3, Math.Min(3, vertical * depthToPixels)), 1);
                }
        }

        /// <summary>
        /// Per-pixel cast-shadow strength, 0…255, for light arriving with a sideways component.
        /// Nearly frontal light (lateral below 0.2, as with the default direction) returns null.
        /// Masks are cached per direction string under a lock on the cache.
        /// </summary>
        private static byte[] CastShadow(Surface data, Normal light, string direction) {
            double lateral = Math.Sqrt(light.X * light.X + light.Y * light.Y);
            if (lateral < 0.2) return null;
            lock (data.CastShadows) {
                byte[] shadow;
                if (data.CastShadows.TryGetValue(direction, out shadow)) return shadow;
                int width = data.Width, height = data.Height;
                shadow = new byte[width * height];
                // Each step compares a pixel with the pixel one step toward the light. Example for
                // "left" at height 848: step 3 gives offset (−3, −1), and the ray has climbed 3 ×
                // 0.444 / 0.896 + 1.4 ≈ 2.89 pixels before a neighbour can block it.
                foreach (int px in RaySteps) {
                    double pixelDistance = px * height / (double)TreeResolution;
                    int dx = (int)Math.Round(pixelDistance * light.X / lateral);
                    int dy = (int)Math.Round(pixelDistance * light.Y / lateral);
                    // The bounds keep pixel + delta inside the raster without wrapping across
                    // rows.
                    int left = Math.Max(0, -dx), right = Math.Min(width, width - dx);
                    int top = Math.Max(0, -dy), bottom = Math.Min(height, height - dy);
                    double startingDepth = pixelDistance * light.Z / lateral + 1.4;
                    double penumbra = 2.8 + pixelDistance * 0.15;
                    int delta = dy * width + dx;
                    for (int row = top; row < bottom; row++)
                        for (int column = left; column < right; column++) {
                            int pixel = row * width + column;
                            int depth = data.Depth[pixel];
                            int upstream = data.Depth[pixel + delta];
                            // Background pixels never receive shadow, and only a nearer
                            // (higher-depth) upstream pixel can cast one.
                            if (depth == 0 || upstream <= depth) continue;
                            double blocking = (upstream - depth) * (0.54 * height / 65535.0) - startingDepth;
                            if (blocking <= 0) continue;
                            double scaled = Math.Min(1, blocking / penumbra);
                            scaled = scaled * scaled * (3 - 2 * scaled);
                            // The strongest shadow across all steps is kept.
                            shadow[pixel] = Math.Max(shadow[pixel], (byte)(255 * scaled));
                        }
                }
                data.CastShadows.Add(direction, shadow);
                return shadow;
            }
        }

        /// <summary>
        /// Derivative of depth across a pixel, ignoring neighbours whose depth is 0. Example:
        /// centre 1000 with an empty neighbour before and 1200 two pixels after gives a forward
        /// difference of 100 per pixel. A background centre has slope 0.
        /// </summary>
        private static double Slope(int center, int before, int after, int db, int da) {
            if (center == 0) return 0;
            if (before == 0 || db == 0) return da <= 0 || after == 0 ? 0 : (after - center) / (double)da;
            if (after == 0 || da == 0) return (center - before) / (double)db;
            return (after - before) / (double)(db + da);
        }

        /// <summary>
        /// The id parameter receives Catalog.FamilyOf's value from GetSurface. The default normal
        /// treats each row of the silhouette (alpha ≥ 60) as a cylinder across its width, tilted by
        /// how the row width changes vertically. Sphere, snowman, star, wire and drop rules then
        /// replace or adjust it.
        /// </summary>
        private static void PrepareItem(string id, Surface data) {
            int width = data.Width, height = data.Height;
            double[] centers = new double[height], radii = new double[height];
            for (int y = 0; y < height; y++) {
                int minimum = width, maximum = -1;
                for (int x = 0; x < width; x++) if (data.Pixels[(y * width + x) * 4 + 3] >= 60) {
                    minimum = Math.Min(minimum, x); maximum = Math.Max(maximum, x);
                }
                // A row with no opaque pixel gets the middle as centre and radius 1, because the
                // width difference is then negative.
                centers[y] = maximum < minimum ? width * 0.5 : (maximum + minimum) * 0.5;
                radii[y] = Math.Max(1, (maximum - minimum + 1) * 0.5);
            }
            // Smoothing both arrays with a 1-4-6-4-1 kernel avoids jagged normals from ragged
            // silhouette edges.
            radii = SmoothRows(radii); centers = SmoothRows(centers);
            bool flat = id == "star" || id == "top-ruby" || id == "top-gold";
            bool sphere = Catalog.IsBall(id);
            // Default ellipse for ball-type items: centred at half the width and 61.9% of the
            // height, with radii of 49.3% of the width and 37.5% of the height.
            double meridianCenter_x = width * 0.5, meridianCenterY = height * 0.619;
            double meridianRadiusX = width * 0.493, meridianRadiusY = height * 0.375;
            // Baubles shade as a sphere centred on their widest rows, with the widest
            // half-width as its radius.
            if (sphere && id.StartsWith("bauble-", StringComparison.Ordinal)) {
                double widest = 1;
                for (int i = 0; i < height; i++) widest = Math.Max(widest, radii[i]);
                double sum = 0, rows = 0;
                int count = 0;
                // Rows within 2.6% of the widest half-width set the sphere's centre as their
                // average column centre and average row index.
                for (int i = 0; i < height; i++) if (radii[i] >= 0.974 * widest) {
                    sum += centers[i]; rows += i; count++;
                }
                if (count > 0) {
                    meridianCenter_x = sum / count;
                    meridianCenterY = rows / count;
                    meridianRadiusX = widest;
                    meridianRadiusY = widest;
                }
            }
            bool snowman = id.StartsWith("eu-snowman-", StringComparison.Ordinal);
            bool snowflake = id.StartsWith("eu-snowflake-", StringComparison.Ordinal);
            float[] wireDistance = id == "top-wire" || snowflake ? WireDistance(data) : null;

            for (int y = 0; y < height; y++) {
                int before = Math.Max(0, y - 3), after = Math.Min(height - 1, y + 3);
                // Change of the radius per row over up to six rows. Example: a radius growing 0.5
                // pixels per row gives ny = −0.5, so a silhouette that widens downward faces
                // upward.
                double profile = (radii[after] - radii[before]) / Math.Max(1, after - before);
                double vertical = (y + 0.5) / height;
                for (int x = 0; x < width; x++) {
                    int pixel = y * width + x;
                    if (data.Pixels[pixel * 4 + 3] == 0) continue;
                    if (id == "top-snowflake") {
                        double lateral = (x + 0.5 - width * 0.5) / (width * 0.5);
                        double vertical_distance = (y + 0.5 - height * 0.427) / (height * 0.427);
                        data.Normals[pixel] = new Normal(0.45 * lateral, 0.45 * vertical_distance, 1);
                        continue;
                    }
                    // Clamping below ±1 keeps nz positive at the silhouette edge.
                    double u = Math.Max(-0.999, Math.Min(0.999, (x - centers[y]) / radii[y]));
                    double nx = u, ny = -Math.Max(-2.3, Math.Min(2.3, profile)), nz = Math.Sqrt(1 - u * u);
                    // Rows above the ellipse's top, less a 3% margin, keep the cylinder normal.
                    if (sphere && y > meridianCenterY - meridianRadiusY * 0.97) {
                        nx = (x + 0.5 - meridianCenter_x) / meridianRadiusX;
                        ny = (y + 0.5 - meridianCenterY) / meridianRadiusY;
                        nz = Math.Sqrt(Math.Max(0.001, 1 - nx * nx - ny * ny));
                    }
                    // Below 27% of the height the snowman is modelled as two ellipsoids, with the
                    // boundary at 56%; the knit variant uses its own centres and radii.
                    if (snowman && vertical > 0.27) {
                        bool middle = vertical < 0.56, knit = id == "eu-snowman-knit";
                        double centerX = (knit && middle ? 0.46 : 0.5) * width;
                        double centerY = (middle ? (knit ? 0.41 : 0.44) : (knit ? 0.735 : 0.76)) * height;
                        double radiusX = (middle ? 0.31 : knit ? 0.43 : 0.48) * width, radiusY = (middle ? 0.145 : 0.245) * height;
                        nx = (x + 0.5 - centerX) / radiusX;
                        ny = (y + 0.5 - centerY) / radiusY;
                        nz = Math.Sqrt(Math.Max(0.015, 1 - nx * nx - ny * ny));
                    }
                    if (flat) {
                        // The star keeps its ordinary normals in its top 16% of rows; the other
                        // flat pieces are faceted everywhere.
                        if (id != "star" || vertical > 0.16) {
                            double topFraction = id == "star" ? 0.57 : id == "top-ruby" ? 0.55 : 0.50;
                            data.Normals[pixel] = StarFace((x - width * 0.5) / width, (y - height * topFraction) / width,
                                                          id == "top-gold" ? 8 : 5);
                            continue;
                        }
                    }
                    // Normals follow the gradient of the distance to transparent pixels, so each
                    // wire strand becomes a rounded ridge. Snowflakes drop the cylinder term and
                    // use a larger z for a flatter ridge.
                    if (wireDistance != null) {
                        int toLeft = y * width + Math.Max(0, x - 1), toRight = y * width + Math.Min(width - 1, x + 1);
                        int above = Math.Max(0, y - 1) * width + x, below = Math.Min(height - 1, y + 1) * width + x;
                        nx = (snowflake ? 0 : 0.12 * u) - 0.74 * (wireDistance[toRight] - wireDistance[toLeft]);
                        ny = -0.68 * (wireDistance[below] - wireDistance[above]);
                        nz = snowflake ? 1.15 : 0.8;
                    } else if (id == "drop" && vertical > 0.18) {
                        // asin(u) spans −π/2…π/2, so the factor 12 lays about six ripples across
                        // the drop's width.
                        nx += 0.14 * Math.Sin(12 * Math.Asin(u));
                    }
                    data.Normals[pixel] = new Normal(nx, ny, nz);
                }
            }
        }

        /// <summary>
        /// Builds Albedo from the pixels with brightness rescaled, plus a frozen bitmap of it as
        /// Reflectance. Pale means alpha above 40, darkest channel above 20% of alpha, and channel
        /// spread below 19% of alpha. Snowmen normalise pale areas by their local mean luminance;
        /// other items divide out PhotoKey shading, which needs the normals PrepareItem wrote.
        /// </summary>
        private static void PrepareAlbedo(Surface data, string id) {
            int width = data.Width, height = data.Height, stride = width + 1;
            bool snowman = id.StartsWith("eu-snowman-", StringComparison.Ordinal);
            // Integral images of the pale pixels: their count and their luminance.
            double[] paleCount = new double[stride * (height + 1)], paleTotal = new double[paleCount.Length];
            // Each row keeps running sums; adding the row above turns them into summed-area tables
            // with a one-cell zero border, so any window sum needs just four reads.
            for (int row = 0; row < height; row++) {
                double total = 0, count = 0;
                for (int column = 0; column < width; column++) {
                    int p = (row * width + column) * 4, alpha = data.Pixels[p + 3];
                    int index = (row + 1) * stride + column + 1;
                    double low = Math.Min(data.Pixels[p], Math.Min(data.Pixels[p + 1], data.Pixels[p + 2]));
                    double high = Math.Max(data.Pixels[p], Math.Max(data.Pixels[p + 1], data.Pixels[p + 2]));
                    if (alpha > 40 && low > alpha * 0.2 && high - low < alpha * 0.19) {
                        // Luminance is (B + 2G + R) / 4 divided by alpha, taken from the
                        // premultiplied values.
                        total += (data.Pixels[p] + 2 * data.Pixels[p + 1] + data.Pixels[p + 2]) / (4.0 * alpha);
                        count++;
                    }
                    paleCount[index] = paleCount[index - stride] + count;
                    paleTotal[index] = paleTotal[index - stride] + total;
                }
            }
            data.Albedo = (byte[])data.Pixels.Clone();
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++) {
                    int p = (row * width + column) * 4, alpha = data.Pixels[p + 3];
                    if (alpha == 0) continue;
                    double low = Math.Min(data.Pixels[p], Math.Min(data.Pixels[p + 1], data.Pixels[p + 2]));
                    double high = Math.Max(data.Pixels[p], Math.Max(data.Pixels[p + 1], data.Pixels[p + 2]));
                    double amount = 1;
                    // Snowman pixels below 28% of the height that are pale get scaled by 0.88 over
                    // the mean pale luminance in a (2·radius+1)×(2·side+1) window. The mean is
                    // floored at 0.22 and the factor is clamped to 0.75…2.5; a local mean of 0.6
                    // gives 1.47. Other snowman pixels stay at factor 1.
                    if (snowman && row > height * 0.28 && low > alpha * 0.2 && high - low < alpha * 0.19) {
                        int radius = Math.Max(4, width / 7);
                        int side = Math.Max(4, height / 13);
                        int left = Math.Max(0, column - radius), right = Math.Min(width, column + radius + 1);
                        int upper = Math.Max(0, row - side), lower = Math.Min(height, row + side + 1);
                        double total = paleTotal[lower * stride + right] - paleTotal[upper * stride + right] -
                            paleTotal[lower * stride + left] + paleTotal[upper * stride + left];
                        double count = paleCount[lower * stride + right] - paleCount[upper * stride + right] -
                            paleCount[lower * stride + left] + paleCount[upper * stride + left];
                        if (count > 0) amount = Math.Max(0.75, Math.Min(2.5, 0.88 / Math.Max(0.22, total / count)));
                    } else if (!snowman) amount = 0.84 / (0.55 + 0.45 * Math.Max(0, data.Normals[row * width + column].Dot(PhotoKey)));
                    for (int channel = 0; channel < 3; channel++)
                        data.Albedo[p + channel] = (byte)Math.Min(alpha, data.Pixels[p + channel] * amount + 0.5);
                }
            data.Reflectance = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, data.Albedo, width * 4);
            data.Reflectance.Freeze();
        }

        /// <summary>
        /// Binomial 1-4-6-4-1 smoothing divided by 16, repeating the end values at both edges; an
        /// empty array yields an empty result.
        /// </summary>
        private static double[] SmoothRows(double[] rows) {
            double[] result = new double[rows.Length];
            int last = rows.Length - 1;
            for (int i = 0; i <= last; i++) result[i] = (rows[Math.Max(0, i - 2)] + 4 * rows[Math.Max(0, i - 1)] +
                6 * rows[i] + 4 * rows[Math.Min(last, i + 1)] + rows[Math.Min(last, i + 2)]) / 16;
            return result;
        }

        /// <summary>
        /// x and y are offsets from the star's centre in widths. The angle is measured clockwise
        /// from straight up and split into sectors of π/points. Even sectors run from radius 1 to
        /// outer and odd ones back. Every pixel in a sector gets the same normal, perpendicular to
        /// that sector's edge, with a tilt of 0.33 divided by the edge line's distance from the
        /// centre, giving flat facets.
        /// </summary>
        private static Normal StarFace(double x, double y, int points) {
            double step = Math.PI / points, angle = Math.Atan2(x, -y);
            if (angle < 0) angle += 2 * Math.PI;
            int segment = (int)(angle / step);
            double start = step * segment, end = start + step;
            double outer = points == 8 ? 0.3 : 0.46,
                startRadius = segment % 2 == 0 ? 1 : outer, endRadius = segment % 2 == 0 ? outer : 1;
            double x0 = Math.Sin(start) * startRadius, y0 = -Math.Cos(start) * startRadius;
            double x1 = Math.Sin(end) * endRadius - x0, y1 = -Math.Cos(end) * endRadius - y0;
            double focalLength = 0.33 / (y1 * x0 - x1 * y0);
            return new Normal(y1 * focalLength, -x1 * focalLength, 1);
        }

        /// <summary>
        /// Two-pass chamfer distance, measured in city-block steps, to pixels whose alpha is below
        /// 100, capped at 20. Example: a wire five pixels wide gets 1, 2, 3, 2, 1 across.
        /// </summary>
        private static float[] WireDistance(Surface data) {
            int width = data.Width, height = data.Height;
            float[] distance = new float[width * height];
            for (int i = 0; i < distance.Length; i++) distance[i] = data.Pixels[i * 4 + 3] < 100 ? 0 : 20;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) {
                    int pixel = y * width + x;
                    // The forward pass carries distances from the left and upper neighbours.
                    if (x > 0) distance[pixel] = Math.Min(distance[pixel], 1 + distance[pixel - 1]);
                    if (y > 0) distance[pixel] = Math.Min(distance[pixel], 1 + distance[pixel - width]);
                }
            // The backward pass adds the right and lower neighbours; both passes are needed for
            // exact city-block distances.
            for (int y = height - 1; y >= 0; y--)
                for (int x = width - 1; x >= 0; x--) {
                    int pixel = y * width + x;
                    if (x + 1 < width) distance[pixel] = Math.Min(distance[pixel], 1 + distance[pixel + 1]);
                    if (y + 1 < height) distance[pixel] = Math.Min(distance[pixel], 1 + distance[pixel + width]);
                }
            return distance;
        }
    }
}
