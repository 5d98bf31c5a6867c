/*
 * Tracks the snow resting on window and taskbar edges and moves it into the shared snow material
 * when a cap must leave its window. Each Edge stores snow per sample as a height in Snow plus an
 * optional area in HeapMass, and every change increments Version. Adopt carries a cap over to a
 * new Edge for the same window and remaps or releases snow that no longer fits. Accumulate,
 * Deposit and AddHeap add snow. LeaveLoweredCapBehind, TossCap and ReleaseClosedCap cut the cap
 * into segments and hand one parcel per segment to material. The world side also rebuilds live
 * snowman poses and emits posed sprites.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DesktopFir
{
internal sealed partial class DesktopSnowWorld
{
        internal readonly SnowVisibility Visibility = new SnowVisibility();

        /// <summary>
        /// Passed to material.RetireWindowLayer in ReleaseClosedCap together with the closing
        /// edge's CloseBelow ids.
        /// </summary>
        internal readonly List<Edge> Edges = new List<Edge>();
        private readonly Dictionary<long, Edge> hiddenCaps = new Dictionary<long,Edge>();
        private readonly Dictionary<long, double> hiddenCapSince = new Dictionary<long,double>();
        private readonly HashSet<long> minimizedCaps = new HashSet<long>();
        internal readonly List<Ball> Balls = new List<Ball>();
        private readonly Splat[] splats = new Splat[16];
        private Grain[] grains = new Grain[InitialParticleCapacity];
        private readonly Random random = new Random();
        internal DesktopSnowSettings Settings = new DesktopSnowSettings();
        internal Rect[] Screens = new Rect[0];
        internal int Budget = 1500;
        private int nextBall = 1;
        private double singleBallLastStep = double.NaN;
        private readonly Dictionary<int, LandingRock> snowmanLandingRocks =
            new Dictionary<int, LandingRock>();
        private BrushColumn[] brushColumns = new BrushColumn[0];
        private readonly List<Ball> watercolorBallOrder = new List<Ball>(BallLimit);
        private readonly Dictionary<long, WindowMotion> windowMotion = new Dictionary<long, WindowMotion>();

        /// <summary>
        /// Offsets alternate left and right of zero and grow in size, from 0 out to ±.85.
        /// </summary>
        private static readonly double[] singleContactOffsets = { 0, -.3, .3, -.6, .6, -.85, .85 };

        private static readonly WatercolorKit[] watercolorKits =
        {
            new WatercolorKit(2.58, .5, 1, .05, 3.504479, -1.801917, -0.035144, 1.35, 0,
                .94, .94, .06, .94, .78),
            new WatercolorKit(2.85, .43, .96, -.12, 2.958927, -1.507987, 0.14377, 1.35, 0,
                0.9532116457598361, 0.816257387020154, 0.04770425995600239, 0.7975979831734088, .55),
            new WatercolorKit(3.05, .5, .97, -.38, 2.971681, -1.552716, 0.124601, 1.35, 0,
                0.9538362969050108, 0.9275868686974652, 0.0480329028729881, 0.8936903152626313, 1),
            new WatercolorKit(2.65, .5, .68, -.04, 3.150236, -1.469649, 0.124601, 1.35, -.6,
                0.9519848483719636, 0.07672250595951928, 0.05014780448939799, 0.08718631497615974, .78),
        };

        internal double MaterialArea
        {
            // Reads zero while no material exists.
            get { return material != null ? material.Area : 0; }
        }

        internal double MaterialExited
        {
            // Reads zero while no material exists.
            get { return material != null ? material.Exited : 0; }
        }

        /// <summary>
        /// Leaves a share of the cap at the window's previous position. It takes WindowTossFraction
        /// of each cell's mass from current and tosses it as motionless parcels placed against the
        /// previous edge's geometry. The segment count is ceil(Width / (55·Unit)) clamped to 4..24,
        /// so a 330-wide edge with Unit 1 gives 6 segments. Indexing previous by current's sample
        /// count assumes both edges have the same number of samples.
        /// </summary>
        private void LeaveLoweredCapBehind(Edge previous, Edge current)
        {
            // Heights are copied before any TakeArea call because Adopt can leave previous and
            // current sharing the same Snow and HeapMass arrays, so cutting current would also
            // change previous's heights.
            double[] previousHeights = new double[current.Snow.Length];
            int k; for (k = 0; k < previousHeights.Length; k++) previousHeights[k] = previous.HeightAt(k);
            double tossArea = current.Area * WindowTossFraction;
            double targetParcel = Math.Max(6, tossArea / WindowReleaseParcelTarget(current.Width));
            int wanted = Math.Min(24, Math.Max(4, (int)Math.Ceiling(current.Width / (55 * Unit()))));
            for (int segment = 0; segment < wanted; segment++)
            {
                int first = segment * current.Snow.Length / wanted;
                int last = (segment + 1) * current.Snow.Length / wanted;
                double area = 0, arm = 0, lift = 0;
                double minimumY = double.PositiveInfinity, maximumY = double.NegativeInfinity;
                // Segment bounds in previous's local coordinates, clamped to the edge. They limit
                // contactSpan below.
                double oldStart = Math.Max(0, (first - 0.5) * previous.Spacing);
                double oldEnd = Math.Min(previous.Width, (last - 0.5) * previous.Spacing);
                for (int n = first; n < last; n++)
                {
                    double localStart = Math.Max(0, (n - 0.5) * previous.Spacing);
                    double localEnd = Math.Min(previous.Width, (n + 0.5) * previous.Spacing);
                    double localMid = (localStart + localEnd) * 0.5;
                    double oldY = previous.BaseY(localMid), previousHeight = previousHeights[n];
                    double cut = current.TakeArea(n, current.MassAt(n) * WindowTossFraction);
                    if (cut <= 0) continue;
                    // The cut slice runs from the old snow top (oldY − height) down to edgeY,
                    // where the remaining (1 − fraction) of the column ends. lift uses the
                    // midpoint of that slice, weighted by the cut area.
                    double edgeY = oldY - previousHeight * (1 - WindowTossFraction);
                    minimumY = Math.Min(minimumY, oldY - previousHeight);
                    maximumY = Math.Max(maximumY, edgeY);
                    area += cut;
                    arm += localMid * cut;
                    lift += (oldY - previousHeight + edgeY) * 0.5 * cut;
                }
                if (area <= 1e-7) continue;
                // Mass-weighted centroid of the segment. x is local to previous, and y is already
                // absolute.
                double x = arm / area, y = lift / area;
                // Twice the distance from the centroid to the nearer segment bound keeps the
                // parcel's footprint inside its segment. The floor of 1e-6 keeps the span positive
                // when the centroid sits on a bound.
                double contactSpan = Math.Max(1e-6, 2 * Math.Min(x - oldStart, oldEnd - x));
                double verticalSpan = Math.Max(1e-6, 2 * Math.Min(y - minimumY, maximumY - y));
                material.Toss(area, new Point(previous.X + x, y), 0, 0, current.Id, contactSpan, verticalSpan, targetParcel);
            }
        }

        /// <summary>
        /// Throws WindowTossFraction of each cell off a moving window. Each segment becomes one
        /// parcel with an upward velocity and a sideways fling that grows toward the ends of the
        /// edge.
        /// </summary>
        private void TossCap(Edge edge, double vx, double vy)
        {
            double tossArea = edge.Area * WindowTossFraction;
            double targetParcel = Math.Max(6, tossArea / WindowReleaseParcelTarget(edge.Width));
            // Screen y grows downward, so a window moving up has negative vy. vy = −400 gives 340,
            // and any downward motion gets the floor of 85. The value is passed as −throwUp.
            double throwUp = Math.Min(650, Math.Max(85, -vy * .85));
            int wanted = Math.Min(24, Math.Max(4, (int)Math.Ceiling(edge.Width / (55 * Unit()))));
            for (int segment = 0; segment < wanted; segment++)
            {
                int first = segment * edge.Snow.Length / wanted;
                int last = (segment + 1) * edge.Snow.Length / wanted;
                double area = 0, arm = 0, lift = 0, highest = 0;
                for (int n = first; n < last; n++)
                {
                    double height = edge.HeightAt(n), along = n * edge.Spacing, mass = edge.MassAt(n);
                    if (mass <= 1e-5) continue;
                    double cut = edge.TakeArea(n, mass * WindowTossFraction);
                    area += cut; arm += along * cut;
                    // Launch height sits above the base by 65% of the snow height plus 4, and at
                    // least 6.
                    lift += (edge.BaseY(along) - Math.Max(6, height * .65 + 4)) * cut;
                    highest = Math.Max(highest, height);
                }
                if (area <= 1e-5) continue;
                double center = arm / area;
                // side runs from −1 at the left end to +1 at the right end. The Math.Max keeps the
                // divisor at least 1 on very narrow edges.
                double side = (center - edge.Width * .5) / Math.Max(1, edge.Width * .5);
                // fling grows faster than linearly. side = 1 gives 210, side = −0.5 gives −73.75,
                // and the centre gives 0.
                double fling = side * (85 + 125 * Math.Abs(side));
                // Only 10% of the window's own horizontal speed is added, and the result is
                // clamped to ±330.
                double vxBlown = Math.Max(-330, Math.Min(330, fling + vx * .1));
                double span = Math.Max(2, (last - first) * edge.Spacing * .8);
                double vertical = Math.Max(2, Math.Min(8, highest * .3));
                material.Toss(area, new Point(edge.X + center, lift / area), vxBlown, -throwUp,
                    edge.Id, span, vertical, targetParcel);
            }
        }

        /// <summary>
        /// Drops the whole cap of a closed window as falling collapse parcels. The layer is retired
        /// first so that its generation can tag every parcel. Snow is read with MassAt and never
        /// cut, so the edge's arrays keep their values.
        /// </summary>
        private void ReleaseClosedCap(Edge edge)
        {
            if (material == null || edge.Area <= 1e-5) return;
            long retiredGeneration = material.RetireWindowLayer(edge.Id, Edges, edge.CloseBelow);
            double total = edge.Area;
            // Parcels aim for about 1/120 of the total area each, never below 12.
            double parcelArea = Math.Max(12, total / 120);
            // One segment per three samples, clamped to 4..48.
            int wanted = Math.Min(48, Math.Max(4, edge.Snow.Length / 3));
            for (int segment = 0; segment < wanted; segment++)
            {
                int first = segment * edge.Snow.Length / wanted;
                int last = (segment + 1) * edge.Snow.Length / wanted;
                double area = 0, arm = 0, lift = 0, highest = 0;
                for (int n = first; n < last; n++)
                {
                    double mass = edge.MassAt(n), along = n * edge.Spacing, height = edge.HeightAt(n);
                    area += mass; arm += along * mass; lift += (edge.BaseY(along) - height * .5) * mass;
                    highest = Math.Max(highest, height);
                }
                if (area <= 1e-5) continue;
                // The phase depends only on the segment index and the low 8 bits of Id, so a given
                // window always breaks up in the same pattern.
                double phase = segment * .71 + (((int)edge.Id) & 255) * .07;
                // Fall speed lies in 35..185.
                double fallSpeed = 35 + 150 * (.5 + .5 * Math.Sin(phase * 1.37));
                double drift = BallCompaction * Math.Sin(phase * .83);
                // Each segment starts at its mass-weighted mid-depth, jittered vertically by up to
                // min(5, 30% of its tallest cell).
                double y = lift / area + Math.Sin(phase) * Math.Min(5, highest * .3);
                material.Collapse(area, new Point(edge.X + arm / area, y), drift, fallSpeed, retiredGeneration,
                    Math.Max(2, (last - first) * edge.Spacing), Math.Max(2, highest), parcelArea);
            }
        }

        /// <summary>
        /// Prefers the animated render position and falls back to the predicted centre when none is
        /// set.
        /// </summary>
        internal Point RenderCenter(Ball ball)
        {
            Point? rendered = ball.RenderPosition;
            return rendered.HasValue ? rendered.GetValueOrDefault() : PredictedBallCenter(ball);
        }

        /// <summary>
        /// Stores a copy, so later edits to the caller's object do not reach the world. Enabling
        /// animation changes nothing here. Disabling it clears every render override and rebuilds
        /// each live snowman in its neutral pose.
        /// </summary>
        internal void ApplySettings(DesktopSnowSettings value)
        {
            Settings = value.Copy();
            if (Settings.SnowmanAnimationEnabled) return;
            foreach (Ball ball in Balls)
            {
                ball.RenderPosition = null;
                ball.RenderHeadAngle = null;
            }
            foreach (Ball head in Balls)
            {
                if (head.Live == null) continue;
                Ball below = Find(head.Parent);
                // A head counts as assembled when its parent exists and shares its held state, and
                // no ball names the head as its parent.
                bool assembled = below != null && head.Held == below.Held;
                if (assembled)
                {
                    foreach (Ball other in Balls)
                    {
                        if (other.Parent == head.Id) { assembled = false; break; }
                    }
                }
                PrepareLiveSnowman(head, assembled, false, 0);
            }
        }

        /// <summary>
        /// Rebuilds a snowman's render pose from the head down. The chain follows Parent links and
        /// stops at a missing parent, at BallLimit entries, or when a ball repeats.
        /// </summary>
        private void PrepareLiveSnowman(Ball head, bool assembled, bool settled, double elapsed)
        {
            if (head.Live == null) head.Live = new LiveSnowmanFrame(head.Id);
            LiveSnowmanFrame live = head.Live;
            live.Chain.Clear();
            if (assembled)
            {
                Ball link = head;
                while (link != null && live.Chain.Count < BallLimit && !live.Chain.Contains(link))
                {
                    live.Chain.Add(link);
                    link = Find(link.Parent);
                }
            }
            if (!Settings.SnowmanAnimationEnabled)
            {
                live.Motion.ResetNeutral();
                live.AnimationWasEnabled = false;
            }
            else if (!SnowmanAnimationPaused)
            {
                Point cursor = SnowmanCursor.HasValue ? SnowmanCursor.Value - new Vector(head.X, head.Y) : new Point();
                bool follow = Settings.SnowmenFollowCursor && SnowmanCursor.HasValue && assembled && settled && !head.Held;
                // Elapsed is zero on the first enabled frame, so time that passed while animation
                // was off does not produce a jump.
                live.Motion.Step(cursor.X, cursor.Y, live.AnimationWasEnabled ? elapsed : 0, follow);
                live.AnimationWasEnabled = true;
            }
            SnowmanGazeMotion motion = live.Motion;
            // Works from the bottom pair upward. RenderCenter(lower) then reads the position just
            // set for the ball below. The bottom ball has no position set here, so it uses its
            // predicted centre unless it already has a render position.
            for (int n = live.Chain.Count - 2; n >= 0; n--)
            {
                Ball upper = live.Chain[n], lower = live.Chain[n + 1];
                Point anchor = RenderCenter(lower);
                double dx = upper.X - lower.X, dy = upper.Y - lower.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                double reach = motion.Reach;
                // With reach 0, squash is .9. Looking up (negative GazeY) raises it, and looking
                // down lowers it.
                double squash = .9 + reach * (.035 * Math.Max(0, -motion.GazeY) - .018 * Math.Max(0, motion.GazeY));
                // Caps the centre distance near the touching distance. For radii 20 and 30 at
                // squash .9: 50·54/56 − 20·.1·1.6 ≈ 48.21 − 3.2 = 45.0.
                double stacked = (upper.R + lower.R) * 54.0 / 56 - Math.Min(upper.R, lower.R) * (1 - squash) * 1.6;
                distance = Math.Min(distance, stacked);
                double lean = motion.GazeX * reach * upper.R * (n == 0 ? (live.Chain.Count == 2 ? .22 : .18) : .1)
                    + motion.Tremor * upper.R / 21.0 * (n == 0 ? 1 : .32);
                // The sideways shift is clamped to ±65% of the distance. The y offset then follows
                // from Pythagoras, so the upper ball stays exactly `distance` from its anchor.
                double shift = Math.Max(-distance * .65, Math.Min(distance * .65, dx + lean));
                upper.RenderPosition = new Point(anchor.X + shift,
                    anchor.Y - Math.Sqrt(Math.Max(0, distance * distance - shift * shift)));
            }
            live.Project(head);
            RockLiveSnowman(live, head);
        }

        /// <summary>
        /// Writes a sprite only while output has room, the rect has area and the pose is not
        /// near-singular. count advances only when a sprite is written.
        /// </summary>
        private static void PutPose(Sprite[] output, ref int count, int art, Rect rect, float alpha, long layer, Matrix pose)
        {
            if (count < output.Length && rect.Width > 0 && rect.Height > 0 && Math.Abs(pose.Determinant) > 1e-8)
                output[count++] = new Sprite { Art = art, Bounds = rect, Alpha = alpha, Layer = layer, Pose = pose };
        }

        internal sealed partial class Edge
        {
            /// <summary>
            /// In Adopt, leftover snow lower than this is counted as discarded cover instead of
            /// being released.
            /// </summary>
            internal const double VisibleSnowHeight = 1;
            /// <summary>
            /// Widens both the heap spread and the lobe stride in AddHeap.
            /// </summary>
            private const double LandingSpread = 2.5;
            internal int Order;
            /// <summary>
            /// Snowfall lands only where this is true. Adopt fills it from Exposed when it is
            /// missing or its length does not match.
            /// </summary>
            internal bool[] Sky;
            /// <summary>
            /// Per-sample height limit before depth and lobe scaling. Adopt builds it with tapered
            /// shoulders at the window ends.
            /// </summary>
            internal double[] Capacity;
            /// <summary>
            /// Per-sample yield that scales both the snowfall limit and the snowfall rate.
            /// </summary>
            internal double[] Lobes;
            /// <summary>
            /// Stores area rather than height, so HeightAt divides by SampleWidth. It stays null
            /// until AddHeap runs or Adopt inherits a heap.
            /// </summary>
            internal double[] HeapMass;
            public long Id;
            public double X;
            public double Y;
            public double Width;
            public bool Taskbar;
            public bool Suppressed;
            public bool GarlandSuppressed;
            public bool Reset;
            public string Screen;
            /// <summary>
            /// Handed to RetireWindowLayer when the cap is released on close.
            /// </summary>
            internal long[] CloseBelow;
            /// <summary>
            /// Deposit requires it unless allowCovered is set, and slope flow in Accumulate only
            /// runs between two exposed samples.
            /// </summary>
            public bool[] Exposed;
            public double[] Snow;
            private int drawnMask;
            private int renderVersion;
            private double drawnCorner;

            internal double Spacing
            {
                // n samples span Width with n − 1 gaps. A width of 300 with 31 samples gives 10.
                get { return Width / Math.Max(1, Snow.Length - 1); }
            }

            internal double SampleWidth(int i)
            {
                // End samples own half a gap, so the sample widths add up to Width. With 31
                // samples at spacing 10: 2·5 + 29·10 = 300.
                return Spacing * (i == 0 || i == Snow.Length - 1 ? .5 : 1);
            }

            internal int Index(double local)
            {
                // Nearest sample to a local x, clamped to the valid index range.
                return Math.Max(0, Math.Min(Snow.Length - 1, (int)Math.Round(local / Spacing)));
            }

            internal double HeightAt(int i)
            {
                return Snow[i] + (HeapMass == null ? 0 : HeapMass[i] / SampleWidth(i));
            }

            /// <summary>
            /// Mirrors an out-of-range cell back into range with period 2·last. With last = 10, −3
            /// maps to 3, 13 to 7 and 23 to 3. Adopt requires at least two samples, so last is at
            /// least 1.
            /// </summary>
            private int ReflectedHeapCell(int cell)
            {
                int last = Snow.Length - 1;
                if (cell < 0 || cell > last)
                {
                    int folded = Math.Abs(cell % (2 * last));
                    cell = folded > last ? 2 * last - folded : folded;
                }
                return cell;
            }

            /// <summary>
            /// Capacity relative to the middle sample, clamped to 0..1, so heap shares on tapered
            /// shoulders shrink. It returns 1 for the taskbar and when capacity is missing or not
            /// usable.
            /// </summary>
            private double HeapCellWeight(int cell)
            {
                if (Taskbar || Capacity == null || Capacity.Length != Snow.Length) return 1;
                double middle = Capacity[(Snow.Length - 1) / 2];
                if (!Scene.IsFinite(middle) || !(middle > 0)) return 1;
                return Math.Max(0, Math.Min(1, Capacity[cell] / middle));
            }

            private double HeapShareWeight(int cell)
            {
                return HeapCellWeight(ReflectedHeapCell(cell));
            }

            private void DepositHeapShare(int cell, double area)
            {
                cell = ReflectedHeapCell(cell);
                HeapMass[cell] += area * HeapCellWeight(cell);
            }

            internal double MassAt(int i)
            {
                return Snow[i] * SampleWidth(i) + (HeapMass == null ? 0 : HeapMass[i]);
            }

            /// <summary>
            /// Removes up to the requested area by scaling the flat layer and the heap layer by the
            /// same factor. Mass 20 with a request of 5 keeps .75 of each. Returns the amount
            /// taken, which is zero for empty cells or non-positive requests.
            /// </summary>
            internal double TakeArea(int i, double requested)
            {
                double mass = MassAt(i);
                double taken = Math.Max(0, Math.Min(mass, requested));
                if (taken <= 0 || mass <= 0) return 0;
                double keep = 1 - taken / mass;
                Snow[i] *= keep;
                if (HeapMass != null) HeapMass[i] *= keep;
                Version++;
                return taken;
            }

            /// <summary>
            /// Spreads a landing heap over nearby cells and returns false when it is rejected. Each
            /// cell's share goes through a five-tap kernel (3,2,2,1,1)/9 at ±stride and ±2·stride,
            /// which forms lobes. total uses the same per-tap weights as the deposits, so the
            /// deposited area adds up to exactly area.
            /// </summary>
            internal bool AddHeap(double local, double area, double radius)
            {
                if (area <= 0 || local < 0 || local > Width || Suppressed) return false;
                int center = Index(local);
                // Without a radius, area 100 gives min(46, 17 + 10) = 27. With a radius, the
                // spread is at least 32.
                double spread = radius > 0 ? Math.Max(32, radius * 1.9) : Math.Min(46, 17 + Math.Sqrt(area));
                double standing = HeapMass == null ? 0 : HeapMass[center] / SampleWidth(center);
                // Standing heap widens the spread by up to 42. The sum is capped at 180 and then
                // scaled, so spread 27 with no standing heap becomes 67.5.
                spread = LandingSpread * Math.Min(180, spread + Math.Min(42, standing * 1.8 * LandingSpread));
                double total = 0;
                int first = Index(local - spread);
                int last = Index(local + spread);
                // About 10 units of cells per lobe. At spacing 5 that is 2 cells, which gives a
                // stride of 5 cells.
                int lobeCells = Math.Max(1, (int)Math.Round(10 / Spacing));
                int stride = Math.Max(1, (int)Math.Round(lobeCells * LandingSpread));
                for (int n = first; n <= last; n++)
                {
                    double weight = Taskbar ? 1 :
                        (3 * HeapShareWeight(n) + 2 * HeapShareWeight(n - stride) + 2 * HeapShareWeight(n + stride)
                         + HeapShareWeight(n - 2 * stride) + HeapShareWeight(n + 2 * stride)) / 9;
                    total += HeapWeight(n * Spacing - local, spread) * SampleWidth(n) * weight;
                }
                if (total <= 0) return false;
                if (HeapMass == null) HeapMass = new double[Snow.Length];
                for (int n = first; n <= last; n++)
                {
                    double share = area * HeapWeight(n * Spacing - local, spread) * SampleWidth(n) / (9 * total);
                    DepositHeapShare(n, 3 * share);
                    DepositHeapShare(n - stride, 2 * share);
                    DepositHeapShare(n + stride, 2 * share);
                    DepositHeapShare(n - 2 * stride, share);
                    DepositHeapShare(n + 2 * stride, share);
                }
                Version++;
                return true;
            }

            private static double HeapWeight(double offset, double spread)
            {
                // Smooth kernel (1 − t²)³ that is zero at |t| ≥ 1. At t = .5 it gives .75³ ≈ .42.
                double t = offset / spread;
                double falloff = Math.Max(0, 1 - t * t);
                return falloff * falloff * falloff;
            }

            /// <summary>
            /// Linearly interpolates the height between samples and returns 0 outside the edge. The
            /// cell is capped at Length − 2, so local == Width uses the last pair at fraction 1.
            /// </summary>
            internal double At(double local)
            {
                if (local < 0 || local > Width) return 0;
                double position = local / Spacing;
                int cell = Math.Min(Snow.Length - 2, (int)position);
                double height = HeightAt(cell);
                return height + (HeightAt(cell + 1) - height) * (position - cell);
            }

            internal double BaseY(double local)
            {
                // Rounded corners follow a circle of radius min(Corner, half the smaller side),
                // and taskbars stay flat. With radius 8 and inset 2: d = 6, sqrt(64 − 36) ≈ 5.29,
                // so the base is Y + 2.71, lower on screen.
                double radius = Taskbar ? 0 : Math.Min(Corner, Math.Min(Width, Height) * .5);
                double inset = Math.Max(0, Math.Min(local, Width - local));
                if (inset >= radius || radius <= 0) return Y;
                double d = radius - inset;
                return Y + radius - Math.Sqrt(Math.Max(0, radius * radius - d * d));
            }

            internal bool Active(DesktopSnowSettings settings)
            {
                if (!Suppressed && settings.CoverEnabled)
                    return Taskbar ? settings.OnTaskbar : settings.OnWindows;
                return false;
            }

            /// <summary>
            /// Carries state from the edge this one replaces. Render caches are always copied. With
            /// reset, snow is rebuilt as if there were no old edge, but Version still continues
            /// from old.Version + 1.
            /// </summary>
            internal void Adopt(Edge old, DesktopSnowWorld owner, bool reset = false)
            {
                int count = Exposed.Length;
                if (old != null)
                {
                    paths = old.paths;
                    pathPool = old.pathPool;
                    drawnVersion = old.drawnVersion;
                    drawnMask = old.drawnMask;
                    drawnCorner = old.drawnCorner;
                    renderVersion = old.renderVersion;
                }
                int nextVersion = old == null ? 1 : old.Version + 1;
                if (reset) old = null;
                if (count < 2) throw new InvalidOperationException("A snow surface needs at least two samples.");
                if (Sky == null || Sky.Length != count)
                {
                    Sky = new bool[count];
                    for (int n = 0; n < count; n++) Sky[n] = Exposed[n];
                }
                // With the same width and sample count, the arrays are shared by reference rather
                // than copied, so later changes through either edge affect both.
                if (old != null && old.Width == Width && old.Snow.Length == count)
                {
                    Snow = old.Snow;
                    Capacity = old.Capacity;
                    Lobes = old.Lobes;
                    HeapMass = old.HeapMass;
                    Version = old.Version;
                    return;
                }
                Snow = new double[count];
                Capacity = new double[count];
                Lobes = new double[count];
                Version = nextVersion;
                // A heap array is made only when the old edge had one, so the remap below can move
                // heap mass.
                if (old != null && old.HeapMass != null) HeapMass = new double[count];

                // The noise generators are seeded from Id, so a given window gets the same lobe
                // pattern on every rebuild.
                Random coarseRandom = new Random((int)(Id ^ Id >> 32));
                Random fineRandom = new Random((int)(Id * 397 + 71));
                double[] coarseNoise = new double[(int)(Width / 152) + 3];
                double[] fineNoise = new double[(int)(Width / 61) + 3];
                for (int n = 0; n < coarseNoise.Length; n++) coarseNoise[n] = coarseRandom.NextDouble();
                for (int n = 0; n < fineNoise.Length; n++) fineNoise[n] = fineRandom.NextDouble();

                uint leftSeed = ShoulderSeed(Id, false);
                uint rightSeed = ShoulderSeed(Id, true);
                // Each shoulder starts at Corner plus 48..82 units, where the amount comes from
                // the low byte of the side's seed.
                double leftShoulder = Math.Min(Width * WeatherLayerFadeSeconds,
                    Corner + (48 + (leftSeed & 255) / 255.0 * 34) * owner.Unit());
                double rightShoulder = Math.Min(Width * WeatherLayerFadeSeconds,
                    Corner + (48 + (rightSeed & 255) / 255.0 * 34) * owner.Unit());
                // The next seed byte sets an exponent of 1.25..1.9. A higher power gives a steeper
                // rise at the end of the ramp.
                double leftPower = 1.25 + (leftSeed >> 8 & 255) / 255.0 * .65;
                double rightPower = 1.25 + (rightSeed >> 8 & 255) / 255.0 * .65;
                for (int n = 0; n < count; n++)
                {
                    double along = n * Spacing;
                    double left = Math.Pow(Math.Sin(Math.Min(1, Math.Max(0, along) / leftShoulder) * Math.PI * .5), leftPower);
                    double right = Math.Pow(Math.Sin(Math.Min(1, Math.Max(0, Width - along) / rightShoulder) * Math.PI * .5), rightPower);
                    double shoulder = Taskbar ? 1 : Math.Min(left, right);
                    Lobes[n] = WindowLandingYield + .5 * Noise(coarseNoise, along / 152) + .1 * Noise(fineNoise, along / 61);
                    // Taskbars have no shoulders and a lower base capacity.
                    Capacity[n] = (Taskbar ? 32 : 38) * owner.Unit() * shoulder;
                }
                if (old == null) return;

                // When the right ends line up within 2, the left side was resized, so the old snow
                // shifts to stay at the same screen x. Otherwise old and new are matched from
                // their left ends.
                double shift = Math.Abs(old.X + old.Width - (X + Width)) < 2 ? old.X - X : 0;
                int target = 0;
                List<SnowMaterial.SourceBand> bands = new List<SnowMaterial.SourceBand>();
                // Each old cell covers an interval in new local coordinates. target only moves
                // forward because the intervals are ordered. Mass is moved by overlap length, and
                // whatever does not fit stays in remaining.
                for (int source = 0; source < old.Snow.Length; source++)
                {
                    double start = Math.Max(0, (source - .5) * old.Spacing) + shift;
                    double end = Math.Min(old.Width, (source + .5) * old.Spacing) + shift;
                    double remaining = old.MassAt(source);
                    while (target < count && Math.Min(Width, (target + .5) * Spacing) <= start) target++;
                    for (int n = target; n < count && Math.Max(0, (n - .5) * Spacing) < end; n++)
                    {
                        double overlap = Math.Max(0, Math.Min(end, Math.Min(Width, (n + .5) * Spacing))
                            - Math.Max(start, Math.Max(0, (n - .5) * Spacing)));
                        double moved = overlap * old.Snow[source];
                        Snow[n] += moved / SampleWidth(n);
                        if (HeapMass != null)
                        {
                            double heap = old.HeapMass[source] * overlap / old.SampleWidth(source);
                            HeapMass[n] += heap;
                            moved += heap;
                        }
                        remaining -= moved;
                    }
                    if (remaining <= 1e-5) continue;
                    double height = old.HeightAt(source);
                    // Leftover snow is handled three ways. Thin snow is counted as discarded.
                    // Taskbar snow is released as one lump. Window snow that hangs past either end
                    // becomes surface columns, split by overhang length. Snow with no overhang is
                    // discarded.
                    if (height < VisibleSnowHeight)
                    {
                        owner.DiscardedCover += remaining;
                    }
                    else if (old.Taskbar)
                    {
                        owner.Release(old.X + source * old.Spacing, old.BaseY(source * old.Spacing) - height * .5,
                            remaining, 0, old.Id, 0, 0, false, false);
                    }
                    else
                    {
                        double leftSpill = Math.Max(0, Math.Min(end, 0) - start);
                        double rightSpill = Math.Max(0, end - Math.Max(start, Width));
                        double spill = leftSpill + rightSpill;
                        if (spill <= 0)
                        {
                            owner.DiscardedCover += remaining;
                        }
                        else
                        {
                            if (leftSpill > 0)
                            {
                                double from = start, to = Math.Min(end, 0);
                                double middle = X + (from + to) * .5;
                                owner.AppendSurfaceColumn(bands, X + from, X + to,
                                    old.BaseY(middle - old.X) - height, remaining * leftSpill / spill);
                            }
                            if (rightSpill > 0)
                            {
                                double from = Math.Max(start, Width), to = end;
                                double middle = X + (from + to) * .5;
                                owner.AppendSurfaceColumn(bands, X + from, X + to,
                                    old.BaseY(middle - old.X) - height, remaining * rightSpill / spill);
                            }
                        }
                    }
                }
                // Each side is flagged as moved only when that end actually shifted. The bands
                // gathered above are released together with the rim columns.
                RelaxResizedRims(owner, Math.Abs(old.X - X) > 1e-6,
                    Math.Abs(old.X + old.Width - X - Width) > 1e-6, bands);
                owner.ReleaseSurfaceColumns(this, bands, 0, 2);
            }

            private static uint ShoulderSeed(long id, bool right)
            {
                // Different constants per side give the left and right shoulders independent
                // shapes from the same Id.
                uint seed = (uint)(id ^ id >> 32) ^ (right ? 48610963u : 1757159915u);
                seed ^= seed >> 16;
                seed *= 2146121005u;
                seed ^= seed >> 15;
                return seed;
            }

            /// <summary>
            /// Smoothstep interpolation between lattice values. x = 1.25 uses t = .15625. Arrays
            /// are sized Width/span + 3, so cell + 1 stays in range across the whole edge.
            /// </summary>
            private static double Noise(double[] values, double x)
            {
                int cell = (int)x;
                double t = x - cell;
                t = t * t * (3 - 2 * t);
                return values[cell] * (1 - t) + values[cell + 1] * t;
            }

            /// <summary>
            /// Recomputed on every read by summing MassAt over all samples.
            /// </summary>
            internal double Area
            {
                get
                {
                    double total = 0;
                    for (int n = 0; n < Snow.Length; n++) total += MassAt(n);
                    return total;
                }
            }

            /// <summary>
            /// Adds snowfall to sky-facing samples and then relaxes steep steps. Mode 2 doubles the
            /// intensity. Growth per sample is .42·Lobes²·dt·intensity·Unit, capped at
            /// Capacity·Lobes·Depth. Version increments once if anything changed.
            /// </summary>
            internal void Accumulate(double dt, DesktopSnowWorld owner)
            {
                if (!Active(owner.Settings)) return;
                bool changed = false;
                double intensity = WeatherIntensity(owner.Settings) * (owner.Settings.Mode == 2 ? 2 : 1);
                double depth = owner.Settings.Depth;
                for (int n = 0; n < Snow.Length; n++)
                {
                    if (!Sky[n] || intensity <= 0) continue;
                    double limit = Capacity[n] * Lobes[n] * depth;
                    double added = Math.Max(0, Math.Min(limit - Snow[n], .42 * Lobes[n] * Lobes[n] * dt * intensity * owner.Unit()));
                    if (added > 0)
                    {
                        Snow[n] += added;
                        changed = true;
                    }
                }
                // Three passes that alternate direction, so the flow is not biased toward one
                // side.
                for (int pass = 0; pass < 3; pass++)
                {
                    for (int step = 0; step < Snow.Length - 1; step++)
                    {
                        int i = pass % 2 == 0 ? step : Snow.Length - 2 - step;
                        if (!Exposed[i] || !Exposed[i + 1]) continue;
                        int high = Snow[i] > Snow[i + 1] ? i : i + 1;
                        int low = high == i ? i + 1 : i;
                        double excess = Math.Abs(Snow[i] - Snow[i + 1]) - .22 * Spacing;
                        if (excess <= 0) continue;
                        // Moving flow changes the height gap by flow/wHigh + flow/wLow = excess,
                        // which brings the gap down to exactly .22·Spacing. Source mass and the
                        // room left under Capacity·Depth in the low cell limit the move.
                        double flow = excess / (1 / SampleWidth(high) + 1 / SampleWidth(low));
                        double moved = Math.Min(flow, Math.Min(Snow[high] * SampleWidth(high),
                            Math.Max(0, Capacity[low] * depth - Snow[low]) * SampleWidth(low)));
                        if (moved < 1e-5) continue;
                        Snow[high] -= moved / SampleWidth(high);
                        Snow[low] += moved / SampleWidth(low);
                        changed = true;
                    }
                }
                if (changed) Version++;
            }

            /// <summary>
            /// Spreads area over cells within reach (clamped 4..16) of local and returns the part
            /// that did not fit. Up to three passes let area that hits full cells flow to cells
            /// that still have room. Snowfall uses the lobe-scaled limit and skips samples that are
            /// not sky.
            /// </summary>
            internal double Deposit(double local, double area, DesktopSnowWorld owner, bool snowfall, bool allowCovered = false, int reach = 4)
            {
                reach = Math.Max(4, Math.Min(16, reach));
                int center = Index(local);
                int first = Math.Max(0, center - reach);
                int last = Math.Min(Snow.Length - 1, center + reach);
                double remaining = area;
                for (int pass = 0; pass < 3 && remaining > 1e-5; pass++)
                {
                    double total = 0;
                    for (int n = first; n <= last; n++)
                    {
                        if (!(Exposed[n] || allowCovered) || (snowfall && !Sky[n])) continue;
                        if (Snow[n] < Capacity[n] * owner.Settings.Depth * (snowfall ? Lobes[n] : 1))
                            total += Weight(n, local, reach);
                    }
                    // Stops once no eligible cell has room left, and the remainder goes back to
                    // the caller.
                    if (total < 1e-5) break;
                    double share = remaining;
                    for (int n = first; n <= last; n++)
                    {
                        if (!(Exposed[n] || allowCovered) || (snowfall && !Sky[n])) continue;
                        double room = Math.Max(0, Capacity[n] * owner.Settings.Depth * (snowfall ? Lobes[n] : 1) - Snow[n]) * SampleWidth(n);
                        double put = Math.Min(room, share * Weight(n, local, reach) / total);
                        Snow[n] += put / SampleWidth(n);
                        remaining -= put;
                    }
                }
                if (remaining < area) Version++;
                return remaining;
            }

            private double Weight(int i, double x, int reach)
            {
                // Gaussian falloff with a width of max(4, Spacing·1.4·reach/4). Spacing 10 with
                // reach 4 gives 14.
                double t = (i * Spacing - x) / Math.Max(4, Spacing * 1.4 * reach / 4);
                return Math.Exp(-t * t * .5);
            }

            internal void RelaxResizedRims(DesktopSnowWorld owner)
            {
                RelaxResizedRims(owner, true, true);
            }

            internal void RelaxResizedRims(DesktopSnowWorld owner, bool leftMoved, bool rightMoved)
            {
                List<SnowMaterial.SourceBand> bands = new List<SnowMaterial.SourceBand>();
                RelaxResizedRims(owner, leftMoved, rightMoved, bands);
                owner.ReleaseSurfaceColumns(this, bands, 0, 2);
            }

            /// <summary>
            /// Snow between each moved end and that side's first full-capacity sample is passed to
            /// ReleaseRimColumn at the height of that first full sample. Taskbars, suppressed
            /// edges, edges with fewer than three samples and non-finite geometry are skipped.
            /// </summary>
            internal void RelaxResizedRims(DesktopSnowWorld owner, bool leftMoved, bool rightMoved, List<SnowMaterial.SourceBand> bands)
            {
                if (!leftMoved && !rightMoved) return;
                if (Taskbar || Suppressed || Snow == null || Capacity == null || Snow.Length < 3
                    || Capacity.Length != Snow.Length || !Scene.IsFinite(Width) || Width <= 0) return;
                int middle = Snow.Length / 2;
                double full = Capacity[middle];
                if (!Scene.IsFinite(full) || full <= 0) return;
                int leftFull = middle, rightFull = middle;
                // The threshold sits slightly below the middle capacity, so rounding does not stop
                // the first full sample from matching.
                double threshold = full * 0.9999999999;
                for (int n = 0; n <= middle; n++)
                {
                    if (Scene.IsFinite(Capacity[n]) && Capacity[n] >= threshold) { leftFull = n; break; }
                }
                for (int n = Snow.Length - 1; n >= middle; n--)
                {
                    if (Scene.IsFinite(Capacity[n]) && Capacity[n] >= threshold) { rightFull = n; break; }
                }
                double leftHeight = HeightAt(leftFull);
                double rightHeight = HeightAt(rightFull);
                if (!Scene.IsFinite(leftHeight) || !Scene.IsFinite(rightHeight) || leftHeight < 0 || rightHeight < 0) return;
                if (leftMoved)
                {
                    for (int n = 0; n < leftFull; n++) ReleaseRimColumn(owner, bands, n, leftHeight, full);
                }
                if (rightMoved)
                {
                    for (int n = rightFull + 1; n < Snow.Length; n++) ReleaseRimColumn(owner, bands, n, rightHeight, full);
                }
            }
        }
}
}
