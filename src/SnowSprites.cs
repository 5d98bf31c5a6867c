/*
 * Provides the pieces for drawing desktop snow: a reusable point path with running bounds,
 * spring-driven snowman gaze and arm motion, rate-limited diagnostics logging, bounds helpers, a
 * visibility model and a software sprite blender. SnowVisibility is rebuilt from window edges by
 * Update, then answers point queries (Visible) and rectangle queries (Clip) by testing, in one
 * fixed order, popup, effect, window and taskbar covers. SoftwareSnowSprites blends atlas cells
 * into a 32-bit DIB. It finds the pixels to cover with SnowSpriteTransform and samples the atlas
 * bilinearly through the inverse pose. The spring and motion classes share only the per-instance
 * state held in their fields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;

namespace DesktopFir {
    /// <summary>
    /// Holds one polyline as interleaved float x,y pairs relative to the origin X,Y. Begin resets
    /// it, Add appends points, and Add keeps the min/max extents up to date so that Bounds costs no
    /// scan. Version changes only when Begin sees a new source version or layer, not when points
    /// change.
    /// </summary>
    internal sealed class SnowPath {
        internal long Id;
        internal long Layer;
        internal int Version;
        internal int Count;
        internal double X;
        internal double Y;
        internal double Top;
        internal double Bottom;
        internal double Left;
        internal double Right;
        internal bool Loose;
        /// <summary>
        /// Starts at int.MinValue so that the first Begin with any other version bumps Version.
        /// </summary>
        int sourceVersion = int.MinValue;
        /// <summary>
        /// Starts with room for 64 points and is doubled on demand; entries past Count * 2 are
        /// stale data from earlier paths.
        /// </summary>
        internal float[] Coordinates = new float[128];
        /// <summary>
        /// Extents are local, so they are offset by X,Y. For example, X=100, Y=50 and points
        /// (2,3),(10,-1) give Rect(102,49,8,4). A single point gives a zero-size rectangle, and no
        /// points give Rect.Empty.
        /// </summary>
        internal Rect Bounds { get { return Count == 0 ? Rect.Empty : new Rect(X + Left, Y + Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top)); } }
        internal void Begin(int version, double x, double y, long layer = 0L) {
            if (sourceVersion != version || Layer != layer) Version++;
            sourceVersion = version;
            Layer = layer; X = x; Y = y; Count = 0;
            // Sentinel extents let the first Add replace all four values.
            Top = Left = double.MaxValue; Bottom = Right = double.MinValue;
        }
        internal void Add(double x, double y) {
            // Grows when the next pair would not fit. With Count=64 and Length=128, (65)*2=130 >
            // 128, so the array becomes 256 floats.
            if ((Count + 1) * 2 > Coordinates.Length) Array.Resize(ref Coordinates, Coordinates.Length * 2);
            // Stored as float, while the extents below keep the double values.
            Coordinates[Count * 2] = (float)x; Coordinates[Count * 2 + 1] = (float)y; Count++;
            Top = Math.Min(Top, y); Bottom = Math.Max(Bottom, y);
            Left = Math.Min(Left, x); Right = Math.Max(Right, x);
        }
    }
    /// <summary>
    /// A critically damped spring advanced in closed form with exponential decay, so large steps
    /// stay stable. Frequency sets how fast Value settles on the target.
    /// </summary>
    internal sealed class SnowmanGazeSpring {
        internal double Value, Velocity;
        internal SnowmanGazeSpring(double value = 0) { Value = value; }
        internal void Step(double target, double seconds, double frequency) {
            // Worked step: Value=1, target=0, Velocity=0, frequency=10, seconds=.1 give decay
            // e^-1≈.368 and impulse=1. Value becomes 2*.368≈.736 and Velocity becomes
            // -10*.368≈-3.68.
            var displacement = Value - target;
            var decay = Math.Exp(-frequency * seconds);
            var impulse = (Velocity + frequency * displacement) * seconds;
            Value = target + (displacement + impulse) * decay;
            Velocity = (Velocity - frequency * impulse) * decay;
        }
    }
    /// <summary>
    /// Turns a pointer offset (dx, dy) into smoothed gaze, attention, reach and two arm values by
    /// stepping six springs once per Step call. Tremor and ArmTremor add sine wobble that grows
    /// with Effort, that is, once reach is nearly full. The arm springs rest at 142 and 38.
    /// </summary>
    internal sealed class SnowmanGazeMotion {
        /// <summary>
        /// Reach targets 0 at or below 250 and 1 at 600 or beyond, with smoothstep in between.
        /// </summary>
        internal const double RestDistance = 250, FullDistance = 600;
        /// <summary>
        /// A process-wide counter gives each unseeded instance a different seed. Interlocked keeps
        /// concurrent constructions distinct.
        /// </summary>
        static int instances;
        /// <summary>
        /// These are randomized once per instance: phases in [0, 2π), tremor frequency 29..36 and
        /// tempo .96..1.04, so several instances do not move in lockstep.
        /// </summary>
        readonly double phaseA, phaseB, frequency, tempo;
        internal double BlinkPhase { get { return phaseA; } }
        /// <summary>
        /// Two sines scaled by Effort, so the amplitude is at most .11 and is zero while Reach is
        /// at or below .78.
        /// </summary>
        internal double Tremor { get { return Effort * (Math.Sin(Clock * frequency + phaseA) * .085 + Math.Sin(Clock * (frequency * .73) + phaseB) * .025); } }
        /// <summary>
        /// The phase is offset by 1.9 per side, so the two arms do not wobble in unison. The
        /// amplitude is .12 * Effort.
        /// </summary>
        internal double ArmTremor(int side) { return Effort * .12 * Math.Sin(Clock * frequency * .89 + phaseB + side * 1.9); }
        readonly SnowmanGazeSpring gazeX = new SnowmanGazeSpring(), gazeY = new SnowmanGazeSpring();
        readonly SnowmanGazeSpring reach = new SnowmanGazeSpring(), attention = new SnowmanGazeSpring();
        readonly SnowmanGazeSpring leftArm = new SnowmanGazeSpring(142), rightArm = new SnowmanGazeSpring(38);
        internal double Distance { get; private set; }
        /// <summary>
        /// The spring values themselves are unclamped, so Reach and Attention clamp to [0,1] when
        /// read.
        /// </summary>
        internal double Reach { get { return Math.Max(0, Math.Min(1, reach.Value)); } }
        internal double GazeX { get { return gazeX.Value; } }
        internal double GazeY { get { return gazeY.Value; } }
        internal double Attention { get { return Math.Max(0, Math.Min(1, attention.Value)); } }
        internal double LeftArm { get { return leftArm.Value; } }
        internal double RightArm { get { return rightArm.Value; } }
        internal double Clock { get; private set; }
        /// <summary>
        /// Snaps every spring to its rest value with no velocity. Resetting Clock also restarts the
        /// tremor sines.
        /// </summary>
        internal void ResetNeutral() {
            gazeX.Value = gazeX.Velocity = gazeY.Value = gazeY.Velocity = reach.Value = reach.Velocity = attention.Value = attention.Velocity = 0;
            leftArm.Value = 142; rightArm.Value = 38; leftArm.Velocity = rightArm.Velocity = 0; Distance = Clock = 0;
        }
        internal SnowmanGazeMotion(int seed = 0) {
            // A zero seed takes the next counter value. An xorshift state of 0 would stay 0 and
            // make every sample 0.
            var value = (uint)(seed == 0 ? System.Threading.Interlocked.Increment(ref instances) * 7919 : seed);
            phaseA = Sample(ref value) * Math.PI * 2;
            phaseB = Sample(ref value) * Math.PI * 2;
            frequency = 29 + Sample(ref value) * 7;
            tempo = .96 + Sample(ref value) * .08;
        }
        /// <summary>
        /// One xorshift32 step with shifts 13, 17 and 5. It advances the caller's state in place
        /// and divides by uint.MaxValue, so the result lies in [0,1].
        /// </summary>
        static double Sample(ref uint value) {
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            return value / 4294967295.0;
        }
        /// <summary>
        /// Rises from 0 at Reach .78 to 1 at Reach 1. For example, Reach .89 gives x=.5 and Effort
        /// .5.
        /// </summary>
        internal double Effort { get { return Smooth((Reach - .78) / .22); } }
        /// <summary>
        /// Clamps to [0,1], then applies 3x²-2x³. For example, Smooth(.25)=.15625.
        /// </summary>
        internal static double Smooth(double x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }
        /// <summary>
        /// Distance 425 maps to x=.5 and returns .5.
        /// </summary>
        internal static double TargetReach(double distance) { return Smooth((distance - RestDistance) / (FullDistance - RestDistance)); }
        /// <summary>
        /// Returns the signed shortest turn in degrees, within [-180,180]. C# % keeps the
        /// dividend's sign, so both corrections are needed. From 350 to 10 gives -340, corrected to
        /// 20.
        /// </summary>
        internal static double AngleDelta(double from, double to) {
            var delta = (to - from) % 360;
            if (delta > 180) delta -= 360;
            if (delta < -180) delta += 360;
            return delta;
        }
        static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        internal void Step(double dx, double dy, double seconds, bool enabled) {
            // Bad input is dropped before anything changes, so Clock does not advance either.
            if (!Finite(dx) || !Finite(dy) || !Finite(seconds) || seconds < 0) return;
            // A long frame is capped at .12 s so that a stall cannot fling the springs. Clock
            // advances by the capped time.
            seconds = Math.Min(.12, seconds); Clock += seconds;
            Distance = Math.Sqrt(dx * dx + dy * dy);
            // If the squared sum overflows to infinity, the springs keep their values for this
            // step.
            if (!Finite(Distance)) return;
            // The constant 85 acts as a depth term, so each gaze component stays inside (-1,1) and
            // changes smoothly near zero. For example, dx=85, dy=0 gives .707.
            var characterDistance = Math.Sqrt(dx * dx + dy * dy + 85 * 85);
            // When disabled, every target becomes neutral, so the springs relax back to rest
            // rather than jumping.
            gazeX.Step(enabled ? dx / characterDistance : 0, seconds, 12 * tempo);
            gazeY.Step(enabled ? dy / characterDistance : 0, seconds, 12 * tempo);
            attention.Step(enabled ? 1 : 0, seconds, 7);
            // Reach uses the planar distance, not the depth-padded one.
            reach.Step(enabled ? TargetReach(Distance) : 0, seconds, 5.3 * tempo);
            var visualX = Math.Max(-1, Math.Min(1, gazeX.Value));
            // Both arms shift the same way by up to 11. For example, gazeX .5 at full Reach gives
            // share 5.5, so the targets are 136.5 and 32.5.
            var share = visualX * Reach * 11;
            var left = 142 - share;
            var right = 38 - share;
            MoveArm(leftArm, left, seconds);
            MoveArm(rightArm, right, seconds);
        }
        /// <summary>
        /// Steps the arm spring, then limits the change to 320 per second. At .05 s the arm moves
        /// at most 16 per step, and its velocity is clamped to ±320.
        /// </summary>
        void MoveArm(SnowmanGazeSpring arm, double target, double seconds) {
            var previous = arm.Value;
            arm.Step(target, seconds, 10 * tempo);
            var limit = 320 * seconds;
            // The value is rate-limited after the spring step, so the spring's own velocity can
            // exceed the visible motion until the clamp below.
            arm.Value = previous + Math.Max(-limit, Math.Min(limit, arm.Value - previous));
            arm.Velocity = Math.Max(-320, Math.Min(320, arm.Velocity));
        }
    }
    /// <summary>
    /// Appends one short line per graphics failure or state marker to a local log, throttled per
    /// operation name.
    /// </summary>
    internal static class SnowRenderDiagnostics {
        /// <summary>
        /// Serializes both the throttle dictionary and the file append.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Last accepted time per operation. Entries are never removed, so once 32 names are known,
        /// any new name is dropped for the life of the process.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, DateTime> last = new System.Collections.Generic.Dictionary<string, DateTime>();
        // Tests inject a per-test directory so concurrent test classes cannot
        // trip each other's 10-second rate limit or read each other's entries.
        internal static string StorageDirectoryOverride = null;
        /// <summary>
        /// ExternalException also covers COMException, and InvalidOperationException also covers
        /// ObjectDisposedException, because they derive from these types.
        /// </summary>
        internal static bool Recoverable(Exception error) {
            return error is System.Runtime.InteropServices.ExternalException || error is InvalidOperationException;
        }
        // An HRESULT from the renderer is enough to identify a driver or DirectComposition
        // failure without recording snow coordinates, pixels, window titles, or stack data.
        // Diagnostics must never create a second failure while a graphics failure is already
        // being handled, so every I/O problem is intentionally ignored.
        internal static void Record(string operation, Exception error) {
            // The "native-upload" label is written only when error is null; otherwise the line
            // carries the exception type and HRESULT.
            Write(operation, error, "native-upload");
        }

        internal static void RecordState(string operation) {
            Write(operation, null, "native-state");
        }

        static void Write(string operation, Exception error, string state) {
            lock (gate) {
                // An empty name or one longer than 64 characters is silently ignored.
                if (string.IsNullOrEmpty(operation) || operation.Length > 64) return;
                var now = DateTime.UtcNow; DateTime previous;
                if (last.TryGetValue(operation, out previous)) {
                    // A repeat within 10 seconds is dropped without updating the timestamp, so a
                    // steady stream logs once per 10 seconds.
                    if ((now - previous).TotalSeconds < 10) return;
                } else if (last.Count >= 32) return;
                // Recorded before any I/O, so a write that fails still counts toward the throttle.
                last[operation] = now;
                try {
                    var directory = StorageDirectoryOverride ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rendano", "Diagnostics");
                    System.IO.Directory.CreateDirectory(directory);
                    var path = System.IO.Path.Combine(directory, "window-effects.log");
                    // Once the file passes 64 KiB it is emptied before the append, which keeps its
                    // size bounded at the cost of earlier lines.
                    if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 65536) System.IO.File.WriteAllText(path, "", System.Text.Encoding.UTF8);
                    // Each line holds a round-trip ISO 8601 UTC time, the operation, and either
                    // the state label or the exception type name with its HRESULT as eight hex
                    // digits.
                    System.IO.File.AppendAllText(path, now.ToString("o") + " " + operation + " " + (error == null ? state : error.GetType().Name + " 0x" + error.HResult.ToString("X8")) + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
    /// <summary>
    /// Source picks cell Art in an 8-column grid of 128-pixel cells, inset 8 pixels to a 112
    /// square. For example, Art 10 gives column 2 and row 1, so Rect(264,136,112,112).
    /// </summary>
    internal sealed class SnowSpriteMask { internal const double VisibleRadius = 0.9642857142857143; internal int Art; internal Rect Source { get { return new Rect(Art % 8 * 128 + 8, Art / 8 * 128 + 8, 112, 112); } } internal Rect Bounds; internal double Angle; }
    internal static class SnowSpriteTransform {
        /// <summary>
        /// A posed sprite uses its matrix; otherwise its bounds are rotated by Angle about their
        /// centre.
        /// </summary>
        internal static Rect Bounds(DesktopSnowWorld.Sprite sprite) {
            return sprite.Pose.HasValue ? Bounds(sprite.Bounds, sprite.Pose.Value) : SnowVisibility.RotatedBounds(sprite.Bounds, sprite.Angle);
        }
        // The axis-aligned box around the rectangle after the pose transform.
        internal static Rect Bounds(Rect rect, System.Windows.Media.Matrix pose) {
            if (rect.IsEmpty) return Rect.Empty;
            // All four corners are transformed because rotation or skew can move any corner to any
            // side.
            var topLeft = pose.Transform(rect.TopLeft);
            var topRight = pose.Transform(rect.TopRight);
            var bottomLeft = pose.Transform(rect.BottomLeft);
            var bottomRight = pose.Transform(rect.BottomRight);
            var left = Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X));
            var right = Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X));
            var top = Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y));
            var bottom = Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y));
            return new Rect(left, top, right - left, bottom - top);
        }
    }
    internal static class SnowSurfaceBounds {
        // Narrows the monitor to a band of 128-pixel sectors around the occupied
        // area, padded by 64 pixels. Width is never altered.
        internal static Rectangle Fit(System.Drawing.Rectangle monitor, System.Windows.Rect occupied) {
            if (occupied.IsEmpty) return monitor;
            // Sectors are counted from monitor.Top and clamped to the monitor. For example, Top 0,
            // Height 1080 and occupied 300..500 give floor(236/128)*128=128 and
            // ceil(564/128)*128=640.
            var rawTop = Math.Max(monitor.Top, (int)Math.Floor((occupied.Top - 64.0 - monitor.Top) / 128.0) * 128 + monitor.Top);
            var rawBottom = Math.Min(monitor.Bottom, (int)Math.Ceiling((occupied.Bottom + 64.0 - monitor.Top) / 128.0) * 128 + monitor.Top);
            // A reversed or empty sector band returns the monitor rectangle
            // verbatim instead of ever describing an empty one.
            if (rawBottom <= rawTop) return monitor;
            // Covering three quarters of the monitor or more is not a strip.
            if ((rawBottom - rawTop) * 4L >= monitor.Height * 3) return monitor;
            return Rectangle.FromLTRB(monitor.Left, rawTop, monitor.Right, rawBottom);
        }
    }
    /// <summary>
    /// Decides whether snow on a given layer shows at a point or over a rectangle. Covers apply in
    /// a fixed order: popups, effect areas, windows in front of the layer, then taskbar strips. A
    /// lower Order is nearer the front; Front maps to int.MinValue and unknown layers to
    /// int.MaxValue.
    /// </summary>
    internal sealed class SnowVisibility {
        // Native windows can split into many fragments, and every visibility query
        // subtracts each of them from a sprite. The cap keeps a large fabricated or
        // disordered event from letting one sprite consume unbounded memory.
        internal const int FragmentLimit = 512;
        /// <summary>
        /// Reserved layer identities. SetExternalLayer rejects them.
        /// </summary>
        internal const long Front = long.MaxValue, BehindTaskbar = long.MinValue;
        /// <summary>
        /// Maps edge id to order. Taskbar edges are stored as int.MaxValue, so layers on a taskbar
        /// sort behind every window.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<long, int> orders = new System.Collections.Generic.Dictionary<long, int>();
        /// <summary>
        /// Only non-taskbar edges occlude through the window loops.
        /// </summary>
        readonly System.Collections.Generic.List<DesktopSnowWorld.Edge> windows = new System.Collections.Generic.List<DesktopSnowWorld.Edge>();
        readonly System.Collections.Generic.HashSet<long> taskbarLayers = new System.Collections.Generic.HashSet<long>();
        readonly System.Collections.Generic.List<Rect> taskbars = new System.Collections.Generic.List<Rect>();
        Rect[] effectOcclusion = new Rect[0];
        Rect[] garlandEffectOcclusion = new Rect[0];
        // Native popup seam: while a popup rectangle is known, snow rendering
        // and input clip around the whole popup stack; `effectOcclusion`
        // remains the separate dialog-only boundary.
        Rect[] systemPopupOcclusion = new Rect[0];
        /// <summary>
        /// Used instead of systemPopupOcclusion when a Clip call passes behindNativePopup.
        /// </summary>
        Rect[] systemPopupFallbackOcclusion = new Rect[0];
        /// <summary>
        /// Subtracted only by ClipForInput.
        /// </summary>
        Rect[] systemPopupInputOcclusion = new Rect[0];
        struct ExternalLayer { internal int Order; internal bool BehindTaskbar; }
        /// <summary>
        /// Below holds the ids of windows that were behind the owner when it retired. The retired
        /// layer takes the order of the first of them still present.
        /// </summary>
        sealed class RetiredLayer { internal long[] Below; }
        readonly System.Collections.Generic.Dictionary<long, ExternalLayer> external = new System.Collections.Generic.Dictionary<long, ExternalLayer>();
        readonly System.Collections.Generic.Dictionary<long, RetiredLayer> retired = new System.Collections.Generic.Dictionary<long, RetiredLayer>();
        // Retired layers get identities in a process-local range just above
        // BehindTaskbar. The prune step drops those that are no longer active,
        // keeping sessions bounded.
        static long nextRetired;
        internal bool IsRetired(long layer) { return retired.ContainsKey(layer); }
        /// <summary>
        /// When the owner is among the previous edges, Below lists the non-taskbar edges with a
        /// greater Order, in list order. Otherwise it reuses priorBelow. The returned id then
        /// stands in for the owner.
        /// </summary>
        internal long RetireOwner(long owner, System.Collections.Generic.List<DesktopSnowWorld.Edge> previous, long[] priorBelow) {
            var found = previous.Find(e => e.Id == owner);
            var below = new System.Collections.Generic.List<long>();
            if (found != null) { foreach (var e in previous) if (!e.Taskbar && e.Order > found.Order) below.Add(e.Id); }
            else if (priorBelow != null) below.AddRange(priorBelow);
            var id = BehindTaskbar + System.Threading.Interlocked.Increment(ref nextRetired);
            retired[id] = new RetiredLayer { Below = below.ToArray() };
            return id;
        }
        /// <summary>
        /// Keeps only retired ids contained in active.
        /// </summary>
        internal void PruneRetired(System.Collections.Generic.HashSet<long> active) {
            var remove = new System.Collections.Generic.List<long>();
            foreach (var pair in retired) if (!active.Contains(pair.Key)) remove.Add(pair.Key);
            foreach (var key in remove) retired.Remove(key);
        }
        /// <summary>
        /// Replaces this instance's retired map with the source's entries. The RetiredLayer objects
        /// are shared, not cloned.
        /// </summary>
        internal void CopyRetiredFrom(SnowVisibility source) {
            retired.Clear();
            foreach (var pair in source.retired) retired[pair.Key] = pair.Value;
        }
        internal System.Collections.Generic.IEnumerable<Rect> TaskbarBounds { get { return taskbars; } }
        internal System.Collections.Generic.IEnumerable<Rect> SystemPopupBounds { get { return systemPopupOcclusion; } }
        internal System.Collections.Generic.IEnumerable<Rect> SystemPopupInputBounds { get { return systemPopupInputOcclusion; } }
        internal void SetEffectOcclusion(Rect[] rectangles) { effectOcclusion = rectangles ?? new Rect[0]; }
        internal void SetGarlandEffectOcclusion(Rect[] rectangles) { garlandEffectOcclusion = rectangles ?? new Rect[0]; }
        /// <summary>
        /// One array serves rendering, input and fallback.
        /// </summary>
        internal void SetSystemPopupOcclusion(Rect[] rectangles) { SetSystemPopupOcclusion(rectangles, rectangles); }
        internal void SetSystemPopupOcclusion(Rect[] rectangles, Rect[] inputRectangles) { SetSystemPopupOcclusion(rectangles, inputRectangles, rectangles); }
        internal void SetSystemPopupOcclusion(Rect[] rectangles, Rect[] inputRectangles, Rect[] fallbackRectangles) {
            systemPopupOcclusion = rectangles ?? new Rect[0];
            // A null fallback follows the rendering rectangles.
            systemPopupFallbackOcclusion = fallbackRectangles ?? systemPopupOcclusion;
            systemPopupInputOcclusion = inputRectangles ?? new Rect[0];
        }
        /// <summary>
        /// Rebuilds all per-frame state. External layers are cleared too, so SetExternalLayer must
        /// be called again after each Update, while retired layers survive.
        /// </summary>
        internal void Update(System.Collections.Generic.List<DesktopSnowWorld.Edge> edges) {
            orders.Clear(); windows.Clear();
            taskbars.Clear(); taskbarLayers.Clear(); external.Clear();
            foreach (var edge in edges) {
                // A repeated id keeps the last order, but each copy is still added to windows.
                orders[edge.Id] = edge.Taskbar ? int.MaxValue : edge.Order;
                if (!edge.Taskbar) windows.Add(edge);
                else {
                    taskbarLayers.Add(edge.Id);
                    // A test edge may leave TaskbarBounds empty. Its visible strip is
                    // still well-formed.
                    var bounds = edge.TaskbarBounds.IsEmpty ? new Rect(edge.X, edge.Y, edge.Width, Math.Max(1, edge.Height)) : edge.TaskbarBounds;
                    if (bounds.Width > 0 && bounds.Height > 0) taskbars.Add(bounds);
                }
            }
        }
        // Real native windows supply their API order and whether DWM identifies
        // their surface as a native taskbar. The latter is a per-layer capability,
        // not merely a z-order magnitude.
        internal void SetExternalLayer(long ownerId, int order, bool behindTaskbar = true) {
            if (ownerId == 0 || ownerId == Front || ownerId == BehindTaskbar) throw new ArgumentException("An external owner needs a distinct HWND identity.");
            // Negative orders are clamped to 0.
            external[ownerId] = new ExternalLayer { Order = Math.Max(0, order), BehindTaskbar = behindTaskbar };
        }
        internal bool ClipsTaskbar(long layer) {
            ExternalLayer info;
            if (external.TryGetValue(layer, out info)) return info.BehindTaskbar;
            // Every layer except 0, Front and the taskbars' own layers is clipped by taskbar
            // strips; unknown, retired and BehindTaskbar layers are included.
            return layer != 0 && layer != Front && !taskbarLayers.Contains(layer);
        }
        internal long Normalize(long layer) {
            // Unknown ids collapse to 0.
            return layer == Front || layer == BehindTaskbar || layer == 0 || orders.ContainsKey(layer) || external.ContainsKey(layer) || retired.ContainsKey(layer) ? layer : 0;
        }
        /// <summary>
        /// Checked in this precedence: Front, external, retired, then known edges. Anything else,
        /// including a retired layer whose Below windows are all gone, sorts at int.MaxValue.
        /// </summary>
        internal int Order(long layer) {
            if (layer == Front) return int.MinValue;
            int found; ExternalLayer info;
            if (external.TryGetValue(layer, out info)) return info.Order;
            RetiredLayer retiredInfo;
            if (retired.TryGetValue(layer, out retiredInfo)) {
                foreach (var id in retiredInfo.Below) if (orders.TryGetValue(id, out found)) return found;
                return int.MaxValue;
            }
            return orders.TryGetValue(layer, out found) ? found : int.MaxValue;
        }
        /// <summary>
        /// True when a window whose order lies in [source, target) contains the point. For source 2
        /// and target 5, windows with orders 2, 3 and 4 count.
        /// </summary>
        internal bool WindowBetween(long sourceLayer, int targetOrder, double x, double y) {
            var source = Order(sourceLayer);
            if (source >= targetOrder) return false;
            foreach (var w in windows) if (w.Order >= source && w.Order < targetOrder && x >= w.X && x < w.X + w.Width && y >= w.Y && y < w.Y + w.Height) return true;
            return false;
        }
        // A front layer, the accepted dialog seam or a native popup excludes every
        // window. Otherwise windows lower in native z-order have priority,
        // followed by DWM-identified native taskbars. Draw and hit testing both use
        // this same half-open rectangle predicate.
        internal bool Visible(long layer, double x, double y) { return Visible(layer, x, y, false); }
        internal bool Visible(long layer, double x, double y, bool garland) {
            foreach (var popup in systemPopupOcclusion) if (x >= popup.Left && x < popup.Right && y >= popup.Top && y < popup.Bottom) return false;
            foreach (var exclusion in garland ? garlandEffectOcclusion : effectOcclusion) if (x >= exclusion.Left && x < exclusion.Right && y >= exclusion.Top && y < exclusion.Bottom) return false;
            var order = Order(layer);
            // Only strictly lower orders cover, so a layer's own window does not hide it.
            foreach (var w in windows) if (w.Order < order && x >= w.X && x < w.X + w.Width && y >= w.Y && y < w.Y + w.Height) return false;
            if (ClipsTaskbar(layer)) foreach (var strip in taskbars) if (x >= strip.Left && x < strip.Right && y >= strip.Top && y < strip.Bottom) return false;
            return true;
        }
        // The scratch buffer is supplied by the caller.
        internal void Clip(Rect bounds, long layer, System.Collections.Generic.List<Rect> result, System.Collections.Generic.List<Rect> scratch) { Clip(bounds, layer, result, scratch, false); }
        // Hit-testing additionally subtracts the popup input rectangles from
        // what rendering would show.
        internal void ClipForInput(Rect bounds, long layer, System.Collections.Generic.List<Rect> result, System.Collections.Generic.List<Rect> scratch) {
            Clip(bounds, layer, result, scratch, false);
            // Subtraction stops when the limit is hit or nothing remains, and in both cases result
            // is left empty.
            if (result.Count > 0) foreach (var cover in systemPopupInputOcclusion) if (!Subtract(bounds, cover, result, scratch)) break;
        }
        internal void Clip(Rect bounds, long layer, System.Collections.Generic.List<Rect> result, System.Collections.Generic.List<Rect> scratch, bool garland) { Clip(bounds, layer, result, scratch, garland, false); }
        /// <summary>
        /// Result starts as the whole bounds and has each cover subtracted in the same order as
        /// Visible. It returns early with an empty result once nothing remains or the fragment
        /// limit is exceeded.
        /// </summary>
        internal void Clip(Rect bounds, long layer, System.Collections.Generic.List<Rect> result, System.Collections.Generic.List<Rect> scratch, bool garland, bool behindNativePopup) {
            result.Clear();
            // A non-positive size yields an empty result.
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;
            result.Add(bounds);
            foreach (var cover in behindNativePopup ? systemPopupFallbackOcclusion : systemPopupOcclusion)
                if (!Subtract(bounds, cover, result, scratch)) return;
            foreach (var cover in garland ? garlandEffectOcclusion : effectOcclusion)
                if (!Subtract(bounds, cover, result, scratch)) return;
            var order = Order(layer);
            foreach (var w in windows) {
                if (w.Order >= order) continue;
                var cover = new Rect(w.X, w.Y, w.Width, w.Height);
                if (!Subtract(bounds, cover, result, scratch)) return;
            }
            if (ClipsTaskbar(layer)) foreach (var cover in taskbars) if (!Subtract(bounds, cover, result, scratch)) return;
        }
        // The returned false value means the scratch cap was exceeded. Callers must clear
        // their own destination before ignoring the partial scratch contents.
        internal static bool Subtract(Rect bounds, Rect cover, System.Collections.Generic.List<Rect> result, System.Collections.Generic.List<Rect> scratch) {
            // Every part lies inside bounds, so a cover missing bounds misses every part.
            if (!bounds.IntersectsWith(cover)) return true;
            scratch.Clear();
            foreach (var part in result) {
                var hit = Rect.Intersect(part, cover);
                // IntersectsWith accepts touching edges; zero-area hits leave the part whole.
                if (hit.IsEmpty || hit.Width <= 0 || hit.Height <= 0) scratch.Add(part);
                else {
                    Add(scratch, part.Left, part.Top, part.Width, hit.Top - part.Top);
                    Add(scratch, part.Left, hit.Bottom, part.Width, part.Bottom - hit.Bottom);
                    Add(scratch, part.Left, hit.Top, hit.Left - part.Left, hit.Height);
                    Add(scratch, hit.Right, hit.Top, part.Right - hit.Right, hit.Height);
                }
                // Checked after each part, so scratch never grows much beyond the cap.
                if (scratch.Count > FragmentLimit) { result.Clear(); return false; }
            }
            result.Clear(); result.AddRange(scratch);
            return result.Count > 0;
        }
        // Only non-empty fragments are kept.
        static void Add(System.Collections.Generic.List<Rect> result, double x, double y, double width, double height) {
            if (width > 0 && height > 0) result.Add(new Rect(x, y, width, height));
        }
        /// <summary>
        /// Returns the axis-aligned box of target rotated about its centre. For example, 100x50 at
        /// 90° becomes about 50x100, shifted by +25 in x and -25 in y.
        /// </summary>
        internal static Rect RotatedBounds(Rect target, double degrees) {
            if (Math.Abs(degrees) < .0001) return target;
            var radians = degrees * Math.PI / 180;
            var cosine = Math.Abs(Math.Cos(radians)); var sine = Math.Abs(Math.Sin(radians));
            var width = target.Width * cosine + target.Height * sine;
            var height = target.Width * sine + target.Height * cosine;
            return new Rect(target.X + (target.Width - width) / 2, target.Y + (target.Height - height) / 2, width, height);
        }
    }
    /// <summary>
    /// Blends atlas cells into a 32-bit DIB using premultiplied over: the source colour is added to
    /// the destination scaled by 255 minus the source alpha. Byte channels are 0 blue, 1 green, 2
    /// red and 3 alpha.
    /// </summary>
    internal static class SoftwareSnowSprites {
        static unsafe void DrawMasked(IntPtr dib, int width, int height, byte[] atlas, int stride, Rect source, Rect target, double opacity, System.Windows.Media.Matrix pose, Rect? clip, SnowSpriteMask mask, double originX, double originY) {
            if (mask.Bounds.Width <= 0 || mask.Bounds.Height <= 0 || !pose.HasInverse) return;
            // The mask rectangle is moved into DIB coordinates by subtracting the origin.
            var maskShape = mask.Bounds; maskShape.Offset(-originX, -originY);
            var bounds = Rect.Intersect(SnowSpriteTransform.Bounds(target, pose), maskShape);
            if (clip != null) bounds = Rect.Intersect(bounds, clip.Value);
            if (bounds.IsEmpty) return;
            // A pixel is drawn when its centre lies in [left, right). For example, left 10.2 gives
            // ceil(9.7)=10, whose centre is 10.5.
            var left = Math.Max(0, (int)Math.Ceiling(bounds.Left - .5));
            var right = Math.Min(width, (int)Math.Ceiling(bounds.Right - .5));
            var top = Math.Max(0, (int)Math.Ceiling(bounds.Top - .5));
            var bottom = Math.Min(height, (int)Math.Ceiling(bounds.Bottom - .5));
            // 256 leaves samples unchanged after >>8; opacity .5 gives 128.
            var amount = Math.Min(256, (int)(opacity * 256));
            if (amount <= 0) return;
            // The inverse maps each DIB pixel centre back into target space. pose is a by-value
            // copy, so the caller's matrix is unaffected.
            pose.Invert(); var maskRect = mask.Source;
            var centerX = maskShape.X + maskShape.Width * .5;
            var centerY = maskShape.Y + maskShape.Height * .5;
            // The mask is sampled only inside an oval slightly smaller than its bounds.
            var radians = mask.Angle * Math.PI / 180;
            var cosine = Math.Cos(radians); var sine = Math.Sin(radians);
            int* pixels = (int*)dib.ToPointer();
            fixed (byte* raw = atlas) {
                for (var y = top; y < bottom; y++) for (var x = left; x < right; x++) {
                    var dx = x + .5 - centerX; var dy = y + .5 - centerY;
                    // The test is an ellipse of half-size times VisibleRadius, computed before any
                    // atlas read.
                    var u0 = dx / (maskShape.Width * .5 * SnowSpriteMask.VisibleRadius); var v0 = dy / (maskShape.Height * .5 * SnowSpriteMask.VisibleRadius);
                    if (u0 * u0 + v0 * v0 > 1) continue;
                    // The offset is rotated by the mask's angle and normalized so that the mask
                    // centre samples at (.5,.5).
                    var u = .5 + (cosine * dx + sine * dy) / mask.Bounds.Width;
                    var v = .5 + (-sine * dx + cosine * dy) / mask.Bounds.Height;
                    var visible = SampleAt(raw, stride, maskRect, u, v, 3);
                    if (visible == 0) continue;
                    var point = pose.Transform(new System.Windows.Point(x + .5, y + .5));
                    var sourceU = (point.X - target.X) / target.Width; var sourceV = (point.Y - target.Y) / target.Height;
                    // Pixels whose source falls outside the sprite are skipped.
                    if (sourceU < 0 || sourceU > 1 || sourceV < 0 || sourceV > 1) continue;
                    // Source alpha times mask alpha over 255, rounded, then scaled by amount. For
                    // example, 255 and 128 at full opacity give 128.
                    var scale = (SampleAt(raw, stride, source, sourceU, sourceV, 3) * visible + 127) / 255 * amount >> 8;
                    if (scale == 0) continue;
                    var position = y * width + x;
                    var before = pixels[position];
                    var beforeScale = 255 - scale;
                    var blue = (SampleAt(raw, stride, source, sourceU, sourceV, 0) * visible + 127) / 255 * amount >> 8;
                    var green = (SampleAt(raw, stride, source, sourceU, sourceV, 1) * visible + 127) / 255 * amount >> 8;
                    var red = (SampleAt(raw, stride, source, sourceU, sourceV, 2) * visible + 127) / 255 * amount >> 8;
                    // Destination alpha keeps (255 - scale)/255 of its value, and the new coverage
                    // is added on top.
                    var alpha = scale + ((int)((uint)before >> 24) * beforeScale + 127) / 255;
                    blue += ((before & 255) * beforeScale + 127) / 255;
                    green += ((before >> 8 & 255) * beforeScale + 127) / 255;
                    red += ((before >> 16 & 255) * beforeScale + 127) / 255;
                    pixels[position] = blue | (green << 8) | (red << 16) | (alpha << 24);
                }
            }
        }
        /// <summary>
        /// Bilinearly samples one channel. u and v in [0,1] map to pixel centres clamped inside
        /// source, and the weights are in 1/256 steps whose products sum to 65536.
        /// </summary>
        static unsafe int SampleAt(byte* raw, int stride, Rect source, double u, double v, int channel) {
            var first = (int)source.X; var top = (int)source.Y;
            // Rect.Right and Bottom already include the exclusive border, so its
            // maximum coordinate is one less. Do not subtract the border twice.
            var last = (int)source.Right - 1; var bottomLimit = (int)source.Bottom - 1;
            var x = Math.Max(first, Math.Min(last, source.X + u * source.Width - .5));
            var y = Math.Max(top, Math.Min(bottomLimit, source.Y + v * source.Height - .5));
            var left = (int)x; var up = (int)y;
            var horizontal = (int)((x - left) * 256); var vertical = (int)((y - up) * 256);
            // On the last column or row the neighbour offset is 0, so reads never leave the source
            // rectangle.
            var across = left < last ? 4 : 0; var down = up < bottomLimit ? stride : 0;
            return Sample(raw + up * stride + left * 4 + channel, across, down, (256-horizontal) * (256-vertical), horizontal * (256-vertical), (256-horizontal) * vertical, horizontal * vertical);
        }
        // An angle turns the sprite about its target centre, as NativeGpuSurface.Draw does.
        internal static void Draw(IntPtr dib, int width, int height, byte[] atlas, int stride, Rect source, Rect target, float opacity, double angle, Rect? clip, SnowSpriteMask mask, double originX, double originY) {
            var pose = System.Windows.Media.Matrix.Identity;
            // The angle is in degrees.
            if (Math.Abs(angle) > .0001) pose.RotateAt(angle, target.X + target.Width * .5, target.Y + target.Height * .5);
            DrawAffine(dib, width, height, atlas, stride, source, target, opacity, pose, clip, mask, originX, originY);
        }
        // The pose maps the target into DIB pixels; each covered pixel samples the source through
        // the inverse pose and is blended with the same premultiplied "over" rule as DrawMasked.
        internal static unsafe void DrawAffine(IntPtr dib, int width, int height, byte[] atlas, int stride, Rect source, Rect target, float opacity, System.Windows.Media.Matrix pose, Rect? clip, SnowSpriteMask mask, double originX, double originY) {
            if (target.IsEmpty || target.Width <= 0 || target.Height <= 0 || opacity <= 0 || !pose.HasInverse) return;
            // With a mask, DrawMasked does all the work, including the clip.
            if (mask != null) { DrawMasked(dib, width, height, atlas, stride, source, target, opacity, pose, clip, mask, originX, originY); return; }
            var bounds = SnowSpriteTransform.Bounds(target, pose);
            if (clip != null) bounds = Rect.Intersect(bounds, clip.Value);
            if (bounds.IsEmpty) return;
            var left = Math.Max(0, (int)Math.Ceiling(bounds.Left - .5)); var right = Math.Min(width, (int)Math.Ceiling(bounds.Right - .5));
            var top = Math.Max(0, (int)Math.Ceiling(bounds.Top - .5)); var bottom = Math.Min(height, (int)Math.Ceiling(bounds.Bottom - .5));
            var amount = Math.Min(256, (int)(opacity * 256));
            if (amount <= 0) return;
            pose.Invert();
            int* pixels = (int*)dib.ToPointer();
            fixed (byte* raw = atlas) {
                for (var y = top; y < bottom; y++) for (var x = left; x < right; x++) {
                    var point = pose.Transform(new System.Windows.Point(x + .5, y + .5));
                    var u = (point.X - target.X) / target.Width; var v = (point.Y - target.Y) / target.Height;
                    if (u < 0 || u > 1 || v < 0 || v > 1) continue;
                    // Unlike DrawMasked, there is no rounding here: alpha times amount, shifted by
                    // 8.
                    var scale = SampleAt(raw, stride, source, u, v, 3) * amount >> 8;
                    if (scale == 0) continue;
                    var position = y * width + x; var before = pixels[position]; var keep = 255 - scale;
                    var blue = (SampleAt(raw, stride, source, u, v, 0) * amount >> 8) + ((before & 255) * keep + 127) / 255;
                    var green = (SampleAt(raw, stride, source, u, v, 1) * amount >> 8) + ((before >> 8 & 255) * keep + 127) / 255;
                    var red = (SampleAt(raw, stride, source, u, v, 2) * amount >> 8) + ((before >> 16 & 255) * keep + 127) / 255;
                    pixels[position] = blue | (green << 8) | (red << 16) | ((scale + ((int)((uint)before >> 24) * keep + 127) / 255) << 24);
                }
            }
        }
        /// <summary>
        /// Adding 32768 rounds the 16-bit weighted sum to the nearest byte value.
        /// </summary>
        static unsafe int Sample(byte* pixel, int across, int down, int a, int b, int c, int d) { return (*pixel * a + pixel[across] * b + pixel[down] * c + pixel[down + across] * d + 32768) >> 16; }
    }
}
