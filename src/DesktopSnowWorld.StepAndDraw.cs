/*
 * Advances the snowballs by one frame and builds the sprite list drawn for each frame. StepBalls
 * runs four passes in a fixed order. First it moves each ball: held, gliding onto a magnet target,
 * riding a parent ball, loose single balls handed to StepSingleBall, or otherwise under gravity
 * with landing on edges. Then it resolves ball pairs, then re-seats grounded balls on their edge,
 * then culls balls. Draw emits far and mid weather, then balls, then splats sinking into edges,
 * then near weather and powder. Every sprite goes through Put, which stops at the output array's
 * capacity. The rest manages the cover fade, snow clearing and pause-adjusted simulation time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DesktopFir
{
    internal sealed partial class DesktopSnowWorld
    {
        /// <summary>
        /// Works in seconds (dt) and scales every distance and speed by unit. The later passes
        /// depend on the first, because the pair pass can push grounded balls into their edge and
        /// the third pass lifts them back out.
        /// </summary>
        private void StepBalls(double dt, double unit)
        {
            foreach (Ball ball in Balls)
            {
                // Broken balls are ignored. Held balls keep Fall at zero, so the drop height of a
                // hard landing is measured from the point of release.
                if (ball.Broken) continue;
                if (ball.Held)
                {
                    ball.Fall = 0;
                    continue;
                }
                // A magnet glide eases the ball onto the target's top over 0.5 s. It is cancelled
                // if the target is gone, its stack is unstable, its top is taken, or the ball's
                // radius is more than 1.15 times the target's.
                if (ball.MagnetTarget != 0)
                {
                    Ball target = Find(ball.MagnetTarget);
                    if (target == null || !StableStack(target) ||
                        !FreeStackTop(target, ball) ||
                        ball.R > target.R * 1.15)
                    {
                        ball.MagnetTarget = 0;
                    }
                    else
                    {
                        ball.MagnetElapsed = Math.Min(0.5,
                            ball.MagnetElapsed + dt);
                        double progress = ball.MagnetElapsed / 0.5;
                        // Smoothstep easing: a linear 0.25 becomes 0.0625 × 2.5 = 0.15625, and 0.5
                        // stays 0.5, so the glide starts and ends gently.
                        progress = progress * progress * (3.0 - 2.0 * progress);
                        double x, y;
                        MagnetPoint(ball, target, ball.MagnetFromSide, progress,
                            out x, out y);
                        bool blocked = false;
                        // If any other ball on a shared visible layer sits within 90% of the
                        // summed radii of the next glide point, the glide is dropped and the ball
                        // does not move this frame.
                        foreach (Ball other in Balls)
                        {
                            if (other == ball || other == target || other.Broken ||
                                !BallsShareVisibleLayer(ball, other)) continue;
                            var dx = other.X - x;
                            var dy = other.Y - y;
                            var minimum = (ball.R + other.R) * .9;
                            if (dx * dx + dy * dy < minimum * minimum)
                            {
                                blocked = true;
                                break;
                            }
                        }
                        if (blocked)
                        {
                            ball.MagnetTarget = 0;
                            continue;
                        }
                        // While gliding, the ball rides along with the target's velocity and
                        // accumulates no fall distance.
                        ball.X = x;
                        ball.Y = y;
                        ball.Vx = target.Vx;
                        ball.Vy = target.Vy;
                        ball.Fall = 0;
                        // The glide completes only at the full 0.5 s. The ball then becomes a
                        // centred child of the target.
                        if (ball.MagnetElapsed < 0.5) continue;
                        ball.Parent = target.Id;
                        ball.Offset = 0;
                        ball.Layer = SupportedLayer(ball.Layer, target.Layer);
                        ball.MagnetTarget = 0;
                        ball.HandReleased = false;
                        continue;
                    }
                }
                // A stacked ball is re-placed on its supporter every frame. Its centre sits 96% of
                // the summed radii away: a supporter of R 20 and a ball of R 10 at offset 0 give Y
                // = supporter.Y − 28.8. The Max(1.0, …) keeps the square root at least 1. A
                // missing, broken or held supporter, an offset beyond 34% of its radius, or a ball
                // too large detaches the ball into free motion.
                if (ball.Parent != 0)
                {
                    Ball supporter = Find(ball.Parent);
                    if (supporter != null && !supporter.Broken && !supporter.Held &&
                        Math.Abs(ball.Offset) <= supporter.R * .34 &&
                        ball.R <= supporter.R * 1.15)
                    {
                        ball.X = supporter.X + ball.Offset;
                        ball.Y = supporter.Y - Math.Sqrt(Math.Max(1.0,
                            Math.Pow((supporter.R + ball.R) * .96, 2.0) -
                            ball.Offset * ball.Offset));
                        ball.Vx = supporter.Vx;
                        ball.Vy = supporter.Vy;
                        ball.Layer = SupportedLayer(ball.Layer, supporter.Layer);
                        ball.Fall = supporter.Fall;
                        continue;
                    }
                    ball.Parent = 0;
                }
                // A ball counts as a loose single only if it has no parent, no glide, and no other
                // ball rests on it or glides toward it.
                if (IsLooseSingleBall(ball))
                {
                    StepSingleBall(ball, dt, unit);
                    continue;
                }
                // bottom is taken before integration. Ground is cleared and is set again only by a
                // landing below. If the previous ground edge still lies under the ball and the
                // ball is not rising faster than 5 × unit, the ball is snapped to its surface with
                // Vy zeroed.
                var bottom = ball.Y + ball.R; var support = ball.Ground; ball.Ground = 0;
                if (support != 0)
                {
                    Edge s = Edges.Find(e => e.Id == support && !e.Suppressed &&
                                             ball.X >= e.X && ball.X < e.X + e.Width);
                    if (s == null || ball.Vy < -5 * unit) support = 0;
                    else
                    {
                        var local = ball.X - s.X;
                        // Cover thickness raises the surface only when cover is enabled for this
                        // kind of edge, taskbar or window.
                        var top = s.BaseY(local) - (Settings.CoverEnabled &&
                                                    ((s.Taskbar && Settings.OnTaskbar) ||
                                                     (!s.Taskbar && Settings.OnWindows))
                            ? s.At(local) : 0.0);
                        ball.Y = top - ball.R; ball.Vy = 0; bottom = top;
                    }
                }
                // Gravity is 720 × unit per second squared. Rolling angle is Vx·dt/R radians,
                // converted to degrees by 57.3. Free horizontal speed decays by exp(−0.38·dt).
                ball.Vy += 720 * unit * dt; ball.X += ball.Vx * dt; ball.Y += ball.Vy * dt;
                ball.Angle += ball.Vx * dt / ball.R * 57.3;
                ball.Vx *= Math.Exp(-.38 * dt);
                // Fall adds up only downward travel while the ball is unsupported. It feeds the
                // breakage and landing-rock checks.
                if (support != 0) ball.Fall = 0;
                else ball.Fall += Math.Max(0, ball.Vy * dt);
                // Takes the first edge under the ball that it can land on. Covered cells of window
                // edges are skipped unless the ball already rested on that edge or belongs to its
                // layer.
                foreach (Edge e in Edges)
                {
                    if (e.Suppressed || ball.X < e.X || ball.X >= e.X + e.Width) continue;
                    int i = e.Index(ball.X - e.X);
                    double top = e.BaseY(ball.X - e.X) -
                                 (Settings.CoverEnabled && ((e.Taskbar && Settings.OnTaskbar) ||
                                                            (!e.Taskbar && Settings.OnWindows))
                                     ? e.At(ball.X - e.X) : 0.0);
                    if (!e.Taskbar && !e.Exposed[i] && support != e.Id && ball.Layer != e.Id) continue;
                    // No landing happens while rising, or while still above the surface. It also
                    // does not happen if the ball's bottom began the frame more than 4 × unit
                    // below the surface, unless this edge was its previous support.
                    if (ball.Vy < 0 || (bottom > top + 4 * unit && support != e.Id) ||
                        ball.Y + ball.R < top) continue;
                    ball.Y = top - ball.R;
                    // A sharp impact needs a hand release, a speed over 180 × unit, and a fall
                    // longer than the larger of 24 × unit and R × WindowTossFraction.
                    bool sharpImpact = ball.HandReleased && ball.Vy > 180 * unit &&
                                       ball.Fall > Math.Max(24 * unit,
                                           ball.R * WindowTossFraction);
                    Ball snowmanRoot;
                    bool snowmanImpact = TrySnowmanRoot(ball, out snowmanRoot) && snowmanRoot == ball;
                    bool destroyed = snowmanImpact
                        ? SnowmanTaskbarImpact(ball, e, ball.Vy, unit)
                        : sharpImpact || HardLanding(ball, ball.Vy, unit);
                    // If BreakBall reports the ball broken, the edge search stops. Otherwise the
                    // ball lands normally despite the impact.
                    if (destroyed && BreakBall(ball, e.Id)) break;
                    // The landing rock starts only for a snowman root arriving from free fall that
                    // dropped more than half a unit.
                    if (snowmanImpact && support == 0 && ball.Fall > .5 * unit)
                        StartSnowmanLandingRock(ball, ball.Vy, unit);
                    ball.Vy = 0; ball.Fall = 0; ball.SoftSpawn = false; ball.HandReleased = false;
                    // Contact friction is much stronger, exp(−5·dt). Ground records this edge so
                    // the next frame can snap to it.
                    ball.Vx *= Math.Exp(-5 * dt); ball.Ground = e.Id;
                    ball.Layer = SupportedLayer(ball.Layer, e.Id);
                    // Rolling faster than 5 over snow thicker than 0.1 gathers snow in proportion
                    // to the distance rolled this frame.
                    if (Math.Abs(ball.Vx) > 5 && e.HeightAt(i) > .1)
                        RollSnow(ball, e, i, Math.Abs(ball.Vx) * dt * .09);
                    break;
                }
            }
            // Checks every pair once. Pairs are skipped if they do not overlap within 96% of their
            // summed radii, or if their centres are under 0.01 apart, since that would make the
            // normal undefined. Gliding balls and pairs of held balls are skipped too.
            for (int first = 0; first < Balls.Count; first++)
                for (int second = first + 1; second < Balls.Count; second++)
                {
                    Ball a = Balls[first], b = Balls[second];
                    double dx = b.X - a.X, dy = b.Y - a.Y;
                    double minimum = (a.R + b.R) * .96;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (a.Broken || b.Broken || a.MagnetTarget != 0 ||
                        b.MagnetTarget != 0 ||
                        !BallsShareVisibleLayer(a, b) ||
                        d >= minimum || d < .01) continue;
                    if (a.Held && b.Held) continue;
                    // Screen Y grows downward, so the ball with the smaller Y is the upper one.
                    Ball upper = dy < 0 ? b : a;
                    Ball lower = dy < 0 ? a : b;
                    // The relative vertical speed decides whether the upper ball shatters on the
                    // lower one.
                    if (HardLanding(upper, upper.Vy - lower.Vy, unit) &&
                        BreakBall(upper, lower.Layer)) continue;
                    upper.SoftSpawn = false;
                    lower.SoftSpawn = false;
                    double localX = upper.X - lower.X;
                    // The upper ball stacks only if both balls are free and the lower top is free.
                    // It also must not be rising more than 20 faster than the lower, must be
                    // within 34% of the lower radius sideways, and must be at most 1.15 times as
                    // large. The square root stays positive because that offset is smaller than
                    // minimum.
                    if (!upper.Held && !lower.Held && FreeStackTop(lower, upper) &&
                        upper.Vy >= lower.Vy - 20 && Math.Abs(localX) < lower.R * .34 &&
                        upper.R <= lower.R * 1.15)
                    {
                        upper.Parent = lower.Id;
                        upper.Offset = localX;
                        upper.Y = lower.Y - Math.Sqrt(minimum * minimum - localX * localX);
                        upper.Vx = lower.Vx;
                        upper.Vy = lower.Vy;
                        upper.Layer = SupportedLayer(upper.Layer, lower.Layer);
                        upper.HandReleased = false;
                        continue;
                    }
                    // Otherwise the overlap is pushed apart along the normal. Each ball moves in
                    // inverse proportion to its cubed radius. For a of R 10 and b of R 20, aShare
                    // is 8000/9000, so a takes 8/9 of the push. A held ball never moves, and its
                    // partner takes the whole push.
                    double normalX = dx / d, normalY = dy / d;
                    double push = minimum - d;
                    double aCube = a.R * a.R * a.R, bCube = b.R * b.R * b.R;
                    double aShare = a.Held ? 0 : b.Held ? 1 :
                        bCube / (aCube + bCube);
                    a.X -= normalX * push * aShare;
                    a.Y -= normalY * push * aShare;
                    b.X += normalX * push * (1 - aShare);
                    b.Y += normalY * push * (1 - aShare);
                    // A negative relative normal speed means the balls are approaching. That
                    // component is removed using the same shares, and held balls keep their
                    // velocity.
                    double speed = (b.Vx - a.Vx) * normalX + (b.Vy - a.Vy) * normalY;
                    if (speed < 0)
                    {
                        if (!a.Held)
                        {
                            a.Vx += normalX * speed * aShare;
                            a.Vy += normalY * speed * aShare;
                        }
                        if (!b.Held)
                        {
                            b.Vx -= normalX * speed * (1 - aShare);
                            b.Vy -= normalY * speed * (1 - aShare);
                        }
                    }
                }
            // Because the pair pass can push grounded balls off or into their edge, ground is
            // re-checked. Ground is dropped if the ball left the edge span or now sits over a
            // covered cell outside its layer. Otherwise the ball is lifted to the surface and any
            // downward Vy is removed.
            foreach (Ball ball in Balls)
            {
                if (ball.Broken || ball.Held || ball.Ground == 0) continue;
                Edge s = Edges.Find(edge => edge.Id == ball.Ground);
                if (s == null || ball.X < s.X || ball.X >= s.X + s.Width) { ball.Ground = 0; continue; }
                int i = s.Index(ball.X - s.X);
                if (!s.Exposed[i] && ball.Layer != s.Id) { ball.Ground = 0; continue; }
                double top = s.BaseY(ball.X - s.X) -
                             (Settings.CoverEnabled && ((s.Taskbar && Settings.OnTaskbar) ||
                                                        (!s.Taskbar && Settings.OnWindows))
                                 ? s.At(ball.X - s.X) : 0.0);
                if (ball.Y + ball.R <= top) continue;
                ball.Y = top - ball.R; ball.Vy = Math.Min(0, ball.Vy);
            }
            // Walks backward so RemoveAt does not skip entries. Removes broken balls and those
            // whose top is more than 500 below the extent.
            for (int index = Balls.Count - 1; index >= 0; index--)
                if (Balls[index].Broken || Balls[index].Y - Balls[index].R >
                    extent.Bottom + 500) Balls.RemoveAt(index);
        }

        /// <summary>
        /// Deposits a splat's remaining area into its edge's heap. If the edge is gone, the area
        /// counts as discarded cover. If the heap refuses it, the area is released at the edge
        /// instead. Later splats shift down one slot, so a caller walking forward must revisit this
        /// index.
        /// </summary>
        private void FinishSplat(int index)
        {
            var splat = splats[index];
            Edge edge = Edges.Find(e => e.Id == splat.Support);
            if (edge == null)
                DiscardedCover += splat.Area;
            else if (!edge.AddHeap(splat.Local, splat.Area, splat.Radius))
                Release(edge.X + splat.Local, edge.Y, splat.Area, 0, splat.Layer,
                    0, 0, false, true);
            for (int i = index + 1; i < splatCount; i++) splats[i - 1] = splats[i];
            splats[--splatCount] = new Splat();
        }

        /// <summary>
        /// Starts a two-second fade that ends at now + 2.
        /// </summary>
        internal void StartCoverClear(double now)
        {
            coverTime = 0;
            coverClearRemaining = 2.0;
            coverClearUntil = now + coverClearRemaining;
        }

        /// <summary>
        /// Each call scales the cover by new-remaining ÷ old-remaining, so the factors multiply out
        /// to remaining ÷ 2. Calls at 1.5 s and then 0.5 s give 0.75 × (1/3) = 0.25. Reaching zero
        /// remaining multiplies every cell by 0.
        /// </summary>
        internal void AdvanceCoverClear(double now)
        {
            if (!ClearingCover) return;
            // Frame rate is adaptive, so compute the fade from the
            // remaining presentation time rather than assuming that the
            // final call will land exactly on the previous deadline.
            double remaining = Math.Max(0, coverClearUntil - now);
            // If no time has passed since the last call, nothing is scaled.
            if (remaining >= coverClearRemaining) return;
            double factor = remaining / coverClearRemaining;
            foreach (Edge edge in Edges) ScaleCover(edge, factor);
            foreach (Edge edge in hiddenCaps.Values) ScaleCover(edge, factor);
            coverClearRemaining = remaining;
        }

        /// <summary>
        /// Scales snow and heap mass per cell and skips cells where both are already zero. Version
        /// changes only when some cell was touched, so scaling an empty edge leaves it unchanged.
        /// </summary>
        private static void ScaleCover(Edge edge, double factor)
        {
            bool changed = false;
            for (int i = 0; i < edge.Snow.Length; i++)
            {
                if (edge.Snow[i] == 0 && (edge.HeapMass == null ||
                                          edge.HeapMass[i] == 0)) continue;
                edge.Snow[i] *= factor;
                if (edge.HeapMass != null) edge.HeapMass[i] *= factor;
                changed = true;
            }
            if (changed) edge.Version++;
        }

        /// <summary>
        /// Drops all splats, grains and emission, and ends any running fade. It clears the material
        /// and zeroes cover on both visible and hidden edges.
        /// </summary>
        internal void ClearSnow()
        {
            splatCount = 0;
            Count = 0;
            emission = 0;
            coverClearRemaining = 0;
            if (material != null) material.Clear();
            foreach (Edge edge in Edges) ScaleCover(edge, 0);
            foreach (Edge edge in hiddenCaps.Values) ScaleCover(edge, 0);
        }

        /// <summary>
        /// Keeps powder and removes only falling grains. It walks backward so removals do not
        /// disturb indices still to be checked.
        /// </summary>
        internal void ClearFallingWeather()
        {
            for (int index = Count - 1; index >= 0; index--)
            {
                if (grains[index].Powder) continue;
                Remove(index);
            }
            emission = 0;
        }

        internal bool HasClosedSnow
        {
            get { return material != null && material.HasClosedSnow; }
        }

        internal bool ClosedSnowOnlyFrame { get; private set; }

        /// <summary>
        /// Steps only the material while its closed snow exists. dt is clamped to 0–0.04 s. Wind
        /// enters as Wind·cos(Direction·π/4), so Direction 2 gives no horizontal push.
        /// </summary>
        internal void AdvanceClosedSnowOnly(double dt, double now)
        {
            if (material == null || extent.IsEmpty || !material.HasClosedSnow)
                return;
            dt = Math.Min(0.04,
                Math.Max(0, dt));
            material.Step(dt, Settings.Wind * Math.Cos(Settings.Direction *
                Math.PI / 4), LandMaterial, true);
            material.CopyRetiredVisibility(Visibility);
        }

        /// <summary>
        /// Marks the frame as closed-snow-only and emits no sprites. Draw clears the flag again.
        /// </summary>
        internal int DrawClosedSnowOnly(Sprite[] output, double now)
        {
            ClosedSnowOnlyFrame = true;
            return 0;
        }

        internal void ResetClosedSnowOnlyFrame()
        {
            ClosedSnowOnlyFrame = false;
        }

        /// <summary>
        /// The emit order sets the back-to-front stacking: far and mid weather, balls, splats, near
        /// weather, then powder (layer −1).
        /// </summary>
        internal int Draw(Sprite[] output, double now)
        {
            ClosedSnowOnlyFrame = false;
            int n = 0;
            DrawWeather(output, ref n, Layers.Far);
            DrawWeather(output, ref n, Layers.Mid);
            if (WatercolorSnowmen)
            {
                DrawWatercolorBalls(output, ref n, now);
            }
            else foreach (Ball ball in Balls)
            {
                // Every sprite a ball emits, including the snowman parts, is tagged with the edge
                // id found by TransportSupport.
                int root = n;
                long support = ball.Layer;
                Point center = PredictedBallCenter(ball);
                var rect = new Rect(center.X - ball.R, center.Y - ball.R,
                    ball.R * 2, ball.R * 2);
                Matrix? pose = SnowmanLandingPose(ball, now);
                if (pose.HasValue)
                {
                    Matrix m = Matrix.Identity;
                    m.RotateAt(ball.Angle, center.X, center.Y);
                    m.Append(pose.Value);
                    // Balls with a radius under 22 × unit use the round art. Under a landing pose,
                    // the rolling rotation about the centre is applied before the pose matrix.
                    PutPose(output, ref n, ball.R < 22 * Unit() ? SnowArt.RoundBall : SnowArt.Ball,
                        rect, 1, support, m);
                }
                else
                    Put(output, ref n, ball.R < 22 * Unit() ? SnowArt.RoundBall : SnowArt.Ball, rect, 1,
                        ball.Angle, support);
                DrawSnowman(output, ref n, ball, now, support);
                TagSupport(output, root, n, TransportSupport(ball));
            }
            // A splat lives for frames 0–3. Its centre moves from its start height to one radius
            // below the surface, and it is clipped at the surface.
            for (int i = 0; i < splatCount; i++)
            {
                Splat s = splats[i];
                Edge e = Edges.Find(edge => edge.Id == s.Support);
                // A missing edge or a finished splat is flushed. i-- revisits the slot the shift
                // refilled.
                if (e == null || s.Frame >= 4) { FinishSplat(i--); continue; }
                var surface = e.BaseY(s.Local);
                double progress = s.Frame / 3.0;
                double x = e.X + s.Local, sy = e.Y + s.StartY;
                double y = sy + (surface + s.Radius - sy) * progress;
                int root = n;
                    Put(output, ref n, s.Radius < 22 * Unit() ? SnowArt.RoundBall : SnowArt.Ball,
                    new Rect(x - s.Radius, y - s.Radius, 2 * s.Radius, 2 * s.Radius),
                    1, 0, s.Layer, true, surface);
                // The sprite is tagged only if Put had room to add it.
                if (n > root) output[root].Support = s.Support;
                // Each frame hands the heap an equal share of what is left: Area ÷ 4, ÷ 3, ÷ 2, ÷
                // 1. An area of 8 that is fully accepted goes in as 2, 2, 2 and 2. Rejected shares
                // stay in Area for later frames or for FinishSplat.
                double part = s.Area / (4 - s.Frame);
                if (e.AddHeap(s.Local, part, s.Radius)) s.Area = Math.Max(0, s.Area - part);
                s.Frame++; splats[i] = s;
            }
            DrawWeather(output, ref n, Layers.Near);
            DrawWeather(output, ref n, -1);
            return n;
        }

        /// <summary>
        /// Layer −1 selects powder only. Any other layer selects falling grains of that parallax
        /// layer and is skipped when that layer is invisible.
        /// </summary>
        private void DrawWeather(Sprite[] output, ref int n, int layer)
        {
            UpdateWeatherPresentation(0);
            if (layer >= 0 && WeatherVisibility(layer) <= 0) return;
            // Falling grains are extrapolated by at most 1/120 s of velocity. A non-finite
            // prediction time means none.
            double prediction = Scene.IsFinite(WeatherPredictionSeconds)
                ? Math.Max(0, Math.Min(1.0 / 120.0, WeatherPredictionSeconds))
                : 0;
            for (int index = 0; index < Count; index++)
            {
                Grain g = grains[index];
                if (layer < 0 ? !g.Powder : g.Powder || g.Parallax != layer) continue;
                double visibility = g.Powder ? 1 : WeatherVisibility(g.Parallax);
                if (visibility <= 0) continue;
                // Powder opacity fades linearly to zero over 5 s of age: at 2.5 s it is half.
                // Falling grains follow their layer's visibility instead.
                float alpha = g.Powder
                    ? (float)(g.Opacity * Math.Max(0, 1 - g.Age / 5))
                    : (float)(g.Opacity * visibility);
                double size = g.Powder
                    ? g.Size
                    : g.DrawSize * (g.Giant ? 1 + weatherGiantWeight : 1);
                double x = g.X + (g.Powder ? 0 : g.Vx * prediction);
                double y = g.Y + (g.Powder ? 0 : g.Vy * prediction);
                int art = !g.Powder && g.Art == 6 ? 4 : g.Art;
                Put(output, ref n, art, new Rect(x - size / 2, y - size / 2,
                        size, size), alpha, 0, g.Layer, false, null,
                    !g.Powder);
            }
        }

        /// <summary>
        /// Walks down the parent chain for at most BallLimit steps, which bounds the walk even if
        /// parents form a cycle. A held ball anywhere gives 0. The first grounded ball gives its
        /// edge id. A chain with no ground gives 0.
        /// </summary>
        private long TransportSupport(Ball ball)
        {
            for (int depth = 0; ball != null && depth < BallLimit; depth++)
            {
                if (ball.Held) return 0;
                if (ball.Ground != 0) return ball.Ground;
                ball = Find(ball.Parent);
            }
            return 0;
        }

        private static void TagSupport(Sprite[] sprites, int start, int end,
            long support)
        {
            for (int index = start; index < end; index++)
                sprites[index].Support = support;
        }

        /// <summary>
        /// When the array is full, further sprites are dropped silently, so n never exceeds
        /// output.Length.
        /// </summary>
        private static void Put(Sprite[] output, ref int n, int art, Rect rect,
            float alpha, double angle, long layer = 0, bool behindSnow = false,
            double? clipBottom = null, bool weather = false)
        {
            if (n >= output.Length) return;
            output[n++] = new Sprite { Art = art, Bounds = rect, Alpha = alpha,
                Angle = angle, Layer = layer, BehindSnow = behindSnow,
                ClipBottom = clipBottom, Weather = weather };
        }

        internal bool PresentationPaused {
            get; private set;
        }

        /// <summary>
        /// Time stops at the pause start while paused, and all earlier pauses are subtracted.
        /// Pausing at 10 and resuming at 13 makes wall time 15 read 12.
        /// </summary>
        internal double SimulationTime(double wallTime)
        {
            return (PresentationPaused ? presentationPauseStarted : wallTime) -
                presentationPauseTotal;
        }

        /// <summary>
        /// Repeated calls with the same state do nothing. Resuming adds the paused span, never
        /// negative, and clears the recorded window motion.
        /// </summary>
        internal void SetPresentationPaused(bool paused, double wallTime)
        {
            if (PresentationPaused == paused) return;
            if (paused) presentationPauseStarted = wallTime;
            else
            {
                presentationPauseTotal += Math.Max(0, wallTime -
                    presentationPauseStarted);
                windowMotion.Clear();
            }
            PresentationPaused = paused;
        }


        /// <summary>
        /// Costs a scan of all balls per call.
        /// </summary>
        private bool IsLooseSingleBall(Ball ball)
        {
            if (ball.Parent != 0 || ball.MagnetTarget != 0 || ball.Broken) return false;
            foreach (Ball other in Balls)
                if (!other.Broken && (other.Parent == ball.Id ||
                                      other.MagnetTarget == ball.Id)) return false;
            return true;
        }
        /// <summary>
        /// Taskbar edges always support. Window edges support only at exposed cells, or for the
        /// previous support or the ball's own layer.
        /// </summary>
        private bool SingleSupportAt(Edge edge, double x, long previous,
            long layer)
        {
            if (edge.Suppressed || x < edge.X || x >= edge.X + edge.Width)
                return false;
            return edge.Taskbar || edge.Exposed[edge.Index(x - edge.X)] ||
                   previous == edge.Id || layer == edge.Id;
        }
        /// <summary>
        /// For each contact offset, finds the centre height at which a circle touches the surface
        /// there, which is the surface minus √(r² − offset²). With r 10 and offset 6, that is 8
        /// above the surface. It keeps the smallest Y, so the ball rests on its highest contact.
        /// Samples outside the edge are ignored, and with none the result is +∞.
        /// </summary>
        private double SingleCenterHeight(Edge edge, double x, double radius)
        {
            double best = double.PositiveInfinity;
            foreach (double fraction in singleContactOffsets)
            {
                double offset = radius * fraction;
                double local = x + offset - edge.X;
                if (local < 0 || local > edge.Width) continue;
                double surface = edge.BaseY(local) - (edge.Active(Settings) ? edge.At(local) : 0);
                best = Math.Min(best, surface -
                    Math.Sqrt(Math.Max(0, radius * radius - offset * offset)));
            }
            return best;
        }
        /// <summary>
        /// Finite difference of the resting centre height across ±span, clipped to the edge. The
        /// span is 20% of the radius, kept within 2–8 × unit (4 for r 20 and unit 1). The slope is
        /// clamped to ±2.5.
        /// </summary>
        private double SingleSlope(Edge edge, double x, double radius, double unit)
        {
            double span = Math.Max(2 * unit, Math.Min(8 * unit, radius * .2));
            double left = Math.Max(edge.X, x - span);
            double right = Math.Min(edge.X + edge.Width - .001, x + span);
            if (right - left < .001) return 0;
            double value = (SingleCenterHeight(edge, right, radius) -
                SingleCenterHeight(edge, left, radius)) / (right - left);
            return Math.Max(-2.5, Math.Min(2.5, value));
        }
        /// <summary>
        /// Moves value toward zero by amount without crossing it: (5, 2) gives 3, and (−1, 2) gives
        /// 0.
        /// </summary>
        private static double SingleSlow(double value, double amount)
        {
            return Math.Sign(value) * Math.Max(0, Math.Abs(value) - amount);
        }
        /// <summary>
        /// True when the ball's centre is more than 0.01 × unit above its resting height, meaning
        /// it is not touching the surface.
        /// </summary>
        private bool SingleContactSeparated(Ball ball, Edge support, double unit)
        {
            return SingleCenterHeight(support, ball.X, ball.R) - ball.Y >
                .01 * unit;
        }

        /// <summary>
        /// Returns true as soon as any unbroken ball may still move: held, gliding, an animated
        /// snowman, airborne, off its edge, floating, or moving faster than 0.05 × unit. It returns
        /// false only when all balls are at rest.
        /// </summary>
        internal bool HasAnimatedBallMotion(DesktopSnowSettings value)
        {
            double motionThreshold = .05 * Unit();
            foreach (Ball ball in Balls)
            {
                if (ball.Broken) continue;
                if (ball.Held || ball.MagnetTarget != 0) return true;
                bool single = IsLooseSingleBall(ball);
                if (!single && value.SnowmanAnimationEnabled) return true;
                if (ball.Parent != 0) continue;
                if (ball.Ground == 0) return true;
                Edge support = Edges.Find(edge => edge.Id == ball.Ground);
                if (support == null || support.Suppressed ||
                    ball.X < support.X || ball.X >= support.X + support.Width)
                    return true;
                if (single && SingleContactSeparated(ball, support, Unit()))
                    return true;
                if (single && !value.BallPhysicsEnabled) continue;
                if (Math.Abs(ball.Vx) + Math.Abs(ball.Vy) > motionThreshold) return true;
            }
            return false;
        }
        /// <summary>
        /// Without material there is nothing to report or trim.
        /// </summary>
        internal long MaterialPresentationBufferBytes
        {
            get { return material == null ? 0 :
                material.PresentationBufferBytes; }
        }
        internal bool HasIdleMaterialPresentationToTrim
        {
            get { return material != null &&
                material.HasIdlePresentationToTrim; }
        }
        internal bool TrimIdleMaterialPresentation(double now)
        {
            return material != null &&
                material.TrimIdlePresentation(now);
        }

        /// <summary>
        /// Uses the same capped extrapolation as weather. Held and gliding balls, and grounded
        /// singles while ball physics is off, are drawn at their exact position.
        /// </summary>
        private Point PredictedBallCenter(Ball ball)
        {
            double seconds = Scene.IsFinite(WeatherPredictionSeconds)
                ? Math.Max(0, Math.Min(1.0 / 120.0, WeatherPredictionSeconds))
                : 0;
            if (ball.Held || ball.MagnetTarget != 0 ||
                (!Settings.BallPhysicsEnabled && ball.Ground != 0 &&
                 IsLooseSingleBall(ball)))
                seconds = 0;
            return new Point(ball.X + ball.Vx * seconds,
                ball.Y + ball.Vy * seconds);
        }
    }
}
