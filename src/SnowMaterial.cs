/*
 * Simulates snow as a bounded set of grains. Add, Toss and Collapse queue releases.
 * EmitAllReleased turns the releases into grains, or, when the 640-grain cap would be exceeded,
 * bins grains and releases into area-weighted parcels. Step then applies gravity, wind, the
 * landing callback, push-out from windows and pairwise separation. Any change that moves or
 * replaces grains bumps Version, and EnsureContours compares it with contourVersion to decide
 * whether to rebuild Paths. Those outlines come from a marching-triangles trace of a density grid
 * sized to Bounds, while powder and fast-fall grains get their own artwork traced on a 24-by-24
 * private grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace DesktopFir {
    using Edge = DesktopSnowWorld.Edge;

    // Snow matter is budgeted. Releases become individual grains while they
    // fit the particle cap; otherwise grains and releases are binned into
    // parcels so the particle count stays bounded while area is conserved.
    internal sealed class SnowMaterial {
        /// <summary>
        /// Caps three things: the grain array, the number of parcels one binning pass may produce,
        /// and the number of contour paths traced per rebuild. The grains and chains arrays are
        /// allocated at this size.
        /// </summary>
        private const int Limit = 640;
        /// <summary>
        /// Default area per emitted grain. It is also the display margin in OnDisplay and BinPoint,
        /// the minimum area for detail artwork, the floor of corner reach, and the divisor that
        /// turns area into density weight.
        /// </summary>
        private const double PortionArea = 12;

        /// <summary>
        /// StartX and StartY hold the position at the start of the current substep, so the landing
        /// callback sees the segment travelled. CellX and CellY are refreshed on each separation
        /// pass. CornerSide is -1 or 1 while the grain slides along a window cap, and 0 otherwise.
        /// </summary>
        private struct Grain {
            internal double X;
            internal double Y;
            internal double Vx;
            internal double Vy;
            internal double Area;
            internal double Radius;
            internal double StartX;
            internal double StartY;
            internal double CornerLocal;
            internal double ShapeAngle;
            internal double ShapeStretch;
            internal double PowderScale;
            internal double PowderAge;
            internal double DetailScale;
            internal double PresentationScale;
            internal Rect SourceBounds;
            internal WindowSnowShape Artwork;
            internal int CellX;
            internal int CellY;
            internal long Layer;
            internal bool ReturnToSource;
            internal bool FastFall;
            internal bool Brushed;
            internal bool FullDeposit;
            internal sbyte CornerSide;
        }

        /// <summary>
        /// Snow queued but not yet turned into grains. Drift is stored divided by 38 and multiplied
        /// back by 38 when grains or parcels take their velocity. A Width or Height of zero marks a
        /// point release.
        /// </summary>
        private struct Release {
            internal Point At;
            internal double Area;
            internal double Drift;
            internal long Layer;
            internal double Width;
            internal double Height;
            internal bool ReturnToSource;
            internal bool FastFall;
            internal bool Brushed;
            // The source's allocation areas. Grains are sampled and binned
            // per band rather than over the whole box.
            internal SourceBand[] SourceBands;
            /// <summary>
            /// Set to the release's initial Area and never changed afterwards, so band picks and
            /// band shares are measured against the area the bands were built for.
            /// </summary>
            internal double BandArea;
            internal double VelocityY;
            // Passed to the landing callback as LandingRetainsWholeArea.
            internal bool FullDeposit;
            // Area represented by one emitted grain.
            internal double Portion;
            internal double PresentationScale;
        }

        /// <summary>
        /// Accumulator for one bin. X, Y, Vx and Vy hold sums weighted by area and are divided by
        /// Area when the parcel becomes a grain. StyleMass is the area of the largest existing
        /// grain seen, whose look the parcel inherits. SourceMass tracks the largest release piece
        /// while no grain has styled it.
        /// </summary>
        private struct Parcel {
            internal double Area;
            internal double X;
            internal double Y;
            internal double Vx;
            internal double Vy;
            internal double StyleMass;
            internal double SourceMass;
            internal double ShapeAngle;
            internal double ShapeStretch;
            internal double PowderScale;
            internal double PowderAge;
            internal double DetailScale;
            internal double PresentationScale;
            internal Rect SourceBounds;
            internal WindowSnowShape Artwork;
        }

        /// <summary>
        /// Bin key. Snow merges into one parcel only when the layer, display, tile and every flag
        /// match, so binning never blends fast-fall, return-to-source or brushed snow with other
        /// kinds.
        /// </summary>
        private struct Cell : IEquatable<Cell> {
            internal long Layer;
            internal int Screen;
            internal int X;
            internal int Y;
            internal bool ReturnToSource;
            internal bool FastFall;
            internal bool Brushed;
            internal bool Powder;
            internal bool FullDeposit;

            public bool Equals(Cell other) =>
                Layer == other.Layer && Screen == other.Screen &&
                X == other.X && Y == other.Y &&
                ReturnToSource == other.ReturnToSource &&
                FastFall == other.FastFall && Brushed == other.Brushed &&
                Powder == other.Powder && FullDeposit == other.FullDeposit;

            public override bool Equals(object other) =>
                other is Cell && Equals((Cell)other);

            /// <summary>
            /// Combines the fields with large multipliers and a distinct constant per flag. Equal
            /// cells always hash equally, which is the only requirement the bins dictionary relies
            /// on.
            /// </summary>
            public override int GetHashCode() =>
                Layer.GetHashCode() * 397 ^ Screen * 73856093 ^
                X * 19349663 ^ Y * 83492791 ^
                (ReturnToSource ? 1237 : 0) ^ (FastFall ? 6971 : 0) ^
                (Brushed ? 8861 : 0) ^ (Powder ? 1031 : 0) ^
                (FullDeposit ? 2477 : 0);
        }

        /// <summary>
        /// One allocation area of a release. BinTransaction gives each band the share Area times
        /// band Area over BandArea.
        /// </summary>
        internal struct SourceBand {
            internal Rect Bounds;
            internal double Area;
        }

        /// <summary>
        /// Grid indices written under the current stamp. Only the quads around these are
        /// triangulated, so cost follows the snow rather than the grid size.
        /// </summary>
        private readonly List<int> touchedSamples = new List<int>();
        /// <summary>
        /// Maps an edge key to its vertex index, so the two triangles sharing a grid edge reuse one
        /// crossing vertex and the walk can join them.
        /// </summary>
        private Dictionary<long, int> crossings =
            new Dictionary<long, int>();
        private readonly List<Crossing> vertices =
            new List<Crossing>();
        /// <summary>
        /// Contour paths reused across rebuilds. A path's position in the pool matches its slot in
        /// Paths during ReconstructLayerCore.
        /// </summary>
        private readonly List<SnowPath> pathPool = new List<SnowPath>();

        /// <summary>
        /// Cached artwork for a powder or fast-fall grain. It is traced once and reused while the
        /// grain's Area is unchanged. The Display copies hold scaled outlines and remember the
        /// source version and scale they were built from.
        /// </summary>
        private sealed class WindowSnowShape {
            internal SnowPath Main;
            internal SnowPath Detail;
            internal SnowPath DisplayMain;
            internal SnowPath DisplayDetail;
            internal double Area;
            // Scale applied to fit a brushed grain inside its source bounds.
            internal double BirthScale = 1.0;
            internal double DetailScale;
            internal double DetailDx;
            internal double DetailDy;
            internal double DetailPriority;
            internal double DisplayMainScale;
            internal double DisplayDetailScale;
            /// <summary>
            /// The int.MinValue sentinel never matches a real path version, so the first
            /// PresentWindowPath call always fills the display copy.
            /// </summary>
            internal int DisplayMainSourceVersion =
                int.MinValue;
            internal int DisplayDetailSourceVersion =
                int.MinValue;
        }

        /// <summary>
        /// Output of the last contour rebuild. Operations that replace or remove grains clear it
        /// alongside bumping Version.
        /// </summary>
        internal readonly List<SnowPath> Paths =
            new List<SnowPath>();

        /// <summary>
        /// Density samples of the shared grid. They are allocated lazily by EnsureContourField and
        /// swapped for the isolated arrays while a single grain's artwork is traced.
        /// </summary>
        private float[] density;
        private int[] densityStamp;
        private int[] quadStamp;
        private float[] isolatedDensity;
        private int[] isolatedDensityStamp;
        private int[] isolatedQuadStamp;
        private int gridWidth;
        private int gridHeight;
        /// <summary>
        /// Generation counter. A sample or quad whose stamp differs from it counts as untouched, so
        /// the grids never need clearing between layers.
        /// </summary>
        private int stamp;
        private double renderPitch;
        /// <summary>
        /// Process-wide counters for path ids. Window paths and contour paths draw from separate
        /// counters and separate bases.
        /// </summary>
        private static long nextGrainOutline;
        private static long nextContourOutline;
        private bool contourClosedOnly;
        private bool contourWindowHidden;
        internal readonly Rect Bounds;
        private Rect[] screens;
        private int count;
        private int releaseCount;
        /// <summary>
        /// Bumped whenever grains move, appear or vanish. EnsureContours and the window artwork
        /// compare against it.
        /// </summary>
        internal int Version;
        /// <summary>
        /// Area of grains that left every display, or that binning placed outside all displays.
        /// </summary>
        internal double Exited;
        internal double Discarded;

        /// <summary>
        /// The base constant plus the incremented counter gives window paths a different id range
        /// from contour paths, which count up from long.MinValue.
        /// </summary>
        private static SnowPath NewWindowPath() => new SnowPath {
            Id = unchecked(unchecked((long)0xC000000000000000UL) +
                Interlocked.Increment(ref nextGrainOutline)),
            Loose = true
        };

        /// <summary>
        /// True when there is nothing to simulate but buffers still hold memory, which is the state
        /// TrimIdlePresentation acts on.
        /// </summary>
        internal bool HasIdlePresentationToTrim =>
            count == 0 && releaseCount == 0 &&
            (density != null || isolatedDensity != null ||
             vertices.Capacity != 0 || pathPool.Count != 0 ||
             layerParticles.Count != 0);

        // Bytes held by the contour buffers and the path pool.
        internal long PresentationBufferBytes {
            get {
                // Four bytes per float or int element, and an estimate of 20 bytes per Crossing,
                // counted against each list's capacity rather than its count.
                long total = (density == null ? 0L : 4L * density.Length) +
                    (densityStamp == null ? 0L : 4L * densityStamp.Length) +
                    (quadStamp == null ? 0L : 4L * quadStamp.Length) +
                    (isolatedDensity == null ? 0L : 4L * isolatedDensity.Length) +
                    (isolatedDensityStamp == null ? 0L : 4L * isolatedDensityStamp.Length) +
                    (isolatedQuadStamp == null ? 0L : 4L * isolatedQuadStamp.Length) +
                    4L * touchedSamples.Capacity +
                    20L * vertices.Capacity;
                // Pool paths are counted by coordinate length at four bytes each, matching the
                // float coordinates that ScaleOutline multiplies.
                foreach (SnowPath path in pathPool)
                    total += 4L * path.Coordinates.Length;
                return total;
            }
        }

        // Drops the contour buffers once the material has been empty for
        // five seconds. No WPF resources.
        internal bool TrimIdlePresentation(double now) {
            // Any grain or release resets the idle timer. The buffers are only dropped after five
            // continuous seconds without snow.
            if (count != 0 || releaseCount != 0) {
                contourIdleSince = -1;
                return false;
            }
            // The first idle call only records the time. For example, if the first idle call comes
            // at 10.0, nothing is trimmed until a call at 15.0 or later.
            if (contourIdleSince < 0) {
                contourIdleSince = now;
                return false;
            }
            // Returns false when there is also nothing left to free, so repeated idle calls do no
            // work.
            if (now - contourIdleSince < 5 ||
                density == null && isolatedDensity == null &&
                    vertices.Capacity == 0 && pathPool.Count == 0 &&
                    layerParticles.Count == 0)
                return false;
            // Resetting stamp together with the stamp arrays is safe because EnsureContourField
            // reallocates all three arrays at once.
            density = null;
            densityStamp = quadStamp = null;
            stamp = 0;
            isolatedDensity = null;
            isolatedDensityStamp = isolatedQuadStamp = null;
            touchedSamples.Clear();
            touchedSamples.Capacity = 0;
            // Fresh dictionaries replace the old ones, since Clear would keep their internal
            // capacity.
            crossings = new Dictionary<long, int>();
            vertices.Clear();
            vertices.Capacity = 0;
            pathPool.Clear();
            pathPool.Capacity = 0;
            Paths.Clear();
            Paths.Capacity = 0;
            // layerSlots, layerIds and layerParticles are rebuilt from scratch by the next
            // ReconstructContours.
            layerSlots = new Dictionary<long, int>();
            layerIds.Clear();
            layerIds.Capacity = 0;
            layerParticles.Clear();
            layerParticles.Capacity = 0;
            singleGrain.Clear();
            // Cached grain slots beyond count still reference artwork; clear
            // them so nothing stays reachable.
            System.Array.Clear(grains, 0, grains.Length);
            // Forces the next EnsureContours call to rebuild, because the cleared Paths no longer
            // match Version.
            contourVersion = int.MinValue;
            return true;
        }

        internal void EnsureContours(bool closedOnly, bool hideWindowParticles = false) {
            // A rebuild is needed when Version changed or when either filter changed, since Paths
            // holds only the grains that passed the previous filters.
            if (contourVersion != Version || contourClosedOnly != closedOnly ||
                contourWindowHidden != hideWindowParticles)
                ReconstructContours(closedOnly, hideWindowParticles);
        }

        private void InitializeContourField() {
            // Chooses a pitch that keeps the grid near 1.2 million samples, but never finer than 2
            // units. For 1920 by 1080 the ratio is about 1.73 and its root about 1.31, so the
            // pitch is 2 and the grid is 963 by 543. The extra 3 cells leave a border, because
            // sample gx stands for position (gx - 1) times the pitch.
            renderPitch = Math.Max(2, Math.Sqrt(Bounds.Width * Bounds.Height / 1.2e6));
            gridWidth = (int)Math.Ceiling(Bounds.Width / renderPitch) + 3;
            gridHeight = (int)Math.Ceiling(Bounds.Height / renderPitch) + 3;
        }

        private void EnsureContourField() {
            // Allocation is lazy. TrimIdlePresentation nulls the array, and the next trace
            // recreates all three arrays together.
            if (density != null) return;
            int size = gridWidth * gridHeight;
            density = new float[size];
            densityStamp = new int[size];
            quadStamp = new int[size];
        }

        private void ReconstructContours(bool closedOnly = false, bool hideWindowParticles = false) {
            Paths.Clear();
            // With no grains, Paths is simply left empty, but the version and flags are still
            // recorded so EnsureContours does not retry every frame.
            if (count == 0) {
                contourVersion = Version;
                contourClosedOnly = closedOnly;
                contourWindowHidden = hideWindowParticles;
                return;
            }
            contourIdleSince = -1;
            layerSlots.Clear();
            layerIds.Clear();
            foreach (List<int> particles in layerParticles) particles.Clear();
            // Spare path slots below Limit become the budget for detail outlines. detailShare is
            // the share of grains allowed one. With 400 grains there are 240 spare slots and the
            // share is 0.54. With 100 grains it caps at 0.6. At 640 grains it is 0, so no details
            // are drawn.
            int spare = Limit - count;
            double detailShare = Math.Min(.6, .9 * spare / Math.Max(1, count));
            for (int i = 0; i < count; i++) {
                // With closedOnly, only grains on retired layers are drawn. With
                // hideWindowParticles, only full-deposit grains are drawn.
                if (closedOnly && !visibility.IsRetired(grains[i].Layer)) continue;
                if (hideWindowParticles && !grains[i].FullDeposit) continue;
                // Powder and fast-fall grains are drawn from their own cached artwork instead of
                // joining their layer's shared density field.
                if (grains[i].PowderScale > 0 || grains[i].FastFall) {
                    AppendWindowGrain(i, detailShare, ref spare);
                    continue;
                }
                long layer = grains[i].Layer;
                int slot;
                // Each new layer takes the next slot. Slots reuse the particle lists left from
                // earlier rebuilds, which were emptied above.
                if (!layerSlots.TryGetValue(layer, out slot)) {
                    slot = layerIds.Count;
                    layerIds.Add(layer);
                    layerSlots.Add(layer, slot);
                    if (slot == layerParticles.Count) layerParticles.Add(new List<int>());
                }
                layerParticles[slot].Add(i);
            }
            // Each layer gets its own density pass, so grains of different layers never merge into
            // one outline.
            for (int i = 0; i < layerIds.Count; i++)
                ReconstructLayer(layerIds[i], layerParticles[i], null);
            contourVersion = Version;
            contourClosedOnly = closedOnly;
            contourWindowHidden = hideWindowParticles;
        }

        private WindowSnowShape PrepareWindowArtwork(int index) {
            // The grain is copied by value, so newly created artwork must be written back into the
            // array.
            Grain grain = grains[index];
            WindowSnowShape art = grain.Artwork;
            if (art == null) {
                double detailAngle = grain.ShapeAngle * 2;
                // DetailPriority maps the stretch range 0.78 to 1.3 onto 0 to 1. Only grains below
                // 0.6, and below the frame's detailShare, get a detail outline. The detail is
                // offset along twice the shape angle.
                art = new WindowSnowShape {
                    Main = NewWindowPath(),
                    DetailPriority = (grain.ShapeStretch - .78) / .52,
                    DetailScale = grain.DetailScale > 0 ? grain.DetailScale : .65,
                    DetailDx = Math.Cos(detailAngle),
                    DetailDy = Math.Sin(detailAngle)
                };
                grain.Artwork = art;
                grains[index] = grain;
            }
            // New artwork starts with Area 0, so it is traced on first use. It is traced again
            // whenever the grain's area changes, for example after a landing keeps only part of
            // it.
            if (grain.Area != art.Area) {
                singleGrain.Clear();
                singleGrain.Add(index);
                art.Main.Begin(Version, grain.X, grain.Y, grain.Layer);
                // The single grain is traced on the private 24-by-24 grid, so the result lands in
                // art.Main relative to the grain's centre.
                ReconstructLayer(grain.Layer, singleGrain, art.Main);
                if (art.DetailPriority < .6 && grain.Area >= PortionArea) {
                    if (art.Detail == null) art.Detail = NewWindowPath();
                    art.Detail.Begin(Version, grain.X, grain.Y, grain.Layer);
                    // The detail is the main outline rotated a quarter turn, with (x, y) becoming
                    // (-y, x), and shrunk by DetailScale.
                    for (int i = 0; i < art.Main.Count; i++)
                        art.Detail.Add(-art.Main.Coordinates[2 * i + 1] * art.DetailScale,
                            art.Main.Coordinates[2 * i] * art.DetailScale);
                }
                art.BirthScale = 1;
                // BirthScale is reset first, so a retrace never compounds an earlier shrink.
                if (grain.Brushed && !grain.SourceBounds.IsEmpty &&
                    grain.SourceBounds.Width > 0 && grain.SourceBounds.Height > 0) {
                    Rect outline = WindowOutline(art, grain.Area);
                    // The fit never enlarges. A 10-wide source box and a 20-wide outline give 0.5,
                    // and the tighter of the two axes wins.
                    double fit = Math.Min(1, Math.Min(
                        grain.SourceBounds.Width / Math.Max(1e-7, outline.Width),
                        grain.SourceBounds.Height / Math.Max(1e-7, outline.Height)));
                    ScaleOutline(art.Main, fit);
                    if (art.Detail != null) ScaleOutline(art.Detail, fit);
                    art.BirthScale = fit;
                }
                art.Area = grain.Area;
            }
            return art;
        }

        private Rect WindowOutline(WindowSnowShape art, double area) {
            // Fewer than three points means no usable shape. The empty Rect makes FitSurfaceBirth
            // leave the grain where it is.
            if (art.Main.Count < 3) return Rect.Empty;
            Rect outline = new Rect(art.Main.Left, art.Main.Top,
                Math.Max(1e-7, art.Main.Right - art.Main.Left),
                Math.Max(1e-7, art.Main.Bottom - art.Main.Top));
            if (area >= PortionArea && art.DetailPriority < .6 &&
                art.Detail != null && art.Detail.Count >= 3) {
                // This matches the detail offset used in AppendWindowGrain, but without the
                // PowderAge term, so it measures the outline as it stands at birth.
                double offset = Math.Max(3 * art.BirthScale, (art.Main.Right - art.Main.Left) * .81);
                outline.Union(new Rect(art.Detail.Left + art.DetailDx * offset,
                    art.Detail.Top + art.DetailDy * offset,
                    Math.Max(1e-7, art.Detail.Right - art.Detail.Left),
                    Math.Max(1e-7, art.Detail.Bottom - art.Detail.Top)));
            }
            return outline;
        }

        private static void ScaleOutline(SnowPath path, double scale) {
            // Scales about the path's own origin. The bounds are scaled too, and Version is bumped
            // so that PresentWindowPath rebuilds any display copy.
            if (path == null || path.Count < 3 || scale == 1) return;
            for (int i = 0; i < 2 * path.Count; i++)
                path.Coordinates[i] *= (float)scale;
            path.Left *= scale;
            path.Right *= scale;
            path.Top *= scale;
            path.Bottom *= scale;
            path.Version++;
        }

        // Keeps a brushed grain's outline inside the box it was brushed from.
        private void FitSurfaceBirth(int index) {
            // Only brushed grains with a non-degenerate source box are constrained. The clamp
            // keeps the outline, shifted to the grain's position, inside SourceBounds.
            Grain grain = grains[index];
            if (!grain.Brushed || grain.SourceBounds.IsEmpty ||
                grain.SourceBounds.Width <= 0 || grain.SourceBounds.Height <= 0) return;
            WindowSnowShape art = PrepareWindowArtwork(index);
            Rect outline = WindowOutline(art, grain.Area);
            if (outline.IsEmpty) return;
            // The grain is reread because PrepareWindowArtwork may have stored new artwork in the
            // array.
            grain = grains[index];
            // When the outline is wider or taller than the box, the outer Max wins, so the outline
            // aligns to the box's left or top edge.
            grain.X = Math.Max(grain.SourceBounds.Left - outline.Left,
                Math.Min(grain.SourceBounds.Right - outline.Right, grain.X));
            grain.Y = Math.Max(grain.SourceBounds.Top - outline.Top,
                Math.Min(grain.SourceBounds.Bottom - outline.Bottom, grain.Y));
            grains[index] = grain;
        }

        /// <summary>
        /// extra is the remaining spare path budget shared across the rebuild. Each detail outline
        /// drawn uses up one slot.
        /// </summary>
        private void AppendWindowGrain(int index, double detailShare, ref int extra) {
            Grain grain = grains[index];
            WindowSnowShape art = PrepareWindowArtwork(index);
            // Artwork is stored relative to the grain, so only the anchor and layer are refreshed
            // each frame.
            art.Main.X = grain.X;
            art.Main.Y = grain.Y;
            art.Main.Layer = grain.Layer;
            if (art.Main.Count < 3) return;
            Paths.Add(PresentWindowPath(art.Main, ref art.DisplayMain, grain,
                WindowDisplayScale(art, grain), ref art.DisplayMainSourceVersion,
                ref art.DisplayMainScale));
            if (extra > 0 && grain.Area >= PortionArea &&
                art.DetailPriority < detailShare && art.Detail != null) {
                // The detail drifts further out as powder ages, by up to 8 extra units once
                // PowderAge reaches about 0.73.
                double offset = Math.Max(3 * art.BirthScale, (art.Main.Right - art.Main.Left) * .81) +
                    Math.Min(8, grain.PowderAge * 11);
                art.Detail.X = grain.X + art.DetailDx * offset;
                art.Detail.Y = grain.Y + art.DetailDy * offset;
                art.Detail.Layer = grain.Layer;
                Paths.Add(PresentWindowPath(art.Detail, ref art.DisplayDetail, grain,
                    WindowDisplayScale(art, grain), ref art.DisplayDetailSourceVersion,
                    ref art.DisplayDetailScale));
                extra--;
            }
        }

        private double WindowDisplayScale(WindowSnowShape art, Grain grain) {
            // Scales each grain to a target width of 3 to 8 units, driven by ShapeAngle over π.
            // For an angle of π/2 the size is 0.5, 0.5 to the power 1.25 is about 0.42, and the
            // width is about 5.1. An outline 10 wide therefore gets a scale of about 0.51.
            Rect outline = art.Main.Count < 3 ? Rect.Empty :
                new Rect(art.Main.Left, art.Main.Top,
                    Math.Max(1e-7, art.Main.Right - art.Main.Left),
                    Math.Max(1e-7, art.Main.Bottom - art.Main.Top));
            double size = grain.ShapeAngle / Math.PI;
            double width = 3 + 5 * Math.Pow(Math.Max(0, Math.Min(1, size)), 1.25);
            if (!outline.IsEmpty) return width / Math.Max(1e-7, outline.Width);
            return 1;
        }

        private SnowPath PresentWindowPath(SnowPath original, ref SnowPath display, Grain grain,
                double scale, ref int sourceVersion, ref double priorScale) {
            // A scale of exactly 1 presents the traced path itself, with no copy.
            if (scale == 1) return original;
            if (display == null) display = NewWindowPath();
            // The scaled copy is rebuilt only when the source path changed, the scale changed, or
            // the point counts differ. Otherwise only its position is updated below.
            if (sourceVersion != original.Version || priorScale != scale ||
                display.Count != original.Count) {
                display.Begin(original.Version, 0, 0, original.Layer);
                for (int i = 0; i < original.Count; i++)
                    display.Add(original.Coordinates[2 * i] * scale,
                        original.Coordinates[2 * i + 1] * scale);
                display.Version++;
                sourceVersion = original.Version;
                priorScale = scale;
            }
            // Positions are scaled about the grain's centre. For the main path this leaves it on
            // the grain. For the detail path the offset from the grain shrinks by the same scale
            // as the outline.
            display.X = grain.X + (original.X - grain.X) * scale;
            display.Y = grain.Y + (original.Y - grain.Y) * scale;
            display.Layer = original.Layer;
            return display;
        }

        // An isolated outline is traced on a small private grid so that it
        // does not disturb the shared desktop field.
        private void ReconstructLayer(long layer, List<int> particles, SnowPath isolated = null) {
            // Shared-field tracing writes contour paths for a whole layer directly into Paths.
            if (isolated == null) {
                ReconstructLayerCore(layer, particles, null);
                return;
            }
            if (isolatedDensity == null) {
                isolatedDensity = new float[24 * 24];
                isolatedDensityStamp = new int[24 * 24];
                isolatedQuadStamp = new int[24 * 24];
            }
            // The shared grid fields are swapped out and restored in finally, so the desktop grid
            // survives even if the trace throws.
            float[] sharedDensity = density;
            int[] sharedDensityStamp = densityStamp;
            int[] sharedQuadStamp = quadStamp;
            int sharedWidth = gridWidth;
            int sharedHeight = gridHeight;
            try {
                density = isolatedDensity;
                densityStamp = isolatedDensityStamp;
                quadStamp = isolatedQuadStamp;
                gridWidth = gridHeight = 24;
                ReconstructLayerCore(layer, particles, isolated);
            } finally {
                density = sharedDensity;
                densityStamp = sharedDensityStamp;
                quadStamp = sharedQuadStamp;
                gridWidth = sharedWidth;
                gridHeight = sharedHeight;
            }
        }

        private void ReconstructLayerCore(long layer, List<int> particles, SnowPath isolated) {
            // The trace runs in three stages: build density around each grain, triangulate the
            // quads around touched samples, then walk the linked crossings into closed paths.
            EnsureContourField();
            // When the stamp would reach int.MaxValue, both stamp arrays are cleared and counting
            // restarts at 1, so no stale sample can match.
            if (++stamp == int.MaxValue) {
                Array.Clear(densityStamp, 0, densityStamp.Length);
                Array.Clear(quadStamp, 0, quadStamp.Length);
                stamp = 1;
            }
            touchedSamples.Clear();
            crossings.Clear();
            vertices.Clear();
            double originX = 0, originY = 0;
            foreach (int index in particles) {
                Grain grain = grains[index];
                double cx = grain.X - Bounds.Left;
                double cy = grain.Y - Bounds.Top;
                // Influence reaches at least 1.9 radii, or 1.5 cells for tiny grains, so each
                // grain touches several samples.
                double reach = Math.Max(grain.Radius * 1.9, renderPitch * 1.5);
                double reach2 = reach * reach;
                if (isolated != null) {
                    // An isolated grain is moved near cell 8 of the private grid while keeping its
                    // fractional cell offset, so sampling matches the shared grid. With pitch 2
                    // and cx 105, the position becomes 8.5 cells, which is 17. originX and originY
                    // are then subtracted so the path is relative to the grain.
                    originX = cx = (8 + cx / renderPitch - Math.Floor(cx / renderPitch)) * renderPitch;
                    originY = cy = (8 + cy / renderPitch - Math.Floor(cy / renderPitch)) * renderPitch;
                }
                double stretch = grain.ShapeStretch > 0 ? grain.ShapeStretch : 1;
                double cos = Math.Cos(grain.ShapeAngle);
                double sin = Math.Sin(grain.ShapeAngle);
                // The box is widened by the stretch, or its inverse, so the rotated ellipse stays
                // inside the sampled range.
                double extent = reach * Math.Max(stretch, 1 / stretch);
                // Larger grains add more density. An area of 36 gives a weight of 3, and anything
                // below 13.2 gets the 1.1 minimum.
                double weight = Math.Max(1.1, grain.Area / PortionArea);
                // The +1 converts a position to a sample index, because sample g stands for (g -
                // 1) times the pitch.
                int minX = Math.Max(0, (int)((cx - extent) / renderPitch) + 1);
                int maxX = Math.Min(gridWidth - 1, (int)((cx + extent) / renderPitch) + 1);
                int minY = Math.Max(0, (int)((cy - extent) / renderPitch) + 1);
                int maxY = Math.Min(gridHeight - 1, (int)((cy + extent) / renderPitch) + 1);
                for (int gy = minY; gy <= maxY; gy++) for (int gx = minX; gx <= maxX; gx++) {
                    double dx = (gx - 1) * renderPitch - cx;
                    double dy = (gy - 1) * renderPitch - cy;
                    // Rotating by the shape angle, shrinking u by the stretch and enlarging v
                    // makes the falloff elliptical. Squaring the falloff softens its edge.
                    double u = (dx * cos + dy * sin) / stretch;
                    double v = (-dx * sin + dy * cos) * stretch;
                    double falloff = 1 - (u * u + v * v) / reach2;
                    if (falloff <= 0) continue;
                    int sample = gy * gridWidth + gx;
                    // A sample is zeroed and recorded the first time it is touched under this
                    // stamp. Later grains accumulate onto it.
                    if (densityStamp[sample] != stamp) {
                        densityStamp[sample] = stamp;
                        density[sample] = 0;
                        touchedSamples.Add(sample);
                    }
                    density[sample] += (float)(falloff * falloff * weight);
                }
            }
            foreach (int sample in touchedSamples) {
                // Each touched sample is a corner of up to four quads. The offsets -1 and 0 pick
                // those quads, and quadStamp ensures each quad is triangulated once.
                for (int oy = -1; oy <= 0; oy++) for (int ox = -1; ox <= 0; ox++) {
                    int qx = sample % gridWidth + ox;
                    int qy = sample / gridWidth + oy;
                    if (qx < 0 || qy < 0 || qx >= gridWidth - 1 || qy >= gridHeight - 1) continue;
                    int quad = qy * gridWidth + qx;
                    if (quadStamp[quad] == stamp) continue;
                    quadStamp[quad] = stamp;
                    int right = quad + 1;
                    int across = quad + gridWidth + 1;
                    int below = quad + gridWidth;
                    // The diagonal alternates like a checkerboard, which keeps the contours from
                    // leaning one way.
                    if (((qx + qy) & 1) == 0) {
                        Triangle(quad, right, across);
                        Triangle(quad, across, below);
                    } else {
                        Triangle(quad, right, below);
                        Triangle(right, across, below);
                    }
                }
            }
            for (int start = 0; start < vertices.Count; start++) {
                // A walk starts only at unvisited vertices with two neighbours. Vertices with one
                // link are open ends and are only reached from another start.
                if (vertices[start].Walked || vertices[start].Second < 0) continue;
                SnowPath path = isolated;
                if (path == null) {
                    int slot = Paths.Count;
                    // Once Paths holds Limit entries, tracing of this layer stops. Later layers
                    // then return at once.
                    if (slot >= Limit) return;
                    while (pathPool.Count <= slot)
                        pathPool.Add(new SnowPath {
                            Id = long.MinValue + Interlocked.Increment(ref nextContourOutline),
                            Loose = true
                        });
                    path = pathPool[slot];
                    path.Begin(Version, Bounds.Left, Bounds.Top, layer);
                }
                // Isolated powder artwork is scaled by the grain's PowderScale. Shared contours
                // are never scaled.
                double scale = isolated == null || grains[particles[0]].PowderScale <= 0
                    ? 1 : grains[particles[0]].PowderScale;
                int at = start, from = -1;
                do {
                    Crossing vertex = vertices[at];
                    vertex.Walked = true;
                    vertices[at] = vertex;
                    path.Add((vertex.X - originX) * scale, (vertex.Y - originY) * scale);
                    // The walk steps to whichever neighbour it did not just come from, so it
                    // follows the chain in one direction.
                    int next = vertex.First != from ? vertex.First : vertex.Second;
                    from = at;
                    at = next;
                } while (at >= 0 && at != start && !vertices[at].Walked && path.Count < 32768);
                // An isolated trace keeps only its first chain, in the given path.
                if (isolated != null) return;
                // Only closed loops of at least three points are published. Otherwise the pool
                // slot stays unclaimed, and the next path reuses it.
                if (at == start && path.Count >= 3) Paths.Add(path);
            }
        }

        private float Value(int at) {
            // A sample not touched under the current stamp reads as zero, regardless of what the
            // array still holds.
            return densityStamp[at] == stamp ? density[at] : 0f;
        }

        private void Triangle(int a, int b, int c) {
            // Marching triangles at the 0.38 threshold. A triangle whose corners straddle the
            // level has exactly two crossing edges, and the segment between them is linked both
            // ways.
            const float level = .38f;
            float va = Value(a), vb = Value(b), vc = Value(c);
            int first = -1, second = -1;
            if ((va >= level) != (vb >= level))
                first = Cross(a, b, va, vb, level);
            if ((vb >= level) != (vc >= level)) {
                int crossing = Cross(b, c, vb, vc, level);
                if (first < 0) first = crossing; else second = crossing;
            }
            if ((vc >= level) != (va >= level)) {
                int crossing = Cross(c, a, vc, va, level);
                if (first < 0) first = crossing; else second = crossing;
            }
            // Triangles with no crossing, or whose crossings coincide, add no segment.
            if (first < 0 || second < 0 || first == second) return;
            Crossing vertex = vertices[first];
            // Each vertex fills First, then Second. An interior edge is shared by two triangles,
            // giving the two links the walk needs.
            if (vertex.First < 0) vertex.First = second; else vertex.Second = second;
            vertices[first] = vertex;
            vertex = vertices[second];
            if (vertex.First < 0) vertex.First = first; else vertex.Second = first;
            vertices[second] = vertex;
        }

        private int Cross(int a, int b, float va, float vb, float level) {
            // The smaller sample index goes in the high half, so both triangles sharing an edge
            // build the same key. Samples 5 and 3 give 3 shifted left 32 bits, OR 5.
            long key = (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
            int index;
            if (crossings.TryGetValue(key, out index)) return index;
            // Linear interpolation along the edge. For values 0.2 and 0.8 with level 0.38, t is
            // 0.3, so the vertex sits 30 percent of the way from a to b.
            double t = (level - va) / (vb - va);
            // Grid column and row minus one, times the pitch, gives coordinates relative to
            // Bounds, which path.Begin received as the origin.
            float x = (float)((a % gridWidth - 1 + (b % gridWidth - a % gridWidth) * t) * renderPitch);
            float y = (float)((a / gridWidth - 1 + (b / gridWidth - a / gridWidth) * t) * renderPitch);
            index = vertices.Count;
            vertices.Add(new Crossing { X = x, Y = y, First = -1, Second = -1 });
            crossings.Add(key, index);
            return index;
        }

        internal SnowMaterial(Rect bounds, Rect[] displays) {
            Bounds = bounds;
            screens = displays;
            // The grid size is fixed from Bounds here. Only the arrays are allocated later, on
            // demand.
            InitializeContourField();
        }

        internal void SetScreens(Rect[] displays) {
            // Only the display list changes. Grains already off the new displays are removed
            // during Step through OnDisplay.
            screens = displays;
        }

        // Grains carry over to the new material; those off every new display
        // are counted as exited.
        internal void TransferTo(SnowMaterial next) {
            // Visibility, bodies and caps carry over first, so the next material judges layers the
            // same way. Next gets a Version above this one's, so its contours rebuild.
            next.visibility.CopyRetiredFrom(visibility);
            next.visibility.Update(bodies);
            next.bodies.AddRange(bodies);
            foreach (Edge body in bodies) next.bodiesById[body.Id] = body;
            next.windowCapsActive = windowCapsActive;
            next.Exited = Exited; next.Discarded = Discarded;
            for (int i = 0; i < count; i++) {
                Grain g = grains[i];
                // Each grain is kept only if it lies within PortionArea of a new display. The area
                // of dropped grains goes to next.Exited.
                if (next.OnDisplay(g.X, g.Y, PortionArea)) next.grains[next.count++] = g;
                else next.Exited += g.Area;
            }
            // Queued releases are copied without display checks. Next grows its array when needed.
            if (next.releases.Length < releaseCount) Array.Resize(ref next.releases, releaseCount);
            Array.Copy(releases, next.releases, releaseCount);
            next.releaseCount = releaseCount;
            next.Version = Version + 1;
        }

        private bool OnDisplay(double x, double y, double margin) {
            // The margin lets a grain hover slightly beyond a display edge without being counted
            // as exited.
            foreach (Rect display in screens)
                if (x >= display.Left - margin && x <= display.Right + margin &&
                    y >= display.Top - margin && y <= display.Bottom + margin) return true;
            return false;
        }

        internal double Area {
            // Area is the sum of live grains and queued releases. Exited and Discarded are tracked
            // separately.
            get {
                double sum = 0;
                for (int i = 0; i < count; i++) sum += grains[i].Area;
                for (int i = 0; i < releaseCount; i++) sum += releases[i].Area;
                return sum;
            }
        }

        internal void Clear() {
            // Queued and live area is dropped here without being added to Exited or Discarded.
            count = releaseCount = 0;
            Array.Clear(releases, 0, releases.Length);
            Paths.Clear(); Version++;
        }

        private void ReserveRelease() {
            // A full array first tries to emit. If binning processed no releases, the array
            // doubles, for example from 4096 to 8192.
            if (releaseCount < releases.Length) return;
            EmitAllReleased();
            if (releaseCount == releases.Length) Array.Resize(ref releases, releases.Length * 2);
        }

        internal void Add(double area, Point at, double drift, long layer = 0, double width = 0, double height = 0, bool brushed = false, bool fullDeposit = false, double portion = 0, SourceBand[] sourceBands = null, double presentationScale = 1) {
            // A new point release merges into the last one when both are plain point releases on
            // the same layer with the same flags, lying within 2 units of each other. This keeps
            // rapid small adds from filling the queue.
            if (area <= 1e-7) return;
            if (releaseCount > 0) {
                var last = releases[releaseCount - 1];
                if (sourceBands == null && last.SourceBands == null &&
                    width == 0 && height == 0 && last.Width == 0 &&
                    last.Height == 0 && !last.ReturnToSource &&
                    !last.FastFall && last.Brushed == brushed &&
                    last.FullDeposit == fullDeposit && last.Layer == layer &&
                    (last.At - at).LengthSquared < 4) {
                    last.Area += area;
                    releases[releaseCount - 1] = last;
                    return;
                }
            }
            ReserveRelease();
            // The default portion is 18 for brushed snow and 12 otherwise. Fewer, larger grains
            // keep brushed snow within the cap.
            releases[releaseCount++] = new Release {
                Area = area, At = at, Drift = drift, Layer = layer,
                Width = width, Height = height, Brushed = brushed,
                FullDeposit = fullDeposit,
                Portion = portion > 0 ? portion :
                    (brushed ? 18 : PortionArea),
                SourceBands = sourceBands, BandArea = area,
                PresentationScale = presentationScale
            };
        }

        /// <summary>
        /// Thrown snow returns to its source. The horizontal velocity is stored divided by 38, and
        /// emission multiplies by 38 to recover it. Its portion is at least 6, giving finer grains.
        /// </summary>
        internal void Toss(double area, Point at, double vx, double vy, long layer, double width, double height, double portion) {
            if (area <= 1e-7) return;
            ReserveRelease();
            releases[releaseCount++] = new Release {
                Area = area, At = at, Drift = vx / 38,
                VelocityY = vy, Layer = layer, Width = width, Height = height,
                Portion = Math.Max(6, portion),
                ReturnToSource = true
            };
        }

        /// <summary>
        /// Collapsing snow falls fast. Its portion is at least PortionArea, so it never splits
        /// finer than default grains.
        /// </summary>
        internal void Collapse(double area, Point at, double vx, double vy, long layer, double width, double height, double portion) {
            if (area <= 1e-7) return;
            ReserveRelease();
            releases[releaseCount++] = new Release {
                Area = area, At = at, Drift = vx / 38,
                VelocityY = vy, Layer = layer, Width = width, Height = height,
                Portion = Math.Max(PortionArea, portion),
                FastFall = true
            };
        }

        internal void PushWindowSide(Edge previous, Edge next, double elapsed) {
            // A window moving sideways sweeps its own layer's grains ahead of it. Moves under 0.25
            // units, or with no elapsed time, are ignored.
            double delta = next.X - previous.X;
            if (Math.Abs(delta) < 0.25 || elapsed <= 0) return;
            bool rightward = delta > 0;
            // The swept band runs from the window's previous leading edge to its new one, and is
            // widened vertically by 6 units.
            double sweptMin = rightward ? previous.X + previous.Width : previous.X;
            double sweptMax = rightward ? next.X + next.Width : next.X;
            double minY = Math.Min(previous.Y, next.Y) - 6;
            double maxY = Math.Max(previous.Y + previous.Height, next.Y + next.Height) + 6;
            // The window's speed, scaled by 0.8 and capped at 350. A 10-unit move in 0.016 gives
            // 500, which is clamped to 350. Elapsed is floored at 0.008.
            double imparted = Math.Max(-350, Math.Min(350, delta / Math.Max(.008, elapsed) * .8));
            bool any = false;
            for (int i = 0; i < count; i++) {
                var p = grains[i];
                if (p.Layer != previous.Id || p.Y < minY - p.Radius || p.Y > maxY + p.Radius ||
                    !(rightward ? p.X >= sweptMin - p.Radius && p.X <= sweptMax + p.Radius
                                : p.X <= sweptMin + p.Radius && p.X >= sweptMax - p.Radius)) continue;
                // Swept grains are placed just past the new leading edge. They lose corner sliding
                // and return-to-source, and keep their own speed only if it is already faster.
                p.X = sweptMax + (rightward ? p.Radius : -p.Radius);
                p.Vx = rightward ? Math.Max(p.Vx, imparted) : Math.Min(p.Vx, imparted);
                p.CornerSide = 0; p.ReturnToSource = false;
                grains[i] = p; any = true;
            }
            if (any) Version++;
        }

        internal void DiscardLayer(long layer) {
            // Swap-removal from the back, so each moved-in element has already been checked. The
            // removed area goes into Discarded.
            for (int i = count - 1; i >= 0; i--) if (grains[i].Layer == layer) {
                Discarded += grains[i].Area; grains[i] = grains[--count]; }
            for (int i = releaseCount - 1; i >= 0; i--) if (releases[i].Layer == layer) {
                Discarded += releases[i].Area;
                // The vacated release slot is reset, so it holds no SourceBands reference.
                releases[i] = releases[--releaseCount]; releases[releaseCount] = default(Release); }
            Paths.Clear(); Version++;
        }

        internal void DetachLayer(long layer) {
            // Grains and releases are moved to the long.MinValue layer instead of being removed.
            for (int i = 0; i < count; i++) if (grains[i].Layer == layer) {
                var grain = grains[i]; grain.Layer = long.MinValue; grains[i] = grain;
            }
            for (int i = 0; i < releaseCount; i++) if (releases[i].Layer == layer) {
                var release = releases[i]; release.Layer = long.MinValue; releases[i] = release;
            }
            Paths.Clear(); Version++;
        }

        internal void SetBodies(List<Edge> current, bool capsActive = true) {
            // Bodies are rebuilt, and each grain's layer is normalized by visibility and then
            // pushed out of windows. Version changes only if some grain moved or changed layer.
            bodies.Clear(); bodies.AddRange(current);
            bodiesById.Clear();
            foreach (Edge body in current) bodiesById[body.Id] = body;
            windowCapsActive = capsActive;
            visibility.Update(current);
            bool changed = false; for (int i = 0; i < count; i++) {
                var p = grains[i]; double x = p.X, y = p.Y; long layer = p.Layer;
                p.Layer = visibility.Normalize(p.Layer);
                ProjectOut(ref p); changed |= p.X != x || p.Y != y || p.Layer != layer; grains[i] = p;
            }
            for (int i = 0; i < releaseCount; i++) {
                var release = releases[i];
                release.Layer = visibility.Normalize(release.Layer);
                releases[i] = release;
            }
            if (changed) Version++;
        }

        /// <summary>
        /// The callback returns how much area stays airborne. It may change the layer and the
        /// return flag, and it sets blocked to stop the grain's fall for this substep.
        /// </summary>
        internal delegate double Landing(ref long layer, Point before, Point after, double area,
            ref bool returnToSource, double brushSourceY, out bool blocked);

        // Releases become individual grains while they fit the particle cap.
        // Otherwise the grains and releases are binned into parcels, doubling
        // the bin pitch and then halving the batch until the bins fit.
        internal void EmitAllReleased() {
            if (releaseCount == 0) return;
            // reserved counts the grains that would exist after emitting every release. With 600
            // grains and one release of area 100 at portion 12, it is 600 + 9 = 609, which fits
            // under 640.
            int batch = releaseCount;
            int binnedStart = count;
            double reserved = count;
            for (int i = 0; i < batch; i++)
                reserved += Math.Ceiling(releases[i].Area / releases[i].Portion);
            if (reserved <= Limit) {
                for (int e = 0; e < releaseCount; e++) {
                    Release release = releases[e];
                    int emitted = (int)Math.Ceiling(release.Area / release.Portion);
                    for (int k = 0; k < emitted; k++) {
                        // Each grain takes an equal share of what remains: area 30 at portion 12
                        // gives 10, 10, 10. Powder jitters every share but the last to 0.6 to 1.4
                        // times. The last grain takes the exact remainder, so the total area is
                        // conserved.
                        int remaining = emitted - k;
                        double area = release.Area / remaining;
                        if (remaining > 1 &&
                            (release.ReturnToSource || release.Brushed))
                            area *= 0.6 + 0.8 * jitter.NextDouble();
                        // Missing source sizes fall back to a 5-by-5 square around the release
                        // point.
                        release.Area -= area; double basisW = release.Width > 0 ? release.Width : 5;
                        double basisH = release.Height > 0 ? release.Height : 5;
                        // A representative point inside the source: a band
                        // picked by area, the brushed box, or a small square
                        // around the release point.
                        Rect sourceBox = Rect.Empty;
                        if (release.SourceBands != null && release.SourceBands.Length > 0) {
                            // The band is picked in proportion to its area. The last band is the
                            // fallback when rounding leaves pick slightly positive.
                            double pick = jitter.NextDouble() * release.BandArea;
                            SourceBand band = release.SourceBands[release.SourceBands.Length - 1];
                            foreach (SourceBand candidate in release.SourceBands) {
                                pick -= candidate.Area;
                                if (pick <= 0) { band = candidate; break; }
                            }
                            sourceBox = band.Bounds;
                        } else if (release.Brushed &&
                            release.Width > 0 && release.Height > 0) {
                            sourceBox = new Rect(release.At.X - basisW * .5,
                                release.At.Y - basisH * .5, basisW, basisH);
                        }
                        double x = sourceBox.IsEmpty
                            ? release.At.X + (jitter.NextDouble() - .5) * basisW
                            : sourceBox.Left + jitter.NextDouble() * sourceBox.Width;
                        double y = sourceBox.IsEmpty
                            ? release.At.Y + (jitter.NextDouble() - .5) * basisH
                            : sourceBox.Top + jitter.NextDouble() * sourceBox.Height;
                        // Horizontal spread is 15 for ordinary snow and 35 for thrown snow that
                        // falls. Upward tosses get 85 plus up to 135 by speed: a vertical speed of
                        // -200 gives 155.
                        double drift = release.ReturnToSource
                            ? (release.VelocityY < 0
                                ? 85 + Math.Min(135, Math.Abs(release.VelocityY) * .35)
                                : 35) : 15;
                        // Thrown grains keep 0.72 to 1.22 of the toss speed, limited to -650
                        // upward. Fast-fall grains gain up to 170 extra downward.
                        double releaseSpeed = release.ReturnToSource
                            ? Math.Max(-650, release.VelocityY * (.72 +
                                .5 * jitter.NextDouble()))
                            : release.VelocityY + (release.FastFall
                                ? jitter.NextDouble() * 170 : 0);
                        Grain grain = new Grain { X = x, Y = y,
                            Vx = release.Drift * 38 +
                                (jitter.NextDouble() - .5) * drift,
                            Vy = releaseSpeed,
                            Area = area, Radius = Radius(area),
                            Layer = release.Layer,
                            ReturnToSource = release.ReturnToSource,
                            FastFall = release.FastFall,
                            Brushed = release.Brushed,
                            FullDeposit = release.FullDeposit,
                            SourceBounds = sourceBox,
                            PresentationScale = release.PresentationScale };
                        Shape(ref grain, release.ReturnToSource || release.Brushed);
                        // The grain is stored before FitSurfaceBirth, which reads and writes it by
                        // index.
                        grains[count] = grain; FitSurfaceBirth(count); count++;
                    }
                }
            } else {
                // Binning starts at the default parcel size and doubles the pitch up to twice the
                // larger Bounds side plus 32. Only then is the batch halved. If a single release
                // still overflows, the method returns without changing anything.
                double parcel = PortionArea;
                double maxParcel = 2 * Math.Max(Bounds.Width,
                    Bounds.Height) + 32;
                double gone;
                while (!BinTransaction(parcel, batch, out gone)) {
                    if (parcel < maxParcel) parcel *= 2;
                    else if (batch > 1) batch /= 2;
                    else return;
                }
                // Binning replaces every grain with parcels. Starting at index 0 makes the shuffle
                // below cover all of them.
                binnedStart = count = 0;
                foreach (KeyValuePair<Cell, Parcel> pair in bins) {
                    var parcelValue = pair.Value;
                    // Sums are divided by Area to recover area-weighted means. Bin never stores a
                    // parcel of zero area.
                    var g = new Grain { X = parcelValue.X / parcelValue.Area, Y = parcelValue.Y / parcelValue.Area,
                        Vx = parcelValue.Vx / parcelValue.Area, Vy = parcelValue.Vy / parcelValue.Area,
                        Area = parcelValue.Area, Radius = Radius(parcelValue.Area), Layer = pair.Key.Layer,
                        ReturnToSource = pair.Key.ReturnToSource, FastFall = pair.Key.FastFall,
                        Brushed = pair.Key.Brushed, FullDeposit = pair.Key.FullDeposit,
                        SourceBounds = parcelValue.SourceBounds,
                        PresentationScale = parcelValue.PresentationScale };
                    // A parcel that absorbed an existing grain keeps the largest grain's shape and
                    // artwork. Pure release parcels get a fresh shape and are fitted to their
                    // source.
                    if (parcelValue.StyleMass > 0) {
                        g.ShapeAngle = parcelValue.ShapeAngle;
                        g.ShapeStretch = parcelValue.ShapeStretch;
                        g.PowderScale = parcelValue.PowderScale;
                        g.DetailScale = parcelValue.DetailScale;
                        g.Artwork = parcelValue.Artwork;
                        g.PowderAge = parcelValue.PowderAge;
                    } else Shape(ref g, pair.Key.Powder);
                    grains[count] = g; if (parcelValue.StyleMass <= 0) FitSurfaceBirth(count); count++;
                }
                // Area that binning placed outside every display is counted as exited.
                Exited += gone;
            }
            // Shuffle the new grains so the array is not grouped by release.
            for (int i = count - 1; i > binnedStart; i--) {
                // A Fisher-Yates shuffle over the new grains only. Grains that existed before a
                // direct emission keep their positions.
                int j = jitter.Next(binnedStart, i + 1);
                Grain tmp = grains[i]; grains[i] = grains[j]; grains[j] = tmp;
            }

            int previousCount = releaseCount;
            // The processed batch is removed from the front. The rest shift down, and the vacated
            // tail is cleared.
            releaseCount -= batch;
            if (releaseCount > 0)
                Array.Copy(releases, batch, releases, 0, releaseCount);
            Array.Clear(releases, releaseCount, previousCount - releaseCount);
            // Grains changed wholesale, so the contours are invalidated.
            Paths.Clear(); Version++;
        }

        private void Shape(ref Grain grain, bool powder) {
            // The angle falls in 0 to π and the stretch in 0.78 to 1.3. Powder also gets a
            // PowderScale of 0.35 to 1.34, biased small by the 1.25 power, and a detail scale of
            // 0.54 to 0.78.
            grain.ShapeAngle = jitter.NextDouble() * Math.PI;
            grain.ShapeStretch = .78 + jitter.NextDouble() * .52;
            if (powder) {
                double u = jitter.NextDouble();
                grain.PowderScale = .35 + .99 * Math.Pow(u, 1.25);
                grain.DetailScale = .54 + .24 * jitter.NextDouble();
            }
        }

        private static double Radius(double area) {
            // The radius of a disk of the given area, clamped to 0.3 through 3. Area 12 gives
            // about 1.95, and area 100 would give 5.6 but is capped at 3.
            return Math.Max(.3, Math.Min(3.0, Math.Sqrt(area / Math.PI)));
        }

        // Bins every grain and the first batch of releases at the given
        // pitch. Returns false as soon as the bins exceed the particle cap.
        private bool BinTransaction(double pitch, int batch, out double gone) {
            // Each attempt starts from empty bins and zero gone, so a failed attempt leaves
            // nothing behind.
            bins.Clear(); gone = 0;
            for (int i = 0; i < count; i++) {
                Grain g = grains[i];
                // Existing grains pass their index, so Bin can take their style. They go through
                // BinPoint as points.
                if (!BinPoint(g.X, g.Y, g.Area, g.Vx, g.Vy, g.Layer, g.ReturnToSource, g.FastFall, g.Brushed, g.PowderScale > 0, g.FullDeposit, pitch, ref gone, i)) return false;
            }
            for (int i = 0; i < batch; i++) {
                Release r = releases[i];
                // Thrown and brushed releases bin as powder. Powder parcels are placed at jittered
                // points and reshaped as powder.
                bool powder = r.ReturnToSource || r.Brushed;
                if (r.SourceBands != null) {
                    foreach (SourceBand band in r.SourceBands)
                        if (!BinSourceRectangle(r, band.Bounds,
                                r.Area * band.Area / r.BandArea, powder,
                                pitch, ref gone)) return false;
                } else if (r.Width <= 0 || r.Height <= 0) {
                    // Point releases are binned at the released point.
                    if (!BinPoint(r.At.X, r.At.Y, r.Area, r.Drift * 38,
                            r.VelocityY, r.Layer, r.ReturnToSource,
                            r.FastFall, r.Brushed, powder, r.FullDeposit,
                            pitch, ref gone)) return false;
                }
                else {
                    Rect box = new Rect(r.At.X - r.Width * .5,
                                        r.At.Y - r.Height * .5,
                                        r.Width, r.Height);
                    if (!BinSourceRectangle(r, box, r.Area, powder, pitch,
                            ref gone)) return false;
                }
            }
            return true;
        }

        // A source rectangle is split per display into pitch-sized tiles,
        // each binned with its share of the area. Area outside every display
        // is counted as gone.
        private bool BinSourceRectangle(Release source, Rect box, double area,
                bool powder, double pitch, ref double gone) {
            // covered sums the parts of the box that fall on displays. The uncovered fraction of
            // the area is counted as gone at the end.
            double covered = 0, boxArea = box.Width * box.Height;
            for (int screenIndex = 0; screenIndex < screens.Length; screenIndex++) {
                Rect display = screens[screenIndex];
                Rect overlap = Rect.Intersect(box, display);
                if (overlap.IsEmpty || overlap.Width <= 0 ||
                    overlap.Height <= 0) continue;
                covered += overlap.Width * overlap.Height;
                // Tiles align to each display's origin. With pitch 12 and an overlap from 5 to 30,
                // tiles 0 to 2 give pieces 5 to 12, 12 to 24 and 24 to 30.
                int left = (int)Math.Floor((overlap.Left - display.Left) / pitch);
                int right = (int)Math.Ceiling((overlap.Right - display.Left) / pitch);
                int top = (int)Math.Floor((overlap.Top - display.Top) / pitch);
                int bottom = (int)Math.Ceiling((overlap.Bottom - display.Top) / pitch);
                for (int y = top; y < bottom; y++) for (int x = left; x < right; x++) {
                    Rect tile = new Rect(display.Left + x * pitch,
                        display.Top + y * pitch, pitch, pitch);
                    Rect piece = Rect.Intersect(tile, overlap);
                    if (piece.IsEmpty || piece.Width <= 0 || piece.Height <= 0) continue;
                    // Powder pieces are placed randomly within the middle 64 percent of each
                    // piece. Other pieces sit at the piece's centre.
                    double px = piece.X + piece.Width *
                        (powder ? .18 + .64 * jitter.NextDouble() : .5);
                    double py = piece.Y + piece.Height *
                        (powder ? .18 + .64 * jitter.NextDouble() : .5);
                    var key = new Cell { Screen = screenIndex, Layer = source.Layer,
                        X = x, Y = y, ReturnToSource = source.ReturnToSource,
                        FastFall = source.FastFall, Brushed = source.Brushed,
                        Powder = powder, FullDeposit = source.FullDeposit };
                    // Each piece carries area in proportion to its share of the whole box. Brushed
                    // sources pass the box as their source bounds.
                    if (!Bin(key, area * piece.Width * piece.Height / boxArea, px, py,
                            source.Drift * 38, source.VelocityY, -1,
                            source.Brushed ? box : Rect.Empty,
                            source.PresentationScale)) return false;
                }
            }
            // Clamped at zero, since overlapping displays can make covered exceed the box area.
            gone += area * Math.Max(0, 1 - covered / boxArea);
            return true;
        }

        private bool BinPoint(double x, double y, double area, double vx, double vy, long layer, bool returnToSource, bool fastFall, bool brushed, bool powder, bool fullDeposit, double pitch, ref double gone, int existing = -1) {
            // The display that contains the point, else the first one within
            // PortionArea of it; otherwise the area is gone.
            int winner = -1;
            for (int i = 0; i < screens.Length; i++) {
                Rect b = screens[i];
                // Containment uses half-open bounds, so a point on a shared edge goes to the first
                // display listed.
                if (x >= b.Left && x < b.Right && y >= b.Top && y < b.Bottom) { winner = i; break; }
            }
            if (winner < 0) for (int i = 0; i < screens.Length; i++) {
                Rect b = screens[i];
                if (x >= b.Left - PortionArea && x <= b.Right + PortionArea &&
                    y >= b.Top - PortionArea && y <= b.Bottom + PortionArea) { winner = i; break; }
            }
            // A point beyond the margin of every display adds to gone but does not fail the
            // binning.
            if (winner < 0) { gone += area; return true; }
            Rect owner = screens[winner];
            // The cell is the floor of the offset from the owning display's origin, divided by the
            // pitch.
            var key = new Cell { Screen = winner, Layer = layer,
                ReturnToSource = returnToSource, FastFall = fastFall,
                Brushed = brushed, Powder = powder, FullDeposit = fullDeposit,
                X = (int)Math.Floor((x - owner.Left) / pitch),
                Y = (int)Math.Floor((y - owner.Top) / pitch) };
            return Bin(key, area, x, y, vx, vy, existing);
        }

        // Accumulates area-weighted position and velocity in a cell. The
        // largest existing grain lends the parcel its style; otherwise the
        // largest source piece supplies the source bounds.
        private bool Bin(Cell key, double area, double x, double y, double vx, double vy, int existing = -1, Rect sourceBounds = default(Rect), double presentationScale = 1) {
            if (area <= 1e-7) return true;
            Parcel parcel;
            // A missing key yields a zeroed Parcel, which then starts accumulating.
            bins.TryGetValue(key, out parcel);
            // Existing grains compete by area. The largest one seen sets the parcel's shape,
            // artwork, source bounds and presentation scale.
            if (existing >= 0 && area > parcel.StyleMass) {
                Grain grain = grains[existing];
                parcel.StyleMass = area;
                parcel.ShapeAngle = grain.ShapeAngle;
                parcel.ShapeStretch = grain.ShapeStretch;
                parcel.PowderScale = grain.PowderScale;
                parcel.DetailScale = grain.DetailScale;
                parcel.Artwork = grain.Artwork;
                parcel.PowderAge = grain.PowderAge;
                parcel.SourceBounds = grain.SourceBounds;
                parcel.PresentationScale = grain.PresentationScale;
            }
            // Release pieces set the source bounds only while no grain has styled the parcel, and
            // only when larger than earlier pieces.
            if (existing < 0 && parcel.StyleMass <= 0 && area > parcel.SourceMass) {
                parcel.SourceMass = area;
                parcel.SourceBounds = sourceBounds;
                parcel.PresentationScale = presentationScale;
            }
            parcel.Area += area;
            parcel.X += x * area;
            parcel.Y += y * area;
            parcel.Vx += vx * area;
            parcel.Vy += vy * area;
            bins[key] = parcel;
            // The bin is stored before the check, so a failing call leaves Limit + 1 entries.
            // BinTransaction discards them on its next attempt.
            return bins.Count <= Limit;
        }

        internal void Step(double seconds, double wind, Landing landing) {
            // The plain overload steps every grain, with no closed-layer filter.
            Step(seconds, wind, landing, false);
        }

        internal void Step(double seconds, double wind, Landing landing, bool closedOnly) {
            // Releases become grains before any motion, so new snow moves in the same step it is
            // released.
            EmitAllReleased();
            // The frame is capped at 0.04 seconds and split into two substeps. For example, 0.1
            // seconds gives two substeps of 0.02.
            double dt = Math.Min(.04, seconds) * .5;
            if (dt > 0) {
                for (int substep = 0; substep < 2; substep++) {
                    // Runs backwards because removal swaps in the last grain, which has already
                    // been processed in this pass.
                    for (int i = count - 1; i >= 0; i--) {
                        if (closedOnly && !visibility.IsRetired(grains[i].Layer)) continue;
                        Grain p = grains[i];
                        p.StartX = p.X;
                        p.StartY = p.Y;
                        if (p.PowderScale > 0) p.PowderAge += dt;
                        // A corner-sliding grain follows the window cap instead of integrating. It
                        // can still exit the displays.
                        if (p.CornerSide != 0 && SlideCorner(ref p, dt)) {
                            if (!OnDisplay(p.X, p.Y, PortionArea)) {
                                Exited += p.Area;
                                grains[i] = grains[--count];
                            } else grains[i] = p;
                            continue;
                        }
                        // Horizontal speed relaxes toward 75 times the wind. Gravity is 820, or
                        // 1650 for fast fall.
                        p.Vx += (wind * 75 - p.Vx) * dt * .55;
                        p.Vy += (p.FastFall ? 1650 : 820) * dt;
                        p.X += p.Vx * dt;
                        p.Y += p.Vy * dt;
                        // A returning grain that crosses its window's cap near a side starts
                        // sliding, and skips landing this substep.
                        if (TryCornerSlide(ref p)) {
                            grains[i] = p;
                            continue;
                        }
                        double brushSourceY = BrushSourceY(p);
                        bool blocked;
                        // The flag is visible to the callback only during the call, and is reset
                        // at once.
                        LandingRetainsWholeArea = p.FullDeposit;
                        // The callback sees the bottom of the grain, one radius below its centre,
                        // over the substep's path.
                        double kept = landing(ref p.Layer,
                            new Point(p.StartX, p.StartY + p.Radius),
                            new Point(p.X, p.Y + p.Radius), p.Area,
                            ref p.ReturnToSource, brushSourceY, out blocked);
                        LandingRetainsWholeArea = false;
                        // A grain with almost no area left is removed. Its area is not added to
                        // Exited.
                        if (kept < 1e-7) {
                            grains[i] = grains[--count];
                            continue;
                        }
                        if (kept != p.Area) {
                            p.Area = kept;
                            p.Radius = Radius(kept);
                        }
                        // A blocked grain returns to its start height, stops falling, and is
                        // nudged by the wind.
                        if (blocked) {
                            p.Y = p.StartY;
                            p.Vy = 0;
                            p.Vx += wind * dt * 30;
                        }
                        if (!OnDisplay(p.X, p.Y, PortionArea)) {
                            Exited += p.Area;
                            grains[i] = grains[--count];
                        } else {
                            ProjectOut(ref p);
                            grains[i] = p;
                        }
                    }
                    // Pairwise separation of grains sharing a layer, found
                    // through an 8-unit spatial hash.
                    for (int pass = 0; pass < 2; pass++) {
                        // Buckets hold the head of each chain and chains links grain indices. This
                        // is rebuilt on every pass because the grains move.
                        for (int i = 0; i < HashSize; i++) buckets[i] = -1;
                        for (int i = 0; i < count; i++) {
                            if (closedOnly && !visibility.IsRetired(grains[i].Layer)) continue;
                            Grain p = grains[i];
                            p.CellX = (int)Math.Floor(p.X / 8);
                            p.CellY = (int)Math.Floor(p.Y / 8);
                            grains[i] = p;
                            int bucket = Bucket(p.CellX, p.CellY);
                            chains[i] = buckets[bucket];
                            buckets[bucket] = i;
                        }
                        int checks = 0;
                        // The total number of pair checks per pass is capped at 36000, which
                        // bounds the cost when grains crowd together.
                        for (int i = 0; i < count && checks < 36000; i++) {
                            if (closedOnly && !visibility.IsRetired(grains[i].Layer)) continue;
                            for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++) {
                                Grain a = grains[i];
                                int cellX = a.CellX + ox, cellY = a.CellY + oy;
                                for (int j = buckets[Bucket(cellX, cellY)]; j >= 0 && checks++ < 36000; j = chains[j]) {
                                    // Pairs are handled once, from the lower index.
                                    if (j <= i) continue;
                                    Grain b = grains[j];
                                    // Buckets can mix cells through hash collisions, so the exact
                                    // cell and the layer are checked again.
                                    if (b.Layer != a.Layer || b.CellX != cellX || b.CellY != cellY) continue;
                                    double dx = b.X - a.X, dy = b.Y - a.Y;
                                    double reach = a.Radius + b.Radius;
                                    double d2 = dx * dx + dy * dy;
                                    if (d2 >= reach * reach) continue;
                                    // Coincident grains get a tiny fixed offset, with direction
                                    // chosen by index parity, so the push has a direction.
                                    if (d2 < 1e-6) {
                                        dx = ((i + j) & 1) == 0 ? .001 : -.001;
                                        dy = .001;
                                        d2 = dx * dx + dy * dy;
                                    }
                                    double distance = Math.Sqrt(d2);
                                    // Each pass removes 46 percent of the overlap. The lighter
                                    // grain moves more: with areas 4 and 12, a takes 0.75 of the
                                    // push.
                                    double push = (reach - distance) * .46 / distance;
                                    double shareA = b.Area / (a.Area + b.Area);
                                    double shareB = 1 - shareA;
                                    double nx = dx / distance, ny = dy / distance;
                                    // A negative closing speed means the grains approach. The
                                    // shared-normal velocity is then split by area, which stops
                                    // the approach without bounce.
                                    double closing = (b.Vx - a.Vx) * nx + (b.Vy - a.Vy) * ny;
                                    if (closing < 0) {
                                        a.Vx += closing * shareA * nx;
                                        a.Vy += closing * shareA * ny;
                                        b.Vx -= closing * shareB * nx;
                                        b.Vy -= closing * shareB * ny;
                                    }
                                    a.X -= dx * push * shareA;
                                    a.Y -= dy * push * shareA;
                                    b.X += dx * push * shareB;
                                    b.Y += dy * push * shareB;
                                    grains[j] = b;
                                }
                                // a is reloaded at the start of each neighbour cell, so the write
                                // is needed there to keep earlier pushes.
                                grains[i] = a;
                            }
                        }
                    }
                    for (int i = 0; i < count; i++) {
                        if (closedOnly && !visibility.IsRetired(grains[i].Layer)) continue;
                        Grain p = grains[i];
                        ProjectOut(ref p);
                        // Horizontal speed is clamped to 350 and damped by 1.5 percent per
                        // substep. Upward speed is limited to 650 for returning grains and 250 for
                        // others.
                        p.Vx = Math.Max(-350, Math.Min(350, p.Vx)) * .985;
                        p.Vy = Math.Max(p.ReturnToSource ? -650 : -250, p.Vy);
                        grains[i] = p;
                    }
                }
            }
            // Version advances on every call, even when dt is zero.
            Version++;
        }

        private static int Bucket(int x, int y) {
            // HashSize is a power of two, so the mask acts as a modulo and also maps negative cell
            // coordinates into range.
            return (x * 73856093 ^ y * 19349663) & (HashSize - 1);
        }

        private struct Crossing {
            internal float X; internal float Y;
            /// <summary>
            /// First and Second are the vertex's neighbour indices, -1 when absent. Walked marks
            /// vertices already used by a path.
            /// </summary>
            internal int First; internal int Second; internal bool Walked;
        }
            
        private Dictionary<long,int> layerSlots =
            new Dictionary<long,int>();
        private readonly List<long> layerIds = new List<long>();
        private readonly List<List<int>> layerParticles =
            new List<List<int>>();
        private readonly List<int> singleGrain = new List<int>(1);
        private int contourVersion = int.MinValue;

        private const int HashSize = 2048;
        private readonly Grain[] grains = new Grain[Limit];
        /// <summary>
        /// Starts at 4096 entries and only grows, by doubling in ReserveRelease or by resizing in
        /// TransferTo.
        /// </summary>
        private Release[] releases = new Release[4096];
        private readonly int[] buckets = new int[HashSize];
        /// <summary>
        /// Next-index links for the separation hash, one per grain slot.
        /// </summary>
        private readonly int[] chains = new int[Limit];
        private readonly List<Edge> bodies = new List<Edge>();
        private readonly Dictionary<long,Edge> bodiesById = new Dictionary<long,Edge>();
        /// <summary>
        /// When false, no grain starts or continues corner sliding.
        /// </summary>
        private bool windowCapsActive = true;
        /// <summary>
        /// -1 means not idle. Otherwise it holds the time the material was first seen empty.
        /// </summary>
        private double contourIdleSince = -1;
        private readonly SnowVisibility visibility = new SnowVisibility();
        /// <summary>
        /// Scratch set reused by CopyRetiredVisibility.
        /// </summary>
        private readonly HashSet<long> activeRetiredLayers = new HashSet<long>();
        private readonly Random jitter =
            new Random(Environment.TickCount * 397 ^ Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Scratch map for binning, reused across attempts and emissions.
        /// </summary>
        private readonly Dictionary<Cell, Parcel> bins = new Dictionary<Cell, Parcel>();

        // True while the landing callback runs for a full-deposit grain.
        internal bool LandingRetainsWholeArea { get; private set; }
        private double BrushSourceY(Grain p) {
            Edge body;
            // Negative infinity makes the source-window test in ProjectOut skip no window for
            // unbrushed grains.
            return p.Brushed && bodiesById.TryGetValue(p.Layer, out body) ? body.Y : double.NegativeInfinity;
        }

        private void ProjectOut(ref Grain p) {
            // Pushes a grain out of overlapping windows of the same order
            // along the shortest escape direction.
            if (p.ReturnToSource || visibility.IsRetired(p.Layer)) return;
            int order = visibility.Order(p.Layer);
            double sourceBoundaryY = BrushSourceY(p);
            foreach (var body in bodies) {
                // Only bodies of exactly the grain's order are considered. Taskbars, suppressed
                // windows and the grain's own window are excluded.
                if (body.Taskbar || body.Suppressed || body.Id == p.Layer || body.Order < order || body.Order > order) continue;
                // Brushed grains ignore windows above their source window.
                if (body.Y < sourceBoundaryY) continue;
                if (p.X < body.X - p.Radius || p.X > body.X + body.Width + p.Radius ||
                    p.Y < body.Y - p.Radius || p.Y > body.Y + body.Height + p.Radius) continue;
                // Skipped when visibility reports a window between the grain's layer and this body
                // at the grain's point.
                if (visibility.WindowBetween(p.Layer, body.Order,
                        p.X, Math.Max(body.Y + .01, p.Y))) continue;
                // Each distance is how far the grain must move past that side, including its
                // radius, to clear it.
                double left = p.X - body.X + p.Radius, right = body.X + body.Width - p.X + p.Radius;
                double top = p.Y - body.Y + p.Radius, bottom = body.Y + body.Height - p.Y + p.Radius;
                double escape = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
                // Ties go to the top first, then left, right and bottom. Moving out also cancels
                // velocity pointing back into the window.
                if (body.Taskbar || escape == top) {
                    p.Y = body.Y - p.Radius; p.Vy = Math.Min(0, p.Vy);
                }
                else if (escape == left) { p.X = body.X - p.Radius; p.Vx = Math.Min(0, p.Vx); }
                else if (escape == right) { p.X = body.X + body.Width + p.Radius; p.Vx = Math.Max(0, p.Vx); }
                else { p.Y = body.Y + body.Height + p.Radius; p.Vy = Math.Max(0, p.Vy); }
            }
        }

        internal long RetireWindowLayer(
                long owner,
                List<DesktopSnowWorld.Edge> previous,
                long[] priorBelow) =>
            visibility.RetireOwner(owner, previous, priorBelow);

        internal bool IsClosedLayer(long layer) =>
            visibility.IsRetired(layer);

        internal bool HasClosedSnow {
            get {
                // True when any live grain or queued release lies on a retired layer.
                for (int i = 0; i < count; i++)
                    if (visibility.IsRetired(grains[i].Layer)) return true;
                for (int i = 0; i < releaseCount; i++)
                    if (visibility.IsRetired(releases[i].Layer)) return true;
                return false;
            }
        }

        internal void CopyRetiredVisibility(SnowVisibility target) {
            // Collects every layer still in use, so visibility drops retired layers that no snow
            // refers to before they are copied.
            activeRetiredLayers.Clear();
            for (int i = 0; i < count; i++)
                activeRetiredLayers.Add(grains[i].Layer);
            for (int i = 0; i < releaseCount; i++)
                activeRetiredLayers.Add(releases[i].Layer);
            visibility.PruneRetired(activeRetiredLayers);
            target.CopyRetiredFrom(visibility);
        }

        private bool TryCornerSlide(ref Grain p) {
            Edge body;
            // Applies only to returning grains falling onto their own, visible window, while caps
            // are active.
            if (!windowCapsActive || !p.ReturnToSource || p.Vy <= 0 || !bodiesById.TryGetValue(p.Layer, out body) ||
                body.Taskbar || body.Suppressed) return false;
            double local = p.X - body.X;
            if (local < 0 || local > body.Width) return false;
            // Distance to the nearer side edge. Reach is Corner plus 12, held between 12 and 36: a
            // Corner of 8 gives 20.
            double side = Math.Min(local, body.Width - local);
            double reach = Math.Min(36, Math.Max(PortionArea, body.Corner + PortionArea));
            if (side > reach) return false;
            double cap = body.BaseY(local) - body.At(local);
            // The grain must have started no lower than 1 unit below the base line and now reach
            // the cap line, meaning it crossed the cap this substep.
            if (p.StartY + p.Radius > body.BaseY(local) + 1 || p.Y + p.Radius < cap) return false;
            // Slides toward the nearer side at 55 to 160 units, sitting on the cap.
            p.CornerSide = local < body.Width * .5 ? (sbyte)-1 : (sbyte)1;
            p.CornerLocal = local; p.ReturnToSource = false;
            p.Vx = p.CornerSide * Math.Max(55, Math.Min(160, Math.Abs(p.Vx) + 20));
            p.Vy = 0; p.Y = cap - p.Radius;
            return true;
        }

        private bool SlideCorner(ref Grain p, double dt) {
            Edge body;
            // If the window or the caps went away, sliding ends and the grain integrates normally
            // this substep.
            if (!windowCapsActive || !bodiesById.TryGetValue(p.Layer, out body) || body.Suppressed || body.Taskbar) {
                p.CornerSide = 0; return false;
            }
            // Speed is held between 35 and 160 in the sliding direction.
            p.Vx = p.CornerSide * Math.Max(35, Math.Min(160, Math.Abs(p.Vx)));
            p.CornerLocal += p.Vx * dt;
            // The height is sampled at a position clamped to the window, while X follows the
            // unclamped position past the edge.
            double clamped = Math.Max(0, Math.Min(body.Width, p.CornerLocal));
            p.X = body.X + p.CornerLocal; p.Y = body.BaseY(clamped) - body.At(clamped) - p.Radius;
            // Past either end the grain stops sliding and gets a downward speed of 35. It still
            // returns true, so it leaves the cap on the next substep.
            if (p.CornerLocal <= 0 || p.CornerLocal >= body.Width) { p.CornerSide = 0; p.Vy = 35; }
            return true;
        }
    }
}
