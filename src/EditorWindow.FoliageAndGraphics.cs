/*
 * Handles several editor-window concerns: dragging and selecting ornament cards, the foliage
 * colour page with preset buttons and previews, a custom title bar with its own caption buttons,
 * tracking of graphics setting changes that need a restart, and the language and theme pickers.
 * Most results reach the rest of the program through events such as SelectionChanged,
 * TreeStyleChanged, RendererChanged and RestartRequested. The graphics code shares state between
 * methods: graphicsBaseline and graphicsRestartPending are set by the first edit and cleared only
 * by a revert, and the flags restoringGraphics, syncingRenderer and syncingDesktopSnow mark
 * programmatic changes so they are not recorded as user edits. Language and theme choices are
 * saved at once, and the combo box is rolled back if the save fails with a file error.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
namespace DesktopFir {
public sealed partial class EditorWindow : Window {
/// <summary>
/// Stores the pressed button and the press point relative to it; TryDrag compares later mouse
/// positions against these.
/// </summary>
void BeginDrag(object sender, MouseButtonEventArgs e) {
    dragSource = (Button)sender;
    dragStart = e.GetPosition(dragSource);
}

/// <summary>
/// A drag starts once the movement reaches the system threshold on either axis. With both
/// thresholds at 4, a delta of (5,1) starts a drag and a delta of (3,3) does not.
/// </summary>
void TryDrag(object sender, WpfMouseEventArgs e) {
var source = (Button)sender;
if (!ReferenceEquals(source, dragSource) || e.LeftButton != MouseButtonState.Pressed) return;
var current = e.GetPosition(source);
var delta = current - dragStart;
if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
// dragSource is cleared before the blocking DoDragDrop call, so further moves cannot start a
// second drag until BeginDrag runs on a new press.
dragSource = null;
// The tag is resolved to the concrete variant id, and that id is selected before the drag so the
// editor shows what is being dragged. A drop target must read the same "DesktopFir.Ornament" data
// format.
var id = SelectedVariant((string)source.Tag);
SelectItem(id);
// Releases the capture the button holds from the press before the drag loop runs.
source.ReleaseMouseCapture();
DragDrop.DoDragDrop(source, new DataObject("DesktopFir.Ornament", id), DragDropEffects.Copy);
e.Handled = true;
}

void SelectItem(string id) {
    // Computed before target and SelectedShape are overwritten. Reselecting the same id with no
    // surface target leaves it false, so no hint reset and no SelectionChanged.
    var placementChanged = SelectedShape != id || target != null;
target = null;
SelectedShape = id;
var family = Catalog.FamilyOf(id);
// Only ids that have variants update their family card: the chosen variant is remembered per
// family, and the card title, accessible name and tooltip are set.
if (Catalog.VariantsOf(id) != null) {
 chosenVariants[family] = id;
 RefreshCard(id);
 cardTitles[family].Text = Catalog.Name(id);
 AutomationProperties.SetName(cards[family], Catalog.Name(id));
 cards[family].ToolTip = Catalog.Name(id) + AppLanguage.T(" · перетащить на ёлку");
}
ShowColors(id);
controls.Load(id, Catalog.ColorOf(id), TemplateFor(id), Catalog.IsLightStrand(id)||Catalog.IsTopper(id));
lastSelection[activeGroup] = id;
// When group 0 is active, the choice is also remembered per collection. Math.Max maps a
// SelectedIndex of -1 (nothing selected) to slot 0.
if (activeGroup == 0) lastToy[Math.Max(0, collections.SelectedIndex)] = id;
// Only the card of the selected id's family gets the selected background, pine border and 2px
// thickness; every other card is reset to 1px.
foreach (var pair in cards) {
 var selected = pair.Key == family;
 pair.Value.Background = selected ? Selected : Card;
 pair.Value.BorderBrush = selected ? Pine : Edge;
 pair.Value.BorderThickness = new Thickness(selected ? 2 : 1);
}
// Suppressed while the tutorial drives the selection, so the hint and listeners are left alone
// during that step.
if (placementChanged && !tutorialNavigating) {
SetPlacementHint(false);
 if (SelectionChanged != null) SelectionChanged();
}
}
/// <summary>
/// Each button captures its own direction and raises ScaleRequested with it; without subscribers a
/// click does nothing.
/// </summary>
void AddScaleButton(Grid row, int column, string label, int direction, string name){ var b=MakeButton(label,name); b.FontSize=17; b.Width=36; b.Margin=new Thickness(4,0,0,0); b.Click += delegate{ if(ScaleRequested!=null) ScaleRequested(direction); }; Grid.SetColumn(b,column); row.Children.Add(b); }
/// <summary>
/// Shared button factory. Because it is static, it only uses static brushes and the static Face
/// template.
/// </summary>
static Button MakeButton(object content,string name){ var b=new Button{Content=content,MinHeight=UiMetrics.ButtonHeight,Cursor=Cursors.Hand,Template=Face,Foreground=Ink,Background=Card,BorderBrush=Edge,BorderThickness=new Thickness(1),HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center}; AutomationProperties.SetName(b,name); return b; }

internal event Action NativeGeometryChanged;

/// <summary>
/// Each call adds one more set of handlers, so calling it twice raises NativeGeometryChanged twice
/// for every move, resize or state change.
/// </summary>
void HookDesktopSnowGeometry() {
LocationChanged += delegate { NotifyDesktopSnowGeometry(); };
SizeChanged += delegate { NotifyDesktopSnowGeometry(); };
StateChanged += delegate { NotifyDesktopSnowGeometry(); };
}

void NotifyDesktopSnowGeometry() {
// The delegate is copied to a local so that an unsubscribe between the null check and the call
// cannot cause a null reference.
var handler = NativeGeometryChanged;
if (handler != null) handler();
}

/// <summary>
/// TreeStyleChanged fires for live edits and preset clicks; TreeStyleCommitted fires when an edit
/// is finished or a preset is applied.
/// </summary>
internal event Action<OrnamentStyle> TreeStyleChanged;
internal event Action TreeStyleCommitted;

UIElement BuildFoliagePage() {
var page = new StackPanel { Margin = new Thickness(20) };
page.Children.Add(new TextBlock { Text = AppLanguage.T("Цвет хвои"), FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
var list = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 16) };
// foliagePhotos and FoliagePresets.Names are indexed by the same i, so both need at least
// foliagePresets.Length entries.
for (int i = 0; i < foliagePresets.Length; i++) {
 // A C# for-loop variable is shared across iterations; the copy gives each click handler its own
 // preset index instead of the final value of i.
 int index = i;
 var content = new StackPanel();
 var photo = new Image { Width = 72, Height = 96, Stretch = Stretch.Uniform, Margin = new Thickness(0, 3, 0, 5) };
 RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
 foliagePhotos[i] = photo;
 content.Children.Add(photo);
 content.Children.Add(new TextBlock { Text = FoliagePresets.Names[i], HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11 });
 var button = MakeButton(content, AppLanguage.T("Хвоя: ") + FoliagePresets.Names[i]);
 button.Margin = new Thickness(3, 0, 3, 0);
 button.Padding = new Thickness(3, 5, 3, 7);
 button.Click += delegate { ChooseFoliagePreset(index); };
 foliagePresets[i] = button;
 list.Children.Add(button);
}
page.Children.Add(list);
page.Children.Add(new TextBlock { Text = AppLanguage.T("Настройка цвета"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
page.Children.Add(foliageControls);
// On every control edit, the preset highlight is refreshed first and then listeners receive the
// new material.
foliageControls.Changed += delegate {
 UpdateFoliageSelection();
 if (TreeStyleChanged != null) TreeStyleChanged(foliageControls.Value.Material);
};
foliageControls.Committed += delegate { if (TreeStyleCommitted != null) TreeStyleCommitted(); };
foliagePage.Content = page;
// Fills the controls and the highlight with the default style.
SetTreeStyle(default(OrnamentStyle));
return foliagePage;
}

internal void SetFoliageSource(System.Windows.Media.Imaging.BitmapSource source) {
if (source == null) return;
// Fits the source inside a 120x156 box while keeping its aspect ratio. For example, a 240x240
// source gives min(0.5, 0.65) = 0.5, so the preview is 120x120.
double scale = Math.Min(120.0 / source.PixelWidth, 156.0 / source.PixelHeight);
foliagePreview = new TransformedBitmap(source, new ScaleTransform(scale, scale));
// Freezing makes the preview immutable. Clearing the ready flag makes the next
// RefreshFoliagePreviews call recolour every photo from the new source.
foliagePreview.Freeze();
foliagePreviewsReady = false;
}

void RefreshFoliagePreviews() {
// Renders the previews lazily, at most once per source. FoliagePresets.Styles needs at least as
// many entries as foliagePhotos.
if (foliagePreviewsReady || foliagePreview == null) return;
for (int i = 0; i < foliagePhotos.Length; i++) foliagePhotos[i].Source = FoliagePresets.Styles[i].Apply(foliagePreview);
foliagePreviewsReady = true;
}

internal void SetTreeStyle(OrnamentStyle style) {
// Starts from StyleChoice.Original with only the material replaced. The main controls are reloaded
// too when they currently edit the tree surface, so both editors show the same style.
var choice = StyleChoice.Original; choice.Material = style;
foliageControls.Load("Tree", Color.FromRgb(63, 99, 42), choice, false);
if (Equals(target, SceneSurface.Tree)) controls.Load("Tree", Color.FromRgb(63, 99, 42), choice, false);
UpdateFoliageSelection();
}

/// <summary>
/// A preset click applies the style locally, then raises Changed and Committed in that order, so
/// listeners see a finished edit.
/// </summary>
void ChooseFoliagePreset(int index) {
SetTreeStyle(FoliagePresets.Styles[index]);
if (TreeStyleChanged != null) TreeStyleChanged(FoliagePresets.Styles[index]);
if (TreeStyleCommitted != null) TreeStyleCommitted();
}

void UpdateFoliageSelection() {
for (int i = 0; i < foliagePresets.Length; i++) {
var button = foliagePresets[i]; if (button == null) continue;
// Highlighting uses equality on the material: if no preset matches, nothing is highlighted, and if
// several presets are equal, all of them are.
bool selected = foliageControls.Value.Material.Equals(FoliagePresets.Styles[i]);
button.Background = selected ? Selected : Card;
button.BorderBrush = selected ? Pine : Edge;
AutomationProperties.SetHelpText(button, selected ? AppLanguage.T("Выбрано") : AppLanguage.T("Применить цвет хвои"));
}
}

void SetupWindowFrame() {
// Creates a 42px draggable caption strip and 6px resize borders and hides the system caption
// buttons; WrapWindowFrame provides replacement buttons.
WindowChrome.SetWindowChrome(this, new WindowChrome {
CaptionHeight = 42, ResizeBorderThickness = new Thickness(6), UseAeroCaptionButtons = false,
GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(14) });
}

UIElement WrapWindowFrame(UIElement body) {
// Two-row layout: a 48px title bar and the body below it. The logo is added only when it loaded.
var root = new Grid { Background = Paper };
root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
root.RowDefinitions.Add(new RowDefinition());
var bar = new Grid { Background = Paper };
bar.ColumnDefinitions.Add(new ColumnDefinition()); bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
var icon = new Image { Source = AppBranding.TitleLogo, Width = 24, Height = 24,
 Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,9,0) };
RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16,0,0,0), VerticalAlignment = VerticalAlignment.Center };
if (icon.Source != null) title.Children.Add(icon);
title.Children.Add(new TextBlock { Text = "Снежно", Foreground = Ink, VerticalAlignment = VerticalAlignment.Center });
bar.Children.Add(title);
var caption = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
minimizeCaption = CaptionButton(false); closeCaption = CaptionButton(true);
caption.Children.Add(minimizeCaption); caption.Children.Add(closeCaption);
Grid.SetColumn(caption, 1); bar.Children.Add(caption);
root.Children.Add(bar); Grid.SetRow(body, 1); root.Children.Add(body);
return root;
}

Button CaptionButton(bool close) {
var b = new Button { Width=40, Height=34, MinHeight=0, Margin=new Thickness(0,4,4,4), Padding=new Thickness(0), BorderThickness=new Thickness(0), Background=Brushes.Transparent, Focusable=false,
 ToolTip = close ? AppLanguage.T("Закрыть") : AppLanguage.T("Свернуть") };
AutomationProperties.SetName(b, close ? AppLanguage.T("Закрыть окно") : AppLanguage.T("Свернуть окно"));
var line = new System.Windows.Shapes.Path { Stroke=Ink, StrokeThickness=1.2, Width=10, Height=10, Stretch=Stretch.None, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center,
 Data = Geometry.Parse(close ? "M 0,0 L 10,10 M 10,0 L 0,10" : "M 0,5 L 10,5") };
b.Content = line;
// The Border is named "face" so the hover trigger can change its background by name. The close
// button turns red with a white foreground; the minimize button uses the Selected brush.
var face = new FrameworkElementFactory(typeof(Border), "face"); face.SetValue(Border.BackgroundProperty, Brushes.Transparent); face.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
var template = new ControlTemplate(typeof(Button)) { VisualTree = face };
var trigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
trigger.Setters.Add(new Setter(Border.BackgroundProperty, close ? new SolidColorBrush(Color.FromRgb(232,17,35)) : Selected, "face"));
if (close) trigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
template.Triggers.Add(trigger); b.Template = template;
// The path stroke is set directly on hover because it does not follow Foreground. Only the close
// glyph turns white, and leaving restores Ink on both buttons.
b.MouseEnter += delegate { if (close) line.Stroke = Brushes.White; }; b.MouseLeave += delegate { line.Stroke = Ink; };
b.Click += delegate { if(close) SystemCommands.CloseWindow(this); else SystemCommands.MinimizeWindow(this); };
// Without this, clicks on the button would fall into the caption area and be handled as a window
// drag.
WindowChrome.SetIsHitTestVisibleInChrome(b, true); return b;
}

bool OnPerformancePage { get { return currentSection == 3 && currentSettingsTab == 0; } }

void RememberGraphicsChange() {
// Only the first change records a baseline; after that, the pending flag returns early, so the
// baseline keeps the state from before the first edit. Every caller runs this before applying its
// new value, so the copies capture the old state.
if (restoringGraphics || syncingDesktopSnow || syncingRenderer || !OnPerformancePage || graphicsRestartPending) return;
if (tutorial != null) StopOnboarding(false, false);
graphicsBaseline = performanceSettingsState.Copy();
graphicsBaselineRenderer = currentRendererPreference;
graphicsBaselineTreeSnow = snow.IsChecked == true;
graphicsBaselineTreeShedding = snowShedding.IsChecked == true;
graphicsRestartPending = true;
RefreshRestartButton();
}

/// <summary>
/// Only these performance fields count. Changes to any other snow setting do not mark a restart as
/// pending.
/// </summary>
static bool SamePerformanceControls(DesktopSnowSettings a, DesktopSnowSettings b) {
return a.RenderFpsMode == b.RenderFpsMode && a.Density == b.Density && a.SnowLayers == b.SnowLayers
 && a.WindowSnowParticleAmount == b.WindowSnowParticleAmount && a.BallPhysicsEnabled == b.BallPhysicsEnabled
 && a.SnowmanAnimationEnabled == b.SnowmanAnimationEnabled
 && a.TreeWindEnabled == b.TreeWindEnabled && a.TreeCursorEnabled == b.TreeCursorEnabled
 && a.DecorationSwayEnabled == b.DecorationSwayEnabled && a.AdvancedLightingEnabled == b.AdvancedLightingEnabled
 && a.BranchLightingEnabled == b.BranchLightingEnabled && a.GraphicsQuality == b.GraphicsQuality
   && a.PerformanceProfile == b.PerformanceProfile;
}

void PerformanceSettingsEdited() {
if (syncingDesktopSnow) return;
// Applies the pane to a copy and compares the copy with the current state, so an edit that leaves
// these fields unchanged records nothing.
var edited = performanceSettingsState.Copy(); performancePane.ApplyTo(edited);
if (!SamePerformanceControls(performanceSettingsState, edited)) RememberGraphicsChange();
SnowSettingsEdited();
}

void PerformanceTreeSnowChanged(bool enabled) {
if (enabled != (snow.IsChecked == true)) RememberGraphicsChange();
RequestTreeSnowChange(enabled);
}

void PerformanceTreeSheddingChanged(bool enabled) {
if (enabled != (snowShedding.IsChecked == true)) RememberGraphicsChange();
RequestTreeSnowSheddingChange(enabled);
}

void PerformanceRendererChanged() {
if (syncingRenderer) return;
// Index 1 maps to gpu, 2 to cpu and anything else to auto. RestoreGraphicsBaseline uses the
// reverse mapping.
string preference = renderer.SelectedIndex == 2 ? "cpu" : renderer.SelectedIndex == 1 ? "gpu" : "auto";
if (preference == currentRendererPreference) return;
RememberGraphicsChange();
currentRendererPreference = preference;
if (RendererChanged != null) RendererChanged(preference);
}

void RefreshRestartButton() {
if (settingsRestartButton == null) return;
settingsRestartButton.Background = graphicsRestartPending ? RestartRed : Card;
settingsRestartButton.BorderBrush = graphicsRestartPending ? RestartRed : Edge;
settingsRestartButton.Foreground = graphicsRestartPending ? Brushes.White : Ink;
}

void RequestGraphicsRestart() {
// Guards against re-entry. A request made while the handler is running is ignored, and the finally
// block clears the flag even if the handler throws.
if (requestingGraphicsRestart) return;
requestingGraphicsRestart = true;
try { if (RestartRequested != null) RestartRequested(); }
finally { requestingGraphicsRestart = false; }
}

bool TryLeavePerformance() {
// Leaving is allowed only when nothing is pending or the user is not on the performance page.
// Otherwise the result is always false: even after a revert or a restart request, this navigation
// is cancelled. An open dialog also blocks a second one.
if (!graphicsRestartPending || !OnPerformancePage) return true;
if (graphicsDialogOpen) return false;
graphicsDialogOpen = true;
GraphicsRestartOutcome outcome;
try {
 var dialog = new GraphicsRestartDialog(this); dialog.ShowDialog(); outcome = dialog.Outcome;
} finally { graphicsDialogOpen = false; }
if (outcome == GraphicsRestartOutcome.Revert) RestoreGraphicsBaseline();
else if (outcome == GraphicsRestartOutcome.Restart) RequestGraphicsRestart();
return false;
}

void RestoreGraphicsBaseline() {
if (!graphicsRestartPending || graphicsBaseline == null) return;
// Prevents the changes made here from being recorded again as a new baseline through
// RememberGraphicsChange.
restoringGraphics = true;
try {
 // Copies are used so the settings and the event listeners never share the baseline object.
 var baseline = graphicsBaseline.Copy(); SetDesktopSnow(baseline);
 if (DesktopSnowChanged != null) DesktopSnowChanged(baseline.Copy());
 if ((snow.IsChecked == true) != graphicsBaselineTreeSnow) RequestTreeSnowChange(graphicsBaselineTreeSnow);
 if ((snowShedding.IsChecked == true) != graphicsBaselineTreeShedding) RequestTreeSnowSheddingChange(graphicsBaselineTreeShedding);
 if (currentRendererPreference != graphicsBaselineRenderer) {
  // Tells PerformanceRendererChanged to ignore this programmatic selection; the preference and the
  // event are then set and raised explicitly below.
  syncingRenderer = true;
  try { renderer.SelectedIndex = graphicsBaselineRenderer == "cpu" ? 2 : graphicsBaselineRenderer == "gpu" ? 1 : 0; }
  finally { syncingRenderer = false; }
  currentRendererPreference = graphicsBaselineRenderer;
  if (RendererChanged != null) RendererChanged(graphicsBaselineRenderer);
 }
 // Clearing the pending flag and the baseline lets the next edit record a fresh baseline.
 graphicsRestartPending = false; graphicsBaseline = null; RefreshRestartButton();
} finally { restoringGraphics = false; }
}

FrameworkElement BuildLanguageSettings() {
    var content = new StackPanel();
    content.Children.Add(new TextBlock { Text=AppLanguage.T("Язык / Language"), FontSize=UiMetrics.SectionTitleSize, FontWeight=FontWeights.SemiBold, Foreground=Ink });
    var language = new ComboBox {
        Margin=new Thickness(0,8,0,0), MinWidth=180, HorizontalAlignment=HorizontalAlignment.Left,
        ItemsSource=new[]{ "Как в Windows / System default", "Русский", "English" } };
    // Index 1 is Russian, 2 is English, and anything else means the system default. The same
    // mapping rolls the box back after a failed save.
    language.SelectedIndex = AppLanguage.Preference == "ru" ? 1 : AppLanguage.Preference == "en" ? 2 : 0;
    bool restoring = false;
    language.SelectionChanged += delegate {
     if (restoring) return;
        var preference = language.SelectedIndex == 1 ? "ru" : language.SelectedIndex == 2 ? "en" : "system";
        // The restart notice is shown only after the save succeeds.
        try { AppLanguage.Save(preference); RendanoMessageBox.Show(AppLanguage.T("Язык изменится после перезапуска приложения."), AppLanguage.T("Приложение СНЕЖНО"), MessageBoxButton.OK, MessageBoxImage.Information, false); }
     catch (Exception exception) {
      // Only file and access errors are handled. The box is reset to the stored preference, and
      // the restoring flag keeps that reset from saving again. Any other exception is rethrown.
      if (!(exception is IOException || exception is UnauthorizedAccessException)) throw;
      restoring = true;
      language.SelectedIndex = AppLanguage.Preference == "ru" ? 1 : AppLanguage.Preference == "en" ? 2 : 0;
      restoring = false;
      RendanoMessageBox.Show(AppLanguage.T("Не удалось сохранить настройку языка."), AppLanguage.T("Приложение СНЕЖНО"), MessageBoxButton.OK, MessageBoxImage.Warning, false);
     }
    };
    content.Children.Add(language);
    return SettingCard(content);
}

FrameworkElement BuildThemeSettings() {
    var content = new StackPanel();
    content.Children.Add(new TextBlock { Text=AppLanguage.T("Тема оформления"), FontSize=UiMetrics.SectionTitleSize, FontWeight=FontWeights.SemiBold, Foreground=Ink });
    var theme = new ComboBox {
        Margin=new Thickness(0,8,0,0), MinWidth=180, HorizontalAlignment=HorizontalAlignment.Left,
        ItemsSource=new[]{ AppLanguage.T("Как в системе"), AppLanguage.T("Светлая"), AppLanguage.T("Тёмная") } };
    // Uses the same save-and-roll-back pattern as the language picker, with light at index 1 and
    // dark at index 2, but shows no restart notice.
    theme.SelectedIndex = AppTheme.Preference == "light" ? 1 : AppTheme.Preference == "dark" ? 2 : 0;
    bool restoring = false;
    theme.SelectionChanged += delegate {
     if (restoring) return;
        var preference = theme.SelectedIndex == 1 ? "light" : theme.SelectedIndex == 2 ? "dark" : "system";
        try { AppTheme.Save(preference); }
     catch (Exception exception) {
      if (!(exception is IOException || exception is UnauthorizedAccessException)) throw;
      restoring = true;
      theme.SelectedIndex = AppTheme.Preference == "light" ? 1 : AppTheme.Preference == "dark" ? 2 : 0;
      restoring = false;
      RendanoMessageBox.Show(AppLanguage.T("Не удалось сохранить настройку темы."), AppLanguage.T("Приложение СНЕЖНО"), MessageBoxButton.OK, MessageBoxImage.Warning, false);
     }
    };
    content.Children.Add(theme);
    return SettingCard(content);
}

internal event Action<string,string> SaveTreeRequested;
internal event Action<string> LoadTreeRequested;
internal event Action<string> DeleteTreeRequested;
}}
