/*
 * Builds and runs the transparent, borderless desktop tree window. The constructor creates the
 * foliage layers, branch motion, snow and garland lighting. It stacks them into the crown grid
 * with one ornament canvas per foliage plane, restores each saved decoration and wires editor
 * events to scene changes. Most of those handlers push an undo closure onto history before
 * mutating and then save. Later steps depend on window lifecycle events: SourceInitialized hooks
 * the native message procedure and places the window, Loaded starts the tray, library, snow and
 * pointer sampling, and Closed stops timers, disposes resources and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Diagnostics;

namespace DesktopFir {
internal sealed partial class FirWindow : Window {
    /// <summary>
    /// surface is the window content and starts at opacity 0 (set below); crown holds every visual
    /// layer in a fixed z-order.
    /// </summary>
    readonly Grid surface = new Grid();
    readonly Grid crown = new Grid();
    /// <summary>
    /// One canvas per foliage plane; index i is paired with planes[i] and
    /// lampLight.FoliageReceiver(i) in the stacking loop, so this count must stay equal to the
    /// three planes built in the constructor.
    /// </summary>
    readonly Canvas[] ornaments = { new Canvas(), new Canvas(), new Canvas() };
    readonly Canvas baseLayer = new Canvas { IsHitTestVisible = false };
    readonly PhotoOrnament baseImage = new PhotoOrnament { IsHitTestVisible = false };
    readonly Dictionary<Decoration, FrameworkElement> visuals = new Dictionary<Decoration, FrameworkElement>();
    readonly Dictionary<Decoration, Swing> swings = new Dictionary<Decoration, Swing>();

    readonly Dictionary<string, BitmapSource> litItems = new Dictionary<string, BitmapSource>();
    readonly Dictionary<string, BitmapSource> legacyPhotos = new Dictionary<string, BitmapSource>();
    /// <summary>
    /// NaN never compares equal to any value, so an equality check against these fields reports a
    /// change the first time it runs.
    /// </summary>
    double lastTreeShadows = double.NaN;
    double lastTreeDarkness = double.NaN;
    /// <summary>
    /// Undo stack of closures; each handler captures the old value before changing it, e.g. the
    /// base scale handler pushes SetBaseScale(before).
    /// </summary>
    readonly Stack<Action> history = new Stack<Action>();
    readonly EditorWindow editor = new EditorWindow();
    readonly System.Windows.Forms.NotifyIcon tray = new System.Windows.Forms.NotifyIcon();
    readonly DispatcherTimer pointerTimer = new DispatcherTimer(DispatcherPriority.Input);
    IntPtr handle;
    /// <summary>
    /// Negative infinity makes the first elapsed-time comparison against these timestamps succeed
    /// immediately.
    /// </summary>
    double lastPointerMaintenance = double.NegativeInfinity;
    double lastHoverMovement = double.NegativeInfinity;
    TimeSpan lastRenderingTime = TimeSpan.MinValue;
    readonly Stopwatch animationClock = new Stopwatch();
    readonly TreeCursorMotion decorationPointer = new TreeCursorMotion();
    readonly DispatcherTimer dragEffectsTimer = new DispatcherTimer(DispatcherPriority.Background);
    readonly DispatcherTimer lightTimer = new DispatcherTimer();
    readonly DispatcherTimer baseLightTimer = new DispatcherTimer(DispatcherPriority.Background);
    readonly Canvas toppers = new Canvas();
    /// <summary>
    /// -1 means no drop target plane is chosen.
    /// </summary>
    int dropPlane = -1;

    /// <summary>
    /// Backup for the first reveal: its tick stops itself and reveals only if lighting is ready and
    /// nothing has been shown yet.
    /// </summary>
    readonly DispatcherTimer initialRevealFallback = new DispatcherTimer {
        Interval = TimeSpan.FromSeconds(15)
    };
    readonly DispatcherTimer desktopSnowSave = new DispatcherTimer {
        Interval = TimeSpan.FromMilliseconds(500)
    };
    readonly DispatcherTimer inboxTimer = new DispatcherTimer {
        Interval = TimeSpan.FromMinutes(3)
    };
    /// <summary>
    /// Initial and maximum count of one, so only one mailbox request can hold it at a time.
    /// </summary>
    readonly SemaphoreSlim mailboxRequests = new SemaphoreSlim(1, 1);
    readonly HashSet<string> pendingLetterReads = new HashSet<string>();
    readonly Dictionary<string, TreeLibrary.Entry> networkFavorites =
        new Dictionary<string, TreeLibrary.Entry>();
    string treeMonitor = "";
    readonly AutomaticLoadMonitor automaticLoad = new AutomaticLoadMonitor();
    readonly FrameCadence treeCadence = new FrameCadence();
    readonly FrameMeter treeFrameMeter = new FrameMeter();
    Random designRandom = new Random();
    DateTime lastRollbackCheck = DateTime.MinValue;
    readonly DispatcherTimer updateTimer = new DispatcherTimer {
        Interval = TimeSpan.FromHours(24)
    };
    readonly DispatcherTimer firstUpdateCheck = new DispatcherTimer {
        Interval = UpdateNotification.InitialCheckDelay
    };
    /// <summary>
    /// scene and statePath are assigned first because the calls below, such as the renderer choice
    /// and the snow amount, read the scene.
    /// </summary>
    public FirWindow(Scene initial, string path) {
        scene = initial;
        statePath = path;
        LoadDesktopSnowSettings();
        Title = AppLanguage.T("Приложение СНЕЖНО");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF only accepts AllowsTransparency together with WindowStyle.None, which is set just
        // above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        ShowActivated = false;
        foliage = new FirLayers();
        treeSource = foliage.Composite;
        // The cast avoids integer division; a 600×900 composite gives 0.667.
        imageAspect = (double)treeSource.PixelWidth / treeSource.PixelHeight;
        // The GPU path is used only when software rendering is off, the scene renderer is not
        // "cpu" and shaders are available.
        bool gpu = !SoftwareTreeRendering && scene.Renderer != "cpu" && PerformanceCapabilities.ShaderAvailable;
        int movementResolution = TreeMovementResolution(gpu);
        branches = new BranchMotion(treeSource, movementResolution, gpu);
        branches.SetTexture(0, foliage.Layers[0]);
        // Plane 0 is the BranchMotion element itself; planes 1 and 2 are created from it, so all
        // three share its motion.
        var planes = new FrameworkElement[] {
            branches,
            branches.CreatePlane(foliage.Layers[1]),
            branches.CreatePlane(foliage.Layers[2])
        };
        tips = new BranchTips(foliage.Layers);
        tips.Bind(branches, ornaments);
        snow = new FirSnow(foliage.Layers, branches.OffsetAt, branches.SetTexture, foliage.Occludes);
        // The snow receiver change is the normal trigger for the first reveal;
        // initialRevealFallback covers the case where it does not lead to one.
        snow.ReceiverChanged += TryRevealInitialAppearance;
        initialRevealFallback.Tick += delegate {
            initialRevealFallback.Stop();
            if (!initialAppearanceShown && initialLightingReady) RevealInitialAppearance();
        };
        branches.FrameChanged += PositionOrnaments;
        branches.UseClock(WakeAnimation);
        lampLight = new GarlandLighting(treeSource, branches,
            ornaments.Concat(new[] { toppers }).ToArray());
        lampLight.SetDepthLayers(foliage.Layers);
        lampLight.SetSnowReceiver(snow);
        // With base style "none" the base image gets no light receiver.
        lampLight.SetBaseReceiver(scene.BaseStyle == "none" ? null : baseImage);
        // Runs again from SourceInitialized once a window handle exists.
        ApplyRenderer(false);
        editor.RendererChanged += mode => {
            scene.Renderer = mode;
            ApplyRenderer(true);
            SaveScene();
        };
        RenderCapability.TierChanged += RendererTierChanged;

        surface.Background = Brushes.Transparent;
        surface.Opacity = 0;
        surface.Children.Add(crown);
        baseLayer.Children.Add(baseImage);
        // Bottom to top: hit surface, base layer, then for each plane the plane, its lighting
        // receiver and its ornaments, and finally toppers above everything.
        crown.Children.Add(new CanopyHitSurface(treeSource));
        crown.Children.Add(baseLayer);
        for (int i = 0; i < planes.Length; i++) {
            crown.Children.Add(planes[i]);
            crown.Children.Add(lampLight.FoliageReceiver(i));
            crown.Children.Add(ornaments[i]);
        }
        crown.Children.Add(toppers);

        RenderOptions.SetBitmapScalingMode(baseImage, BitmapScalingMode.HighQuality);
        baseImage.Source = BaseArt.Picture(scene.BaseStyle);
        AttachBaseSnow();
        Content = surface;
        // Each anchor is repaired before its visual is added; strands get a second repair with the
        // flag set to true.
        foreach (Decoration d in scene.Items) {
            RepairAnchor(d, false);
            if (Catalog.IsStrand(d.Shape)) RepairAnchor(d, true);
            AddVisual(d);
        }
        RefreshRibbonEnds();
        RefreshTips();
        crown.SizeChanged += delegate {
            LayoutOrnaments();
            UpdateSnowViewport(false);
        };

        editor.DoneRequested += FinishEditing;
        editor.ScaleRequested += ResizeTree;
        editor.UndoRequested += Undo;
        editor.ResetRequested += ResetTree;
        editor.RestartRequested += delegate { RestartAndRestore(false); };
        InitializeRandomizer();
        editor.SelectionChanged += delegate {
            lastDepthChoice = null;
            CancelStrand();
            SelectTarget(null);
            if (IsLoaded) QueueLight();
        };
        editor.DecorationSectionLeft += CancelStrand;
        editor.StyleChanged += UpdateStyle;
        editor.StyleCommitted += CommitStyle;
        editor.SetFoliageSource(foliage.Composite);
        editor.SetTreeStyle(scene.TreeStyle);
        editor.TreeStyleChanged += ChangeTreeStyle;
        editor.TreeStyleCommitted += CommitStyle;
        editor.TargetChanged += SelectTarget;
        editor.PickRequested += delegate {
            CancelStrand();
            SelectTarget(null);
            pickingObject = true;
            editor.PromptPick();
        };
        RefreshTargets();
        editor.SetBase(scene.BaseStyle);
        editor.SetBaseStyle(scene.BaseStyleSettings);
        editor.SetBaseRibbonTint(scene.BaseRibbonTint);
        editor.BaseChanged += ChangeBase;
        editor.BaseTintChanged += ChangeBaseTint;
        editor.BaseMaterialChanged += ChangeBaseMaterial;
        editor.BaseRibbonTintChanged += ChangeBaseRibbonTint;
        editor.BaseColorCommitted += CommitBaseColors;
        editor.SetBaseScale(scene.BaseScale);
        // Example: with scale 1.0 and step 0.1, undo restores 1.0 and the scale becomes 1.1;
        // reselecting the base while it is the style target refreshes the editor for the new
        // scale.
        editor.BaseScaleRequested += step => {
            CommitStyle();
            double before = scene.BaseScale;
            history.Push(() => SetBaseScale(before));
            SetBaseScale(before + step);
            if (object.Equals(styleTarget, SceneSurface.Base)) SelectTarget(SceneSurface.Base);
            SaveScene();
        };
        // An offset that is already zero returns early, so no empty undo entry is pushed.
        editor.CenterBaseRequested += delegate {
            Vector previous = scene.BaseOffset;
            if (previous.LengthSquared == 0) return;
            history.Push(() => SetBaseOffset(previous));
            SetBaseOffset(new Vector(0, 0));
            SaveScene();
        };
        snow.SetAmount(scene.SnowAmount);
        editor.SetAmount(scene.SnowAmount);
        editor.SnowAmountChanged += SetSnowAmount;
        editor.SnowAmountCommitted += CommitAmount;
        editor.SetSnow(scene.SnowEnabled);
        editor.SnowChanged += value => {
            SetSnow(value);
            SaveScene();
        };
        SetSnowShedding(scene.SnowSheddingEnabled);
        // An unchanged value returns before CommitStyle and the history push, so toggling to the
        // same state records nothing.
        editor.SnowSheddingChanged += value => {
            bool before = scene.SnowSheddingEnabled;
            if (before == value) return;
            CommitStyle();
            history.Push(() => SetSnowShedding(before));
            SetSnowShedding(value);
            SaveScene();
        };
        editor.SetLight(scene.LightDirection, scene.ShadowDepth);
        editor.SetDarkness(scene.Darkness);
        editor.DarknessChanged += SetDarkness;
        editor.DarknessCommitted += CommitDarkness;
        // Light edits only mark the scene dirty and queue a relight; the Closed handler saves when
        // dirty is set.
        editor.LightChanged += delegate {
            scene.LightDirection = editor.LightDirection;
            scene.ShadowDepth = editor.ShadowDepth;
            dirty = true;
            QueueLight();
        };
        // Each tick stops the timer before relighting, so it fires once per start.
        lightTimer.Interval = TimeSpan.FromMilliseconds(90);
        lightTimer.Tick += delegate {
            lightTimer.Stop();
            ApplyLighting();
        };
        baseLightTimer.Interval = TimeSpan.FromMilliseconds(95);
        baseLightTimer.Tick += delegate { baseLightTimer.Stop(); ShadeBase(); };
        // Unless the app is quitting, closing the editor is cancelled and turned into
        // FinishEditing, deferred until after the event returns.
        editor.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
            if (quitting) return;
            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(FinishEditing));
        };

        surface.DragEnter += DragOverTree;
        surface.DragOver += DragOverTree;
        surface.DragLeave += delegate { ClearDropPreview(); };
        surface.Drop += DropOnTree;
        PreviewKeyDown += KeyboardAction;
        editor.PreviewKeyDown += KeyboardAction;
        pointerTimer.Interval = IdlePointerInterval;
        pointerTimer.Tick += SamplePointer;
        dragEffectsTimer.Interval = TimeSpan.FromMilliseconds(15);
        dragEffectsTimer.Tick += delegate { FlushTreeDragEffects(); };

        Rect screen = SystemParameters.WorkArea;
        // Without a saved height the tree takes 57% of the work area height, e.g. 1040 → 592.8.
        SetTreeSize(Scene.IsFinite(scene.Height) ? scene.Height : screen.Height * 0.57, screen);
        // A saved Left is corrected by extension.Left; otherwise the window is right-aligned and
        // pushed past the edge by the crown's right margin.
        Left = Scene.IsFinite(scene.Left) ? scene.Left - extension.Left : screen.Right - Width + crown.Margin.Right;
        Top = Scene.IsFinite(scene.Top)
            ? scene.Top - extension.Top
            : screen.Bottom - crown.Margin.Top - treeHeight * .79 * TreeBaseLayout.Bottom(scene.BaseStyle);

        SourceInitialized += PrepareDesktop;
        SourceInitialized += delegate { ApplyRenderer(false); };
        Activated += delegate { RefreshTreeWindowOrder(); };
        Deactivated += delegate { RefreshTreeWindowOrder(); };
        // While the tree is being shaken, moves schedule drag effects unless a frame fit is in
        // progress; other moves update the desktop clip.
        LocationChanged += delegate { currentTreeRefresh = null; if (shakingTree) { if (!fittingFrame) ScheduleTreeDragEffects(); } else UpdateDesktopClip(); };
        SizeChanged += delegate { UpdateDesktopClip(); };
        Loaded += delegate {
            CreateTray();
            InitializeLibrary();
            InitializeDesktopSnow();
            InitializeUpdater();
            InitializeShareCards();
            // With no state file the editor opens right away; otherwise the window starts outside
            // edit mode.
            if (!File.Exists(statePath)) OpenEditor();
            else SetEditing(false);
            // Initial growth is held only when a startup cover exists and snow is enabled; the
            // cover is cleared after restoring so it applies once.
            waitForInitialCover = scene.StartupSnowCover != null && scene.SnowEnabled;
            if (waitForInitialCover) snow.HoldInitialGrowth();
            SetSnow(scene.SnowEnabled);
            if (scene.StartupSnowCover != null) {
                snow.RestoreAccumulation(TreeLibrary.ReadSnow(scene.StartupSnowCover, scene));
                initialSnowRestored = true;
                scene.StartupSnowCover = null;
            }
            pointerTimer.Start();
            QueueLight();
            SetTreeVisible(desktopSnowSettings.TreeVisible, false);
            performanceReport = new LocalPerformanceReport(this, Program.PerformanceReportEventName);
        };
        // Setting quitting here lets the editor's Closing handler allow the editor.Close call in
        // Closed.
        Closing += delegate { quitting = true; };
        Closed += delegate {
            if (treeEffectWindows != null) { treeEffectWindows.Dispose(); treeEffectWindows = null; }
            TreeTaskbarClip.Forget(handle);
            RenderCapability.TierChanged -= RendererTierChanged;
            quitting = true;
            pointerTimer.Stop();
            StopUpdateNotifications();
            CloseDesktopSnow();
            StopAnimation();
            dragEffectsTimer.Stop();
            lightTimer.Stop();
            baseLightTimer.Stop();
            branches.Stop();
            snow.Stop();
            // The lighting element receives a manually raised Unloaded event, so its unload
            // handling runs during shutdown.
            lampLight.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
            if (performanceReport != null) { performanceReport.Dispose(); performanceReport = null; }
            if (snowWindow != null) { snowWindow.Dispose(); snowWindow = null; }
            if (dirty) SaveScene();
            // Finishing the initial snow is best-effort: IO and access errors are swallowed so
            // shutdown continues.
            if (initialSnowRestored) {
                try {
                    SpaceTemplate.FinishInitialSnow(Path.GetDirectoryName(statePath));
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
            initialRevealFallback.Stop();
            tray.Visible = false;
            // The menu is detached from the tray before it is disposed.
            var oldMenu = tray.ContextMenuStrip;
            tray.ContextMenuStrip = null;
            if (oldMenu != null) oldMenu.Dispose();
            tray.Dispose();
            if (trayIcon != null) { trayIcon.Dispose(); trayIcon = null; }
            editor.Close();
            Application.Current.Shutdown();
        };
    }

    /// <summary>
    /// Runs on SourceInitialized, the first point where the HWND exists for the hook, sizing
    /// against the current area and desktop placement.
    /// </summary>
    void PrepareDesktop(object sender, EventArgs args) {
        handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        currentTreeRefresh = null;
        System.Windows.Interop.HwndSource.FromHwnd(handle).AddHook(WindowMessage);
        Rect current = CurrentArea();
        SetTreeSize(Scene.IsFinite(scene.Height) ? scene.Height : treeHeight, current);
        // Windows restored from earlier bounds are nudged once: within 2 px of the monitor's right
        // or left edge they move out by the crown margin, and at the bottom edge they drop by 9%
        // of treeHeight.
        if (scene.PreviousWindowBounds) {
            Rect monitor = Desktop.MonitorArea(this, Left + Width / 2, Top + Height / 2, true);
            if (Math.Abs(Left + Width - monitor.Right) <= 2) Left += crown.Margin.Right;
            else if (Math.Abs(Left - monitor.Left) <= 2) Left -= crown.Margin.Left;
            if (Math.Abs(Top + treeHeight - monitor.Bottom) <= 2) Top += treeHeight * .09;
            scene.PreviousWindowBounds = false;
        }
        KeepInView(current);
        UpdateDesktopClip();
        Desktop.ApplyInteraction(handle, false);
        Desktop.PlaceTreeAtDesktop(handle);
    }

    /// <summary>
    /// Does nothing before the handle exists or while quitting.
    /// </summary>
    void RefreshTreeWindowOrder() {
        if (handle == IntPtr.Zero || quitting) return;
        RefreshEffectOcclusion(true);
        if (desktopSnow != null) desktopSnow.RefreshTreeOrder();
    }

    /// <summary>
    /// Returns zero unless a branch sets handled; handled messages skip WPF's default processing.
    /// </summary>
    IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wp, IntPtr lp, ref bool handled) {
        if (message == 0x47 && hwnd != IntPtr.Zero && !quitting) TreeTaskbarClip.Refresh(hwnd);
        if (message == 0x007E || message == 0x02E0) {
            monitorRates = null;
            currentTreeRefresh = null;
        }
        // Marked handled with a fixed result so WPF's default handling does not run for this
        // message.
        if (message == 0x0021) { // WM_MOUSEACTIVATE
            handled = true;
            return new IntPtr(1);
        }
        // Mouse messages are handled only once the window is loaded, not quitting and the crown
        // has a laid-out width.
        if (IsLoaded && !quitting && crown.ActualWidth > 0 && message >= 0x0200 && message <= 0x0206) {
            // Button presses raise the tree above other windows for interaction, refresh window
            // order and reset the pointer sample count.
            if (message == 0x0201 || message == 0x0203 || message == 0x0204 || message == 0x0206) {
                Desktop.RaiseTreeForInteraction(handle);
                RefreshTreeWindowOrder();
                pointerSamples = 0;
            }
            Point point = Desktop.EventPosition(hwnd, lp);
            switch (message) {
            case 0x0201: // WM_LBUTTONDOWN
            case 0x0203: // WM_LBUTTONDBLCLK
                // The second argument is true when the given bit of wParam is set.
                BeginGesture(point, (wp.ToInt64() & 0x0004) != 0);
                handled = true;
                break;
            case 0x0200: // WM_MOUSEMOVE
                // Moves count as handled only while the left button is pressed, so hover moves
                // still reach default processing.
                if (pressed || preview != null) ContinueGesture(point);
                handled = pressed;
                break;
            case 0x0202: // WM_LBUTTONUP
                if (pressed) FinishGesture(point, true);
                handled = true;
                break;
            case 0x0204:
            case 0x0206:
                rightPressed = true;
                // A right press remembers the toy under the pointer only in edit mode; otherwise
                // it stores null.
                rightDownToy = editing ? HitToy(point) : null;
                // Mouse capture is taken here only if a left-button gesture does not already hold
                // it.
                if (!pressed) Desktop.SetCapture(handle);
                handled = true;
                break;
            case 0x0205: // WM_RBUTTONUP
                // A right release removes only after a right press was seen in this window.
                if (rightPressed) RemoveAt(point);
                handled = true;
                break;
            }
        }
        if (message == 0x007B) { // WM_CONTEXTMENU
            // An lParam of -1 means the menu was requested from the keyboard, so the tree menu is
            // shown; mouse-invoked menus are swallowed.
            if (lp.ToInt64() == -1) ShowTreeMenu();
            handled = true;
        }
        // Display metrics are refreshed after the message returns, via the dispatcher, rather than
        // inside the window procedure.
        if (message == 0x007E || message == 0x001A || message == 0x02E0) Dispatcher.BeginInvoke(new Action(RefreshDisplayMetrics));
        return IntPtr.Zero;
    }
}
}
