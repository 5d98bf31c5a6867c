/*
 * Builds the editor window's market page: a header with a profile button, two tab buttons, the
 * catalog section (search box, filters, card-size slider, result cards and pager) and the publish
 * form. Filter edits go through ScheduleMarketSearch, which restarts marketSearchDelay, so a burst
 * of changes leads to a single RequestNetworkPage("") when the timer ticks. The search button, the
 * Enter key and the reset button stop that timer and request at once instead. The card width lives
 * in preferredMarketCardWidth, is applied by ResizeMarketCards, and is written to disk by
 * marketCardSizeSave or on window close. BuildMarketPage builds both sections, then shows the
 * catalog and starts the session as signed out.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopFir
{
    public sealed partial class EditorWindow : Window
    {
        internal event Action<string> NetworkInspectRequested;
        internal event Action<string> NetworkThumbnailRetryRequested;
        internal event Action<string, bool> NetworkHeartRequested;
        internal event Action<string> NetworkBlockRequested;
        /// <summary>
        /// Raises NetworkBlockRequested only when the id is non-empty and a handler is subscribed;
        /// a null or empty id is dropped without notice.
        /// </summary>
        internal void RequestNetworkBlock(string id)
        {
            if (!string.IsNullOrEmpty(id) && NetworkBlockRequested != null)
                NetworkBlockRequested.Invoke(id);
        }
        /// <summary>
        /// Reads AppLanguage.IsEnglish on every call, so a label is fixed in whichever language is
        /// active when the control is built. For example, ML("Каталог", "Catalog") gives "Catalog"
        /// while English is on.
        /// </summary>
        private static string ML(string ru, string en)
        {
            return AppLanguage.IsEnglish ? en : ru;
        }

        /// <summary>
        /// Delegates to MarketColorPalette.Create and passes the publishing flag through. The
        /// catalog filter calls it with the default false, and the publish form passes true.
        /// </summary>
        private WrapPanel MarketColorChoices(Dictionary<string, ToggleButton> controls, bool publishing = false)
        {
            return MarketColorPalette.Create(controls, publishing);
        }

        /// <summary>
        /// Walks MarketCatalog.ColorIds in catalog order and keeps the ids whose toggle is checked.
        /// The dictionary must hold a key for every id, or the indexer throws KeyNotFoundException.
        /// Comparing with == true treats a null (indeterminate) state as unchecked.
        /// </summary>
        private static string[] CheckedColors(Dictionary<string, ToggleButton> controls)
        {
            return MarketCatalog.ColorIds.Where(id => controls[id].IsChecked == true).ToArray();
        }

        private void BuildMarketPage()
        {
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            marketProfileButton = MakeButton(ML("Профиль", "Profile"), ML("Войти или открыть профиль", "Sign in or open profile"));
            marketProfileButton.Click += (_, _) => { if (marketAccountRequested != null) marketAccountRequested(); };
            // The button is docked right and added before the title, so the title, as the
            // DockPanel's last child, fills the remaining width on the left.
            DockPanel.SetDock(marketProfileButton, Dock.Right);
            header.Children.Add(marketProfileButton);
            header.Children.Add(new TextBlock
            {
                Text = AppLanguage.T("Ёлочный рынок"),
                FontSize = 23,
                FontWeight = FontWeights.SemiBold
            });
            marketBody.Children.Add(header);
            var modeRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
            marketFindTab = MakeButton(ML("Каталог", "Catalog"), ML("Найти ёлку", "Find a tree"));
            marketShareTab = MakeButton(ML("Поделиться ёлкой", "Share a tree"), ML("Опубликовать сохранённую ёлку на рынке", "Publish a saved tree on the market"));
            marketShareTab.Margin = new Thickness(8, 0, 0, 0);
            TreeShareButton.Apply(marketShareTab);
            marketFindTab.Click += (_, _) => ShowMarketSection(false);
            // A signed-out user who clicks Share gets the account request instead, and the share
            // section stays hidden.
            marketShareTab.Click += (_, _) =>
            {
                if (!marketLoggedIn)
                {
                    if (marketAccountRequested != null) marketAccountRequested();
                    return;
                }
                ShowMarketSection(true);
            };
            modeRow.Children.Add(marketFindTab);
            modeRow.Children.Add(marketShareTab);
            marketBody.Children.Add(modeRow);
            // Both sections are built before they are added, catalog first, so marketFind sits
            // above publishForm in marketBody.
            BuildMarketFind();
            BuildMarketShare();
            marketBody.Children.Add(marketFind);
            marketBody.Children.Add(publishForm);
            marketScroll.Content = marketBody;
            marketPage.Children.Add(marketScroll);
            // Starts on the catalog with an empty signed-out session; the share tab stays gated
            // until the session reports a login.
            ShowMarketSection(false);
            SetMarketSession(false, "", "");
        }

        private void BuildMarketFind()
        {
            var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var searchButton = MakeButton(ML("Найти", "Search"), ML("Найти по названию или автору", "Search by title or author"));
            searchButton.Margin = new Thickness(8, 0, 0, 0);
            // Stopping the debounce timer first keeps a pending tick from sending a second,
            // identical request.
            searchButton.Click += (_, _) => { marketSearchDelay.Stop(); RequestNetworkPage(""); };
            DockPanel.SetDock(searchButton, Dock.Right);
            searchRow.Children.Add(searchButton);
            var refreshMarket = MakeButton(ML("Обновить", "Refresh"), ML("Обновить страницу рынка", "Refresh the market page"));
            refreshMarket.Margin = new Thickness(8, 0, 0, 0);
            // Refresh reloads the current page index rather than returning to the first page.
            refreshMarket.Click += (_, _) => RequestMarketIndex(marketPageIndex);
            DockPanel.SetDock(refreshMarket, Dock.Right);
            searchRow.Children.Add(refreshMarket);
            marketSearch.ToolTip = ML("Название ёлки или имя автора", "Tree title or author name");
            // The screen-reader name is copied from the tooltip, so the two texts always match.
            System.Windows.Automation.AutomationProperties.SetName(marketSearch, (string)marketSearch.ToolTip);
            var searchHost = new Grid();
            // The 34-pixel right padding leaves room for the clear button, which sits over the
            // same grid cell (24 wide plus a 4-pixel margin).
            marketSearch.Padding = new Thickness(10, 6, 34, 6);
            searchHost.Children.Add(marketSearch);
            var clearSearch = MakeButton("×", ML("Очистить поиск", "Clear search"));
            clearSearch.ToolTip = ML("Очистить поиск", "Clear search");
            clearSearch.Width = clearSearch.Height = clearSearch.MinHeight = 24;
            clearSearch.MinWidth = 0;
            clearSearch.Padding = new Thickness(0);
            clearSearch.FontSize = 20;
            clearSearch.HorizontalAlignment = HorizontalAlignment.Right;
            clearSearch.VerticalAlignment = VerticalAlignment.Center;
            clearSearch.Margin = new Thickness(0, 0, 4, 0);
            clearSearch.Background = Brushes.Transparent;
            clearSearch.BorderBrush = Brushes.Transparent;
            clearSearch.BorderThickness = new Thickness(0);
            clearSearch.Foreground = Muted;
            clearSearch.HorizontalContentAlignment = HorizontalAlignment.Center;
            clearSearch.VerticalContentAlignment = VerticalAlignment.Center;
            clearSearch.Content = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"),
                Width = 8,
                Height = 8,
                Stretch = Stretch.Uniform,
                Stroke = Muted,
                StrokeThickness = 1.3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            // Sets the initial visibility to match the current text, because TextChanged has not
            // fired yet.
            clearSearch.Visibility = string.IsNullOrEmpty(marketSearch.Text) ? Visibility.Collapsed : Visibility.Visible;
            // Clearing the text raises TextChanged, which hides this button, shows the placeholder
            // and schedules a search.
            clearSearch.Click += (_, _) => { marketSearch.Clear(); marketSearch.Focus(); };
            searchHost.Children.Add(clearSearch);
            // The placeholder is not hit-testable, so clicks pass through it to the text box
            // underneath.
            var searchPlaceholder = new TextBlock
            {
                Text = ML("Название или автор", "Title or author"),
                Foreground = Muted,
                Margin = new Thickness(11, 0, 34, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            searchHost.Children.Add(searchPlaceholder);
            // Each keystroke toggles the placeholder and the clear button, then restarts the
            // search debounce.
            marketSearch.TextChanged += (_, _) =>
            {
                bool empty = string.IsNullOrEmpty(marketSearch.Text);
                searchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                clearSearch.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
                ScheduleMarketSearch();
            };
            searchRow.Children.Add(searchHost);
            marketSearch.KeyDown += (sender, e) =>
            {
                // Marking Enter as handled stops the text box from processing it further. The
                // search then runs at once, without the delay.
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    marketSearchDelay.Stop();
                    RequestNetworkPage("");
                }
            };
            marketFind.Children.Add(searchRow);
            var filters = new StackPanel();
            var options = new Grid();
            options.ColumnDefinitions.Add(new ColumnDefinition());
            options.ColumnDefinitions.Add(new ColumnDefinition());
            marketSort.ItemsSource = new[]
            {
                ML("Сначала новые", "Newest first"), ML("Сначала популярные", "Most liked first")
            };
            marketSort.SelectedIndex = 0;
            marketSort.Margin = new Thickness(0, 0, 8, 0);
            options.Children.Add(marketSort);
            // Index 0 is the "all trees" entry, and index i is the label of SceneTreeColor.Ids[i −
            // 1].
            marketTreeColor.ItemsSource = new[] { ML("Все ёлки", "All trees") }
                .Concat(SceneTreeColor.Ids.Select(SceneTreeColor.Label)).ToArray();
            marketTreeColor.SelectedIndex = 0;
            filters.Children.Add(options);
            filters.Children.Add(MarketFieldLabel(ML("Цвет ёлки", "Tree colour"), true));
            filters.Children.Add(TreeColorChoices(marketTreeColor));
            filters.Children.Add(MarketFieldLabel(ML("Цвета украшений", "Decoration colours"), true));
            filters.Children.Add(MarketColorChoices(marketColors));
            filters.Children.Add(marketExact);
            var resetFilters = MakeButton(ML("Сбросить фильтры", "Reset filters"), ML("Сбросить фильтры", "Reset filters"));
            resetFilters.Margin = new Thickness(0, 10, 0, 0);
            resetFilters.HorizontalAlignment = HorizontalAlignment.Left;
            resetFilters.Click += (_, _) =>
            {
                // While the flag is set, ScheduleMarketSearch ignores the change events that each
                // reset fires. The finally block clears the flag even if a handler throws. A
                // single immediate request then follows.
                resettingMarketFilters = true;
                try
                {
                    marketSearch.Text = "";
                    marketSort.SelectedIndex = marketTreeColor.SelectedIndex = 0;
                    marketExact.IsChecked = false;
                    foreach (var control in marketColors.Values)
                        control.IsChecked = false;
                }
                finally
                {
                    resettingMarketFilters = false;
                }
                marketSearchDelay.Stop();
                RequestNetworkPage("");
            };
            filters.Children.Add(resetFilters);
            // The tick stops the timer, so each scheduling produces exactly one request.
            marketSearchDelay.Tick += (_, _) => { marketSearchDelay.Stop(); RequestNetworkPage(""); };
            marketSort.SelectionChanged += (_, _) => ScheduleMarketSearch();
            marketTreeColor.SelectionChanged += (_, _) => ScheduleMarketSearch();
            marketExact.Checked += (_, _) => ScheduleMarketSearch();
            marketExact.Unchecked += (_, _) => ScheduleMarketSearch();
            foreach (var control in marketColors.Values)
            {
                control.Checked += (_, _) => ScheduleMarketSearch();
                control.Unchecked += (_, _) => ScheduleMarketSearch();
            }
            // Stops the timer when the window closes, so no search fires after that.
            Closed += (_, _) => marketSearchDelay.Stop();
            marketFind.Children.Add(new SettingsFoldout("market-filters", ML("Фильтры", "Filters"), ML("Цвет ёлки, украшения и порядок", "Tree colour, decorations and order"), filters, false));
            // Loads the saved card width before the slider is created, so the slider starts at
            // that value.
            preferredMarketCardWidth = MarketCardSizePreference.Read(MarketCardSizePreference.PathOnDisk);
            var cardSize = new WrapPanel { Margin = new Thickness(0, 16, 0, 16) };
            cardSize.Children.Add(new TextBlock
            {
                Text = ML("Размер карточек", "Card size"),
                Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            var smaller = MakeButton("−", ML("Уменьшить карточки", "Smaller cards"));
            var larger = MakeButton("+", ML("Увеличить карточки", "Larger cards"));
            foreach (var button in new[] { smaller, larger })
            {
                button.Width = button.MinWidth = 34;
                button.Height = button.MinHeight = 34;
                button.Padding = new Thickness(0);
            }
            // Slider limits come from MarketTileLayout. Arrow keys move it by 12 and page keys by
            // 24, the same step the −/+ buttons use.
            var size = new Slider
            {
                Minimum = MarketTileLayout.Minimum,
                Maximum = MarketTileLayout.Maximum,
                Value = preferredMarketCardWidth,
                Width = 140,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
                SmallChange = 12,
                LargeChange = 24
            };
            size.ToolTip = ML("Размер превью и карточек", "Preview and card size");
            System.Windows.Automation.AutomationProperties.SetName(size, (string)size.ToolTip);
            // Disables − at the minimum and + at the maximum.
            Action setCardSizeButtons = () =>
            {
                smaller.IsEnabled = size.Value > size.Minimum;
                larger.IsEnabled = size.Value < size.Maximum;
            };
            setCardSizeButtons();
            // Every change resizes the cards at once, while the disk write is pushed back by
            // restarting marketCardSizeSave. Dragging the slider therefore saves once, after it
            // stops moving.
            size.ValueChanged += (_, _) =>
            {
                preferredMarketCardWidth = size.Value;
                ResizeMarketCards();
                setCardSizeButtons();
                marketCardSizeSave.Stop();
                marketCardSizeSave.Start();
            };
            // Clamps to the range. For example, with Minimum 100 and value 110, one click of −
            // gives Max(100, 86) = 100 and disables the button.
            smaller.Click += (_, _) => size.Value = Math.Max(size.Minimum, size.Value - 24);
            larger.Click += (_, _) => size.Value = Math.Min(size.Maximum, size.Value + 24);
            // Stops the timer first, so the close handler does not save a second time. Disk and
            // permission errors are shown through MarketMessage instead of being thrown.
            Action saveSize = () =>
            {
                marketCardSizeSave.Stop();
                try { MarketCardSizePreference.Save(MarketCardSizePreference.PathOnDisk, preferredMarketCardWidth); }
                catch (IOException) { MarketMessage(ML("Не удалось сохранить размер карточек.", "Could not save the card size.")); }
                catch (UnauthorizedAccessException) { MarketMessage(ML("Не удалось сохранить размер карточек.", "Could not save the card size.")); }
            };
            marketCardSizeSave.Tick += (_, _) => saveSize();
            // On close, saves only when the timer is still running, which means a change has not
            // been written yet.
            Closed += (_, _) => { if (marketCardSizeSave.IsEnabled) saveSize(); };
            cardSize.Children.Add(smaller);
            cardSize.Children.Add(size);
            cardSize.Children.Add(larger);
            marketFind.Children.Add(cardSize);
            marketFind.Children.Add(networkStatus);
            marketFind.Children.Add(networkCards);
            // Re-lays out the cards whenever the card panel's width changes.
            networkCards.SizeChanged += (_, _) => ResizeMarketCards();
            marketFind.Children.Add(marketPager);
            RefreshMarketPager();
        }

        private void ScheduleMarketSearch()
        {
            // Returns early during a filter reset or tutorial navigation. Otherwise Stop followed
            // by Start restarts the interval, so the request fires one full interval after the
            // last change.
            if (resettingMarketFilters || tutorialNavigating) return;
            marketSearchDelay.Stop();
            marketSearchDelay.Start();
        }

        private void BuildMarketShare()
        {
            // Two auto rows and three columns: a fixed 222-pixel preview, a 16-pixel gap and the
            // form taking the rest. The second row is used only when the layout stacks.
            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(222) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            var preview = new StackPanel();
            var previewScene = new Grid { Height = 245 };
            previewScene.Children.Add(selectedSavedImage);
            publishEmptyHint.Text = ML("Ёлка из коллекции", "A tree from your collection");
            previewScene.Children.Add(publishEmptyHint);
            preview.Children.Add(previewScene);
            selectedSavedName.Margin = new Thickness(0, 12, 0, 0);
            selectedSavedName.FontSize = 14;
            preview.Children.Add(selectedSavedName);
            preview.Children.Add(marketBatchPicker);
            // Ignored while a draft is loading, to avoid a selection feedback loop. Items must be
            // TreeLibrary.Entry, or the cast throws.
            marketBatchPicker.SelectionChanged += (_, _) =>
            {
                if (!loadingMarketDraft && marketBatchPicker.SelectedItem != null)
                    SelectMarketSavedTree(((TreeLibrary.Entry)marketBatchPicker.SelectedItem).Id);
            };
            preview.Children.Add(selectedSavedCounts);
            var chooseTree = MakeButton(ML("Выбрать ёлку", "Choose a tree"), ML("Выбрать свою сохранённую ёлку", "Choose your own saved tree"));
            chooseTree.MinHeight = 34;
            chooseTree.Margin = new Thickness(0, 8, 0, 0);
            chooseTree.Click += (_, _) => OpenMarketTreePicker();
            preview.Children.Add(chooseTree);
            var previewCard = MarketFormCard(preview, 16);
            layout.Children.Add(previewCard);
            var form = new StackPanel();
            form.Children.Add(MarketFieldLabel(ML("Название", "Title"), false));
            marketName.ToolTip = ML("От 3 до 60 символов", "3–60 characters");
            marketName.MinHeight = 34;
            form.Children.Add(marketName);
            form.Children.Add(MarketFieldLabel(ML("Фон карточки", "Card background"), true));
            // The three background names are shown by index; changing the choice only refreshes
            // the preview.
            marketBackground.ItemsSource = new[] { ML("Зимний вечер", "Winter evening"), ML("Снежное утро", "Snowy morning"), ML("Тёплая бумага", "Warm paper") };
            marketBackground.SelectedIndex = 0;
            marketBackground.MinHeight = 34;
            marketBackground.SelectionChanged += (_, _) => UpdateMarketPreview();
            form.Children.Add(marketBackground);
            form.Children.Add(MarketFieldLabel(ML("Цвет ёлки", "Tree colour"), true));
            // Index 0 keeps the colour the tree was saved with; index i is the label of
            // SceneTreeColor.Ids[i − 1].
            publishTreeColor.ItemsSource = new[] { ML("Как сохранена", "As saved") }
                .Concat(SceneTreeColor.Ids.Select(SceneTreeColor.Label)).ToArray();
            publishTreeColor.SelectedIndex = 0;
            form.Children.Add(TreeColorChoices(publishTreeColor));
            form.Children.Add(new TextBlock
            {
                Text = ML("Шаблон меняет цвет только в публикации. Сохранённая ёлка останется прежней.", "A preset changes only the published copy. Your saved tree stays the same."),
                Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap
            });
            // Skipped while a draft is loading. Otherwise the draft is stored before the selected
            // tree and preview are refreshed from it.
            publishTreeColor.SelectionChanged += (_, _) =>
            {
                if (!loadingMarketDraft)
                {
                    StoreMarketDraft();
                    UpdateSelectedMarketTree();
                    UpdateMarketPreview();
                }
            };
            form.Children.Add(MarketFieldLabel(ML("Цвета украшений", "Decoration colours"), true));
            form.Children.Add(MarketColorChoices(publishColors, true));
            marketAnonymous.IsChecked = false;
            marketAnonymous.Content = ML("Без имени", "Hide my name");
            marketAnonymous.ToolTip = ML("Имя автора не будет показано в каталоге", "Your name will be hidden in the catalog");
            marketAnonymous.Margin = new Thickness(0, 6, 0, 0);
            form.Children.Add(marketAnonymous);
            form.Children.Add(MarketRules.Notice(false));
            publishButton = MakeButton(ML("Опубликовать на рынке", "Publish on the market"), ML("Опубликовать ёлку в общем каталоге", "Publish your tree in the public catalog"));
            TreeShareButton.Apply(publishButton);
            publishButton.MinHeight = 34;
            publishButton.HorizontalAlignment = HorizontalAlignment.Left;
            publishButton.Margin = new Thickness(0, 16, 0, 0);
            // BuildMarketPublishRequest reports invalid input by throwing
            // InvalidOperationException, whose message is shown in the form. The request is passed
            // on only if networkPublishRequested has a subscriber.
            publishButton.Click += (_, _) =>
            {
                try
                {
                    var request = BuildMarketPublishRequest();
                    if (networkPublishRequested != null)
                        networkPublishRequested(request);
                }
                catch (InvalidOperationException ex)
                {
                    MarketMessage(ex.Message);
                }
            };
            form.Children.Add(publishButton);
            // The status line stays hidden until a message is set.
            marketStatus.Visibility = Visibility.Collapsed;
            form.Children.Add(new TextBlock
            {
                Text = ML("До 5 ёлок за раз · раз в 10 минут", "Up to 5 trees at once · every 10 minutes"),
                Foreground = Muted,
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 0)
            });
            form.Children.Add(marketStatus);
            var formCard = MarketFormCard(form, 16);
            Grid.SetColumn(formCard, 2);
            layout.Children.Add(formCard);
            // stacked records the current arrangement, so controls are moved only when the width
            // crosses 560. A width of 0, before the first layout, counts as wide.
            bool stacked = false;
            layout.SizeChanged += (_, _) =>
            {
                bool narrow = layout.ActualWidth > 0 && layout.ActualWidth < 560;
                if (narrow == stacked) return;
                stacked = narrow;
                // At width 500 both cards span all three columns, and the form moves to row 1 with
                // a 16-pixel top margin. At 600 they return to side-by-side columns 0 and 2 in row
                // 0.
                Grid.SetColumnSpan(previewCard, narrow ? 3 : 1);
                Grid.SetColumn(formCard, narrow ? 0 : 2);
                Grid.SetColumnSpan(formCard, narrow ? 3 : 1);
                Grid.SetRow(formCard, narrow ? 1 : 0);
                formCard.Margin = narrow ? new Thickness(0, 16, 0, 0) : new Thickness(0);
            };
            publishForm.Children.Add(layout);
            // Initialises the preview, name and counts for the current selection before the form
            // is first shown.
            UpdateSelectedMarketTree();
        }

        /// <summary>
        /// Wraps content in a rounded card using the shared Card and Edge brushes. Top alignment
        /// keeps a shorter card from stretching to the height of its row.
        /// </summary>
        private static Border MarketFormCard(UIElement content, double padding)
        {
            return new Border
            {
                Child = content,
                Padding = new Thickness(padding),
                Background = Card,
                BorderBrush = Edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                VerticalAlignment = VerticalAlignment.Top
            };
        }

        /// <summary>
        /// With gap set, a 16-pixel top margin separates the label from the field above it. The
        /// first label in a form passes false.
        /// </summary>
        private static TextBlock MarketFieldLabel(string text, bool gap)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, gap ? 16 : 0, 0, 8)
            };
        }
    }
}
