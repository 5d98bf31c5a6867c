/*
 * Runs a desktop snow and window-garland overlay on its own below-normal-priority thread, driven
 * by the Run loop. Other threads talk to it in two ways. They replace the volatile settings and
 * renderer fields, or they queue commands that Run applies to the world between frames, so the
 * world is only touched on the worker. Each pass, Run reads the screens and window geometry, steps
 * the world on a fixed 1/120 s clock, collects sprites and hands them to two Display layers per
 * monitor. A layer draws through a GPU surface or a GDI+ DIB uploaded with UpdateLayeredWindow.
 * Between passes the thread sleeps on the wake event plus a waitable timer, and it publishes
 * Status and counters for readers on other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;

namespace DesktopFir {
// Separate worker thread
internal sealed class DesktopSnowOverlay : IDisposable {
    /// <summary>
    /// Commands queued by other threads and run only inside DrainCommands on the worker, so world
    /// state is never touched concurrently.
    /// </summary>
    private readonly ConcurrentQueue<Action<DesktopSnowWorld>> commands=new ConcurrentQueue<Action<DesktopSnowWorld>>();
    /// <summary>
    /// Auto-reset signal that is always the first handle in the wait array, so any Set ends the
    /// worker's current sleep early.
    /// </summary>
    private readonly AutoResetEvent wake=new AutoResetEvent(false);
    /// <summary>
    /// Always replaced with a fresh copy rather than mutated, which lets Run spot a change with
    /// ReferenceEquals on the instance it last applied.
    /// </summary>
    private volatile DesktopSnowSettings settings;
    private volatile string renderer;
    /// <summary>
    /// Read by other threads; Run rebuilds it at most every 0.5 s, and the idle paths append or
    /// reset it.
    /// </summary>
    internal volatile string Status=AppLanguage.T("Снегопад выключен");
    internal long TransportFrameCount;
    internal volatile int ParticleCount, BallCount, PresentationSurfaceCount;
    internal long PresentationBufferPixels, FrameCount;
    internal double SimulationSeconds;
    internal long DiagnosticAtlasBytes, DiagnosticMaterialBytes;
    internal volatile bool DiagnosticWorldPaused;
    /// <summary>
    /// atlasUnusedSince is -1 while snowballs, splats or a drag still need the full atlas;
    /// otherwise it holds the moment they stopped. nextResourceMaintenance limits
    /// MaintainIdlePresentation to one real pass per second.
    /// </summary>
    private double atlasUnusedSince=-1, nextResourceMaintenance;
    private bool resourceMaintenancePending;
    private volatile bool stop;
    /// <summary>
    /// Kept as an int so Interlocked.Exchange can both raise it from any thread and consume it
    /// atomically in Run.
    /// </summary>
    private int requestedWindowGeometry;
    private volatile FallingSnowWindow treeFlight;
    /// <summary>
    /// Window handle stored as a long so Interlocked.Read gives a whole value on 32-bit processes
    /// too; 0 means no tree owner.
    /// </summary>
    private long treeOwner;
    private int treeOrderRefresh;
    /// <summary>
    /// Raised from another thread; Run consumes the flag on its next pass and marks the window
    /// tracker dirty so geometry is reread.
    /// </summary>
    internal void NotifyWindowGeometryChanged() {
        Interlocked.Exchange(ref requestedWindowGeometry,1);
        if(!stop) wake.Set();
    }

    /// <summary>
    /// Copies the settings before starting the thread, so later changes by the caller do not reach
    /// the worker until Configure is called.
    /// </summary>
    internal DesktopSnowOverlay(DesktopSnowSettings initial,string renderer){
        settings=initial.Copy();
        this.renderer=renderer;
        Thread thread=new Thread(Run){
            IsBackground=true,
            Name="Rendano app / snow",
            Priority=ThreadPriority.BelowNormal
        };
        // The thread creates WinForms popups and pumps their messages itself through DoEvents, so
        // it runs in a single-threaded apartment as WinForms expects.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
    /// <summary>
    /// Both fields are swapped before the wake, so the worker sees the new values on the pass the
    /// wake triggers.
    /// </summary>
    internal void Configure(DesktopSnowSettings value,string graphics) {
        settings=value.Copy();
        renderer=graphics;
        wake.Set();
    }
    /// <summary>
    /// The simulation time is taken when the command runs on the worker, not when it is queued, so
    /// the clear starts on the world's own clock.
    /// </summary>
    internal void ClearCover() {
        Send(world=>world.StartCoverClear(world.SimulationTime(SnowFlight.Now)));
    }
    internal void ClearBalls(){Send(world=>world.Balls.Clear());}
    internal void NewBall(){Send(world=>world.SpawnBall());}
    /// <summary>
    /// After Dispose, commands are dropped instead of queued, because the loop will not drain them
    /// again.
    /// </summary>
    private void Send(Action<DesktopSnowWorld> action) {
        if(stop)return;
        commands.Enqueue(action);
        wake.Set();
    }
    /// <summary>
    /// Runs every queued command in FIFO order; the result tells Run whether the world changed, so
    /// the next frame is scheduled immediately.
    /// </summary>
    private bool DrainCommands(DesktopSnowWorld world) {
        bool changed=false;
        Action<DesktopSnowWorld> command;
        while(commands.TryDequeue(out command)) {
            command(world);
            changed=true;
        }
        return changed;
    }
    /// <summary>
    /// Only asks the thread to stop and wakes it; it does not wait. The thread releases its windows
    /// and surfaces in its own finally block.
    /// </summary>
    public void Dispose() {
        stop=true;
        wake.Set();
    }

    /// <summary>
    /// One presentation layer on one monitor: a click-through popup and either a GPU surface or a
    /// GDI+ bitmap over a DIB. Each monitor gets a weather layer for falling sprites and an
    /// ordinary layer for everything else. The ordinary layer may shrink its buffer to the region
    /// that actually has content.
    /// </summary>
    sealed class Display : IDisposable {
        DesktopSnowOverlay.Popup form;
        NativeGpuSurface gpu;
        /// <summary>
        /// monitorArea is the whole monitor and never changes; area is the current buffer, which
        /// FitResources can shrink or grow inside it.
        /// </summary>
        readonly Drawing.Rectangle monitorArea;
        Drawing.Rectangle area;
        Drawing.Rectangle lastRequiredArea;
        /// <summary>
        /// The required area and when it last changed, used so the buffer only shrinks after the
        /// need has stayed smaller for 3 s.
        /// </summary>
        double requiredAreaSince;
        readonly SnowArt sourceArt;
        readonly bool requestedHardware;
        internal readonly bool WeatherLayer;
        internal MonitorFrames Frames;
        internal bool WeatherVisible=true;
        /// <summary>
        /// Reused for each item's clip result, so clipping a frame allocates no lists.
        /// </summary>
        readonly List<Rect> visible=new List<Rect>(),scratch=new List<Rect>();
        IntPtr taskbar;
        internal IntPtr TreeOwner;
        bool resourcesCreated,shown,hadContent;
        double lastContent;
        IntPtr dc,dib,old,bits;
        Drawing.Bitmap bitmap;
        Drawing.Graphics canvas;
        int frame;
        SnowDibDamage damage;
        bool initializedPixels;
        readonly List<DrawItem> items=new List<DrawItem>();
        readonly Dictionary<long,CpuPath> paths=new Dictionary<long,CpuPath>();
        internal bool Lost;
        internal IntPtr PopupAnchor;
        bool behindNativePopup;
        /// <summary>
        /// Present refuses to draw before this time; Run sets it half a second ahead when it swaps
        /// in a CPU replacement for a lost surface.
        /// </summary>
        internal double retryAfter;
        /// <summary>
        /// Before resources exist, reports the requested mode so frame pacing can assume hardware.
        /// Afterwards it is true only if a GPU surface was actually created, so a failed GPU
        /// attempt reads as CPU.
        /// </summary>
        internal bool Hardware{get{return gpu!=null||(!resourcesCreated&&requestedHardware);}}
        internal bool HasResources{get{return resourcesCreated;}}
        internal Drawing.Rectangle Area{get{return monitorArea;}}
        /// <summary>
        /// Zero while resources are released, so the reported pixel total counts only live buffers.
        /// </summary>
        internal long BufferPixels{get{return resourcesCreated?(long)area.Width*area.Height:0;}}
        internal string Adapter{get{return gpu!=null?gpu.AdapterName:"CPU";}}
        internal Display(Drawing.Rectangle area,SnowArt art,bool hardware):this(area,art,hardware,false) {}
        /// <summary>
        /// Starts with the buffer equal to the whole monitor; damage tracking is sized to that
        /// buffer.
        /// </summary>
        internal Display(Drawing.Rectangle area,SnowArt art,bool hardware,bool weather){
            monitorArea=this.area=area;
            sourceArt=art;
            requestedHardware=hardware;
            WeatherLayer=weather;
            damage=new SnowDibDamage(area.Width,area.Height);
        }
        /// <summary>
        /// Only weather layers track the taskbar anchor, and the popup is re-placed at once only
        /// when it already exists.
        /// </summary>
        internal void FollowTaskbar(IntPtr anchor) {
            if(!WeatherLayer)return;
            taskbar=anchor;
            if(form!=null)form.PlaceWeather(anchor,false,TreeOwner);
        }
        /// <summary>
        /// Creates the popup and backing surface lazily on the first frame with content. A GPU
        /// attempt that fails falls back to a CPU popup in the same call.
        /// </summary>
        void EnsureResources() {
            if(resourcesCreated)return;
            resourcesCreated=true;
            SnowArt art=sourceArt;
            bool hardware=requestedHardware;
            if(hardware) {
                form=new Popup(area,true,false,WeatherLayer);
                gpu=NativeGpuSurface.TryCreate(form.Handle,area.Width,area.Height,art.Pixels,1024,art.CurrentHeight);
                if(gpu==null){form.Dispose();form=null;}
            }
            if(form==null) {
                form=new Popup(area,false,false,WeatherLayer);
                dc=CreateCompatibleDC(IntPtr.Zero);
                // A 40-byte header with a negative height gives a top-down 32-bit DIB, so row 0 is
                // the top row, as the Bitmap wrapping the same memory expects.
                BitmapInfo info=new BitmapInfo{Size=40,Width=area.Width,Height=-area.Height,Planes=1,Bits=32};
                dib=CreateDIBSection(dc,ref info,0,out bits,IntPtr.Zero,0);
                if(dib==IntPtr.Zero)throw new InvalidOperationException(AppLanguage.T("Не удалось создать поверхность снега."));
                old=SelectObject(dc,dib);
                // The Bitmap shares the DIB's memory with a stride of width*4 in premultiplied
                // ARGB, so GDI+ fills and raw sprite writes land in the pixels that
                // UpdateLayeredWindow uploads.
                bitmap=new Drawing.Bitmap(area.Width,area.Height,area.Width*4,Drawing.Imaging.PixelFormat.Format32bppPArgb,bits);
                canvas=Drawing.Graphics.FromImage(bitmap);
                canvas.CompositingMode=Drawing.Drawing2D.CompositingMode.SourceOver;
                canvas.CompositingQuality=Drawing.Drawing2D.CompositingQuality.HighSpeed;
                canvas.InterpolationMode=Drawing.Drawing2D.InterpolationMode.Low;
                canvas.PixelOffsetMode=Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            }
        }
        /// <summary>
        /// Weather layers keep the full monitor. A needed area that does not fit grows the buffer
        /// to the union right away. A smaller need shrinks it only once it is at most half the
        /// height and has held for 3 s. Example: a 1920x1080 buffer whose content needs 1920x400
        /// stays put until 3 s pass (400*2 &lt; 1080), then shrinks; a need of 1920x600 never
        /// shrinks it. A size change releases everything, and EnsureResources rebuilds at the new
        /// size.
        /// </summary>
        void FitResources(Rect occupied) {
            if(WeatherLayer)return;
            Drawing.Rectangle required=SnowSurfaceBounds.Fit(monitorArea,occupied);
            double now=SnowFlight.Now;
            if(required!=lastRequiredArea) {
                lastRequiredArea=required;
                requiredAreaSince=now;
            }
            Drawing.Rectangle next=required;
            if(resourcesCreated) {
                if(area.Contains(required)) {
                    if(required.Height*2>=area.Height||now-requiredAreaSince<3)return;
                } else {
                    next=Drawing.Rectangle.Union(area,required);
                }
            }
            if(area==next)return;
            ReleaseResources();
            area=next;
            damage=new SnowDibDamage(area.Width,area.Height);
        }
        /// <summary>
        /// Fills visible with the parts of the item not hidden by windows above its layer. Weather
        /// layers also cut out taskbars.
        /// </summary>
        void ClipItem(DesktopSnowWorld world,DrawItem item,bool protectTaskbar) {
            world.Visibility.Clip(item.Bounds,item.Layer,visible,scratch,item.Garland,behindNativePopup);
            if(protectTaskbar)TreeLayerPolicy.ClipTaskbars(item.Bounds,world.Visibility.TaskbarBounds,visible,scratch);
        }
        /// <summary>
        /// A recoverable rendering exception marks the layer Lost instead of propagating; Run then
        /// swaps in a CPU replacement. Any other exception reaches Run's outer handler and stops
        /// the effect.
        /// </summary>
        internal bool Present(DesktopSnowWorld.Sprite[] sprites,int count,SnowArt art,DesktopSnowWorld world) {
            if(Lost||SnowFlight.Now<retryAfter)return false;
            try { return PresentFrame(sprites,count,art,world); }
            catch(Exception exception) {
                if(!SnowRenderDiagnostics.Recoverable(exception))throw;
                SnowRenderDiagnostics.Record("surface-recovery",exception);
                Lost=true;
                return false;
            }
        }
        /// <summary>
        /// Only GPU surfaces hold their own copy of the atlas. The CPU path reads art.Pixels
        /// directly on every draw, so it needs no upload.
        /// </summary>
        internal void UpdateAtlas(SnowArt art) {
            if(gpu==null||Lost)return;
            try { gpu.UpdateAtlas(art.Pixels,1024,art.CurrentHeight); }
            catch(Exception exception) {
                if(!SnowRenderDiagnostics.Recoverable(exception))throw;
                SnowRenderDiagnostics.Record("atlas-recovery",exception);
                Lost=true;
            }
        }
        /// <summary>
        /// Builds the draw list from snow paths and sprites. A first clipping pass decides whether
        /// anything is visible and where. The surface is then fitted and created, every visible
        /// fragment is drawn, and the frame is presented. Returns false when nothing was shown or
        /// the surface was lost.
        /// </summary>
        internal bool PresentFrame(DesktopSnowWorld.Sprite[] sprites,int count,SnowArt art,DesktopSnowWorld world) {
            // Computed before any clipping, because Clip takes this flag and a popup above the
            // overlay changes what counts as hidden.
            behindNativePopup=!WeatherLayer&&form!=null&&form.PlaceBelowNativePopup(PopupAnchor);
            frame++;
            items.Clear();
            Rect occupied=new Rect(monitorArea.Left,monitorArea.Top,monitorArea.Width,monitorArea.Height);
            // Snow paths belong only to the ordinary layer. They are drawn when weather is
            // visible, or on frames the world marks as closed-snow-only.
            if((WeatherVisible||world.ClosedSnowOnlyFrame)&&!WeatherLayer) foreach(SnowPath p in world.SnowPaths()) {
                Rect rect=Rect.Intersect(p.Bounds,occupied);
                if(rect.IsEmpty||rect.Width<=0||rect.Height<=0)continue;
                items.Add(new DrawItem{Path=p,Order=world.Visibility.Order(p.Layer),Layer=p.Layer,Sequence=items.Count,Bounds=rect});
            }
            // Each sprite goes to exactly one layer of the pair, the one whose WeatherLayer flag
            // matches the sprite's Weather flag.
            for(int i=0;i<count;++i) {
                DesktopSnowWorld.Sprite sprite=sprites[i];
                if(sprite.Weather!=WeatherLayer)continue;
                Rect rect=Rect.Intersect(SnowSpriteTransform.Bounds(sprite),occupied);
                if(rect.IsEmpty||rect.Width<=0||rect.Height<=0)continue;
                // ClipBottom trims the sprite's lower part. Example: bounds top 100, height 50,
                // ClipBottom 130 gives height 30; a ClipBottom of 90 leaves nothing, and the
                // sprite is skipped.
                bool clipped=sprite.ClipBottom.HasValue&&rect.Bottom>sprite.ClipBottom.Value;
                if(clipped) {
                    double remaining=sprite.ClipBottom.Value-rect.Top;
                    if(remaining<=0)continue;
                    rect.Height=remaining;
                }
                // Sprites marked BehindSnow get Sequence int.MinValue+i, so within the same Order
                // they sort before every path and ordinary sprite while keeping their own relative
                // order.
                items.Add(new DrawItem{Sprite=i,Order=world.Visibility.Order(sprite.Layer),Layer=sprite.Layer,Sequence=sprite.BehindSnow?int.MinValue+i:items.Count,Bounds=rect,Garland=sprite.Garland,ClippedSprite=clipped});
            }
            // Snow paths and snowmen preserve world order.
            items.Sort(itemOrder);
            // Only the weather layer cuts taskbars out of its items.
            bool protectTaskbar=WeatherLayer;
            bool any=false;
            Rect region=Rect.Empty;
            // The first pass only learns whether any item is visible and the union of visible
            // parts. The weather layer stops at the first visible item because it never resizes,
            // so it needs no region.
            foreach(DrawItem item in items) {
                ClipItem(world,item,protectTaskbar);
                if(visible.Count==0)continue;
                any=true;
                if(WeatherLayer)break;
                foreach(Rect rect in visible)region.Union(rect);
            }
            // With nothing visible, a CPU surface that showed content is cleared once, so stale
            // pixels cannot flash when it is revealed again. After 2 s with no content the surface
            // is released.
            if(!any) {
                if(hadContent && canvas!=null) {
                    canvas.Flush(Drawing.Drawing2D.FlushIntention.Sync);
                    canvas.Clear(Drawing.Color.Transparent);
                    canvas.Flush(Drawing.Drawing2D.FlushIntention.Sync);
                    damage.Reset();
                }
                hadContent=false;
                Hide();
                if(resourcesCreated&&SnowFlight.Now-lastContent>=2)ReleaseResources();
                return false;
            }
            lastContent=SnowFlight.Now;
            // The buffer is fitted before it is created, so a released or resized surface is
            // rebuilt at the new area.
            FitResources(region);
            EnsureResources();
            hadContent=true;
            bool flushed=false;
            if(gpu!=null) gpu.Begin();
            else {
                // The CPU buffer is fully cleared on its first frame or when the damage tracker
                // prefers it. Otherwise only the areas recorded last frame are wiped. This frame's
                // bounds are then recorded for the next clear.
                bool clear=!initializedPixels||damage.PreferFullClear;
                if(clear){canvas.Clear(Drawing.Color.Transparent);damage.Reset();initializedPixels=true;}
                else damage.Clear(bits);
                foreach(DrawItem item in items)damage.Record(item.Bounds,area.Left,area.Top);
            }
            // The second pass clips each item again because visible is shared and was overwritten
            // by the first pass.
            foreach(DrawItem item in items) {
                ClipItem(world,item,protectTaskbar);
                if(visible.Count==0)continue;
                // An item left whole as one rectangle needs no clip push or GDI+ state save, which
                // is the common, cheapest case.
                bool single=!item.ClippedSprite&&visible.Count==1&&visible[0]==item.Bounds;
                // CPU drawing of a path uses a cached GraphicsPath and brush; GPU drawing takes
                // the SnowPath directly.
                CpuPath cached=item.Path!=null&&gpu==null?PreparePath(item.Path):null;
                foreach(Rect rect in visible) {
                    Rect clip=rect;
                    // Clip rectangles are in screen coordinates; subtracting the buffer origin
                    // puts them in surface pixels.
                    clip.Offset(-area.Left,-area.Top);
                    if(gpu!=null) {
                        if(!single)gpu.PushClip(clip);
                        try {
                            if(item.Path!=null)gpu.DrawSnow(item.Path,area.Left,area.Top);
                            else {
                                DesktopSnowWorld.Sprite sprite=sprites[item.Sprite];
                                if(sprite.Pose.HasValue) {
                                    Matrix pose=sprite.Pose.Value;
                                    // Sprite poses are in screen space, so the pose is shifted by
                                    // the buffer origin before drawing into the local surface.
                                    pose.Translate(-area.Left,-area.Top);
                                    gpu.DrawAffine(art.Rects[sprite.Art],sprite.Bounds,sprite.Alpha,pose,sprite.Mask,area.Left,area.Top);
                                } else {
                                    Rect local=sprite.Bounds;local.Offset(-area.Left,-area.Top);
                                    gpu.Draw(art.Rects[sprite.Art],local,sprite.Alpha,sprite.Angle,sprite.Mask,area.Left,area.Top);
                                }
                            }
                        } finally { if(!single)gpu.PopClip(); }
                        continue;
                    }
                    if(item.Path==null) {
                        DesktopSnowWorld.Sprite sprite=sprites[item.Sprite];
                        // Pending GDI+ path fills must finish before sprites are written straight
                        // into the DIB bits; the flag is reset after each path fill so the next
                        // raw write flushes again.
                        if(!flushed){canvas.Flush(Drawing.Drawing2D.FlushIntention.Sync);flushed=true;}
                        Rect local=sprite.Bounds;local.Offset(-area.Left,-area.Top);
                        // A null target means no clipping for a whole single-rectangle item;
                        // otherwise the sprite is limited to this visible fragment.
                        Rect? target=single?(Rect?)null:clip;
                        if(sprite.Pose.HasValue) {
                            Matrix pose=sprite.Pose.Value;
                            pose.Translate(-area.Left,-area.Top);
                            SoftwareSnowSprites.DrawAffine(bits,area.Width,area.Height,art.Pixels,4096,art.Rects[sprite.Art],sprite.Bounds,sprite.Alpha,pose,target,sprite.Mask,area.Left,area.Top);
                        } else {
                            SoftwareSnowSprites.Draw(bits,area.Width,area.Height,art.Pixels,4096,art.Rects[sprite.Art],local,sprite.Alpha,sprite.Angle,target,sprite.Mask,area.Left,area.Top);
                        }
                        continue;
                    }
                    flushed=false;
                    // GDI+ state is saved only when a clip is set. The single case instead resets
                    // the transform and smoothing afterwards, which restores the same settings at
                    // lower cost.
                    Drawing.Drawing2D.GraphicsState state=single?null:canvas.Save();
                    try {
                        if(!single)canvas.SetClip(new Drawing.RectangleF((float)clip.X,(float)clip.Y,(float)clip.Width,(float)clip.Height),Drawing.Drawing2D.CombineMode.Intersect);
                        canvas.SmoothingMode=Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        // Path coordinates are relative to the path's own X and Y, so the
                        // transform moves them into surface space.
                        canvas.TranslateTransform((float)(item.Path.X-area.Left),(float)(item.Path.Y-area.Top));
                        canvas.FillPath(cached.Brush,cached.Path);
                    } finally {
                        if(state!=null)canvas.Restore(state);
                        else {
                            canvas.ResetTransform();
                            canvas.SmoothingMode=Drawing.Drawing2D.SmoothingMode.None;
                        }
                    }
                }
            }
            // Every 120 CPU frames, cached paths unseen for more than 120 frames are freed.
            // Example: at frame 240, a path last seen at frame 100 (140 frames ago) is disposed
            // and removed.
            if(gpu==null&&frame%120==0) {
                List<long> dead=new List<long>();
                foreach(KeyValuePair<long,CpuPath> pair in paths)if(frame-pair.Value.Seen>120)dead.Add(pair.Key);
                foreach(long hash in dead){
                    CpuPath stale=paths[hash];
                    if(stale.Path!=null)stale.Path.Dispose();
                    if(stale.Brush!=null)stale.Brush.Dispose();
                    paths.Remove(hash);
                }
            }
            // A failed GPU End marks the layer Lost without revealing the popup.
            if(gpu!=null) { if(!gpu.End(false)){Lost=true;return false;} }
            else {
                canvas.Flush(Drawing.Drawing2D.FlushIntention.Sync);
                // Uploads the whole DIB to the layered window at the buffer's screen position with
                // per-pixel alpha (ULW_ALPHA, and Format 1 for a premultiplied source alpha
                // channel). A failed upload marks the layer Lost.
                NativePoint point=new NativePoint(area.Left,area.Top),size=new NativePoint(area.Width,area.Height),source=new NativePoint(0,0);
                Blend blend=new Blend{Alpha=255,Format=1};
                bool updated=UpdateLayeredWindow(form.Handle,IntPtr.Zero,ref point,ref size,dc,ref source,0,ref blend,2);
                if(!updated){SnowRenderDiagnostics.Record("layered-upload",null);Lost=true;return false;}
            }
            // Reveal may move the popup to the top of the topmost band, so the ordinary layer
            // re-applies its place below a native popup afterwards.
            form.Reveal(taskbar,TreeOwner);
            if(!WeatherLayer)form.PlaceBelowNativePopup(PopupAnchor);
            shown=true;
            return true;
        }
        /// <summary>
        /// Cache keyed by path Id; the polygon and brush are rebuilt only when the path's Version
        /// differs from the cached one. The initial Version of -1 forces a build on first use. Seen
        /// is updated every call, so the 120-frame eviction keeps live paths.
        /// </summary>
        CpuPath PreparePath(SnowPath path){
            CpuPath cached;
            if(!paths.TryGetValue(path.Id,out cached)){cached=new CpuPath();paths.Add(path.Id,cached);}
            cached.Seen=frame;
            if(cached.Version!=path.Version){
                if(cached.Path!=null)cached.Path.Dispose();
                if(cached.Brush!=null)cached.Brush.Dispose();
                Drawing.PointF[] points=new Drawing.PointF[path.Count];
                // Coordinates are interleaved x,y pairs, so point i reads entries 2i and 2i+1.
                for(int i=0;i<points.Length;++i)points[i]=new Drawing.PointF((float)path.Coordinates[2*i],(float)path.Coordinates[2*i+1]);
                cached.Path=new Drawing.Drawing2D.GraphicsPath(Drawing.Drawing2D.FillMode.Winding);
                cached.Path.AddPolygon(points);
                // A vertical white-to-blue-grey gradient spans the path's top and bottom. Math.Max
                // keeps the two gradient points at least 0.1 apart when the path has no height.
                cached.Brush=new Drawing.Drawing2D.LinearGradientBrush(new Drawing.PointF(0,(float)path.Top),new Drawing.PointF(0,(float)Math.Max(path.Top+0.1,path.Bottom)),Drawing.Color.White,Drawing.Color.FromArgb(202,220,233));
                cached.Version=path.Version;
            }
            return cached;
        }
        /// <summary>
        /// Hides the popup but keeps the surface, so a quick return to content needs no rebuild.
        /// </summary>
        internal void Hide() {
            if(form!=null&&shown)form.Conceal();
            shown=false;
        }
        public void Dispose() { ReleaseResources(); }
        /// <summary>
        /// Frees everything in dependency order. The Graphics and Bitmap go before the DIB whose
        /// memory they wrap, and the DIB is deselected from the DC before it and the DC are
        /// deleted. The flags are reset so the next frame with content recreates the surface from
        /// scratch.
        /// </summary>
        void ReleaseResources() {
            foreach(CpuPath cached in paths.Values) {
                if(cached.Path!=null)cached.Path.Dispose();
                if(cached.Brush!=null)cached.Brush.Dispose();
            }
            paths.Clear();
            if(gpu!=null)gpu.Dispose();
            if(canvas!=null)canvas.Dispose();
            if(bitmap!=null)bitmap.Dispose();
            if(old!=IntPtr.Zero)SelectObject(dc,old);
            if(dib!=IntPtr.Zero)DeleteObject(dib);
            if(dc!=IntPtr.Zero)DeleteDC(dc);
            if(form!=null)form.Dispose();
            gpu=null;canvas=null;bitmap=null;form=null;
            dc=dib=old=bits=IntPtr.Zero;
            resourcesCreated=initializedPixels=shown=hadContent=false;
            damage.Reset();
        }

        /// <summary>
        /// One entry of the per-frame draw list. Sprite indexes the caller's sprite array when Path
        /// is null, and Bounds is already cut to the monitor and to ClipBottom.
        /// </summary>
        struct DrawItem { internal SnowPath Path; internal int Sprite,Order,Sequence; internal long Layer; internal Rect Bounds; internal bool Garland,ClippedSprite; }
        static readonly IComparer<DrawItem> itemOrder=new ItemOrder();
        sealed class ItemOrder:IComparer<DrawItem> {
            /// <summary>
            /// Higher Order draws first, and ties follow Sequence ascending. Example: Orders 5 and
            /// 2 draw as 5 then 2; two items of Order 3 with Sequences 4 and 1 draw 1 then 4.
            /// </summary>
            public int Compare(DrawItem a,DrawItem b) {
                int order=b.Order.CompareTo(a.Order);
                return order!=0?order:a.Sequence.CompareTo(b.Sequence);
            }
        }
        /// <summary>
        /// Cached GDI+ objects for one snow path. Seen is the frame it was last used, and Version
        /// -1 means nothing has been built yet.
        /// </summary>
        sealed class CpuPath { internal int Seen,Version=-1; internal Drawing.Drawing2D.GraphicsPath Path; internal Drawing.Drawing2D.LinearGradientBrush Brush; }
    }

    /// <summary>
    /// A borderless, non-activating layered popup used for the snow, weather and input windows. The
    /// input flag decides whether it accepts mouse hits; the weather flag changes how it is
    /// stacked.
    /// </summary>
    internal sealed class Popup : Form {
        readonly bool gpu,input,weather;
        internal Popup(Drawing.Rectangle bounds,bool gpu,bool input,bool weather=false) {
            this.gpu=gpu;this.input=input;this.weather=weather;
            FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;
            // Weather popups are not made topmost here, because PlaceWeather positions them
            // relative to the taskbar and tree windows.
            Bounds=bounds;Text=weather?"Rendano app · weather":"Rendano app · snow";TopMost=!weather;
            AutoScaleMode=AutoScaleMode.None;
            // Reading Handle creates the native window now, so it exists before the GPU surface
            // and SetLayeredWindowAttributes use it.
            IntPtr h=Handle;
            // A GPU popup is layered but never gets UpdateLayeredWindow calls, so a constant full
            // alpha (LWA_ALPHA) makes it visible.
            if(gpu)SetLayeredWindowAttributes(Handle,0,255,2);
        }
        protected override bool ShowWithoutActivation{get{return true;}}
        protected override CreateParams CreateParams {
            get {
                CreateParams p=base.CreateParams;
                // Adds WS_EX_NOACTIVATE, WS_EX_LAYERED and WS_EX_TOOLWINDOW (no taskbar or Alt+Tab
                // entry), plus WS_EX_NOREDIRECTIONBITMAP for GPU popups whose content comes from
                // the surface.
                p.ExStyle|=0x08000000|0x00080000|0x00000080|(gpu?0x00200000:0);
                // Non-input popups add WS_EX_TRANSPARENT so mouse input passes to the windows
                // beneath.
                if(!input)p.ExStyle|=0x20;
                return p;
            }
        }
        protected override void WndProc(ref Forms.Message m) {
            // WM_MOUSEACTIVATE answered with MA_NOACTIVATE, so clicking the input popup never
            // takes focus from the user's window.
            if(m.Msg==0x21){m.Result=new IntPtr(3);return;}
            // Non-input popups answer WM_NCHITTEST with HTTRANSPARENT, sending hits to windows
            // below.
            if(!input&&m.Msg==0x84){m.Result=new IntPtr(-1);return;}
            base.WndProc(ref m);
        }
        /// <summary>
        /// Weather popups go through PlaceWeather and are shown there if hidden. Other popups are
        /// moved to HWND_TOPMOST without moving, sizing or activating, with SWP_SHOWWINDOW added
        /// only when hidden. A visible popup that is already topmost is left alone.
        /// </summary>
        internal void Reveal(IntPtr taskbar=default(IntPtr),IntPtr tree=default(IntPtr)) {
            if(weather) {
                PlaceWeather(taskbar,!IsWindowVisible(Handle),tree);
                return;
            }
            const uint flags=0x0001|0x0002|0x0010|0x0200;
            bool visible=IsWindowVisible(Handle);
            if(visible&&NativeTopmost)return;
            // The diagnostic is recorded only when a visible popup had lost its topmost style and
            // got it back.
            if(SetWindowPos(Handle,new IntPtr(-1),0,0,0,0,flags|(visible?0u:0x0040u))&&visible)SnowRenderDiagnostics.RecordState("topmost-restored");
        }

        /// <summary>
        /// Succeeds only when the popup is a different, visible window with WS_EX_TOPMOST and this
        /// window is topmost too. The window is inserted after the popup in z-order, which puts it
        /// directly below, and the result is rechecked.
        /// </summary>
        internal bool PlaceBelowNativePopup(IntPtr popup) {
            if(popup==IntPtr.Zero||popup==Handle||!IsNativeWindow(popup)||!IsWindowVisible(popup)||(PopupStyle(popup,-20)&0x00000008)==0||!NativeTopmost)return false;
            if(!IsAbove(popup,Handle)&&!SetWindowPos(Handle,popup,0,0,0,0,0x0001|0x0002|0x0010|0x0200))return false;
            return NativeTopmost&&IsAbove(popup,Handle);
        }
        [DllImport("user32.dll",EntryPoint="GetWindowLongW")]static extern int PopupStyle(IntPtr hwnd,int index);
        [DllImport("user32.dll",EntryPoint="IsWindow")]static extern bool IsNativeWindow(IntPtr hwnd);
        /// <summary>
        /// Reads WS_EX_TOPMOST from the extended style (GWL_EXSTYLE).
        /// </summary>
        private bool NativeTopmost { get { return (PopupStyle(Handle,-20)&0x00000008)!=0; } }
        /// <summary>
        /// Does nothing for hidden weather popups unless asked to show. A topmost style is dropped
        /// first with HWND_NOTOPMOST. With a visible tree window, the popup goes directly below it,
        /// but only when the policy says the current order needs changing.
        /// </summary>
        internal void PlaceWeather(IntPtr taskbar,bool show=false,IntPtr tree=default(IntPtr)) {
            if(!weather||(!show&&!IsWindowVisible(Handle)))return;
            uint flags=0x0001|0x0002|0x0010|0x0200|(show?0x0040u:0u);
            bool topmost=NativeTopmost;
            if(topmost)SetWindowPos(Handle,new IntPtr(-2),0,0,0,0,0x0001|0x0002|0x0010|0x0200);
            bool treeVisible=tree!=IntPtr.Zero&&tree!=Handle&&IsWindowVisible(tree);
            if(treeVisible) {
                if(!TreeLayerPolicy.NeedsWeatherPlacement(show,topmost,IsAbove(tree,Handle)))return;
                SetWindowPos(Handle,tree,0,0,0,0,flags);
                return;
            }
            // No external layer: keep it above ordinary windows but below an existing topmost taskbar.
            if(show||topmost)SetWindowPos(Handle,new IntPtr(-2),0,0,0,0,flags);
        }
        /// <summary>
        /// SW_HIDE, and only when visible, so repeated hides are cheap.
        /// </summary>
        internal void Conceal() { if(IsWindowVisible(Handle))ShowWindow(Handle,0); }
        /// <summary>
        /// An empty background paint keeps WinForms from erasing the layered content.
        /// </summary>
        protected override void OnPaintBackground(Forms.PaintEventArgs e) {}
    }

    /// <summary>
    /// A nearly invisible popup spanning all screens that takes mouse input only inside a window
    /// region. The region covers snowballs and grabbable snow caps. Mouse handlers run on the
    /// worker thread through DoEvents, and a left press starts a SnowballGesture that Advance
    /// drives each frame.
    /// </summary>
    sealed class InputWindow : IDisposable {
        readonly DesktopSnowWorld world;
        readonly Popup form;
        internal bool Active{get{return held!=null;}}
        DesktopSnowWorld.Ball held;
        SnowballGesture gesture;
        readonly List<Rect> visible=new List<Rect>(),scratch=new List<Rect>();
        /// <summary>
        /// lastShape is the hash of the geometry the current region was built from. shapeValid says
        /// whether that hash may be trusted, and hasShape whether the region was non-empty.
        /// </summary>
        ulong lastShape;bool shapeValid,hasShape;
        internal InputWindow(DesktopSnowWorld world) {
            this.world=world;
            Drawing.Rectangle all=Drawing.Rectangle.Empty;
            // Screens are unioned into one bounding rectangle, with coordinates truncated to whole
            // pixels.
            foreach(Rect area in world.Screens)
                all=all.IsEmpty?new Drawing.Rectangle((int)area.X,(int)area.Y,(int)area.Width,(int)area.Height):Drawing.Rectangle.Union(all,
                    new Drawing.Rectangle((int)area.X,(int)area.Y,(int)area.Width,(int)area.Height));
            form=new Popup(all,false,true,false);
            // An alpha of 1 out of 255 leaves the popup practically invisible, while the region
            // set in UpdateShape limits where it takes clicks.
            SetLayeredWindowAttributes(form.Handle,0,1,2);
            form.Cursor=Forms.Cursors.Hand;
            form.MouseDown+=Down;
            form.MouseMove+=Move;
            form.MouseUp+=Up;
            // Losing capture for any reason ends the gesture, so a drag cannot stay attached to a
            // released button.
            form.MouseCaptureChanged+=delegate{if(!form.Capture)Release();};
        }
        /// <summary>
        /// Right-click cycles a ball's colour through 6 values with Ctrl held (virtual key 17), or
        /// its hat through 4 values otherwise, and marks it personalised; watercolour snowmen are
        /// left unchanged. Left press returns when any system popup input area exists. A press that
        /// misses a ball but hits snow collects a new ball there and starts a drag.
        /// </summary>
        void Down(object sender,Forms.MouseEventArgs e) {
            if(OwnMenuVisibility.AnyOpen)return;
            Drawing.Point p=form.PointToScreen(e.Location);
            DesktopSnowWorld.Ball ball=world.Hit(p.X,p.Y);
            if(e.Button==Forms.MouseButtons.Right) {
                if(ball!=null && !world.WatercolorSnowmen) {
                    if((GetAsyncKeyState(17)&0x8000)!=0) ball.Colour=(ball.Colour+1)%6;
                    else ball.Hat=(ball.Hat+1)%4;
                    ball.Personal=true;
                }
                return;
            }
            if(e.Button!=Forms.MouseButtons.Left)return;
            foreach(Rect popup in world.Visibility.SystemPopupInputBounds)return;
            if(ball==null) {
                DesktopSnowWorld.Edge edge=world.HitSnow(p.X,p.Y);
                if(edge!=null)ball=world.CollectBall(p.X,p.Y);
            }
            if(ball==null)return;
            held=ball;gesture=new SnowballGesture(world,ball,new Point(p.X,p.Y),
                PointerDpiScale(p.X,p.Y),SnowFlight.Now);
            form.Capture=true;
        }

        /// <summary>
        /// Ignored unless a drag is in progress; positions are converted to screen coordinates,
        /// matching the world.
        /// </summary>
        void Move(object sender,Forms.MouseEventArgs e) {
            if(held==null)return;
            Drawing.Point p=form.PointToScreen(e.Location);
            gesture.Move(new Point(p.X,p.Y),SnowFlight.Now);
        }
        void Up(object sender,Forms.MouseEventArgs e) { Release();form.Capture=false; }

        /// <summary>
        /// Ends the drag if the held ball has left the world. A drag cut short by a system popup
        /// gets its shape rebuilt at once. Otherwise the gesture advances by the frame's dt.
        /// </summary>
        internal void Advance(double dt) {
            if(held==null)return;
            if(!world.Balls.Contains(held)){Release();form.Capture=false;return;}
            if(ReleaseForSystemPopup()){UpdateShape();return;}
            gesture.Advance(dt);
        }

        /// <summary>
        /// Lets the gesture finish its throw at the current time before the references are dropped.
        /// </summary>
        void Release() {
            if(held==null)return;
            gesture.Release(SnowFlight.Now);
            held=null;gesture=null;
        }

        /// <summary>
        /// Any system popup input area ends the drag through the world with its first flag set,
        /// skips the gesture's own release, and invalidates the cached shape.
        /// </summary>
        private bool ReleaseForSystemPopup() {
            if(held==null)return false;
            foreach(Rect popup in world.Visibility.SystemPopupInputBounds) {
                world.EndDrag(true,false,false);
                held=null;gesture=null;form.Capture=false;shapeValid=false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns effective DPI over 96 for the nearest monitor (MONITOR_DEFAULTTONEAREST); 144
        /// DPI gives 1.5. Systems without shcore or the export, or a failed query, give 1.
        /// </summary>
        private static double PointerDpiScale(int x,int y) {
            try {
                uint dpiX,dpiY;
                // Use the monitor currently under the pointer, because the pointer
                // can be thrown onto a monitor with a different DPI.
                IntPtr monitor=MonitorFromPoint(new NativePoint(x,y),2);
                if(monitor!=IntPtr.Zero&&GetDpiForMonitor(monitor,0,out dpiX,out dpiY)==0&&
                    dpiX>0)return dpiX/96.0;
            } catch(DllNotFoundException) { } catch(EntryPointNotFoundException) { }
            return 1;
        }

        /// <summary>
        /// Idle input windows are shown only while the pointer is within reach of something
        /// grabbable; a drag in progress always keeps the shape updating.
        /// </summary>
        internal void UpdateShapeNearPointer(bool available,NativePoint pointer) {
            if(OwnMenuVisibility.AnyOpen) { Hide(); return; }
            if(held==null&&(!available||!HasNearbyTarget(pointer.X,pointer.Y))) {
                form.Conceal();
                return;
            }
            UpdateShape();
        }
        /// <summary>
        /// Example: a ball of radius 20 at (100,100) has a reach of 48, so a pointer at (130,130),
        /// about 42.4 away, counts. For edges, x is clamped into the edge before sampling, and a
        /// cell counts only if exposed and taller than 1 px, with 28 px of slack above and below.
        /// </summary>
        private bool HasNearbyTarget(double x,double y) {
            const double radius=28;
            foreach(DesktopSnowWorld.Ball ball in world.Balls) {
                Point c=world.RenderCenter(ball);
                double limit=ball.R+radius;
                double dx=x-c.X,dy=y-c.Y;
                if(dx*dx+dy*dy<=limit*limit)return true;
            }
            foreach(DesktopSnowWorld.Edge edge in world.Edges) {
                if(!edge.Active(world.Settings)||x<edge.X-radius||x>edge.X+edge.Width+radius)continue;
                double local=Math.Max(0,Math.Min(edge.Width,x-edge.X));
                double top=edge.BaseY(local);
                int i=edge.Index(local);
                if(edge.Exposed[i]&&edge.HeightAt(i)>1&&
                    y>=top-edge.HeightAt(i)-radius&&
                    y<=top+radius)return true;
            }
            return false;
        }
        /// <summary>
        /// One step of a 64-bit FNV-1a-style hash using the standard prime, applied to whole 64-bit
        /// values rather than single bytes.
        /// </summary>
        static void HashValue(ref ulong hash,long value) {
            hash=(hash^(ulong)value)*1099511628211ul;
        }
        /// <summary>
        /// Rounds to half-pixel units. Example: 10.2 gives 20 and 10.3 gives 21, so movements under
        /// a quarter pixel rarely change the hash.
        /// </summary>
        static long HalfPixel(double value) {
            return (long)Math.Round(value*2);
        }
        /// <summary>
        /// Fingerprints everything the input region depends on: balls, active edges with their
        /// exposed snow heights, and system popup areas. UpdateShape rebuilds the costly region
        /// only when this changes. Counts are hashed too, so adding or removing an element alters
        /// the result even when values repeat.
        /// </summary>
        ulong ShapeHash() {
            ulong hash=1469598103934665603UL;
            HashValue(ref hash,world.Balls.Count);
            foreach(DesktopSnowWorld.Ball ball in world.Balls) {
                Point c=world.RenderCenter(ball);
                HashValue(ref hash,HalfPixel(c.X)); HashValue(ref hash,HalfPixel(c.Y));
                HashValue(ref hash,HalfPixel(ball.R)); HashValue(ref hash,ball.Layer);
            }
            HashValue(ref hash,world.Edges.Count);
            foreach(DesktopSnowWorld.Edge edge in world.Edges) {
                HashValue(ref hash,edge.Id); HashValue(ref hash,HalfPixel(edge.X));
                HashValue(ref hash,HalfPixel(edge.Y)); HashValue(ref hash,HalfPixel(edge.Width));
                HashValue(ref hash,HalfPixel(edge.Height)); HashValue(ref hash,HalfPixel(edge.Corner));
                HashValue(ref hash,edge.Order); HashValue(ref hash,edge.Taskbar?1:0);
                HashValue(ref hash,edge.Suppressed?1:0);
                HashValue(ref hash,edge.Active(world.Settings)?1:0);
                Rect ownership=edge.TaskbarBounds;
                if(!ownership.IsEmpty) {
                    HashValue(ref hash,HalfPixel(ownership.X)); HashValue(ref hash,HalfPixel(ownership.Y));
                    HashValue(ref hash,HalfPixel(ownership.Width)); HashValue(ref hash,HalfPixel(ownership.Height));
                }
                HashValue(ref hash,edge.Snow.Length);
                // Cells that cannot be grabbed hash as -1, so only changes to reachable snow
                // matter.
                for(int i=0;i<edge.Snow.Length;i++)HashValue(ref hash,edge.Exposed[i]&&edge.HeightAt(i)>1?
                    HalfPixel(edge.HeightAt(i)):-1);
            }
            int popupCount=0;
            foreach(Rect popup in world.Visibility.SystemPopupInputBounds) {
                popupCount++;
                // Popup rectangles hash their exact bit patterns, so any change at all rebuilds
                // the shape.
                HashValue(ref hash,BitConverter.DoubleToInt64Bits(popup.X));
                HashValue(ref hash,BitConverter.DoubleToInt64Bits(popup.Y));
                HashValue(ref hash,BitConverter.DoubleToInt64Bits(popup.Width));
                HashValue(ref hash,BitConverter.DoubleToInt64Bits(popup.Height));
            }
            HashValue(ref hash,popupCount);
            return hash;
        }
        /// <summary>
        /// Ends any drag first, so no gesture stays active while the window is hidden.
        /// </summary>
        internal void Hide() {
            Release();form.Capture=false;form.Conceal();
        }
        public void Dispose() { Release();form.Dispose(); }

        /// <summary>
        /// While dragging, the region is frozen unless a system popup ends the drag. An unchanged
        /// hash just re-shows a non-empty shape. Otherwise the region is rebuilt as the union of
        /// visible ellipses around balls and visible slices of snow caps, in coordinates relative
        /// to the popup's origin.
        /// </summary>
        internal void UpdateShape() {
            if(held!=null && !ReleaseForSystemPopup())return;
            ulong hash=ShapeHash();
            if(shapeValid&&lastShape==hash) {
                if(hasShape)form.Reveal();
                return;
            }
            shapeValid=true;lastShape=hash;
            Drawing.Region union=new Drawing.Region();union.MakeEmpty();
            Drawing.Point origin=form.Bounds.Location;
            bool anyShape=false;
            foreach(DesktopSnowWorld.Ball ball in world.Balls) {
                Point c=world.RenderCenter(ball);
                // Anti-aliased pixels outside the ball's body remain visible art;
                // giving only the hit surface that margin avoids a thin cutout.
                const float margin=3;
                Rect snowman=new Rect(c.X-ball.R-margin,c.Y-ball.R-margin,
                    ball.R*2+margin*2,ball.R*2+margin*2);
                world.Visibility.ClipForInput(snowman,ball.Layer,visible,scratch);
                using(Drawing.Drawing2D.GraphicsPath path=new Drawing.Drawing2D.GraphicsPath()) {
                    path.AddEllipse((float)(snowman.X-origin.X),(float)(snowman.Y-origin.Y),
                        (float)snowman.Width,(float)snowman.Height);
                    using(Drawing.Region ballRegion=new Drawing.Region(path)) {
                        foreach(Rect rect in visible) {
                            using(Drawing.Region visibleRegion=new Drawing.Region(
                                new Drawing.RectangleF((float)(rect.X-origin.X),(float)(rect.Y-origin.Y),
                                    (float)rect.Width,(float)rect.Height))) {
                                // Each ellipse is cut to the parts not covered by windows above
                                // the ball's layer.
                                visibleRegion.Intersect(ballRegion);
                                union.Union(visibleRegion);anyShape=true;
                            }
                        }
                    }
                }
            }
            // Inactive edges are skipped, and edges with no grabbable snow give an empty cap path
            // and are skipped as well.
            foreach(DesktopSnowWorld.Edge edge in world.Edges) {
                if(!edge.Active(world.Settings))continue;
                double top,bottom;
                using(Drawing.Drawing2D.GraphicsPath cap=BuildInputCap(edge,origin,out top,out bottom)) {
                    if(cap.PointCount==0)continue;
                    world.Visibility.ClipForInput(new Rect(edge.X,top,edge.Width,bottom-top),edge.Id,
                        visible,scratch);
                    using(Drawing.Region region=new Drawing.Region(cap)) {
                        // Only the visible slice participates in input.
                        foreach(Rect rect in visible) {
                            using(Drawing.Region sliceRegion=new Drawing.Region(
                                new Drawing.RectangleF((float)(rect.X-origin.X),(float)(rect.Y-origin.Y),
                                    (float)rect.Width,(float)rect.Height))) {
                                sliceRegion.Intersect(region);
                                union.Union(sliceRegion);anyShape=true;
                            }
                        }
                    }
                }
            }
            hasShape=anyShape;
            // With no shape at all the popup is concealed, so it takes no clicks anywhere.
            if(!anyShape) { union.Dispose();form.Conceal();return; }
            using(union) using(Drawing.Graphics graphics=form.CreateGraphics()) {
                IntPtr hrgn=union.GetHrgn(graphics);
                // After a successful SetWindowRgn the system owns the region handle. On failure it
                // is deleted here and the hash marked invalid, so the next call retries.
                if(SetWindowRgn(form.Handle,hrgn,false)==0) {
                    DeleteObject(hrgn);shapeValid=false;form.Conceal();return;
                }
                form.Reveal();
            }
        }
    }

    /// <summary>
    /// Per-monitor pacing state shared by both layers of one screen. Due says this pass should draw
    /// the monitor, and Presented whether either layer showed a frame.
    /// </summary>
    sealed class MonitorFrames {
        internal string Device;
        internal DisplayRefreshInfo Refresh;
        internal double Target,Rate;
        internal bool Due,Presented;
        internal readonly FrameCadence Cadence=new FrameCadence();
        internal readonly FrameMeter Meter=new FrameMeter();
    }

    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(NativePoint point,uint flags);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr monitor,int type,out uint x,out uint y);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd,IntPtr after,int x,int y,int w,int h,uint flags);
    [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr hwnd,IntPtr region,bool redraw);
    [DllImport("user32.dll")]
    static extern bool SetLayeredWindowAttributes(IntPtr hwnd,uint key,byte alpha,uint flags);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd,int command);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc,ref BitmapInfo info,uint usage,out IntPtr bits,IntPtr section,uint offset);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc,IntPtr value);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr value);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
    [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr hwnd,IntPtr screen,ref NativePoint location,ref NativePoint size,IntPtr dc,ref NativePoint source,uint key,ref Blend blend,uint flags);
    [DllImport("kernel32.dll")]
    static extern IntPtr CreateWaitableTimerEx(IntPtr attributes,string name,uint flags,uint access);
    [DllImport("kernel32.dll")]
    static extern bool SetWaitableTimer(IntPtr timer,ref long due,int period,IntPtr callback,IntPtr parameter,
        bool resume);
    /// <summary>
    /// Waits for the given handles or any queued input, so window messages wake the loop.
    /// </summary>
    [DllImport("user32.dll")] static extern uint MsgWaitForMultipleObjectsEx(uint count,IntPtr[] handles,
        uint timeout,uint mask,uint flags);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")] static extern bool GetThreadTimes(IntPtr thread,out long creation,
        out long exit,out long kernel,out long user);
    [DllImport("user32.dll",EntryPoint="GetWindow")] static extern IntPtr WindowAbove(IntPtr window,uint command);

    internal static int SnowRate(DesktopSnowSettings value,bool dragging) {
        // A non-zero selected rate replaces the automatic monitor decision;
        // zero retains the Auto behaviour.
        if (value.RenderFpsMode != 0) return FrameRatePolicy.Normalize(value.RenderFpsMode);
        // Used when no explicit rate is chosen.
        return 60;
    }
    /// <summary>
    /// Extra flags are accepted for the call shape and the result comes from the two-argument
    /// overload.
    /// </summary>
    internal static int SnowRate(DesktopSnowSettings value,bool dragging,bool windowMoving) {
        return SnowRate(value,dragging);
    }

    /// <summary>
    /// The result comes from the chosen mode and the monitor's refresh rate.
    /// </summary>
    internal static double EffectiveSnowRate(DesktopSnowSettings value,double monitorHz,bool hardware) {
        return FrameRatePolicy.Resolve(value.RenderFpsMode,monitorHz);
    }

    internal static int PresentationRate(DesktopSnowSettings value,bool dragging,
        bool windowMoving,bool treeActive) {
        return SnowRate(value,dragging);
    }
    /// <summary>
    /// Sets the world's weather budget: 1700 with GPU presentation, 600 on CPU.
    /// </summary>
    internal static int WeatherBudget(DesktopSnowSettings settings,bool hardware) {
        return hardware?1700:600;
    }
    /// <summary>
    /// Desktop work is ordinary snow (falling enabled with density above 0.001, live particles,
    /// moving balls, material, pending splats, cover clearing or closed snow), a drag, tree
    /// particles or a moving window. A paused desktop ignores it. Garland work still counts when
    /// paused, so garlands keep animating behind fullscreen occlusion.
    /// </summary>
    internal static bool HasAnimatedWork(DesktopSnowSettings value,DesktopSnowWorld world,
        bool dragging,bool treeActive,bool garlandsActive,bool windowMoving,
        bool desktopPaused=false) {
        bool ordinarySnow=value.Enabled&&((value.FallingEnabled&&value.Density>0.001)||
            world.Count>0||world.HasAnimatedBallMotion(value)||world.MaterialArea>1e-7||
                world.PendingSplatArea>0||world.ClearingCover||world.HasClosedSnow);
        return (!desktopPaused&&(dragging||ordinarySnow||treeActive||windowMoving))||
            (value.WindowGarlands&&(garlandsActive||windowMoving));
    }
    /// <summary>
    /// Main loop of the worker. Each pass pumps messages, applies settings and commands, and takes
    /// one of several idle exits or sleeps until the next frame. When a frame is due it refreshes
    /// screens and geometry, steps the simulation, collects sprites and presents every due layer.
    /// Between frames, window moves can be shown by shifting cached sprites instead of stepping the
    /// world.
    /// </summary>
    private void Run() {
        DesktopScreens.EnablePerMonitor();
        DesktopSnowWorld world=new DesktopSnowWorld();
        // Starting sprite buffer; it grows later when the world's particle capacity demands more.
        DesktopSnowWorld.Sprite[] sprites=new DesktopSnowWorld.Sprite[36384];
        List<Display> displays=new List<Display>();
        List<DesktopSnowWorld.Edge> snapshot=new List<DesktopSnowWorld.Edge>();
        WindowGarland.Motion garlandMotion=new WindowGarland.Motion();
        GarlandIdlePresentation garlandIdle=new GarlandIdlePresentation();
        CpuPresentationBudget cpuBudget=new CpuPresentationBudget();
        DesktopSnowSettings active=null;
        string lastRendererId=null;
        string appliedRenderer=null;
        DesktopScreen[] lastScreens=null;
        SnowArt art=null;
        InputWindow input=null;
        // Each next* value is a time on the SnowFlight clock when a periodic job becomes due; 0
        // makes it due on the next pass.
        double last=SnowFlight.Now,nextRefreshProbe=0,nextWindowRead=0,nextScreenCheck=0,nextInputCheck=0,nextVisibility=0;
        double hiddenSince=-1,offscreenUnusedSince=-1,nextFrame=0,nextStatus=0;
        FixedSnowClock fixedClock=new FixedSnowClock();
        var supportSnapshot=new Dictionary<long,Rect>();
        var changedMasks=new HashSet<SnowSpriteMask>();
        int prepared=0;
        bool preparedFrame=false;
        double nextTransport=0,lastPresentation=double.NegativeInfinity;
        var monitors=new List<MonitorFrames>();
        Dictionary<string,DisplayRefreshInfo> refreshes=new Dictionary<string,DisplayRefreshInfo>(
            StringComparer.OrdinalIgnoreCase);
        bool previousWorldPaused=false,garlandsProtectedFullscreen=false,needsWeatherPrime=false;
        bool cpuSampleStarted=false;
        // Thread CPU time in 100 ns units, for the adaptive CPU frame budget.
        long cpuLast=CurrentCpu100ns();
        NativePoint lastPointer=new NativePoint();
        bool hasLastPointer=false;
        // A high-resolution waitable timer is preferred, with an ordinary one as fallback;
        // 0x001F0003 is TIMER_ALL_ACCESS. A zero handle leaves the loop on plain timed waits.
        IntPtr wakeTimer=CreateWaitableTimerEx(IntPtr.Zero,null,
            0x00000002/*CREATE_WAITABLE_TIMER_HIGH_RESOLUTION*/,
            0x001F0003);
        if(wakeTimer==IntPtr.Zero)wakeTimer=CreateWaitableTimerEx(IntPtr.Zero,null,0,
            0x001F0003);
        // The event comes first and the timer second, so a count of 1 waits only for wakes and
        // messages, and 2 also ends on the timer.
        IntPtr[] wakeHandles={wake.SafeWaitHandle.DangerousGetHandle(),wakeTimer};
        try {
        // The inner handler turns any unexpected failure into a stopped status, and the outer
        // finally always releases windows, surfaces and the timer.
        try {
        Action explicitWake=delegate { if(!stop)wake.Set(); };
        using(DesktopSnowWindows windows=new DesktopSnowWindows(explicitWake)) {
        while(!stop) {
            // Dispatches messages for windows owned by this thread, so the input window's mouse
            // handlers run here between steps.
            System.Windows.Forms.Application.DoEvents();
            double now=SnowFlight.Now;
            bool transported=false;
            NativeGpuSurface.TrimIdleGraphics(now,false);
            // The budget sees the thread CPU time spent since the previous pass, in seconds (for
            // example 50,000 units is 0.005 s). Samples count only while presenting or within 0.6
            // s of a CPU presentation; otherwise the budget rests, and a failed read resets it.
            long cpuNow=CurrentCpu100ns();
            if(cpuNow<0) {
                cpuBudget.Reset(now);
                cpuSampleStarted=false;
            } else if((cpuSampleStarted||now-lastPresentation<0.6)&&cpuLast>=0&&cpuNow>=cpuLast)
                cpuBudget.Observe(now,(cpuNow-cpuLast)/1e7);
            else cpuBudget.Rest(now);
            cpuLast=cpuNow;
            DesktopSnowSettings loopSettings=settings;
            string loopRenderer=renderer;
            // A renderer switch restarts CPU budgeting, since timings from the old renderer do not
            // apply.
            if(appliedRenderer!=loopRenderer){
                cpuBudget.Reset(now);
                cpuSampleStarted=false;
                lastPresentation=double.NegativeInfinity;
                appliedRenderer=loopRenderer;
            }
            // A new settings instance invalidates pacing and idle state, schedules screen and
            // refresh checks, and marks geometry dirty. Falling weather is primed when falling
            // turns on and cleared when it turns off. The cover is adjusted from the previous
            // depth, or the new one on the first pass.
            if(!ReferenceEquals(loopSettings,active)) {
                garlandIdle.Invalidate();
                cpuBudget.Reset(now);
                lastPresentation=double.NegativeInfinity;
                nextScreenCheck=0;nextRefreshProbe=0;
                double previousDepth=active==null?loopSettings.Depth:active.Depth;
                bool fallingEnabled=loopSettings.Enabled&&loopSettings.FallingEnabled;
                if(fallingEnabled&&(active==null||!active.Enabled||!active.FallingEnabled))
                    needsWeatherPrime=true;
                if(!fallingEnabled)needsWeatherPrime=false;
                if(active!=null&&active.FallingEnabled&&!loopSettings.FallingEnabled)
                    world.ClearFallingWeather();
                active=loopSettings;
                world.ApplySettings(active);
                nextFrame=0;
                preparedFrame=false;
                foreach(MonitorFrames frame in monitors)frame.Cadence.Reset();
                world.AdjustCover(previousDepth);
                windows.Dirty=true;
                nextInputCheck=0;nextVisibility=0;
            }
            // Consumes the cross-thread requests exactly once each.
            if(Interlocked.Exchange(ref requestedWindowGeometry,0)!=0)windows.Dirty=true;
            if(Interlocked.Exchange(ref treeOrderRefresh,0)!=0)
            {windows.Dirty=true;nextVisibility=0;}
            // Commands are drained only once screens are known, so they stay queued until the
            // world has a layout.
            if(world.Screens.Length>0&&DrainCommands(world)) {
                garlandIdle.Invalidate();
                nextFrame=0;
                preparedFrame=false;
            }
            if(MaintainIdlePresentation(world,art,displays,input,now)) {
                garlandIdle.Invalidate();
                nextFrame=0;
                preparedFrame=false;
            }
            bool includeTree=active.Enabled;
            FallingSnowWindow treeWindow=treeFlight;
            NativePoint poll;
            bool pointerAvailable=GetCursorPos(out poll);
            bool pointerNearGarland=false;
            // The pointer counts as near a non-taskbar garland within 20 px past either end of the
            // edge and less than 40 px above or below its top line.
            if(active.WindowGarlands&&pointerAvailable) {
                foreach(DesktopSnowWorld.Edge edge in snapshot) {
                    if(edge.Taskbar||edge.GarlandSuppressed)continue;
                    if(poll.X>=edge.X-20&&poll.X<=edge.X+edge.Width+20&&
                        Math.Abs(poll.Y-edge.Y)<40){
                        pointerNearGarland=true;break;
                    }
                }
            }
            bool garlandOnlyFrame=active.WindowGarlands&&!HasAnimatedWork(active,world,input!=null&&input.Active,
                treeWindow!=null&&treeWindow.HasParticles,false,windows.WindowMoving,previousWorldPaused);
            bool garlandPointerChanged=garlandIdle.PointerChanged(pointerAvailable,poll,
                pointerNearGarland);
            // A pointer change while the garlands rest, with geometry unchanged, means the resting
            // picture is out of date, so the next frame is forced and the cadences reset.
            bool garlandPresentationStale=garlandPointerChanged&&garlandIdle.Resting&&!windows.Dirty;
            if(windows.Dirty||garlandPointerChanged) {
                garlandIdle.Invalidate();
                if(garlandPresentationStale)nextFrame=0;
                nextStatus=0;
                if(garlandPresentationStale)
                    foreach(MonitorFrames frame in monitors)frame.Cadence.Reset();
            }
            bool garlandResting=garlandOnlyFrame&&!pointerNearGarland&&!garlandMotion.Active&&!windows.WindowMoving;
            garlandIdle.Resting=garlandResting;
            // Fast idle path: steady garlands already presented with nothing else moving. The loop
            // just waits up to 17 ms for a wake or message until the next window read or screen
            // check is due.
            if(garlandResting&&active.WindowGarlandMode=="steady"&&garlandIdle.Presented&&
                now<nextWindowRead&&now<nextScreenCheck) {
                if(Status.IndexOf(GarlandIdlePresentation.StatusSuffix,StringComparison.Ordinal)<0)
                    Status+=GarlandIdlePresentation.StatusSuffix;
                cpuSampleStarted=false;last=now;fixedClock.Reset();
                WaitForMessages(wakeHandles,1,17);
                continue;
            }
            // The art atlas is loaded only when something will draw sprites. The clock is reread
            // because loading can take a while.
            if(art==null&&(includeTree||active.WindowGarlands||treeWindow!=null)) {
                art=new SnowArt();
                world.WatercolorSnowmen=SnowArt.WatercolorResourceAvailable;
                now=SnowFlight.Now;
                last=now;
            }
            // Nothing to show: the cover clear keeps advancing unless the world is paused, the
            // layers are hidden, and after 2 s hidden all surfaces and the input window are freed.
            // The wait is 100 ms while displays exist or the cover is clearing and infinite
            // otherwise. It is capped at 1 s while maintenance is pending, or lower if GPU
            // trimming asks.
            if(!includeTree&&!active.WindowGarlands&&(treeWindow==null||!treeWindow.HasParticles)) {
                if(!world.PresentationPaused) {
                    world.AdvanceCoverClear(world.SimulationTime(now));
                    if(treeWindow!=null)treeWindow.SampleHidden(now);
                }
                ParticleCount=world.Count;
                BallCount=world.Balls.Count;
                foreach(Display display in displays)display.Hide();
                if(input!=null)input.Hide();
                if(hiddenSince<0)hiddenSince=now;
                if(displays.Count>0&&now-hiddenSince>=2) {
                    foreach(Display display in displays)display.Dispose();
                    displays.Clear();
                    if(input!=null){input.Dispose();input=null;}
                    lastScreens=null;lastRendererId=null;nextScreenCheck=0;
                    PresentationSurfaceCount=0;
                    Interlocked.Exchange(ref PresentationBufferPixels,0);
                }
                Status=AppLanguage.T("Снегопад выключен");
                cpuSampleStarted=false;
                last=now;
                nextFrame=0;fixedClock.Reset();hasLastPointer=false;
                int graphicsWait=displays.Count>0||world.ClearingCover?100:-1;
                if(resourceMaintenancePending&&(graphicsWait==-1||graphicsWait>1000))
                    graphicsWait=1000;
                int idleGraphicsWait=NativeGpuSurface.IdleGraphicsWaitMilliseconds(now);
                if(idleGraphicsWait!=-1&&(graphicsWait==-1||idleGraphicsWait<graphicsWait))
                    graphicsWait=idleGraphicsWait;
                WaitForMessages(wakeHandles,1,graphicsWait);
                continue;
            }
            // Moves the next frame earlier to last plus one period at each monitor's rate.
            // Example: last 10.000 s at 60 fps gives 10.0167 s. Resting garlands use at most 10
            // fps, and CPU rendering is limited by the budget.
            if(windows.Dirty||HasAnimatedWork(active,world,input!=null&&input.Active,
                treeWindow!=null&&treeWindow.HasParticles,
                active.WindowGarlandMode!="steady"||pointerNearGarland||garlandMotion.Active,
                windows.WindowMoving,previousWorldPaused)) {
                foreach(MonitorFrames frame in monitors) {
                    // Hardware pacing applies only when the CPU renderer is not selected and every
                    // layer uses, or is still expected to use, a GPU surface.
                    bool hardware=loopRenderer!="cpu"&&displays.TrueForAll(display=>display.Hardware);
                    double target=EffectiveSnowRate(active,frame.Refresh.Hz,hardware);
                    double rate=garlandResting?Math.Min(10,target):hardware?target:cpuBudget.Limit(target);
                    nextFrame=Math.Min(nextFrame,last+1.0/rate);
                }
            }
            // Between full frames, a moved window can be shown by reading geometry and shifting
            // the last prepared sprites with their supports, without stepping the simulation. A
            // support that disappeared forces a full frame. A support that changed size
            // invalidates the prepared sprites. Only a real geometry change presents, on
            // non-weather layers, with garlands appended fresh.
            if(preparedFrame&&windows.Dirty&&now>=nextTransport&&nextFrame>now+0.0001&&lastScreens!=null&&
                (includeTree||active.WindowGarlands)&&!previousWorldPaused) {
                long geometryVersion=windows.GeometryBuildCount;
                snapshot=RefreshWindowGeometry(windows,lastScreens,world,includeTree,
                    now,false,displays,input,pointerAvailable,poll,
                    active.WindowGarlandsInFullscreen);
                if(treeWindow!=null)UpdateTreeLayer(world,treeWindow);
                if(world.PresentationPaused||!TransportSupportsPresent(supportSnapshot,world.Edges)) {
                    preparedFrame=false;
                    nextFrame=0;
                    foreach(MonitorFrames frame in monitors)frame.Cadence.Reset();
                } else if(!TransportSupportsMatch(supportSnapshot,world.Edges))
                    preparedFrame=false;
                else if(windows.GeometryBuildCount!=geometryVersion) {
                    MoveCachedSupportSprites(sprites,prepared,supportSnapshot,
                        world.Edges,changedMasks);
                    int transportCount=prepared;
                    if(active.WindowGarlands)
                        transportCount=WindowGarland.Append(snapshot,sprites,transportCount,active,
                            now,world.Screens,
                            pointerAvailable?new Point(poll.X,poll.Y):default(Point?),
                            garlandMotion,world.Visibility);
                    foreach(Display display in displays)
                        if(!display.WeatherLayer){
                            display.WeatherVisible=includeTree;
                            display.TreeOwner=treeOwner==0?IntPtr.Zero:new IntPtr(Interlocked.Read(ref treeOwner));
                            display.Present(sprites,transportCount,art,world);
                        }
                    Interlocked.Increment(ref TransportFrameCount);
                }
                now=SnowFlight.Now;
                bool transportHardware=loopRenderer!="cpu"&&displays.TrueForAll(display=>display.Hardware);
                transported=true;
                cpuSampleStarted=!transportHardware;
                if(!transportHardware)lastPresentation=now;
                // Transports run at up to 120 per second on GPU, fewer under the CPU budget.
                nextTransport=now+1.0/(transportHardware?120:cpuBudget.Limit(120));
            }
            // Not yet time for a frame: sleep until it or the next transport, at most 1/30 s. The
            // timer's due time is relative in 100 ns units, so 0.005 s becomes -50,000. The
            // millisecond timeout is a slightly longer backstop.
            if(nextFrame>now+0.0001) {
                double activeDeadline=nextFrame;
                if(preparedFrame&&windows.Dirty&&!previousWorldPaused&&lastScreens!=null&&
                    (includeTree||active.WindowGarlands))
                    activeDeadline=Math.Min(activeDeadline,Math.Max(now+0.0001,nextTransport));
                double sleepSeconds=Math.Min(activeDeadline-now,1.0/30);
                long waitableDue=-Math.Max(1,(long)(sleepSeconds*10000000));
                if(wakeTimer!=IntPtr.Zero&&SetWaitableTimer(wakeTimer,ref waitableDue,0,IntPtr.Zero,IntPtr.Zero,false))
                    WaitForMessages(wakeHandles,2,(int)Math.Ceiling(sleepSeconds*1000)+1);
                else WaitForMessages(wakeHandles,1,Math.Max(1,(int)Math.Ceiling(sleepSeconds*1000)));
                continue;
            }
            hiddenSince=-1;
            // Screens are checked every 2 s or after a renderer change. Refresh rates are probed
            // every 2 s, or every 15 s while garlands rest.
            if(now>=nextScreenCheck||lastRendererId!=loopRenderer) {
                if(now>=nextRefreshProbe||lastRendererId!=loopRenderer) {
                    refreshes=DisplayRefreshProbe.Read();
                    nextRefreshProbe=now+(garlandResting?15:2);
                    foreach(MonitorFrames frame in monitors)
                        frame.Refresh=DisplayRefreshProbe.ForDevice(refreshes,frame.Device);
                }
                DesktopScreen[] screens=DesktopScreens.Read();
                bool screenChanged=lastScreens==null||lastScreens.Length!=screens.Length||
                    lastRendererId!=loopRenderer;
                if(!screenChanged)for(int i=0;i<screens.Length;i++)if(screens[i].Bounds!=
                    lastScreens[i].Bounds||screens[i].WorkingArea!=lastScreens[i].WorkingArea) {
                    screenChanged=true;break;
                }
                // A changed screen set rebuilds every layer, but not during a drag, to keep the
                // held ball's window alive. Each screen gets a weather layer and then an ordinary
                // layer sharing one MonitorFrames.
                if(screenChanged&&(input==null||!input.Active)) {
                    foreach(Display display in displays)display.Dispose();
                    displays.Clear();
                    NativeGpuSurface.TrimIdleGraphics(now,true);
                    lastScreens=screens; lastRendererId=loopRenderer; monitors.Clear();
                    Rect[] areas=new Rect[lastScreens.Length];
                    for(int i=0;i<lastScreens.Length;++i) {
                        Drawing.Rectangle rect=lastScreens[i].Bounds;
                        areas[i]=new Rect(rect.Left,rect.Top,rect.Width,rect.Height);
                        MonitorFrames frame=new MonitorFrames{Device=
                            lastScreens[i].DeviceName,Refresh=
                            DisplayRefreshProbe.ForDevice(refreshes,lastScreens[i].DeviceName)};
                        monitors.Add(frame);
                        displays.Add(new Display(rect,art,loopRenderer!="cpu",true){Frames=frame});
                        displays.Add(new Display(rect,art,loopRenderer!="cpu"){Frames=frame});
                    }
                    world.SetScreens(areas);windows.Dirty=true;
                    if(input!=null){input.Dispose();input=null;}
                }
                nextScreenCheck=now+2;
            }
            // While a window is being moved, geometry is read after the simulation step instead,
            // so the frame shows the newest position.
            bool movingWindow=windows.WindowMoving&&snapshot.Count>0&&!world.PresentationPaused;
            if(!movingWindow&&(now>=nextWindowRead||windows.Dirty)) {
                long geometryVersion=windows.GeometryBuildCount;
                // A full read happens only on the periodic schedule while nothing is moving and
                // garlands are not resting; dirty-only reads are partial.
                snapshot=RefreshWindowGeometry(windows,lastScreens,world,
                    includeTree,now,now>=nextWindowRead&&!windows.Moving&&!garlandResting,displays,
                    input,pointerAvailable,poll,active.WindowGarlandsInFullscreen);
                if(windows.GeometryBuildCount!=geometryVersion)
                    garlandIdle.Invalidate();
                if(now>=nextWindowRead)nextWindowRead=now+(garlandResting?2:0.5);
            }
            // Second chance at the steady-garland idle path, now that geometry is fresh; it is
            // taken only when the paused state did not change.
            if(garlandResting&&active.WindowGarlandMode=="steady"&&
                garlandIdle.Presented&&!windows.Dirty&&
                previousWorldPaused==world.PresentationPaused) {
                if(Status.IndexOf(GarlandIdlePresentation.StatusSuffix,
                    StringComparison.Ordinal)<0)
                    Status+=GarlandIdlePresentation.StatusSuffix;
                cpuSampleStarted=false;last=now;fixedClock.Reset();
                WaitForMessages(wakeHandles,1,17);
                continue;
            }
            if(treeWindow!=null&&treeWindow.HasParticles)
                UpdateTreeLayer(world,treeWindow);
            DrainCommands(world);
            // Whether the desktop is fully covered is rechecked at most every 0.5 s.
            if(now>=nextVisibility) {
                world.SetPresentationPaused(DesktopSnowWindows.AllScreensOccluded(
                    DesktopSnowWindows.EffectOcclusionFromEdges(snapshot,lastScreens),
                    lastScreens),now);
                nextVisibility=now+0.5;
            }
            // On a pause change the frame clock and pointer history restart, so no large dt or
            // stale brush stroke follows.
            bool wasWorldPaused=previousWorldPaused;previousWorldPaused=world.PresentationPaused;
            garlandsProtectedFullscreen=false;
            if(wasWorldPaused!=previousWorldPaused) {
                last=now;fixedClock.Reset();preparedFrame=false;hasLastPointer=false;
            }
            // Without garlands a fully covered desktop hides everything and polls every 100 ms.
            // Setting the unused time to positive infinity after disposal makes the disposal run
            // once per hidden stretch.
            if(previousWorldPaused&&!active.WindowGarlands) {
                // Keep renderer state across short occlusion flicker; release it
                // only after an uninterrupted two-second hidden interval.
                foreach(Display display in displays)display.Hide();
                if(input!=null)input.Hide();
                if(offscreenUnusedSince<0)offscreenUnusedSince=now;
                if(now-offscreenUnusedSince>=2) {
                    foreach(Display display in displays)display.Dispose();
                    PresentationSurfaceCount=0;
                    Interlocked.Exchange(ref PresentationBufferPixels,0);
                    offscreenUnusedSince=double.PositiveInfinity;
                }
                cpuSampleStarted=false;
                last=now;nextFrame=0;fixedClock.Reset();hasLastPointer=false;
                WaitForMessages(wakeHandles,1,100);
                continue;
            }
            offscreenUnusedSince=-1;
            bool gpuFrame=displays.Count>0&&displays.TrueForAll(display=>display.Hardware);
            world.Budget=WeatherBudget(active,gpuFrame);
            // Priming waits until snow is enabled and the desktop visible, so it happens once per
            // switch-on.
            if(needsWeatherPrime&&includeTree&&!previousWorldPaused) {
                world.PrimeFallingWeather();
                needsWeatherPrime=false;
            }
            if(previousWorldPaused) {
                if(input!=null)input.Hide();
                hasLastPointer=false;fixedClock.Reset();
            }
            // Pointer movement between passes brushes snow along the segment, unless a drag or a
            // window move is under way. The last argument is true for Ctrl held with no mouse
            // button down.
            if(includeTree&&!previousWorldPaused&&pointerAvailable) {
                if(hasLastPointer&&!windows.WindowMoving&&(input==null||!input.Active))
                    world.BrushSnow(new Point(lastPointer.X,lastPointer.Y),new Point(poll.X,poll.Y),
                        Desktop.ControlDown&&!Desktop.LeftButtonDown&&!Desktop.RightButtonDown);
                lastPointer=poll;
                hasLastPointer=true;
            }
            // dt is clamped to 0..0.12 s, so after a 0.5 s stall the world advances only 0.12 s.
            double dt=Math.Min(0.12,Math.Max(0,now-last));
            last=now;
            if(input!=null&&!previousWorldPaused)input.Advance(dt);
            // The fixed clock turns dt into whole 1/120 s steps and keeps the remainder. Each
            // step's resultTime counts back from now. Example: 3 steps with 0.002 s remainder at
            // simulation time T give T-0.002-2/120, T-0.002-1/120 and T-0.002.
            int steps=includeTree&&!previousWorldPaused?fixedClock.Take(dt):0;
            for(int step=0;step<steps;++step) {
                double microDt=1.0/120;
                double resultTime=world.SimulationTime(now)-fixedClock.Remainder-
                    (steps-step-1)*microDt;
                world.Step(microDt,resultTime);
                SimulationSeconds+=microDt;
            }
            // The leftover fraction lets weather be drawn slightly ahead of the last step.
            world.WeatherPredictionSeconds=previousWorldPaused?0:fixedClock.Remainder;
            if(movingWindow) {
                now=SnowFlight.Now;
                snapshot=RefreshWindowGeometry(windows,lastScreens,world,includeTree,
                    now,false,displays,input,pointerAvailable,poll,
                    active.WindowGarlandsInFullscreen);
                if(now>=nextWindowRead)nextWindowRead=now+(garlandResting?2:0.5);
            }
            world.SnowmanCursor=pointerAvailable?new Point(poll.X,poll.Y):default(Point?);
            world.SnowmanAnimationPaused=previousWorldPaused;
            world.ResetClosedSnowOnlyFrame();
            // Example: a particle capacity of 5,000 gives 20000 + 825 + 8192 + 8192 = 37,209
            // slots. The buffer only ever grows.
            int capacity=20000+Math.Max(0,world.ParticleCapacity-4175)+8192+8192;
            if(sprites.Length<capacity)Array.Resize(ref sprites,capacity);
            if(includeTree&&!previousWorldPaused&&world.WatercolorSnowmen&&world.NeedsSnowmanArt)
                world.WatercolorSnowmen=art.EnsureFullAtlas();
            // World sprites fill the buffer from index 0, tree sprites follow, and garlands are
            // appended last.
            int count=includeTree&&!previousWorldPaused?world.Draw(sprites,world.SimulationTime(now)):0;
            if(!previousWorldPaused)world.AdvanceCoverClear(world.SimulationTime(now));
            int treeCount=treeWindow==null||previousWorldPaused?0:
                treeWindow.Append(now,sprites,count,world,gpuFrame,false,false);
            count+=treeCount;
            // prepared excludes garlands, because transports reuse only this prefix and append
            // garlands fresh.
            prepared=count;
            SnapshotSupports(supportSnapshot,world.Edges);
            preparedFrame=true;
            if(active.WindowGarlands&&!garlandsProtectedFullscreen)
                count=WindowGarland.Append(snapshot,sprites,count,
                    active,now,world.Screens,
                    pointerAvailable?new Point(poll.X,poll.Y):default(Point?),
                    garlandMotion,world.Visibility);
            bool animated=HasAnimatedWork(active,world,input!=null&&input.Active,
                treeWindow!=null&&treeWindow.HasParticles,
                active.WindowGarlandMode!="steady"||pointerNearGarland||garlandMotion.Active,
                windows.WindowMoving,previousWorldPaused);
            // Resting garlands run at 5 fps in steady mode and 10 otherwise. Animated frames run
            // at the target, CPU-limited without GPU, and anything else at 5. Example: a 144 Hz
            // target with a CPU limit of 45 gives 45.
            foreach(MonitorFrames frame in monitors) {
                frame.Target=EffectiveSnowRate(active,frame.Refresh.Hz,gpuFrame);
                frame.Rate=garlandResting?Math.Min(active.WindowGarlandMode=="steady"?5:10,frame.Target):
                    animated?(gpuFrame?frame.Target:cpuBudget.Limit(frame.Target)):
                    Math.Min(5,frame.Target);
                frame.Due=frame.Cadence.Due(now,frame.Rate);frame.Presented=false;
            }
            // Sprite art is ensured in the atlas before GPU layers receive their copies.
            art.EnsureForSprites(sprites,count);
            foreach(Display display in displays)display.UpdateAtlas(art);
            if(Interlocked.Read(ref DiagnosticAtlasBytes)!=art.Pixels.LongLength)
                Interlocked.Exchange(ref DiagnosticAtlasBytes,art.Pixels.LongLength);
            bool drew=false;
            // Only layers whose monitor is due are presented. A lost layer is replaced by a CPU
            // layer on the same area and pacing, held back 0.5 s and re-attached to the taskbar
            // anchor. It stays CPU until the screens are rebuilt.
            for(int i=0;i<displays.Count;++i) {
                Display display=displays[i];
                if(!display.Frames.Due)continue;
                display.WeatherVisible=includeTree&&!previousWorldPaused;
                display.TreeOwner=treeOwner==0?IntPtr.Zero:new IntPtr(Interlocked.Read(ref treeOwner));
                bool presented=display.Present(sprites,count,art,world);
                drew|=presented;
                display.Frames.Presented|=presented;
                if(display.Lost) {
                    // Device loss falls back to a CPU surface after a short delay.
                    Drawing.Rectangle area=display.Area;
                    display.Dispose();
                    displays[i]=new Display(area,art,false,display.WeatherLayer){Frames=display.Frames};
                    displays[i].retryAfter=now+0.5;
                    displays[i].FollowTaskbar(windows.TaskbarAnchor);
                }
            }
            // The cadence advances for every due monitor, presented or not; the meter counts only
            // frames actually shown.
            foreach(MonitorFrames frame in monitors)
                if(frame.Due) {
                    frame.Cadence.Presented(now,frame.Rate);
                    if(frame.Presented)frame.Meter.Presented(now);
                }
            int surfaceCount=0;long surfacePixels=0;
            foreach(Display display in displays) if(display.HasResources) {
                ++surfaceCount;
                surfacePixels+=display.BufferPixels;
            }
            PresentationSurfaceCount=surfaceCount;
            Interlocked.Exchange(ref PresentationBufferPixels,surfacePixels);
            // Input is wanted while snow building is on and no own menu is open. Holding Shift
            // (virtual key 0x10) suppresses it, except during a drag.
            bool wantsInput=includeTree&&!previousWorldPaused&&active.Build&&!OwnMenuVisibility.AnyOpen&&
                ((input!=null&&input.Active)||(GetAsyncKeyState(0x10)&0x8000)==0);
            // The input window is created only when something is grabbable: a ball, or an active
            // edge with exposed snow taller than 1 px. Otherwise this is rechecked after 50 ms.
            if(wantsInput&&input==null&&now>=nextInputCheck) {
                bool reachable=world.Balls.Count>0;
                if(!reachable) {
                    foreach(DesktopSnowWorld.Edge edge in world.Edges) {
                        if(!edge.Active(world.Settings))continue;
                        for(int j=0;j<edge.Snow.Length;j++)
                            if(edge.Exposed[j]&&edge.HeightAt(j)>1){reachable=true;break;}
                        if(reachable)break;
                    }
                }
                if(reachable)input=new InputWindow(world);
                else nextInputCheck=now+0.05;
            }
            if(wantsInput&&input!=null&&now>=nextInputCheck) {
                input.UpdateShapeNearPointer(pointerAvailable,poll);
                nextInputCheck=now+0.05;
            }
            if(!wantsInput&&input!=null) {
                input.Hide();
                // A hidden input window is kept while building stays enabled, and freed otherwise.
                if(!includeTree||!active.Build){input.Dispose();input=null;}
            }
            ParticleCount=world.Count+(treeWindow==null?0:treeWindow.SampledParticleCount);
            BallCount=world.Balls.Count;
            if(drew){
                garlandIdle.Presented=true;
                Interlocked.Increment(ref FrameCount);
                if(treeCount>0)treeWindow.MarkPresented();
            }
            cpuSampleStarted=!gpuFrame&&(transported||(animated&&!garlandResting));
            gpuFrame=displays.Count>0&&displays.TrueForAll(display=>display.Hardware);
            // The next frame comes no later than 0.2 s from now, or sooner at the earliest monitor
            // cadence.
            nextFrame=now+0.2;
            foreach(MonitorFrames frame in monitors)nextFrame=Math.Min(nextFrame,frame.Cadence.Next);
            // The status text is rebuilt every 0.5 s: renderer and adapter, mode notes, then one
            // line per monitor with refresh rate, target, CPU-adaptive limit when active, and
            // measured FPS.
            if(now>=nextStatus) {
                nextStatus=now+0.5;
                Display first=displays.Find(display=>display.HasResources);
                string status=gpuFrame?"GPU · "+(first==null?AppLanguage.T("ожидание частиц"):first.Adapter):
                    AppLanguage.T("CPU · ограниченный пул частиц");
                if(garlandResting)status+=GarlandIdlePresentation.StatusSuffix;
                if(!includeTree)status+=active.WindowGarlands?AppLanguage.T(" · гирлянды на окнах"):
                    AppLanguage.T(" · только снег с ёлки");
                foreach(MonitorFrames frame in monitors) {
                    double actual=frame.Meter.CurrentRate(now);
                    status+="\n"+frame.Device+": "+
                        frame.Refresh.Hz.ToString("0.##",CultureInfo.InvariantCulture)+" Hz · "+
                        AppLanguage.T("предел ")+frame.Target.ToString("0.##",CultureInfo.InvariantCulture)+
                        (gpuFrame||garlandResting||!cpuBudget.Limited?"":
                            (AppLanguage.IsEnglish?" · CPU adaptive ":" · CPU подбор ")+
                            cpuBudget.Limit(frame.Target).ToString("0.#",CultureInfo.InvariantCulture))+
                        " · "+AppLanguage.T("факт ")+
                        (Scene.IsFinite(actual)?actual.ToString("0.0",CultureInfo.InvariantCulture):"—")+" FPS"+
                        (frame.Refresh.Available?"":AppLanguage.T(" (Авто недоступно; 60 Hz)"));
                }
                Status=status;
            }
            // Sleeps until the next frame with at most 1/30 s per wait, so wakes and messages are
            // still checked often.
            double sleep=Math.Min(1.0/30,nextFrame-SnowFlight.Now);
            if(sleep>0) {
                long sleepTicks=-Math.Max(1,(long)(sleep*10000000));
                if(wakeTimer!=IntPtr.Zero&&SetWaitableTimer(wakeTimer,ref sleepTicks,
                    0,IntPtr.Zero,IntPtr.Zero,false))
                    WaitForMessages(wakeHandles,2,(int)Math.Ceiling(sleep*1000)+1);
                else WaitForMessages(wakeHandles,1,Math.Max(1,(int)Math.Ceiling(sleep*1000)));
            }
        }
        }
        } catch(Exception exception) {
            // Out-of-memory and thread aborts propagate; any other failure is recorded and shown
            // in Status, and the loop ends.
            if(exception is OutOfMemoryException||exception is ThreadAbortException)throw;
            SnowRenderDiagnostics.Record("effects-stopped",exception);
            Status=AppLanguage.T("Снегопад остановлен: ")+exception.Message;
        }
        } finally {
            // Runs on every exit path, so popups, surfaces and the timer are released on the
            // worker thread that owns them.
            if(input!=null)input.Dispose();
            foreach(Display display in displays)display.Dispose();
            NativeGpuSurface.TrimIdleGraphics(SnowFlight.Now,true);
            PresentationSurfaceCount=0;
            Interlocked.Exchange(ref PresentationBufferPixels,0);
            if(wakeTimer!=IntPtr.Zero) CloseHandle(wakeTimer);
        }
    }
    /// <summary>
    /// Records the rectangle of each unsuppressed edge, keyed by Id, as they were when sprites were
    /// prepared.
    /// </summary>
    private static void SnapshotSupports(Dictionary<long,Rect> supports,List<DesktopSnowWorld.Edge> edges) {
        supports.Clear();
        foreach(DesktopSnowWorld.Edge edge in edges)if(!edge.Suppressed)
            supports[edge.Id]=new Rect(edge.X,edge.Y,edge.Width,edge.Height);
    }
    /// <summary>
    /// True when the unsuppressed edges are exactly the recorded ones with the same sizes;
    /// positions may differ, since transports shift by position only.
    /// </summary>
    internal static bool TransportSupportsMatch(Dictionary<long,Rect> supports,
        List<DesktopSnowWorld.Edge> edges) {
        foreach(DesktopSnowWorld.Edge edge in edges)if(!edge.Suppressed&&
            !supports.ContainsKey(edge.Id))return false;
        foreach(KeyValuePair<long,Rect> pair in supports) {
            DesktopSnowWorld.Edge edge=edges.Find(value=>value.Id==pair.Key);
            if(edge==null||edge.Suppressed||edge.Width!=pair.Value.Width||
                edge.Height!=pair.Value.Height)return false;
        }
        return true;
    }
    /// <summary>
    /// Weaker check: every recorded edge still exists and is unsuppressed. New edges do not matter.
    /// </summary>
    internal static bool TransportSupportsPresent(Dictionary<long,Rect> supports,
        List<DesktopSnowWorld.Edge> edges) {
        foreach(KeyValuePair<long,Rect> pair in supports) {
            DesktopSnowWorld.Edge edge=edges.Find(value=>value.Id==pair.Key);
            if(edge==null||edge.Suppressed)return false;
        }
        return true;
    }
    /// <summary>
    /// Shifts sprites resting on an edge whose size is unchanged by how far the edge moved.
    /// Example: an edge moving from (100,200) to (130,190) shifts its sprites by dx 30, dy -10,
    /// including poses and clip bottoms. A mask shared by several sprites moves once, through the
    /// set. Sprite is a struct, so each copy is written back. Re-snapshotting afterwards makes the
    /// next shift relative to the new positions.
    /// </summary>
    internal static void MoveCachedSupportSprites(DesktopSnowWorld.Sprite[] sprites,int count,
        Dictionary<long,Rect> prior,List<DesktopSnowWorld.Edge> edges,HashSet<SnowSpriteMask> masks) {
        masks.Clear();
        foreach(DesktopSnowWorld.Edge edge in edges) {
            Rect old;if(!prior.TryGetValue(edge.Id,out old)||edge.Suppressed||
                edge.Width!=old.Width||edge.Height!=old.Height)continue;
            double dx=edge.X-old.X,dy=edge.Y-old.Y;
            if(dx==0&&dy==0)continue;
            for(int i=0;i<count;i++) {
                DesktopSnowWorld.Sprite sprite=sprites[i];
                if(sprite.Support==0||sprite.Support!=edge.Id)continue;
                if(sprite.Pose.HasValue) {
                    Matrix pose=sprite.Pose.Value;pose.Translate(dx,dy);sprite.Pose=pose;
                } else sprite.Bounds.Offset(dx,dy);
                if(sprite.ClipBottom.HasValue)sprite.ClipBottom=sprite.ClipBottom+dy;
                if(sprite.Mask!=null&&masks.Add(sprite.Mask))sprite.Mask.Bounds.Offset(dx,dy);
                sprites[i]=sprite;
            }
        }
        SnapshotSupports(prior,edges);
    }

    /// <summary>
    /// Reads windows and derives occlusion and pause state from them. With snow enabled and the
    /// desktop visible, the edges go to the world; otherwise only visibility is updated. Occlusion,
    /// popup areas and anchors are then pushed to the visibility model, layers and input window.
    /// Returns the edge snapshot for garlands.
    /// </summary>
    private static List<DesktopSnowWorld.Edge> RefreshWindowGeometry(
        DesktopSnowWindows windows,
        DesktopScreen[] screens,
        DesktopSnowWorld world,bool enabled,double now,bool full,
        List<Display> displays,InputWindow input,bool cursorAvailable,
        NativePoint cursor,bool garlandsInFullscreen) {
        List<DesktopSnowWorld.Edge> snapshot=windows.Read(screens,full);
        Rect[] occlusion=DesktopSnowWindows.EffectOcclusionFromEdges(snapshot,screens);
        world.SetPresentationPaused(
            DesktopSnowWindows.AllScreensOccluded(occlusion,screens),now);
        if(enabled&&!world.PresentationPaused) {
            world.SetEdges(snapshot,world.SimulationTime(now),
                windows.MovingWindowId,windows.LivingWindows,windows.MinimizedWindows);
        } else world.Visibility.Update(snapshot);
        world.Visibility.SetEffectOcclusion(occlusion);
        world.Visibility.SetGarlandEffectOcclusion(
            DesktopSnowWindows.GarlandOcclusionFromEdges(snapshot,screens,garlandsInFullscreen));
        world.Visibility.SetSystemPopupOcclusion(windows.SystemPopupOcclusion,
            windows.SystemPopupInputOcclusion,windows.SystemPopupFallbackOcclusion);
        foreach(Display display in displays) {
            display.FollowTaskbar(windows.TaskbarAnchor);
            display.PopupAnchor=windows.NaturalPopupAnchor;
        }
        if(input!=null&&!world.PresentationPaused)input.UpdateShapeNearPointer(cursorAvailable,cursor);
        return snapshot;
    }
    /// <summary>
    /// A negative timeout becomes INFINITE. QS_ALLINPUT with MWMO_INPUTAVAILABLE makes the wait
    /// return when any message is queued, including input already waiting.
    /// </summary>
    static void WaitForMessages(IntPtr[] handles,int count,int milliseconds) {
        MsgWaitForMultipleObjectsEx((uint)count,handles,
            (uint)(milliseconds<0?-1:milliseconds),
            0x04FF/*QS_ALLINPUT*/,
            0x0004/*MWMO_INPUTAVAILABLE*/);
    }
    /// <summary>
    /// -2 is the current-thread pseudo handle. The result is kernel plus user time in 100 ns units,
    /// or -1 on failure.
    /// </summary>
    private static long CurrentCpu100ns() {
        long creation,exit,kernel,user;
        if(!GetThreadTimes(new IntPtr(-2),out creation,out exit,out kernel,out user))return -1;
        return kernel+user;
    }
    /// <summary>
    /// Builds the grabbable cap of an edge as polygons, one per run of exposed cells taller than 1
    /// px. Each run's top corners go left to right and its bottom corners in reverse, closing the
    /// outline. The pass to i == Length closes the last run. A cell of spacing 4 at i=3 spans x
    /// 10..14, starts at least 8 px above the baseline and reaches 3 px below it. top and bottom
    /// keep their extremes when no cell qualifies, and callers check PointCount.
    /// </summary>
    internal static Drawing.Drawing2D.GraphicsPath BuildInputCap(
        DesktopSnowWorld.Edge edge,Drawing.Point origin,out double top,out double bottom) {
        Drawing.Drawing2D.GraphicsPath path=new Drawing.Drawing2D.GraphicsPath(
            Drawing.Drawing2D.FillMode.Winding);
        List<Drawing.PointF> run=new List<Drawing.PointF>(), reversed=new List<Drawing.PointF>();
        double spacing=edge.Spacing;
        top=double.MaxValue;bottom=double.MinValue;
        for(int i=0;i<=edge.Snow.Length;i++) {
            bool solid=i<edge.Snow.Length&&edge.Exposed[i]&&edge.HeightAt(i)>1;
            if(!solid) {
                if(run.Count>0) {
                    for(int j=reversed.Count-1;j>=0;j--)run.Add(reversed[j]);
                    path.AddPolygon(run.ToArray());run.Clear();reversed.Clear();
                }
                continue;
            }
            double left=Math.Max(0.0,(i-0.5)*spacing),right=Math.Min(edge.Width,(i+0.5)*spacing);
            double capTop=edge.BaseY(i*spacing)-Math.Max(8.0,edge.HeightAt(i));
            double height=Math.Max(8.0,edge.HeightAt(i))+3;
            float x0=(float)(edge.X+left-origin.X),x1=(float)(edge.X+right-origin.X);
            float y0=(float)(capTop-origin.Y),y1=(float)(capTop+height-origin.Y);
            run.Add(new Drawing.PointF(x0,y0));run.Add(new Drawing.PointF(x1,y0));
            reversed.Add(new Drawing.PointF(x0,y1));reversed.Add(new Drawing.PointF(x1,y1));
            top=Math.Min(top,capTop);bottom=Math.Max(bottom,capTop+height);
        }
        return path;
    }


    /// <summary>
    /// Once 5 s pass with no balls, splats or drag, the atlas is trimmed to its base size, GPU
    /// layers receive the smaller copy, and decoded watercolour data is freed. Material trimming
    /// and diagnostics run at most once per second. Returns true when the atlas changed, so Run
    /// presents a fresh frame.
    /// </summary>
    private bool MaintainIdlePresentation(DesktopSnowWorld world,SnowArt art,
        List<Display> displays,InputWindow input,double now) {
        bool unused=world.Balls.Count==0 && world.PendingSplatArea<=0 &&
            (input==null || !input.Active);
        if(!unused) atlasUnusedSince=-1;
        else if(atlasUnusedSince<0) atlasUnusedSince=now;
        if(now<nextResourceMaintenance) return false;
        nextResourceMaintenance=now+1;
        bool changed=false;
        if(unused && now-atlasUnusedSince>=5) {
            if(art!=null && art.TrimToBaseAtlas()) {
                foreach(Display display in displays)display.UpdateAtlas(art);
                changed=true;
            }
            SnowArt.ReleaseDecodedWatercolor();
        }
        world.TrimIdleMaterialPresentation(now);
        // Pending maintenance shortens the idle wait to 1 s. It is set while unused with an atlas
        // height other than 1152 or decoded watercolour held, or when material is still trimmable.
        resourceMaintenancePending=unused && ((art!=null && art.CurrentHeight!=1152)||
            SnowArt.DecodedWatercolorBytes>0) || world.HasIdleMaterialPresentationToTrim;
        Interlocked.Exchange(ref DiagnosticAtlasBytes,art==null?0:art.Pixels.LongLength);
        Interlocked.Exchange(ref DiagnosticMaterialBytes,world.MaterialPresentationBufferBytes);
        DiagnosticWorldPaused=world.PresentationPaused;
        return changed;
    }

    /// <summary>
    /// Stores the owner, flags a tree-order refresh for Run to consume and wakes the worker.
    /// </summary>
    internal void SetTreeOwner(IntPtr owner) {
        Interlocked.Exchange(ref treeOwner,owner.ToInt64());
        RefreshTreeOrder();
    }
    internal void RefreshTreeOrder() {
        Interlocked.Exchange(ref treeOrderRefresh,1);
        WakeTreeFlight();
    }
    /// <summary>
    /// Walks up the z-order from lower with GW_HWNDPREV until it meets upper. The walk is limited
    /// to 512 steps, so an unusual window chain cannot stall it.
    /// </summary>
    internal static bool IsAbove(IntPtr upper,IntPtr lower) {
        if(upper==IntPtr.Zero||lower==IntPtr.Zero||upper==lower)return false;
        int guard=0;for(IntPtr current=WindowAbove(lower,3);current!=IntPtr.Zero&&guard++<512;
            current=WindowAbove(current,3)){if(current==upper)return true;}
        return false;
    }
    internal void AttachTreeFlight(FallingSnowWindow source) {
        treeFlight=source;WakeTreeFlight();
    }
    /// <summary>
    /// Detaches only the given source, so a newer source already attached stays in place; the
    /// worker is woken either way.
    /// </summary>
    internal void DetachTreeFlight(FallingSnowWindow source) {
        if(ReferenceEquals(treeFlight,source))treeFlight=null;WakeTreeFlight();
    }
    internal void WakeTreeFlight() { if(!stop) wake.Set(); }
    /// <summary>
    /// Collects the visibility order of every window above the tree owner, at most 512, and lets
    /// the policy place the tree's layer below them.
    /// </summary>
    static void UpdateTreeLayer(DesktopSnowWorld world,FallingSnowWindow source) {
        if(source==null||source.Layer==0)return;
        List<int> above=new List<int>();int guard=0;
        for(IntPtr current=WindowAbove(source.Owner,3);current!=IntPtr.Zero&&
            guard++<512;current=WindowAbove(current,3))above.Add(world.Visibility.Order(current.ToInt64()));
        world.Visibility.SetExternalLayer(source.Layer,TreeLayerPolicy.OrderBelow(above),true);
    }


    /// <summary>
    /// BITMAPINFOHEADER layout, passed by reference to CreateDIBSection.
    /// </summary>
    struct BitmapInfo { public uint Size; public int Width,Height; public ushort Planes,Bits; public uint Compression,ImageSize; public int XPels,YPels; public uint Used,Important; }
    /// <summary>
    /// BLENDFUNCTION packed to four bytes as UpdateLayeredWindow reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=1)] struct Blend { public byte Op,Flags,Alpha,Format; }
    struct NativePoint { public int X,Y; public NativePoint(int x,int y) { X=x;Y=y; } }
    /// <summary>
    /// Idle state for garland-only frames: whether a resting frame has been shown, and whether the
    /// pointer changes in a way the garlands react to.
    /// </summary>
    sealed class GarlandIdlePresentation {
        internal bool Presented,Resting;
        bool hadPointer,wasNear;NativePoint previous;
        internal static string StatusSuffix{get{return AppLanguage.IsEnglish?
            " · garlands idle":" · гирлянды в покое";}}
        internal void Invalidate() { Presented=false; }
        /// <summary>
        /// Returns true when the near-garland state flips, or when the pointer moves or appears or
        /// disappears while near before or now. Example: moving from (5,5) to (6,5) far from any
        /// garland is no change; the same move next to one is.
        /// </summary>
        internal bool PointerChanged(bool available,NativePoint pointer,bool near) {
            bool movement=available!=hadPointer||(available&&
                (pointer.X!=previous.X||pointer.Y!=previous.Y));
            bool change=near!=wasNear||(movement&&(near||wasNear));
            hadPointer=available;previous=pointer;wasNear=near;
            return change;
        }
    }
}
}
