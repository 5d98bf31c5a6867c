using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DesktopFir {
public sealed partial class EditorWindow : Window {
	// Set by FirWindow: status texts, the saved key, like counts; OpenAboutLink by the constructor.
	internal Func<string> DesktopSnowStatus, PerformanceStatus, ReadSavedLicenseKey; internal Func<string, Task<int?>> LoadLibraryLikeCount; internal Action<string> OpenAboutLink;
	// Backing fields of the events with their own add and remove.
	Action profileRequested, randomizeRequested, shareCardRequested, marketAccountRequested; Action<string> libraryShareRequested, loadFavoriteTreeRequested, removeFavoriteTreeRequested; Action<NetworkMarketFilter> networkRefreshRequested; Action<MarketPublishRequest> networkPublishRequested;

	/// <summary>
	/// BuildAboutPage ties the about page's minimum height to aboutPage's ActualHeight, so
	/// aboutPage must exist before it runs.
	/// </summary>
	ScrollViewer aboutPage, basePage, desktopSnowPage, foliagePage, galleryScroll, inboxPage, marketScroll, profilePage, settingsHost, treeSettingsHost, windowGarlandPage;
	DockPanel accountSection, decorationPage, settingsSection; Grid itemsPage, libraryCollection, libraryPage, marketPage, treeSection, tutorialRoot, librarySaveRow;
	StackPanel applicationSettings, baseColors, baseLevels, baseRibbonColors, inboxRows, marketBody, marketFind, performanceSettings, publishForm, savedKeyPanel, treeSettingsPage;
	WrapPanel colorOptions, marketPager, networkCards, libraryFilters; UniformGrid baseColorColumns, gallery;
	Button customWindButton, deleteTree, inboxMore, libraryShare, loadTree, marketFindTab, marketProfileButton, marketShareTab, modesButton, networkMore, pick, publishButton, replaceTree, savedKeyToggle, settingsRestartButton, dragSource, closeCaption, minimizeCaption;
	/// <summary>
	/// accountTabs: 0 is profile, 1 is mail. sectionButtons[6] is the profile navigation button
	/// that shows the nickname and badge.
	/// </summary>
	Button[] accountTabs, foliagePresets, libraryViews, pageTabs, sectionButtons, settingsTabs, tabs;
	TextBlock baseColorTitle, baseSize, hint, inboxStatus, libraryStatus, licenseSummary, lightLevel, marketSession, marketStatus, networkStatus, publishEmptyHint, rendererStatus, selectedSavedCounts, selectedSavedName, snowFallIntensityValue, snowStatus, windDirectionName, windSummary;
	TextBox marketName, marketSearch, savedKeyText, treeName; ListBox savedTrees; Image selectedSavedImage; Image[] foliagePhotos;
	ComboBox bases, collections, lightDirection, marketBackground, marketBatchPicker, marketSort, marketTreeColor, publishTreeColor, renderer, snowMode, targets, windowGarlandColor, windowGarlandMode, windowGarlandStyle;
	CheckBox desktopSnowEnabled, importedTrees, marketAnonymous, marketExact, ownTrees, snow, snowBuild, snowCover, snowFalling, snowOnTaskbar, snowOnWindows, snowShedding, snowmenFollowCursor, treeWind, windowGarlands, windowGarlandsInFullscreen;
	Slider amount, baseBrightness, baseContrast, baseSaturation, night, shadows, snowDensity, snowDepth, snowFallIntensity, snowWind, windowGarlandBrightness, windowGarlandSpacing;
	DispatcherTimer libraryLikesDelay, marketCardSizeSave, marketSearchDelay, performanceStatusTimer, snowStatusTimer;
	ColorTonePicker baseColorPicker, baseRibbonPicker; StylePanel controls, foliageControls; PerformancePane performancePane; TutorialOverlay tutorial; SettingsFoldout windCustom; WindDirectionDial snowDirection;
	DesktopSnowSettings performanceSettingsState, graphicsBaseline; OrnamentStyle baseMaterial; Color? baseTint, baseRibbonTint; BitmapSource foliagePreview, publishTreePicture;
	TreeLibrary.Entry marketSelectedTree, publishTreePictureEntry; object target, tutorialReturnTarget; IInputElement tutorialReturnFocus; Point dragStart; EditorRect captionStart; Desktop.PixelPoint captionGrab;
	Dictionary<string, Button> baseTiles, cards, networkHearts; Dictionary<string, Image> cardPhotos, networkThumbnailImages; Dictionary<string, StrandArt> cardStrands; Dictionary<string, string> chosenVariants;
	/// <summary>
	/// inboxSubjects, inboxExpanders and inboxMessages are keyed by letter id and cleared together
	/// in ClearInbox.
	/// </summary>
	Dictionary<string, TextBlock> cardTitles, inboxSubjects, networkHeartLabels, networkThumbnailLabels; Dictionary<string, Expander> inboxExpanders; Dictionary<string, AccountLetter> inboxMessages;
	Dictionary<string, LikeSnapshot> libraryCounts; Dictionary<string, List<TreeLibrary.Entry>> linkedTrees; Dictionary<string, ToggleButton> marketColors, publishColors; Dictionary<string, MarketPublishRequest> marketDrafts;
	Dictionary<string, MarketNetworkItem> networkItems; Dictionary<string, StyleChoice> templates; Dictionary<ScrollViewer, double> tutorialScrolls; Dictionary<double, Button> windPresetButtons;
	List<TreeLibrary.Entry> allFavoriteTrees, allSavedTrees, marketSavedTrees, marketSelectedTrees; List<string> marketPageCursors; string[][] groups; string[] lastSelection, lastToy;
	/// <summary>
	/// inboxNext is "" when no further inbox page exists, never null. profileNavigationLabel falls
	/// back to the profile label when there is no nickname.
	/// </summary>
	string currentRendererPreference, graphicsBaselineRenderer, inboxNext, marketAccountId, networkFilterKey, networkNext, profileNavigationLabel, publishPictureColor, activeTree, tutorialReturnShape;
	/// <summary>
	/// inboxUnread is written only through SetInboxUnread, so it is never negative.
	/// </summary>
	int activeGroup, currentSection, currentSettingsTab, currentTreePage, inboxUnread, legacyHat, legacyScarf, legacyScarfStyle, libraryCountSession, libraryView, libraryViewportRevision, marketPageIndex, marketRequestSerial, networkThumbnailGeneration;
	int tutorialReturnGroup, tutorialReturnLibrary, tutorialReturnPage, tutorialReturnSection, tutorialReturnSettings, tutorialStep; double preferredMarketCardWidth;
	/// <summary>
	/// inboxLoggedIn gates RequestInbox: when false, the profile section opens instead of a request
	/// being raised.
	/// </summary>
	bool captionPressed, foliagePreviewsReady, graphicsDialogOpen, graphicsRestartPending, inboxLoggedIn, legacyRandomAccessories, libraryCountsLoading, loadingMarketDraft, marketLoggedIn, nativeMoveActive, nativeMoveDpiChanged, nativeMoveIntent;
	bool preparingPublishPreview, requestingGraphicsRestart, resettingMarketFilters, restoringGraphics, restoringLight, showFavoriteTrees, syncingBaseLevels, syncingDesktopSnow, syncingRenderer, syncingTargets, treeVisible, tutorialNavigating, tutorialReturnShare, graphicsBaselineTreeShedding, graphicsBaselineTreeSnow;

	// Win32 for the editor's frame: style bits, moves and the caption drag (EditorWindow.WindowMessages.cs).
	[DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr hwnd, int index);
	/// <summary>
	/// The W entry points are the Unicode forms. Style bits fit in 32 bits, so the int form of the
	/// call serves for them.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);
	/// <summary>
	/// flags is a combination of SWP_ bits that picks which of position, size and z-order the call
	/// applies.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);
	/// <summary>
	/// Named for this window's use. EditorRect must match the Win32 RECT layout: four ints, left,
	/// top, right and bottom.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetWindowRect")] static extern bool GetEditorRect(IntPtr hwnd, out EditorRect rect);
	/// <summary>
	/// The x coordinate is in the low 16 bits and y in the high 16 bits, both signed. For example,
	/// 0xFFF60064 gives x 100 and y -10 on a monitor above the primary one.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetMessagePos")] static extern uint GetMessagePos();
	/// <summary>
	/// PixelPoint goes by value as a Win32 POINT of two ints. flags picks what is returned when the
	/// point lies on no monitor.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "MonitorFromPoint")] static extern IntPtr MonitorFromPoint(Desktop.PixelPoint point, uint flags);
	/// <summary>
	/// 96 is 100% scaling; 144 is 150%.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] static extern uint GetEditorWindowDpi(IntPtr hwnd);
	[DllImport("user32.dll", EntryPoint = "DefWindowProcW")] static extern IntPtr EditorDefWindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
}
}
