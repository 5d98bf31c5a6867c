/*
 * Simulates falling snow across a set of screens, plus the snow caps that pile up on window edges
 * and the taskbar. SetScreens builds the combined extent and a SnowMaterial. SetEdges reconciles
 * each new edge list against the current Edges: it carries cover over, discards it on major
 * changes, parks caps of windows that still live, and releases cover from closed ones. Step
 * accumulates cover, emits flakes from a fractional budget, moves grains, steps the material with
 * LandMaterial as its landing callback, and runs three ball substeps. Release hands loose area to
 * the material, which settles it on the nearest visible ledge through LandMaterial.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DesktopFir
{
    internal sealed partial class DesktopSnowWorld
    {
        /// <summary>
        /// Share of a landing sample's area kept on a window ledge when the material does not keep
        /// the whole area. The rest goes to DispersedMaterial. FlakeDrawSize also uses it as the
        /// per-layer slope of the small size in mode 1.
        /// </summary>
        internal const double WindowLandingYield = 0.4;
        internal const int BallLimit = 200;
        private const double BallCompaction = 18.0;
        // Fastest accepted storms reveal this many flakes each second.
        internal const double MaximumWeatherRate = 212.0;
        /// <summary>
        /// The initial capacity is 3825 + 350 = 4175 grains. The maximum weather count, 19125, is
        /// five times this base.
        /// </summary>
        internal const int BaseWeatherCapacity = 3825;
        internal const int PowderReserve = 350;
        internal const int InitialParticleCapacity = BaseWeatherCapacity + PowderReserve;
        internal const int MaximumWeatherParticles = 19125;
        /// <summary>
        /// ParallaxFactor also returns this value as the speed factor of far layer 0.
        /// </summary>
        internal const double WeatherLayerFadeSeconds = 0.35;
        private const double WindowTossFraction = 0.7;
        private int splatCount;
        internal bool WatercolorSnowmen;
        internal int Count;
        /// <summary>
        /// Fractional count of flakes owed. Step adds rate × dt and makes one emission attempt per
        /// whole unit. For example, 212/s × 0.016 s = 3.392 gives three attempts and carries 0.392.
        /// </summary>
        private double emission;
        private Rect extent;
        private SnowMaterial material;
        /// <summary>
        /// Time since the last cover accumulation. It only advances while ClearingCover is false.
        /// </summary>
        private double coverTime;
        private double coverClearUntil;
        private double coverClearRemaining;
        /// <summary>
        /// Running total of cover area thrown away by resets, capacity trims, depth reductions and
        /// expired hidden caps.
        /// </summary>
        internal double DiscardedCover;
        /// <summary>
        /// Area lost when a material sample lands on a window ledge with less than full yield.
        /// </summary>
        internal double DispersedMaterial;
        private double presentationPauseStarted;
        private double presentationPauseTotal;
        private int usedWatercolorKits;
        internal double WeatherPredictionSeconds;
        private double weatherFarWeight;
        private double weatherNearWeight;
        private double weatherGiantWeight;
        private bool weatherPresentationReady;
        private int nearWeatherSerial;
        internal Point? SnowmanCursor;
        internal bool SnowmanAnimationPaused;
        /// <summary>
        /// Adds loose snow area at a point to the material, under the layer's normalized
        /// visibility. Nothing happens without a material or when area is at most 0.00001.
        /// </summary>
        internal void Release(
            double x,
            double y,
            double area,
            double direction,
            long layer = 0,
            double width = 0.0,
            double height = 0.0,
            bool brushed = false,
            bool fullDeposit = false)
        {
            if (material != null && area > 0.00001)
            {
                // Finds the supporting edge only to force a full deposit on taskbar edges. An
                // unknown layer id gives null and leaves fullDeposit as passed in.
                Edge support = Edges.Find(e => e.Id == layer);
                material.Add(
                    area,
                    new Point(x, y),
                    direction,
                    Visibility.Normalize(layer),
                    width,
                    height,
                    brushed,
                    fullDeposit || support != null && support.Taskbar);
            }
        }
        /// <summary>
        /// Landing callback that the material calls each step. It returns the area still airborne:
        /// the input area when nothing is hit or the heap refuses it, and 0 once it lands. Among
        /// the edges spanning the new x, it picks the highest snow top crossed between before and
        /// after.
        /// </summary>
        private double LandMaterial(
            ref long layer,
            Point before,
            Point after,
            double area,
            ref bool returnToSource,
            double brushSourceY,
            out bool blocked)
        {
            blocked = false;
            // Only downward movement can land; level or rising samples stay airborne untouched.
            if (after.Y <= before.Y)
                return area;
            Edge surface = null;
            double best = double.MaxValue;
            int source = Visibility.Order(layer);
            bool brushHidden = layer == long.MinValue;
            foreach (Edge edge in Edges)
            {
                // Inactive edges and edges whose span does not contain the new x are never landing
                // candidates.
                if (!edge.Active(Settings) || after.X < edge.X || after.X > edge.X + edge.Width)
                    continue;
                // A brushed source may also continue on the exact coat now
                // beneath it. Ordinary flakes still reject identity.
                if (edge.Id == layer && !returnToSource) continue;
                if (!edge.Taskbar)
                {
                    // Non-taskbar edges with a lower Order than the source lie in front of it and
                    // are skipped, unless the layer is long.MinValue. Edges above brushSourceY are
                    // skipped too.
                    if (!brushHidden && edge.Order < source) continue;
                    if (edge.Y < brushSourceY) continue;
                }
                double relative = after.X - edge.X;
                double baseY = edge.BaseY(relative);
                double accumulationY = baseY - edge.At(relative);
                // && binds tighter than ||. Ordinary samples may land anywhere on the edge;
                // returning samples, or those with layer long.MinValue off the taskbar, land only
                // on columns marked Exposed.
                if (!returnToSource && (!brushHidden || edge.Taskbar)
                    || edge.Exposed[edge.Index(relative)])
                {
                    // Crossing test. Example: base 500 with cover 20 puts the top at 480. A move
                    // from 470 to 485 lands, while one starting at 502 (over 1 px below the base)
                    // does not. A lower top than one already found is also skipped.
                    if (before.Y > baseY + 1.0 || after.Y < accumulationY
                        || accumulationY >= best) continue;
                    // Rejects the ledge when a window lies between the source layer and this edge
                    // at a point just below the snow top. The taskbar uses int.MaxValue as its
                    // order, so any window counts against it.
                    if (Visibility.WindowBetween(
                            layer,
                            edge.Taskbar ? int.MaxValue : edge.Order,
                            after.X,
                            accumulationY + 0.01))
                        continue;
                    surface = edge;
                    best = accumulationY;
                }
            }
            // There is no visible ledge below this sample. Keep it airborne;
            // Step later ends it at the monitor bottom, removing any cover.
            if (surface == null) return area;
            // Clears the caller's returnToSource flag through the ref once the sample has landed.
            returnToSource = false;
            // Example: an area of 10 with the 0.4 yield puts 4 on the heap and adds 6 to
            // DispersedMaterial.
            double landed = area
                * (material != null && material.LandingRetainsWholeArea
                        ? 1.0 : WindowLandingYield);
            if (!surface.AddHeap(after.X - surface.X, landed, 0.0))
                return area;
            DispersedMaterial += area - landed;
            return 0.0;
        }
        /// <summary>
        /// For each window edge whose rectangle changed since Edges, this strips snow from edges
        /// behind it (higher Order) that the new rectangle covers or that its path swept across.
        /// That snow is deposited or re-released. If the body moved down, its own cover drops onto
        /// the highest surface it passed. It reads old geometry from Edges, so it must run before
        /// Edges is replaced.
        /// </summary>
        private void ResolveBodies(List<Edge> next)
        {
            foreach (Edge body in next)
            {
                if (body.Taskbar)
                {
                    continue;
                }
                Edge old = Edges.Find(e => e.Id == body.Id);
                // New windows and edges with unchanged geometry move nothing.
                if (old == null ||
                    old.X == body.X && old.Y == body.Y &&
                    old.Width == body.Width && old.Height == body.Height)
                {
                    continue;
                }
                double offsetX = body.X - old.X;
                double offsetY = body.Y - old.Y;
                Rect movedExtent = new Rect(body.X, body.Y, body.Width, body.Height);
                foreach (Edge target in next)
                {
                    // Only edges with a greater Order than the moving body, which lie behind it,
                    // lose snow.
                    if (ReferenceEquals(target, body) || target.Taskbar ||
                        body.Order >= target.Order)
                    {
                        continue;
                    }
                    for (int i = 0; i < target.Snow.Length; i++)
                    {
                        double depth = target.Snow[i];
                        if (depth < 0.0001)
                        {
                            continue;
                        }
                        double x = target.X + i * target.Spacing;
                        double baseY = target.BaseY(i * target.Spacing);
                        double top = baseY - depth;
                        // True when this column's pile, from its top to its base, overlaps the
                        // body's new rectangle horizontally and vertically.
                        bool destination = x >= body.X && x <= body.X + body.Width
                            && baseY >= body.Y && top <= body.Y + body.Height;
                        // Tests the mid-height of the pile against the rectangle's path from old
                        // to new.
                        bool relativeCollision = SweptContains(
                            old,
                            body,
                            x,
                            top + depth * 0.5);
                        if (!destination && !relativeCollision)
                        {
                            continue;
                        }
                        // For a destination hit, this is the height shared with the new rectangle;
                        // a swept-only hit counts the full depth. Example: base 500 and depth 20
                        // give a top of 480. With the body bottom at 490, the overlap is 490 − 480
                        // = 10.
                        double destinationOverlap = destination
                            ? Math.Max(
                                0.0,
                                Math.Min(baseY, movedExtent.Bottom)
                                    - Math.Max(top, movedExtent.Top))
                            : depth;
                        if (destinationOverlap <= 0.0001) continue;
                        // Columns the old rectangle already covered are left alone.
                        if (x >= old.X && x <= old.X + old.Width
                            && baseY >= old.Y
                            && top <= old.Y + old.Height)
                        {
                            continue;
                        }
                        // Depth below the body's new bottom stays in place. In the same example,
                        // min(20, 500 − 490) = 10 stays and 10 is tossed.
                        double cutFromTop = destination
                            ? Math.Max(
                                0.0,
                                Math.Min(depth, baseY - movedExtent.Bottom))
                            : 0.0;
                        double tossed = depth - cutFromTop;
                        target.Snow[i] = cutFromTop;
                        target.Version++;
                        // When the body moved mostly upward and spans this x, the tossed area is
                        // deposited on its top. The value Deposit returns is released just above,
                        // on the body's layer.
                        if (offsetY < 0.0 && Math.Abs(offsetY) >= Math.Abs(offsetX)
                            && x >= body.X && x <= movedExtent.Right)
                        {
                            double landed = body.Deposit(
                                x - body.X,
                                tossed * target.SampleWidth(i),
                                this,
                                false,
                                false);
                            Release(
                                x,
                                body.Y - tossed * 0.5,
                                landed,
                                0.0,
                                body.Id);
                        }
                        else
                        {
                            // Otherwise the snow is flung aside. Mostly horizontal motion sends it
                            // 6 px beyond the leading side at the pile top. Downward motion sends
                            // it 6 px below the new bottom. Any other case leaves it at least 2 px
                            // above the body.
                            double airborneX = x;
                            double airborneY = Math.Min(
                                baseY - destinationOverlap * 0.5,
                                body.Y - 2.0);
                            if (Math.Abs(offsetX) > Math.Abs(offsetY))
                            {
                                airborneX = offsetX > 0.0
                                    ? movedExtent.Right + 6.0
                                    : movedExtent.Left - 6.0;
                                airborneY = top;
                            }
                            else if (offsetY > 0.0)
                            {
                                airborneY = movedExtent.Bottom + 6.0;
                            }
                            Release(
                                airborneX,
                                airborneY,
                                tossed * target.SampleWidth(i),
                                Math.Sign(offsetX),
                                target.Id);
                        }
                    }
                }
                // A body moving down drops its own cover onto surfaces it passed through.
                if (offsetY > 0.0)
                {
                    for (int i = 0; i < body.Snow.Length; i++)
                    {
                        double x = body.X + i * body.Spacing;
                        double depth = body.Snow[i];
                        if (depth < 0.001) continue;
                        Edge landing = null;
                        double bestY = double.MaxValue;
                        foreach (Edge candidate in next)
                        {
                            // Candidates are the taskbar or windows behind the body (greater
                            // Order) whose span contains x.
                            if (ReferenceEquals(candidate, body)
                                || !candidate.Taskbar
                                    && candidate.Order <= body.Order
                                || x < candidate.X || x > candidate.X + candidate.Width)
                            {
                                continue;
                            }
                            double candidateY = candidate.BaseY(x - candidate.X)
                                - candidate.At(x - candidate.X);
                            // The candidate's snow top must lie between the old and new body tops.
                            // Example: old Y 300, new Y 400, top at 350 qualifies; the highest
                            // qualifying top wins.
                            if (old.Y > candidateY || body.Y < candidateY
                                || candidateY >= bestY) continue;
                            bestY = candidateY;
                            landing = candidate;
                        }
                        if (landing == null) continue;
                        // Depth times sample width turns the column into area before the column is
                        // emptied.
                        double moved = depth * body.SampleWidth(i);
                        body.Snow[i] = 0.0;
                        body.Version++;
                        double landed = landing.Deposit(
                            x - landing.X,
                            moved,
                            this,
                            false,
                            false);
                        // The returned amount is released 4 px above the landing surface, on that
                        // surface's layer.
                        Release(x, bestY - 4.0, landed, 0.0, landing.Id);
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when the point lies outside the starting rectangle but inside it at some t
        /// in [0, 1], as the rectangle moves and resizes linearly from before to after. Each side
        /// becomes a constraint start + delta·t ≥ 0 that ClipLinear intersects.
        /// </summary>
        private static bool SweptContains(
            Edge before,
            Edge after,
            double x,
            double y)
        {
            // A point already inside the starting rectangle is not a new collision.
            if (x >= before.X && x <= before.X + before.Width
                && y >= before.Y && y <= before.Y + before.Height)
            {
                return false;
            }
            double enter = 0.0;
            double leave = 1.0;
            return ClipLinear(x - before.X, before.X - after.X, ref enter, ref leave)
                && ClipLinear(before.X + before.Width - x,
                    after.X + after.Width - before.X - before.Width,
                    ref enter,
                    ref leave)
                && ClipLinear(y - before.Y, before.Y - after.Y, ref enter, ref leave)
                && ClipLinear(before.Y + before.Height - y,
                    after.Y + after.Height - before.Y - before.Height,
                    ref enter,
                    ref leave);
        }
        /// <summary>
        /// Narrows [enter, leave] to the t values where start + delta·t ≥ 0. Positive delta raises
        /// enter to −start/delta; negative delta lowers leave. Example: start −10 and delta 20
        /// require t ≥ 0.5. A near-zero delta is constant and passes only if start ≥ 0. Returns
        /// false once the interval is empty or misses [0, 1].
        /// </summary>
        private static bool ClipLinear(
            double start,
            double delta,
            ref double enter,
            ref double leave)
        {
            if (Math.Abs(delta) < 1e-5) return start >= 0.0;
            double time = -start / delta;
            if (delta > 0.0) enter = Math.Max(enter, time);
            else leave = Math.Min(leave, time);
            return enter <= leave && leave >= 0.0 && enter <= 1.0;
        }
        /// <summary>
        /// Sum of the areas of the first splatCount splats.
        /// </summary>
        internal double PendingSplatArea
        {
            get
            {
                double area = 0.0;
                for (int i = 0; i < splatCount; i++) area += splats[i].Area;
                return area;
            }
        }
        /// <summary>
        /// Cover accumulation in Step pauses while this is true.
        /// </summary>
        internal bool ClearingCover { get { return coverClearRemaining > 0.0; } }
        /// <summary>
        /// The extent is the union of all screens; an empty array leaves it Empty. The material is
        /// rebuilt, with old contents transferred, only when its bounds differ; otherwise it just
        /// receives the new screens.
        /// </summary>
        internal void SetScreens(Rect[] screens)
        {
            Screens = screens;
            extent = Rect.Empty;
            foreach (Rect screen in screens) extent.Union(screen);
            if (material == null || material.Bounds != extent)
            {
                SnowMaterial fresh = new SnowMaterial(extent, screens);
                if (material != null) material.TransferTo(fresh);
                material = fresh;
            }
            else material.SetScreens(screens);
        }
        /// <summary>
        /// Taskbar changes are never major, while suppression of either edge always is. Example:
        /// old width 1000 needs a change above max(240, 400) = 400 or a new width under 600. So
        /// 1000 to 650 is not major by width.
        /// </summary>
        internal static bool MajorChange(Edge old, Edge next)
        {
            if (old.Taskbar || next.Taskbar) return false;
            if (next.Suppressed || old.Suppressed) return true;
            double widthDelta = Math.Abs(next.Width - old.Width);
            double heightDelta = Math.Abs(next.Height - old.Height);
            return widthDelta > Math.Max(240.0, old.Width * 0.4)
                || heightDelta > Math.Max(160.0, old.Height * 0.45)
                || next.Width < old.Width * 0.6 || next.Height < old.Height * 0.55;
        }
        /// <summary>
        /// A NaN time, no moving window and null sets. With livingWindows null, every vanished
        /// window is released or discarded at once.
        /// </summary>
        internal void SetEdges(List<Edge> next)
        {
            SetEdges(next, double.NaN, 0);
        }
        internal void SetEdges(List<Edge> next, double now, long movingWindow)
        {
            SetEdges(next, now, movingWindow, null);
        }
        internal void SetEdges(
            List<Edge> next,
            double now,
            long movingWindow,
            HashSet<long> livingWindows)
        {
            SetEdges(next, now, movingWindow, livingWindows, null);
        }
        /// <summary>
        /// Order matters: finish affected splats, adopt or reset cover for each new edge, park or
        /// release vanished edges, expire parked caps, then replace Edges. Layers are renormalized
        /// against the new visibility only after that, and the material is updated last.
        /// </summary>
        internal void SetEdges(
            List<Edge> next,
            double now,
            long movingWindow,
            HashSet<long> livingWindows,
            HashSet<long> minimizedWindows)
        {
            // Splats finish when their edge disappeared, became suppressed, changed size at all or
            // changed majorly.
            for (int i = splatCount - 1; i >= 0; i--)
            {
                Edge old = Edges.Find(e => e.Id == splats[i].Layer);
                Edge current = next.Find(e => e.Id == splats[i].Layer);
                if (old == null || current == null || current.Suppressed
                    || MajorChange(old, current)
                    || old.Width != current.Width || old.Height != current.Height)
                    FinishSplat(i);
            }
            foreach (Edge edge in next)
            {
                Edge old = Edges.Find(e => e.Id == edge.Id);
                bool restored = false;
                // A window missing from Edges but parked in hiddenCaps gets its old cap back.
                // Restoring exempts it from a major-change reset.
                if (old == null && hiddenCaps.TryGetValue(edge.Id, out old))
                {
                    hiddenCaps.Remove(edge.Id);
                    hiddenCapSince.Remove(edge.Id);
                    minimizedCaps.Remove(edge.Id);
                    restored = true;
                }
                // The window being dragged, or an edge moving between screens, is also exempt from
                // a major-change reset.
                bool expectedMove = old != null && (
                    movingWindow != 0 && movingWindow == edge.Id
                    || old.Screen != null && edge.Screen != null
                        && old.Screen != edge.Screen);
                // Only non-taskbar edges reset, either when suppressed or on an unexpected major
                // change.
                edge.Reset = !edge.Taskbar && (edge.Suppressed
                    || old != null && !restored && !expectedMove
                    && MajorChange(old, edge));
                if (edge.Reset)
                {
                    // A reset counts the old cover as discarded and drops the material layer.
                    if (old != null) DiscardedCover += old.Area;
                    if (material != null) material.DiscardLayer(edge.Id);
                }
                edge.Adopt(old, this, edge.Reset);
                TrackWindowMotion(old, edge, now, movingWindow == edge.Id);
                if (old != null)
                {
                    // Non-held balls resting on this edge either lose their ground on reset or
                    // move with the window, as a loose ball or as a snowman.
                    foreach (Ball ball in Balls)
                    {
                        if (ball.Ground != edge.Id || ball.Held) continue;
                        if (edge.Reset)
                        {
                            ball.Ground = 0;
                            ball.Layer = 0;
                        }
                        else if (IsLooseSingleBall(ball))
                            MoveSingleBallSupport(ball, old, edge, now);
                        else
                            MoveSnowmanSupport(ball, old, edge, now);
                    }
                    SweepSingleBallsWithWindow(old, edge, now);
                    SweepSnowmenWithWindow(old, edge, now);
                }
            }
            // Edges missing from the new list are either parked, when their window still lives, or
            // treated as closed.
            foreach (Edge old in Edges)
            {
                if (!next.Exists(e => e.Id == old.Id))
                {
                    // A parked cap records the non-taskbar edges behind it in CloseBelow, the time
                    // it was hidden and whether it is minimized. Balls on it lose their ground,
                    // and their layer becomes long.MinValue.
                    if (!old.Taskbar && livingWindows != null
                        && livingWindows.Contains(old.Id))
                    {
                        hiddenCaps[old.Id] = old;
                        var below = new List<long>();
                        foreach (Edge candidate in Edges)
                        {
                            if (!candidate.Taskbar && candidate.Order > old.Order)
                                below.Add(candidate.Id);
                        }
                        old.CloseBelow = below.ToArray();
                        hiddenCapSince[old.Id] = now;
                        if (minimizedWindows != null
                            && minimizedWindows.Contains(old.Id))
                            minimizedCaps.Add(old.Id);
                        if (material != null) material.DetachLayer(old.Id);
                        foreach (Ball ball in Balls)
                        {
                            if (ball.Ground == old.Id) ball.Ground = 0;
                            if (ball.Layer == old.Id) ball.Layer = long.MinValue;
                        }
                        continue;
                    }
                    // A closed window that was minimized loses its cover as discarded; any other
                    // closed cap is released.
                    if (!old.Taskbar && material != null)
                        material.DetachLayer(old.Id);
                    if (!old.Taskbar && minimizedWindows != null
                        && minimizedWindows.Contains(old.Id))
                        DiscardedCover += old.Area;
                    else
                        ReleaseClosedCap(old);
                    foreach (Ball ball in Balls)
                    {
                        if (ball.Ground == old.Id) ball.Ground = 0;
                        if (!old.Taskbar && ball.Layer == old.Id)
                            ball.Layer = long.MinValue;
                    }
                }
            }
            // A parked cap whose window stopped living within 0.2 s of hiding, and was not
            // minimized, is released like a closed cap. Later ones are discarded. Example: hidden
            // at 10.0 and gone at 10.15 means released; gone at 10.5 means discarded. A NaN time
            // always discards.
            if (hiddenCaps.Count > 0)
            {
                var vanished = new List<long>();
                foreach (KeyValuePair<long, Edge> pair in hiddenCaps)
                {
                    if (livingWindows == null || !livingWindows.Contains(pair.Key))
                        vanished.Add(pair.Key);
                }
                // Refreshes the minimized mark for every parked cap before expiry is decided.
                foreach (KeyValuePair<long, Edge> pair in hiddenCaps)
                {
                    if (minimizedWindows != null
                        && minimizedWindows.Contains(pair.Key))
                        minimizedCaps.Add(pair.Key);
                }
                foreach (long id in vanished)
                {
                    double since;
                    bool abandoned = hiddenCapSince.TryGetValue(id, out since)
                        && Scene.IsFinite(now) && Scene.IsFinite(since) && now >= since
                        && now - since <= 0.2
                        && !minimizedCaps.Contains(id);
                    if (abandoned) ReleaseClosedCap(hiddenCaps[id]);
                    else
                    {
                        DiscardedCover += hiddenCaps[id].Area;
                        if (material != null) material.DiscardLayer(id);
                    }
                    hiddenCaps.Remove(id);
                    hiddenCapSince.Remove(id);
                    minimizedCaps.Remove(id);
                }
            }
            // Edges is replaced only after all comparisons with the old list. Visibility is then
            // rebuilt so that ball and grain layers can be renormalized against it.
            Edges.Clear();
            Edges.AddRange(next);
            Visibility.Update(Edges);
            foreach (Ball ball in Balls)
                ball.Layer = Visibility.Normalize(ball.Layer);
            for (int i = 0; i < Count; i++)
            {
                var flake = grains[i];
                flake.Layer = Visibility.Normalize(flake.Layer);
                grains[i] = flake;
            }
            if (material != null)
            {
                // The material receives the new bodies before EmitAllReleased and
                // CopyRetiredVisibility run.
                material.SetBodies(Edges, Settings.OnWindows);
                material.EmitAllReleased();
                material.CopyRetiredVisibility(Visibility);
            }
        }
        /// <summary>
        /// Scale from the total extent height. Example: 2160 / 1080 = 2 clamps to 1.6, and 720
        /// gives 0.75.
        /// </summary>
        private double Unit()
        {
            return Math.Max(0.75,
                Math.Min(1.6, extent.Height / 1080.0));
        }
        /// <summary>
        /// Trims both visible and parked caps.
        /// </summary>
        internal void LimitCover()
        {
            foreach (Edge edge in Edges) LimitCap(edge);
            foreach (Edge edge in hiddenCaps.Values)
                LimitCap(edge);
        }
        /// <summary>
        /// Clamps each column to Capacity × Depth and counts the excess area as discarded. Version
        /// is bumped once if anything changed.
        /// </summary>
        private void LimitCap(Edge e)
        {
            bool changed = false;
            for (int i = 0; i < e.Snow.Length; ++i)
            {
                double max = Math.Min(e.Capacity[i] * Settings.Depth, e.Snow[i]);
                double removed = e.Snow[i] - max;
                if (removed <= 0) continue;
                changed = true;
                e.Snow[i] = max;
                DiscardedCover += removed * e.SampleWidth(i);
            }
            if (changed) ++e.Version;
        }
        /// <summary>
        /// Depth is the new setting and previousDepth the old one. A negligible change only clamps.
        /// </summary>
        internal void AdjustCover(double previousDepth)
        {
            double delta = Settings.Depth - previousDepth;
            if (Math.Abs(delta) < 1e-7) { LimitCover(); return; }
            foreach (Edge edge in Edges) AdjustCap(edge, delta);
            foreach (Edge edge in hiddenCaps.Values)
                AdjustCap(edge, delta);
        }
        /// <summary>
        /// Each column moves by Capacity × Lobes × delta, clamped to [0, Capacity × Depth].
        /// Example: Capacity 10, Lobes 0.5 and delta 0.2 add 1. Only decreases count as discarded.
        /// </summary>
        private void AdjustCap(Edge edge, double delta)
        {
            bool changed = false;
            for (int i = 0; i < edge.Snow.Length; ++i)
            {
                double old = edge.Snow[i];
                double next = Math.Max(0.0,
                    Math.Min(edge.Capacity[i] * Settings.Depth,
                    old + edge.Capacity[i] * edge.Lobes[i] * delta));
                if (Math.Abs(next - old) < 1e-7) continue;
                if (next < old)
                    DiscardedCover += (old - next)
                        * edge.SampleWidth(i);
                edge.Snow[i] = next;
                changed = true;
            }
            if (changed) ++edge.Version;
        }
        /// <summary>
        /// Uniform value in [a, b).
        /// </summary>
        private double Rnd(double a, double b) { return a + (b - a) * random.NextDouble(); }
        /// <summary>
        /// Flakes per second. Example: intensity 1, mode 2 and 3840 px give 212 × 2 × 2 = 848.
        /// Widths under 1152 px still count as 0.6 of 1920.
        /// </summary>
        internal static double SnowEmissionRate(
            DesktopSnowSettings settings,
            double width)
        {
            if (!settings.FallingEnabled)
                return 0.0;
            return MaximumWeatherRate
                * WeatherIntensity(settings)
                * (settings.Mode == 2 ? 2.0 : 1.0)
                * Math.Max(0.6, width / 1920.0);
        }
        /// <summary>
        /// Fills the screens at once with visible flakes, up to min(WeatherTarget, ceil(rate ×
        /// 2.5)) and the particle capacity.
        /// </summary>
        internal void PrimeFallingWeather()
        {
            if (extent.IsEmpty || Screens.Length == 0) return;
            EnsureWeatherCapacity();
            double width = 0.0;
            foreach (Rect screen in Screens) width += screen.Width;
            double targetAge = Math.Min(
                WeatherTarget(),
                Math.Ceiling(SnowEmissionRate(Settings, width) * 2.5));
            int target = (int)targetAge;
            int steady = WeatherCount();
            UpdateWeatherPresentation(0.0);
            // Direction is counted in eighths of a turn.
            double angle = Settings.Direction * Math.PI / 4.0;
            double unit = Unit();
            // The horizontal wind scale is 520 in mode 2 and 270 otherwise; the vertical scale is
            // 180. Both are multiplied by Wind and the height unit.
            double windX = Math.Cos(angle) * Settings.Wind
                * (Settings.Mode == 2 ? 520 : 270) * unit;
            double windY = Math.Sin(angle) * Settings.Wind * 180.0 * unit;
            while (steady < target && Count < Math.Min(
                grains.Length,
                WeatherLimit() + PowderReserve))
            {
                Emit(windX, windY, unit, true);
                ++steady;
            }
        }
        internal void Step(double dt, double now)
        {
            if (extent.IsEmpty || !Scene.IsFinite(dt) || !Scene.IsFinite(now))
                return;
            // Bound late clock smears, including resume catch-up.
            dt = Math.Min(0.04, Math.Max(0.0, dt));
            // Checks weather capacity before any grain is emitted or indexed this step.
            EnsureWeatherCapacity();
            if (dt > 0.0) singleBallLastStep = now;
            double unit = Unit();
            double angle = Settings.Direction * Math.PI / 4.0;
            // Cover accumulates in 0.1 s ticks. The tick length is capped at 0.2 and the remainder
            // is kept. Example: 0.13 accumulates 0.13 and keeps 0.03.
            if (!ClearingCover)
            {
                coverTime += dt;
                if (coverTime >= 0.1)
                {
                    double cadence = Math.Min(0.2, coverTime);
                    coverTime %= 0.1;
                    if (Settings.FallingEnabled)
                    {
                        foreach (Edge edge in Edges)
                            edge.Accumulate(cadence, this);
                    }
                }
            }
            // Horizontal wind with a slow gust: multiplied by 1 + 0.18 × Wind × sin(0.73 × now).
            double nowWind = Math.Cos(angle) * Settings.Wind * (Settings.Mode == 2 ? 520 : 270)
                * unit * (1 + 0.18 * Settings.Wind * Math.Sin(now * 0.73));
            double riseWind = Math.Sin(angle) * Settings.Wind * 180 * unit;
            double screenWidth = 0.0;
            foreach (Rect screen in Screens) screenWidth += screen.Width;
            double targetRate = SnowEmissionRate(Settings, screenWidth);
            // Crosswind raises the rate so that flakes also arriving through the screen sides are
            // covered.
            targetRate *= WindInflowFactor(nowWind, unit);
            int steady = WeatherCount();
            int target = WeatherTarget();
            UpdateWeatherPresentation(dt);
            emission += targetRate * dt;
            // Budget is drained even when the target or capacity blocks emission, so skipped
            // flakes are not saved up.
            while (emission >= 1)
            {
                emission -= 1;
                if (steady < target && Count < Math.Min(
                    grains.Length,
                    WeatherLimit() + PowderReserve))
                {
                    Emit(nowWind, riseWind, unit);
                    ++steady;
                }
            }
            // Runs backward because Remove moves the last grain into slot i; that grain has
            // already been updated this step.
            for (int i = Count - 1; i >= 0; i--)
            {
                var grain = grains[i];
                double before = grain.Y;
                grain.Age += dt;
                // Powder falls under 280 × unit of gravity and eases toward 30% of the wind.
                // Flakes ease toward parallax-scaled wind and sway sinusoidally by 16 × unit.
                if (grain.Powder)
                {
                    grain.Vy += 280 * dt * unit;
                    grain.Vx += (nowWind * 0.3 - grain.Vx) * dt * 0.25;
                }
                else
                {
                    grain.Vx += (nowWind * ParallaxFactor(grain.Parallax) - grain.Vx)
                        * dt * 0.8;
                }
                grain.X += (grain.Vx + (grain.Powder ? 0.0
                    : Math.Sin(now * 1.2 + grain.Phase) * 16 * unit
                    * ParallaxFactor(grain.Parallax))) * dt;
                grain.Y += grain.Vy * dt;
                // Falling non-powder grains try to deposit and are removed when Deposit reports
                // true. Otherwise grains are removed beyond a 90 px margin, past their life, or
                // over 100 px above the top after one second.
                if (!grain.Powder && grain.Vy > 0 && Deposit(ref grain, before)) Remove(i);
                else if (grain.Y > extent.Bottom + 90 || grain.X < extent.Left - 90
                    || grain.X > extent.Right + 90 || grain.Age > grain.Life
                    || grain.Y < extent.Top - 100 && grain.Age > 1) Remove(i);
                else grains[i] = grain;
            }
            // The material moves under the horizontal wind component, settling samples through
            // LandMaterial.
            if (material != null)
                material.Step(
                    dt,
                    Settings.Wind * Math.Cos(angle),
                    LandMaterial);
            // Three equal substeps of the ball simulation.
            for (int i = 0; i < 3; ++i)
                StepBalls(dt / 3.0, unit);
        }
        /// <summary>
        /// Returns 1 + min(2, H/W × |wind| × 0.65 / max(10, 65 × unit × mode factor)), using summed
        /// screen sizes. Example: 1080/1920 × 270 × 0.65 / 65 ≈ 1.52, giving a factor of about
        /// 2.52.
        /// </summary>
        private double WindInflowFactor(double windX, double unit)
        {
            if (Screens.Length == 0 || Math.Abs(windX) < 0.001)
                return 1.0;
            double width = 0.0;
            double height = 0.0;
            foreach (Rect screen in Screens)
            {
                width += screen.Width;
                height += screen.Height;
            }
            double approach = 65.0 * unit
                * (Settings.Mode == 2 ? 2.0 : 1.0);
            return 1.0 + Math.Min(
                2.0,
                height / Math.Max(1.0, width) * Math.Abs(windX) * 0.65
                    / Math.Max(10.0, approach));
        }
        /// <summary>
        /// Picks a parallax layer, then a screen weighted by EmissionWeight. The flake is placed
        /// above the screen, below it when fall is negative, or just off the upwind side. A visible
        /// flake is placed anywhere on the screen.
        /// </summary>
        private void Emit(
            double windX,
            double windY,
            double unit,
            bool visible = false)
        {
            if (Count >= Math.Min(grains.Length, WeatherLimit() + PowderReserve)
                || Screens.Length == 0)
                return;
            int parallax = SelectWeatherLayer();
            double speed = ParallaxFactor(parallax);
            double emissionArea = 0.0;
            foreach (Rect screen in Screens)
                emissionArea += EmissionWeight(screen, parallax, windX, windY, visible);
            // Roulette selection over the weights; the last screen is the fallback if rounding
            // leaves pick positive.
            double pick = Rnd(0.0, emissionArea);
            Rect area = Screens[Screens.Length - 1];
            foreach (Rect screen in Screens)
            {
                pick -= EmissionWeight(screen, parallax, windX, windY, visible);
                if (pick > 0.0) continue;
                area = screen;
                break;
            }
            // Size and speed follow the chosen screen's height, not the whole extent.
            unit = Math.Max(0.75, Math.Min(1.6, area.Height / 1080.0));
            double size = ParallaxSize(Settings.Mode, parallax) * unit;
            // Base fall is 35 for layer 0, 65 for layer 1 and 100 otherwise. It is scaled by unit,
            // doubled in mode 2, and shifted by vertical wind.
            double fall = (parallax == 1 ? 65.0 : parallax == 0 ? 35.0 : 100.0) * unit
                * (Settings.Mode == 2 ? 2 : 1) + windY * speed;
            double x = Rnd(area.Left, area.Right);
            double y = visible ? Rnd(area.Top, area.Bottom)
                : fall < 0 ? area.Bottom + Rnd(3, 60) : area.Top - Rnd(3, 90);
            // Sideways drift over one screen height. Side entry chance is sideSpace / (width +
            // sideSpace). Example: 1080 × 270 / 100 = 2916 on a 1920-wide screen gives about 0.60.
            double sideSpace = area.Height * Math.Abs(windX * speed)
                / Math.Max(10.0, Math.Abs(fall));
            if (!visible && sideSpace > 0.0
                && random.NextDouble() < sideSpace / (area.Width + sideSpace))
            {
                // Enters 10 px outside the upwind side at a random height.
                x = windX > 0.0 ? area.Left - 10.0 : area.Right + 10.0;
                y = Rnd(area.Top, area.Bottom);
            }
            bool giant = SelectGiantFlake(parallax);
            // Life is 1.4 times the time to cross the height plus 200, clamped to 12–180 s.
            // Example: 1280 / 100 × 1.4 = 17.92 s. Art is 4 in mode 1; otherwise 6 with 0.18
            // chance, else 5 or 7 evenly.
            grains[Count++] = new Grain
            {
                    X = x,
                    Y = y,
                    Size = size,
                    DrawSize = FlakeDrawSize(
                        Settings.Mode,
                        parallax,
                        unit),
                    Vx = windX * speed,
                    Vy = fall,
                    Phase = Rnd(0, 7),
                    Life = Math.Max(12, Math.Min(180,
                        (area.Height + 200) / Math.Max(10, Math.Abs(fall)) * 1.4)),
                    Parallax = parallax,
                    Opacity = ParallaxOpacity(parallax),
                    Giant = giant,
                    Art = Settings.Mode == 1 ? 4
                        : 4 + (random.NextDouble() < 0.18 ? 2 : random.NextDouble() < 0.5 ? 1 : 5)
            };
        }
        /// <summary>
        /// Uses the same drift formula as Emit, so screens get flakes in proportion to their top
        /// edge plus upwind side; visible priming weights by width only.
        /// </summary>
        private double EmissionWeight(
            Rect screen,
            int layer,
            double windX,
            double windY,
            bool visible)
        {
            if (visible) return screen.Width;
            double unit = Math.Max(0.75, Math.Min(1.6, screen.Height / 1080.0));
            double speed = ParallaxFactor(layer);
            double fall = (layer == 1 ? 65.0 : layer == 0 ? 35.0 : 100.0) * unit
                * (Settings.Mode == 2 ? 2 : 1) + windY * speed;
            return screen.Width + screen.Height * Math.Abs(windX * speed)
                / Math.Max(10.0, Math.Abs(fall));
        }
        /// <summary>
        /// Speed factors: layer 1 is 0.65, layer 0 is 0.35, any other layer is 1.0.
        /// </summary>
        internal static double ParallaxFactor(int layer)
        {
            if (layer == 1) return 0.65;
            return layer == 0 ? WeatherLayerFadeSeconds : 1.0;
        }
        /// <summary>
        /// Base sizes are 4.0, 2.2 and 6.2 for layers 1, 0 and other; mode 1 halves them.
        /// </summary>
        internal static double ParallaxSize(int mode, int layer)
        {
            double size = layer == 1 ? 4.0 : layer == 0 ? 2.2 : 6.2;
            return size * (mode == 1 ? 0.5 : 1.0);
        }
        /// <summary>
        /// Layer 0 draws at double size. From unit 1 up, the size scales linearly. Between 0.75 and
        /// 1 it blends, so at 0.75 the result is exactly smallSize. Example: mode 0, layer 1 gives
        /// 4.05 at unit 0.75.
        /// </summary>
        internal static double FlakeDrawSize(int mode, int layer, double unit)
        {
            double modelSize = ParallaxSize(mode, layer);
            double starPoints = layer == 0 ? 2 : 1;
            if (unit >= 1.0)
                return modelSize * unit * starPoints;

            double smallSize = mode == 1
                ? 3.15 + WindowLandingYield * layer
                : 3.4 + 0.65 * layer;
            double blend = (1.0 - unit) / (1.0 - 0.75);
            return (modelSize * unit
                + blend * (smallSize - modelSize * 0.75)) * starPoints;
        }
        /// <summary>
        /// Opacities: layer 1 is 0.58, layer 0 is 0.30, other layers are 0.9.
        /// </summary>
        internal static float ParallaxOpacity(int layer)
        {
            if (layer == 1) return 0.58f;
            return layer == 0 ? 0.30f : 0.9f;
        }
        /// <summary>
        /// Fills the hole with the last grain, so grain order is not kept.
        /// </summary>
        private void Remove(int i) { grains[i] = grains[--Count]; }
    }
}
