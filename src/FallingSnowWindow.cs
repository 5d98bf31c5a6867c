/*
 * Feeds one window's tree snow particles into a shared desktop overlay. The constructor subscribes
 * to the flight's Changed event and attaches to the overlay, and Dispose undoes both. After
 * Dispose, signals and appends do nothing. A display mapping turns logical coordinates into
 * physical pixels. On each frame Append samples the flight, thins the sample to a render limit
 * with DrawBudget, and writes projected sprites into the overlay's buffer at the caller's offset.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace DesktopFir {
    internal sealed class FallingSnowWindow : IDisposable {
        private readonly DesktopSnowOverlay overlay;
        private readonly IntPtr owner;
        private readonly SnowFlight flight;
        /// <summary>
        /// Replaced by a new object on each change rather than edited, so a reader that takes one
        /// reference sees matching scale and offsets.
        /// </summary>
        private volatile Scale scale;
        private volatile bool closed;
        private bool economy;
        /// <summary>
        /// Stopwatch timestamp of the last presentation; written and read with Interlocked so the
        /// 64-bit value is never torn.
        /// </summary>
        private long lastPresented;
        internal volatile int SampledParticleCount;
        internal volatile int DrawnParticleCount;
        internal double RequestedMaterialArea;
        internal double RepresentedVisualArea;
        internal double MaximumDrawDiameter;
        /// <summary>
        /// Raw sample buffer; selected below receives the thinned subset. Both hold 8192 entries,
        /// the highest value RenderLimit returns.
        /// </summary>
        private readonly SnowFlight.Sprite[] sprites = new SnowFlight.Sprite[8192];
        private readonly SnowFlight.Sprite[] selected = new SnowFlight.Sprite[8192];
        private readonly DrawBudget drawBudget = new DrawBudget();
        private volatile bool treeVisible = true;

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        internal long LastPresented { get { return Interlocked.Read(ref lastPresented); } }
        /// <summary>
        /// The owner handle as a number, so all sprites from one window carry the same layer value.
        /// </summary>
        internal long Layer { get { return owner.ToInt64(); } }
        internal IntPtr Owner { get { return owner; } }
        /// <summary>
        /// False once disposed, while the tree is hidden, or while the flight is paused, even if
        /// particles exist.
        /// </summary>
        internal bool HasParticles { get { return !closed && treeVisible && !flight.IsPaused && flight.HasParticles; } }

        internal FallingSnowWindow(DesktopSnowOverlay shared, IntPtr owner, SnowFlight flight, double sx, double sy) {
            if (shared == null) throw new ArgumentNullException("shared");
            overlay = shared;
            this.owner = owner;
            this.flight = flight;
            SetDisplays(sx, sy);
            flight.Changed += Signal;
            overlay.AttachTreeFlight(this);
        }

        public void SetDisplays(double sx, double sy) {
            SetDisplayMapping(0, 0, 0, 0, sx, sy, false);
        }

        internal void SetDisplayMapping(double logicalX, double logicalY, double physicalX, double physicalY, double sx, double sy, bool refreshScreens = false) {
            if (sx <= 0 || sy <= 0) return;
            // Offset makes logical points land on physical ones: logical 100, physical 250 and
            // scale 1.5 give 250 − 150 = 100, and MapToPhysical then maps 100 to 100 × 1.5 + 100 =
            // 250.
            double offsetX = physicalX - logicalX * sx;
            double offsetY = physicalY - logicalY * sy;
            Scale current = scale;
            // An identical mapping is skipped unless refreshScreens forces the screens to be read
            // again.
            if (!refreshScreens && current != null && current.X == sx && current.Y == sy && current.OffsetX == offsetX && current.OffsetY == offsetY) return;
            scale = new Scale { X = sx, Y = sy, OffsetX = offsetX, OffsetY = offsetY };
            double bottom = double.NegativeInfinity;
            // The lowest working-area bottom of all screens, converted back to logical units;
            // bottom 2160 with offset 0 and scale 2 gives 1080. With no screens the flight's
            // bottom is left as it was.
            foreach (DesktopScreen screen in DesktopScreens.Read()) bottom = Math.Max(bottom, screen.WorkingArea.Bottom);
            if (!double.IsNegativeInfinity(bottom)) flight.SetBottom((bottom - offsetY) / sy);
            flight.SetPresentationMapping(sx, sy, offsetX, offsetY);
            Signal();
        }

        internal static Point MapToPhysical(Point logical, double sx, double sy, double offsetX, double offsetY) {
            return new Point(logical.X * sx + offsetX, logical.Y * sy + offsetY);
        }

        internal void SetHardware(bool value) {
        }

        internal void SetEconomy(bool value) {
            economy = value;
            Signal();
        }

        internal void SetTreeVisible(bool value) {
            if (treeVisible == value) return;
            treeVisible = value;
            // Any change of visibility discards every current particle.
            flight.Clear();
            Signal();
        }

        private void Signal() {
            if (!closed) overlay.WakeTreeFlight();
        }

        internal void MarkPresented() {
            Interlocked.Exchange(ref lastPresented, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Advances sampling and records the count while reporting nothing drawn.
        /// </summary>
        internal void SampleHidden(double now) {
            if (closed) return;
            SampledParticleCount = flight.Sample(now, sprites);
            DrawnParticleCount = 0;
        }

        internal int Append(double now, DesktopSnowWorld.Sprite[] output, int offset, DesktopSnowWorld world, bool hardware, bool saving, bool low = false) {
            if (closed || !treeVisible) return 0;
            int sampled = flight.Sample(now, sprites);
            SampledParticleCount = sampled;
            int limit = RenderLimit(hardware, saving, low, world.Settings.PerformanceProfile);
            // The limit is also capped by the room left in the output buffer past offset.
            limit = Math.Min(limit, output.Length - offset);
            int count = drawBudget.Select(sprites, sampled, limit, selected);
            // Sampling and selection happen before this check, so SampledParticleCount stays
            // current even when the owner is gone, hidden or minimized.
            if (!IsWindow(owner) || !IsWindowVisible(owner) || IsIconic(owner)) {
                DrawnParticleCount = 0;
                return 0;
            }
            Scale current = scale;
            int drawn = 0;
            // The area figures are reset here, so they describe only this window's most recent
            // append.
            RequestedMaterialArea = RepresentedVisualArea = MaximumDrawDiameter = 0;
            for (int i = 0; i < count; i++) {
                SnowFlight.Sprite sprite = selected[i];
                // A sprite with its own positive scales keeps its own mapping; any other uses the
                // window's mapping and has its ScaleY set to the window's vertical scale.
                bool ownMapping = sprite.ScaleX > 0 && sprite.ScaleY > 0;
                if (!ownMapping) sprite.ScaleY = current.Y;
                Point physical = MapToPhysical(new Point(sprite.X, sprite.Y),
                    ownMapping ? sprite.ScaleX : current.X, ownMapping ? sprite.ScaleY : current.Y,
                    ownMapping ? sprite.OffsetX : current.OffsetX, ownMapping ? sprite.OffsetY : current.OffsetY);
                double x = physical.X;
                double y = physical.Y;
                double screenScale = 1;
                foreach (Rect screen in world.Screens) {
                    if (screen.Contains(new Point(x, y))) {
                        // The first screen containing the point sets the size factor, height over
                        // 1080 clamped to 0.75–1.6: height 2160 gives 2, clamped to 1.6, and 720
                        // gives 0.67, raised to 0.75. A point on no screen keeps 1.
                        screenScale = Math.Max(0.75, Math.Min(1.6, screen.Height / 1080.0));
                        break;
                    }
                }
                double diameter;
                float alpha;
                double visualArea = TreeSnowMaterialPolicy.ProjectRound(sprite, screenScale, out diameter, out alpha);
                RequestedMaterialArea += sprite.MaterialArea;
                RepresentedVisualArea += visualArea;
                MaximumDrawDiameter = Math.Max(MaximumDrawDiameter, diameter);
                // Sprites with a visual diameter are drawn as powder and the rest as flakes,
                // centered on the mapped point.
                output[offset + drawn++] = new DesktopSnowWorld.Sprite {
                    Art = sprite.VisualDiameter > 0 ? SnowArt.TreePowder : SnowArt.Flake,
                    Bounds = new Rect(x - diameter * 0.5, y - diameter * 0.5, diameter, diameter),
                    Alpha = alpha,
                    Layer = Layer
                };
            }
            DrawnParticleCount = drawn;
            return drawn;
        }

        /// <summary>
        /// Low takes precedence over saving, which takes precedence over the profile, and software
        /// rendering ignores the profile. Hardware with profile "medium" gives 1536, and an
        /// unrecognized profile gives 8192.
        /// </summary>
        internal static int RenderLimit(bool hardware, bool saving, bool low, string profile) {
            if (low) return hardware ? 768 : 96;
            if (saving) return hardware ? 1536 : 192;
            if (!hardware) return 384;
            if (profile == "high") return 2048;
            if (profile == "medium") return 1536;
            if (profile == "low") return 768;
            return 8192;
        }

        public void Dispose() {
            // Repeated calls do nothing after the first.
            if (closed) return;
            closed = true;
            flight.Changed -= Signal;
            overlay.DetachTreeFlight(this);
        }

        private sealed class Scale {
            internal double X;
            internal double Y;
            internal double OffsetX;
            internal double OffsetY;
        }

        /// <summary>
        /// Picks a subset of at most limit sprites by hashed id, so the choice depends only on the
        /// ids present. The kept sprites' material area is scaled up to stand in for the dropped
        /// ones.
        /// </summary>
        internal sealed class DrawBudget {
            private readonly uint[] keys = new uint[8192];
            private readonly int[] indices = new int[8192];

            internal int Select(SnowFlight.Sprite[] source, int count, int limit, SnowFlight.Sprite[] destination) {
                // Limit cannot exceed the destination or the sample; zero or less returns nothing.
                limit = Math.Min(limit, Math.Min(destination.Length, count));
                if (limit <= 0) return 0;
                // When everything fits, sprites are copied in source order with their areas
                // unchanged.
                if (count <= limit) {
                    Array.Copy(source, destination, count);
                    return count;
                }
                // keys and indices form a max-heap of the smallest hash keys seen so far; keys[0]
                // is the largest key kept.
                int size = 0;
                for (int index = 0; index < count; index++) {
                    uint key = Hash(source[index].Id);
                    if (size < limit) {
                        int child = size++;
                        keys[child] = key;
                        indices[child] = index;
                        while (child > 0) {
                            int parent = (child - 1) / 2;
                            if (keys[parent] >= keys[child]) break;
                            Swap(parent, child);
                            child = parent;
                        }
                    } else if (key < keys[0]) {
                        keys[0] = key;
                        indices[0] = index;
                        int node = 0;
                        while (true) {
                            int left = node * 2 + 1;
                            if (left >= size) break;
                            int right = left + 1;
                            int larger = right < size && keys[right] > keys[left] ? right : left;
                            if (keys[node] >= keys[larger]) break;
                            Swap(node, larger);
                            node = larger;
                        }
                    }
                }
                // Sorting the kept indices restores source order in the output.
                Array.Sort(indices, 0, size);
                double totalArea = 0;
                double keptArea = 0;
                for (int i = 0; i < count; i++) totalArea += Math.Max(0, source[i].MaterialArea);
                for (int i = 0; i < size; i++) keptArea += Math.Max(0, source[indices[i]].MaterialArea);
                // Example: total area 100 and kept area 40 give a factor of 2.5, so the kept
                // sprites carry the full 100. Negative areas count as 0, and zero kept area leaves
                // the factor at 1.
                double factor = keptArea > 0 ? totalArea / keptArea : 1;
                for (int i = 0; i < size; i++) {
                    SnowFlight.Sprite sprite = source[indices[i]];
                    sprite.MaterialArea = sprite.MaterialArea * factor;
                    destination[i] = sprite;
                }
                return size;
            }

            private void Swap(int first, int second) {
                uint key = keys[first];
                keys[first] = keys[second];
                keys[second] = key;
                int index = indices[first];
                indices[first] = indices[second];
                indices[second] = index;
            }

            /// <summary>
            /// Mixes the id's bits with xor-shifts and multiplications; the products wrap in 32
            /// bits unless the build enables overflow checking.
            /// </summary>
            private static uint Hash(int id) {
                uint value = (uint)id;
                value ^= value >> 16;
                value *= 2146121005u;
                value ^= value >> 15;
                value *= 2221713035u;
                return value ^ value >> 16;
            }
        }
    }
}
