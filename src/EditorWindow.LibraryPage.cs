/*
 * Builds and runs the editor window's library page. The page has a switch between the user's saved
 * trees and liked trees, a tile list of entries, a save row and action buttons. Button clicks do
 * not change the library directly: they raise events carrying an entry Id, a name or a market id,
 * and the owner sends results back through SetSavedTrees, SetFavoriteTrees and LibraryMessage.
 * Market like counts for saved trees linked to a publication load lazily: scrolling and visibility
 * changes restart a delay timer whose tick reads counts for the visible window and caches them
 * with a retry time. BuildLibraryPage must run before ShowLibraryView, because it fills
 * libraryViews and hooks the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace DesktopFir
{
    public sealed partial class EditorWindow : Window
    {
        /// <summary>
        /// Builds the page once. Row 0 holds the two-button view switch. Row 1 holds
        /// libraryCollection, whose own three rows are the header, the card list and the action
        /// buttons. It ends by wiring the like-count timer and showing view 0, which also runs the
        /// first RefreshLibrary.
        /// </summary>
        void BuildLibraryPage()
        {
            libraryPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            libraryPage.RowDefinitions.Add(new RowDefinition());
            var views = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 16) };
            var labels = new[] { "Мои ёлки", "Понравившиеся ёлки" };
            for (int i = 0; i < 2; i++)
            {
                // A for-loop variable is shared by all iterations, so without this copy both click
                // handlers would see its final value 2 instead of 0 and 1.
                int index = i;
                var view = MakeButton(AppLanguage.T(labels[i]), AppLanguage.T(labels[i]));
                // The inner margins of 4 on each side leave an 8-unit gap between the two view
                // buttons.
                view.Margin = i == 0 ? new Thickness(0, 0, 4, 0) : new Thickness(4, 0, 0, 0);
                view.FontWeight = FontWeights.SemiBold;
                view.Click += delegate { ShowLibraryView(index); };
                libraryViews[i] = view; views.Children.Add(view);
            }
            libraryPage.Children.Add(views);
            libraryCollection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            libraryCollection.RowDefinitions.Add(new RowDefinition());
            libraryCollection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var header = new StackPanel();
            var filters = new WrapPanel(); filters.Children.Add(ownTrees); filters.Children.Add(importedTrees);
            libraryFilters = filters;
            header.Children.Add(filters);
            // Toggling either filter only re-filters allSavedTrees locally; no event is raised to
            // the owner.
            ownTrees.Click += delegate { RefreshLibrary(); };
            importedTrees.Click += delegate { RefreshLibrary(); };

            var save = new Grid { };
            librarySaveRow = save;
            save.ColumnDefinitions.Add(new ColumnDefinition());
            save.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            save.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            treeName.Text = AppLanguage.T("Моя ёлка");
            save.Children.Add(treeName);
            var saveNew = MakeButton(AppLanguage.T("Сохранить как новую"), AppLanguage.T("Сохранить текущую ёлку в коллекцию"));
            saveNew.Margin = new Thickness(8, 0, 8, 0); Grid.SetColumn(saveNew, 1); save.Children.Add(saveNew);
            Grid.SetColumn(replaceTree, 2); save.Children.Add(replaceTree);
            // A null id asks the owner to create a new entry; the replace button passes the
            // selected entry's Id instead.
            saveNew.Click += delegate { if (SaveTreeRequested != null) SaveTreeRequested(treeName.Text, null); };
            replaceTree.Click += delegate
            {
                var selected = savedTrees.SelectedItem as TreeLibrary.Entry;
                // Replacing is allowed only for an own, non-imported entry in the saved view; the
                // button itself is enabled only when that entry is the active tree.
                if (!showFavoriteTrees && selected != null && !selected.IsImported && SaveTreeRequested != null)
                    SaveTreeRequested(treeName.Text, selected.Id);
            };
            header.Children.Add(save);
            header.Children.Add(libraryStatus);
            libraryCollection.Children.Add(header);
            ConfigureLibraryCards();
            Grid.SetRow(savedTrees, 1); libraryCollection.Children.Add(savedTrees);

            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            // Chained assignment gives both buttons the same right margin of 8; Thickness is a
            // struct, so each button holds its own copy.
            deleteTree.Margin = libraryShare.Margin = new Thickness(0, 0, 8, 0);
            TreeShareButton.Apply(libraryShare);
            actions.Children.Add(libraryShare); actions.Children.Add(deleteTree); actions.Children.Add(loadTree);
            Grid.SetRow(actions, 2); libraryCollection.Children.Add(actions);
            libraryShare.Click += delegate
            {
                var selected = savedTrees.SelectedItem as TreeLibrary.Entry;
                // Sharing works only from the saved view, matching libraryShare.IsEnabled in the
                // selection handler and in RefreshLibrary.
                if (!showFavoriteTrees && selected != null && libraryShareRequested != null)
                    libraryShareRequested(selected.Id);
            };
            loadTree.Click += delegate { LoadSelectedTree(); };
            savedTrees.MouseDoubleClick += (sender, e) =>
            {
                // ContainerFromElement finds the item container under the double-clicked element
                // and returns null for empty space or the scroll bar, so a double-click there does
                // not load the previous selection.
                if (System.Windows.Controls.ItemsControl.ContainerFromElement(savedTrees, e.OriginalSource as DependencyObject) != null) LoadSelectedTree();
            };
            deleteTree.Click += delegate
            {
                var selected = savedTrees.SelectedItem as TreeLibrary.Entry;
                if (selected == null) return;
                // In the liked view an entry is identified by the marketId attribute in its Data
                // rather than by Id; the explicit string cast yields null when that attribute is
                // absent.
                if (showFavoriteTrees)
                {
                    if (removeFavoriteTreeRequested != null) removeFavoriteTreeRequested(
                        (string)selected.Data.Attribute("marketId"));
                }
                else if (DeleteTreeRequested != null) DeleteTreeRequested(selected.Id);
            };
            savedTrees.SelectionChanged += delegate
            {
                var selected = savedTrees.SelectedItem as TreeLibrary.Entry;
                // Copying the selected name into the name box lets "replace" reuse it unless the
                // user edits it.
                if (selected != null) treeName.Text = selected.Name;
                loadTree.IsEnabled = deleteTree.IsEnabled = selected != null;
                libraryShare.IsEnabled = !showFavoriteTrees && selected != null;
                // These enable rules repeat those at the end of RefreshLibrary and must be kept in
                // step with them.
                replaceTree.IsEnabled = !showFavoriteTrees && selected != null && !selected.IsImported && selected.Id == activeTree;
            };

            var pageBody = new Grid();
            pageBody.Children.Add(libraryCollection);
            Grid.SetRow(pageBody, 1); libraryPage.Children.Add(pageBody);
            InitializeLibraryLikeView();
            ShowLibraryView(0);
        }
        /// <summary>
        /// View 2 opens the market page and leaves libraryView unchanged. Views 0 and 1 set
        /// showFavoriteTrees, restyle the two switch buttons and refresh. Any other index shows the
        /// saved view with neither button highlighted.
        /// </summary>
        internal void ShowLibraryView(int view)
        {
            if (view == 2) { OpenMarketPage(); return; }
            libraryView = view; showFavoriteTrees = view == 1;
            libraryCollection.Visibility = Visibility.Visible;
            for (int i = 0; i < 2; i++)
            {
                libraryViews[i].Background = i == view ? Selected : Brushes.Transparent;
                libraryViews[i].Foreground = i == view ? SelectedInk : Muted;
            }
            RefreshLibrary();
            // Switching to the liked view stops the like timer, because ScheduleLibraryLikeRefresh
            // restarts it only for the saved view.
            ScheduleLibraryLikeRefresh();
        }
        /// <summary>
        /// Shared by the load button, double-click and the Enter key; the current view decides
        /// which event receives the entry Id.
        /// </summary>
        void LoadSelectedTree()
        {
            var selected = savedTrees.SelectedItem as TreeLibrary.Entry;
            if (selected == null) return;
            if (showFavoriteTrees)
            {
                if (loadFavoriteTreeRequested != null) loadFavoriteTreeRequested(selected.Id);
            }
            else if (LoadTreeRequested != null) LoadTreeRequested(selected.Id);
        }
        /// <summary>
        /// Replaces the saved snapshot, then re-indexes publication links, which reapplies cached
        /// counts and drops unlinked ones. It then refreshes this page and passes the same list to
        /// the market page.
        /// </summary>
        internal void SetSavedTrees(IEnumerable<TreeLibrary.Entry> entries, string current)
        {
            activeTree = current; allSavedTrees = entries.ToList();
            IndexSavedTreeLikes();
            RefreshLibrary(); SetMarketSavedTrees(allSavedTrees);
        }
        /// <summary>
        /// Liked entries bring their own market counts. RememberLibraryLikes stores a count only
        /// when a saved tree links to the same publication, so this updates matching saved cards
        /// rather than the liked list.
        /// </summary>
        internal void SetFavoriteTrees(IEnumerable<TreeLibrary.Entry> entries)
        {
            allFavoriteTrees = entries.ToList();
            foreach (var entry in allFavoriteTrees)
                if (entry.MarketLikes.HasValue)
                    RememberLibraryLikes(entry.PublicationId, entry.MarketLikes.Value);
            RefreshLibrary();
        }
        /// <summary>
        /// In the saved view, imported entries are shown only when importedTrees is checked, and
        /// own entries only when ownTrees is checked. Comparing IsChecked with true treats the
        /// indeterminate null state as unchecked. With both boxes unchecked the list is empty and
        /// the status points to the filter. The liked view is never filtered.
        /// </summary>
        void RefreshLibrary()
        {
            var entries = showFavoriteTrees ? allFavoriteTrees :
                allSavedTrees.Where(e => e.IsImported ? importedTrees.IsChecked == true : ownTrees.IsChecked == true).ToList();
            SavedTreeCollectionView.Apply(savedTrees, treeName, entries,
                activeTree, showFavoriteTrees);
            // These rows are assigned inside BuildLibraryPage, so the null checks cover a refresh
            // that runs before the page is built.
            if (librarySaveRow != null)
                librarySaveRow.Visibility = showFavoriteTrees ? Visibility.Collapsed : Visibility.Visible;
            if (libraryFilters != null)
                libraryFilters.Visibility = showFavoriteTrees ? Visibility.Collapsed : Visibility.Visible;
            deleteTree.Content = AppLanguage.T(showFavoriteTrees ? "Убрать из понравившихся" : "Удалить");
            libraryStatus.Text = showFavoriteTrees ?
                AppLanguage.T(entries.Count == 0
                    ? "Понравившихся ёлок пока нет. Войдите в профиль и поставьте сердечко на рынке."
                    : "Выберите понравившуюся ёлку и поставьте её на рабочий стол.")
                : AppLanguage.T(entries.Count == 0
                    ? "Сохранённых ёлок пока нет или они скрыты фильтром."
                    : "Выберите ёлку из коллекции или сохраните новый вариант.");
            // Selection is read after the list is repopulated, so button states match whatever
            // selection survived Apply.
            var selected = savedTrees.SelectedItem as TreeLibrary.Entry;
            replaceTree.IsEnabled = !showFavoriteTrees && selected != null && !selected.IsImported && selected.Id == activeTree;
            loadTree.IsEnabled = deleteTree.IsEnabled = selected != null;
            libraryShare.IsEnabled = !showFavoriteTrees && selected != null;
        }
        /// <summary>
        /// The owner's message stays only until the next RefreshLibrary, which rewrites the status
        /// text.
        /// </summary>
        internal void LibraryMessage(string text) { libraryStatus.Text = text; }

        /// <summary>
        /// Turns the list box into a grid of cards laid out by LibraryTilePanel. Disabling
        /// horizontal scrolling makes the panel measure against the list's width rather than an
        /// unlimited width. Each card shows a 112-unit preview, the name, a source label and a
        /// wrapped detail line.
        /// </summary>
        void ConfigureLibraryCards()
        {
            var panel = new FrameworkElementFactory(typeof(LibraryTilePanel));
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            savedTrees.ItemsPanel = new ItemsPanelTemplate(panel);
            ScrollViewer.SetHorizontalScrollBarVisibility(savedTrees, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(savedTrees, ScrollBarVisibility.Auto);

            var root = new FrameworkElementFactory(typeof(StackPanel));
            var preview = new FrameworkElementFactory(typeof(Image));
            preview.SetValue(FrameworkElement.HeightProperty, 112.0);
            preview.SetValue(Image.StretchProperty, Stretch.Uniform);
            preview.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            preview.SetBinding(Image.SourceProperty, new Binding("Preview"));
            root.AppendChild(preview);
            var title = LibraryCardLine(new Binding("Name"), Ink, 13);
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            title.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 2));
            root.AppendChild(title);
            // A binding with no path passes the whole entry to LibrarySourceLabel, so the
            // converter can choose the label from any of its fields.
            var source = new Binding { Converter = new LibrarySourceLabel() };
            root.AppendChild(LibraryCardLine(source, Muted, 11));
            var detail = LibraryCardLine(new Binding("Detail"), Muted, 11);
            detail.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            root.AppendChild(detail);
            savedTrees.ItemTemplate = new DataTemplate { VisualTree = root };

            var style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // Binding the automation name to Name makes screen readers announce the tree's name
            // rather than the item's type name.
            style.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding("Name")));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Card));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Edge));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // Template bindings route Padding, Background and BorderBrush from the style setters
            // and triggers into the rounded border; without them the triggers would change nothing
            // visible.
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BorderBrushProperty, Pine)); template.Triggers.Add(hover);
            // Both triggers set BorderBrush to Pine, so their order does not matter for the
            // border; only the selected trigger changes the background.
            var selectedCard = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedCard.Setters.Add(new Setter(Control.BackgroundProperty, Selected));
            selectedCard.Setters.Add(new Setter(Control.BorderBrushProperty, Pine));
            template.Triggers.Add(selectedCard);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            savedTrees.ItemContainerStyle = style;
            // PreviewKeyDown runs before the ListBox's own arrow-key handling, so marking the
            // event handled replaces the default navigation with grid navigation.
            savedTrees.PreviewKeyDown += LibraryCardKeyDown;
        }
        /// <summary>
        /// Each card text line trims with an ellipsis and binds its tooltip to its own Text, so the
        /// full value of a cut-off line shows on hover.
        /// </summary>
        static FrameworkElementFactory LibraryCardLine(Binding value, Brush brush, double size)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.ForegroundProperty, brush);
            text.SetValue(TextBlock.FontSizeProperty, size);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetBinding(TextBlock.TextProperty, value);
            text.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text")
            {
                RelativeSource = RelativeSource.Self
            });
            return text;
        }

        /// <summary>
        /// Moves the selection through the grid using the column count of the LibraryTilePanel that
        /// hosts the current item, or item 0 when nothing is selected. Example with 10 items and 4
        /// columns: from index 5, Down gives 9; Down again gives 13, clamped to 9; Up from 2 gives
        /// -2, clamped to 0.
        /// </summary>
        void LibraryCardKeyDown(object sender, KeyEventArgs e)
        {
            // Keys with Shift, Ctrl or Alt held, and keys already handled, are left to the
            // ListBox.
            if (e.Handled || Keyboard.Modifiers != ModifierKeys.None || savedTrees.Items.Count == 0) return;
            if (e.Key == Key.Return && savedTrees.SelectedItem != null)
            {
                LoadSelectedTree(); e.Handled = true; return;
            }
            int current = savedTrees.SelectedIndex;
            var item = savedTrees.ItemContainerGenerator
                .ContainerFromIndex(Math.Max(0, current)) as ListBoxItem;
            var panel = item == null ? null : VisualTreeHelper.GetParent(item) as LibraryTilePanel;
            // When the container is not generated or is not in a LibraryTilePanel, the column
            // count is unknown, so the key is left to the ListBox.
            if (panel == null) return;
            int next;
            switch (e.Key)
            {
                case Key.Left: next = current - 1; break;
                case Key.Right: next = current + 1; break;
                case Key.Up: next = current - panel.Columns; break;
                case Key.Down: next = current + panel.Columns; break;
                case Key.Home: next = 0; break;
                case Key.End: next = savedTrees.Items.Count - 1; break;
                default: return;
            }
            // With no selection the current index is -1, so Down would land on Columns - 1; every
            // key except End starts at the first card instead.
            if (current < 0 && e.Key != Key.End) next = 0;
            next = Math.Max(0, Math.Min(next, savedTrees.Items.Count - 1));
            savedTrees.SelectedIndex = next;
            // Scrolling first brings the target into view before its container is looked up for
            // focus; if no container comes back, only the selection moves.
            savedTrees.ScrollIntoView(savedTrees.Items[next]);
            var target = savedTrees.ItemContainerGenerator.ContainerFromIndex(next) as ListBoxItem;
            if (target != null) target.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Explicit accessors expose private delegate fields, which the click handlers above
        /// null-check and invoke directly.
        /// </summary>
        internal event Action<string> LibraryShareRequested
        {
            add { libraryShareRequested += value; }
            remove { libraryShareRequested -= value; }
        }
        internal event Action<string> LoadFavoriteTreeRequested
        {
            add { loadFavoriteTreeRequested += value; }
            remove { loadFavoriteTreeRequested -= value; }
        }
        internal event Action<string> RemoveFavoriteTreeRequested
        {
            add { removeFavoriteTreeRequested += value; }
            remove { removeFavoriteTreeRequested -= value; }
        }

        void InitializeLibraryLikeView()
        {
            // The tick stops the timer so each schedule causes one read. The revision is captured
            // before the await; if a scroll or view change bumped it meanwhile, another pass is
            // scheduled for the new window.
            libraryLikesDelay.Tick += async delegate
            {
                libraryLikesDelay.Stop();
                int revision = libraryViewportRevision;
                await ReadVisibleLibraryLikes();
                if (revision != libraryViewportRevision) ScheduleLibraryLikeRefresh();
            };
            libraryPage.IsVisibleChanged += delegate { ScheduleLibraryLikeRefresh(); };
            // ScrollChanged is a bubbling routed event from the list's inner ScrollViewer, so it
            // is caught with AddHandler on the list box.
            savedTrees.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(delegate { ScheduleLibraryLikeRefresh(); }));
            savedTrees.ItemContainerGenerator.StatusChanged += delegate { ScheduleLibraryLikeRefresh(); };
        }
        /// <summary>
        /// Several saved trees can point at one publication, so entries are grouped by
        /// PublicationId and every entry in a group receives the same count. Cached counts for
        /// publications no longer linked are removed so the cache tracks only the current list.
        /// </summary>
        void IndexSavedTreeLikes()
        {
            linkedTrees.Clear();
            foreach (var group in allSavedTrees.Where(e => e.PublicationId != null)
                .GroupBy(e => e.PublicationId))
            {
                var entries = group.ToList();
                linkedTrees.Add(group.Key, entries);
                LikeSnapshot cached;
                if (libraryCounts.TryGetValue(group.Key, out cached))
                    foreach (var entry in entries)
                        entry.SetMarketLikes(cached.Count, cached.Stale);
            }
            foreach (var id in libraryCounts.Keys.Where(id => !linkedTrees.ContainsKey(id)).ToArray())
                libraryCounts.Remove(id);
            ScheduleLibraryLikeRefresh();
        }
        void ResetSavedTreeLikes()
        {
            // Raising the session makes any read already in progress discard its results at the
            // session check in ReadVisibleLibraryLikes.
            libraryCountSession++; libraryCounts.Clear();
            foreach (var entry in allSavedTrees) entry.SetMarketLikes(null, false);
            ScheduleLibraryLikeRefresh();
        }
        internal void RememberLibraryLikes(string id, int count)
        {
            List<TreeLibrary.Entry> entries;
            // Negative counts, a null id and publications with no linked saved tree are ignored.
            if (count < 0 || id == null || !linkedTrees.TryGetValue(id, out entries)) return;
            // A fresh count is not stale and is not fetched again for 2 minutes; for example, a
            // count stored at 10:00 makes the id a candidate again from 10:02.
            libraryCounts[id] = new LikeSnapshot
            {
                Count = count, RetryAfter = DateTime.UtcNow.AddMinutes(2)
            };
            foreach (var entry in entries) entry.SetMarketLikes(count, false);
        }
        void ScheduleLibraryLikeRefresh()
        {
            // Every call bumps the revision and restarts the timer, so a burst of scroll events
            // leads to one read once the timer's interval passes after the last event.
            libraryViewportRevision++; libraryLikesDelay.Stop();
            if (libraryPage.IsVisible && !showFavoriteTrees && LoadLibraryLikeCount != null
                && linkedTrees.Count > 0) libraryLikesDelay.Start();
        }
        IEnumerable<string> VisiblePublicationIds()
        {
            int first = Math.Max(0, LibraryTilePanel.FirstVisibleIndex(savedTrees));
            // The window covers 48 items from the first visible index, inclusive; with the first
            // visible item at 10 and 30 items in total, it covers indexes 10 to 29.
            int last = Math.Min(savedTrees.Items.Count - 1, first + 47);
            var seen = new HashSet<string>();
            for (int i = first; i <= last; i++)
            {
                var entry = savedTrees.Items[i] as TreeLibrary.Entry;
                // Each publication is checked once per window, and entries already showing live
                // counts are skipped.
                if (entry == null || entry.PublicationId == null || !seen.Add(entry.PublicationId)
                    || entry.HasLiveMarketLikes) continue;
                LikeSnapshot cached;
                // An id is requested when it has no cache entry, when its cached count is stale,
                // or when its retry time has passed.
                if (!libraryCounts.TryGetValue(entry.PublicationId, out cached)
                    || cached.Stale || DateTime.UtcNow >= cached.RetryAfter)
                    yield return entry.PublicationId;
            }
        }
        async Task ReadVisibleLibraryLikes()
        {
            // The candidate list is materialized first, so later changes to the items or the cache
            // do not affect this pass.
            var candidates = VisiblePublicationIds().ToList();
            if (candidates.Count == 0) return;
            int session = libraryCountSession;
            while (candidates.Count > 0)
            {
                // Ids go out in batches of 8, and each count in a batch is awaited one after
                // another, not in parallel.
                var batch = candidates.Take(8).ToList();
                candidates.RemoveRange(0, batch.Count);
                int?[] counts = new int?[batch.Count];
                for (int i = 0; i < batch.Count; i++)
                    counts[i] = await LoadLibraryLikeCount(batch[i]);
                // A reset during the awaits raises the session, and the whole batch is then
                // dropped so old counts are not applied to the new cache.
                if (session != libraryCountSession) return;
                for (int i = 0; i < batch.Count; i++)
                {
                    if (counts[i].HasValue)
                    {
                        RememberLibraryLikes(batch[i], counts[i].Value);
                        continue;
                    }
                    LikeSnapshot cached;
                    List<TreeLibrary.Entry> entries;
                    // A failed read keeps any known count but marks it stale, so the cards still
                    // show the old number with the stale flag. The retry time is pushed 2 minutes
                    // ahead whether or not a count was known.
                    bool hasCount = libraryCounts.TryGetValue(batch[i], out cached)
                        && cached.Count.HasValue;
                    bool attempted = cached != null && DateTime.UtcNow < cached.RetryAfter;
                    if (cached == null)
                        libraryCounts[batch[i]] = cached = new LikeSnapshot();
                    cached.Stale = hasCount; cached.RetryAfter = DateTime.UtcNow.AddMinutes(2);
                    if (hasCount && linkedTrees.TryGetValue(batch[i], out entries))
                        foreach (var entry in entries) entry.SetMarketLikes(cached.Count, true);
                    // A temporary publication outage must not exhaustively probe the same
                    // visible window on every scroll event.
                    if (attempted && !hasCount) return;
                }
            }
        }

        /// <summary>
        /// Read-only view of the network thumbnail generation counter kept in a private field.
        /// </summary>
        internal int NetworkThumbnailGeneration { get { return networkThumbnailGeneration; } }
        /// <summary>
        /// Like the library events above, these market events use explicit accessors over private
        /// delegate fields.
        /// </summary>
        internal event Action MarketAccountRequested
        {
            add { marketAccountRequested += value; }
            remove { marketAccountRequested -= value; }
        }
        internal event Action<NetworkMarketFilter> NetworkRefreshRequested
        {
            add { networkRefreshRequested += value; }
            remove { networkRefreshRequested -= value; }
        }
        internal event Action<MarketPublishRequest> NetworkPublishRequested
        {
            add { networkPublishRequested += value; }
            remove { networkPublishRequested -= value; }
        }
    }
}
