/*
 * Nested types of the desktop snow world: depth layer indices, ball, grain, splat, sprite and
 * window-motion records, and the Edge logic that turns a snow height profile into outline paths.
 * SnowPaths yields each active edge's cached cap outlines and then the material's contours.
 * Edge.Paths rebuilds its outlines only when Version, the occluder layout or Corner changes. Each
 * outline traces a smoothed, occluder-clipped top from left to right and returns along the base.
 * Outline objects come from a pool that is reused across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DesktopFir {
    internal sealed partial class DesktopSnowWorld {
        /// <summary>
        /// Depth layer indices, increasing from far to near.
        /// </summary>
        internal static class Layers { internal const int Far = 0, Mid = 1, Near = 2; }
        // Caps of the active edges, then the material's contours (only closed-window snow in a
        // closed-snow-only frame).
        internal IEnumerable<SnowPath> SnowPaths() {
            if (!ClosedSnowOnlyFrame) foreach (Edge edge in Edges) if (edge.Active(Settings)) foreach (SnowPath p in edge.Paths()) yield return p;
            if (material == null) yield break;
            // Contours are ensured before material.Paths is read, with the current frame mode
            // passed along.
            material.EnsureContours(ClosedSnowOnlyFrame);
            foreach (SnowPath p in material.Paths) yield return p;
        }
        internal sealed partial class Edge {
            internal double Height = 300;
            internal double Corner = 8;
            internal int Version = 1;
            internal Rect[] Occluders = new Rect[0];
            internal Rect TaskbarBounds = Rect.Empty;
            /// <summary>
            /// paths is the cached result handed back to callers, so callers share the list and the
            /// next rebuild changes it. pathPool keeps SnowPath objects across rebuilds so each
            /// slot keeps its Id.
            /// </summary>
            private List<SnowPath> paths = new List<SnowPath>();
            private List<SnowPath> pathPool = new List<SnowPath>();
            /// <summary>
            /// Starts at -1 while Version starts at 1, so the first Paths call builds.
            /// </summary>
            private int drawnVersion = -1;

            /// <summary>
            /// Removes snow above a floor that scales anchorHeight by the clamped capacity/full
            /// ratio. Example: anchorHeight 10, capacity 50, full 100 gives floor 5; height 8 and
            /// sample width 4 take an area of 12. A non-finite input or a sample width of zero or
            /// less takes nothing.
            /// </summary>
            private double TakeRimExcess(int cell, double anchorHeight,double full) {
                double capacity = Capacity[cell], height = HeightAt(cell), sample = SampleWidth(cell);
                if (!Scene.IsFinite(capacity) || !Scene.IsFinite(height) || !Scene.IsFinite(sample) || sample <= 0) return 0;
                double floor = anchorHeight * Math.Max(0,Math.Min(1,capacity / full));
                return height > floor ? TakeArea(cell,(height - floor) * sample) : 0;
            }
            /// <summary>
            /// Height is read before the excess is taken, so the released column sits on the
            /// surface as it was before removal. Snow under 1 unit high is added to DiscardedCover
            /// rather than released.
            /// </summary>
            private void ReleaseRimColumn(DesktopSnowWorld owner, List<SnowMaterial.SourceBand> bands,int cell, double anchorHeight, double full) {
                double height = HeightAt(cell), center = cell * Spacing;
                double excess = TakeRimExcess(cell,anchorHeight,full); if (!(excess > 0)) return;
                if (height < 1) { owner.DiscardedCover += excess; return; }
                // The column spans half a cell each side, clamped to the edge; cell 0 covers 0 to
                // Spacing/2.
                double left = Math.Max(0,(cell - 0.5) * Spacing), right = Math.Min(Width,(cell + 0.5) * Spacing);
                owner.AppendSurfaceColumn(bands,X + left,X + right,BaseY(center) - height,excess);
            }
            internal List<SnowPath> Paths() { return Paths(true); }
            internal List<SnowPath> RenderPaths() { return Paths(false); }

            /// <summary>
            /// Clipped and unclipped calls share one cache but give different masks, so alternating
            /// Paths and RenderPaths rebuilds each time.
            /// </summary>
            private List<SnowPath> Paths(bool clip) {
                int mask = clip ? 1 : 0;
                // Occluder positions are hashed relative to the edge origin, so moving the edge
                // together with its occluders keeps the cache valid.
                if (clip) foreach (Rect r in Occluders) mask = unchecked(mask * 31 + (r.X - X).GetHashCode() + (r.Y - Y).GetHashCode() * 17 + r.Width.GetHashCode() + r.Height.GetHashCode());
                if (drawnVersion != Version || drawnMask != mask || drawnCorner != Corner) {
                    drawnVersion = Version; drawnMask = mask; drawnCorner = Corner; renderVersion++; paths.Clear();
                    for (int start = 0; start < Snow.Length - 1; start++) {
                        double top,bottom;
                        if (!Span(start * Spacing,out top,out bottom,clip)) continue;
                        // Extends the run while Span holds, then steps back if the last probe
                        // failed. A run of a single cell is skipped.
                        int end=start+1; while (end < Snow.Length-1 && Span(end*Spacing,out top,out bottom,clip)) end++;
                        if (!Span(end*Spacing,out top,out bottom,clip)) end--;
                        if (end <= start) { start++; continue; }
                        // Pool slot Ids are Id*1024 plus the slot index, so up to 1024 slots per
                        // edge give distinct Ids.
                        int pathIndex=paths.Count; while (pathPool.Count<=pathIndex) pathPool.Add(new SnowPath{Id=Id*1024+pathPool.Count});
                        SnowPath p=pathPool[pathIndex];
                        p.Begin(renderVersion,X,Y,Id);
                        // The top is sampled three times per cell. Samples that fall in a clipped
                        // gap are dropped.
                        for (int i=start;i<end;i++) for (int step=0;step<3;step++) {
                            double local=(i+step/3.0)*Spacing;
                            if (Span(local,out top,out bottom,clip)) p.Add(local,RoundedRimTop(local,top,bottom));
                        }
                        Span(end*Spacing,out top,out bottom,clip); p.Add(end*Spacing,RoundedRimTop(end*Spacing,top,bottom));
                        // The base is walked back from end to start, closing the outline. Outlines
                        // with fewer than 4 points are discarded.
                        for (int i=end;i>=start;i--) { Span(i*Spacing,out top,out bottom,clip); p.Add(i*Spacing,bottom); }
                        if (p.Count>=4) paths.Add(p);
                        start=end;
                    }
                }
                // Points are stored relative to the edge, so only the origin is refreshed on every
                // call, even when nothing was rebuilt.
                foreach (SnowPath p in paths) { p.X=X; p.Y=Y; }
                return paths;
            }
            /// <summary>
            /// Within a noise-chosen rim width (8 to 14, at most a fifth of the width) of either
            /// end, the top is pushed down along a circular arc. The arc's depth is 4 to 7, capped
            /// at 45% of the snow's thickness. Example: rimWidth 10, depth 5, distance 5 gives u
            /// 0.5 and a drop of about 0.67.
            /// </summary>
            private double RoundedRimTop(double local,double top,double bottom) {
                if (Taskbar) return top;
                double distance=Math.Max(0,Math.Min(local,Width-local));
                if (distance>=14) return top;
                // The hash depends only on Id and on which half the point lies in, so each end
                // keeps a stable shape from frame to frame.
                uint noise=unchecked((uint)(Id^(Id>>32))^(local<=Width*0.5?0x68bc21ebU:0x02e5be93U));
                noise^=noise>>16; noise*=0x7feb352dU; noise^=noise>>15;
                double rimWidth=Math.Min(Width*0.2,8+((noise&255)/255.0)*6);
                if (rimWidth<=0 || distance>=rimWidth) return top;
                double depth=Math.Min((bottom-top)*0.45,4+(((noise>>8)&255)/255.0)*3);
                double u=1-distance/rimWidth;
                double curve=depth*(1-Math.Sqrt(Math.Max(0,1-u*u)));
                return Math.Min(bottom,top+curve);
            }
            internal bool Span(double local, out double top, out double bottom) {
                return Span(local,out top,out bottom,true);
            }

            private bool Span(double local, out double top, out double bottom,bool clip) {
                // top and bottom are set before the early return, so callers always receive
                // values.
                double y = BaseY(local); double value = At(local); top = y - Y - value; bottom = y - Y + .2;
                if (value < 1) return false;
                // Cubic Hermite interpolation between cells cell and cell+1, with t the fraction
                // across the cell. Example: heights 2, 4, 8, 8 at t 0.5 give tangents 2.667 and 0,
                // and a curve of 6.333.
                double index = local / Spacing; int cell = Math.Max(0, Math.Min(Snow.Length - 2, (int)index)); double t = index - cell;
                double h0 = HeightAt(Math.Max(0, cell - 1)), h1 = HeightAt(cell), h2 = HeightAt(cell + 1), h3 = HeightAt(Math.Min(Snow.Length - 1, cell + 2));
                double d1 = h2 - h1, d0 = h1 - h0, d2 = h3 - h2;
                double m0 = Harmonic(d0, d1), m1 = Harmonic(d1, d2);
                double t2 = t * t, t3 = t2 * t;
                double curve = (2 * t3 - 3 * t2 + 1) * h1 + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * h2 + (t3 - t2) * m1;
                top = y - Y - curve;
                if (clip) {
                    // An occluder that starts at or above the snow top pushes the top down to its
                    // bottom. Any other overlapping occluder pulls the bottom up to its top.
                    foreach (Rect r in Occluders) { double px = X + local; if (px < r.Left || px > r.Right || Y + bottom <= r.Top || Y + top >= r.Bottom) continue; if (r.Top <= Y + top) top = Math.Max(top, r.Bottom - Y); else bottom = Math.Min(bottom, r.Top - Y); }
                }
                // Spans of 0.04 or less count as absent, which splits runs around occluders.
                return bottom - top > .04;
            }
            /// <summary>
            /// Returns zero when the slopes differ in sign or either is zero. Otherwise it returns
            /// their harmonic mean, which keeps the curve from overshooting the cell heights.
            /// Example: 2 and 4 give 2.667.
            /// </summary>
            private static double Harmonic(double a, double b) {
                return a * b <= 0 ? 0 : 2 * a * b / (a + b);
            }
        }
        internal sealed class Ball {
            public int Id;public int Parent;public int Hat;public int Colour;public int Scarf;public int KitId = -1;
            /// <summary>
            /// Layer starts at long.MaxValue, and KitId starts at -1.
            /// </summary>
            public long Ground;public long Layer = long.MaxValue;            public double X,Y,R,Vx,Vy,Angle,Offset,Fall;
            public bool Held;public bool Personal;public bool Broken;
            public bool WatercolorHead;
            internal bool SoftSpawn;
            internal bool HandReleased;
            internal int MagnetTarget;
            internal double MagnetStartX,MagnetStartY,MagnetElapsed,MagnetSideDX,MagnetSideDY;
            internal bool MagnetFromSide;
            public double DecorationAmount,DecorationStamp,DecorationX,DecorationY,DecorationR;
            public int DecorationParent;
            internal LiveSnowmanFrame Live;
            internal Point? RenderPosition;
            internal double? RenderHeadAngle;
            internal SnowSpriteMask ShadowMask;
        }
        private sealed class LandingRock { internal double Started,Amplitude; }

        private struct WatercolorKit {
            internal double HatWidth,HatX,HatY,HatTarget,ScarfWidth,ScarfLeft,ScarfTop,ArmWidth,ArmY,LeftX,LeftY,RightX,RightY,CarrotWidth;
            internal WatercolorKit(double hw, double hx, double hy, double ht, double sw, double sl, double st, double aw, double ay, double lx, double ly, double rx, double ry, double cw)
            { HatWidth=hw; HatX=hx; HatY=hy; HatTarget=ht; ScarfWidth=sw; ScarfLeft=sl; ScarfTop=st; ArmWidth=aw; ArmY=ay; LeftX=lx; LeftY=ly; RightX=rx; RightY=ry; CarrotWidth=cw; }
        }

        internal struct Grain {
            public double X,Y,Vx,Vy,Size,DrawSize,Phase,Age,Life;
            public int Art,Parallax;public bool Powder,Giant;
            public float Opacity;public long Layer;
        }
        private struct Splat {
            internal long Support,Layer;
            internal double Local,Radius,Area,StartY;
            internal int Frame;
        }
        private sealed class WindowMotion {
            internal double X,Y,Time,VelocityY,VelocityX;
            internal double SingleTravel,SingleStarted;internal int SingleDirection,CapDirection;
            internal bool SingleVelocityValid;
            /// <summary>
            /// LastCapMove starts at negative infinity, so elapsed time measured from it is
            /// infinite until it is first set.
            /// </summary>
            internal double CapTravel,CapSpeed,LastCapMove=double.NegativeInfinity;
            internal bool CapReleased;
            internal bool LooseMoving;
            internal double LooseSpeed,LooseCarrySpeed,LooseRoll,LooseExitSpeed,LooseCoast;
        }
        internal struct Sprite {
            public int Art;public Rect Bounds;public float Alpha;public double Angle;
            public double? ClipBottom;public long Layer,Support;public bool BehindSnow;
            public bool Garland;public bool Weather;
            public Matrix? Pose;
            public SnowSpriteMask Mask;
        }        private struct BrushColumn {
            internal double InitialTop, Top, VisibleDepth;
            internal double Removed, Shave;
            internal bool Exposed;
        }
    }
}
