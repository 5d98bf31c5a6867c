/*
 * Reacts to tree visibility and performance changes, and adds the tray, share-card,
 * network-thumbnail and updater wiring of the tree window. ApplyPerformanceBudget chooses the
 * hardware or software branch renderer, then sends frame rates, economy flags and lighting options
 * to the branch, lamp, snow and editor parts. Hiding the tree starts a timer that keeps retrying
 * until the snow presentation is released. Showing it again keeps the surface transparent until
 * the snow cover is back, with a two-second fallback. Rollback checks run on a worker task and are
 * guarded by a shared flag and a 30-second throttle, and their results are applied back on the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using DesktopFir;
using Rendano.Licensing;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace DesktopFir {
sealed partial class FirWindow : Window {
/// <summary>
/// Asks for a 1 ms system timer resolution only when the state changes. fastTreeClock is set only
/// if timeBeginPeriod returns 0, which means success. This keeps the begin and end calls balanced.
/// </summary>
void SetTreeClock(bool active) {
if (active == fastTreeClock) return;
if (active) fastTreeClock = timeBeginPeriod(1) == 0U;
else {
timeEndPeriod(1);
fastTreeClock = false;
}
}
/// <summary>
/// Exits unless the user explicitly asked for a retry, the renderer is not "cpu", hardware is not
/// already active and WPF reports tier 2. The tier is kept in the high word of
/// RenderCapability.Tier, so it is shifted right by 16 bits. If the cached shader failure clears,
/// branches are switched to software, so the next SetHardware call decides again.
/// </summary>
void RetryTreeHardware(bool explicitlyRequested) {
// Shader failures are cached to avoid compiling on every menu click,
// so returning to Hardware needs an explicit retry.
if (!explicitlyRequested || scene.Renderer == "cpu" || branches.Hardware ||
RenderCapability.Tier >> 16 < 2) return;
if (GpuBranchWarp.RetryFailedShader()) branches.SetHardware(false);
}
void ApplyPerformanceBudget(bool retryHardware = false) {
if (treeOccluded) return;
// With presentation suspended and the tree hidden, no budget is applied, and the Automatic health
// timer stops so it cannot judge a tree that is not drawn.
if (branches.PresentationSuspended && desktopSnowSettings != null &&
!desktopSnowSettings.TreeVisible) {
if (automaticHealthTimer != null) automaticHealthTimer.Stop();
return;
}
RetryTreeHardware(retryHardware);
// Changing renderer is an explicit new Automatic test, not part of
// the selected renderer's measured level.
if (automaticRenderer != scene.Renderer) {
automaticRenderer = scene.Renderer;
automaticConfigured = false;
automaticBranchFallback = false;
automaticStage = 0;
ResetAutomaticMonitor();
}
// An unconfigured Automatic mode starts without the branch fallback.
if (AutomaticGraphics && !automaticConfigured) automaticBranchFallback = false;
ApplyTreeRendererMode();
// The hardware decision is computed twice. PrepareAutomaticSettings receives the first result and
// can change the renderer mode or the fallback flag, so the mode is applied again and the decision
// recomputed before it takes effect.
bool hardwareTree = !SoftwareTreeRendering && scene.Renderer != "cpu" &&
PerformanceCapabilities.ShaderAvailable && !automaticBranchFallback;
branches.SetHardware(hardwareTree, TreeMovementResolution(hardwareTree));
PrepareAutomaticSettings(branches.Hardware);
ApplyTreeRendererMode();
hardwareTree = !SoftwareTreeRendering && scene.Renderer != "cpu" &&
PerformanceCapabilities.ShaderAvailable && !automaticBranchFallback;
branches.SetHardware(hardwareTree, TreeMovementResolution(hardwareTree));
// Software branch rendering counts as a constrained budget, which turns on the economy paths
// below.
constrainedTreeBudget = !branches.Hardware;
bool constrained = constrainedTreeBudget;
bool treeMovement = desktopSnowSettings == null ||
desktopSnowSettings.TreeWindEnabled ||
desktopSnowSettings.TreeCursorEnabled;
bool decorationMotion = DecorationMotionEnabled;
branches.SetMotionEnabled(treeMovement);
if (!treeMovement) branches.Stop();
branches.SetFreeHover(CursorBranchMotionEnabled && FreeBranchHover);
double treeRate = TreeTargetRate();
branches.SetFrameRate(treeRate);
// When constrained, lamp light is capped at 15 fps. For example, a tree rate of 60 gives 15, while
// a rate of 10 stays at 10.
lampLight.SetFrameRate(constrainedTreeBudget ? Math.Min(15, treeRate) : treeRate);
treeCadence.Reset();
if (!decorationMotion) {
// With decoration motion off, every swing is reset to rest. Strand art resets through SetSwing,
// and other visuals reset through a RotateTransform when they have one.
foreach (KeyValuePair<Decoration, Swing> line in swings) { line.Value.Angle = line.Value.Speed = 0; StrandArt st = visuals[line.Key] as StrandArt; if (st != null) st.SetSwing(0); else { RotateTransform rt = visuals[line.Key].RenderTransform as RotateTransform; if (rt != null) rt.Angle = 0; } }
decorationPointer.Reset();
}
// The animation loop stops only when no tree motion, no decoration motion and no branch movement
// still in progress remain.
if (!treeMovement && !decorationMotion && !branches.IsMoving) StopAnimation();
branches.SetEconomy(constrained);
lampLight.SetEconomy(constrained);
lampLight.SetEffects(desktopSnowSettings == null || desktopSnowSettings.BranchLightingEnabled,
desktopSnowSettings == null || desktopSnowSettings.AdvancedLightingEnabled);
// Photo ornaments show environment reflections only when advanced lighting is on, or when no
// settings are loaded.
foreach (FrameworkElement visual in visuals.Values) { PhotoOrnament photo = visual as PhotoOrnament; if (photo != null) photo.SetEnvironmentReflections(desktopSnowSettings == null || desktopSnowSettings.AdvancedLightingEnabled); }
snow.SetCoverResolution(PerformanceResourceBudget.For(desktopSnowSettings).TreeSnowHeight);
snow.SetHardwareBudget(branches.Hardware);
snow.SetEconomy(constrained);
if (snowWindow != null) snowWindow.SetEconomy(constrained);
editor.SetRenderer(scene.Renderer, branches.Hardware, constrainedTreeBudget);
UpdateTreeWind();
UpdateAutomaticMonitor();
ScheduleMotionCodePreparation();
}
void InitializeRandomizer() {
editor.RandomizeRequested += RandomizeDecorations;
}
/// <summary>
/// Commits or cancels all pending edits first, then records the current items and snow mask so the
/// undo entry can restore both. The layout seed comes from designRandom.
/// </summary>
void RandomizeDecorations() {
// Randomization is a fresh selection: clear every pending edit so the
// result is not changed by an old colour, size or type control binding.
CommitDarkness(); CommitAmount(); CommitStyle(); CancelGesture();
CancelStrand(); ClearDropPreview(); SelectTarget(null);
var before = scene.Items.ToArray();
var previousSnow = snow.CaptureAccumulation();
var layout = TreeRandomizer.Create(foliage, designRandom.Next());
ReplaceDecorationSet(layout.Items.ToArray(), null);
history.Push(() => ReplaceDecorationSet(before, previousSnow));
SaveScene();
}
/// <summary>
/// Detaches every existing visual from the snow and from the window, rebuilds all collections from
/// next, and then lays everything out. A null accumulated leaves the snow cover as the rebuild
/// produced it.
/// </summary>
void ReplaceDecorationSet(Decoration[] next, FirSnow.Accumulation accumulated) {
SelectTarget(null); branches.Stop();
foreach (FrameworkElement visual in visuals.Values.ToArray()) { snow.Detach(visual); Detach(visual); }
visuals.Clear(); swings.Clear(); scene.Items.Clear(); scene.Items.AddRange(next);
foreach (Decoration d in next) AddVisual(d);
FitBaseInWindow(); LayoutOrnaments(); UpdateOrder(); RefreshTargets();
// Restore the identical snow mask after the older objects are restored.
if (accumulated != null) snow.RestoreAccumulation(accumulated);
// Clears the remembered depth choice, since it may point to a decoration that no longer exists.
lastDepthChoice = null;
QueueLight(); dirty = true;
}
/// <summary>
/// Creates the release timer only once, and subscribes the Closed and ReceiverChanged handlers in
/// that same branch so they are added once. Each call restarts the timer with a one-second first
/// delay.
/// </summary>
void ScheduleHiddenTreeRelease() {
if (treeReleaseTimer != null) treeReleaseTimer.Stop();
if (treeRestoreReveal != null) treeRestoreReveal.Stop();
if (treeReleaseTimer == null) {
treeReleaseTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
treeReleaseTimer.Tick += delegate {
// The timer stops itself once the window is quitting, or once the tree is visible again and the
// licence is not suspended.
if (quitting || (desktopSnowSettings.TreeVisible && !licenseSuspended)) {
treeReleaseTimer.Stop(); return;
}
// Stop the effect loops and retry until the snow presentation is released.
lampLight.SetEffects(false, false);
branches.SuspendPresentation();
if (!snow.TryReleasePresentation()) {
// Release is not finished yet, so the timer retries every 100 ms instead of every second.
treeReleaseTimer.Interval = TimeSpan.FromMilliseconds(100);
return;
}
treeReleaseTimer.Stop();
// Gallery reflections can capture the whole screen; close that
// secondary screenshot path while the tree is hidden.
foreach (FrameworkElement visual in visuals.Values) {
PhotoOrnament photo = visual as PhotoOrnament;
if (photo != null) { photo.SceneReflection = null; photo.SnowExposureSource = null; }
}
baseImage.SceneReflection = null; baseImage.SnowExposureSource = null;
};
Closed += delegate { treeReleaseTimer.Stop(); if (treeRestoreReveal != null) treeRestoreReveal.Stop(); };
snow.ReceiverChanged += TryRevealRestoredTree;
}
treeReleaseTimer.Stop();
treeReleaseTimer.Interval = TimeSpan.FromSeconds(1);
treeReleaseTimer.Start();
}
/// <summary>
/// If nothing was suspended or released, the restore only waits for a pending reveal. Otherwise the
/// snow presentation resumes before the branches, and the budget and snow state are applied again.
/// </summary>
void ResumeHiddenTreePresentation() {
if (treeReleaseTimer != null) treeReleaseTimer.Stop();
if (!branches.PresentationSuspended && !snow.PresentationReleased) {
AwaitRestoredTreeAppearance();
return;
}
// Hide the tree until its snow cover is restored, then reshade the base
// before the branches and the snow resume.
if (initialAppearanceShown) waitingTreeRestore = true;
// The surface is made transparent only after the first appearance has been shown, so startup is
// not hidden a second time.
if (initialAppearanceShown) surface.Opacity = 0;
snow.SetCoverResolution(PerformanceResourceBudget.For(desktopSnowSettings).TreeSnowHeight);
ShadeBase(); snow.ResumePresentation(); branches.ResumePresentation();
ApplyPerformanceBudget(false); SetSnow(scene.SnowEnabled);
AwaitRestoredTreeAppearance();
}
/// <summary>
/// A fallback reveal runs two seconds later. If the tree is occluded, the wait restarts. Otherwise
/// the tree is revealed once the snow presentation is no longer released, even if the initial cover
/// is not ready.
/// </summary>
void AwaitRestoredTreeAppearance() {
if (!waitingTreeRestore) return;
if (treeRestoreReveal == null) {
treeRestoreReveal = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) {
Interval = TimeSpan.FromSeconds(2) };
treeRestoreReveal.Tick += delegate {
treeRestoreReveal.Stop();
if (treeOccluded) treeRestoreReveal.Start();
else if (waitingTreeRestore && !snow.PresentationReleased) {
waitingTreeRestore = false;
surface.Opacity = 1;
}
};
}
treeRestoreReveal.Start(); TryRevealRestoredTree();
}
/// <summary>
/// The early reveal needs the tree to be unoccluded, a pending restore, an unreleased snow
/// presentation and a ready initial cover. Snow ReceiverChanged events also call this method.
/// </summary>
void TryRevealRestoredTree() {
if (treeOccluded || !waitingTreeRestore || snow.PresentationReleased ||
!snow.InitialCoverReady) return;
waitingTreeRestore = false;
if (treeRestoreReveal != null) treeRestoreReveal.Stop();
surface.Opacity = 1;
}
void RestoreTreeRight() {
CancelGesture(); branches.Stop(); StopAnimation();
// The working area is in device pixels and is turned into WPF units with the composition target's
// transform. The first screen returned is used.
Matrix fromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
DesktopScreen[] screens = DesktopScreens.Read();
if (screens.Length == 0) return;
System.Drawing.Rectangle area = screens[0].WorkingArea;
Rect work = new Rect(fromDevice.Transform(new Point(area.Left, area.Top)), fromDevice.Transform(new Point(area.Right, area.Bottom)));
// The height is capped at 90% of the work area. For example, a 1000-unit work area and a 1200-unit
// tree give a 900-unit tree.
SetTreeSize(Math.Min(treeHeight, work.Height * .9), work);
Left = work.Right - FrameWidth - 12 - extension.Left; Top = work.Bottom - treeHeight * 1.075 - extension.Top;
KeepInView(work);
SetTreeVisible(true, false);
UpdateDesktopClip();
}
void RestartAndRestore(bool restorePosition = true) {
if (quitting) return;
if (editing) FinishEditing();
if (restorePosition) {
RestoreTreeRight();
}
// dirty is forced on so SaveScene writes the scene. If it is still set after the save, the restart
// is abandoned.
dirty = true;
SaveScene();
if (dirty) return;
try {
desktopSnowSettings.Save(desktopSnowPath);
// The new process starts from the running assembly with the "--restart" argument and the
// application base directory as its working folder. The window closes only after a successful
// start.
Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--restart") {
WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false });
Close();
} catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception) {
RendanoMessageBox.Show(AppLanguage.T("Не удалось перезапустить приложение. ") + ex.Message,
AppLanguage.T("Приложение СНЕЖНО"), MessageBoxButton.OK, MessageBoxImage.Warning);
}
}
void InitializeShareCards() {
editor.ShareCardRequested += ShareCurrentTreeAsync;
Closed += delegate { if (shareCard != null) shareCard.Close(); };
}
ShareCardWindow CreateShareCard(Window owner, BitmapSource image, ShareCardStatistics statistics,
ShareAuthorPolicy attribution) {
ShareCardWindow window = new ShareCardWindow(owner, image, statistics, attribution,
OpenShareProfile);
// Session changes can arrive on another thread, so the author update is sent to the card's
// dispatcher. A hidden card is skipped.
Action changed = delegate {
if (!window.Dispatcher.CheckAccess()) {
window.Dispatcher.BeginInvoke((Action)delegate {
if (window.IsVisible) window.UpdateProfileAuthor(marketAccount.LoggedIn,
marketAccount.Nickname);
});
return;
}
if (window.IsVisible) window.UpdateProfileAuthor(marketAccount.LoggedIn,
marketAccount.Nickname);
};
marketAccount.SessionChanged += changed;
// Unsubscribing when the card closes stops the account from keeping a reference to the closed
// window.
window.Closed += delegate { marketAccount.SessionChanged -= changed; };
return window;
}
void OpenShareProfile(Window owner) {
if (quitting || marketAccount == null) return;
MarketProfileStatistics statistics = MarketProfileStatistics.FromEntries(
library == null ? new TreeLibrary.Entry[0] : library.Entries);
MarketAccountWindow window = new MarketAccountWindow(owner, marketAccount, statistics, null) {
ErrorNotification = NotifyMarketAccountError,
CompletionActionText = AppLanguage.IsEnglish ? "Back to the postcard" :
"Вернуться к открытке"
};
window.ShowDialog();
}
void OpenRemoteShareCard(Window owner, MarketNetworkTree remote, BitmapSource picture) {
if (quitting || remote == null || picture == null) return;
CreateShareCard(owner, picture, ShareCardStatistics.FromScene(remote.Design.Scene),
ShareAuthorPolicy.Imported(remote.Author)).ShowDialog();
}
/// <summary>
/// Shuts a preview window down without saving. quitting is set and dirty cleared first, so the
/// handlers that run during teardown skip saves and new work. Lamp light receives an Unloaded event
/// raised by hand so its unload handlers run.
/// </summary>
static void ReleaseSavedPreview(FirWindow window) {
window.quitting = true; window.dirty = false;
RenderCapability.TierChanged -= window.RendererTierChanged;
window.pointerTimer.Stop(); window.updateTimer.Stop(); window.inboxTimer.Stop();
window.CloseEmbeddedProfile();
window.dragEffectsTimer.Stop(); window.lightTimer.Stop();
window.baseLightTimer.Stop(); window.initialRevealFallback.Stop(); window.desktopSnowSave.Stop();
window.StopAnimation(); window.branches.Stop(); window.snow.Stop();
window.lampLight.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
window.tray.Visible = false; window.tray.Dispose();
if (window.trayIcon != null) window.trayIcon.Dispose();
window.editor.Close(); window.Content = null;
}
void InitializeNetworkThumbnails() {
// The loader and cancellation source are created once. Retries reuse the current token and the
// editor's current generation.
if (networkThumbnailLoader != null) return;
networkThumbnailLoader = new MarketThumbnailLoader(marketNetwork.Thumbnail);
networkThumbnailCancel = new CancellationTokenSource();
editor.NetworkThumbnailRetryRequested += delegate (string id) {
if (!quitting && networkThumbnailCancel != null)
BeginNetworkThumbnailLoad(id, editor.NetworkThumbnailGeneration,
networkThumbnailCancel.Token);
};
Closing += delegate { CancelNetworkThumbnails(); };
}
void CancelNetworkThumbnails() {
// The field is cleared before cancelling, so loads and retries that see null do nothing until
// ResetNetworkThumbnails installs a new source.
CancellationTokenSource source = networkThumbnailCancel;
networkThumbnailCancel = null;
if (source != null) { source.Cancel(); source.Dispose(); }
}
void ResetNetworkThumbnails() {
CancelNetworkThumbnails();
networkThumbnailCancel = new CancellationTokenSource();
}
void LoadNetworkThumbnails(MarketNetworkPage page) {
if (quitting || networkThumbnailCancel == null) return;
// The generation and token are read once, so every load for this page is tied to the same
// generation and can be cancelled together. Items without thumbnails are marked empty at once.
int generation = editor.NetworkThumbnailGeneration;
CancellationToken cancel = networkThumbnailCancel.Token;
foreach (MarketNetworkItem item in page.Items) {
if (!item.HasThumbnail) {
editor.SetNetworkThumbnail(item.Id, generation, null, false);
continue;
}
BeginNetworkThumbnailLoad(item.Id, generation, cancel);
}
}
void AddTrayToggles(Forms.ContextMenuStrip menu) {
var falling = new Forms.ToolStripMenuItem(AppLanguage.T("Падающий снег"));
var cover = new Forms.ToolStripMenuItem(AppLanguage.T("Снег на окнах и панели"));
var garlands = new Forms.ToolStripMenuItem(AppLanguage.T("Гирлянды на окнах"));
var tree = new Forms.ToolStripMenuItem(AppLanguage.T("Ёлка"));
// The items are marked to keep the menu open when clicked, and their checks are refreshed every
// time the menu opens.
foreach (Forms.ToolStripMenuItem item in new[] { falling, cover, garlands, tree })
RendanoMenus.KeepOpenOnClick(item);
menu.Items.Add(falling); menu.Items.Add(cover); menu.Items.Add(garlands); menu.Items.Add(tree);
menu.Items.Add(new Forms.ToolStripSeparator());
Action syncChecks = delegate {
if (desktopSnowSettings == null) return;
falling.Checked = desktopSnowSettings.Enabled && desktopSnowSettings.FallingEnabled;
cover.Checked = desktopSnowSettings.Enabled && desktopSnowSettings.CoverEnabled &&
(desktopSnowSettings.OnWindows || desktopSnowSettings.OnTaskbar);
garlands.Checked = desktopSnowSettings.WindowGarlands;
tree.Checked = desktopSnowSettings.TreeVisible;
};
menu.Opening += delegate { syncChecks(); };
falling.Click += delegate {
if (!LicenseAccess) { OpenLicense(); return; }
bool fallingSnow = desktopSnowSettings.Enabled && desktopSnowSettings.FallingEnabled;
// When the effect was fully off, turning on falling snow also turns cover off, so only the clicked
// effect comes on.
if (!desktopSnowSettings.Enabled) desktopSnowSettings.CoverEnabled = false;
desktopSnowSettings.Enabled = true;
desktopSnowSettings.FallingEnabled = !fallingSnow;
ApplyTraySettings(); syncChecks();
};
cover.Click += delegate {
if (!LicenseAccess) { OpenLicense(); return; }
bool coverSnow = desktopSnowSettings.Enabled && desktopSnowSettings.CoverEnabled &&
(desktopSnowSettings.OnWindows || desktopSnowSettings.OnTaskbar);
if (!desktopSnowSettings.Enabled) desktopSnowSettings.FallingEnabled = false;
desktopSnowSettings.Enabled = true;
desktopSnowSettings.CoverEnabled = !coverSnow;
// Cover without any target would show nothing, so enabling it from that state selects both windows
// and the taskbar.
if (!coverSnow && !desktopSnowSettings.OnWindows && !desktopSnowSettings.OnTaskbar)
desktopSnowSettings.OnWindows = desktopSnowSettings.OnTaskbar = true;
ApplyTraySettings(); syncChecks();
};
garlands.Click += delegate {
if (!LicenseAccess) { OpenLicense(); return; }
desktopSnowSettings.WindowGarlands = !desktopSnowSettings.WindowGarlands;
ApplyTraySettings(); syncChecks();
};
tree.Click += delegate {
if (!LicenseAccess) { OpenLicense(); return; }
SetTreeVisible(!desktopSnowSettings.TreeVisible, true); syncChecks();
};
}
/// <summary>
/// Pushes the settings to the editor and the desktop snow, applies the performance budget again,
/// and then saves.
/// </summary>
void ApplyTraySettings() {
editor.SetDesktopSnow(desktopSnowSettings);
if (desktopSnow != null) desktopSnow.Configure(desktopSnowSettings,
scene.Renderer);
ApplyPerformanceBudget(false);
SaveDesktopSnow();
}
void SetTreeVisible(bool visible, bool save) {
desktopSnowSettings.TreeVisible = visible;
// Effects run only while the tree is visible and the licence is not suspended. The surface and
// pointer timer also need the tree to be unoccluded.
bool effectsActive = visible && !licenseSuspended;
if (effectsActive) ResumeHiddenTreePresentation();
if (snowWindow != null) snowWindow.SetTreeVisible(effectsActive);
snow.SetTreeSuspended(!effectsActive);
// Hidden -> visible must synchronously measure cached windows/taskbar; no
// stale previous-place snow or waiting for the periodic occlusion timer.
if (visible) RefreshEffectOcclusion(true);
else if (treeEffectWindows != null) { treeEffectWindows.Dispose(); treeEffectWindows = null; }
surface.Visibility = visible && !licenseSuspended && !treeOccluded ? Visibility.Visible : Visibility.Collapsed;
if (visible && !licenseSuspended && !treeOccluded) pointerTimer.Start();
else {
pointerTimer.Stop(); StopAnimation(); branches.Stop();
}
// Hidden or suspended effects start the release retry loop, and the occlusion watchdog runs only
// while effects are active but the tree is covered.
if (!effectsActive) ScheduleHiddenTreeRelease();
SetTreeOcclusionWatchdog(effectsActive && treeOccluded);
ScheduleMotionCodePreparation();
if (save) ApplyTraySettings();
}
string UpdateDirectory {
get {
// Updates are kept in an "updates" folder under the local application data folder.
return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
"Rendano", "updates");
}
}
internal static bool InstalledAt(string directory) {
bool perUser;
return UpdatePaths.TryGetInstallation(directory, out perUser);
}
static bool InstalledHere() {
return InstalledAt(AppDomain.CurrentDomain.BaseDirectory);
}
bool PrivateUpdateEligible() {
return licensing != null && licensing.Required && licensing.Client != null &&
licensing.Status.Lease == LeaseState.Valid;
}
void InitializeUpdater() {
editor.UpdateCheckRequested += ManualUpdateCheck;
editor.RollbackRequested += OfferRollback;
editor.RollbackCheckRequested += CheckRollbackAvailability;
// Any failure to build the updater other than OutOfMemory or ThreadAbort leaves updater null,
// which shows the unavailable message below.
try { updater = UpdateClient.FromEmbedded(); } catch (Exception ex) {
if (ex is OutOfMemoryException || ex is System.Threading.ThreadAbortException) throw;
}
if (updater == null) {
editor.SetUpdatesUnavailable("В рабочей сборке доступен просмотр настроек. Для проверки " +
"установки обновления запустите отдельный тест обновлений.");
return;
}
if (!InstalledHere()) {
editor.SetUpdatesUnavailable("Проверка обновлений доступна в установленной версии приложения.");
return;
}
CleanupOldUpdateFiles();
updateItem = new Forms.ToolStripMenuItem(AppLanguage.T("Проверить обновления"));
updateItem.Click += delegate { ManualUpdateCheck(); };
// The update item is inserted before the last tray menu entry.
tray.ContextMenuStrip.Items.Insert(tray.ContextMenuStrip.Items.Count - 1, updateItem);
updateTimer.Tick += delegate { if (!quitting && editor.AutomaticUpdateChecks) CheckUpdates(false); };
firstUpdateCheck.Tick += delegate { firstUpdateCheck.Stop(); if (!quitting && editor.AutomaticUpdateChecks) CheckUpdates(false); };
editor.AutomaticUpdateChecksChanged += ScheduleUpdateChecks;
ScheduleUpdateChecks();
CheckRollbackAvailability();
}
void CheckRollbackAvailability() {
if (quitting) return;
if (updater == null || !InstalledHere()) return;
if (!updater.IsPrivate) {
// Public one-way updates intentionally have no rollback offer.
editor.SetRollbackState(null, AppLanguage.IsEnglish ?
"Rollback is available in the installed licensed version." :
"Откат доступен в установленной лицензионной версии.");
return;
}
if (!PrivateUpdateEligible()) {
availableRollback = null;
editor.SetRollbackState(null, AppLanguage.IsEnglish ?
"An active licence is required to roll back." : "Для отката нужна действующая активация.");
return;
}
// Checks are throttled to one every 30 seconds, and the Interlocked flag allows only one at a
// time. A throttled call leaves the shown state unchanged.
if (DateTime.UtcNow - lastRollbackCheck < TimeSpan.FromSeconds(30) ||
Interlocked.CompareExchange(ref rollbackChecking, 1, 0) != 0) return;
lastRollbackCheck = DateTime.UtcNow;
// The current assembly version is read on the UI thread and passed to the worker, which asks for
// the release before it.
var current = Assembly.GetExecutingAssembly().GetName().Version;
Task.Run(delegate {
UpdateClient.Release release = null;
Exception error = null;
try { release = updater.CheckPrevious(current); }
catch (Exception ex) {
if (ex is OutOfMemoryException || ex is System.Threading.ThreadAbortException) throw;
error = ex;
}
Dispatcher.BeginInvoke((Action)delegate {
// The busy flag is cleared on the dispatcher before any early return, so a later check can start.
Interlocked.Exchange(ref rollbackChecking, 0);
if (quitting) return;
// Eligibility is checked again because the licence can change while the worker runs.
if (!PrivateUpdateEligible()) {
availableRollback = null;
editor.SetRollbackState(null, AppLanguage.IsEnglish ?
"An active licence is required to roll back." :
"Для отката нужна действующая активация.");
return;
}
// A failed check offers no rollback. The message tells apart an error, no earlier release, and an
// available one.
availableRollback = error == null ? release : null;
editor.SetRollbackState(availableRollback == null ? null : availableRollback.Version,
error != null ? (AppLanguage.IsEnglish ?
"Could not check the previous version. Check your connection and reopen this section." :
"Не удалось проверить предыдущую версию. Проверьте интернет и откройте этот раздел ещё раз.") :
release == null ? (AppLanguage.IsEnglish ?
"The previous version is not available yet." : "Предыдущая версия пока недоступна.") :
(AppLanguage.IsEnglish ?
"Your saved trees and settings will be backed up before installation." :
"Перед установкой сохраним резервную копию ваших ёлок и настроек."));
});
});
}
void OfferRollback() {
if (quitting || availableRollback == null) return;
// CompareExchange with equal values is an atomic read of updateBusy. A running check or install
// blocks the rollback offer.
if (Interlocked.CompareExchange(ref updateBusy, 0, 0) != 0) {
RendanoMessageBox.Show(AppLanguage.T("Проверка или установка обновления уже выполняется."),
Title, MessageBoxButton.OK, MessageBoxImage.Information);
return;
}
OfferRelease(availableRollback, true);
}
/// <summary>
/// Automatic checks use both the periodic timer and a one-shot first check. Turning them off stops
/// both and closes any open update notification.
/// </summary>
void ScheduleUpdateChecks() {
if (!quitting && editor.AutomaticUpdateChecks) {
updateTimer.Start();
firstUpdateCheck.Start();
} else StopUpdateNotifications();
}
void StopUpdateNotifications() {
updateTimer.Stop();
firstUpdateCheck.Stop();
if (updateNotification != null) updateNotification.Close();
}
}
}
