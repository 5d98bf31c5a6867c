/*
 * Builds the editor window's whole layout in code and switches which parts are shown. BuildShell
 * nests the prepared pages into overlaid grids and dock panels, then adds a sidebar whose buttons
 * call ShowSection. ShowPage and ShowGroup choose the visible tree page and item group.
 * PopulateGallery and AddCard rebuild the card dictionaries keyed by family. The setters raise
 * restoringLight or syncingTargets while they write control values, so change handlers can tell
 * code-driven updates from user edits. BuildShell expects the shared fields such as collections,
 * galleryScroll, targets and the section panels to exist, and it ends by showing section 0.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DesktopFir {
public sealed partial class EditorWindow : Window {
 #region ---- left search/settings column ----

 /// <summary>
 /// Puts a semibold title 16 px above the given content and wraps both in the standard setting
 /// card.
 /// </summary>
 static FrameworkElement OpenSettingSection(string title, UIElement content) {
  return SettingCard(new StackPanel { Children = {
   new TextBlock { Text = title, FontSize = UiMetrics.SectionTitleSize, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 0, 0, 16) }, content } });
 }

 /// <summary>
 /// Shared card look: 16 px padding, a 1 px Edge border on a Card background, and
 /// UiMetrics.CardRadius corners.
 /// </summary>
 static Border SettingCard(UIElement content) {
  return new Border { Child = content, Padding = new Thickness(16), Margin = new Thickness(0, 8, 0, 16),
   Background = Card, BorderBrush = Edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(UiMetrics.CardRadius) };
 }

 /// <summary>
 /// The three arguments are typed UIElement but are cast to FrameworkElement to set margins and
 /// sizes, so passing anything else throws InvalidCastException. Each of them is parented exactly
 /// once.
 /// </summary>
 void BuildShell(UIElement groupsRow, UIElement pages, UIElement footer) {
  // Only row 2, the gallery, is star-sized, so it takes whatever height the Auto rows for
  // collections, colour options and hint leave. Rows 1 to 4 are filled below.
  var pickerSplit = new Grid { Margin = new Thickness(16) };
  for (int r = 0; r < 5; r++)
   pickerSplit.RowDefinitions.Add(new RowDefinition {
    Height = r == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

  ((FrameworkElement)groupsRow).Margin = new Thickness(0, 0, 0, 3);
  collections.Margin = new Thickness(0, 8, 0, 8);
  Grid.SetRow(collections, 1);
  pickerSplit.Children.Add(collections);

  // With no height cap, the star row alone limits the gallery scroller, so it fills the remaining
  // space and scrolls inside it.
  galleryScroll.MaxHeight = double.PositiveInfinity;
  Grid.SetRow(galleryScroll, 2);
  pickerSplit.Children.Add(galleryScroll);

  colorOptions.Margin = new Thickness(0, 9, 0, 0);
  Grid.SetRow(colorOptions, 3);
  pickerSplit.Children.Add(colorOptions);

  hint.Margin = new Thickness(2, 10, 2, 0); hint.FontSize = 11;
  Grid.SetRow(hint, 4);
  pickerSplit.Children.Add(hint);

  // Keep the small workspace usable: controls scroll instead of clipping.
  var settings = new StackPanel { Margin = new Thickness(16) };
  settings.Children.Add(new TextBlock { Text = AppLanguage.T("Оформление"), FontSize = 15,
   FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
  settings.Children.Add(targets);
  pick.Margin = new Thickness(0, 8, 0, 16); pick.Content = AppLanguage.T("Выбрать на ёлке"); settings.Children.Add(pick);
  settings.Children.Add(controls);

  // Picker column takes the remaining width; the settings column to its right is fixed at 270 px.
  itemsPage.ColumnDefinitions.Add(new ColumnDefinition());
  itemsPage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
  itemsPage.Children.Add(pickerSplit);

  // Only a left border separates the settings column. Horizontal scrolling is disabled so the
  // controls wrap to the width instead of widening.
  var settingsScroll = new Border { Child = new ScrollViewer {
   Content = settings, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
   HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, BorderBrush = Edge,
   BorderThickness = new Thickness(1, 0, 0, 0), Background = Card };
  Grid.SetColumn(settingsScroll, 1);
  itemsPage.Children.Add(settingsScroll);

  // The item, base and foliage pages are overlaid in one cell; ShowGroup collapses all but the
  // active one.
  var tabbedToyPage = new Grid();
  tabbedToyPage.Children.Add(itemsPage);
  tabbedToyPage.Children.Add(basePage);
  tabbedToyPage.Children.Add(BuildFoliagePage());
  ((FrameworkElement)groupsRow).Margin = new Thickness(16, 12, 16, 4);
  // The margin set on groupsRow earlier is overwritten just above, and the row ends up docked at
  // the top of decorationPage, not in pickerSplit.
  DockPanel.SetDock(groupsRow, Dock.Top);
  decorationPage.Children.Add(groupsRow);
  var rightClickHint = new TextBlock { Text = AppLanguage.T("Чтобы снять украшение с ёлки, щёлкните по нему правой кнопкой мыши."),
   Foreground = Muted, FontSize = 12, Margin = new Thickness(20, 3, 16, 2), TextWrapping = TextWrapping.Wrap };
  DockPanel.SetDock(rightClickHint, Dock.Top);
  decorationPage.Children.Add(rightClickHint);
  decorationPage.Children.Add(tabbedToyPage);
  treeSettingsHost.Content = treeSettingsPage;

  // Overlays the three tree pages that ShowPage toggles by Visibility: decorate, tree settings and
  // library.
  var tabbedWork = new Grid();
  tabbedWork.Children.Add(decorationPage); tabbedWork.Children.Add(treeSettingsHost); tabbedWork.Children.Add(libraryPage);
  // Top and bottom docked children are added first, so the bordered tabbedWork added last fills
  // the remaining space.
  var split = new DockPanel();
  ((FrameworkElement)pages).Width = 420;
  ((FrameworkElement)pages).Margin = new Thickness(20, 16, 20, 16);
  ((FrameworkElement)pages).HorizontalAlignment = HorizontalAlignment.Left;
  DockPanel.SetDock(pages, Dock.Top);
  split.Children.Add(pages);
  ((FrameworkElement)footer).Margin = new Thickness(20, 16, 20, 20);
  DockPanel.SetDock(footer, Dock.Bottom);
  split.Children.Add(footer);
  split.Children.Add(new Border { Child = tabbedWork, Background = Card, BorderBrush = Edge,
   BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(UiMetrics.CardRadius), Margin = new Thickness(20, 0, 20, 0) });
  treeSection.Children.Add(split);
  BuildDesktopSnowPage();
  windowGarlandPage.Content = BuildWindowGarlandSettings();
  BuildSettingsTabs();
  var closeSettings = MakeButton(AppLanguage.T("Готово"), AppLanguage.T("Закрыть настройки")); closeSettings.HorizontalAlignment = HorizontalAlignment.Left;
  closeSettings.Margin = new Thickness(20, 8, 20, 20); closeSettings.MinWidth = 90;
  closeSettings.Background = Pine; closeSettings.Foreground = Brushes.White; closeSettings.BorderBrush = Pine;
  closeSettings.Click += delegate {
   // If TryLeavePerformance returns false, DoneRequested is not raised and settings stay open.
   if (TryLeavePerformance() && DoneRequested != null) DoneRequested();
  };
  // Docked at the bottom before settingsHost is added, so settingsHost, as the last child, fills
  // the space above the button.
  DockPanel.SetDock(closeSettings, Dock.Bottom);
  settingsSection.Children.Add(closeSettings);
  settingsSection.Children.Add(settingsHost);
  BuildAboutPage();
  // Every top-level section shares one grid cell; ShowSection decides which is visible.
  var sections = new Grid();
  sections.Children.Add(treeSection); sections.Children.Add(desktopSnowPage);
  sections.Children.Add(windowGarlandPage); sections.Children.Add(settingsSection); sections.Children.Add(aboutPage);
  marketPage.Margin = new Thickness(20, 16, 20, 20); sections.Children.Add(marketPage);
  // Fixed 150 px sidebar column, and the content sections take the rest.
  var root = new Grid { Background = Paper };
  root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
  root.ColumnDefinitions.Add(new ColumnDefinition());
  var sidebar = new StackPanel { Margin = new Thickness(8, 20, 8, 0) };
  // Must run before accountSection is added to sections, since it builds that page.
  BuildAccountPages();
  sections.Children.Add(accountSection);
  // Titles are indexed by section number: 0 tree, 1 snow, 2 window garlands, 3 settings, 4 market,
  // 5 about, 6 profile, 7 mail. The order array gives the sidebar sequence and omits 7, so mail
  // gets no button here.
  var titles = new[] { AppLanguage.T("Ёлка"), AppLanguage.T("Снег"), AppLanguage.T("Гирлянды окон"), AppLanguage.T("Настройки"),
   AppLanguage.T("Ёлочный рынок"), AppLanguage.IsEnglish ? "About us" : "О нас", AppLanguage.T("Профиль"), AppLanguage.IsEnglish ? "Mail" : "Почта" };
  // Resulting sidebar: Profile, a divider, Tree, Snow, Garlands, Market, Settings, the modes
  // button, About.
  var order = new[] { 6, 0, 1, 2, 4, 3, 5 };
  for (int i = 0; i < order.Length; i++) {
   // Declared inside the loop, so each click delegate captures its own section number rather than
   // the final loop value.
   var buttonIndex = order[i];
   var b = MakeButton(titles[buttonIndex], titles[buttonIndex]); b.Height = 45; b.Margin = new Thickness(0, 0, 0, 6);
   b.BorderThickness = new Thickness(0); b.FontWeight = FontWeights.SemiBold;
   // sectionButtons is indexed by section number, not by sidebar position, so Profile lands in
   // slot 6 although it is drawn first.
   b.Click += delegate { ShowSection(buttonIndex); }; sectionButtons[buttonIndex] = b; sidebar.Children.Add(b);
   if (buttonIndex == 3) AddModesButton(sidebar, TryLeavePerformance);
   if (buttonIndex == 6) sidebar.Children.Add(new Border { Height = 1, Background = Edge, Margin = new Thickness(8, 8, 8, 16) });
  }
  // Called only after the sidebar buttons exist.
  UpdateAccountBadges();
  root.Children.Add(new Border { Child = sidebar, BorderBrush = Edge, BorderThickness = new Thickness(0, 0, 1, 0) });
  Grid.SetColumn(sections, 1); root.Children.Add(sections);
  Content = WrapWindowFrame(root);
  ShowSection(0);
 }

 /// <summary>
 /// Accepts 0, 1 or 2; any other value hides all three pages and unhighlights every tab. Tabs are
 /// null-checked because pageTabs may not be filled yet.
 /// </summary>
 void ShowPage(int page) {
  currentTreePage = page;
  decorationPage.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
  treeSettingsHost.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
  libraryPage.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
  for (int i = 0; i < 3; i++) if (pageTabs[i] != null) {
   pageTabs[i].Background = i == page ? Card : Brushes.Transparent;
   pageTabs[i].Foreground = i == page ? Ink : Muted;
   pageTabs[i].BorderBrush = i == page ? Edge : Brushes.Transparent;
  }
 }

 #endregion

 #region ---- other pages ----

 /// <summary>
 /// An unknown id gives IndexOf -1, and Math.Max turns that into 0, so the first base is selected.
 /// </summary>
 public void SetBase(string id) {
  bases.SelectedIndex = Math.Max(0, Array.IndexOf(BaseIds, id));
  UpdateBaseTiles();
 }
 /// <summary>
 /// The pane always receives both snow flags, so the current shedding state is passed along with
 /// the new snow value.
 /// </summary>
 public void SetSnow(bool enabled) {
  snow.IsChecked = enabled;
  if (performancePane != null) performancePane.SetTreeSnow(enabled, snowShedding.IsChecked == true);
 }
 internal void SetSnowShedding(bool enabled) {
  snowShedding.IsChecked = enabled;
  if (performancePane != null) performancePane.SetTreeSnow(snow.IsChecked == true, enabled);
 }
 /// <summary>
 /// Request* variants update the UI and then raise the public event. The plain setters raise
 /// nothing, for state that arrives from outside.
 /// </summary>
 void RequestTreeSnowChange(bool enabled) {
  SetSnow(enabled);
  if (SnowChanged != null) SnowChanged(enabled);
 }
 void RequestTreeSnowSheddingChange(bool enabled) {
  SetSnowShedding(enabled);
  if (SnowSheddingChanged != null) SnowSheddingChanged(enabled);
 }
 /// <summary>
 /// Converts a 0..1 fraction to the 0..100 slider scale, e.g. 0.35 becomes 35. The flag is cleared
 /// in finally even if the assignment throws.
 /// </summary>
 internal void SetDarkness(double value) {
  restoringLight = true;
  try { night.Value = value * 100; }
  finally { restoringLight = false; }
 }
 /// <summary>
 /// Same 0..1 to 0..100 scaling as SetDarkness, but it raises syncingTargets while the slider
 /// moves.
 /// </summary>
 internal void SetAmount(double value) {
  syncingTargets = true;
  try { amount.Value = value * 100; }
  finally { syncingTargets = false; }
 }

 #endregion

 #region ---- picker and placement ----

 /// <summary>
 /// Photos are keyed by family and strand art by id, so only whichever card exists for the id is
 /// repainted. If neither exists, nothing changes.
 /// </summary>
 void RefreshCard(string id) {
  var family = Catalog.FamilyOf(id);
  var template = TemplateFor(id);
  Image image; if (cardPhotos.TryGetValue(family, out image))
   image.Source = template.Material.Apply(Catalog.Picture(id), id);
  StrandArt artwork; if (cardStrands.TryGetValue(id, out artwork)) {
   if (Catalog.IsLightStrand(id)) artwork.SetLampStyle(template.Glow, Catalog.ColorOf(id));
   artwork.SetStyle(template.Material); artwork.SetLightMode(template.Mode);
  }
 }
 /// <summary>
 /// Falls back to the family id itself when no variant has been chosen for it.
 /// </summary>
 string SelectedVariant(string family) {
  string id; return chosenVariants.TryGetValue(family, out id) ? id : family;
 }
 /// <summary>
 /// Old swatches are cleared first. The row stays hidden when the shape has no variants or when an
 /// existing target is being inspected.
 /// </summary>
 void ShowColors(string id) {
  var choices = Catalog.VariantsOf(id);
  colorOptions.Children.Clear();
  colorOptions.Visibility = choices != null && target == null ? Visibility.Visible : Visibility.Collapsed;
  if (choices == null || target != null) return;
  colorOptions.Children.Add(new TextBlock { Text = AppLanguage.T("Стекло"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
  foreach (var choice in choices) {
   var swatch = new ColorSwatch(Catalog.ColorOf(choice), Catalog.Name(choice)) { IsChosen = choice == id };
   // Picking a swatch drops any custom tint, stores the template under the variant id, selects
   // that variant, and notifies StyleChanged.
   swatch.Click += delegate {
    var style = TemplateFor(choice);
    style.Material.Tint = null; templates[choice] = style;
    SelectItem(choice); if (StyleChanged != null) StyleChanged();
   };
   colorOptions.Children.Add(swatch);
  }
 }

 /// <summary>
 /// Three columns: an Auto label, a star-sized slider and an Auto percentage. The direction box
 /// spans columns 1 and 2 of row 0.
 /// </summary>
 Grid BuildLightControls() {
  var grid = new Grid { Margin = new Thickness(2, 0, 2, 10) };
  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
  grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
  grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
  grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

  var lightLabel = new TextBlock { Text = AppLanguage.T("Направление света"), FontWeight = FontWeights.SemiBold,
   VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
  grid.Children.Add(lightLabel);

  // Item positions must match LightIds, because SetLight and the selection map between them by
  // index.
  lightDirection.ItemsSource = new[] { AppLanguage.T("Слева"), AppLanguage.T("Сверху"), AppLanguage.T("Спереди"), AppLanguage.T("Справа") };
  lightDirection.MinWidth = 92; lightDirection.HorizontalAlignment = HorizontalAlignment.Right;
  lightDirection.MinHeight = 34; lightDirection.VerticalContentAlignment = VerticalAlignment.Center;
  lightDirection.ToolTip = AppLanguage.T("Направление света");
  System.Windows.Automation.AutomationProperties.SetName(lightDirection, AppLanguage.T("Направление света"));
  Grid.SetColumn(lightDirection, 1); Grid.SetColumnSpan(lightDirection, 2); grid.Children.Add(lightDirection);

  var shadowLabel = new TextBlock { Text = AppLanguage.T("Глубина теней"), FontWeight = FontWeights.SemiBold,
   VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 8, 0) };
  Grid.SetRow(shadowLabel, 1); grid.Children.Add(shadowLabel);

  shadows.Minimum = 0; shadows.Maximum = 100; shadows.SmallChange = 1; shadows.LargeChange = 10;
  shadows.IsMoveToPointEnabled = true; shadows.VerticalAlignment = VerticalAlignment.Center;
  shadows.Margin = new Thickness(4, 8, 7, 0); shadows.ToolTip = AppLanguage.T("Насколько темна теневая сторона");
  System.Windows.Automation.AutomationProperties.SetName(shadows, AppLanguage.T("Глубина теней"));
  Grid.SetColumn(shadows, 1); Grid.SetRow(shadows, 1); grid.Children.Add(shadows);
  lightLevel.Width = 43; lightLevel.TextAlignment = TextAlignment.Right;
  lightLevel.VerticalAlignment = VerticalAlignment.Center; lightLevel.Foreground = Muted;
  lightLevel.Margin = new Thickness(0, 8, 0, 0);
  Grid.SetColumn(lightLevel, 2); Grid.SetRow(lightLevel, 1); grid.Children.Add(lightLevel);

  // Handlers are attached before the SetLight call below. That call moves shadows to 50, so
  // lightLevel shows "50%", while restoringLight stops LightChanged from firing.
  lightDirection.SelectionChanged += delegate { OnLightChanged(); };
  shadows.ValueChanged += delegate { OnLightChanged(); };
  SetLight("left", 0.5);
  return grid;
 }
 /// <summary>
 /// An unknown direction selects item 0. A NaN depth gives 45, and other depths are scaled and
 /// clamped: 0.5 gives 50, 1.3 gives 100, -0.2 gives 0.
 /// </summary>
 public void SetLight(string direction, double shadowDepth) {
  restoringLight = true;
  try {
   lightDirection.SelectedIndex = Math.Max(0, Array.IndexOf(LightIds, direction));
   shadows.Value = double.IsNaN(shadowDepth) ? 45 : Math.Max(0, Math.Min(100, shadowDepth * 100));
  } finally { restoringLight = false; }
 }
 /// <summary>
 /// Rounds to the nearest whole percent, e.g. 47.6 shows "48%". The event is suppressed while
 /// values are being restored from code.
 /// </summary>
 void OnLightChanged() {
  lightLevel.Text = Math.Round(shadows.Value) + "%";
  if (!restoringLight && LightChanged != null) LightChanged();
 }
 /// <summary>
 /// waitingForEnd wins first. Then group 1 picks between light-strand and plain-strand text, group
 /// 2 gets topper text, and other groups get toy text depending on whether the shape has colour
 /// variants.
 /// </summary>
 public void SetPlacementHint(bool waitingForEnd) {
  hint.Text = waitingForEnd
   ? AppLanguage.T("ЛКМ — следующий изгиб. ПКМ или Esc — закончить. Ctrl+Z — убрать последний пролёт.")
   : activeGroup == 1 ? (Catalog.IsLightStrand(SelectedShape)
    ? AppLanguage.T("Для новой гирлянды укажите точки на ветвях. ПКМ завершает линию. Чтобы изменить готовую, выберите её в списке или укажите на ёлке.")
    : AppLanguage.T("Поставьте начало и щёлкайте по ветвям, чтобы проложить гирлянду. ПКМ завершает линию. Щелчок по готовой гирлянде меняет глубину.")) :
   activeGroup == 2 ? AppLanguage.T("Перетащите верхушку из этого окна на ёлку. Щелчок по установленной верхушке включает или выключает её свет.")
    : Catalog.VariantsOf(SelectedShape) != null
     ? AppLanguage.T("Перетащите игрушку на ёлку. Щелчок выбирает игрушку и меняет глубину. Ctrl+щелчок переносит текущий стиль.")
     : AppLanguage.T("Перетащите игрушку на ёлку. Щёлкайте по ней, чтобы менять глубину.");
  // The Alt-click tooltip is shown only when not drawing a strand and not in the topper group.
  if (!waitingForEnd && activeGroup != 2)
   hint.ToolTip = AppLanguage.T("Alt+щелчок достаёт самое дальнее украшение под курсором.");
  else hint.ToolTip = null;
 }

 /// <summary>
 /// Re-selecting the active group returns early without rebuilding. Otherwise any pending drag is
 /// dropped and the tabs are restyled.
 /// </summary>
 void ShowGroup(int group) {
  if (activeGroup == group) return;
  activeGroup = group; dragSource = null;
  for (int i = 0; i < tabs.Length; i++) {
   bool on = group == i;
   tabs[i].Background = on ? Card : Brushes.Transparent;
   tabs[i].BorderBrush = on ? Edge : Brushes.Transparent;
   tabs[i].Foreground = on ? Ink : Muted;
  }
  // Groups 0 to 2 share itemsPage, and only group 0 shows the collection picker. Group 3 is the
  // base page and group 4 the foliage page, each refreshed instead of the gallery.
  collections.Visibility = group == 0 ? Visibility.Visible : Visibility.Collapsed;
  itemsPage.Visibility = group >= 3 ? Visibility.Collapsed : Visibility.Visible;
  basePage.Visibility = group == 3 ? Visibility.Visible : Visibility.Collapsed;
  foliagePage.Visibility = group == 4 ? Visibility.Visible : Visibility.Collapsed;
  if (group == 3) UpdateBaseTiles();
  else if (group == 4) RefreshFoliagePreviews();
  else PopulateGallery();
 }

 /// <summary>
 /// A collection index of -1 is treated as 0. Group 0 reads families from the selected toy
 /// collection; other groups read groups[group].
 /// </summary>
 void PopulateGallery() {
  int group = activeGroup, sub = Math.Max(0, collections.SelectedIndex);
  string[] families = group == 0 ? Catalog.ToyCollections[sub] : groups[group];
  // Every card dictionary is cleared before rebuilding, because AddCard uses Add and would throw
  // on keys left from the previous group.
  cards.Clear(); cardPhotos.Clear(); cardTitles.Clear(); cardStrands.Clear(); gallery.Children.Clear();
  gallery.Columns = group == 1 ? 3 : 4;
  foreach (var family in families) AddCard(family);
  // Restores the last selection for the collection or group. Without one it falls back to
  // families[0], so families must not be empty.
  string id = group == 0 ? lastToy[sub] : lastSelection[group];
  if (id == null) id = families[0];
  SelectItem(id);
 }

 /// <summary>
 /// Decorations are numbered per shape in list order, e.g. two of the same shape become "Name · 1"
 /// and "Name · 2".
 /// </summary>
 internal void ShowTargets(IEnumerable<Decoration> decorations, object selected, bool hasBase) {
  syncingTargets = true;
  try {
  targets.Items.Clear();
  targets.Items.Add(new ComboBoxItem { Content = AppLanguage.T("Новое украшение") });
  targets.Items.Add(new ComboBoxItem { Content = AppLanguage.T("Хвоя ёлки"), Tag = SceneSurface.Tree });
  if (hasBase) targets.Items.Add(new ComboBoxItem { Content = AppLanguage.T("Основание"), Tag = SceneSurface.Base });
  var order = new Dictionary<string, int>();
  int n;
  foreach (var item in decorations) {
   order.TryGetValue(item.Shape, out n);
   order[item.Shape] = n = n + 1;
   targets.Items.Add(new ComboBoxItem { Content = Catalog.Name(item.Shape) + " · " + n, Tag = item });
  }
  // The search starts at 1, so item 0, the new-decoration entry, stays selected when nothing
  // matches. A decoration also matches when it shares a non-null Chain with the selected one.
  int selectedIndex = 0;
  for (int i = 1; i < targets.Items.Count; i++) {
   object option = ((ComboBoxItem)targets.Items[i]).Tag;
   var decorationOption = option as Decoration;
   var selectedDecoration = selected as Decoration;
   if (Object.Equals(option, selected) || (decorationOption != null && selectedDecoration != null &&
      decorationOption.Chain != null && decorationOption.Chain == selectedDecoration.Chain)) { selectedIndex = i; break; }
  }
  targets.SelectedIndex = selectedIndex;
  } finally { syncingTargets = false; }
 }
 /// <summary>
 /// Any selection switches to the decorate page, and the tree surface opens the foliage group. The
 /// id is the decoration's shape, SelectedShape when nothing is selected, or otherwise the object's
 /// ToString.
 /// </summary>
 internal void Inspect(object selected, StyleChoice choice, Color natural) {
  target = selected; if (selected != null) ShowPage(0);
  if (Object.Equals(selected, SceneSurface.Tree)) ShowGroup(4);
  var decoration = selected as Decoration; var id = decoration != null ? decoration.Shape : selected == null ? SelectedShape : selected.ToString();
  if (id == null) return;
  // The last argument is true for light strands and toppers. ShowColors then hides the swatches
  // whenever a target is set.
  controls.Load(id, natural, choice, Catalog.IsLightStrand(id) || Catalog.IsTopper(id));
  ShowColors(SelectedShape);
  if (selected != null) hint.Text = AppLanguage.T("Настройки применяются к выбранному объекту. Для нового украшения нажмите на карточку.");
  else SetPlacementHint(false);
 }
 internal void PromptPick() {
  hint.Text = AppLanguage.T("Щёлкните по украшению, гирлянде, подложке или самой хвое. Esc отменяет выбор.");
 }

 /// <summary>
 /// The card is keyed by family id, but its picture and title use the chosen variant. Strand tiles
 /// are shorter, at 68 px versus 92, and draw the family id.
 /// </summary>
 void AddCard(string id) {
  string displayId = SelectedVariant(id);
  var title = Catalog.Name(displayId);
  bool strand = Catalog.IsStrand(id);
  var tile = new Border { Margin = new Thickness(2, 2, 2, 0), CornerRadius = new CornerRadius(12),
   Height = strand ? 68 : 92, Background = Cabinet, Padding = new Thickness(4) };
  if (strand) {
   var strandArt = new StrandArt(id, Catalog.ColorOf(id), new Point(5, 9), new Point(137, 9)) { Width = 142, Height = 42, DetailScale = .84 };
   if (Catalog.IsLightStrand(id)) strandArt.SetLampStyle(TemplateFor(id).Glow, Catalog.ColorOf(id));
   strandArt.SetStyle(TemplateFor(id).Material); strandArt.SetLightMode(TemplateFor(id).Mode); cardStrands.Add(id, strandArt);
   tile.Child = new Viewbox { Child = strandArt, Stretch = Stretch.Uniform };
  } else {
   var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(2, 1, 2, 1),
    Source = TemplateFor(displayId).Material.Apply(Catalog.Picture(displayId), displayId) };
   RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
   tile.Child = image; cardPhotos.Add(id, image);
  }
  var stack = new StackPanel(); stack.Children.Add(tile);
  var caption = new TextBlock { Text = title, FontSize = 11.5, LineHeight = 14, Height = 30,
   Margin = new Thickness(3, 4, 3, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
   TextTrimming = TextTrimming.CharacterEllipsis };
  stack.Children.Add(caption); cardTitles.Add(id, caption);
  var b = MakeButton(stack, title);
  b.Tag = id; b.Padding = new Thickness(0); b.Margin = new Thickness(2, 2, 2, 3);
  b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
  b.ToolTip = title + AppLanguage.T(" · перетащить на ёлку");
  // SelectedVariant is evaluated at click time, so the card selects whichever variant is current
  // then.
  b.Click += delegate { SelectItem(SelectedVariant(id)); };
  b.PreviewMouseLeftButtonDown += BeginDrag;
  b.PreviewMouseMove += TryDrag;
  // Releasing the button clears dragSource, so a plain click does not leave a drag armed.
  b.PreviewMouseLeftButtonUp += delegate { dragSource = null; };
  cards.Add(id, b); gallery.Children.Add(b);
 }
 #endregion
}}
