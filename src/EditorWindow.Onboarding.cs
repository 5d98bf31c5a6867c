/*
 * Drives the editor's tree-market pager, its profile and mode shortcuts, a guided onboarding tour,
 * and the settings tabs with the performance page. Market requests carry a page index and a rising
 * serial number, and ApplyNetworkPage uses them to drop stale replies and to keep a list of page
 * cursors. StartOnboarding saves the current navigation, selection, focus and scroll offsets. It
 * then lays an overlay over the root grid, and PresentTutorial moves the editor through nine
 * steps. StopOnboarding removes the overlay, unhooks the window handlers, restores what was saved
 * and reports whether the tour was finished. The performance page wraps a PerformancePane whose
 * status timer runs only while the pane and the window are both visible.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopFir {
    public sealed partial class EditorWindow : Window {
        /// <summary>
        /// Drops every record kept for a market tree id from the five lookups, then removes its
        /// cards. A card matches when its Tag string equals the id, so duplicate cards for one id
        /// all go.
        /// </summary>
        internal void RemoveNetworkTree(string id) {
            networkItems.Remove(id);
            networkHearts.Remove(id);
            networkHeartLabels.Remove(id);
            networkThumbnailImages.Remove(id);
            networkThumbnailLabels.Remove(id);
            // Walks backwards so that RemoveAt only shifts cards that have already been checked
            // and no match is skipped.
            for (int i = networkCards.Children.Count - 1; i >= 0; i--) {
                Border card = networkCards.Children[i] as Border;
                if (card != null && card.Tag as string == id) networkCards.Children.RemoveAt(i);
            }
            ResizeMarketCards();
        }

        /// <summary>
        /// A null message shows as empty text. The strip collapses for null or whitespace-only
        /// messages even though the text is still stored.
        /// </summary>
        internal void MarketMessage(string message) {
            marketStatus.Text = message ?? "";
            marketStatus.Visibility = String.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Cuts the cursor list back to a single "" entry, which stands for the first page. It also
        /// bumps the serial, so a reply still in flight for an older request no longer matches and
        /// ApplyNetworkPage rejects it.
        /// </summary>
        private void ResetMarketPages() {
            marketPageCursors.Clear();
            marketPageCursors.Add("");
            marketPageIndex = 0;
            marketRequestSerial++;
            RefreshMarketPager();
        }
        /// <summary>
        /// Out-of-range indexes are ignored, for example -1 from Back on the first page or an index
        /// beyond the known cursors.
        /// </summary>
        private void RequestMarketIndex(int index) {
            if (index < 0 || index >= marketPageCursors.Count) return;
            RequestMarketPage(marketPageCursors[index], index, false);
        }
        /// <summary>
        /// An empty cursor forces a full reset to page 0. Any other cursor is honoured only if it
        /// is already in the list, and unknown cursors are ignored.
        /// </summary>
        private void RequestNetworkPage(string after) {
            if (String.IsNullOrEmpty(after)) { RequestMarketPage("", 0, true); return; }
            int index = marketPageCursors.IndexOf(after);
            if (index >= 0) RequestMarketPage(after, index, false);
        }
        internal void RefreshMarketCatalog() { RequestNetworkPage(""); }
        /// <summary>
        /// Builds the filter from the current controls and hands it to the networkRefreshRequested
        /// listener. With no listener it does nothing. Sort index 1 means likes and anything else
        /// means date. Tree colour index 0 means no colour, and higher indexes are shifted down by
        /// one into SceneTreeColor.Ids. Exact counts only when at least one colour is checked.
        /// </summary>
        private void RequestMarketPage(string after, int index, bool reset) {
            if (networkRefreshRequested == null) return;
            string[] colors = CheckedColors(marketColors);
            NetworkMarketFilter filter = new NetworkMarketFilter {
                After = after ?? "", Query = (marketSearch.Text ?? "").Trim(),
                Sort = marketSort.SelectedIndex == 1 ? "likes" : "date",
                TreeColor = marketTreeColor.SelectedIndex <= 0 ? "" : SceneTreeColor.Ids[marketTreeColor.SelectedIndex - 1],
                Colors = colors, Exact = colors.Length > 0 && marketExact.IsChecked == true
            };
            // The key is compared with the one from the last request. Cursors belong to one
            // filter, so any change in search, sort or colours makes them meaningless.
            string key = FilterKey(filter);
            if (reset || key != networkFilterKey) {
                // On a reset or a changed filter, the requested cursor and index are discarded and
                // page 0 is fetched fresh.
                ResetMarketPages(); filter.After = ""; index = 0;
            }
            networkFilterKey = key;
            // The serial is incremented after any reset bump, so this request carries the newest
            // value and only its reply will pass the check in ApplyNetworkPage.
            filter.Page = index; filter.Serial = ++marketRequestSerial;
            networkRefreshRequested(filter);
        }
        /// <summary>
        /// Returns false, changing nothing, when the filter is null, its serial is stale, or its
        /// page is past the known cursors. A serial of 0 marks a page not tied to a request: it
        /// resets the pager and is shown as page 0, which also invalidates any request in flight.
        /// Example: cursors ["", "a", "b"], page 1, Next "c". Because "c" differs from "b" the list
        /// is cut to ["", "a"] and then "c" is appended.
        /// </summary>
        internal bool ApplyNetworkPage(MarketNetworkPage page, NetworkMarketFilter filter) {
            if (filter == null) return false;
            if (filter.Serial != 0 && filter.Serial != marketRequestSerial) return false;
            if (filter.Serial == 0) ResetMarketPages();
            int targeted = filter.Serial == 0 ? 0 : filter.Page;
            if (targeted >= marketPageCursors.Count) return false;
            marketPageIndex = targeted;
            string next = page.Next ?? "";
            // Cursors after the current page are kept only if the server still reports the same
            // next cursor. An empty Next means there is no further page, so the tail is dropped.
            if (marketPageCursors.Count > targeted + 1 && (next == "" || marketPageCursors[targeted + 1] != next))
                marketPageCursors.RemoveRange(targeted + 1, marketPageCursors.Count - targeted - 1);
            // A new next cursor is appended only when the current page is the last known one,
            // which keeps the list one entry ahead at most.
            if (next != "" && marketPageCursors.Count == targeted + 1) marketPageCursors.Add(next);
            SetNetworkPage(page, false); RefreshMarketPager();
            return true;
        }
        /// <summary>
        /// Rebuilds the pager on each call. It shows Back, up to five numbered buttons starting two
        /// before the current page, and Next. Example: on index 5 with 10 cursors, start is 3 and
        /// end is 7, so the buttons read 4 to 8. Near the end the window shrinks instead of
        /// shifting: index 5 with 7 cursors gives buttons 4 to 7.
        /// </summary>
        private void RefreshMarketPager() {
            marketPager.Children.Clear();
            Action<string, int, bool> add = delegate(string text, int index, bool enabled) {
                Button b = MakeButton(text, text);
                b.Margin = new Thickness(3, 0, 3, 0);
                b.IsEnabled = enabled;
                // Only the numbered button for the current page is highlighted. Back and Next
                // carry neighbouring indexes, so they never match.
                if (index == marketPageIndex && text == (index + 1).ToString()) {
                    b.Background = Selected;
                    b.Foreground = SelectedInk;
                }
                // Each button re-requests its page through the cursor list. Numbered buttons stay
                // enabled, so clicking the current page fetches it again.
                b.Click += delegate { RequestMarketIndex(index); };
                marketPager.Children.Add(b);
            };
            add(AppLanguage.IsEnglish ? "Back" : "Назад", marketPageIndex - 1, marketPageIndex > 0);
            int start = Math.Max(0, marketPageIndex - 2), end = Math.Min(marketPageCursors.Count - 1, start + 4);
            for (int index = start; index <= end; index++) add((index + 1).ToString(), index, true);
            add(AppLanguage.IsEnglish ? "Next" : "Вперёд", marketPageIndex + 1, marketPageIndex + 1 < marketPageCursors.Count);
            // The pager stays visible while cards are shown, more than one cursor is known, or the
            // current page is not the first, so an empty later page can still be left.
            marketPager.Visibility = networkCards.Children.Count > 0 || marketPageCursors.Count > 1 || marketPageIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Each call replaces the modesButton field with a new button. The optional canLeave check
        /// can veto the click before the running modes view is shown.
        /// </summary>
        private void AddModesButton(Panel navigation, Func<bool> canLeave = null) {
            string label = AppLanguage.IsEnglish ? "Modes" : "Режимы";
            modesButton = MakeButton(label, label);
            modesButton.Height = 45; modesButton.Margin = new Thickness(0, 0, 0, 6);
            modesButton.BorderThickness = new Thickness(0); modesButton.FontWeight = FontWeights.SemiBold;
            modesButton.Background = Brushes.Transparent; modesButton.Foreground = Muted;
            modesButton.Click += delegate {
                if (canLeave != null && !canLeave()) return;
                SeasonModes.ShowForRunning(this);
            };
            navigation.Children.Add(modesButton);
        }
        /// <summary>
        /// Builds the profile card. Its button raises profileRequested only when a handler is
        /// attached.
        /// </summary>
        private FrameworkElement BuildProfileSettings() {
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = AppLanguage.T("Личный кабинет"), FontSize = UiMetrics.SectionTitleSize, FontWeight = FontWeights.SemiBold, Foreground = Ink });
            panel.Children.Add(new TextBlock { Text = AppLanguage.T("Профиль, ваши достижения и публикации на ёлочном рынке."), TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 6, 0, 10) });
            Button button = MakeButton(AppLanguage.T("Профиль"), AppLanguage.T("Открыть личный кабинет"));
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.Click += delegate { if (profileRequested != null) profileRequested(); };
            panel.Children.Add(button);
            return SettingCard(panel);
        }
        /// <summary>
        /// Both the section switch and the settings tab switch must succeed. Because of
        /// short-circuiting, the tab is not touched if ShowSection refuses, and the profile is
        /// requested only after both succeed.
        /// </summary>
        internal void OpenProfileSettings() {
            if (!ShowSection(3) || !SelectSettingsTab(1)) return;
            settingsHost.ScrollToTop();
            if (profileRequested != null) profileRequested();
        }
        internal void OpenMarketPage() { ShowSection(4); }
        /// <summary>
        /// Add and remove swap the delegate with CompareExchange and retry if another thread
        /// changed profileRequested between the read and the swap, so no handler is lost.
        /// </summary>
        internal event Action ProfileRequested { add { Action combined = profileRequested; Action previous; do { previous = combined; Action updated = (Action)Delegate.Combine(previous, value); combined = System.Threading.Interlocked.CompareExchange(ref profileRequested, updated, previous); } while (combined != previous); } remove { Action combined = profileRequested; Action previous; do { previous = combined; Action updated = (Action)Delegate.Remove(previous, value); combined = System.Threading.Interlocked.CompareExchange(ref profileRequested, updated, previous); } while (combined != previous); } }

        /// <summary>
        /// The decoration page is shown only when the switch to section 0 is accepted.
        /// </summary>
        internal void OpenDecorationPage() { if (ShowSection(0)) ShowPage(0); }
        internal void OpenSettingsPage() { ShowSection(3); }

        /// <summary>
        /// True exactly while an overlay exists. StopOnboarding clears the field before tearing the
        /// overlay down.
        /// </summary>
        internal bool TutorialActive { get { return tutorial != null; } }
        /// <summary>
        /// Picks the Russian or the English text from the current language.
        /// </summary>
        private static string TL(string ru, string en) { return AppLanguage.IsEnglish ? en : ru; }

        /// <summary>
        /// A tour already running is not restarted, and TryLeavePerformance can veto leaving the
        /// performance settings. Everything saved here is read back by StopOnboarding.
        /// tutorialNavigating stays true until the tour ends.
        /// </summary>
        internal void StartOnboarding(bool welcome) {
            if (tutorial != null) return;
            if (!TryLeavePerformance()) return;
            tutorialReturnSection = currentSection; tutorialReturnPage = currentTreePage;
            tutorialReturnSettings = currentSettingsTab; tutorialReturnLibrary = libraryView;
            tutorialReturnShare = publishForm.Visibility == Visibility.Visible;
            tutorialReturnFocus = Keyboard.FocusedElement;
            tutorialReturnGroup = activeGroup; tutorialReturnShape = SelectedShape; tutorialReturnTarget = target;
            tutorialNavigating = true; tutorialScrolls.Clear();
            // Offsets of these six scrollers are saved because the steps below scroll them to the
            // top.
            ScrollViewer[] scrollers = new ScrollViewer[] { desktopSnowPage, windowGarlandPage, settingsHost, marketScroll, galleryScroll, treeSettingsHost };
            foreach (ScrollViewer scroller in scrollers) tutorialScrolls.Add(scroller, scroller.VerticalOffset);
            // The window content is cast to Grid, so a different root type would throw here.
            tutorialRoot = (Grid)Content;
            tutorial = new TutorialOverlay(TutorialSteps,
                delegate { MoveTutorial(1); }, delegate { MoveTutorial(-1); }, delegate { StopOnboarding(false); });
            // The overlay spans every row and sits above all siblings. It is hit-testable inside
            // the window chrome, so it also covers the custom title area.
            Grid.SetRowSpan(tutorial, tutorialRoot.RowDefinitions.Count);
            Panel.SetZIndex(tutorial, int.MaxValue);
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(tutorial, true);
            tutorialRoot.Children.Add(tutorial);
            // A welcome start opens on card -1, which has no highlight; otherwise the tour begins
            // at step 0.
            tutorialStep = welcome ? -1 : 0;
            // These three handlers are attached only for the tour's lifetime and StopOnboarding
            // removes them again.
            PreviewKeyDown += TutorialKeyDown;
            IsVisibleChanged += TutorialVisibility;
            Closed += TutorialClosed;
            PresentTutorial();
        }
        /// <summary>
        /// Runs in the preview phase so keys reach the tour before the editor. Alt+F4 passes
        /// through so the window can close, which ends the tour through TutorialClosed. Escape
        /// cancels the tour. Tab, Enter and Space stay live for the overlay's own buttons, and
        /// every other key is swallowed.
        /// </summary>
        private void TutorialKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.System && e.SystemKey == Key.F4) return;
            if (e.Key == Key.Escape) { e.Handled = true; StopOnboarding(false); return; }
            if (e.Key != Key.Tab && e.Key != Key.Return && e.Key != Key.Space) e.Handled = true;
        }
        /// <summary>
        /// Hiding the window ends the tour as not completed.
        /// </summary>
        private void TutorialVisibility(object sender, DependencyPropertyChangedEventArgs e) {
            if (!IsVisible) StopOnboarding(false);
        }
        private void TutorialClosed(object sender, EventArgs e) { StopOnboarding(false); }
        /// <summary>
        /// Moving forward from step 8 finishes the tour as completed, and moving back stops at the
        /// welcome card. Steps therefore stay between -1 and 8.
        /// </summary>
        private void MoveTutorial(int direction) {
            if (tutorial == null) return;
            if (direction > 0 && tutorialStep == 8) { StopOnboarding(true); return; }
            tutorialStep = Math.Max(-1, tutorialStep + direction);
            PresentTutorial();
        }
        /// <summary>
        /// The first switch navigates the editor to the area a step describes and chooses the
        /// element to highlight. The second switch chooses the breadcrumb buttons and path text.
        /// The welcome card falls through to the defaults of the second switch, so it has no
        /// breadcrumb.
        /// </summary>
        private void PresentTutorial() {
            if (tutorial == null) return;
            FrameworkElement highlighted = null;
            string title, description;
            switch (tutorialStep) {
                case -1:
                    title = TL("Добро пожаловать в СНЕЖНО", "Welcome to RENDANO");
                    description = TL("Ёлка, снег и огоньки — прямо на рабочем столе. За пару минут покажем самое интересное. Настройки можно будет попробовать после обзора.", "A tree, snow and lights on your desktop. Take a two-minute tour of the essentials, then try them yourself.");
                    break;
                case 0:
                    ShowSection(0); ShowPage(0); ShowGroup(0);
                    // Highlights the first gallery card when one exists, otherwise the whole
                    // gallery scroller.
                    highlighted = gallery.Children.Count > 0 ? (FrameworkElement)gallery.Children[0] : galleryScroll;
                    title = TL("Нарядите ёлку", "Decorate your tree");
                    description = TL("Выберите украшение и щёлкните по ёлке. Гирлянду ведите от точки к точке. Правой кнопкой можно снять украшение.", "Choose a decoration and click the tree. Place a garland point by point. Right-click to remove an ornament.");
                    break;
                case 1:
                    ShowSection(0); ShowPage(0); ShowGroup(0); highlighted = controls;
                    title = TL("Сделайте по-своему", "Make it yours");
                    description = TL("Цвет, размер, свечение и режим огоньков — здесь. Для изменения украшения на ёлке сначала выберите его через список объектов или «Указать на ёлке».", "Change colour, size, glow and light effects here. To edit a placed ornament, select it in the object list or use “Pick on tree”.");
                    break;
                case 2:
                    ShowSection(0); ShowPage(2); ShowLibraryView(0); highlighted = librarySaveRow;
                    title = TL("Сохраните любимую ёлку", "Keep your favourite tree");
                    description = TL("Дайте ёлке имя и сохраните в «Мои ёлки». Здесь можно вернуть своё оформление или сделать открытку.", "Name your tree and save it to My trees. Restore your designs or turn them into a postcard here.");
                    break;
                case 3:
                    ShowSection(1); desktopSnowPage.ScrollToTop(); highlighted = desktopSnowEnabled;
                    title = TL("Пусть идёт снег", "Let it snow");
                    description = TL("Включите снегопад и снежные шапки на окнах. Курсор смахивает снег. Если зажать Ctrl, увеличится область сметания снега. Резко поднимите окно — снег подлетит.", "Enable snowfall and snowy window caps. Sweep with the pointer; hold Ctrl to increase the area of snow you sweep away. Move a window up quickly to toss its snow.");
                    break;
                case 4:
                    ShowSection(1); desktopSnowPage.ScrollToTop(); highlighted = snowBuild;
                    title = TL("Снежки и снеговики", "Snowballs and snowmen");
                    description = TL("В режиме лепки тяните снег левой кнопкой мышки, катайте шар и ставьте шары друг на друга. Два устойчивых шара уже станут снеговиком. Shift временно освобождает мышь.", "In Build mode, drag snow with the left button, roll a ball and stack the balls. Two stable balls make a snowman. Hold Shift to use the desktop.");
                    break;
                case 5:
                    ShowSection(2); windowGarlandPage.ScrollToTop(); highlighted = windowGarlandStyle;
                    title = TL("Огоньки на окнах", "Lights around your windows");
                    description = TL("Включите гирлянды на окнах. Здесь можно выбрать вид, яркость, режим, цвет и расстояние между лампами.", "Turn on window garlands. Choose their style, brightness, effect, colour and bulb spacing here.");
                    break;
                case 6:
                    ShowSection(3); SelectSettingsTab(0); settingsHost.ScrollToTop(); highlighted = performancePane.PresetsBlock;
                    title = TL("Подберите нагрузку", "Choose your performance level");
                    description = TL("Выберите «Авто», чтобы программа подобрала нагрузку. Предустановки одновременно управляют ёлкой, снегом и гирляндами.", "Choose Auto to let the app adjust its workload. Graphics presets control the tree, snow and garlands together.");
                    break;
                case 7:
                    ShowSection(3); SelectSettingsTab(0); highlighted = performancePane.EffectsBlock;
                    title = TL("Физика и живые детали", "Physics and lively details");
                    description = TL("Включайте физику снежков, анимацию снеговиков, реакцию ветвей на ветер и курсор, покачивание украшений и свет по своему вкусу.", "Choose snowball physics, animated snowmen, branches reacting to wind and the cursor, swaying decorations and lighting to suit your taste.");
                    break;
                // Only step 8 reaches this branch, because MoveTutorial never lets the step pass
                // 8.
                default:
                    ShowSection(4); ShowMarketSection(false); marketScroll.ScrollToTop(); highlighted = marketShareTab;
                    title = TL("Ёлочный рынок", "The tree market");
                    description = TL("Берите готовые ёлки из каталога и сохраняйте понравившиеся. Чтобы поделиться своей, сохраните её в «Мои ёлки» и войдите в профиль. Обзор можно повторить в настройках.", "Find ready-made trees and save your favourites. To share your own, save it to My trees and sign in. Repeat this tour from Settings anytime.");
                    break;
            }
            FrameworkElement[] messageParents;
            string messageLocation;
            switch (tutorialStep) {
                case 0:
                case 1:
                    messageParents = new FrameworkElement[] { sectionButtons[0], pageTabs[0], tabs[0] };
                    messageLocation = TL("Ёлка → Оформление → Игрушки", "Tree → Decorate → Ornaments");
                    break;
                case 2:
                    messageParents = new FrameworkElement[] { sectionButtons[0], pageTabs[2], libraryViews[0] };
                    messageLocation = TL("Ёлка → Мои ёлки", "Tree → My trees");
                    break;
                case 3:
                case 4:
                    messageParents = new FrameworkElement[] { sectionButtons[1] };
                    messageLocation = TL("Снег", "Snow");
                    break;
                case 5:
                    messageParents = new FrameworkElement[] { sectionButtons[2] };
                    messageLocation = TL("Гирлянды окон", "Window garlands");
                    break;
                case 6:
                case 7:
                    messageParents = new FrameworkElement[] { sectionButtons[3], settingsTabs[0] };
                    messageLocation = TL("Настройки → Производительность", "Settings → Performance");
                    break;
                case 8:
                    messageParents = new FrameworkElement[] { sectionButtons[4], marketFindTab };
                    messageLocation = TL("Ёлочный рынок → Каталог", "Tree market → Catalog");
                    break;
                // Taken by the welcome card at -1, which shows no location.
                default: messageParents = new FrameworkElement[0]; messageLocation = ""; break;
            }
            tutorial.SetStep(tutorialStep, title, description, highlighted, messageLocation, messageParents);
            // Layout is updated before BringIntoView and again after its scroll. This lets the
            // overlay measure the highlighted element where it ends up.
            tutorialRoot.UpdateLayout();
            if (highlighted != null) highlighted.BringIntoView();
            tutorialRoot.UpdateLayout();
            tutorial.RefreshPosition();
            // One more reposition is queued at Loaded priority, after pending layout work, to
            // catch elements that settle late. It is skipped if the tour ended in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(delegate {
                if (tutorial != null) tutorial.RefreshPosition();
            }));
        }
        /// <summary>
        /// The field is cleared first, so re-entrant calls made while restoring state (visibility,
        /// closing, a second Escape) return at once. With restorePosition false the editor stays
        /// where the tour left it, but the saved state is still cleared. completed is true only
        /// when finishing past step 8.
        /// </summary>
        internal void StopOnboarding(bool completed, bool restorePosition = true) {
            if (tutorial == null) return;
            TutorialOverlay closing = tutorial; tutorial = null;
            PreviewKeyDown -= TutorialKeyDown; IsVisibleChanged -= TutorialVisibility; Closed -= TutorialClosed;
            // The overlay is disposed before it is detached from the root grid.
            closing.Dispose(); tutorialRoot.Children.Remove(closing);
            if (restorePosition) {
                ShowSection(tutorialReturnSection); ShowPage(tutorialReturnPage);
                SelectSettingsTab(tutorialReturnSettings); ShowLibraryView(tutorialReturnLibrary);
                ShowMarketSection(tutorialReturnShare); ShowGroup(tutorialReturnGroup);
                // When the saved shape's family has a card it is reselected through SelectItem.
                // Otherwise only SelectedShape is set.
                if (tutorialReturnShape != null) {
                    if (cards.ContainsKey(Catalog.FamilyOf(tutorialReturnShape))) SelectItem(tutorialReturnShape);
                    else SelectedShape = tutorialReturnShape;
                }
                // The saved target is re-announced only if something listens to TargetChanged.
                if (tutorialReturnTarget != null && TargetChanged != null) TargetChanged(tutorialReturnTarget);
                // Layout is updated first so the restored pages have their real extents before the
                // saved scroll offsets are applied.
                tutorialRoot.UpdateLayout();
                foreach (KeyValuePair<ScrollViewer, double> saved in tutorialScrolls)
                    saved.Key.ScrollToVerticalOffset(saved.Value);
                if (tutorialReturnFocus != null) Keyboard.Focus(tutorialReturnFocus);
            }
            tutorialReturnTarget = null; tutorialNavigating = false; tutorialScrolls.Clear();
            tutorialReturnFocus = null;
            OnboardingState.TryMark(completed);
        }

        /// <summary>
        /// The pane reuses the existing snowDensity and treeWind controls and is seeded from the
        /// stored settings and the tree-snow checkboxes. Its requests are routed back into this
        /// window. The renderer controls go into a collapsed foldout.
        /// </summary>
        private FrameworkElement BuildPerformancePage() {
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = AppLanguage.T("Производительность"), FontSize = UiMetrics.PageTitleSize, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Graphics presets for the tree, snow and garlands on every monitor." : "Общие предустановки для ёлки, снега и гирлянд на всех мониторах.", TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 0, 0, 16) });
            performancePane = new PerformancePane(snowDensity, treeWind);
            performancePane.SetSettings(performanceSettingsState);
            performancePane.SetTreeSnow(snow.IsChecked == true, snowShedding.IsChecked == true);
            performancePane.TreeSnow.ToolTip = snow.ToolTip; performancePane.TreeSnowShedding.ToolTip = snowShedding.ToolTip;
            performancePane.TreeSnowRequested += PerformanceTreeSnowChanged;
            performancePane.TreeSnowSheddingRequested += PerformanceTreeSheddingChanged;
            performancePane.PresetRequested += ApplyPerformancePreset; performancePane.Edited += PerformanceSettingsEdited;
            panel.Children.Add(performancePane);
            renderer.MinHeight = 30;
            StackPanel advanced = new StackPanel();
            advanced.Children.Add(new TextBlock { Text = AppLanguage.T("Режим отрисовки"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            advanced.Children.Add(renderer); advanced.Children.Add(rendererStatus);
            panel.Children.Add(new SettingsFoldout("render-advanced", AppLanguage.T("Дополнительно"), AppLanguage.T("Режим отрисовки"), advanced, false));
            // The status timer runs only while the window and the pane are both visible,
            // refreshing once on start. Either becoming hidden stops it, and so does closing the
            // window.
            performanceStatusTimer.Tick += delegate { UpdatePerformanceStatus(); };
            Action timer = delegate {
                if (IsVisible && performancePane.IsVisible) { UpdatePerformanceStatus(); performanceStatusTimer.Start(); }
                else performanceStatusTimer.Stop();
            };
            performancePane.IsVisibleChanged += delegate { timer(); };
            IsVisibleChanged += delegate { timer(); };
            Closed += delegate { performanceStatusTimer.Stop(); };
            UpdatePerformanceStatus();
            return panel;
        }
        /// <summary>
        /// Derives new settings from the current ones through the preset policy. A graphics change
        /// is remembered only when the controls actually differ. The result is applied locally and
        /// a copy is sent to listeners.
        /// </summary>
        private void ApplyPerformancePreset(string profile) {
            DesktopSnowSettings next = PerformanceProfilePolicy.ApplyPreset(performanceSettingsState, profile);
            if (!SamePerformanceControls(performanceSettingsState, next)) RememberGraphicsChange();
            SetDesktopSnow(next);
            if (DesktopSnowChanged != null) DesktopSnowChanged(next.Copy());
        }
        /// <summary>
        /// Keeps its own copy of the settings. The cursor-follow option is disabled while snowman
        /// animation is off, and its explanatory tooltip still shows when disabled.
        /// </summary>
        private void UpdatePerformanceSettings(DesktopSnowSettings settings) {
            performanceSettingsState = settings.Copy();
            if (performancePane != null) performancePane.SetSettings(settings);
            snowmenFollowCursor.IsEnabled = settings.SnowmanAnimationEnabled;
            snowmenFollowCursor.ToolTip = settings.SnowmanAnimationEnabled ? null :
                (AppLanguage.IsEnglish ? "Enable snowman animation in Performance to use cursor tracking. Your preference is saved."
                  : "Включите анимацию снеговиков в «Производительности», чтобы использовать слежение за курсором. Ваш выбор сохранён.");
            ToolTipService.SetShowOnDisabled(snowmenFollowCursor, true);
            UpdatePerformanceStatus();
        }
        /// <summary>
        /// Passes null to the pane when no PerformanceStatus provider is attached.
        /// </summary>
        private void UpdatePerformanceStatus() { if (performancePane != null) performancePane.UpdateStatus(PerformanceStatus == null ? null : PerformanceStatus.Invoke()); }

        /// <summary>
        /// Same retrying CompareExchange pattern as ProfileRequested, here on randomizeRequested.
        /// </summary>
        internal event Action RandomizeRequested { add { Action combined = randomizeRequested; Action previous; do { previous = combined; Action updated = (Action)Delegate.Combine(previous, value); combined = System.Threading.Interlocked.CompareExchange(ref randomizeRequested, updated, previous); } while (combined != previous); } remove { Action combined = randomizeRequested; Action previous; do { previous = combined; Action updated = (Action)Delegate.Remove(previous, value); combined = System.Threading.Interlocked.CompareExchange(ref randomizeRequested, updated, previous); } while (combined != previous); } }
        /// <summary>
        /// Lays out the given reset button, a randomize button that raises randomizeRequested when
        /// handled, and the share-card button in one row.
        /// </summary>
        private FrameworkElement WithRandomizer(Button reset) {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            panel.Children.Add(reset);
            Button random = MakeButton(AppLanguage.T("Случайное оформление"), AppLanguage.T("Случайное оформление ёлки"));
            random.Margin = new Thickness(8, 0, 0, 0);
            random.ToolTip = AppLanguage.T("Новый согласованный набор украшений. Результат можно отменить.");
            random.Click += delegate { if (randomizeRequested != null) randomizeRequested(); };
            panel.Children.Add(random);
            AddShareCardButton(panel);
            return panel;
        }

        /// <summary>
        /// Builds the tab strip, then the Restart and tour buttons, then both pages, and finally
        /// opens tab 0. The tour button starts with the welcome card.
        /// </summary>
        private void BuildSettingsTabs() {
            StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(20, 16, 20, 8) };
            string[] labels = { AppLanguage.T("Производительность"), AppLanguage.T("Приложение") };
            for (int index = 0; index < labels.Length; index++) {
                // The copy is needed because a for loop variable is shared by all closures.
                // Without it every tab would select index 2 after the loop ends.
                int selectedIndex = index;
                Button tab = MakeButton(labels[index], labels[index]);
                tab.MinHeight = 35; tab.MinWidth = 144; tab.Margin = new Thickness(3, 0, 3, 0);
                tab.Click += delegate { SelectSettingsTab(selectedIndex); };
                settingsTabs[index] = tab; tabs.Children.Add(tab);
            }
            settingsRestartButton = MakeButton(AppLanguage.IsEnglish ? "Restart" : "Перезапустить", AppLanguage.IsEnglish ? "Save and restart the app" : "Сохранить настройки и перезапустить приложение");
            settingsRestartButton.Margin = new Thickness(12, 0, 0, 0);
            settingsRestartButton.Click += delegate { RequestGraphicsRestart(); };
            tabs.Children.Add(settingsRestartButton);
            RefreshRestartButton();
            Button tour = MakeButton(AppLanguage.IsEnglish ? "Quick tour" : "Как пользоваться", AppLanguage.IsEnglish ? "Repeat the short app tour" : "Повторить короткий обзор приложения");
            tour.Margin = new Thickness(8, 0, 0, 0);
            tour.Click += delegate { StartOnboarding(true); };
            tabs.Children.Add(tour);
            DockPanel.SetDock(tabs, Dock.Top); settingsSection.Children.Add(tabs);
            performanceSettings.Children.Add(BuildPerformancePage());
            StackPanel application = new StackPanel();
            application.Children.Add(UnwrapSettingCard(BuildLanguageSettings()));
            application.Children.Add(UnwrapSettingCard(BuildThemeSettings()));
            applicationSettings.Children.Add(SettingCard(application));
            applicationSettings.Children.Add(BuildAutostartSettings());
            applicationSettings.Children.Add(BuildUpdateSettings());
            applicationSettings.Children.Add(BuildLicenseSettings());
            SelectSettingsTab(0);
        }
        /// <summary>
        /// Detaches the child from a Border so it can be placed into a combined card. A WPF element
        /// can have only one parent, so Child is cleared first. Anything that is not a Border is
        /// returned unchanged.
        /// </summary>
        private static UIElement UnwrapSettingCard(FrameworkElement card) {
            Border border = card as Border; if (border == null) return card;
            UIElement content = border.Child; border.Child = null; return content;
        }
        /// <summary>
        /// Switching to a different tab first asks TryLeavePerformance and returns false if it
        /// refuses, while reselecting the same tab skips that check. The page content is swapped,
        /// the saved license key hidden and the scroll reset only when the page actually changes.
        /// Tab colours are refreshed every time.
        /// </summary>
        private bool SelectSettingsTab(int selected) {
            if (selected != currentSettingsTab && !TryLeavePerformance()) return false;
            currentSettingsTab = selected;
            FrameworkElement page = selected == 0 ? performanceSettings : applicationSettings;
            if (!ReferenceEquals(settingsHost.Content, page)) { HideSavedLicenseKey(); settingsHost.Content = page; settingsHost.ScrollToTop(); }
            for (int index = 0; index < settingsTabs.Length; index++) {
                bool active = index == selected; settingsTabs[index].Background = active ? Selected : Card;
                settingsTabs[index].Foreground = active ? SelectedInk : Ink;
            }
            return true;
        }
    }
}
