/*
 * Restores saved designs, deletes library entries and gates the window on licensing. Off the
 * editing path it also warms motion code in idle dispatcher slices, detects when other windows
 * fully cover the tree, and tunes graphics from measured frame times. Shared flags tie these
 * together: quitting, licenseSuspended and treeOccluded feed TreeComputationsPaused, and that in
 * turn stops motion preparation, timers and animation. License checks can suspend and close the
 * window. Occlusion changes pause the tree and later resume it, passing on how long it was hidden.
 * Automatic overload handling escalates reduction stages and can switch branches to CPU rendering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DesktopFir
{
    sealed partial class FirWindow : Window
    {


        /// <summary>
        /// Tears the current design down, then rebuilds it from the loaded scene. It clears
        /// selection, branch motion, snow and history, and detaches every visual. Next it copies
        /// the lighting, style and base fields, rebuilds the visuals, and pushes the values to the
        /// editor and to snow. Finally it moves the window back to its former frame origin.
        /// </summary>
        void RestoreDesign(Scene loaded, FirSnow.Accumulation mass)
        {
            // The origin is captured before teardown because the window position is restored from
            // it at the very end.
            Point old = FrameOrigin;
            SelectTarget(null);
            branches.Stop();
            SetSnow(false);
            history.Clear();
            // Iterates a snapshot of the values, so detaching happens outside any live enumeration
            // of the dictionary.
            foreach (FrameworkElement visual in visuals.Values.ToArray()) { snow.Detach(visual); Detach(visual); }
            visuals.Clear(); swings.Clear(); scene.Items.Clear();
            scene.LightDirection = loaded.LightDirection; scene.ShadowDepth = loaded.ShadowDepth; scene.Darkness = loaded.Darkness;
            scene.TreeStyle = loaded.TreeStyle; scene.BaseStyleSettings = loaded.BaseStyleSettings;
            scene.BaseRibbonTint = loaded.BaseRibbonTint; scene.BaseOffset = loaded.BaseOffset;
            scene.BaseScale = loaded.BaseScale; scene.BaseStyle = loaded.BaseStyle;
            editor.SetTreeStyle(scene.TreeStyle); SetSnowShedding(loaded.SnowSheddingEnabled); scene.SnowAmount = loaded.SnowAmount;
            // Items must be in scene.Items before the visuals are rebuilt from them just below.
            scene.Items.AddRange(loaded.Items); SetBase(scene.BaseStyle);
            // The flag is raised only while visuals are rebuilt; finally lowers it even if
            // AddVisual throws.
            rebuildingSavedTree = true;
            try { foreach (Decoration item in scene.Items) AddVisual(item); }
            finally { rebuildingSavedTree = false; }
            editor.SetLight(scene.LightDirection, scene.ShadowDepth); editor.SetDarkness(scene.Darkness);
            editor.SetAmount(scene.SnowAmount); editor.SetBaseScale(scene.BaseScale);
            // The amount is set before snow is switched on, so enabling uses the loaded amount.
            snow.SetAmount(scene.SnowAmount); SetSnow(loaded.SnowEnabled); editor.SetSnow(loaded.SnowEnabled);
            // Accumulation is restored only after snow has been enabled and sized for the loaded
            // scene.
            snow.RestoreAccumulation(mass);
            LayoutOrnaments(); RefreshTargets(); QueueLight();
            // Converts the origin back to a window position, for example old.X 500 with
            // extension.Left 40 gives Left 460. The design is then marked dirty.
            Left = old.X - extension.Left; Top = old.Y - extension.Top; dirty = true;
        }

        /// <summary>
        /// Does nothing when there is no library or the id is unknown, and it deletes only after a
        /// Yes answer. Errors that LibraryError accepts become editor messages; any other error is
        /// rethrown.
        /// </summary>
        void DeleteNamedTree(string id)
        {
            if (library == null) return;
            TreeLibrary.Entry entry = library.Find(id);
            if (entry == null) return;
            MessageBoxResult answer = RendanoMessageBox.Show(editor,
                AppLanguage.T("Удалить сохранённую ёлку «") + entry.Name + AppLanguage.T("»?\nЁлка на рабочем столе останется."), AppLanguage.T("Мои ёлки"),
                MessageBoxButton.YesNo, MessageBoxImage.Question, false);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                library.Delete(id);
                // Forgets the current saved tree only when it is the one just deleted, so the
                // editor list is refreshed without a stale selection.
                if (currentSavedTree == id) currentSavedTree = null;
                editor.SetSavedTrees(library.Entries, currentSavedTree);
                editor.LibraryMessage(AppLanguage.IsEnglish ? "Deleted: “" + entry.Name + "”." : "Удалено: «" + entry.Name + "».");
            } catch (Exception e)
            {
                // A bare throw rethrows the exception with its original stack.
                if (!LibraryError(e)) throw;
                editor.LibraryMessage(AppLanguage.T("Не удалось удалить ёлку: ") + e.Message);
            }
        }


        /// <summary>
        /// Shows a 6.5-second warning balloon, but only while the app is not quitting and the tray
        /// icon is visible. An InvalidOperationException from the balloon is ignored.
        /// </summary>
        void NotifyMarketAccountError(string reason)
        {
            if (quitting || !tray.Visible) return;
            try
            {
                tray.ShowBalloonTip(6500, AppLanguage.IsEnglish ? "Market profile" : "Профиль рынка", reason, System.Windows.Forms.ToolTipIcon.Warning);
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Wires licensing into the window. The editor's license request opens the dialog, Changed
        /// triggers a re-check, and a one-minute timer repeats the check. Licensing and the timer
        /// start only on Loaded, which also runs an immediate check. Closed stops the timer and
        /// unsubscribes.
        /// </summary>
        internal void AttachLicensing(Rendano.Licensing.LicenseRuntime value)
        {
            licensing = value;
            editor.LicenseRequested += OpenLicense;
            // The market account gets the license client only when licensing is required;
            // otherwise it gets null.
            if (marketAccount != null) marketAccount.LicenseService = value.Required ? value.Client : null;
            LinkCurrentMarketLicenseAsync();
            // The editor reads the saved key through this delegate, which yields null when
            // licensing is not required or there is no client.
            editor.ReadSavedLicenseKey = delegate
            {
                if (!licensing.Required || licensing.Client == null) return null;
                return licensing.Client.SavedLicenseKey;
            };
            licensing.Changed += LicenseChanged;
            licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            licenseTimer.Tick += delegate { CheckLicense(); };
            Loaded += delegate
            {
                licensing.Start(); licenseTimer.Start(); CheckLicense();
            };
            Closed += delegate { licenseTimer.Stop(); licensing.Changed -= LicenseChanged; };
        }

        /// <summary>
        /// Ignores changes once dispatcher shutdown has begun. Otherwise it posts the work to the
        /// window's dispatcher. Clearing linkedMarketAccount lets the following check link the
        /// account again.
        /// </summary>
        void LicenseChanged(Rendano.Licensing.ClientStatus status)
        {
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke((Action)delegate { if (!quitting) { linkedMarketAccount = null; CheckLicense(); } });
        }

        /// <summary>
        /// With no licensing attached, access counts as granted.
        /// </summary>
        bool LicenseAccess { get { return licensing == null || licensing.HasAccess; } }

        /// <summary>
        /// Updates the editor's license status on every call and stops there when licensing is not
        /// required. A disconnected device suspends the window and closes it. Otherwise the market
        /// link is refreshed and the window is suspended or resumed by access. Without access the
        /// dialog opens, and the window closes if access is still missing afterwards.
        /// </summary>
        void CheckLicense()
        {
            if (quitting || licensing == null) return;
            editor.SetLicenseStatus(licensing.Required ? licensing.Status : null,
                licensing.Required && licensing.Client != null && licensing.Client.HasSavedLicenseKey);
            if (!licensing.Required) return;
            if (licensing.Status.Lease == Rendano.Licensing.LeaseState.DeviceDisconnected)
            {
                SuspendForLicense(true);
                if (!quitting) Close();
                return;
            }
            if (marketAccount != null) marketAccount.LicenseService = licensing.Client;
            LinkCurrentMarketLicenseAsync();
            SuspendForLicense(!licensing.HasAccess);
            // licenseDialogOpen keeps a timer tick or Changed event from opening a second dialog
            // while one is showing.
            if (!licensing.HasAccess && !licenseDialogOpen)
            {
                OpenLicense();
                if (!licensing.HasAccess && !quitting) Close();
            }
        }

        /// <summary>
        /// Shows the license dialog with the editor disabled. The finally block re-enables the
        /// editor and clears the open flag even if Show throws. After the dialog, a required
        /// license without access suspends and closes the window; any other outcome resumes it.
        /// </summary>
        void OpenLicense()
        {
            if (licensing == null || quitting || licenseDialogOpen) return;
            licenseDialogOpen = true;
            editor.HideSavedLicenseKey();
            editor.IsEnabled = false;
            try { licensing.Show(this); } finally { editor.IsEnabled = true; licenseDialogOpen = false; }
            if (licensing.Required && !licensing.HasAccess) { SuspendForLicense(true); if (!quitting) Close(); }
            else SuspendForLicense(false);
        }

        /// <summary>
        /// Does nothing when already in the requested state, so repeated checks cost nothing.
        /// Suspending stops editing, gestures, strands, branches, animation and the pointer timer,
        /// hides the surface and disposes the snow window. Resuming reapplies the stored settings,
        /// tree visibility and snow.
        /// </summary>
        void SuspendForLicense(bool value)
        {
            if (licenseSuspended == value) return;
            licenseSuspended = value;
            if (value)
            {
                FinishEditing(); CancelGesture(); CancelStrand(); branches.Stop(); StopAnimation(); pointerTimer.Stop();
                surface.Visibility = Visibility.Hidden;
                if (snowWindow != null) { snowWindow.Dispose(); snowWindow = null; }
                if (desktopSnow != null)
                {
                    // The three flags are cleared on the value from Copy. The resume branch
                    // reapplies desktopSnowSettings itself, not this value.
                    DesktopSnowSettings hidden = desktopSnowSettings.Copy();
                    hidden.Enabled = false; hidden.WindowGarlands = false; hidden.TreeVisible = false;
                    desktopSnow.Configure(hidden, scene.Renderer);
                }
            }
            else
            {
                if (desktopSnow != null) desktopSnow.Configure(desktopSnowSettings, scene.Renderer);
                SetTreeVisible(desktopSnowSettings.TreeVisible, false);
                if (scene.SnowEnabled) SetSnow(true);
            }
        }


        /// <summary>
        /// Clears the field before calling Close, so a repeated call during closing finds nothing
        /// to close.
        /// </summary>
        void CloseMarketInspection()
        {
            MarketTreeWindow inspected = marketInspection;
            marketInspection = null;
            if (inspected != null) inspected.Close();
        }






        // The editor may schedule expensive motion preparation, but this module owns the app
        // lifecycle: stale work is abandoned before Close(), suspension and occlusion.
        // One code size is warmed at a time.
        void ScheduleMotionCodePreparation()
        {
            // Any stop condition, or a hardware mode that is already complete, bumps the
            // generation. Callbacks already queued then see a mismatch and drop out.
            if (quitting || !IsVisible || WindowState == WindowState.Minimized || TreeComputationsPaused ||
                Dispatcher.HasShutdownStarted || MotionCodePreparation.Complete(branches.Hardware))
            {
                motionPreparationGeneration++;
                motionPreparation = null;
                motionPreparationPending = false;
                return;
            }
            // A chain already running for the same hardware mode is left alone instead of being
            // restarted.
            if (motionPreparationPending && motionPreparationHardware == branches.Hardware) return;

            motionPreparationHardware = branches.Hardware;
            motionPreparation = MotionCodePreparation.Remaining(motionPreparationHardware);
            motionPreparationPending = true;
            // The new generation identifies this chain; each callback compares against it.
            int generation = ++motionPreparationGeneration;
            QueueMotionCodePreparation(generation);
        }

        /// <summary>
        /// Runs one step per ContextIdle callback. Each callback dequeues and prepares a single
        /// item, then queues the next, so the work spreads over idle moments. An empty or missing
        /// queue calls Finish for the hardware mode and ends the chain.
        /// </summary>
        void QueueMotionCodePreparation(int generation)
        {
            if (quitting || !IsVisible || WindowState == WindowState.Minimized || TreeComputationsPaused ||
                Dispatcher.HasShutdownStarted)
            {
                motionPreparation = null;
                motionPreparationPending = false;
                return;
            }
            if (motionPreparation == null || motionPreparation.Count == 0)
            {
                MotionCodePreparation.Finish(motionPreparationHardware);
                motionPreparation = null;
                motionPreparationPending = false;
                return;
            }

            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)delegate
                {
                    // A newer Schedule or a stop has replaced this chain, so the callback does
                    // nothing.
                    if (generation != motionPreparationGeneration) return;
                    // Conditions are checked again because the window may have been hidden,
                    // minimised or paused since the callback was posted.
                    if (quitting || !IsVisible || WindowState == WindowState.Minimized ||
                        TreeComputationsPaused || Dispatcher.HasShutdownStarted)
                    {
                        motionPreparation = null;
                        motionPreparationPending = false;
                        return;
                    }
                    MotionCodePreparation.Prepare(motionPreparation.Dequeue());
                    QueueMotionCodePreparation(generation);
                });
            }
            catch (InvalidOperationException)
            {
                // If posting fails, pending is cleared so a later ScheduleMotionCodePreparation
                // can start a fresh chain.
                motionPreparation = null;
                motionPreparationPending = false;
            }
        }

        // Effect occlusion reads the window z-order rather than the off-screen desktop layer.
        // Move/shape messages refresh it at once; the backstop timer below catches foreground
        // z-order changes that Windows does not report directly.
        bool TreeOcclusionTrackingEnabled { get { return !licenseSuspended && (desktopSnowSettings == null || desktopSnowSettings.TreeVisible); } }

        /// <summary>
        /// Unlike TreeOcclusionTrackingEnabled, this is also true while occluded, so occlusion
        /// pauses work but tracking continues and can detect uncovering.
        /// </summary>
        bool TreeComputationsPaused { get { return treeOccluded || licenseSuspended || (desktopSnowSettings != null && !desktopSnowSettings.TreeVisible); } }

        /// <summary>
        /// Non-forced calls are throttled. Reads happen at most every 0.08 s, and between the
        /// two-second expensive reads only when the window list is dirty. For example, at now 10.1
        /// with a next expensive read at 11 and nothing dirty, the call returns; with dirty set it
        /// does a cheap read. Covers are then limited to windows above the tree in z-order.
        /// </summary>
        void RefreshEffectOcclusion(bool force)
        {
            if (handle == IntPtr.Zero || quitting || !TreeOcclusionTrackingEnabled) return;
            if (!force && desktopSnowSettings != null && !desktopSnowSettings.TreeVisible) return;
            // Created on first use; its callback queues a forced refresh while the tree is
            // occluded.
            if (treeEffectWindows == null) treeEffectWindows = new DesktopSnowWindows(QueueTreeOcclusionRefresh);
            double now = SnowFlight.Now;
            if (!force && (now < nextEffectOcclusionRead || (!treeEffectWindows.Dirty && now < nextEffectOcclusion)))
                return;
            bool expensive = force || now >= nextEffectOcclusion;
            nextEffectOcclusionRead = now + 0.08;
            if (expensive) nextEffectOcclusion = now + 2.0;

            DesktopScreen[] screens = DesktopScreens.Read();
            List<DesktopSnowWorld.Edge> allCovers = treeEffectWindows.Read(screens, expensive);
            HashSet<long> visibleTargets = new HashSet<long>();
            int targetCount = 0;
            // Walks the windows above the tree, capped at 512, and collects their handles as the
            // only covers that count.
            for (IntPtr above = TreeWindowAbove(handle, 3u); above != IntPtr.Zero && targetCount++ < 512;
                above = TreeWindowAbove(above, 3u)) visibleTargets.Add(above.ToInt64());
            List<DesktopSnowWorld.Edge> targetCovers = new List<DesktopSnowWorld.Edge>();
            foreach (DesktopSnowWorld.Edge cover in allCovers)
                if (visibleTargets.Contains(cover.Id)) targetCovers.Add(cover);
            TreeTaskbarClip.SetEffectOcclusion(handle, DesktopSnowWindows.EffectOcclusionFromEdges(targetCovers, screens));
            TransportRect tree;
            if (GetTransportRect(handle, out tree))
                SetTreeOccluded(FullyCoveredTree(new Rect(tree.Left, tree.Top,
                    Math.Max(1, tree.Right - tree.Left), Math.Max(1, tree.Bottom - tree.Top)), targetCovers, screens), now);
        }

        /// <summary>
        /// Acts only while the tree is occluded and tracking is enabled. The flag is cleared inside
        /// the callback before refreshing, so events during the refresh can queue one more.
        /// </summary>
        void QueueTreeOcclusionRefresh()
        {
            if (quitting || !treeOccluded || !TreeOcclusionTrackingEnabled ||
                Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // Queue only one full-window refresh.
            if (Interlocked.Exchange(ref treeOcclusionEventPending, 1) != 0) return;
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Input,
                    (Action)delegate { Interlocked.Exchange(ref treeOcclusionEventPending, 0); RefreshEffectOcclusion(true); });
            }
            catch (InvalidOperationException) { Interlocked.Exchange(ref treeOcclusionEventPending, 0); }
        }

        /// <summary>
        /// Creates the one-second background timer on first activation, and that creation is the
        /// only place its Closed handler is added. Each tick stops the timer once the tree is no
        /// longer occluded; otherwise it forces a refresh. Deactivating also stops
        /// treeOcclusionEvent.
        /// </summary>
        void SetTreeOcclusionWatchdog(bool active)
        {
            if (active && treeOcclusionWatchdog == null)
            {
                treeOcclusionWatchdog = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                { Interval = TimeSpan.FromSeconds(1.0) };
                treeOcclusionWatchdog.Tick += delegate
                {
                    if (quitting || !treeOccluded || !TreeOcclusionTrackingEnabled) treeOcclusionWatchdog.Stop();
                    else RefreshEffectOcclusion(true);
                };
                Closed += delegate { treeOcclusionWatchdog.Stop(); };
            }
            if (treeOcclusionWatchdog != null)
            {
                if (active) treeOcclusionWatchdog.Start();
                else treeOcclusionWatchdog.Stop();
            }
            if (!active && treeOcclusionEvent != null) treeOcclusionEvent.Stop();
        }

        // A Desktop tree is invisible only when every monitor-local part of its target union
        // is covered by another top-level app window.
        internal static bool FullyCoveredTree(Rect tree, List<DesktopSnowWorld.Edge> covers, DesktopScreen[] screens)
        {
            // remaining and pieces are reused across screens to avoid new lists per screen.
            List<Rect> remaining = new List<Rect>();
            List<Rect> pieces = new List<Rect>();
            foreach (DesktopScreen screen in screens)
            {
                System.Drawing.Rectangle bounds = screen.Bounds;
                // Only the part of the tree on this monitor is tested. A tree that touches no
                // screen finishes the loop and counts as covered.
                Rect part = Rect.Intersect(tree, new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height)); if (part.IsEmpty) continue;
                remaining.Clear(); remaining.Add(part);
                foreach (DesktopSnowWorld.Edge cover in covers)
                {
                    // A tree on the desktop may legitimately be positioned under a taskbar.
                    if (cover.Taskbar) continue;
                    Rect covered = new Rect(cover.X, cover.Y, cover.Width, cover.Height);
                    // Subtraction for this screen stops early once Subtract returns false.
                    if (!SnowVisibility.Subtract(part, covered, remaining, pieces)) break;
                }
                // Any uncovered piece on any monitor means the tree is visible.
                if (remaining.Count > 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing on repeated values and resets the automatic load monitor on every change.
        /// Occlusion records the start time, stops timers and animation, remembers which light
        /// timers ran, pauses lamp and snow, and hides the surface. Uncovering passes the hidden
        /// duration to the clocks and resumes. For example, occluded at 100.0 and uncovered at
        /// 103.5 gives an elapsed time of 3.5.
        /// </summary>
        void SetTreeOccluded(bool value, double now)
        {
            if (treeOccluded == value) return;
            treeOccluded = value;
            ResetAutomaticMonitor();
            if (value)
            {
                treeOccludedSince = now;
                StopAnimation();
                pointerTimer.Stop();
                SetTreeOcclusionWatchdog(true);
                if (automaticHealthTimer != null) automaticHealthTimer.Stop();
                // These flags let uncovering restart only the light timers that were running
                // before.
                occludedLightTimer = lightTimer.IsEnabled;
                occludedBaseTimer = baseLightTimer.IsEnabled;
                lightTimer.Stop(); baseLightTimer.Stop();
                lampLight.SetComputationsPaused(true);
                snow.SetOcclusionPaused(true);
                surface.Visibility = Visibility.Hidden;
            }
            else
            {
                SetTreeOcclusionWatchdog(false);
                // Clamped at zero so a clock reading earlier than the start never yields a
                // negative shift.
                double elapsed = Math.Max(0.0, now - treeOccludedSince);
                branches.RebaseClock(elapsed);
                decorationPointer.RebaseTime(elapsed);
                snow.SetOcclusionPaused(false);
                lampLight.SetComputationsPaused(false);
                // The surface reappears only if no license suspension or hidden-tree setting also
                // wants it hidden.
                if (!licenseSuspended && (desktopSnowSettings == null || desktopSnowSettings.TreeVisible)) surface.Visibility = Visibility.Visible;
                ApplyPerformanceBudget(false);
                UpdateTreeWind();
                if (!TreeComputationsPaused) { pointerTimer.Interval = IdlePointerInterval; pointerTimer.Start(); }
                if (waitingTreeRestore) { surface.Opacity = 0.0; AwaitRestoredTreeAppearance(); }
                if (occludedLightTimer || lightingPending) QueueLight();
                if (occludedBaseTimer) baseLightTimer.Start();
                if (!TreeComputationsPaused && (branches.IsMoving || decorationPointer.HasMotion || HasSwingMotion())) WakeAnimation();
            }
            // Both branches reschedule preparation, which abandons its chain while occluded and
            // restarts it once visible.
            ScheduleMotionCodePreparation();
            if (desktopSnow != null) desktopSnow.NotifyWindowGeometryChanged();
        }

        /// <summary>
        /// Any swing with a nonzero angle or speed counts as motion needing animation.
        /// </summary>
        bool HasSwingMotion()
        {
            foreach (Swing swing in swings.Values) if (swing.Angle != 0.0 || swing.Speed != 0.0) return true;
            return false;
        }

        /// <summary>
        /// Returns the cached info whenever it is set. Monitor rates are probed once. The monitor
        /// comes from the window handle, or from the primary screen before a handle exists, and
        /// treeMonitor becomes an empty string when no screen is found.
        /// </summary>
        DisplayRefreshInfo TreeRefresh()
        {
            if (currentTreeRefresh != null) return currentTreeRefresh;
            if (monitorRates == null) monitorRates = DisplayRefreshProbe.Read();
            System.Windows.Forms.Screen screen = handle == IntPtr.Zero ? System.Windows.Forms.Screen.PrimaryScreen :
                System.Windows.Forms.Screen.FromHandle(handle);
            treeMonitor = screen == null ? "" : screen.DeviceName;
            return currentTreeRefresh = DisplayRefreshProbe.ForDevice(monitorRates, treeMonitor);
        }

        /// <summary>
        /// Accelerated mode gives 848. Otherwise it gives 360 on more than two processors, so four
        /// cores yield 360, and 240 on fewer.
        /// </summary>
        int TreeMovementResolution(bool accelerated)
        {
            return accelerated ? 848 : (Environment.ProcessorCount > 2 ? 360 : 240);
        }

        bool AutomaticGraphics { get { return desktopSnowSettings != null && desktopSnowSettings.PerformanceProfile == "auto"; } }
        bool AutomaticBackend { get { return scene.Renderer == "auto"; } }
        bool AutomaticCalibrationPaused { get { return shakingTree || pressed || preview != null || dropPreview != null || (editor != null && editor.IsVisible); } }
        bool SoftwareTreeRendering { get { return AppRendererPolicy.UseSoftwareTree(scene.Renderer, automaticBranchFallback); } }

        /// <summary>
        /// Applies the process policy first. Before the window has an HwndSource, only the policy
        /// is applied.
        /// </summary>
        void ApplyTreeRendererMode()
        {
            AppRendererPolicy.Apply(scene.Renderer, automaticBranchFallback);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null) source.CompositionTarget.RenderMode = SoftwareTreeRendering ? RenderMode.SoftwareOnly : RenderMode.Default;
        }

        bool DecorationMotionEnabled { get { return desktopSnowSettings == null || desktopSnowSettings.DecorationSwayEnabled; } }
        bool CursorBranchMotionEnabled { get { return desktopSnowSettings == null || desktopSnowSettings.TreeCursorEnabled; } }

        /// <summary>
        /// Converts the Stopwatch delta to milliseconds, so 300,000 ticks at 10,000,000 Hz gives 30
        /// ms. Nothing is recorded unless automatic graphics or backend is active.
        /// </summary>
        void ObserveTreeFrame(long began)
        {
            if (!AutomaticGraphics && !AutomaticBackend) return;
            double ms = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
            automaticLoad.Frame(ms);
        }

        void ResetAutomaticMonitor() { automaticLoad.Reset(SnowFlight.Now); }

        /// <summary>
        /// Stops sampling while occluded or with no automatic mode. The 100 ms timer is created
        /// once. Each tick resets the monitor whenever the tree can't be measured fairly, for
        /// example during dragging, previews or an open editor. A nonzero overload is handled in a
        /// later Background-priority callback.
        /// </summary>
        void UpdateAutomaticMonitor()
        {
            if (treeOccluded) { if (automaticHealthTimer != null) automaticHealthTimer.Stop(); return; }
            if (!AutomaticGraphics && !AutomaticBackend)
            {
                if (automaticHealthTimer != null) automaticHealthTimer.Stop();
                return;
            }
            if (automaticHealthTimer == null)
            {
                automaticHealthTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(100.0) };
                automaticHealthTimer.Tick += delegate
                {
                    if (quitting) { automaticHealthTimer.Stop(); return; }
                    bool observable = !treeOccluded && IsVisible && desktopSnowSettings != null &&
                        desktopSnowSettings.TreeVisible && !licenseSuspended && !branches.PresentationSuspended;
                    if (!observable || AutomaticCalibrationPaused) { ResetAutomaticMonitor(); return; }
                    int overload = automaticLoad.Sample(SnowFlight.Now, animationActive, TreeTargetRate());
                    if (overload != 0) Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                        (Action)(delegate { HandleAutomaticOverload(overload); }));
                };
                Closed += delegate { automaticHealthTimer.Stop(); };
            }
            automaticHealthTimer.Start();
        }

        /// <summary>
        /// Re-checks the pause conditions because handling runs later than the sample. The stage
        /// rises by one, jumps to at least 3 on overload 2, and stops at 5. From stage 0, overload
        /// 1 gives stage 1 and overload 2 gives stage 3. From stage 4, overload 2 gives stage 5.
        /// </summary>
        void HandleAutomaticOverload(int overload)
        {
            if (overload <= 0 || quitting || treeOccluded || licenseSuspended || branches.PresentationSuspended || !desktopSnowSettings.TreeVisible) return;
            if (AutomaticCalibrationPaused) { ResetAutomaticMonitor(); return; }
            if (AutomaticGraphics)
            {
                automaticStage = Math.Min(5, Math.Max(automaticStage + 1, overload == 2 ? 3 : 0));
                // At stage 3 or above, a severe overload with an automatic backend also moves
                // branches to the CPU.
                if (automaticStage >= 3 && AutomaticBackend && overload >= 2) automaticBranchFallback = true;
                ApplyAutomaticSettings(AutomaticPerformancePolicy.Reduce(desktopSnowSettings, automaticStage));
            }
            else if (AutomaticBackend && overload >= 2) automaticBranchFallback = true;
            else return;
            ApplyPerformanceBudget(false);
        }

        /// <summary>
        /// Replaces the settings, updates the editor and desktop snow, then saves them.
        /// </summary>
        void ApplyAutomaticSettings(DesktopSnowSettings settings)
        {
            desktopSnowSettings = settings; editor.SetDesktopSnow(settings);
            if (desktopSnow != null) desktopSnow.Configure(settings, scene.Renderer);
            SaveDesktopSnow();
        }

        /// <summary>
        /// A renderer change resets every automatic state. Entering auto graphics for the first
        /// time applies a recommendation based on read capabilities. Leaving it resets the stage,
        /// and the CPU fallback is kept only if the backend is still automatic.
        /// </summary>
        void PrepareAutomaticSettings(bool hardware)
        {
            if (automaticRenderer != scene.Renderer)
            {
                automaticRenderer = scene.Renderer; automaticConfigured = false; automaticBranchFallback = false; automaticStage = 0;
                ResetAutomaticMonitor();
            }
            if (AutomaticGraphics && !automaticConfigured)
            {
                automaticConfigured = true; automaticStage = 0; automaticBranchFallback = false;
                ResetAutomaticMonitor();
                ApplyAutomaticSettings(AutomaticPerformancePolicy.Recommend(desktopSnowSettings, PerformanceCapabilities.Read(hardware)));
            }
            else if (!AutomaticGraphics && automaticConfigured)
            {
                automaticConfigured = false; automaticStage = 0; if (!AutomaticBackend) automaticBranchFallback = false;
                ResetAutomaticMonitor();
            }
        }

        double TreeTargetRate()
        {
            // Without settings, 30 is requested against the current monitor's refresh rate.
            return TreeRenderRate(desktopSnowSettings == null ? 30 : desktopSnowSettings.RenderFpsMode, TreeRefresh().Hz);
        }
        internal static double TreeRenderRate(int requested, double monitorHz) { return FrameRatePolicy.Resolve(requested, monitorHz); }
        string TreeRendererStatus()
        { string automatic = AutomaticGraphics ? (AppLanguage.IsEnglish ? "Auto graphics · " : "Автоподбор · ") : "";
          if (automaticBranchFallback) return automatic + (AppLanguage.IsEnglish ? "branches: CPU selected for smoother rendering" : "ветви: CPU выбран для более плавной работы");
          if (branches.Hardware) return automatic + (AppLanguage.IsEnglish ? "branches: GPU" : "ветви: видеокарта");
          return automatic + (AppLanguage.IsEnglish ? "branches: CPU; selected effects remain enabled" : "ветви: CPU; выбранные эффекты работают"); }

        /// <summary>
        /// The timer asks for a repaint only when the last frame callback is older than 70% of the
        /// interval and no wake came in the last interval. At rate 30 the interval is 0.0333 s, so
        /// a wake fires once about 0.0233 s pass without a callback.
        /// </summary>
        void StartTreeWake(double rate)
        {
            lastTreeCallback = SnowFlight.Now;
            if (treeRenderWake == null)
            {
                treeRenderWake = new DispatcherTimer(DispatcherPriority.Background);
                treeRenderWake.Tick += delegate
                {
                    double now = SnowFlight.Now, interval = 1.0 / treeWakeRate;
                    if (this.IsVisible && now - lastTreeCallback > 0.7 * interval && now - lastTreeWakeRequest >= interval)
                    { lastTreeWakeRequest = now; surface.InvalidateVisual(); }
                };
            }
            UpdateTreeWake(rate);
            treeRenderWake.Start();
        }

        /// <summary>
        /// Does nothing when the timer doesn't exist yet or the rate is unchanged; otherwise the
        /// interval becomes the reciprocal of the rate.
        /// </summary>
        void UpdateTreeWake(double rate)
        {
            if (treeRenderWake == null || rate == treeWakeRate) return;
            treeWakeRate = rate;
            treeRenderWake.Interval = TimeSpan.FromSeconds(1.0 / rate);
        }

        void StopTreeWake() { if (treeRenderWake != null) treeRenderWake.Stop(); }
    }
}
