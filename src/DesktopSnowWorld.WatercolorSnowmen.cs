/*
 * Handles several parts of the snow scene. It tests a brush circle against the exposed crest of a
 * window edge's snow columns. It gathers surface snow bands and releases them as one material
 * parcel. It fades watercolor snowman decorations in and out on stacked balls and draws balls,
 * parts and shadows in a fixed layer order. It sizes, layers and fades falling weather particles
 * from the settings. It tracks each window's motion between frames, so that loose snow rolls and a
 * fast vertical stroke can toss or leave behind the window's snow cap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
namespace DesktopFir
{
    internal sealed partial class DesktopSnowWorld
    {

        /// <summary>
        /// Tests a circle of radius 19 units, centered 6 units above the cursor, against the crest
        /// of columns first..last; brushColumns is indexed relative to first. It checks each
        /// exposed column top, then the nearest point on the segment to the next exposed column.
        /// Only segment hits must also pass Visibility.Visible.
        /// </summary>
        private bool BrushTouchesRim(Edge edge, int first, int last, Point cursor, double unit)
        {
            double radius = 19 * unit;
            Point brush = new Point(cursor.X, cursor.Y - 6 * unit);
            // The scan covers the columns under the brush's horizontal reach plus one on each
            // side, so a segment that only partly enters the circle is still tested, clamped to
            // the given range.
            int low = Math.Max(first, edge.Index(cursor.X - edge.X - radius) - 1);
            int high = Math.Min(last, edge.Index(cursor.X - edge.X + radius) + 1);
            for (int column = low; column <= high; column++)
            {
                BrushColumn p0 = brushColumns[column - first];
                if (!p0.Exposed) continue;
                Point crest0 = new Point(edge.X + column * edge.Spacing, p0.Top);
                if ((crest0 - brush).LengthSquared <= radius * radius) return true;
                // A segment needs both ends exposed, and the last scanned column has no right
                // neighbour inside the range.
                if (column == high || !brushColumns[column + 1 - first].Exposed) continue;
                Vector span = new Vector(edge.Spacing,
                    brushColumns[column + 1 - first].Top - p0.Top);
                // Projects the brush onto the segment and clamps to [0,1] to get the closest
                // point. Example: spacing 10, equal tops, brush 4 right of crest0 gives t = 0.4.
                double t = Math.Max(0, Math.Min(1, ((brush - crest0) * span)
                    / span.LengthSquared));
                Point crest = crest0 + t * span;
                if ((crest - brush).LengthSquared <= radius * radius
                    && Visibility.Visible(edge.Id, crest.X, crest.Y))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Turns an area into a band rectangle whose height is area / width. Example: left 10,
        /// right 14, area 8 gives a 4 by 2 rect at top.
        /// </summary>
        internal void AppendSurfaceColumn(List<SnowMaterial.SourceBand> bands,
            double left, double right, double top, double area)
        {
            double width = right - left, height = area / width;
            // The negated comparison also rejects NaN; degenerate or non-finite bands are skipped
            // instead of added.
            if (!(area > 1e-7) || !Scene.IsFinite(area) || !Scene.IsFinite(left)
                || !Scene.IsFinite(right) || !Scene.IsFinite(top)
                || !Scene.IsFinite(width) || width <= 0 || !Scene.IsFinite(height)
                || height <= 0) return;
            bands.Add(new SnowMaterial.SourceBand {
                Bounds = new Rect(left, top, width, height), Area = area
            });
        }

        /// <summary>
        /// Merges the bands into one material parcel at their area-weighted centroid, sized by
        /// their combined bounding box. Example: area 2 centered at x 0 and area 6 at x 4 give x =
        /// 24 / 8 = 3.
        /// </summary>
        internal void ReleaseSurfaceColumns(Edge source, List<SnowMaterial.SourceBand> bands,
            double direction, double presentationScale = 1)
        {
            if (material == null || bands.Count == 0) return;
            double area = 0, x = 0, y = 0;
            double left = double.PositiveInfinity, right = double.NegativeInfinity;
            double top = double.PositiveInfinity, bottom = double.NegativeInfinity;
            foreach (SnowMaterial.SourceBand band in bands) {
                Rect b = band.Bounds;
                area += band.Area;
                x += (b.X + b.Width * 0.5) * band.Area;
                y += (b.Y + b.Height * 0.5) * band.Area;
                left = Math.Min(left, b.Left); right = Math.Max(right, b.Right);
                top = Math.Min(top, b.Top); bottom = Math.Max(bottom, b.Bottom);
            }
            // Guards the division by the total area; tiny or non-finite totals release nothing.
            if (!(area > 1e-5) || !Scene.IsFinite(area) || !Scene.IsFinite(x)
                || !Scene.IsFinite(y)) return;
            // Compaction is at least BallCompaction and rises when the area exceeds the parcel
            // target for this width.
            material.Add(area, new Point(x / area, y / area), direction, source.Id,
                right - left, bottom - top, true, source.Taskbar,
                Math.Max(BallCompaction,
                    area / WindowReleaseParcelTarget(right - left)),
                bands.ToArray(), presentationScale);
        }

        /// <summary>
        /// True while any ball still shows a fading decoration, or rests on a parent with the same
        /// Held state and could become a head.
        /// </summary>
        internal bool NeedsSnowmanArt
        {
            get
            {
                foreach (Ball ball in Balls)
                {
                    if (ball.DecorationAmount > 0.001 && ball.DecorationR > 0) return true;
                    Ball lower = Find(ball.Parent);
                    if (lower != null && lower.Held == ball.Held) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Keeps an existing kit. It inherits the lower ball's kit when that ball's decoration
        /// belongs to its current parent. Otherwise it picks uniformly among kits whose bit in
        /// usedWatercolorKits is clear and marks it. When every kit is used, it picks any kit
        /// without marking.
        /// </summary>
        private void ChooseWatercolorKit(Ball head, Ball lower)
        {
            if (head.KitId >= 0) return;
            if (lower.KitId >= 0 && lower.Parent != 0 && lower.DecorationParent == lower.Parent) { head.KitId = lower.KitId; return; }
            int available = 0;
            for (int i = 0; i < watercolorKits.Length; i++) if ((usedWatercolorKits & (1 << i)) == 0) available++;
            if (available == 0) { head.KitId = random.Next(watercolorKits.Length); return; }
            // Example: four kits and mask 0101 leave kits 1 and 3 free; wanted = 1 counts down
            // past kit 1 and selects kit 3.
            int wanted = random.Next(available);
            for (int i = 0; i < watercolorKits.Length; i++) if ((usedWatercolorKits & (1 << i)) == 0) { if (wanted-- == 0) { head.KitId = i; usedWatercolorKits |= 1 << i; return; } }
        }
        /// <summary>
        /// Updates each head's decoration fade, then emits sprites in passes that set the stacking
        /// order. The order is arms, plain balls from the bottom up with their shadows, buttons,
        /// head balls with their shadows, face and hat, then scarves. Each group's sprite range is
        /// tagged with its ball's support.
        /// </summary>
        private void DrawWatercolorBalls(Sprite[] output, ref int n, double now)
        {
            // Done in its own pass, so every ball has this frame's predicted center and a cleared
            // head angle before any head is prepared.
            foreach (Ball ball in Balls) {
                ball.RenderPosition = PredictedBallCenter(ball);
                ball.RenderHeadAngle = null;
            }
            foreach (Ball head in Balls)
            {
                Ball lower = Find(head.Parent);
                // A ball is a head only when it sits on a ball with the same Held state and no
                // ball sits on it.
                bool desired = lower != null && head.Held == lower.Held;
                if (desired) foreach (Ball p in Balls) if (p.Parent == head.Id) { desired = false; break; }
                // Elapsed time is clamped to [0, 0.12] and is zero on the first frame. The fade
                // step is capped at 0.05 s. Fading in from 0 takes about 1 / 1.3 ≈ 0.77 s; fading
                // out takes about 0.29 s.
                double elapsed = head.DecorationStamp > 0 ? Math.Max(0, Math.Min(0.12, now - head.DecorationStamp)) : 0;
                double advance = Math.Min(0.05, elapsed);
                head.DecorationStamp = now;
                // Settled means held, or moving slower than 30 units per second, measured as |Vx|
                // + |Vy|.
                bool settled = desired && (head.Held || Math.Abs(head.Vx) + Math.Abs(head.Vy) < 30 * Unit());
                if (desired) ChooseWatercolorKit(head, lower);
                head.DecorationAmount = Math.Max(0, Math.Min(1, head.DecorationAmount + advance * (desired ? 1.3 : -3.5)));
                // While desired, the decoration copies the lower ball's position and radius. After
                // that, the stored values let the decoration fade out where it was.
                if (desired) { head.DecorationParent = lower.Id; head.DecorationX = lower.X; head.DecorationY = lower.Y; head.DecorationR = lower.R; }
                // Stays true during the fade-out, so a detached head keeps being prepared and
                // drawn as a head until its amount reaches about zero.
                head.WatercolorHead = desired || (head.DecorationAmount > 0.001 && head.DecorationR > 0);
                if (head.WatercolorHead) PrepareLiveSnowman(head, desired, settled, elapsed);
            }
            // Rebuilt every frame, so lower balls come before the balls resting on them.
            watercolorBallOrder.Clear();
            foreach (Ball b in Balls) OrderWatercolorBall(b, 0);
            foreach (Ball b in Balls) {
                int first = n;
                WatercolorPart(output, ref n, b, now, 0);
                TagSupport(output, first, n, TransportSupport(b));
            }
            // Plain balls are drawn before the button pass and heads after it.
            foreach (Ball b in watercolorBallOrder) if (!b.WatercolorHead) {
                int first = n;
                WatercolorBall(output, ref n, b); WatercolorShadows(output, ref n, b);
                TagSupport(output, first, n, TransportSupport(b));
            }
            foreach (Ball b in Balls) {
                int first = n;
                WatercolorPart(output, ref n, b, now, 1);
                TagSupport(output, first, n, TransportSupport(b));
            }
            foreach (Ball b in watercolorBallOrder) if (b.WatercolorHead) {
                int first = n;
                WatercolorBall(output, ref n, b); WatercolorShadows(output, ref n, b);
                TagSupport(output, first, n, TransportSupport(b));
            }
            foreach (Ball b in Balls) {
                int first = n;
                WatercolorPart(output, ref n, b, now, 2);
                TagSupport(output, first, n, TransportSupport(b));
            }
            foreach (Ball b in Balls) {
                int first = n;
                WatercolorPart(output, ref n, b, now, 3);
                TagSupport(output, first, n, TransportSupport(b));
            }
        }
        /// <summary>
        /// Adds the parent chain first, so a ball is listed after everything beneath it. Recursion
        /// stops at BallLimit and skips a self-parent. The second Contains check covers a ball
        /// added during its own recursion through a cycle.
        /// </summary>
        private void OrderWatercolorBall(Ball ball, int depth)
        {
            if (watercolorBallOrder.Contains(ball)) return;
            if (depth < BallLimit) {
                Ball lower = Find(ball.Parent);
                if (lower != null && !ReferenceEquals(lower, ball))
                    OrderWatercolorBall(lower, depth + 1);
            }
            if (!watercolorBallOrder.Contains(ball)) watercolorBallOrder.Add(ball);
        }
        /// <summary>
        /// For each decorated head with a live chain of at least two balls and a kit below 4, it
        /// draws shadows on receiver when the receiver is in the chain past index 0. The mask
        /// reuses the receiver's ball art, bounds and angle, so each shadow is clipped to that
        /// ball.
        /// </summary>
        private void WatercolorShadows(Sprite[] output, ref int n, Ball receiver)
        {
            foreach (Ball head in Balls) { LiveSnowmanFrame live = head.Live;
                if (live == null || live.Chain.Count < 2 || head.DecorationAmount <= 0.001 || head.KitId < 0 || head.KitId >= 4) continue;
                int support = live.Chain.IndexOf(receiver);
                if (support < 1) continue;
                if (receiver.ShadowMask == null) receiver.ShadowMask = new SnowSpriteMask();
                SnowSpriteMask supportMask = receiver.ShadowMask;
                Point receiverCenter = RenderCenter(receiver);
                supportMask.Art = receiver.WatercolorHead || receiver.R < 22 * Unit() ? SnowArt.RoundBall : SnowArt.Ball;
                supportMask.Bounds = new Rect(receiverCenter.X - receiver.R, receiverCenter.Y - receiver.R, receiver.R * 2, receiver.R * 2);
                supportMask.Angle = receiver.RenderHeadAngle ?? receiver.Angle;
                // Smoothstep of the decoration amount, 3a² − 2a³. Example: a = 0.25 gives 0.15625,
                // and a = 0.5 gives 0.5.
                float sa = (float)(head.DecorationAmount * head.DecorationAmount * (3 - 2 * head.DecorationAmount));
                // The scarf shadow falls only on the last ball in the chain.
                if (support == live.Chain.Count - 1) {
                    // unit scales the shadow art so that its nominal ScarfShadowWidth matches the
                    // scarf's drawn width. The 54/56 factor matches the scarf size in
                    // WatercolorPart.
                    double scarfWidth = head.R * 54 / 56 * watercolorKits[head.KitId].ScarfWidth, unit = scarfWidth / SnowArt.ScarfShadowWidth;
                    double top = Math.Max(1, (int)Math.Round(SnowArt.ScarfShadowWidth * SnowArt.WatercolorAspect(head.KitId, SnowArt.WatercolorScarf))) + SnowArt.ScarfShadowPadding * 2;
                    Rect scarf = new Rect(live.Head.X + head.R * 54 / 56 * watercolorKits[head.KitId].ScarfLeft - SnowArt.ScarfShadowPadding * unit + head.R * 0.06,
                        live.Head.Y + head.R * 54 / 56 * watercolorKits[head.KitId].ScarfTop - SnowArt.ScarfShadowPadding * unit + head.R * 1.2, (SnowArt.ScarfShadowWidth + SnowArt.ScarfShadowPadding * 2) * unit, top * unit);
                    // Sprites are written only while output has room; extra ones are dropped.
                    if (n < output.Length) output[n++] = new Sprite { Art = SnowArt.ScarfShadowStart + head.KitId, Bounds = scarf, Alpha = sa, Layer = receiver.Layer, Mask = supportMask };
                }
                Ball lower = live.Chain[support - 1]; Point lowerCenter = RenderCenter(lower);
                // Coincident centers give no direction, so the contact shadow is skipped instead
                // of normalizing a zero vector.
                Vector axis = lowerCenter - receiverCenter; if (axis.Length < 0.001) continue; axis.Normalize();
                // The pose maps local x onto lateral and local y onto normal, with shadowCenter as
                // the origin, so the rect spans length across the axis and width along it.
                Vector normal = -axis, lateral = new Vector(-axis.Y, axis.X);
                // Example: radii 20 and 30 give neck 20, length 20.8 and width 18.4.
                double neck = Math.Min(receiver.R, lower.R), length = neck * 1.04, width = neck * 0.92;
                Point lowerSurface = lowerCenter - axis * (lower.R * 54 / 56);
                // Starts at the point of the lower ball's surface that faces the receiver, then
                // moves 0.1 neck further toward the receiver.
                Point shadowCenter = lowerSurface + normal * (neck * 0.1);
                if (n < output.Length) output[n++] = new Sprite { Art = SnowArt.ContactShadow,
                    Bounds = new Rect(-length, -width, length * 2, width * 2), Alpha = sa,
                    Layer = receiver.Layer, Pose = new Matrix(lateral.X, lateral.Y, normal.X, normal.Y,
                        shadowCenter.X, shadowCenter.Y), Mask = supportMask };
            }
        }
        /// <summary>
        /// Heads and balls under 22 units use RoundBall art, matching the mask art chosen in
        /// WatercolorShadows.
        /// </summary>
        private void WatercolorBall(Sprite[] output, ref int n, Ball b)
        {
            Point center = RenderCenter(b); Put(output, ref n, b.WatercolorHead || b.R < 22 * Unit() ? SnowArt.RoundBall : SnowArt.Ball,
                new Rect(center.X - b.R, center.Y - b.R, b.R * 2, b.R * 2), 1, b.RenderHeadAngle ?? b.Angle, b.Layer);
        }
        /// <summary>
        /// Draws one group of the head's kit parts per phase: 0 draws arms on the body, 1 draws
        /// three buttons, 2 draws eyes, carrot, mouth dots and hat, and 3 draws the scarf. Sprite
        /// ids are WatercolorStart + kit × WatercolorStride + part. It does nothing once the head
        /// has faded out or has no live frame.
        /// </summary>
        private void WatercolorPart(Sprite[] output, ref int n, Ball head, double now, int phase)
        {
            if (head.DecorationAmount <= 0.001 || head.DecorationR <= 0) return;
            int kit = head.KitId; if (kit < 0 || kit >= watercolorKits.Length) return;
            WatercolorKit k = watercolorKits[kit]; int first = SnowArt.WatercolorStart + kit * SnowArt.WatercolorStride;
            float alpha = (float)(head.DecorationAmount * head.DecorationAmount * (3 - 2 * head.DecorationAmount));
            LiveSnowmanFrame frame = head.Live; if (frame == null) return;
            SnowmanGazeMotion motion = frame.Motion; double body = frame.BodyRadius, lowerX = frame.Lower.X,
                lowerY = frame.Lower.Y, R = head.R, headX = frame.Head.X, headY = frame.Head.Y;
            if (phase == 0) {
                for (int arm = 0; arm < 2; arm++) {
                    int part = arm == 0 ? SnowArt.WatercolorArmLeft : SnowArt.WatercolorArmRight; double armW = body * k.ArmWidth, armH = armW * SnowArt.WatercolorAspect(kit, part);
                    double attachX = body * 54 / 56, attachY = body * k.ArmY;
                    // Places the attachment on a circle of radius attachX at height attachY, with
                    // the sign picking the side; Max keeps the root real. Example: attachX 54 and
                    // attachY 18 give x ≈ 50.9. Both coordinates are then pulled in to 82%.
                    double localX = (arm == 0 ? -1 : 1) * Math.Sqrt(Math.Max(0, attachX * attachX - attachY * attachY));
                    localX *= 0.82; attachY *= 0.82;
                    Matrix bodyTransform = Matrix.Identity; bodyTransform.Rotate(frame.BodyAngle);
                    Point attachment = bodyTransform.Transform(new Point(localX, attachY));
                    attachment.Offset(lowerX, lowerY);
                    double angle = (arm == 0 ? motion.LeftArm : motion.RightArm) + motion.ArmTremor(arm);
                    // WPF Matrix calls append in order. The art's built-in arm angle is undone
                    // first, then the animated angle and tremor are applied, then the arm moves to
                    // the attachment. The rect offsets by the kit's pivot fractions, so that pivot
                    // lands on the attachment.
                    Matrix pose = Matrix.Identity; pose.Rotate(-SnowArt.WatercolorArmAngle(kit, arm));
                    pose.Rotate(angle); pose.Translate(attachment.X, attachment.Y);
                    PutPose(output, ref n, first + part, new Rect(-armW * (arm == 0 ? k.LeftX : k.RightX),
                        -armH * (arm == 0 ? k.LeftY : k.RightY), armW, armH), alpha, head.Layer, pose);
                }
            } else if (phase == 1) for (int i = 0; i < 3; i++) {
                // Buttons sit 0.42 body apart, starting 0.22 body above the lower center. Example:
                // body 40 gives width 8 and centers at −8.8, +8 and +24.8 from lowerY. They rotate
                // about the lower center with the body and shift sideways with gaze.
                double buttonWidth = body * 0.20, y = lowerY - body * 0.22 + i * body * 0.42 - buttonWidth / 2;
                Matrix trunk = Matrix.Identity; trunk.RotateAt(frame.BodyAngle, lowerX, lowerY);
                PutPose(output, ref n, first + SnowArt.WatercolorButton1 + i,
                    new Rect(lowerX + body * 0.12 - buttonWidth / 2 + motion.GazeX * motion.Reach * 0.8, y, buttonWidth,
                        buttonWidth * SnowArt.WatercolorAspect(kit, SnowArt.WatercolorButton1 + i)), alpha, head.Layer, trunk);
            } else {
                double scarf = R * 54 / 56, scarfWidth = scarf * k.ScarfWidth;
                if (phase == 3) {
                    WatercolorSprite(output, ref n, kit, SnowArt.WatercolorScarf, headX + scarf * k.ScarfLeft,
                        headY + scarf * k.ScarfTop, scarfWidth, alpha, head.Layer, frame.LandingRockAngle);
                    return;
                }
                // Blinks repeat every 5.7 s and last 0.14 s. Scale forms a V from 1 down to 0.1 at
                // 0.07 s. Example: a cycle of 0.035 gives 0.1 + 0.9 × 0.5 = 0.55. There is no
                // blink with animation off or during the first 0.14 s.
                double blinkCycle = (motion.Clock + motion.BlinkPhase) % 5.7;
                double blink = Settings.SnowmanAnimationEnabled && motion.Clock >= 0.14 &&
                    blinkCycle < 0.14 ? 0.1 + 0.9 * Math.Abs(blinkCycle / 0.07 - 1) : 1;
                for (int eye = 0; eye < 2; eye++) {
                    int part = eye == 0 ? SnowArt.WatercolorEyeLeft : SnowArt.WatercolorEyeRight;
                    // The eye on the side the gaze points toward narrows by up to 12%.
                    double eyeW = R * 0.18 * (1 - 0.12 * Math.Max(0, eye == 0 ? motion.GazeX : -motion.GazeX));
                    double eyeH = R * 0.18 * SnowArt.WatercolorAspect(kit, part),
                        scale = blink * (1 - 0.14 * motion.Effort);
                    double eyeX = headX + R * (eye == 0 ? -0.38 : 0.18) + motion.GazeX * R * 0.055 - eyeW * 0.25;
                    // Offsets y so that a squashed eye stays vertically centered on its unsquashed
                    // position.
                    double eyeY = headY - R * 0.16 - frame.FaceLift + motion.GazeY * R * 0.035 +
                        eyeH * (1 - scale) / 2 - eyeH * scale * 0.25;
                    // The enlargement comes after x and y are computed, so each eye grows from its
                    // computed top-left corner.
                    eyeW *= 1.5; eyeH *= 1.5;
                    PutPose(output, ref n, first + part, new Rect(eyeX, eyeY, eyeW, eyeH * scale),
                        alpha, head.Layer, frame.HeadTransform);
                }
                double carrotW = R * k.CarrotWidth, carrotH = carrotW * SnowArt.WatercolorAspect(kit, SnowArt.WatercolorCarrot);
                Point nose = SnowArt.WatercolorNosePivot(kit);
                Matrix carrot = Matrix.Identity;
                // Appended order: pitch about the art's pivot, horizontal stretch, move to the
                // nose base, then the head transform.
                carrot.Rotate(frame.NosePitch); carrot.Scale(frame.NoseScaleX, 1);
                carrot.Translate(frame.NoseBase.X, frame.NoseBase.Y);
                carrot.Append(frame.HeadTransform);
                PutPose(output, ref n, first + SnowArt.WatercolorCarrot, new Rect(-carrotW * nose.X, -carrotH * nose.Y,
                    carrotW, carrotH), alpha, head.Layer, carrot);
                // Five dots scaled by R / 21, spaced 4.1 apart, with the middle one lowest.
                // Example: R = 21 puts them at x −8.2..8.2 and y offsets 9, 11.4, 12.2, 11.4, 9.
                for (int i = 0; i < 5; i++) {
                    double scale = R / 21, u = (i - 2) * 4.1 * scale,
                        centerX = headX + u, centerY = headY + (9 + 3.2 * (1 - Math.Pow((i - 2) / 2.0, 2))) * scale;
                    double radiusX = 1.7 * scale, radiusY = radiusX * SnowArt.WatercolorAspect(kit, 7);
                    PutPose(output, ref n, first + 7, new Rect(centerX - radiusX,
                        centerY - frame.FaceLift - radiusY * 0.5, radiusX * 2, radiusY * 2), alpha, head.Layer,
                        frame.HeadTransform);
                }
                double hatW = R * k.HatWidth, hatH = hatW * SnowArt.WatercolorAspect(kit, SnowArt.WatercolorHat);
                double hatY = headY + R * k.HatTarget - frame.FaceLift;
                // Scales vertically about (headX, hatY), so the point at hatY stays fixed while
                // the hat stretches, before the head transform is applied.
                Matrix hat = Matrix.Identity; hat.ScaleAt(1, frame.HatScaleY, headX, hatY);
                hat.Append(frame.HeadTransform);
                PutPose(output, ref n, first, new Rect(headX - hatW * k.HatX, hatY - hatH * k.HatY,
                    hatW, hatH), alpha, head.Layer, hat);
            }
        }
        /// <summary>
        /// Height comes from the part's aspect. A nonzero rock rotates the sprite about its
        /// top-center; otherwise it is drawn unrotated.
        /// </summary>
        private void WatercolorSprite(Sprite[] output, ref int n, int kit, int part, double x, double y, double width, float alpha, long layer, double rock = 0)
        {
            Rect bounds = new Rect(x, y, width, width * SnowArt.WatercolorAspect(kit, part));
            if (Math.Abs(rock) > 1e-8) {
                Matrix rotation = Matrix.Identity;
                rotation.RotateAt(rock, x + width * 0.5, y);
                PutPose(output, ref n, SnowArt.WatercolorStart + kit * SnowArt.WatercolorStride + part, bounds, alpha, layer, rotation); return;
            }
            Put(output, ref n, SnowArt.WatercolorStart + kit * SnowArt.WatercolorStride + part, bounds, alpha, 0, layer);
        }
        /// <summary>
        /// Clamps density to [0, MaximumSnowIntensity]; NaN or infinite density gives no snow.
        /// </summary>
        internal static double WeatherIntensity(DesktopSnowSettings settings)
        {
            if (!Scene.IsFinite(settings.Density)) return 0;
            return Math.Max(0, Math.Min(DesktopSnowSettings.MaximumSnowIntensity, settings.Density));
        }
        internal static int WeatherLayers(DesktopSnowSettings settings)
        {
            return Math.Max(1, Math.Min(4, settings.SnowLayers));
        }
        /// <summary>
        /// Mid is always on, near appears from two layers, and far from three; giant flakes need
        /// four (see UpdateWeatherPresentation).
        /// </summary>
        internal static double WeatherLayerWeight(int layers, int physicalLayer)
        {
            switch (physicalLayer) {
            case Layers.Near: return layers >= 2 ? 1 : 0;
            case Layers.Mid: return 1;
            case Layers.Far: return layers >= 3 ? 1 : 0;
            default: return 0;
            }
        }
        /// <summary>
        /// Budget is clamped to [0, BaseWeatherCapacity] and multiplied by intensity only above 1.
        /// Example: budget 500 at intensity 2.5 gives 1250.
        /// </summary>
        private int WeatherLimit()
        {
            return (int)Math.Ceiling(Math.Max(0, Math.Min(BaseWeatherCapacity, Budget))
                * Math.Max(1, WeatherIntensity(Settings)));
        }
        /// <summary>
        /// Below intensity 1 the target is a fraction of the limit. Example: limit 500 at 0.4 gives
        /// 200; above 1 it equals the limit.
        /// </summary>
        private int WeatherTarget()
        {
            if (!Settings.FallingEnabled) return 0;
            return (int)Math.Ceiling(WeatherLimit() * Math.Min(1, WeatherIntensity(Settings)));
        }
        internal int ParticleCapacity { get { return grains.Length; } }
        /// <summary>
        /// Grows to at least double the current size, capped at MaximumWeatherParticles plus the
        /// powder reserve. The array never shrinks.
        /// </summary>
        private void EnsureWeatherCapacity()
        {
            int want = WeatherLimit() + PowderReserve;
            if (want > grains.Length) Array.Resize(ref grains,
                Math.Min(MaximumWeatherParticles + PowderReserve, Math.Max(want, grains.Length * 2)));
        }
        /// <summary>
        /// Up to intensity 1 the three layers are equally likely. Above it, over = (i − 1) / i
        /// moves weight from the even split toward fixed shares. Example: at intensity 2, over is
        /// 0.5 and far ≈ 0.217; near takes whatever far and mid leave.
        /// </summary>
        private int SelectWeatherLayer()
        {
            double intensity = WeatherIntensity(Settings);
            if (intensity <= 1) return random.Next(3);
            double over = (intensity - 1) / intensity;
            double r = random.NextDouble(), far = (1 - over) / 3 + over * 0.1;
            double mid = (1 - over) / 3 + over * WindowLandingYield;
            return r < far ? Layers.Far : r < far + mid ? Layers.Mid : Layers.Near;
        }
        /// <summary>
        /// Only near flakes can be giant. Up to intensity 1 every twelfth near flake is giant,
        /// counted by a serial. Above 1 it is random, with probability rising toward one third.
        /// Example: intensity 2 gives about 0.208.
        /// </summary>
        private bool SelectGiantFlake(int layer)
        {
            if (layer != Layers.Near) return false;
            double intensity = WeatherIntensity(Settings);
            if (intensity <= 1) return (nearWeatherSerial = nearWeatherSerial + 1) % 12 == 0;
            double over = (intensity - 1) / intensity; return random.NextDouble() < (1 - over) / 12 + over / 3;
        }
        private int WeatherCount()
        {
            int n = 0;
            // Powder grains share the array but are not weather.
            for (int i = 0; i < Count; i++) if (!grains[i].Powder) n++;
            return n;
        }
        /// <summary>
        /// Steps toward target by at most delta, without overshooting.
        /// </summary>
        private static double MoveWeatherWeight(double current, double target,
            double delta)
        {
            return current < target ? Math.Min(target, current + delta)
                : Math.Max(target, current - delta);
        }
        /// <summary>
        /// The first call snaps the layer weights to their targets. Later calls fade them by dt /
        /// WeatherLayerFadeSeconds per frame, with negative dt treated as zero.
        /// </summary>
        private void UpdateWeatherPresentation(double dt)
        {
            int layers = WeatherLayers(Settings);
            double far = WeatherLayerWeight(layers, Layers.Far);
            double near = WeatherLayerWeight(layers, Layers.Near);
            double giant = layers == 4 ? 1 : 0;
            if (!weatherPresentationReady) {
                weatherFarWeight = far;
                weatherNearWeight = near;
                weatherGiantWeight = giant;
                weatherPresentationReady = true;
                return;
            }
            double maximumChange = Math.Max(0, dt) / WeatherLayerFadeSeconds;
            weatherFarWeight = MoveWeatherWeight(weatherFarWeight, far, maximumChange);
            weatherNearWeight = MoveWeatherWeight(weatherNearWeight, near, maximumChange);
            weatherGiantWeight = MoveWeatherWeight(weatherGiantWeight, giant,
                maximumChange);
        }
        private double WeatherVisibility(int physicalLayer)
        {
            switch (physicalLayer) {
            case Layers.Mid: return 1;
            case Layers.Far: return weatherFarWeight;
            // Near and any unlisted layer value use the near weight.
            default: return weatherNearWeight;
            }
        }
        /// <summary>
        /// A stroke counts when its direction matches and it has moved at least 4 units up or 8
        /// down at a directed speed of 87 up or 165 down. Example: with unit 1, an upward stroke
        /// needs CapSpeed ≤ −87.
        /// </summary>
        private static bool LooseWindowStroke(WindowMotion motion, double unit, bool upward)
        {
            int direction = upward ? -1 : 1;
            return motion.CapDirection == direction
                && motion.CapTravel >= (upward ? 4 : 8) * unit
                && direction * motion.CapSpeed >= (upward ? 87 : 165) * unit;
        }
        /// <summary>
        /// LooseCoast takes the carry speed only on the frame movement stops. dt must be positive
        /// when moving; the caller passes moving only for tracked, elapsed &gt; 0 samples.
        /// </summary>
        private void TrackLooseRoll(WindowMotion motion, double dx, double dt, bool moving)
        {
            motion.LooseCoast = !moving && motion.LooseMoving ? motion.LooseCarrySpeed : 0;
            motion.LooseMoving = moving;
            motion.LooseRoll = motion.LooseExitSpeed = 0;
            if (!moving) { motion.LooseSpeed = motion.LooseCarrySpeed = 0; return; }
            double instantaneous = dx / dt;
            // Low-pass filters the horizontal speed with a 0.035 s time constant.
            motion.LooseSpeed += (instantaneous - motion.LooseSpeed)
                * (1 - Math.Exp(-dt / 0.035));
            double speed = Math.Abs(motion.LooseSpeed) / Unit();
            // The carry fraction is zero up to 30 units per second and rises toward 1. Example:
            // 280 gives 250 / 500 = 0.5.
            double carry = Math.Max(0, (speed - 30) / (speed + 220));
            double target = 0.3 * carry * instantaneous;
            double alpha = 1 - Math.Exp(-dt / 0.105);
            // The exact distance covered by a speed easing exponentially from LooseCarrySpeed
            // toward target with τ = 0.105 over dt.
            double advanced = target * dt + (motion.LooseCarrySpeed - target)
                * 0.105 * alpha;
            motion.LooseCarrySpeed += (target - motion.LooseCarrySpeed) * alpha;
            motion.LooseRoll = advanced - 0.98 * carry * dx;
            motion.LooseExitSpeed = (1 - 0.98 * carry) * instantaneous
                + motion.LooseCarrySpeed;
        }
        /// <summary>
        /// Columns are width over 14 units, capped at 72, times the amount clamped to [0, 1.5]; the
        /// result is kept in [8, 96]. Example: width 700 at unit 1 with amount 1 gives 50. A
        /// non-finite amount counts as 1.
        /// </summary>
        private double WindowReleaseParcelTarget(double width)
        {
            double amount = Settings.WindowSnowParticleAmount;
            if (!Scene.IsFinite(amount)) amount = 1;
            double columns = Math.Min(72, width / (14 * Unit()));
            return Math.Max(8, Math.Min(96, columns * Math.Max(0, Math.Min(1.5, amount))));
        }
        /// <summary>
        /// Keeps one motion record per window id. A new id only stores a baseline sample. Once the
        /// table holds more than 256 records, entries idle for over 15 s are pruned before another
        /// is added. Taskbars and non-finite times are ignored.
        /// </summary>
        private void TrackWindowMotion(Edge old, Edge edge, double now, bool userMovingWindow)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || edge.Taskbar) return;
            WindowMotion motion;
            if (!windowMotion.TryGetValue(edge.Id, out motion)) {
                if (windowMotion.Count > 256) {
                    List<long> stale = new List<long>();
                    foreach (KeyValuePair<long, WindowMotion> entry in windowMotion)
                        if (now - entry.Value.Time > 15) stale.Add(entry.Key);
                    foreach (long id in stale) windowMotion.Remove(id);
                }
                windowMotion[edge.Id] = new WindowMotion { X = edge.X, Y = edge.Y, Time = now };
                return;
            }
            double elapsed = now - motion.Time;
            double dx = edge.X - motion.X, dy = edge.Y - motion.Y;
            // The negated comparison makes a NaN height count as a resize.
            bool resized = old != null && (edge.Width != old.Width || !(edge.Height == old.Height));
            // A repeat call at the same instant with no movement during a drag clears this frame's
            // roll and coast and keeps the stored sample.
            if (!resized && elapsed == 0 && dx == 0 && dy == 0 && userMovingWindow && motion.LooseMoving) {
                motion.LooseRoll = motion.LooseCoast = 0;
                return;
            }
            // Clamping elapsed to [0.008, 0.1] bounds velocities. Example: dy 3 over 0.002 s is
            // computed with 0.008 and gives 375 per second.
            double step = Math.Max(0.008, Math.Min(0.1, elapsed));
            double velocityY = dy / step, velocityX = dx / step;
            bool tracked = old != null && !edge.Reset && !edge.Suppressed && !resized
                && elapsed > 0 && elapsed < 2;
            bool active = tracked && edge.Active(Settings);
            // Pushes snow off the window's side on horizontal moves over a quarter unit.
            if (active && userMovingWindow && material != null && Math.Abs(dx) > 0.25)
                material.PushWindowSide(old, edge, step);
            // Dragging also requires the previous edge to sit where the stored sample is, and the
            // size and snow column count to be unchanged.
            bool dragging = tracked && userMovingWindow && elapsed <= 0.14 && !SnowmanAnimationPaused
                && Math.Abs(old.X - motion.X) < 0.01 && Math.Abs(old.Y - motion.Y) < 0.01
                && Math.Abs(edge.Width - old.Width) < 0.001 && Math.Abs(edge.Height - old.Height) < 0.001
                && edge.Snow.Length == old.Snow.Length;
            TrackLooseRoll(motion, dx, elapsed, dragging);
            if (resized) motion.LooseCoast = 0;
            // Stroke state resets when tracking or user movement stops, or when no cap movement
            // has happened for 0.18 s. This also re-arms CapReleased.
            if (!tracked || !userMovingWindow || now - motion.LastCapMove > 0.18) {
                motion.CapReleased = false;
                motion.CapDirection = 0;
                motion.CapTravel = 0;
                motion.CapSpeed = 0;
            }
            if (dragging)
                motion.CapSpeed += (dy / elapsed - motion.CapSpeed) * (1 - Math.Exp(-elapsed / 0.035));
            if (dragging && (dx != 0 || dy != 0)) {
                motion.LastCapMove = now;
                double travel = Math.Abs(dy);
                // Strokes whose vertical speed is under 80% of the horizontal loose speed are
                // ignored.
                if (Math.Abs(motion.CapSpeed) < Math.Abs(motion.LooseSpeed) * 0.8) {
                    motion.CapDirection = 0;
                    motion.CapTravel = 0;
                } else if (travel > 0) {
                    int direction = Math.Sign(dy);
                    if (direction != motion.CapDirection) {
                        motion.CapTravel = 0;
                        motion.CapDirection = direction;
                    }
                    motion.CapTravel += travel;
                    bool upward = dy < 0;
                    double unit = Unit();
                    // At most one toss or leave-behind per stroke, guarded by CapReleased.
                    if (!motion.CapReleased && LooseWindowStroke(motion, unit, upward)
                        && edge.Active(Settings) && material != null && edge.Area > 1) {
                        if (upward) TossCap(edge, dx / elapsed, motion.CapSpeed);
                        else LeaveLoweredCapBehind(old, edge);
                        motion.CapReleased = true;
                    }
                }
            }
            motion.SingleVelocityValid = active && userMovingWindow && elapsed <= 0.1 && !SnowmanAnimationPaused;
            // A single-stroke measurement resets when it becomes invalid, when the move is under
            // 0.25, or when the stroke is over 0.22 s old.
            if (!motion.SingleVelocityValid || Math.Abs(dy) < 0.25 || now - motion.SingleStarted > 0.22) {
                motion.SingleDirection = 0;
                motion.SingleTravel = 0;
            }
            if (motion.SingleVelocityValid && Math.Abs(dy) >= 0.25) {
                int direction = Math.Sign(dy);
                if (direction != motion.SingleDirection) {
                    // The stroke start is the previous sample's time.
                    motion.SingleStarted = motion.Time;
                    motion.SingleTravel = 0;
                    motion.SingleDirection = direction;
                }
                motion.SingleTravel += Math.Abs(dy);
            }
            // Velocities are published only while the single-stroke measurement is valid, and they
            // use the clamped step.
            motion.VelocityY = motion.SingleVelocityValid ? velocityY : 0;
            motion.VelocityX = motion.SingleVelocityValid ? velocityX : 0;
            // The sample is stored last, so the next call measures against this frame.
            motion.X = edge.X;
            motion.Y = edge.Y;
            motion.Time = now;
        }
    }
}
