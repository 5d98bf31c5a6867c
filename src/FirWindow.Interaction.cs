/*
 * Drives the tree window's user interaction: the tray menu, entering and leaving edit mode with
 * the editor placed beside the tree, a timer-driven pointer sampler that feeds hover to branches,
 * snow and decorations, and sizing of the window around the canopy, base and toppers. Sizing runs
 * SetTreeSize, then FitBaseInWindow, then UpdateDesktopClip, which in turn updates the snow
 * viewport. Hit testing (HitToyAt, DeepestToyAt, HitsBase) decides what BeginGesture grabs, and
 * CaptureSpan records the grabbed points so a drag can be rolled back. Undoable actions push a
 * restoring closure onto history before they change the scene, and Undo pops and runs it, then
 * relays out and saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;
using IoPath = System.IO.Path;

namespace DesktopFir {
internal sealed partial class FirWindow : Window {
    /// <summary>
    /// Builds the tray icon and its context menu. A left click opens the editor. The icon is made
    /// visible only after the menu and click handler are attached.
    /// </summary>
    private void CreateTray() {
        trayIcon = AppBranding.CreateTrayIcon();
        tray.Icon = trayIcon;
        tray.Text = AppLanguage.T("Приложение СНЕЖНО");
        WinForms.ContextMenuStrip menu = new WinForms.ContextMenuStrip();
        RendanoMenus.Apply(menu);
        AddTrayToggles(menu);
        // desktopSnow is null-checked at click time, so this item does nothing while no desktop
        // snow object exists.
        menu.Items.Add(AppLanguage.T("Очистить весь снег"), null, (sender, args) => { if (desktopSnow != null) desktopSnow.ClearCover(); });
        menu.Items.Add(AppLanguage.T("Очистить снег с ёлки"), null, (sender, args) => ClearTreeSnow());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(AppLanguage.T("Настройки"), null, (sender, args) => OpenSettings());
        menu.Items.Add(AppLanguage.T("Лицензия"), null, (sender, args) => OpenLicense());
        menu.Items.Add(AppLanguage.T("Перезагрузить"), null, (sender, args) => RestartAndRestore(true));
        menu.Items.Add(AppLanguage.T("Выход"), null, (sender, args) => Close());
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (sender, e) => {
            if (e.Button == WinForms.MouseButtons.Left) OpenEditor();
        };
        tray.Visible = true;
    }
    /// <summary>
    /// Giving the crown a brush instead of null makes its empty area hit-testable in WPF, so clicks
    /// between branches reach the window while editing. With editing off the background is null
    /// again.
    /// </summary>
    private void SetEditing(bool enabled) {
        editing = enabled;
        surface.AllowDrop = enabled;
        crown.Background = enabled ? new SolidColorBrush(Color.FromArgb(2, 0, 0, 0)) : null;
        Desktop.ApplyInteraction(handle, enabled);
    }

    internal void OpenEditor() {
        // When edit mode is not yet on, the editor is switched to the decoration page before being
        // shown.
        if (!editing) editor.OpenDecorationPage();
        OpenEditorCore(true);
    }

    /// <summary>
    /// The license check comes first and redirects to the license window. Positioning runs only on
    /// the transition into edit mode; Activate runs every time.
    /// </summary>
    private void OpenEditorCore(bool showTree) {
        if (!LicenseAccess) { OpenLicense(); return; }
        if (quitting || !IsLoaded) return;
        // With showTree set, a hidden tree is made visible before the editor appears next to it.
        if (showTree && !desktopSnowSettings.TreeVisible) SetTreeVisible(true, true);
        if (editor.WindowState == WindowState.Minimized) editor.WindowState = WindowState.Normal;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (!editing) {
            if (!editorOpenedThisRun) editor.OpenDecorationPage();
            SetEditing(true);
            RefreshTargets();
            Point origin = FrameOrigin;
            // The area is that of the monitor under the centre of the tree frame, so the editor
            // opens on the same screen as the tree.
            Rect area = Desktop.MonitorArea(this, origin.X + FrameWidth / 2,
                origin.Y + treeHeight / 2, true);
            editor.MaxHeight = area.Height;
            editor.WindowStartupLocation = WindowStartupLocation.Manual;
            // The editor is tried to the left of the frame, overlapping it by 4 DIPs. For example,
            // with origin.X 100 and an editor 300 wide, the candidate is -196. If that is left of
            // the area, it moves to the right edge of the frame instead.
            double candidateX = origin.X - editor.Width + 4;
            if (candidateX < area.Left)
                candidateX = origin.X + FrameWidth - 4;
            // The upper bound never falls below area.Left, so an editor wider than the monitor is
            // pinned to its left edge.
            editor.Left = Clamp(candidateX, area.Left, Math.Max(area.Left, area.Right - editor.Width));
            editor.Top = Clamp(origin.Y + 8, area.Top, area.Bottom - 1);
            editor.Show();
            editorOpenedThisRun = true;
            editor.UpdateLayout();
            // ActualHeight is only known after Show and UpdateLayout, so Top is clamped again with
            // the real height to keep the bottom on screen.
            editor.Top = Clamp(editor.Top, area.Top, Math.Max(area.Top,
                area.Bottom - editor.ActualHeight));
        }
        editor.Activate();
    }

    /// <summary>
    /// Opens the editor without forcing the tree visible. If OpenEditorCore returned early and the
    /// editor was never shown this run, the settings page is not opened.
    /// </summary>
    private void OpenSettings() {
        if (!LicenseAccess) { OpenLicense(); return; }
        OpenEditorCore(false);
        if (quitting || !editorOpenedThisRun) return;
        editor.OpenSettingsPage();
    }

    /// <summary>
    /// Pending darkness, the selection, gestures, strand and drop previews are all settled before
    /// the editor hides and edit mode ends. The scene is saved last, so it reflects the committed
    /// state.
    /// </summary>
    private void FinishEditing() {
        if (!editing || quitting) return;
        CommitDarkness();
        SelectTarget(null);
        CancelGesture();
        CancelStrand();
        ClearDropPreview();
        editor.Hide();
        SetEditing(false);
        SaveScene();
    }

    /// <summary>
    /// True only when no mouse button is held, no object is being picked, and neither a strand
    /// preview nor a drop preview is shown.
    /// </summary>
    private bool FreeBranchHover {
        get {
            return !pressed && !rightPressed && !pickingObject && preview == null
                && dropPreview == null;
        }
    }

    /// <summary>
    /// Polls the cursor on each timer tick, so hover and polled drags keep working without mouse
    /// events. Maintenance work is throttled to at most once per 0.039 s of SnowFlight time.
    /// </summary>
    private void SamplePointer(object sender, EventArgs args) {
        double now = SnowFlight.Now;
        if (now - lastPointerMaintenance >= 0.039) {
            lastPointerMaintenance = now;
            UpdateTreeWind();
            RefreshEffectOcclusion(false);
            // Only while idle (not editing, no button down, tray menu closed), every 38th
            // maintenance pass refreshes the taskbar clip and the desktop layer.
            if (!editing && !pressed && !rightPressed && (tray.ContextMenuStrip == null
                    || !tray.ContextMenuStrip.Visible) && ++pointerSamples >= 38) {
                pointerSamples = 0;
                TreeTaskbarClip.Refresh(handle);
                Desktop.RefreshDesktopLayer(handle);
            }
        }
        if (TreeComputationsPaused) return;
        Point? hover = null;
        Point? snowPoint = null;
        Desktop.PixelPoint cursor;
        if (IsVisible && WindowState != WindowState.Minimized && crown.ActualWidth > 0
            && Desktop.GetCursorPos(out cursor)) {
            Point screen = new Point(cursor.X, cursor.Y);
            // Pressing the right button outside this window while a strand preview is active
            // cancels the strand.
            if (preview != null && !rightPressed && Desktop.RightButtonDown
                && !Desktop.OwnsPoint(cursor, handle)) {
                CancelStrand();
            }
            // For polled gestures, a released left button ends the gesture. It counts as a click
            // only if nothing was dragged and the cursor is over this window.
            if (pressed && pollGesture) {
                if (Desktop.LeftButtonDown) AdvanceGesture(screen, false);
                else FinishGesture(screen, !dragged && Desktop.OwnsPoint(cursor, handle));
            }
            // Clears a stale right-press once the window no longer holds capture and the button is
            // up, covering a release that was never delivered.
            if (rightPressed && Desktop.GetCapture() != handle
                && Mouse.RightButton != MouseButtonState.Pressed) {
                rightPressed = false;
                rightDownToy = null;
            }
            Point point = Normalized(crown.PointFromScreen(screen));
            // Hover needs the normalized point inside the crown, with the desktop or the tree's
            // own pointer area beneath the cursor. The snow point also accepts the snow brush
            // margin, but only with desktop beneath.
            if (!pressed && (Inside(point) || scene.SnowEnabled && WithinSnowBrush(point))) {
                bool desktopBelow = Desktop.IsDesktopAt(cursor, handle);
                if (Inside(point) && (desktopBelow || Desktop.IsTreePointerAt(cursor, handle))) {
                    hover = point;
                }
                if (desktopBelow) snowPoint = point;
            }
        }
        // Branch motion hover is used only while nothing else owns the pointer.
        bool freeHover = CursorBranchMotionEnabled && FreeBranchHover;
        Point? motionHover = freeHover && branches.MotionEnabled ? hover : null;
        if (motionHover.HasValue && !previousHoverPoint.Equals(motionHover)) lastHoverMovement = now;
        previousHoverPoint = motionHover;
        // The faster moving interval is used while the hover point has changed within the last
        // 0.16 s. Otherwise the timer falls back to the idle interval.
        TimeSpan interval = motionHover.HasValue && now - lastHoverMovement < 0.16
            ? MovingPointerInterval : IdlePointerInterval;
        if (pointerTimer.Interval != interval) pointerTimer.Interval = interval;
        branches.SetFreeHover(freeHover);
        // Time is read again after the work above so the branch, snow and decoration samples share
        // one timestamp.
        double frameTime = SnowFlight.Now;
        branches.SamplePointer(CursorBranchMotionEnabled ? hover : null, frameTime);
        if (scene.SnowEnabled) snow.PointerAt(snowPoint, frameTime);
        if (!shakingTree && DecorationMotionEnabled
            && decorationPointer.SampleAt(hover, frameTime)) WakeAnimation();
    }
    /// <summary>
    /// uv is crown-normalized. Points within 0.17 of the crown horizontally or 0.19 vertically
    /// always count. Otherwise, for bases other than "snow" and "none", the base image's canvas
    /// rectangle, grown by 28 DIPs on every side, is tested in crown pixels.
    /// </summary>
    private bool WithinSnowBrush(Point uv) {
        if (uv.X > -0.17 && uv.X < 1.17 && uv.Y > -0.19 && uv.Y < 1.19) return true;
        if (scene.BaseStyle == "snow" || scene.BaseStyle == "none") return false;
        Rect foot = new Rect(Canvas.GetLeft(baseImage), Canvas.GetTop(baseImage),
            baseImage.Width, baseImage.Height);
        foot.Inflate(28, 28);
        return foot.Contains(new Point(uv.X * crown.ActualWidth, uv.Y * crown.ActualHeight));
    }
    /// <summary>
    /// Height is capped by the area height and by the height whose canopy width fits the area
    /// width. For example, an 800×1000 area with imageAspect 0.9 gives canopyAspect 0.79 and a
    /// maximum of min(800, 1265.8) = 800. The lower bound is 170 unless the maximum is smaller.
    /// </summary>
    private void SetTreeSize(double value, Rect area) {
        double canopyAspect = imageAspect * 0.79 / 0.9;
        double maximum = Math.Max(1, Math.Min(area.Height, area.Width / canopyAspect));
        treeHeight = Clamp(value, Math.Min(170, maximum), maximum);
        FitBaseInWindow();
    }
    /// <summary>
    /// The canopy is 0.79 of treeHeight tall and 0.9 of the frame wide. For example, treeHeight 500
    /// with aspect 0.9 gives 395.
    /// </summary>
    private double FrameWidth { get { return treeHeight * 0.79 * imageAspect / 0.9; } }
    /// <summary>
    /// Screen position of the tree frame's top-left corner, excluding the extension margins the
    /// window adds around it.
    /// </summary>
    private Point FrameOrigin { get { return new Point(Left + extension.Left, Top + extension.Top); } }
    /// <summary>
    /// Result is in canopy units, where cw and ch are canopy width and height. Width is 0.82 of cw
    /// for "gifts" and 0.92 otherwise, times BaseScale, and height keeps the bitmap's aspect. The
    /// rect is centred and shifted by BaseOffset, with its bottom at the style's layout bottom.
    /// </summary>
    private Rect BaseBounds(double cw, double ch) {
        // A zero-size rect at the canopy origin still lands inside the frame after the offset
        // below, so it adds no extension.
        if (scene.BaseStyle == "none") return new Rect(0, 0, 0, 0);
        BitmapSource source = (BitmapSource)baseImage.Source;
        double width = cw * (scene.BaseStyle == "gifts" ? 0.82 : 0.92) * scene.BaseScale;
        double height = width * source.PixelHeight / source.PixelWidth;
        return new Rect((cw - width) * 0.5 + scene.BaseOffset.X * cw,
            (TreeBaseLayout.Bottom(scene.BaseStyle) + scene.BaseOffset.Y) * ch - height,
            width, height);
    }
    /// <summary>
    /// Grows the window so the base and every topper, including a lit topper's glow, fit. The tree
    /// frame is kept at the same screen position.
    /// </summary>
    private void FitBaseInWindow() {
        Point origin = FrameOrigin;
        double canopyHeight = treeHeight * 0.79;
        double frameWidth = FrameWidth;
        // 1.075 is the 0.12 top margin plus the 0.79 canopy plus the 0.165 bottom margin used for
        // crown.Margin below.
        double frameHeight = treeHeight * 1.075;
        // BaseOffset is limited to the virtual screen span plus one frame, in canopy units, which
        // bounds how large the extension can grow.
        double horizontal = (SystemParameters.VirtualScreenWidth + frameWidth)
            / (frameWidth * 0.9);
        double vertical = (SystemParameters.VirtualScreenHeight + frameHeight)
            / canopyHeight;
        scene.BaseOffset = new Vector(Clamp(scene.BaseOffset.X, -horizontal, horizontal),
            Clamp(scene.BaseOffset.Y, -vertical, vertical));
        Rect bounds = BaseBounds(frameWidth * 0.9, canopyHeight);
        // Moves the base rect from canopy coordinates into frame coordinates; the canopy starts 5%
        // of the width in and 12% of the height down.
        bounds.Offset(frameWidth * 0.05, treeHeight * 0.12);
        foreach (Decoration decoration in scene.Items.Where(d => Catalog.IsTopper(d.Shape))) {
            BitmapSource topper = OriginalPicture(decoration);
            double height = canopyHeight * 0.11475 * decoration.Scale;
            double width = height * topper.PixelWidth / topper.PixelHeight;
            Point hanger = ItemHanger(decoration);
            Rect rect = new Rect(frameWidth * 0.05 + decoration.Anchor.X * frameWidth * 0.9
                - width * hanger.X, treeHeight * 0.12 + decoration.Anchor.Y * canopyHeight
                - height * hanger.Y, width, height);
            // Lit toppers are grown by 45% of their larger side so their glow is kept inside the
            // window; unlit ones by 4 DIPs.
            rect.Inflate(decoration.Lit ? Math.Max(width, height) * 0.45 : 4,
                decoration.Lit ? Math.Max(width, height) * 0.45 : 4);
            bounds.Union(rect);
        }
        // Each side of the extension is how far the union sticks out past the frame, rounded up
        // and never negative.
        extension = new Thickness(Math.Max(0, Math.Ceiling(-bounds.Left)),
            Math.Max(0, Math.Ceiling(-bounds.Top)),
            Math.Max(0, Math.Ceiling(bounds.Right - frameWidth)),
            Math.Max(0, Math.Ceiling(bounds.Bottom - frameHeight)));
        // While set, UpdateDesktopClip returns at once, so the size and position changes below do
        // not trigger a clip refresh with half-updated values. A single refresh runs at the end.
        fittingFrame = true;
        Width = frameWidth + extension.Left + extension.Right;
        Height = frameHeight + extension.Top + extension.Bottom;
        crown.Margin = new Thickness(frameWidth * 0.05 + extension.Left,
            treeHeight * 0.12 + extension.Top,
            frameWidth * 0.05 + extension.Right,
            treeHeight * 0.165 + extension.Bottom);
        // origin was captured before extension changed, so shifting by the new extension keeps the
        // frame in place. The NaN guard covers a window not yet positioned.
        if (Scene.IsFinite(origin.X)) Left = origin.X - extension.Left;
        if (Scene.IsFinite(origin.Y)) Top = origin.Y - extension.Top;
        fittingFrame = false;
        UpdateDesktopClip();
    }
    private Rect CurrentArea() {
        Point origin = FrameOrigin;
        return Desktop.MonitorArea(this, origin.X + FrameWidth / 2,
            origin.Y + treeHeight / 2, false);
    }
    /// <summary>
    /// Window-level refreshes need a live handle and are skipped while quitting. The clip is left
    /// alone during a tree shake.
    /// </summary>
    private void UpdateDesktopClip() {
        if (fittingFrame) return;
        if (handle != IntPtr.Zero && !quitting) {
            RefreshEffectOcclusion(false);
            TreeTaskbarClip.Refresh(handle);
            if (!shakingTree) surface.Clip = Desktop.WorkAreaClip(this);
        }
        UpdateSnowViewport(false);
    }
    /// <summary>
    /// Stores the flag and updates the editor and snow simulation. The falling-snow window is
    /// created on enable and disposed on disable.
    /// </summary>
    private void SetSnow(bool enabled) {
        scene.SnowEnabled = enabled;
        editor.SetSnow(enabled);
        UpdateSnowViewport();
        // Tree snow is suspended whenever the license is suspended or the tree is hidden.
        snow.SetTreeSuspended(licenseSuspended || desktopSnowSettings != null
            && !desktopSnowSettings.TreeVisible);
        snow.SetEnabled(enabled);
        if (enabled && snowWindow == null) {
            // M11 and M22 are the DIP-to-pixel scale factors for x and y, handed to the separate
            // snow window.
            Matrix px = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            snowWindow = new FallingSnowWindow(desktopSnow, handle, snow.Flight,
                px.M11, px.M22);
            snowWindow.SetTreeVisible(!licenseSuspended
                && (desktopSnowSettings == null || desktopSnowSettings.TreeVisible));
            // Repeated after creation, because the earlier call had no snow window to receive the
            // display mapping.
            UpdateSnowViewport();
            ApplyPerformanceBudget(false);
        } else if (!enabled && snowWindow != null) {
            snowWindow.Dispose();
            snowWindow = null;
        }
    }
    private void SetSnowShedding(bool enabled) {
        scene.SnowSheddingEnabled = enabled;
        editor.SetSnowShedding(enabled);
        snow.SetSheddingEnabled(enabled);
    }
    /// <summary>
    /// Hands the crown's screen rectangle in DIPs to the snow simulation. It then maps the window's
    /// DIP bounds onto its device rectangle, read with per-monitor DPI awareness. For example,
    /// Width 400 with a 600-pixel device width gives a scale of 1.5.
    /// </summary>
    private void UpdateSnowViewport(bool refreshScreens = false) {
        if (quitting || !scene.SnowEnabled || handle == IntPtr.Zero || crown.ActualWidth <= 0) return;
        snow.SetViewport(new Rect(Left + crown.Margin.Left, Top + crown.Margin.Top,
            crown.ActualWidth, crown.ActualHeight));
        if (snowWindow != null && Width > 0 && Height > 0) {
            IntPtr restore = DesktopScreens.EnablePerMonitor();
            try {
                TransportRect transport;
                if (GetTransportRect(handle, out transport) && transport.Right > transport.Left
                    && transport.Bottom > transport.Top) {
                    snowWindow.SetDisplayMapping(Left, Top,
                        transport.Left, transport.Top,
                        (transport.Right - transport.Left) / Width,
                        (transport.Bottom - transport.Top) / Height, refreshScreens);
                }
            }
            finally {
                // The previous DPI context is restored in finally, so a failing read cannot leave
                // it switched.
                if (restore != IntPtr.Zero) RestoreTransportDpi(restore);
            }
        }
    }
    private void KeepInView(Rect area) {
        // The tree may be dragged mostly off-screen, but a usable visible part remains.
        double horizontal = Math.Min(Width * 0.55, 72);
        // Left is clamped so the crown's right edge stays at least horizontal DIPs right of
        // area.Left and its left edge at least horizontal DIPs left of area.Right. Top is clamped
        // the same way vertically. If the bounds cross, Clamp returns the low one.
        double vertical = Math.Min(Height * 0.48, 100);
        Left = Clamp(Left, area.Left - Width + crown.Margin.Right + horizontal,
            area.Right - crown.Margin.Left - horizontal);
        Top = Clamp(Top, area.Top - Height + crown.Margin.Bottom + vertical,
            area.Bottom - crown.Margin.Top - vertical);
    }
    private static double Clamp(double value, double low, double high) {
        return Math.Max(low, Math.Min(high, value));
    }
    /// <summary>
    /// Converts crown pixels to 0..1 crown coordinates. Callers must ensure the crown has a nonzero
    /// size.
    /// </summary>
    private Point Normalized(Point p) {
        return new Point(p.X / crown.ActualWidth, p.Y / crown.ActualHeight);
    }
    private static bool Inside(Point p) { return p.X >= 0 && p.X <= 1 && p.Y >= 0 && p.Y <= 1; }

    /// <summary>
    /// Fixed-point iteration for the rest position p, clamped to the unit square, with p +
    /// branches.OffsetAt(p) ≈ screenAnchor. It stops early once a step moves less than 1e-6 and
    /// otherwise returns after six steps.
    /// </summary>
    private Point RestAnchor(Point screenAnchor) {
        Point pose = screenAnchor;
        for (int i = 0; i < 6; i++) {
            Point next = screenAnchor - branches.OffsetAt(pose);
            Point clamped = new Point(Clamp(next.X, 0, 1), Clamp(next.Y, 0, 1));
            if ((clamped - pose).LengthSquared < 0.000000000001) return clamped;
            pose = clamped;
        }
        return pose;
    }
    /// <summary>
    /// Scales height by 1.12 or 1/1.12, keeping the bottom centre of the frame fixed. For example,
    /// 500 becomes 560 and Top moves up by 60 plus any change in extension.Top.
    /// </summary>
    private void ResizeTree(int direction) {
        CancelGesture();
        Rect area = CurrentArea();
        double previousHeight = treeHeight;
        Point oldOrigin = FrameOrigin;
        double oldBottom = oldOrigin.Y + treeHeight;
        double oldCenter = oldOrigin.X + FrameWidth / 2;
        SetTreeSize(previousHeight * (direction > 0 ? 1.12 : 1 / 1.12), area);
        // When the size is already at a limit, nothing changes and no undo entry is recorded.
        if (Math.Abs(previousHeight - treeHeight) < 0.01) return;
        Top = oldBottom - treeHeight - extension.Top;
        Left = oldCenter - FrameWidth / 2 - extension.Left;
        KeepInView(area);
        // Undo restores the old height and the old frame origin in the same monitor area.
        history.Push(() => {
            SetTreeSize(previousHeight, area);
            Left = oldOrigin.X - extension.Left;
            Top = oldOrigin.Y - extension.Top;
            KeepInView(area);
        });
        SaveScene();
    }
    /// <summary>
    /// Escape first ends object picking, then cancels a gesture, even outside edit mode. In edit
    /// mode it cancels the gesture, then the strand, or else finishes editing. Ctrl+Z with no other
    /// modifier undoes.
    /// </summary>
    private void KeyboardAction(object sender, KeyEventArgs e) {
        if (e.Key == Key.Escape && pickingObject) {
            SelectTarget(null); e.Handled = true; return;
        }
        if (pressed && e.Key == Key.Escape) { CancelGesture(); e.Handled = true; return; }
        if (!editing) return;
        if (e.Key == Key.Escape) {
            if (pressed) CancelGesture();
            else if (preview != null) CancelStrand();
            else FinishEditing();
            e.Handled = true;
        } else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) {
            Undo(); e.Handled = true;
        }
    }
    /// <summary>
    /// Pending darkness, style and amount edits are committed first, so they are in history before
    /// it is popped.
    /// </summary>
    private void Undo() {
        CommitDarkness();
        CommitStyle();
        CommitAmount();
        CancelGesture();
        // A strand preview whose chain has no items yet is only cancelled; history is untouched.
        if (preview != null && !scene.Items.Any(item => item.Chain == activeChain))
            { CancelStrand(); return; }
        if (history.Count == 0) return;
        lastDepthChoice = null;
        history.Pop()();
        LayoutOrnaments();
        SelectTarget(styleTarget); SaveScene();
    }

    /// <summary>
    /// Clears all decorations and resets appearance to defaults as one undoable step. Everything
    /// needed to rebuild the scene is captured first.
    /// </summary>
    private void ResetTree() {
        CommitDarkness();
        CancelGesture();
        CancelStrand();
        ClearDropPreview();
        SelectTarget(null);
        CommitAmount();
        Decoration[] old = scene.Items.ToArray();
        string oldStyle = scene.BaseStyle;
        string oldDirection = scene.LightDirection;
        Vector offset = scene.BaseOffset;
        double depth = scene.ShadowDepth;
        bool snowy = scene.SnowEnabled;
        double night = scene.Darkness;
        OrnamentStyle treeLook = scene.TreeStyle;
        OrnamentStyle baseLook = scene.BaseStyleSettings;
        Color? ribbonLook = scene.BaseRibbonTint;
        double density = scene.SnowAmount;
        double baseSize = scene.BaseScale;
        // Already at the defaults, so returning here avoids an empty undo entry.
        if (old.Length == 0 && oldStyle == "none" && !snowy && oldDirection == "left"
            && depth == 0.45 && density == 1 && treeLook.IsDefault && baseLook.IsDefault
            && !ribbonLook.HasValue && night == 0 && baseSize == 1) return;
        FirSnow.Accumulation snowBefore = snow.CaptureAccumulation();
        history.Push(() => {
            SetSurfaceStyle(SceneSurface.Tree, treeLook);
            scene.BaseStyleSettings = baseLook;
            scene.BaseRibbonTint = ribbonLook;
            SetBaseScale(baseSize);
            RestoreDarkness(night);
            RestoreAmount(density);
            SetAppearance(oldStyle, offset, oldDirection, depth, snowy);
            // The original decoration objects are re-added and their visuals rebuilt. UpdateOrder
            // then restores the stacking.
            foreach (Decoration item in old) { scene.Items.Add(item); AddVisual(item); }
            UpdateOrder();
            snow.RestoreAccumulation(snowBefore);
        });
        foreach (Decoration item in old) RemoveToy(item);
        SetSurfaceStyle(SceneSurface.Tree, new OrnamentStyle());
        scene.BaseStyleSettings = new OrnamentStyle();
        scene.BaseRibbonTint = null;
        editor.SetBaseRibbonTint(null);
        SetBaseScale(1);
        RestoreDarkness(0);
        RestoreAmount(1);
        SetAppearance("none", new Vector(), "left", 0.45, false);
        lastDepthChoice = null;
        SaveScene();
    }
    /// <summary>
    /// The offset is stored before SetBase so the base is laid out at the restored position.
    /// </summary>
    private void SetAppearance(string style, Vector offset, string direction,
        double depth, bool snowy) {
        scene.BaseOffset = offset; scene.LightDirection = direction; scene.ShadowDepth = depth;
        SetBase(style); editor.SetLight(direction, depth);
        SetSnow(snowy); editor.SetSnow(snowy);
        QueueLight();
    }

    private Decoration HitToy(Point screen) {
        return HitToyAt(crown.PointFromScreen(screen));
    }

    /// <summary>
    /// Topper art is tested first. Then planes run from 2 down to 0, each tested with its own
    /// visuals. The search stops at a plane where tips cover the needle, or after one where foliage
    /// or snow occludes it. needle is the point's rest position, so occlusion matches the
    /// undisplaced branches.
    /// </summary>
    private Decoration HitToyAt(Point point) {
            // Hit testing follows the actual painted art, including its transparency.
            FrameworkElement root = toppers.InputHitTest(point) as FrameworkElement;
            if (root != null && root.Tag is Decoration) return (Decoration)root.Tag;
            Point n = Normalized(point);
            Point needle = Inside(n) ? RestAnchor(n) : n;
            for (int plane = 2; plane >= 0; plane--) {
                if (tips.Covers(needle, plane)) break;
                root = ornaments[plane].InputHitTest(point) as FrameworkElement;
                if (root != null && root.Tag is Decoration) return (Decoration)root.Tag;
                if (foliage.Occludes(needle, plane) || snow.Covers(needle, plane)) break;
            }
            return null;
    }

    /// <summary>
    /// Returns the first item, from plane 0 upward, whose visual is hit at the point, ignoring
    /// foliage and snow occlusion. BeginGesture uses it for picking and Alt pick-through.
    /// </summary>
    private Decoration DeepestToyAt(Point screen) {
            Point p = crown.PointFromScreen(screen);
            for (int plane = 0; plane < ornaments.Length; plane++)
                foreach (Decoration item in scene.Items.Where(item => item.Plane == plane)) {
                    FrameworkElement el = visuals[item];
                    if (VisualTreeHelper.HitTest(el, crown.TranslatePoint(p, el)) != null)
                        return item;
                }
            return null;
    }
    /// <summary>
    /// The point must lie within the base image, not behind foliage in any plane, and on a pixel
    /// whose alpha byte is at least 30.
    /// </summary>
    private bool HitsBase(Point screen) {
            if (scene.BaseStyle == "none") return false;
            Point local = baseImage.PointFromScreen(screen);
            if (local.X < 0 || local.Y < 0 || local.X >= baseImage.ActualWidth
                    || local.Y >= baseImage.ActualHeight) return false;
            Point n = Normalized(crown.PointFromScreen(screen));
            if (Inside(n)) {
                Point needle = RestAnchor(n);
                for (int plane = 2; plane >= 0; plane--)
                    if (foliage.Occludes(needle, plane)) return false;
            }
            BitmapSource image = (BitmapSource)baseImage.Source;
            int x = (int)(local.X * image.PixelWidth / baseImage.ActualWidth);
            int y = (int)(local.Y * image.PixelHeight / baseImage.ActualHeight);
            byte[] px = new byte[4];
            image.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
            return px[3] >= 30;
    }

    /// <summary>
    /// An unchained item is its own group. Chain members keep their scene order, which
    /// CaptureSpan's neighbour checks rely on.
    /// </summary>
    private List<Decoration> GroupOf(Decoration item) {
            if (item.Chain == null) return new List<Decoration>{item};
            return scene.Items.Where(other => other.Chain == item.Chain).ToList();
    }
    /// <summary>
    /// end 0 saves both ends of every group member; B counts only for strands. end 1 takes the
    /// item's head plus the previous member's end if it sits on that head. end 2 takes the item's
    /// tail plus the next member's anchor if it sits on that tail. For example, grabbing the head
    /// of the second strand in a chain also captures the first strand's end.
    /// </summary>
    private List<SpanStart> CaptureSpan(Decoration item, int end) {
            List<Decoration> group = GroupOf(item);
            int index = group.IndexOf(item);
            var span = new List<SpanStart>();
            for (int i = 0; i < group.Count; i++) {
                Decoration other = group[i];
                bool moveA = end == 0 || (end == 1 && other == item)
                    || (end == 2 && i == index + 1
                        && other.Anchor == item.End);
                bool moveB = Catalog.IsStrand(other.Shape) &&
                    (end == 0 || (end == 2 && other == item)
                        || (end == 1 && i == index - 1
                        && other.End == item.Anchor));
                if (moveA || moveB) span.Add(new SpanStart {
                    Item = other, A = other.Anchor, B = other.End, Plane = other.Plane,
                    MoveA = moveA, MoveB = moveB, Pieces = other.PieceCount });
            }
            return span;
    }
    /// <summary>
    /// Writes back the saved ends, plane and piece count, then reattaches, resizes and repositions
    /// each visual so the art matches the data.
    /// </summary>
    private void RestoreSpan(List<SpanStart> span) {
            foreach (SpanStart saved in span) {
                saved.Item.Anchor = saved.A;
                saved.Item.End = saved.B;
                saved.Item.Plane = saved.Plane;
                saved.Item.PieceCount = saved.Pieces;
                StrandArt strand = visuals[saved.Item] as StrandArt;
                if (strand != null) strand.SetPieceCount(saved.Pieces);
                AttachVisual(saved.Item); SizeToy(saved.Item);
                PositionToy(saved.Item, true);
            }
    }

    /// <summary>
    /// In pick mode without Shift, the target is tried in order: toy under the cursor, deepest toy,
    /// base, then tree surface. The gesture ends there.
    /// </summary>
    private void BeginGesture(Point screen, bool shift) {
        if (pressed || quitting) return;
        if (pickingObject && !shift) {
            object target = HitToy(screen) ?? DeepestToyAt(screen);
            Point normal = Normalized(crown.PointFromScreen(screen)), ignored;
            if (target == null && HitsBase(screen)) target = SceneSurface.Base;
            if (target == null && CanPlace(normal, out ignored)) target = SceneSurface.Tree;
            if (target != null) SelectTarget(target);
            return;
        }
        shiftGesture = shift;
        // Outside edit mode, or with Shift, a press can only move the whole tree.
        treeDragOnly = !editing || shift;
        if (treeDragOnly && preview != null) CancelStrand();
        pickThrough = editing && !shift && preview == null
            && (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // With Shift or an active strand preview, no toy is grabbed.
        clicked = !shift && preview == null ? (pickThrough
            ? DeepestToyAt(screen) : HitToy(screen)) : null;
        baseDrag = !shift && preview == null && clicked == null && HitsBase(screen);
        baseStart = scene.BaseOffset;
        held = editing && !treeDragOnly ? clicked : null;
        PrepareTreeMotionGesture();
        // Records whether the physical left button is down. If so, SamplePointer drives the drag
        // by polling.
        pollGesture = Desktop.LeftButtonDown;
        downScreen = screen;
        dragPixelsToDip = PresentationSource.FromVisual(this)
            .CompositionTarget.TransformFromDevice;
        windowStart = new Point(Left, Top);
        if (treeDragCandidate) BeginTreeTransport(screen);
        heldEnd = 0;
        if (held != null) {
            // A strand pressed within 17 DIPs of an end grabs that end: 1 for the head, 2 for the
            // tail, ties going to the head. Otherwise heldEnd stays 0 and the whole chain moves.
            if (Catalog.IsStrand(held.Shape)) {
                Point screenHit = crown.PointFromScreen(screen);
                double atHead = (screenHit - AtCrown(held.Anchor, held.Plane)).Length;
                double atTail = (screenHit - AtCrown(held.End, held.Plane)).Length;
                if (Math.Min(atHead, atTail) < 17) heldEnd = atHead <= atTail ? 1 : 2;
            }
            gestureItems = CaptureSpan(held, heldEnd);
            gestureBounds = Rect.Empty;
            foreach (SpanStart saved in gestureItems) {
                // gestureBounds covers only the points that will move, which lets the drag be
                // limited as a block.
                if (saved.MoveA) gestureBounds.Union(saved.A);
                if (saved.MoveB) gestureBounds.Union(saved.B);
            }
        }
        dragged = false;
        pressed = true;
        // Capture is taken last, after all gesture state is ready.
        Desktop.SetCapture(handle);
    }
    /// <summary>
    /// Must run after baseDrag and held are set. A tree drag is possible only when no base, toy or
    /// strand preview owns the press.
    /// </summary>
    private void PrepareTreeMotionGesture() {
        treeDragCandidate = !baseDrag && held == null && preview == null;
        shakingTree = false;
    }
    /// <summary>
    /// With a strand preview, moving the pointer moves its free end where placement is allowed and
    /// hides it elsewhere. Otherwise an active press advances the gesture.
    /// </summary>
    private void ContinueGesture(Point screen) {
        if (preview != null) {
            Point hover;
            bool placeable = CanPlace(Normalized(crown.PointFromScreen(screen)),
                out hover);
            preview.Visibility = placeable ? Visibility.Visible : Visibility.Hidden;
            if (placeable) {
                hoverEnd = hover;
                PositionPreview();
            }
            return;
        }
        if (!pressed) return;
        AdvanceGesture(DragPoint(screen), false);
    }

    /// <summary>
    /// Starting is skipped when already running, so repeated moves share one pending flush.
    /// </summary>
    private void ScheduleTreeDragEffects() {
        if (!dragEffectsTimer.IsEnabled) dragEffectsTimer.Start();
    }
    /// <summary>
    /// Effects are refreshed only while the tree is being shaken; otherwise the flush just stops
    /// the timer.
    /// </summary>
    private void FlushTreeDragEffects() {
        dragEffectsTimer.Stop();
        if (!shakingTree) return;
        RefreshEffectOcclusion(false);
        UpdateSnowViewport(false);
        if (scene.SnowEnabled) snow.MoveTreeDrag(FrameOrigin, SnowFlight.Now);
    }

    /// <summary>
    /// During polled gestures, the polled cursor position replaces the event position.
    /// </summary>
    private Point DragPoint(Point eventPosition) {
            Desktop.PixelPoint p;
            return pollGesture && Desktop.GetCursorPos(out p) ? new Point(p.X, p.Y)
                : eventPosition;
    }
}
}
