/*
 * Keeps the tree window's ornaments posed, animated and lit, and moves the window in physical
 * screen pixels. Layout runs through PositionToy, which places each visual at its anchor after the
 * branch offset and reshades photo ornaments from the lit texture cache. AnimationFrame drives
 * branch motion and decoration swings from CompositionTarget.Rendering and unhooks itself once
 * everything is at rest. ApplyLighting relights the tree layers and item photos on a
 * BackgroundWorker, publishes the results on the dispatcher, and reruns if the scene changed in
 * the meantime. The remaining methods save scene and desktop-snow settings, drag the window across
 * mixed-DPI monitors, and keep undo records for darkness and snow amount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Xml;
using WinForms = System.Windows.Forms;
using WinTimer = System.Windows.Threading.DispatcherTimer;

namespace DesktopFir {
    sealed partial class FirWindow : Window {
        /// <summary>
        /// Non-legacy shapes come straight from the catalog. Legacy ones are rendered once from
        /// OrnamentArt into a frozen 192×240 bitmap at 96 DPI and cached in legacyPhotos under the
        /// texture key, so later calls reuse it. Measure and Arrange must run before Render, or the
        /// element has no layout size. Freezing also lets ApplyLighting hand the bitmap to its
        /// worker thread.
        /// </summary>
        BitmapSource OriginalPicture(Decoration toy) {
            if(!toy.Legacy)return Catalog.Picture(toy.Shape);
            string key = TextureKey(toy);
            BitmapSource image;
            if(legacyPhotos.TryGetValue(key, out image))return image;
            var art = new OrnamentArt(Catalog.FamilyOf(toy.Shape), toy.Color){Width=192, Height=240};
            art.Measure(new Size(192, 240)); art.Arrange(new Rect(0, 0, 192, 240));
            var target = new RenderTargetBitmap(192, 240, 96, 96, PixelFormats.Pbgra32);
            target.Render(art); target.Freeze();
            legacyPhotos.Add(key, target);
            return target;
        }
        /// <summary>
        /// Full relayout: the base comes first, then every visual is sized and placed. Ribbon ends,
        /// the preview and tips are refreshed last because they depend on the final positions.
        /// </summary>
        void LayoutOrnaments() {
            LayoutBase();
            foreach(Decoration toy in visuals.Keys) { SizeToy(toy); PositionToy(toy); }
            RefreshRibbonEnds();
            PositionPreview();
            RefreshTips();
        }
        /// <summary>
        /// Lighter pass for when only the tree pose moved: sizes are kept, and sceneChanged is
        /// false so lamp light is not asked to update for each toy. While AdvanceTreePose is
        /// batching, the call is only recorded in treePosePending and runs once after the batch.
        /// </summary>
        void PositionOrnaments() {
            if(batchingTreePose) { treePosePending=true; return; }
            foreach(Decoration toy in visuals.Keys) PositionToy(toy, false);
            PositionPreview();
            RefreshTips();
        }
        /// <summary>
        /// Adds the branch displacement to a normalized crown anchor and scales the result to crown
        /// pixels; a negative plane asks branches for the offset without a plane. Example: anchor
        /// (0.5, 0.25) with zero offset on a 400×800 crown gives (200, 200).
        /// </summary>
        Point AtCrown(Point anchor, int plane=-1) {
            Vector offset = plane<0 ? branches.OffsetAt(anchor) : branches.OffsetAt(anchor, plane);
            Point local = anchor + offset;
            return new Point(local.X*crown.ActualWidth, local.Y*crown.ActualHeight);
        }
        /// <summary>
        /// Strands get both ends mapped through AtCrown in the toy's plane. A photo ornament is
        /// shifted so its hanger point, given as a fraction of width and height, sits on the
        /// anchor. Example: point.X 200, Width 60, hanger.X 0.5 gives Left 170.
        /// </summary>
        void PositionToy(Decoration toy, bool sceneChanged=true) {
            FrameworkElement visual = visuals[toy];
            Point point = AtCrown(toy.Anchor, toy.Plane);
            var strand = visual as StrandArt;
            if(strand!=null) {
                strand.SetPlane(toy.Plane);
                strand.SetCanopySpan(toy.Anchor, toy.End);
                strand.SetEnds(point, AtCrown(toy.End, toy.Plane));
            } else {
                PhotoOrnament ornament=(PhotoOrnament)visual;
                ornament.SetAmbient(scene.Darkness);
                Point hanger=ItemHanger(toy);
                Canvas.SetLeft(visual,point.X-visual.Width*hanger.X);
                Canvas.SetTop(visual,point.Y-visual.Height*hanger.Y);
                BitmapSource source;
                // Until ApplyLighting has stored a lit texture for this key, the unlit picture is
                // used, so a new toy shows at once and is relit on the next pass.
                if(!litItems.TryGetValue(TextureKey(toy), out source))source=OriginalPicture(toy);
                ShadePhoto(ornament,toy.Shape,source,toy.Anchor,toy.Plane);
                ornament.RefreshOpaqueBodyPose();
                if (Catalog.IsTopper(toy.Shape)) ornament.SetTopperLight(toy.Shape, toy.Lit, toy.LampBrightness);
            }
            // Only full layout passes ask lamp light to recompute; PositionOrnaments passes false.
            if(sceneChanged)lampLight.RequestUpdate();
        }
        /// <summary>
        /// Skipped until the crown and the photo have height, because vertical divides by crown
        /// height. The hanger is flipped for mirrored decorations. local is the photo's sample
        /// point in normalized crown coordinates: the anchor, shifted from the hanger to the
        /// photo's centre column and to 0.5 of its height for toppers or 0.52 otherwise. Example:
        /// anchor.X 0.5, hanger.X 0.2, photo width 40, crown width 400 gives 0.5 + 0.3 × 0.1 =
        /// 0.53.
        /// </summary>
        void ShadePhoto(PhotoOrnament photo,string shape,BitmapSource lit,Point anchor,int plane) {
            if(crown.ActualHeight<=0||photo.Height<=0)return;
            photo.SetEnvironmentReflections(
                desktopSnowSettings==null||desktopSnowSettings.AdvancedLightingEnabled);
            double vertical=photo.Height/crown.ActualHeight;
            Point hanger=Hanger(shape);
            var decoration=photo.Tag as Decoration;
            if(decoration!=null&&decoration.Mirrored)hanger.X=1-hanger.X;
            Point local=new Point(anchor.X+(.5-hanger.X)*photo.Width/crown.ActualWidth,
                anchor.Y+((Catalog.IsTopper(shape)?.5:.52)-hanger.Y)*vertical);
            photo.UpdateShading(lit,treeSource,local,vertical,scene.LightDirection,
                scene.ShadowDepth,foliage,anchor,plane);
        }
        /// <summary>
        /// The guard keeps the loop from being hooked twice, and keeps it off while quitting, while
        /// shaking the tree, or while tree computations are paused. The last render time is reset
        /// to MinValue so the first Rendering callback is never taken as a duplicate. The stopwatch
        /// restarts so the first frame's elapsed time is short.
        /// </summary>
        void WakeAnimation() {
            if(quitting || shakingTree || animationActive || TreeComputationsPaused) return;
            animationActive = true;
            SetTreeClock(true);
            StartTreeWake(TreeTargetRate());
            lastRenderingTime = TimeSpan.MinValue;
            treeCadence.Reset();
            animationClock.Restart();
            System.Windows.Media.CompositionTarget.Rendering += AnimationFrame;
        }
        void AnimationFrame(object sender, EventArgs args) {
            if(TreeComputationsPaused) { StopAnimation(); return; }
            var rendering = args as System.Windows.Media.RenderingEventArgs;
            if(rendering != null) {
                // Rendering can fire more than once for the same render time; repeats are dropped
                // so one frame is not advanced twice.
                if(rendering.RenderingTime == lastRenderingTime) return;
                lastRenderingTime = rendering.RenderingTime;
            }
            double now = SnowFlight.Now;
            double requested = TreeTargetRate();
            lastTreeCallback = now;
            UpdateTreeWake(requested);
            branches.SetFrameRate(requested);
            // Under a constrained budget, lamp light is capped at 15 fps while branches keep the
            // requested rate.
            lampLight.SetFrameRate(constrainedTreeBudget ? Math.Min(15, requested) : requested);
            // When the requested rate is below the display refresh, the cadence may skip callbacks
            // that are not yet due. At or near full refresh, every callback runs.
            if(requested + .01 < TreeRefresh().Hz && !treeCadence.DueCallback(now, requested)) return;
            treeCadence.Presented(now, requested);
            // Elapsed time is clamped to 0.1 s, so a stall cannot throw the simulation far ahead.
            double elapsed = Math.Min(.1, animationClock.Elapsed.TotalSeconds);
            animationClock.Restart();
            if(!shakingTree) {
                long before = branches.CompleteFrames;
                bool moving = branches.IsMoving;
                AdvanceTreePose(now, elapsed);
                // A frame counts as presented when branches completed a frame, or were idle both
                // before and after the step, so a resting tree still reports a rate.
                if(branches.CompleteFrames!=before || (!moving && !branches.IsMoving))
                    treeFrameMeter.Presented(now);
            }
            // Stops once nothing moves: branches at rest, no pointer motion, and every swing at
            // zero angle and speed. The next WakeAnimation hooks the loop again.
            if(shakingTree || (!branches.IsMoving && !decorationPointer.HasMotion
                && !swings.Values.Any(s=>s.Angle!=0||s.Speed!=0))) StopAnimation();
        }
        void StopAnimation() {
            // Unhooks only when hooked, so a repeated stop does not remove the handler twice.
            if(animationActive)System.Windows.Media.CompositionTarget.Rendering -= AnimationFrame;
            animationActive = false;
            animationClock.Reset();
            StopTreeWake();
            SetTreeClock(false);
        }
        /// <summary>
        /// Branch advance and decoration animation run with batchingTreePose set, so any
        /// PositionOrnaments call made inside becomes a single pass afterwards. The finally block
        /// clears the flag even if advancing throws. Without a pending pose, tips are refreshed
        /// only when decorations moved.
        /// </summary>
        void AdvanceTreePose(double now, double dt) {
            long startedPose=Stopwatch.GetTimestamp();
            treePosePending=false;
            bool decorationsMoved=false;
            batchingTreePose=true;
            try { branches.AdvanceTo(now,dt); decorationsMoved=AnimateDecorations(now,dt); }
            finally { batchingTreePose=false; }
            if(treePosePending)PositionOrnaments(); else if(decorationsMoved)RefreshTips();
            // The measured time starts before the pose, so it includes the repositioning.
            ObserveTreeFrame(startedPose);
        }
        void RendererTierChanged(object sender, EventArgs args) {
            if(!quitting) ApplyRenderer();
        }
        void ApplyRenderer(bool retryHardware=false) {
            ApplyTreeRendererMode();
            RetryTreeHardware(retryHardware);
            // Hardware is chosen only when software rendering is off, the renderer is not "cpu",
            // and the WPF rendering tier is at least 2. The tier lives in the high word of
            // RenderCapability.Tier, hence the shift by 16.
            bool hardware=!SoftwareTreeRendering && scene.Renderer!="cpu" &&
                RenderCapability.Tier>>16>=2;
            branches.SetHardware(hardware,TreeMovementResolution(hardware));
            // branches.Hardware, not the local flag, is passed on, so lamp light and the editor
            // follow what branches report.
            lampLight.SetHardwareBudget(branches.Hardware);
            HwndSource source=PresentationSource.FromVisual(this) as HwndSource;
            // The window's composition target is switched to software-only to match
            // SoftwareTreeRendering; the step is skipped while the window has no HwndSource.
            if(source!=null)
                source.CompositionTarget.RenderMode=SoftwareTreeRendering ? RenderMode.SoftwareOnly : RenderMode.Default;
            editor.SetRenderer(scene.Renderer,branches.Hardware,false);
            if(snowWindow != null) snowWindow.SetHardware(scene.Renderer != "cpu");
            if(desktopSnow != null)
                desktopSnow.Configure(desktopSnowSettings,scene.Renderer);
            ApplyPerformanceBudget(false);
        }
        /// <summary>
        /// Returns whether any swing angle changed during the sub-steps, which AdvanceTreePose uses
        /// to decide on a tips refresh. The pointer replay starts at most 0.1 s back. Strands
        /// receive 0.62 of the angle in radians, and other visuals have their RotateTransform set
        /// in degrees.
        /// </summary>
        bool AnimateDecorations(double now,double elapsed) {
            if(!DecorationMotionEnabled) return false;
            decorationPoseChanged=false;
            decorationPointer.Start(now-Math.Min(.1,elapsed));
            decorationPointer.AdvanceTo(now,AdvanceDecorationStep);
            foreach(KeyValuePair<Decoration,Swing> item in swings){
                var strand=visuals[item.Key] as StrandArt;
                if(strand != null) strand.SetSwing(item.Value.Angle*.62);
                else ((RotateTransform)visuals[item.Key].RenderTransform).Angle=item.Value.Angle*180/Math.PI;
            }
            return decorationPoseChanged;
        }
        /// <summary>
        /// One sub-step of the swing simulation, called by decorationPointer for each slice of
        /// pointer motion. A stroke of noticeable length picks the toy under its end point and gets
        /// a push mostly from horizontal motion, clamped to ±35 per second before being scaled back
        /// by dt. Example: stroke (0.01, 0) over dt 0.01 gives −22, then a push of −0.22.
        /// </summary>
        void AdvanceDecorationStep(Point? from,Point? to,double dt){
            if(swings.Count==0)return;
            Decoration hit=null; double push=0;
            Vector stroke=TreeCursorMotion.Stroke(from,to,dt);
            if(stroke.LengthSquared>1e-18){
                hit=HitToyAt(new Point(to.Value.X*crown.ActualWidth,to.Value.Y*crown.ActualHeight));
                push=Clamp((-stroke.X*22+stroke.Y*4)/dt,-35,35)*dt;
            }
            foreach(KeyValuePair<Decoration,Swing> item in swings){
                Swing swing=item.Value; double before=swing.Angle;
                // The hit toy gets half of the push before the swing integration and half after
                // it.
                if(item.Key==hit)swing.Speed+=push*.5;
                if(swing.Speed!=0||swing.Angle!=0){
                    bool strand=Catalog.IsStrand(item.Key.Shape);
                    // Pendulum length: strands use 28 plus 0.18 of their span in crown pixels,
                    // other visuals use their height. gravity = 2300 / (19 + drop), clamped to
                    // 22..77, so longer drops swing slower. Example: a 60 px ornament gives 2300 /
                    // 79 ≈ 29.1.
                    double drop=strand?28+(item.Key.End-item.Key.Anchor).Length*crown.ActualHeight*.18:visuals[item.Key].Height;
                    double gravity=Clamp(2300d/(19+drop),22,77), spring=strand?4.7:3.9;
                    TreeCursorMotion.Swing(ref swing.Angle,ref swing.Speed,gravity,spring,dt);
                    if(swing.Angle!=before)decorationPoseChanged=true;
                    if(item.Key==hit)swing.Speed+=push*.5;
                }
            }
        }

        /// <summary>
        /// Always marks lighting as pending, but starts the timer only when not paused, when no
        /// pass is running and when the timer is idle. A running pass picks up the pending flag
        /// when it completes.
        /// </summary>
        void QueueLight() {
            lightingPending = true;
            if(TreeComputationsPaused) return;
            if(!lightingBusy && !lightTimer.IsEnabled) lightTimer.Start();
        }
        /// <summary>
        /// The reveal waits for the first lighting pass and, when waitForInitialCover is set, for
        /// the snow's initial cover as well.
        /// </summary>
        void TryRevealInitialAppearance() {
            if(initialAppearanceShown || !initialLightingReady) return;
            if(waitForInitialCover && !snow.InitialCoverReady) return;
            RevealInitialAppearance();
        }
        /// <summary>
        /// Runs its body once: it stops the fallback timer, sets the surface to full opacity and
        /// lets snow growth resume.
        /// </summary>
        void RevealInitialAppearance() {
            if(initialAppearanceShown) return;
            initialAppearanceShown=true;
            initialRevealFallback.Stop();
            surface.Opacity=1;
            snow.ResumeInitialGrowth();
        }
        /// <summary>
        /// Direction, shadows, darkness and tree style are snapshotted on the UI thread, so the
        /// worker sees one consistent set. Photos are collected for keys missing from litItems, or
        /// for every key when direction or shadows changed. Tree layers are relit only when one of
        /// the four tree inputs changed. lightingBusy keeps a second pass from starting while one
        /// runs.
        /// </summary>
        void ApplyLighting() {
            if(lightingBusy || quitting) return;
            lightingBusy=true;
            lightingPending=false;
            string direction=scene.LightDirection;
            double shadows=scene.ShadowDepth;
            double darkness=scene.Darkness;
            bool refreshPhotos=lastPhotoDirection!=direction || !(lastPhotoShadows==shadows);
            var photos=new Dictionary<string,BitmapSource>();
            foreach(Decoration toy in scene.Items) {
                if(Catalog.IsStrand(toy.Shape))continue;
                string photoKey=TextureKey(toy);
                if(!photos.ContainsKey(photoKey) && (refreshPhotos || !litItems.ContainsKey(photoKey)))
                    photos[photoKey]=OriginalPicture(toy);
            }
            // The shape selected in the editor is relit as well, keyed by its plain shape name, so
            // it is lit before placement.
            string pending=editor.SelectedShape;
            if(Catalog.Contains(pending)&&!Catalog.IsStrand(pending)
                && !photos.ContainsKey(pending) && (refreshPhotos || !litItems.ContainsKey(pending)))
                photos[pending]=Catalog.Picture(pending);
            OrnamentStyle treeLook=scene.TreeStyle;
            bool refreshTree=lastTreeDirection!=direction || lastTreeShadows!=shadows || lastTreeDarkness!=darkness || !lastTreeStyle.Equals(treeLook);
            // One slot per foliage layer, filled by index on the worker.
            BitmapSource[] litPlanes=refreshTree ? new BitmapSource[foliage.Layers.Length] : null;
            var result=new Dictionary<string,BitmapSource>();
            var worker=new BackgroundWorker();
            // Runs off the UI thread and reads only the snapshots, the pre-collected pictures,
            // foliage and treeSource.
            worker.DoWork += delegate {
                if(refreshTree) {
                    for(int i=0;i<litPlanes.Length;i++)
                        litPlanes[i]=SceneLighting.Dim(treeLook.Apply(Relighting.RenderTreeLayer(foliage.Layers[i],treeSource,direction,shadows)),darkness);
                }
                foreach(var item in photos) {
                    // A texture key may carry a suffix after '|'; only the part before it is
                    // passed to RenderItem as the shape.
                    int separator=item.Key.IndexOf('|');
                    result.Add(item.Key,Relighting.RenderItem(separator<0?item.Key:item.Key.Substring(0,separator),item.Value,direction,shadows));
                }
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
                // Completion is moved onto the dispatcher before any UI state or cache is touched.
                Dispatcher.BeginInvoke(new Action(delegate {
                    worker.Dispose();
                    lightingBusy=false;
                    if(quitting) return;
                    // On failure the window is still revealed so it does not stay invisible, and a
                    // warning is shown. A pending request is queued through the timer rather than
                    // rerun at once.
                    if(e.Error!=null) {
                        initialLightingReady=true;
                        RevealInitialAppearance();
                        tray.ShowBalloonTip(5000,Title,AppLanguage.T("Не удалось обновить освещение. ")+e.Error.Message,WinForms.ToolTipIcon.Warning);
                        if(lightingPending) QueueLight(); return;
                    }
                    // If the inputs changed during the pass, its results are dropped and a fresh
                    // pass starts immediately.
                    if(lightingPending && (direction!=scene.LightDirection || shadows!=scene.ShadowDepth || darkness!=scene.Darkness || !treeLook.Equals(scene.TreeStyle))) { ApplyLighting(); return; }
                    // New tree layers go to foliage, base, snow and lamp light together. The
                    // last-tree values are updated only after the layers are applied.
                    if(refreshTree) {
                        foliage.SetLighting(litPlanes);
                        ShadeBase();
                        snow.SetAmbient(darkness);
                        snow.SetLighting(litPlanes,foliage.FoliageColor,direction,shadows);
                        lampLight.SetTreeTextures(litPlanes);
                        lastTreeDirection=direction; lastTreeShadows=shadows;
                        lastTreeDarkness=darkness; lastTreeStyle=treeLook;
                    }
                    // A change of direction or shadows invalidates every cached lit photo before
                    // the new ones are stored.
                    if(refreshPhotos) litItems.Clear();
                    foreach(var item in result)litItems[item.Key]=item.Value;
                    lastPhotoDirection=direction; lastPhotoShadows=shadows;
                    // Any toy still lacking a lit texture, for example one added during the pass,
                    // marks another pass as pending.
                    foreach(Decoration toy in scene.Items)
                        if(!Catalog.IsStrand(toy.Shape) && !litItems.ContainsKey(TextureKey(toy)))
                            { lightingPending=true; break; }
                    // Photo ornaments are repositioned so they pick up the new textures; strands,
                    // the preview and the drop preview are relit directly.
                    foreach(var visual in visuals) {
                        var ornament=visual.Value as PhotoOrnament;
                        if(ornament!=null) PositionToy(visual.Key);
                        var strand=visual.Value as StrandArt;
                        if(strand!=null){strand.SetAmbient(darkness);strand.SetLighting(direction,shadows);strand.SetCanopyLight(foliage,shadows);}
                    }
                    if(preview!=null){preview.SetAmbient(darkness);preview.SetLighting(direction,shadows);preview.SetCanopyLight(foliage,shadows);}
                    var dropStrand=dropPreview as StrandArt;
                    if(dropStrand!=null){dropStrand.SetAmbient(darkness);dropStrand.SetLighting(direction,shadows);dropStrand.SetCanopyLight(foliage,shadows);}
                    lampLight.RequestUpdate();
                    initialLightingReady=true;
                    if(waitForInitialCover && !snow.InitialCoverReady && !initialRevealFallback.IsEnabled)
                        initialRevealFallback.Start();
                    TryRevealInitialAppearance();
                    // A pending pass runs straight away. Unsaved scene changes are written only
                    // when nothing is pending.
                    if(lightingPending) ApplyLighting();
                    else if(dirty)SaveScene();
                }));
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// dirty is set first, so a failed save leaves the scene marked unsaved. Only IO and access
        /// errors are reported through the tray; other exceptions propagate.
        /// </summary>
        void SaveScene() {
            dirty=true;
            scene.Height = treeHeight;
            scene.Left = FrameOrigin.X; scene.Top = FrameOrigin.Y;
            try { scene.Save(statePath); dirty=false; }
            catch(Exception e) {
                if(!(e is IOException) && !(e is UnauthorizedAccessException))throw;
                tray.ShowBalloonTip(5000,Title,AppLanguage.T("Не удалось сохранить композицию в папку виджета. ")+e.Message,WinForms.ToolTipIcon.Warning);
            }
        }
        void LoadDesktopSnowSettings() {
            // The settings sit next to the scene state file. Unreadable, malformed or inaccessible
            // files fall back to defaults; other errors propagate.
            desktopSnowPath=Path.Combine(Path.GetDirectoryName(statePath),"desktop-snow.xml");
            try { desktopSnowSettings=DesktopSnowSettings.Read(desktopSnowPath); }
            catch(Exception e) {
                if(!(e is IOException || e is InvalidDataException || e is XmlException ||
                    e is UnauthorizedAccessException))throw;
                desktopSnowSettings=new DesktopSnowSettings();
            }
        }
        /// <summary>
        /// The status delegates build their text on demand. Setting changes apply to the overlay at
        /// once but are saved through the desktopSnowSave timer. Restarting the timer on each
        /// change means a burst of edits is saved once, after it stops.
        /// </summary>
        void InitializeDesktopSnow() {
            editor.SetDesktopSnow(desktopSnowSettings);
            desktopSnow=new DesktopSnowOverlay(desktopSnowSettings,scene.Renderer);
            editor.NativeGeometryChanged += desktopSnow.NotifyWindowGeometryChanged;
            desktopSnow.SetTreeOwner(handle);
            ApplyPerformanceBudget(false);
            editor.DesktopSnowStatus = delegate {
                return desktopSnow.Status+AppLanguage.T("\nЧастиц: ")+desktopSnow.ParticleCount
                    +AppLanguage.T(" · шаров: ")+desktopSnow.BallCount;
            };
            editor.PerformanceStatus = delegate {
                double now=SnowFlight.Now;
                double rendered=treeFrameMeter.CurrentRate(now);
                double requested=TreeTargetRate();
                // A measured rate that is not finite is shown as a dash.
                return desktopSnow.Status + AppLanguage.T("\nЁлка ") + treeMonitor + AppLanguage.T(": предел ")
                    + requested.ToString("0.##",CultureInfo.InvariantCulture)
                    + AppLanguage.T(" · факт ")
                    + (Scene.IsFinite(rendered)?rendered.ToString("0.0",CultureInfo.InvariantCulture):"—")
                    + " FPS · " + TreeRendererStatus();
            };
            desktopSnowSave.Tick += delegate { desktopSnowSave.Stop(); SaveDesktopSnow(); };
            editor.DesktopSnowChanged += delegate(DesktopSnowSettings value) {
                desktopSnowSettings=value;
                desktopSnow.Configure(value,scene.Renderer);
                ApplyPerformanceBudget(true);
                desktopSnowSave.Stop();
                desktopSnowSave.Start();
            };
            editor.DesktopSnowCommand += delegate(string command) {
                if(command=="snow-clear")desktopSnow.ClearCover();
                else if(command=="balls-clear")desktopSnow.ClearBalls();
            };
        }
        void SaveDesktopSnow() {
            if(desktopSnowSettings==null)return;
            // IO and access failures are ignored; the settings stay in memory.
            try { desktopSnowSettings.Save(desktopSnowPath); }
            catch(IOException) { }
            catch(UnauthorizedAccessException) { }
        }
        void CloseDesktopSnow() {
            // A save still waiting on the timer is flushed before the overlay is disposed.
            if(desktopSnowSave.IsEnabled) {
                desktopSnowSave.Stop(); SaveDesktopSnow();
            }
            if(desktopSnow!=null)desktopSnow.Dispose();
        }
        /// <summary>
        /// Records the window's top-left and the pointer position in physical pixels as the drag
        /// origin, under a per-monitor DPI context that is restored afterwards. hasTransportAnchor
        /// stays false if the window rect could not be read.
        /// </summary>
        void BeginTreeTransport(Point eventPosition) {
            IntPtr previous=DesktopScreens.EnablePerMonitor();
            try {
                TransportRect rect;
                hasTransportAnchor=GetTransportRect(handle,out rect);
                transportWindowPixels=new Point(rect.Left,rect.Top);
                transportPointerPixels=TransportEventPixels(eventPosition);
            } finally { if(previous!=IntPtr.Zero)RestoreTransportDpi(previous); }
        }
        /// <summary>
        /// Rounds the event position and converts it from logical to physical pixels. When the
        /// awareness query returns 2 or the conversion fails, the position is returned as given.
        /// </summary>
        Point TransportEventPixels(Point eventPosition){
            TransportPoint point=new TransportPoint{X=(int)Math.Round(eventPosition.X),
                Y=(int)Math.Round(eventPosition.Y)};
            if(GetTransportAwareness(GetTransportDpi(handle))!=2&&
                LogicalToPhysicalPointForPerMonitorDPI(handle,ref point))
                return new Point(point.X,point.Y);
            return eventPosition;
        }
        /// <summary>
        /// The target is the window's start position plus the pointer's travel. Example: window
        /// start (100, 50), pointer start (300, 200) and cursor (320, 190) give (120, 40).
        /// </summary>
        internal static Point TransportTarget(Point windowStartPixels,Point pointerStartPixels,Point cursorPixels){
            Vector delta=cursorPixels-pointerStartPixels;
            return new Point(Math.Round(windowStartPixels.X+delta.X),
                Math.Round(windowStartPixels.Y+delta.Y));
        }
        /// <summary>
        /// Anchors on downScreen if the drag started without an anchor. Intermediate moves with
        /// pollGesture prefer the live native cursor; a final move uses the event position. Returns
        /// false when there is no anchor, when the window already sits at the target, or when the
        /// move fails.
        /// </summary>
        bool MoveTreeTransport(Point eventPosition,bool finalMove) {
            if(!hasTransportAnchor)BeginTreeTransport(downScreen);
            if(!hasTransportAnchor)return false;
            IntPtr previous=DesktopScreens.EnablePerMonitor();
            try {
                TransportPoint native;
                Point cursor=!finalMove && pollGesture && GetTransportCursor(out native)
                    ? new Point(native.X,native.Y) : TransportEventPixels(eventPosition);
                Point target=TransportTarget(transportWindowPixels,transportPointerPixels,cursor);
                TransportRect latest;
                if(GetTransportRect(handle,out latest)&&latest.Left==(int)target.X&&latest.Top==(int)target.Y)
                    return false;
                fittingFrame=true; bool moved;
                try { moved=MoveTransportPixels(handle,target); }
                finally { fittingFrame=false; }
                return moved;
            } finally { if(previous!=IntPtr.Zero)RestoreTransportDpi(previous); }
        }
        /// <summary>
        /// The physical target is converted to logical coordinates, and TreeTaskbarClip can refuse
        /// the move. The move runs under the window's own DPI context with zero for the remaining
        /// size values. The previous context is restored and the taskbar clip refreshed even if the
        /// move throws.
        /// </summary>
        internal static bool MoveTransportPixels(IntPtr hwnd,Point target){
            Point logical=TransportLogicalTarget(hwnd,target);
            if(!TreeTaskbarClip.ProtectTransport(hwnd,target,logical))return false;
            IntPtr previous=RestoreTransportDpi(GetTransportDpi(hwnd));
            try {
                return MoveTransportWindow(hwnd,IntPtr.Zero,(int)Math.Round(logical.X),
                    (int)Math.Round(logical.Y),0,0,0x215);
            }
            finally{ if(previous!=IntPtr.Zero)RestoreTransportDpi(previous);TreeTaskbarClip.Refresh(hwnd); }
        }
        /// <summary>
        /// When the awareness query returns 2, the physical target is returned unchanged. Otherwise
        /// a rect of the window's current size at the target picks the monitor, and the offset from
        /// that monitor's origin is scaled by window DPI over monitor DPI. Example: monitor left
        /// 1920, target X 2120, window DPI 96 and monitor DPI 144 give about 2053.3. Any failed
        /// query returns the target unchanged.
        /// </summary>
        internal static Point TransportLogicalTarget(IntPtr hwnd,Point target){
            if(GetTransportAwareness(GetTransportDpi(hwnd))==2)return target;
            TransportRect logical;
            if(!GetTransportRect(hwnd,out logical))return target;
            TransportRect probe=new TransportRect{Left=(int)target.X,Top=(int)target.Y,
                Right=(int)target.X+logical.Right-logical.Left,
                Bottom=(int)target.Y+logical.Bottom-logical.Top};
            IntPtr monitor=TransportMonitor(ref probe,2);
            TransportMonitorInfo info=new TransportMonitorInfo{Size=Marshal.SizeOf(typeof(TransportMonitorInfo))};
            uint x,y;
            if(!GetTransportMonitorInfo(monitor,ref info)
                ||GetTransportMonitorDpi(monitor,0,out x,out y)!=0||x==0||y==0)return target;
            double windowDpi=GetTransportWindowDpi(hwnd);
            return new Point(info.Bounds.Left+(target.X-info.Bounds.Left)*windowDpi/x,
                info.Bounds.Top+(target.Y-info.Bounds.Top)*windowDpi/y);
        }
        void RefreshDisplayMetrics() {
            if(quitting)return;
            // Deferred while the tree is pressed and shaking; displayMetricsPending records the
            // request for later.
            if(pressed && shakingTree) { displayMetricsPending=true; return; }
            Rect origin=CurrentArea();
            SetTreeSize(treeHeight,origin);
            KeepInView(origin);
            UpdateDesktopClip();
            if(snowWindow != null) UpdateSnowViewport(true);
        }
        /// <summary>
        /// Reach in normalized units equal to 2.5 crown pixels, with the height floored at 100 so a
        /// tiny crown does not get a large reach. Example: a 500 px crown gives 0.005.
        /// </summary>
        double PlacementReach { get { return 2.5 / Math.Max(100, crown.ActualHeight); } }
        bool CanPlace(Point at,out Point hook) {
            // hook is set to the input point first, so it holds a value even when Inside fails.
            hook=at; return Inside(at) && foliage.Support(RestAnchor(at),PlacementReach,out hook);
        }
        /// <summary>
        /// Snaps a drifted anchor or end onto foliage within a reach of 2. Ornaments other than
        /// toppers and strands lose their plane (-1), so AtCrown uses the offset without a plane.
        /// Nothing changes, and dirty is left alone, when support fails or the snap lands on the
        /// same point.
        /// </summary>
        void RepairAnchor(Decoration toy,bool end) {
            Point current=end?toy.End:toy.Anchor,snapped;
            if(!foliage.Support(current,2,out snapped)||snapped==current)return;
            if(end)toy.End=snapped;else toy.Anchor=snapped;
            if(!Catalog.IsTopper(toy.Shape)&&!Catalog.IsStrand(toy.Shape))toy.Plane=-1;
            dirty=true;
        }
        /// <summary>
        /// Light strands in one chain are numbered continuously in scene order: each starts where
        /// the previous piece counts ended, and unchained strands start at 0. Example: strands of
        /// 12 and 8 pieces start at 0 and 12. A ribbon piece in a chain gets a start cap where no
        /// piece in the chain ends at its anchor, and an end cap where none starts at its end.
        /// </summary>
        void RefreshRibbonEnds() {
            var strands=scene.Items.Where(d=>Catalog.IsLightStrand(d.Shape)&&visuals.ContainsKey(d)).ToList();
            foreach(Decoration d in strands.Where(d=>d.Chain==null))
                ((StrandArt)visuals[d]).SetSequenceStart(0);
            foreach(System.Linq.IGrouping<string,Decoration> track in strands.Where(d=>d.Chain!=null).GroupBy(d=>d.Chain)) {
                int start=0;
                foreach(Decoration d in track) {
                    StrandArt art=(StrandArt)visuals[d];
                    art.SetSequenceStart(start); start+=art.PieceCount;
                }
            }
            foreach(System.Linq.IGrouping<string,Decoration> chain in visuals.Keys.Where(d=>d.Shape=="ribbon"&&d.Chain!=null).GroupBy(d=>d.Chain)) {
                var starts=new HashSet<Point>(chain.Select(d=>d.Anchor));
                var ends=new HashSet<Point>(chain.Select(d=>d.End));
                foreach(Decoration d in chain)((StrandArt)visuals[d]).SetRibbonEnds(!ends.Contains(d.Anchor),!starts.Contains(d.End));
            }
            // The preview ribbon gets a start cap unless it continues the active chain at
            // firstEnd; its far end is always capped.
            if(preview!=null&&previewId=="ribbon")
                preview.SetRibbonEnds(!scene.Items.Any(d=>d.Chain==activeChain&&d.End==firstEnd),true);
        }
        /// <summary>
        /// The Restore methods are undo targets: they set the scene, the editor and the live effect
        /// without recording history.
        /// </summary>
        void RestoreAmount(double value) { scene.SnowAmount=value; editor.SetAmount(value); snow.SetAmount(value); }
        void RestoreDarkness(double value) { scene.Darkness=value; editor.SetDarkness(value); QueueLight(); }
        /// <summary>
        /// During a drag, oldDarkness keeps the value from before the first change. Each change
        /// relights through QueueLight.
        /// </summary>
        void SetDarkness(double value) {
            if(!oldDarkness.HasValue)oldDarkness=scene.Darkness;
            scene.Darkness=value;dirty=true;QueueLight();
        }
        /// <summary>
        /// Ends the drag with one undo entry that restores the starting value, then saves, unless
        /// the value ended where it began.
        /// </summary>
        void CommitDarkness() {
            if(!oldDarkness.HasValue)return;
            double before=oldDarkness.Value;oldDarkness=null;
            if(before==scene.Darkness)return;
            history.Push(delegate { RestoreDarkness(before); });
            SaveScene();
        }
        /// <summary>
        /// Same pattern for snow amount, except that snow is updated directly instead of through
        /// relighting.
        /// </summary>
        void SetSnowAmount(double value) {
            if(!oldAmount.HasValue)oldAmount=scene.SnowAmount;
            scene.SnowAmount=value; snow.SetAmount(value); dirty=true;
        }
        void CommitAmount() {
            if(!oldAmount.HasValue)return;
            double before=oldAmount.Value; oldAmount=null;
            if(before==scene.SnowAmount)return;
            history.Push(delegate { RestoreAmount(before); });
            SaveScene();
        }
    }
}
