/*
 * Builds the whole editor window in one pass. It first allocates every control, dictionary, array
 * and timer held in fields, then sets the window's size, chrome and theme. Next it wires the page
 * tabs, footer buttons, category tabs and the lighting, snow and base controls, and finally
 * assembles the shell. Most handlers only check a public event for null and raise it, passing
 * values such as slider fractions, base ids or scale steps, so listeners decide what happens to
 * the tree. The syncingTargets and restoringLight flags let code move controls without raising
 * those events as if the user had.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace DesktopFir {
public sealed partial class EditorWindow : Window {
	/// <summary>
	/// Takes no arguments. Text is either passed through AppLanguage.T or picked between two
	/// literals by AppLanguage.IsEnglish, and it is read once here, so labels keep the language
	/// that was active when the window was created.
	/// </summary>
	public EditorWindow() {
		aboutPage = new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
		// The about page opens links through this delegate, which hands the address to
		// OpenAddress.
		OpenAboutLink=url=>OpenAddress(url);
		// accountTabs has two slots. profileNavigationLabel is translated once and stored as a
		// plain string.
		accountSection=new DockPanel();accountTabs=new Button[2];profileNavigationLabel=AppLanguage.T("Профиль");profilePage=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
		// inboxNext starts empty. The three inbox dictionaries share string keys, one per message,
		// for its data, subject text and expander.
		inboxPage=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};inboxRows=new StackPanel();inboxStatus=new TextBlock{Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,16)};inboxMore=MakeButton(AppLanguage.IsEnglish?"Load more":"Ещё письма",AppLanguage.IsEnglish?"Load older messages":"Загрузить более ранние письма");inboxMessages=new Dictionary<string,AccountLetter>();inboxSubjects=new Dictionary<string,TextBlock>();inboxExpanders=new Dictionary<string,Expander>();inboxNext="";
		// Brightness, contrast and saturation all come from BaseLevelSlider, so they share one
		// range and style. baseColorColumns starts with a single column.
		baseTiles=new Dictionary<string,Button>();baseColorColumns=new UniformGrid{Columns=1};baseColors=new StackPanel();baseRibbonColors=new StackPanel();baseColorPicker=new ColorTonePicker(AppLanguage.T("Основание"));baseRibbonPicker=new ColorTonePicker(AppLanguage.T("Ленты и банты"));baseColorTitle=new TextBlock{Margin=new Thickness(0,0,0,5),FontWeight=FontWeights.SemiBold};baseLevels=new StackPanel{Margin=new Thickness(0,8,0,0)};baseBrightness=BaseLevelSlider();baseContrast=BaseLevelSlider();baseSaturation=BaseLevelSlider();
		itemsPage=new Grid();

		// Every ScrollViewer built this way scrolls vertically when needed and disables horizontal
		// scrolling, so content is measured to the viewport width and wraps instead of scrolling
		// sideways.
		treeSettingsPage=new StackPanel{Margin=new Thickness(20)};
		treeSettingsHost=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
		decorationPage=new DockPanel();
		basePage=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
		windowGarlandPage=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
		settingsSection=new DockPanel();
		settingsHost=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
		// One slot per page label built below. The index is the page number, not the on-screen
		// position.
		pageTabs=new Button[3];
		// tabs and lastSelection have five slots, one per category tab. groups holds only three
		// catalogs, for the first three categories. lastToy has one entry per toy collection. The
		// gallery is capped at 255 pixels high inside its scroll viewer.
		galleryScroll=new ScrollViewer{MaxHeight=255,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};cards=new Dictionary<string,Button>();gallery=new UniformGrid{VerticalAlignment=VerticalAlignment.Top};hint=new TextBlock();tabs=new Button[5];groups=new string[][]{Catalog.Toys,Catalog.Strands,Catalog.Toppers};lastSelection=new string[5];lastToy=new string[Catalog.ToyCollections.Length];
		collections=new ComboBox{Margin=new Thickness(2,8,2,0),MinHeight=34};targets=new ComboBox{MinHeight=34,MinWidth=120};pick=MakeButton(AppLanguage.T("Указать на ёлке"),AppLanguage.T("Выбрать объект на ёлке"));controls=new StylePanel();templates=new Dictionary<string,StyleChoice>();
		// amount runs from 0 to 100 and starts at 100, matching the "100%" label made for it
		// later. night has the same range but starts at 0, matching its "0%" label. shadows keeps
		// Slider defaults here.
		amount=new Slider{Minimum=0,Maximum=100,Value=100,IsMoveToPointEnabled=true};lightDirection=new ComboBox();shadows=new Slider();night=new Slider{Minimum=0,Maximum=100,IsMoveToPointEnabled=true};
		// Item order is automatic, GPU, CPU. Index 0 is selected before the SelectionChanged
		// handler is attached, which agrees with currentRendererPreference starting as "auto".
		renderer=new ComboBox{ItemsSource=new[]{AppLanguage.T("Автоматически"),AppLanguage.T("Видеокарта (GPU)"),AppLanguage.T("Процессор (CPU)")},MinWidth=170};
		rendererStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new Thickness(0,8,0,0)};
		lightLevel=new TextBlock();colorOptions=new WrapPanel{Margin=new Thickness(2,3,2,3)};chosenVariants=new Dictionary<string,string>();cardPhotos=new Dictionary<string,Image>();cardTitles=new Dictionary<string,TextBlock>();cardStrands=new Dictionary<string,StrandArt>();
		bases=new ComboBox();baseSize=new TextBlock{MinWidth=44,TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
		snow=new CheckBox{Content=AppLanguage.T("Снег на ветвях"),Margin=new Thickness(3,10,2,2),ToolTip=AppLanguage.T("Снег нарастает примерно за минуту. Проведите мышью по ветке, чтобы его стряхнуть.")};
		snowShedding=new CheckBox{Content=AppLanguage.T("Осыпание снега с ёлки"),IsChecked=true,Margin=new Thickness(0,12,0,0),ToolTip=AppLanguage.T("Разрешить курсору стряхивать снег с хвои, игрушек и основания. Команда «Очистить снег с ёлки» работает отдельно.")};
		// activeGroup starts at -1, so no category counts as active until ShowGroup runs. The
		// collections handler checks for group 0 and does nothing before then. foliagePresets and
		// foliagePhotos each have five slots.
		activeGroup=-1;foliagePage=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};foliageControls=new StylePanel("foliage");foliagePresets=new Button[5];foliagePhotos=new Image[5];currentRendererPreference="auto";
		// Tree names are limited to 60 characters by the TextBox.
		libraryPage=new Grid{Margin=new Thickness(20)};libraryCollection=new Grid();savedTrees=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent,HorizontalContentAlignment=HorizontalAlignment.Stretch};treeName=new TextBox{MaxLength=60,MinHeight=34,VerticalContentAlignment=VerticalAlignment.Center};libraryStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Muted,Margin=new Thickness(0,8,0,8)};
		replaceTree=MakeButton(AppLanguage.T("Обновить"),AppLanguage.T("Обновить текущую сохранённую ёлку"));loadTree=MakeButton(AppLanguage.T("Поставить на рабочий стол"),AppLanguage.T("Загрузить выбранную ёлку"));deleteTree=MakeButton(AppLanguage.T("Удалить"),AppLanguage.T("Удалить сохранённую ёлку"));
		ownTrees=new CheckBox{Content=AppLanguage.T("Мои ёлки"),IsChecked=true,Foreground=Ink,Margin=new Thickness(0,0,16,8)};importedTrees=new CheckBox{Content=AppLanguage.T("Добавленные с рынка"),IsChecked=true,Foreground=Ink,Margin=new Thickness(0,0,0,8)};libraryViews=new Button[2];allSavedTrees=new List<TreeLibrary.Entry>();allFavoriteTrees=new List<TreeLibrary.Entry>();
		// libraryLikesDelay is created stopped with a 160 ms interval. Nothing here starts it.
		libraryShare=MakeButton(AppLanguage.IsEnglish?"Share tree":"Поделиться ёлкой",AppLanguage.IsEnglish?"Share the selected tree as a postcard":"Поделиться выбранной ёлкой в виде открытки");libraryCounts=new Dictionary<string,LikeSnapshot>();linkedTrees=new Dictionary<string,List<TreeLibrary.Entry>>();libraryLikesDelay=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(160)};
		marketPage=new Grid();marketScroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Visible,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};marketBody=new StackPanel{Margin=new Thickness(20)};marketFind=new StackPanel();publishForm=new StackPanel();marketSession=new TextBlock{Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,14)};
		marketSearch=new TextBox{MaxLength=60,MinHeight=34,VerticalContentAlignment=VerticalAlignment.Center};marketSort=new ComboBox{MinHeight=34};marketTreeColor=new ComboBox{MinHeight=34};marketExact=new CheckBox{Content=AppLanguage.T("Только эти цвета")};marketAnonymous=new CheckBox{Content=AppLanguage.T("Опубликовать анонимно"),Margin=new Thickness(0,12,0,0)};
		// Default market card width is 146. Both timers are created but not started: 320 ms for
		// search input and 400 ms for saving card size.
		marketColors=new Dictionary<string,ToggleButton>();publishColors=new Dictionary<string,ToggleButton>();networkCards=new WrapPanel();preferredMarketCardWidth=146;marketSearchDelay=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(320)};marketCardSizeSave=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};
		networkThumbnailImages=new Dictionary<string,Image>();networkThumbnailLabels=new Dictionary<string,TextBlock>();networkHeartLabels=new Dictionary<string,TextBlock>();networkHearts=new Dictionary<string,Button>();networkItems=new Dictionary<string,MarketNetworkItem>();
		networkStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Muted,Margin=new Thickness(0,12,0,12)};marketStatus=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Muted,Margin=new Thickness(0,12,0,12)};networkMore=MakeButton(AppLanguage.T("Загрузить ещё"),AppLanguage.T("Загрузить следующую страницу"));marketName=new TextBox{MaxLength=60,MinHeight=34};
		selectedSavedName=new TextBlock{TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold};selectedSavedCounts=new TextBlock{Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,8)};selectedSavedImage=new Image{Height=245,Stretch=Stretch.Uniform};publishEmptyHint=new TextBlock{Foreground=Muted,TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap};
		publishTreeColor=new ComboBox();marketBackground=new ComboBox{MinHeight=34};marketSavedTrees=new List<TreeLibrary.Entry>();marketSelectedTrees=new List<TreeLibrary.Entry>();marketDrafts=new Dictionary<string,MarketPublishRequest>();marketBatchPicker=new ComboBox{DisplayMemberPath="Name",MinHeight=34,Margin=new Thickness(0,8,0,0),Visibility=Visibility.Collapsed};
		// marketPageCursors begins with one empty cursor, standing for the first page, while
		// networkNext and networkFilterKey also start empty.
		marketAccountId="";networkNext="";networkFilterKey="";marketPager=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,16,0,0)};marketPageCursors=new List<string>{""};tutorialScrolls=new Dictionary<ScrollViewer,double>();
		// performanceStatusTimer uses the same 750 ms interval as snowStatusTimer. settingsTabs
		// has two slots.
		performanceSettingsState=new DesktopSnowSettings();performanceStatusTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(750)};settingsTabs=new Button[2];performanceSettings=new StackPanel{Margin=new Thickness(20,8,20,20)};applicationSettings=new StackPanel{Margin=new Thickness(20,8,20,20)};
		// The saved key area starts collapsed, and its text box is read-only, so the key can be
		// selected but not edited.
		licenseSummary=new TextBlock{Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)};savedKeyPanel=new StackPanel{Visibility=Visibility.Collapsed};savedKeyText=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,MinHeight=30,Margin=new Thickness(0,0,0,8),Visibility=Visibility.Collapsed};
		// sectionButtons has eight slots.
		desktopSnowPage=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};treeSection=new Grid();sectionButtons=new Button[8];
		desktopSnowEnabled=new CheckBox{HorizontalAlignment=HorizontalAlignment.Left,Content=AppLanguage.T("Снег на рабочем столе")};snowFalling=new CheckBox{Content=AppLanguage.T("Падающий снег")};snowCover=new CheckBox{Content=AppLanguage.T("Снежный покров на окнах и панели")};snowOnWindows=new CheckBox{Content=AppLanguage.T("Накапливать на окнах")};snowOnTaskbar=new CheckBox{Content=AppLanguage.T("Накапливать над панелью задач")};
		// legacyRandomAccessories is set to true here without any control bound to it.
		snowBuild=new CheckBox{HorizontalAlignment=HorizontalAlignment.Left,Content=AppLanguage.T("Режим лепки")};snowmenFollowCursor=new CheckBox{Content=AppLanguage.T("Снеговики следят за курсором"),Margin=new Thickness(0,12,0,0)};legacyRandomAccessories=true;treeWind=new CheckBox{Content=AppLanguage.T("Ветер раскачивает ветви ёлки")};
		// Wind preset buttons are keyed by their double value.
		snowMode=new ComboBox{ItemsSource=new[]{AppLanguage.T("Мягкие хлопья"),AppLanguage.T("Мелкий снег"),AppLanguage.T("Метель")}};snowDirection=new WindDirectionDial();windPresetButtons=new Dictionary<double,Button>();
		windSummary=new TextBlock{Foreground=Muted,FontSize=12,Margin=new Thickness(0,8,0,4)};windDirectionName=new TextBlock{Foreground=Ink,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)};
		snowDensity=SnowSlider();snowWind=SnowSlider();snowDepth=SnowSlider();snowFallIntensity=SnowSlider();snowFallIntensityValue=new TextBlock{Foreground=Muted,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(10,0,0,0)};
		// snowStatusTimer is created stopped at 750 ms. treeVisible starts true.
		snowStatus=new TextBlock{Foreground=Muted,FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};snowStatusTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(750)};treeVisible=true;
		windowGarlands=new CheckBox{Content=AppLanguage.T("Гирлянды на окнах")};windowGarlandsInFullscreen=new CheckBox{Content=AppLanguage.T("Показывать в полноэкранном режиме")};
		windowGarlandStyle=new ComboBox{ItemsSource=new[]{AppLanguage.T("Шарики"),AppLanguage.T("Тёплая нить"),AppLanguage.T("Ретролампы")}};windowGarlandMode=new ComboBox{ItemsSource=GarlandModes.Names};
		windowGarlandColor=new ComboBox{ItemsSource=new[]{AppLanguage.T("Разноцветные"),AppLanguage.T("Тёплый белый"),AppLanguage.T("Красный"),AppLanguage.T("Зелёный"),AppLanguage.T("Синий"),AppLanguage.T("Жёлтый"),AppLanguage.T("Фиолетовый")}};
		// Spacing snaps to ticks of 2 counted from WindowGarland.MinimumSpacing, and
		// IsMoveToPointEnabled makes a click on the track jump straight to that point.
		windowGarlandBrightness=new Slider{Minimum=0,Maximum=100,IsMoveToPointEnabled=true};windowGarlandSpacing=new Slider{Minimum=WindowGarland.MinimumSpacing,Maximum=WindowGarland.MaximumSpacing,TickFrequency=2,IsSnapToTickEnabled=true,IsMoveToPointEnabled=true};

		// MaxWidth and MaxHeight take the work area size at construction time. The window title is
		// a fixed string, not passed through AppLanguage.T.
		Title="Снежно";Icon=AppBranding.TitleLogo;Width=920;Height=800;MinWidth=840;MinHeight=590;MaxWidth=SystemParameters.WorkArea.Width;MaxHeight=SystemParameters.WorkArea.Height;
		// WindowStyle.None removes the standard caption, while ResizeMode.CanResize keeps the
		// window resizable.
		WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.CanResize;SetupWindowFrame();DisableMaximize();ShowInTaskbar=true;UseLayoutRounding=true;
		// The theme dictionary is merged before the resource references are set.
		// SetResourceReference is dynamic, so background and foreground follow later changes to
		// those keys.
		Resources.MergedDictionaries.Add(EditorTheme.Create());SetResourceReference(BackgroundProperty,"Editor.Background");SetResourceReference(ForegroundProperty,"Editor.Foreground");FontFamily=new FontFamily("Segoe UI");FontSize=13;
		// Three page labels indexed 0 to 2, laid out as three equal columns.
		var pages=new[]{AppLanguage.T("Оформление"),AppLanguage.T("Настройки"),AppLanguage.T("Мои ёлки")};var pageCells=new UniformGrid{Columns=3,Margin=new Thickness(16,12,16,8)};
		// Tabs are added in the order 0, 2, 1, so "Мои ёлки" appears between the other two.
		// pageTabs still stores each tab at its page number, and ShowPage gets that same number. A
		// null label leaves no tab and a null slot.
		foreach(var page in new[]{0,2,1}) if(pages[page]!=null){var index=page;var pageTab=MakeButton(pages[page],pages[page]);pageTab.Margin=new Thickness(2,0,2,0);pageTab.Height=35;pageTab.FontWeight=FontWeights.SemiBold;pageTab.Click+=(s,e)=>ShowPage(index);pageTabs[page]=pageTab;pageCells.Children.Add(pageTab);}

		// Left-aligned row of three Auto columns that holds the clear, undo and done buttons.
		var footerActions=new Grid{Margin=new Thickness(18,10,18,14),HorizontalAlignment=HorizontalAlignment.Left};
		footerActions.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		footerActions.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		footerActions.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		// ResetRequested, UndoRequested and DoneRequested are null-checked, so with no subscriber these buttons do nothing.
		var clear=MakeButton(AppLanguage.IsEnglish?"Clear tree":"Очистить ёлку",AppLanguage.T("Снять все украшения и сбросить оформление"));clear.HorizontalAlignment=HorizontalAlignment.Left;clear.ToolTip=AppLanguage.T("Снять украшения, подложку и снег. Сброс можно отменить.");clear.Click+=(s,e)=>{if(ResetRequested!=null)ResetRequested();};footerActions.Children.Add(WithRandomizer(clear));
		var undo=MakeButton(AppLanguage.T("Отменить"),AppLanguage.T("Отменить последнее действие"));undo.Margin=new Thickness(8,0,8,0);undo.Click+=(s,e)=>{if(UndoRequested!=null)UndoRequested();};Grid.SetColumn(undo,1);footerActions.Children.Add(undo);
		// Done is styled with the Pine background as the main action and forwards only
		// DoneRequested.
		var done=MakeButton(AppLanguage.T("Готово"),AppLanguage.T("Завершить украшение"));done.Background=Pine;done.Foreground=Brushes.White;done.BorderBrush=Pine;done.MinWidth=90;done.Click+=(s,e)=>{if(DoneRequested!=null)DoneRequested();};Grid.SetColumn(done,2);footerActions.Children.Add(done);
		// Category Tabs
		var catRow0=new UniformGrid{Columns=5,Margin=new Thickness(0,2,0,0)};var cols=new[]{AppLanguage.T("Игрушки"),AppLanguage.T("Гирлянды"),AppLanguage.T("Верхушки"),AppLanguage.T("Основание"),AppLanguage.T("Хвоя")};for(var i=0;i<tabs.Length;i++){var index=i;var tab=MakeButton(cols[i],cols[i]);tab.Margin=new Thickness(2,0,2,0);tab.Click+=(s,e)=>ShowGroup(index);tabs[i]=tab;catRow0.Children.Add(tab);}
		// SelectedIndex is set before the SelectionChanged handler is attached, so this initial
		// choice does not rebuild the gallery.
		collections.ItemsSource=new[]{AppLanguage.T("Классические"),AppLanguage.T("Советские"),AppLanguage.T("Европейские")};collections.SelectedIndex=0;collections.Margin=new Thickness(2,10,2,3);
		// Changing collection repopulates the gallery only when group 0, the toy category, is
		// active. For other categories the choice is kept silently.
		AutomationProperties.SetName(collections,AppLanguage.T("Коллекция подвесных украшений"));collections.SelectionChanged+=(s,e)=>{if(activeGroup==0)PopulateGallery();};
		// The gallery lives inside galleryScroll, which adds the height cap and vertical
		// scrolling.
		gallery.Margin=new Thickness(0,5,0,3);galleryScroll.Content=gallery;hint.TextWrapping=TextWrapping.Wrap;hint.Foreground=Muted;hint.FontSize=11.5;hint.LineHeight=16;hint.Margin=new Thickness(3,5,3,3);
		pick.Margin=new Thickness(6,0,0,0);pick.Click+=(s,e)=>{if(PickRequested!=null)PickRequested();};
		// Programmatic changes are ignored while syncingTargets is set, and so is any item that is
		// not a ComboBoxItem. TargetChanged receives the item's Tag.
		AutomationProperties.SetName(targets,AppLanguage.T("Для какого объекта изменить стиль"));targets.SelectionChanged+=(s,e)=>{var item=targets.SelectedItem as ComboBoxItem;if(!syncingTargets&&item!=null&&TargetChanged!=null)TargetChanged(item.Tag);};
		// With no specific target selected, an edit becomes the stored template for SelectedShape
		// and refreshes that shape's card. StyleChanged is raised whether or not a template was
		// updated.
		controls.Changed+=()=>{if(target==null&&SelectedShape!=null){templates[SelectedShape]=controls.Value;RefreshCard(SelectedShape);}if(StyleChanged!=null)StyleChanged();};controls.Committed+=()=>{if(StyleCommitted!=null)StyleCommitted();};

		// The night controls are added to row 2 of the grid returned by BuildLightControls: label
		// in column 0, slider in column 1, percent in column 2.
		var lights=BuildLightControls();
		var nightPercent=new TextBlock{Text="0%",Width=43,TextAlignment=TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Foreground=Muted,Margin=new Thickness(0,8,0,0)};
		var nightLabel=new TextBlock{Text=AppLanguage.T("Общее затемнение"),FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,8,8,0)};
		Grid.SetRow(nightLabel,2);lights.Children.Add(nightLabel);
		Grid.SetRow(nightPercent,2);Grid.SetColumn(nightPercent,2);lights.Children.Add(nightPercent);
		// night takes the margin shadows has at this point, so both sliders line up.
		night.ToolTip=AppLanguage.T("От дневной ёлки до ночной. Лампочки сохраняют собственный свет.");night.Margin=shadows.Margin;
		Grid.SetRow(night,2);Grid.SetColumn(night,1);lights.Children.Add(night);
		// restoringLight only silences DarknessChanged while code sets the value, and the percent
		// label still updates. The event carries a fraction, so a value of 40 is sent as 0.4.
		AutomationProperties.SetName(night,AppLanguage.T("Общее затемнение ёлки"));night.ValueChanged+=(s,e)=>{nightPercent.Text=Math.Round(night.Value)+"%";if(!restoringLight&&DarknessChanged!=null)DarknessChanged(night.Value/100);};
		// Every way a slider interaction can end raises DarknessCommitted. A mouse drag can fire both
		// PreviewMouseLeftButtonUp and LostMouseCapture, so subscribers must tolerate repeated
		// commits.
		night.LostMouseCapture+=(s,e)=>{if(DarknessCommitted!=null)DarknessCommitted();};night.PreviewMouseLeftButtonUp+=(s,e)=>{if(DarknessCommitted!=null)DarknessCommitted();};night.KeyUp+=(s,e)=>{if(DarknessCommitted!=null)DarknessCommitted();};night.LostKeyboardFocus+=(s,e)=>{if(DarknessCommitted!=null)DarknessCommitted();};
		// The lighting section goes first on the tree settings page, followed by snow and then the
		// size card.
		treeSettingsPage.Children.Add(OpenSettingSection(AppLanguage.T("Освещение ёлки"),lights));

		// The index is set before subscribing, so PerformanceRendererChanged does not run during
		// construction.
		renderer.SelectedIndex=0;renderer.SelectionChanged+=(s,e)=>PerformanceRendererChanged();
		// A star-sized label column followed by two Auto columns for the minus and plus buttons.
		var scale=new Grid();scale.ColumnDefinitions.Add(new ColumnDefinition{});
		scale.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		scale.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
		scale.Children.Add(new TextBlock{Text=AppLanguage.T("Размер ёлки"),VerticalAlignment=VerticalAlignment.Center});
		// The two buttons get 1 and 2, matching the Auto column indices, with steps of -1 and +1.
		AddScaleButton(scale,1,"−",-1,AppLanguage.T("Уменьшить ёлку"));AddScaleButton(scale,2,"+",1,AppLanguage.T("Увеличить ёлку"));
		// Click fires on user toggling but not when code sets IsChecked, so syncing the box sends
		// no request. IsChecked==true turns an indeterminate state into false.
		var snowControls=new StackPanel();snowControls.Children.Add(snow);snow.Margin=new Thickness(0,0,0,10);snow.Click+=(s,e)=>RequestTreeSnowChange(snow.IsChecked==true);
		// The same syncingTargets flag silences SnowAmountChanged while code moves the slider.
		// The fraction sent is Value/100, so 100 gives 1.0 and 35 gives 0.35. Commits come only on
		// LostMouseCapture and KeyUp.
		var snowAmountRow=new DockPanel();var snowPercent=new TextBlock{Text="100%",Width=43,TextAlignment=TextAlignment.Right};DockPanel.SetDock(snowPercent,Dock.Right);snowAmountRow.Children.Add(snowPercent);snowAmountRow.Children.Add(amount);amount.ToolTip=AppLanguage.T("Количество снега на ветвях");AutomationProperties.SetName(amount,AppLanguage.T("Количество снега на ветвях"));amount.ValueChanged+=(s,e)=>{snowPercent.Text=Math.Round(amount.Value)+"%";if(!syncingTargets&&SnowAmountChanged!=null)SnowAmountChanged(amount.Value/100);};amount.LostMouseCapture+=(s,e)=>{if(SnowAmountCommitted!=null)SnowAmountCommitted();};amount.KeyUp+=(s,e)=>{if(SnowAmountCommitted!=null)SnowAmountCommitted();};snowControls.Children.Add(snowAmountRow);snowControls.Children.Add(snowShedding);snowShedding.Click+=(s,e)=>RequestTreeSnowSheddingChange(snowShedding.IsChecked==true);
		treeSettingsPage.Children.Add(OpenSettingSection(AppLanguage.T("Снег на ёлке"),snowControls));
		treeSettingsPage.Children.Add(SettingCard(scale));
		// The base panel shows its own heading and uses tiles built from baseNames rather than the
		// hidden combo box.
		var basePanel=new StackPanel();basePanel.Children.Add(new TextBlock{Text=AppLanguage.T("Основание"),FontSize=19,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)});
		// Tile and combo labels are listed in the same order as BaseIds, since both are indexed
		// together.
		var baseNames=new[]{AppLanguage.T("Мишура"),AppLanguage.T("Подарки"),AppLanguage.T("Вязаная юбка"),AppLanguage.T("Сугроб"),AppLanguage.T("Без основания")};var baseSource=new DockPanel();
		// The loop reads baseNames by BaseIds index, so BaseIds can have at most five entries, or
		// indexing throws.
		for(var i=0;i<BaseIds.Length;i++){var item=new ComboBoxItem{Content=baseNames[i]};AutomationProperties.SetName(item,baseNames[i]);bases.Items.Add(item);}
		// SelectedIndex 0 is set before the handler is attached, so no BaseChanged fires at
		// startup. The >=0 guard skips the -1 a cleared selection produces, and any other index
		// maps to BaseIds, so index 3 sends BaseIds[3].
		bases.SelectedIndex=0;bases.ToolTip=AppLanguage.T("Подложку можно передвинуть мышью");bases.SelectionChanged+=(s,e)=>{if(BaseChanged!=null&&bases.SelectedIndex>=0)BaseChanged(BaseIds[bases.SelectedIndex]);};AutomationProperties.SetName(bases,AppLanguage.T("Основание ёлки"));
		// bases stays collapsed while still holding the selection and raising BaseChanged when its
		// index changes.
		bases.Visibility=Visibility.Collapsed;baseSource.Children.Add(bases);basePanel.Children.Add(baseSource);basePanel.Children.Add(BuildBaseTiles(baseNames));
		// Each button sends a step of ±0.05 to BaseScaleRequested. SetBaseScale(1) fills the size
		// label before anything is shown.
		var baseSizeRow=new DockPanel{Margin=new Thickness(0,12,0,0)};var baseButtons=new StackPanel{Orientation=Orientation.Horizontal};var small=MakeButton("−",AppLanguage.T("Уменьшить подложку"));var large=MakeButton("+",AppLanguage.T("Увеличить подложку"));small.Click+=(s,e)=>{if(BaseScaleRequested!=null)BaseScaleRequested(-0.05);};large.Click+=(s,e)=>{if(BaseScaleRequested!=null)BaseScaleRequested(0.05);};baseButtons.Children.Add(small);baseButtons.Children.Add(baseSize);baseButtons.Children.Add(large);var center=MakeButton(AppLanguage.T("По центру"),AppLanguage.T("Вернуть оформление под ёлку"));center.Margin=new Thickness(8,0,0,0);center.Click+=(s,e)=>{if(CenterBaseRequested!=null)CenterBaseRequested();};baseButtons.Children.Add(center);DockPanel.SetDock(baseButtons,Dock.Right);baseSizeRow.Children.Add(baseButtons);baseSizeRow.Children.Add(new TextBlock{Text=AppLanguage.T("Размер"),VerticalAlignment=VerticalAlignment.Center});basePanel.Children.Add(baseSizeRow);SetBaseScale(1);basePage.Content=new Border{Child=basePanel,Margin=new Thickness(20)};
		// The market and library pages are built before BuildShell receives the category row, page
		// tabs and footer made here. ShowPage(0) then opens the "Оформление" page and ShowGroup(0)
		// the toys category. HookDesktopSnowGeometry runs last, after the shell exists.
		BuildMarketPage();BuildLibraryPage();BuildShell(catRow0,pageCells,footerActions);ShowPage(0);ShowGroup(0);HookDesktopSnowGeometry();
	}
}
}
