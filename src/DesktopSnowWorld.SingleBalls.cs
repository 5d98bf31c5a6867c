/*
 * Moves single snow balls and snowmen across surface edges: a grounded ball rolls along its edge
 * under slope gravity, friction and drag, while an airborne ball falls and lands on the highest
 * surface it crosses from above. Window edges carry, drop, catch or throw the balls on them, using
 * the per-frame samples in windowMotion together with singleBallLastStep. A snowman is found from
 * any part by walking Parent links to a root; the root moves and the other members copy its
 * motion, and a landing rock adds a decaying tilt when the snowman is drawn. Brushing removes snow
 * from an edge's columns under a soft bump, using the shared brushColumns buffer, then shaves
 * crests and releases the removed snow.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DesktopFir
{
    // Snow balls use a surface chart in the weather renderer's coordinate
    // space. It covers desktops, taskbars, and programme windows.
    internal sealed partial class DesktopSnowWorld
    {
        /// <summary>
        /// Advances one ball by dt seconds; unit scales every distance and speed, and y grows
        /// downward, so gravity adds positive Vy. Ground 0 means airborne. A grounded ball rolls,
        /// but leaves its edge if the next position has no support.
        /// </summary>
        private void StepSingleBall(Ball ball, double dt, double unit)
        {
            if (dt <= 0) return;
            // When no edge has the ball's Ground id, including 0, ground is null and the ball
            // takes the falling path below.
            var ground = Edges.Find(e => e.Id == ball.Ground);
            bool onGround = ground != null && SingleSupportAt(ground, ball.X, ground.Id, ball.Layer);
            if (onGround && !Settings.BallPhysicsEnabled)
            {
                // With ball physics off, a supported ball is snapped to the surface and stopped
                // unless the contact is reported as separated.
                if (!SingleContactSeparated(ball, ground, unit))
                {
                    ball.Y = SingleCenterHeight(ground, ball.X, ball.R);
                    ball.Vx = ball.Vy = ball.Fall = 0;
                    BoundSingleBall(ball);
                    return;
                }
                // Once the ball has separated from its surface, it falls.
                onGround = false;
            }

            if (onGround)
            {
                // slope is rise over run, so (1, slope) / speedScale is the unit tangent and along
                // is the velocity projected onto it; for example slope 0.75 gives scale 1.25, and
                // Vx 100, Vy 0 gives along 80.
                double slope = SingleSlope(ground, ball.X, ball.R, unit);
                double speedScale = Math.Sqrt(1 + slope * slope);
                double along = (ball.Vx + ball.Vy * slope) / speedScale;
                // Gravity acts along the tangent in proportion to slope / speedScale, the sine of
                // the incline, so it is zero on flat ground.
                double gravity = 514.2857142857143 * unit * slope / speedScale;
                // compaction is the snow depth under the ball over 3 unit (divisor at least 1),
                // clamped to 0..1; with unit 1 a depth of 1.5 gives 0.5, and an inactive edge
                // gives 0.
                double compaction = ground.Active(Settings)
                    ? Math.Max(0, Math.Min(1, ground.At(ball.X - ground.X) / Math.Max(1, 3 * unit))) : 0;
                // Deeper snow raises both the constant friction and the exponential drag rate,
                // from 1.1 per second at compaction 0 to 2.0 at compaction 1.
                double friction = (22 + BallCompaction * compaction) * unit;
                double resistance = 1.1 + 0.9 * compaction;
                along = SingleSlow(along + gravity * dt, friction * dt) * Math.Exp(-resistance * dt);
                // A slow ball whose slope gravity cannot overcome friction is put to rest, which
                // stops endless creeping on gentle slopes.
                if (Math.Abs(along) < 0.1 * unit && Math.Abs(gravity) < friction) along = 0;
                double oldX = ball.X;
                // along is measured along the tangent, so dividing by speedScale gives the
                // horizontal part of the step.
                double newX = ball.X + along / speedScale * dt;
                // The move is kept only while the same edge still supports the new x; otherwise
                // the ball leaves from the lip below.
                if (SingleSupportAt(ground, newX, ground.Id, ball.Layer))
                {
                    ball.X = newX;
                    double nextSlope = SingleSlope(ground, newX, ball.R, unit);
                    double nextScale = Math.Sqrt(1 + nextSlope * nextSlope);
                    // Velocity is re-split using the slope at the new position, so the ball
                    // follows the surface's curvature.
                    ball.Vx = along / nextScale;
                    ball.Vy = along * nextSlope / nextScale;
                    ball.Y = SingleCenterHeight(ground, newX, ball.R);
                    ball.Fall = 0;
                    // Spin grows with horizontal travel divided by the radius, which is floored at
                    // 1 so tiny balls do not spin wildly.
                    ball.Angle += (newX - oldX) / Math.Max(1, ball.R) * 57.3;
                    int spot = ground.Index(newX - ground.X);
                    // Snow is picked up only after real movement into a column deeper than 0.1, at
                    // 9% of the distance moved; the height is recomputed afterwards because
                    // RollSnow may change the ball or the surface.
                    if (Math.Abs(newX - oldX) > 0.001 && ground.HeightAt(spot) > 0.1)
                    {
                        RollSnow(ball, ground, spot, Math.Abs(newX - oldX) * 0.09);
                        ball.Y = SingleCenterHeight(ground, newX, ball.R);
                    }
                    BoundSingleBall(ball);
                    return;
                }

                // The lip is treated as a contact: continue along the
                // departing surface, with no hidden pulse through the gap.
                ball.Vx = along / speedScale;
                ball.Vy = along * slope / speedScale;
            }

            // Free flight: gravity updates Vy before the position (semi-implicit Euler),
            // horizontal drag decays Vx, and Fall adds up only downward travel for the
            // hard-landing test.
            ball.Ground = 0;
            double oldCenterX = ball.X, oldCenterY = ball.Y;
            ball.Vy += 720 * unit * dt;
            ball.X += ball.Vx * dt;
            ball.Y += ball.Vy * dt;
            ball.Angle += (ball.X - oldCenterX) / Math.Max(1, ball.R) * 57.3;
            ball.Vx *= Math.Exp(-0.38 * dt);
            ball.Fall += Math.Max(0, ball.Vy * dt);

            Edge hit = null;
            double best = double.PositiveInfinity;
            // Landings are tested only while moving down or level; a rising ball passes through
            // surfaces.
            if (ball.Vy >= 0)
            {
                foreach (Edge edge in Edges)
                {
                    if (!SingleSupportAt(edge, ball.X, 0, ball.Layer)) continue;
                    double target = SingleCenterHeight(edge, ball.X, ball.R);
                    // The old x is clamped into the edge's span, just short of its right end, so
                    // the previous height can be read for a ball that entered from the side.
                    double previous = SingleCenterHeight(edge,
                        Math.Max(edge.X, Math.Min(edge.X + edge.Width - 0.001, oldCenterX)), ball.R);
                    // Only a crossing from above is a landing; a ball that was
                    // already below the surface is not pulled back onto it.
                    if (oldCenterY > previous + 4 * unit) continue;
                    // The ball must have reached or passed the surface, and the smallest target
                    // wins because the highest surface on screen has the smallest y.
                    if (ball.Y < target || target >= best) continue;
                    hit = edge;
                    best = target;
                }
            }
            if (hit != null)
            {
                ball.Y = best;
                // A hard landing may break the ball; when BreakBall reports success, nothing else
                // is updated.
                if (SingleBallHardLanding(ball, ball.Vy, unit) && BreakBall(ball, hit.Id)) return;
                if (Settings.BallPhysicsEnabled)
                {
                    // Only the velocity along the landing surface is kept; the part into the
                    // surface is dropped.
                    double slope = SingleSlope(hit, ball.X, ball.R, unit);
                    double scale = Math.Sqrt(1 + slope * slope);
                    double along = (ball.Vx + ball.Vy * slope) / scale;
                    ball.Vx = along / scale;
                    ball.Vy = along * slope / scale;
                }
                else
                {
                    // Without ball physics a landed ball stays still.
                    ball.Vx = ball.Vy = 0;
                }
                ball.Ground = hit.Id;
                // Landing clears the drop flags and Fall, so the next airborne phase measures its
                // height from here.
                ball.Layer = SupportedLayer(ball.Layer, hit.Id);
                ball.Fall = 0;
                ball.SoftSpawn = false;
                ball.HandReleased = false;
            }
            BoundSingleBall(ball);
        }

        /// <summary>
        /// Keeps the ball's center at least one radius inside the horizontal extent, turning
        /// outward velocity back with 18% of its size; for example, Vx -200 at the left wall
        /// becomes +36. When the extent is narrower than the ball, nothing is clamped, because the
        /// two limits would conflict.
        /// </summary>
        private void BoundSingleBall(Ball ball)
        {
            if (extent.Width < ball.R * 2) return;
            if (ball.X < extent.Left + ball.R)
            {
                ball.X = extent.Left + ball.R;
                if (ball.Vx < 0) ball.Vx = -ball.Vx * 0.18;
            }
            if (ball.X > extent.Right - ball.R)
            {
                ball.X = extent.Right - ball.R;
                if (ball.Vx > 0) ball.Vx = -ball.Vx * 0.18;
            }
        }

        /// <summary>
        /// Reports a window motion sample for a non-taskbar edge only while its single-ball
        /// velocity is valid, the snowman animation runs, and the last ball step is finite, not in
        /// the future and at most 0.18 s old. On false, motion may still hold the looked-up sample.
        /// </summary>
        private bool SingleWindowMotion(Edge edge, double now, out WindowMotion motion)
        {
            if (!windowMotion.TryGetValue(edge.Id, out motion)
                || edge.Taskbar || !motion.SingleVelocityValid || SnowmanAnimationPaused
                || !Scene.IsFinite(now) || !Scene.IsFinite(singleBallLastStep)
                || now < singleBallLastStep || now - singleBallLastStep > 0.18)
                return false;
            return true;
        }

        /// <summary>
        /// Negative y is up, so a downward throw needs at least 28 unit of travel at more than 760
        /// unit/s, and an upward one needs 12 unit at more than 180 unit/s upward.
        /// </summary>
        private bool SingleWindowThrow(WindowMotion motion, double unit, bool upward)
        {
            if (!upward) return motion.SingleTravel >= 28 * unit && motion.VelocityY > 760 * unit;
            return motion.SingleTravel >= 12 * unit && motion.VelocityY < -180 * unit;
        }

        private void ThrowSingleBall(Ball ball, Edge edge, WindowMotion motion, double unit)
        {
            // CapSpeed is negated so that upward window speed counts as positive; taking the
            // minimum keeps an upward velocity that is already faster than the launch.
            double launch = SingleBallUpSpeed(ball, -motion.CapSpeed, motion.CapTravel, unit);
            ball.Vy = Math.Min(ball.Vy, -launch);
            // The sideways kick from the window applies only to a ball resting on this edge, and
            // the result is clamped to ±230 unit.
            if (ball.Ground == edge.Id)
                ball.Vx = Math.Max(-230 * unit, Math.Min(230 * unit,
                    ball.Vx + motion.LooseExitSpeed * WeatherLayerFadeSeconds));
            ball.Ground = 0;
            ball.Fall = 0;
            ball.HandReleased = false;
            ball.SoftSpawn = false;
            ball.Layer = SupportedLayer(ball.Layer, edge.Id);
        }

        /// <summary>
        /// Carries a ball resting on an edge from the edge's old geometry to its new one. With
        /// physics and a sample from this frame, the window's coast and roll are added, and a
        /// moving window can drop the ball or throw it upward.
        /// </summary>
        private void MoveSingleBallSupport(Ball ball, Edge old, Edge edge, double now)
        {
            double dx = edge.X - old.X, dy = edge.Y - old.Y;
            double unit = Unit();
            if (!Settings.BallPhysicsEnabled || edge.Taskbar
                || !windowMotion.TryGetValue(edge.Id, out WindowMotion current) || current.Time != now)
            {
                // Without ball physics, on a taskbar, or without a motion
                // sample for this frame, the ball simply rides along.
                ball.X += dx;
                ball.Y += dy;
                return;
            }
            ball.Vx += current.LooseCoast;
            double rolling = current.LooseRoll;
            ball.X += dx + rolling;
            if (rolling != 0) ball.Angle += rolling / Math.Max(1, ball.R) * 57.3;
            // The ball is dropped when it loses support after rolling, or when the window strokes
            // downward; Y has not yet followed dy, so the ball starts falling from its old height.
            if (current.LooseMoving
                && (!SingleSupportAt(edge, ball.X, old.Id, ball.Layer)
                    || (dy > 0 && LooseWindowStroke(current, unit, false))))
            {
                ball.Ground = 0;
                ball.Vy = 0;
                ball.Fall = 0;
                // The window's exit speed is clamped to ±230 unit before it is added to the ball's
                // existing Vx.
                ball.Vx += Math.Max(-230 * unit, Math.Min(230 * unit, current.LooseExitSpeed));
                return;
            }
            ball.Y += dy;
            // Only a moving window that rises with an upward stroke throws the ball, and the ball
            // has already been lifted by dy.
            if (current.LooseMoving && dy < 0 && LooseWindowStroke(current, unit, true))
            {
                ThrowSingleBall(ball, edge, current, unit);
                return;
            }
            if (rolling != 0)
            {
                // Rolling on the window picks up 9% of the rolled distance from the column under
                // the ball, then the ball is placed back on the surface.
                RollSnow(ball, edge, edge.Index(ball.X - edge.X), Math.Abs(rolling) * 0.09);
                ball.Y = SingleCenterHeight(edge, ball.X, ball.R);
            }
        }

        /// <summary>
        /// Works only when a window moved up in this frame's sample, so its surface may have jumped
        /// past a falling ball between frames. A ball counts as caught when its center lies below
        /// the new surface (by more than 0.01) but no more than 4 unit below the old one.
        /// </summary>
        private void SweepSingleBallsWithWindow(Edge old, Edge edge, double now)
        {
            if (old == null || edge.Y >= old.Y
                || !windowMotion.TryGetValue(edge.Id, out WindowMotion motion) || !motion.LooseMoving
                || motion.Time != now) return;
            // A window moving up may pass a falling ball between frames; catch
            // balls lying between its old and new surface.
            double catchUnit = Unit();
            foreach (Ball ball in Balls)
            {
                if (ball.Held || ball.Ground != 0 || !IsLooseSingleBall(ball)
                    || !SingleSupportAt(edge, ball.X, 0, ball.Layer)
                    || ball.X < old.X || ball.X >= old.X + old.Width) continue;
                double target = SingleCenterHeight(edge, ball.X, ball.R);
                double previous = SingleCenterHeight(old, ball.X, ball.R);
                if (ball.Y <= target + 0.01 || ball.Y > previous + 4 * catchUnit) continue;
                ball.Y = target;
                // A caught ball is either thrown by an upward stroke (physics only) or lands on
                // the window with its drop state cleared.
                if (Settings.BallPhysicsEnabled && LooseWindowStroke(motion, catchUnit, true))
                    ThrowSingleBall(ball, edge, motion, catchUnit);
                else
                {
                    ball.Ground = edge.Id;
                    ball.Layer = SupportedLayer(ball.Layer, edge.Id);
                    ball.Vy = 0;
                    ball.Fall = 0;
                    ball.SoftSpawn = false;
                    ball.HandReleased = false;
                }
            }
        }

        /// <summary>
        /// Gives the upward launch speed: 48 unit plus the window's upward speed scaled by stroke
        /// and patience, capped at 600 unit. Stroke falls from 0.6 for tiny balls toward 0.14 as
        /// size grows, and patience rises from 0.64 to 1 once travel reaches 34 unit. With unit 1,
        /// R 22, a speed of 1000 and travel 34, stroke is 0.37 and the result is 418.
        /// </summary>
        private static double SingleBallUpSpeed(Ball ball, double windowSpeed, double travel, double unit)
        {
            double size = ball.R / (22 * unit);
            double stroke = 0.14 + 0.46 / (1 + size * size * size);
            double patience = 0.64 + 0.36 * Math.Min(1, travel / (34 * unit));
            return Math.Min(600 * unit, 48 * unit + Math.Max(0, windowSpeed) * stroke * patience);
        }

        /// <summary>
        /// The fall distance that can break a ball is at least 120 unit, or 3.2 radii for large
        /// balls; R 50 with unit 1 gives 160.
        /// </summary>
        private static double SingleBallBreakHeight(Ball ball, double unit)
        {
            return Math.Max(120 * unit, ball.R * 3.2);
        }

        /// <summary>
        /// A landing is hard only for a ball that is neither held nor soft-spawned, is faster than
        /// 300 unit and has fallen farther than its break height.
        /// </summary>
        private static bool SingleBallHardLanding(Ball ball, double speed, double unit)
        {
            return !ball.Held && !ball.SoftSpawn && speed > 300 * unit
                && ball.Fall > SingleBallBreakHeight(ball, unit);
        }

        private static void DampenSingleHandThrow(Ball ball, double unit)
        {
            // Hand throws are damped, more strongly for larger balls.
            double size = Math.Max(1, ball.R) / Math.Max(0.001, 28 * unit);
            // damp is 0.9 / (1 + size³), capped at 0.72; at size 1 (R = 28 unit) it is 0.45, so Vx
            // 800 unit becomes 360 and is then clamped to 300.
            double damp = Math.Min(0.72, 0.9 / (1 + size * size * size));
            ball.Vx = Math.Max(-300 * unit, Math.Min(300 * unit, ball.Vx * damp));
            ball.Vy = Math.Max(-600 * unit, Math.Min(600 * unit, ball.Vy * damp));
            ball.SoftSpawn = false;
        }
        /// <summary>
        /// Collects a snowman breadth-first by Parent links, with result serving as its own queue.
        /// Contains prevents repeats, even for cycles, and collection stops once BallLimit members
        /// are found. A null or broken root gives an empty list.
        /// </summary>
        private System.Collections.Generic.List<Ball> SnowmanMembers(Ball root)
        {
            var result = new System.Collections.Generic.List<Ball>();
            if (root == null || root.Broken) return result;
            result.Add(root);
            for (int i = 0; i < result.Count && result.Count < BallLimit; i++)
                foreach (Ball child in Balls)
                    if (!child.Broken && child.Parent == result[i].Id && !result.Contains(child))
                        result.Add(child);
            return result;
        }

        /// <summary>
        /// Walks Parent links for at most BallLimit steps. It succeeds only at a root that has
        /// Parent 0 and at least one unbroken member besides itself; on failure, root may be null
        /// or a non-root ball.
        /// </summary>
        private bool TrySnowmanRoot(Ball part, out Ball root)
        {
            root = part;
            for (int guard = 0; root != null && root.Parent != 0 && guard < BallLimit; guard++) root = Find(root.Parent);
            return root != null && root.Parent == 0 && SnowmanMembers(root).Count >= 2;
        }

        private void MoveSnowmanSupport(Ball ball, Edge old, Edge edge, double now)
        {
            // A ball outside any snowman just rides with the edge's movement, with no window
            // physics.
            if (!TrySnowmanRoot(ball, out Ball root)) { ball.X += edge.X - old.X; ball.Y += edge.Y - old.Y; return; }
            // Only the root moves the group; other members return here so the group is moved once
            // per edge change, and any held member freezes it.
            if (!object.ReferenceEquals(root, ball)) return;
            var members = SnowmanMembers(root);
            foreach (Ball member in members) if (member.Held) return;
            double oldX = root.X, oldY = root.Y;
            MoveSingleBallSupport(root, old, edge, now);
            foreach (Ball member in members)
            {
                if (object.ReferenceEquals(member, root)) continue;
                // Members take the root's displacement and copy its state, so the group stays
                // rigid and moves as one body.
                member.X += root.X - oldX; member.Y += root.Y - oldY; member.Ground = root.Ground;
                member.Vx = root.Vx; member.Vy = root.Vy; member.Fall = root.Fall;
                member.Layer = root.Layer; member.SoftSpawn = root.SoftSpawn;
                member.HandReleased = root.HandReleased;
            }
        }

        private void LaunchSnowman(Ball root,
            System.Collections.Generic.List<Ball> parts, Edge edge, WindowMotion motion,
            double unit)
        {
            // Throws the root, then gives every part the root's velocity and a cleared drop state;
            // parts may include the root itself, which then copies its own values.
            ThrowSingleBall(root, edge, motion, unit);
            foreach (Ball part in parts)
            {
                part.Ground = 0; part.Fall = 0; part.Vx = root.Vx; part.Vy = root.Vy;
                part.SoftSpawn = false; part.HandReleased = false;
                part.Layer = SupportedLayer(part.Layer, edge.Id);
            }
        }

        /// <summary>
        /// Matches the single-ball sweep, but tests only unheld, airborne roots. When caught, the
        /// whole group is shifted by the same drop so the snowman keeps its shape.
        /// </summary>
        private void SweepSnowmenWithWindow(Edge old, Edge edge, double now)
        {
            if (old == null || edge.Y >= old.Y || !windowMotion.TryGetValue(edge.Id, out WindowMotion motion)
                || !motion.LooseMoving || motion.Time != now) return;
            double catchUnit = Unit();
            foreach (Ball candidate in Balls)
            {
                if (candidate.Parent != 0 || candidate.Held || candidate.Ground != 0
                    || !TrySnowmanRoot(candidate, out Ball root) || !SingleSupportAt(edge, candidate.X, 0, candidate.Layer)
                    || candidate.X < old.X || candidate.X >= old.X + old.Width) continue;
                double previous = SingleCenterHeight(old, candidate.X, candidate.R),
                    target = SingleCenterHeight(edge, candidate.X, candidate.R);
                if (candidate.Y <= target + 0.01 || candidate.Y > previous + 4 * catchUnit) continue;
                var members = SnowmanMembers(root);
                double drop = target - candidate.Y;
                foreach (Ball member in members) member.Y += drop;
                if (Settings.BallPhysicsEnabled && LooseWindowStroke(motion, catchUnit, true))
                    LaunchSnowman(root, members, edge, motion, catchUnit);
                else { StartSnowmanLandingRock(root, Math.Abs(candidate.Vy), catchUnit); candidate.Ground = edge.Id; candidate.Vy = 0; candidate.Fall = 0; }
            }
        }

        /// <summary>
        /// A snowman hits a taskbar hard when it is not held, moves faster than 300 unit and has
        /// fallen at least 180 unit or four radii.
        /// </summary>
        private bool SnowmanTaskbarImpact(Ball root, Edge edge, double speed, double unit)
        {
            return edge.Taskbar && !root.Held && speed > 300 * unit
                && root.Fall >= Math.Max(180 * unit, 4 * root.R);
        }

        private void StartSnowmanLandingRock(Ball root, double impact, double unit)
        {
            // Rocks are timed from singleBallLastStep, so none can start before a finite step time
            // exists.
            if (!Scene.IsFinite(singleBallLastStep)) return;
            // When the table reaches BallLimit, entries for balls that no longer exist are
            // removed; the keys are copied first because removing while enumerating the dictionary
            // would throw.
            if (snowmanLandingRocks.Count >= BallLimit) foreach (int stale in new System.Collections.Generic.List<int>(snowmanLandingRocks.Keys)) if (Find(stale) == null) snowmanLandingRocks.Remove(stale);
            // Amplitude is the impact over 140 unit, clamped to 1..4; an impact of 420 unit gives
            // 3.
            snowmanLandingRocks[root.Id] = new LandingRock { Started = singleBallLastStep, Amplitude = Math.Min(4, Math.Max(1, impact / (140 * unit))) };
        }

        /// <summary>
        /// Gives the rock as a sine at 11 rad/s, damped by exp(-2.2·age) and a linear taper
        /// reaching zero at 2 s; outside [0, 2) it is 0. At age 0.1 it is about 0.68 times the
        /// amplitude.
        /// </summary>
        internal double SnowmanLandingAngle(Ball part, double now)
        {
            if (!Settings.SnowmanAnimationEnabled || SnowmanAnimationPaused) return 0;
            if (!TrySnowmanRoot(part, out Ball root) || !snowmanLandingRocks.TryGetValue(root.Id, out LandingRock rock)) return 0;
            double age = now - rock.Started;
            return age < 0 || age >= 2 ? 0 : rock.Amplitude * Math.Exp(-2.2 * age) * (1 - age / 2.0) * Math.Sin(age * 11);
        }

        /// <summary>
        /// Returns no pose for a negligible angle. A non-zero angle means a root was found, so root
        /// is set here, and the rotation pivots at the bottom of the root's predicted center (one
        /// radius lower on screen).
        /// </summary>
        private Matrix? SnowmanLandingPose(Ball part, double now)
        {
            double angle = SnowmanLandingAngle(part, now);
            if (Math.Abs(angle) < 0.00000001) return null;
            TrySnowmanRoot(part, out Ball root);
            Point r = PredictedBallCenter(root);
            Matrix m = Matrix.Identity;
            m.RotateAt(angle, r.X, r.Y + root.R);
            return m;
        }

        /// <summary>
        /// Uses head.DecorationStamp as the time, then rotates each member's render center with the
        /// pose and adds the rock angle to the head and body angles and to the head transform.
        /// </summary>
        private void RockLiveSnowman(LiveSnowmanFrame frame, Ball head)
        {
            frame.LandingRockAngle = SnowmanLandingAngle(head, head.DecorationStamp);
            Matrix? pose = SnowmanLandingPose(head, head.DecorationStamp);
            if (!pose.HasValue) return;
            foreach (Ball member in frame.Chain)
            {
                member.RenderPosition = pose.Value.Transform(RenderCenter(member));
                member.RenderHeadAngle = (member.RenderHeadAngle ?? member.Angle) + frame.LandingRockAngle;
            }
            frame.Project(head);
            frame.BodyAngle += frame.LandingRockAngle;
            frame.HeadAngle += frame.LandingRockAngle;
            frame.HeadTransform.RotateAt(frame.LandingRockAngle, frame.Head.X, frame.Head.Y);
            head.RenderHeadAngle = frame.HeadAngle;
        }
        /// <summary>
        /// Draws accessory art with the landing pose when there is one, otherwise unrotated.
        /// </summary>
        private void PutSnowmanAccessory(Sprite[] output, ref int count, int art,
            Rect bounds, float alpha, long layer, Ball head, double now)
        {
            Matrix? pose = SnowmanLandingPose(head, now);
            if (pose.HasValue) PutPose(output, ref count, art, bounds, alpha, layer, pose.Value);
            else Put(output, ref count, art, bounds, alpha, 0, layer, false, null, false);
        }

        private void DrawSnowman(Sprite[] output, ref int count, Ball head, double now,
            long layer)
        {
            Ball parent = Find(head.Parent);
            // The head is becoming a snowman while its parent shares its held state and no ball
            // has the head as its parent.
            bool becoming = parent != null && head.Held == parent.Held;
            if (becoming)
                for (int i = 0; i < Balls.Count; i++)
                    if (Balls[i].Parent == head.Id) { becoming = false; break; }
            // The fade step is the time since the last draw, clamped to 0..0.05 s and 0 on the
            // first draw; decorations fade in at 1.3 per second (about 0.77 s to full) and out at
            // 3.5 per second.
            double step = head.DecorationStamp > 0
                ? Math.Max(0, Math.Min(0.05, now - head.DecorationStamp)) : 0;
            head.DecorationStamp = now;
            head.DecorationAmount = Math.Max(0, Math.Min(1, head.DecorationAmount
                + step * (becoming ? 1.3 : -3.5)));
            // The parent's geometry is remembered so the accessories can still fade out after the
            // parent is gone.
            if (becoming)
            { head.DecorationParent = parent.Id; head.DecorationX = parent.X; head.DecorationY = parent.Y; head.DecorationR = parent.R; }
            if (head.DecorationAmount <= 0.001 || head.DecorationR <= 0) return;
            // Smoothstep 3x² − 2x³ of the fade amount; 0.25 gives 0.15625 and 0.5 stays 0.5.
            float a = (float)(head.DecorationAmount * head.DecorationAmount
                * (3 - 2 * head.DecorationAmount));
            Point center = PredictedBallCenter(head), parentCenter = parent == null
                ? new Point(head.DecorationX, head.DecorationY) : PredictedBallCenter(parent);
            double h = head.R, parentX = parentCenter.X, parentY = parentCenter.Y, parentRadius = head.DecorationR;
            // The face blinks for 0.1 s of each 6 s cycle, with each head's cycle offset by 0.79 s
            // per Id; face and hat are placed around the head, and arms and buttons around the
            // parent.
            PutSnowmanAccessory(output, ref count, Settings.SnowmanAnimationEnabled && (now + head.Id * 0.79) % 6.0 < 0.1 ? SnowArt.Blink : SnowArt.Face,
                new Rect(center.X - h, center.Y - h, h * 2, h * 2), a, layer, head, now);
            PutSnowmanAccessory(output, ref count, SnowArt.Arms, new Rect(parentX - parentRadius * 1.75,
                parentY - parentRadius * 1.34, parentRadius * 3.5, parentRadius * 2.3), a, layer, head, now);
            PutSnowmanAccessory(output, ref count, SnowArt.Buttons, new Rect(parentX - parentRadius * 0.33,
                parentY - parentRadius * 0.63, parentRadius * 0.66, parentRadius * 1.4), a, layer, head, now);
            // Hat and scarf art indexes are a start, plus the style times 6, plus Colour.
            PutSnowmanAccessory(output, ref count, SnowArt.HatStart + head.Hat * 6 + head.Colour,
                new Rect(center.X - h * 1.4, center.Y - h * 3.05, h * 2.8, h * 2.8), a, layer, head, now);
            PutSnowmanAccessory(output, ref count, SnowArt.ScarfStart + head.Scarf * 6 + head.Colour,
                new Rect(center.X - h * 1.45, center.Y + h * 0.35, h * 2.9, h * 2.9), a, layer, head, now);
        }

        /// <summary>
        /// Brushes snow off one edge along a stroke from start by motion, split into samples
        /// substeps. Columns are gathered once into brushColumns, then each substep removes snow
        /// through TakeArea. Crests are rounded afterwards, and the removed area is released as
        /// surface bands.
        /// </summary>
        private void BrushSurfaceEdge(Edge edge, Point start, Vector motion,
            int samples, double sampleTravel, double unit, bool broad)
        {
            // The finger is a soft bump, not a rectangular shovel. Its falloff
            // is measured in the snow's own surface column, and travel is
            // divided into short substeps so wobbling needs no lucky frames.
            Point end = start + motion;
            // A broad brush has a radius of 52 unit; a fine one uses a fifth of 52 unit, with at
            // least 36 before dividing.
            double radius = broad ? 52 * unit : Math.Max(36, 52 * unit) / 5.0;
            double minX = Math.Min(start.X, end.X) - radius, maxX = Math.Max(start.X, end.X) + radius;
            if (!edge.Active(Settings) || maxX < edge.X || minX > edge.X + edge.Width
                || Math.Min(start.Y, end.Y) > edge.Y + edge.Corner + 27 * unit) return;
            // The column range covers the stroke's horizontal reach plus one column of padding on
            // each side, clamped to the snow array.
            int first = Math.Max(0, edge.Index(minX - edge.X) - 1), last = Math.Min(edge.Snow.Length - 1, edge.Index(maxX - edge.X) + 1);
            int brushCount = last - first + 1;
            // The shared buffer only grows, so it can be reused by later strokes without
            // allocating.
            if (brushColumns.Length < brushCount) brushColumns = new BrushColumn[brushCount];
            bool any = false;
            double lower = Math.Min(start.Y, end.Y) - (broad ? 24 : 6.8) * unit,
                upper = Math.Max(start.Y, end.Y) + (broad ? 30 : 10.8) * unit;
            for (int index = first; index <= last; index++)
            {
                double localX = index * edge.Spacing, x = edge.X + localX, height = edge.HeightAt(index);
                BrushColumn column = new BrushColumn { Top = edge.BaseY(localX) - height };
                column.InitialTop = column.Top;
                // A column can be brushed only if it has at least 1 of snow, its top lies in the
                // stroke's vertical band and it is visible; otherwise it stays unexposed.
                if (height >= 1 && column.Top >= lower && column.Top <= upper
                    && Visibility.Visible(edge.Id, x, column.Top))
                {
                    // Behind occluders only the snow inside the visible span
                    // can be brushed.
                    if (edge.Occluders.Length == 0)
                    {
                        column.Exposed = edge.Exposed[index];
                        column.VisibleDepth = height;
                    }
                    else
                    {
                        column.Exposed = edge.Span(localX, out double near, out double far)
                            && edge.Y + near <= column.Top + 0.01;
                        column.VisibleDepth = Math.Max(0, Math.Min(height,
                            edge.Y + far - column.Top));
                    }
                }
                brushColumns[index - first] = column;
                any |= column.Exposed;
            }
            if (!any) return;
            for (int s = 0; s < samples; s++)
            {
                // Each substep samples the midpoint of its share of the stroke: (s + 0.5) /
                // samples.
                Point center = start + motion * ((s + 0.5) / samples);
                double localX = Math.Max(0, Math.Min(edge.Width, center.X - edge.X));
                // Apart from a taskbar, a stroke below the surface's top does
                // not reach its snow.
                if (!edge.Taskbar && center.Y > edge.BaseY(localX) + 3 * unit) continue;
                if (!Visibility.Visible(edge.Id, center.X, center.Y) || !BrushTouchesRim(edge, first, last, center, unit)) continue;
                int spotFirst = Math.Max(first, edge.Index(center.X - edge.X - radius) - 1), spotLast = Math.Min(last, edge.Index(center.X - edge.X + radius) + 1);
                double vertical = (broad ? 24 : 6.8) * unit;
                for (int index = spotFirst; index <= spotLast; index++)
                {
                    BrushColumn column = brushColumns[index - first];
                    if (!column.Exposed) continue;
                    // The bump is an ellipse with u across the radius and v over the vertical
                    // reach, and profile (1 − q)² fades to zero at its rim.
                    double u = (edge.X + index * edge.Spacing - center.X) / radius;
                    // The bristle point is moved down toward the column's top by at most 4 unit,
                    // so the brush can reach snow just below the stroke.
                    double bristleY = center.Y + Math.Min(4 * unit, Math.Max(0, column.Top - center.Y));
                    double v = (column.Top - bristleY) / vertical, q = u * u + v * v;
                    if (q >= 1) continue;
                    double profile = (1 - q) * (1 - q);
                    double bristleTop = bristleY + (broad ? 22 : 3.8) * unit * (1 - u * u);
                    double need = Math.Min(column.VisibleDepth, bristleTop - column.Top);
                    if (need <= 0) continue;
                    // softness grows with the travel per sample; a travel of 4 unit at full
                    // profile removes about 63% of the depth the brush needs.
                    double softness = 1 - Math.Exp(-sampleTravel * profile / (4 * unit));
                    double width = edge.SampleWidth(index), removedDepth = need * softness * width;
                    if (removedDepth <= 1e-05) continue;
                    // TakeArea reports what it actually removed, and the column's top and visible
                    // depth follow that amount rather than the request.
                    double removed = edge.TakeArea(index, removedDepth), depth = removed / width;
                    column.Top += depth;
                    column.VisibleDepth = Math.Max(0, column.VisibleDepth - depth);
                    column.Exposed = column.VisibleDepth > 0.01; column.Removed += removed;
                    brushColumns[index - first] = column;
                }
            }
            RoundBrushCrests(edge, first, last, start, motion, radius, unit);
            var sourceBands = new System.Collections.Generic.List<SnowMaterial.SourceBand>();
            for (int index = first; index <= last; index++)
            {
                BrushColumn c = brushColumns[index - first];
                if (c.Removed <= 0) continue;
                double left = Math.Max(0, (index - 0.5) * edge.Spacing),
                    right = Math.Min(edge.Width, (index + 0.5) * edge.Spacing);
                AppendSurfaceColumn(sourceBands, edge.X + left, edge.X + right,
                    c.InitialTop, c.Removed);
            }
            // The brushed snow is released in the stroke's sideways direction.
            ReleaseSurfaceColumns(edge, sourceBands, Math.Sign(motion.X), 1);
        }

        /// <summary>
        /// Only interior columns are tested, because each needs both neighbours. Shaves are worked
        /// out in one pass and applied in a second, so every decision uses unshaved neighbours;
        /// this repeats at most twice and stops early when no column changes.
        /// </summary>
        private void RoundBrushCrests(Edge edge, int first, int last,
            Point start, Vector motion, double radius, double unit)
        {
            // The main pass can leave narrow crests between brushed columns;
            // shave them toward their neighbours in up to two passes.
            for (int iteration = 0; iteration < 2; iteration++)
            {
                bool changed = false;
                for (int index = first + 1; index < last; index++)
                {
                    BrushColumn left = brushColumns[index - first - 1], middle = brushColumns[index - first], right = brushColumns[index - first + 1];
                    if (!middle.Exposed || left.Removed + middle.Removed + right.Removed <= 0) continue;
                    // Positive gaps mean the middle column stands above a neighbour. With gaps of
                    // 2 and 4 unit, the target is max(1.68, 2.2) = 2.2 unit.
                    double leftGap = left.Top - middle.Top, rightGap = right.Top - middle.Top;
                    double peak = Math.Min(leftGap, rightGap),
                        target = Math.Max(peak - 0.32 * unit, (leftGap + rightGap) * 0.5 - 0.8 * unit);
                    if (target <= 0) continue;
                    Point at = new Point(edge.X + index * edge.Spacing, middle.Top);
                    // The column is projected onto the stroke segment, and only columns within
                    // reach of the nearest point, both across and vertically, and visible there
                    // are shaved.
                    double q = Math.Max(0, Math.Min(1, (at - start) * motion / motion.LengthSquared));
                    Point nearest = start + motion * q;
                    if (Math.Abs(at.X - nearest.X) > radius + Math.Min(2 * unit, 0.5 * edge.Spacing)
                        || Math.Abs(at.Y - nearest.Y) > 13 * unit || !Visibility.Visible(edge.Id, nearest.X, nearest.Y)) continue;
                    double shave = Math.Min(target, middle.VisibleDepth);
                    if (shave * edge.SampleWidth(index) <= 1e-05) continue;
                    brushColumns[index - first].Shave = shave;
                    changed = true;
                }
                if (!changed) return;
                for (int index = first + 1; index < last; index++)
                {
                    BrushColumn column = brushColumns[index - first];
                    if (column.Shave <= 0) continue;
                    double width = edge.SampleWidth(index), removed = edge.TakeArea(index, column.Shave * width), depth = removed / width;
                    column.Top += depth; column.VisibleDepth = Math.Max(0, column.VisibleDepth - depth); column.Removed += removed; column.Shave = 0;
                    brushColumns[index - first] = column;
                }
            }
        }
    }
}
