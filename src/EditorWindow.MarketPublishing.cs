/*
 * Drives the market panel of the editor window: switching between browsing and publishing,
 * tracking the signed-in account, and preparing up to five saved trees for one submission. Saved
 * trees that can be published feed a batch selection and one focused tree, and form edits are kept
 * per tree as drafts keyed by saved-tree id. The loadingMarketDraft flag is raised while controls
 * are filled from a draft or rebound, so StoreMarketDraft does not save half-loaded values. The
 * lower part builds network result cards with heart buttons and thumbnails, and a generation
 * counter drops thumbnail results that arrive for an older page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DesktopFir
{
    public sealed partial class EditorWindow : Window
    {
        /// <summary>
        /// Passing true shows the publish form and hides the search list; false does the reverse.
        /// Tab styling is applied only once marketFindTab exists.
        /// </summary>
        void ShowMarketSection(bool share)
        {
            marketFind.Visibility = share ? Visibility.Collapsed : Visibility.Visible;
            publishForm.Visibility = share ? Visibility.Visible : Visibility.Collapsed;
            if (marketFindTab != null)
            {
                marketFindTab.Background = share ? Card : Selected;
                marketShareTab.FontWeight = share ? FontWeights.Bold : FontWeights.SemiBold;
            }
        }

        internal void SetMarketSession(bool loggedIn, string nickname, string accountId)
        {
            string id = accountId ?? "";
            // The value stored below is the account id when signed in and empty when signed out,
            // so signing in, signing out or switching accounts all count as a change.
            if (marketAccountId != (loggedIn ? id : ""))
                ResetSavedTreeLikes();          // a different account may not reuse heart labels
            marketLoggedIn = loggedIn;
            marketAccountId = loggedIn ? id : "";
            marketSession.Text = nickname ?? "";
            marketProfileButton.Content = loggedIn ? ML("Профиль", "Profile") : ML("Войти", "Sign in");
            marketProfileButton.ToolTip = loggedIn ? ML("Профиль: ", "Profile: ") + (nickname ?? "")
                                                   : ML("Войти или создать профиль", "Sign in or create a profile");
            // Publishing needs a signed-in session (BuildMarketPublishRequest throws otherwise),
            // so signing out falls back to the search section.
            if (!loggedIn) ShowMarketSection(false);
        }

        /// <summary>
        /// Replaces the saved-tree list with entries that pass CanPublishSavedTree, then prunes the
        /// batch selection and the drafts to ids that still exist. It keeps the previously focused
        /// tree if it survived, otherwise it focuses the first tree left in the batch.
        /// </summary>
        internal void SetMarketSavedTrees(System.Collections.Generic.IEnumerable<TreeLibrary.Entry> entries)
        {
            string previous = marketSelectedTree == null ? null : marketSelectedTree.Id;
            marketSavedTrees.Clear();
            if (entries != null) marketSavedTrees.AddRange(entries.Where(CanPublishSavedTree));
            string[] ids = marketSelectedTrees.Select(t => t.Id).ToArray();
            marketSelectedTrees.Clear();
            // The rebuilt batch follows the order of the new saved list, not the order in which
            // trees were picked.
            marketSelectedTrees.AddRange(marketSavedTrees.Where(t => ids.Contains(t.Id)));
            var available = new System.Collections.Generic.HashSet<string>(
                marketSavedTrees.Select(t => t.Id));
            foreach (string id in marketDrafts.Keys.Where(id => !available.Contains(id)).ToArray())
                marketDrafts.Remove(id);
            // Example: previous "a" has disappeared and the batch is now [b, c], so selected
            // becomes b; because its id differs from "a", it is loaded through
            // SelectMarketSavedTree below.
            var selected = marketSavedTrees.FirstOrDefault(t => t.Id == previous)
                           ?? marketSelectedTrees.FirstOrDefault();
            // This is a reference comparison, so a new entry object with the same id also drops
            // the cached publish picture.
            if (selected != marketSelectedTree)
            { publishTreePicture = null; publishTreePictureEntry = null; }
            if (selected != null && selected.Id != previous)
            { marketSelectedTree = null; SelectMarketSavedTree(selected.Id); return; }
            marketSelectedTree = selected;
            UpdateBatchPicker();
            UpdateSelectedMarketTree();
        }

        /// <summary>
        /// Non-imported entries always pass. Imported ones are read and checked against the
        /// publication policy. Read failures of the listed exception types count as not
        /// publishable, while any other exception propagates.
        /// </summary>
        static bool CanPublishSavedTree(TreeLibrary.Entry entry)
        {
            // Recheck imported files during login as well; legacy rows and edited
            // files must not appear in a multi-tree picker only to fail on submit.
            if (!entry.IsImported) return true;
            try
            {
                FirSnow.Accumulation ignored;
                return MarketPublicationPolicy.Problem(TreeLibrary.ReadDesign(entry, out ignored)) == null;
            }
            catch (Exception ex) when (ex is IOException || ex is System.Xml.XmlException ||
                                        ex is InvalidOperationException || ex is ArgumentException)
            { return false; }
        }

        void StoreMarketDraft()
        {
            // Skipped while controls are being filled from a draft, so intermediate control values
            // never overwrite a stored draft.
            if (loadingMarketDraft || marketSelectedTree == null) return;
            marketDrafts[marketSelectedTree.Id] = new MarketPublishRequest
            {
                SavedTreeId = marketSelectedTree.Id,
                TreeColor = ChosenTreeColor,
                Name = marketName.Text,
                Colors = CheckedColors(publishColors),
                Anonymous = marketAnonymous.IsChecked == true,
                Background = MarketCardRenderer.Backgrounds[Math.Max(0, marketBackground.SelectedIndex)]
            };
        }

        /// <summary>
        /// Rebinds the batch picker to the current selection and marks the focused tree. The picker
        /// is shown and the button shows a count only when more than one tree is selected.
        /// </summary>
        void UpdateBatchPicker()
        {
            // Changing the picker's selection during rebinding must not store a draft, so the
            // loading flag is held until the finally block.
            loadingMarketDraft = true;
            try
            {
                marketBatchPicker.ItemsSource = null;
                marketBatchPicker.ItemsSource = marketSelectedTrees.ToArray();
                marketBatchPicker.SelectedItem = marketSelectedTree;
                marketBatchPicker.Visibility = marketSelectedTrees.Count > 1
                    ? Visibility.Visible : Visibility.Collapsed;
                if (publishButton != null)
                    publishButton.Content = marketSelectedTrees.Count > 1
                        ? ML("Опубликовать ёлки: ", "Publish trees: ") + marketSelectedTrees.Count
                        : ML("Опубликовать на рынке", "Publish on the market");
            }
            finally { loadingMarketDraft = false; }
        }

        /// <summary>
        /// Requires 1 to 5 distinct ids, each present in the saved list; anything else throws
        /// ArgumentException before any state changes.
        /// </summary>
        internal void SelectMarketSavedTrees(string[] ids)
        {
            if (ids == null || ids.Length < 1 || ids.Length > 5 || ids.Distinct().Count() != ids.Length)
                throw new ArgumentException();
            var selected = ids.Select(id => marketSavedTrees.FirstOrDefault(t => t.Id == id)).ToArray();
            if (selected.Any(t => t == null)) throw new ArgumentException();
            // The outgoing tree's form values are saved before the batch is replaced, because they
            // may be lost once the focus moves.
            StoreMarketDraft();
            marketSelectedTrees.Clear(); marketSelectedTrees.AddRange(selected);
            SelectMarketSavedTree(selected[0].Id);
        }

        /// <summary>
        /// Saves the outgoing draft, then loads the requested tree's draft (or a fresh default)
        /// into the form. It returns false and clears the view when the id is not saved. Choosing a
        /// tree outside the current batch makes it a batch of one.
        /// </summary>
        internal bool SelectMarketSavedTree(string id)
        {
            StoreMarketDraft();
            marketSelectedTree = marketSavedTrees.FirstOrDefault(x => x.Id == id);
            if (marketSelectedTree == null) { UpdateSelectedMarketTree(); return false; }
            if (!marketSelectedTrees.Any(t => t.Id == id))
            { marketSelectedTrees.Clear(); marketSelectedTrees.Add(marketSelectedTree); }
            loadingMarketDraft = true;
            try
            {
                if (!marketDrafts.TryGetValue(id, out MarketPublishRequest draft))
                    draft = new MarketPublishRequest { SavedTreeId = id,
                        Name = marketSelectedTree.Name, Colors = new string[0],
                        Background = "night", Anonymous = false };
                // Index 0 means no tree colour, and other ids sit one place later than in
                // SceneTreeColor.Ids. An unknown id gives IndexOf -1, plus 1, which is 0.
                publishTreeColor.SelectedIndex = string.IsNullOrEmpty(draft.TreeColor) ? 0
                    : Array.IndexOf(SceneTreeColor.Ids, draft.TreeColor) + 1;
                // Names are cut to 60 characters, the same maximum BuildMarketPublishRequest
                // accepts.
                marketName.Text = draft.Name.Length > 60 ? draft.Name.Substring(0, 60) : draft.Name;
                marketAnonymous.IsChecked = draft.Anonymous;
                marketBackground.SelectedIndex =
                    Math.Max(0, Array.IndexOf(MarketCardRenderer.Backgrounds, draft.Background));
                foreach (var pair in publishColors)
                    pair.Value.IsChecked = draft.Colors.Contains(pair.Key);
            }
            finally { loadingMarketDraft = false; }
            UpdateBatchPicker();
            UpdateSelectedMarketTree();
            UpdateMarketPreview();
            return true;
        }

        /// <summary>
        /// Reuses the cached tree picture when it belongs to this entry and was made with the
        /// current tree colour, re-rendering only the card background. Otherwise it starts a
        /// refresh unless one is already in progress.
        /// </summary>
        void UpdateMarketPreview()
        {
            var entry = marketSelectedTree;
            if (entry == null) return;
            if (entry == publishTreePictureEntry && publishTreePicture != null
                && publishPictureColor == ChosenTreeColor)
            {
                selectedSavedImage.Source = MarketCardRenderer.Render(publishTreePicture,
                    MarketCardRenderer.Backgrounds[Math.Max(0, marketBackground.SelectedIndex)]);
                selectedSavedImage.Visibility = Visibility.Visible;
                publishEmptyHint.Visibility = Visibility.Collapsed;
                return;
            }
            if (!preparingPublishPreview) RefreshPublishPicture(entry);
        }


        /// <summary>
        /// Resets the summary view from the focused entry's stored preview, then reads the design
        /// with the chosen tree colour to set the night palette and the counts line.
        /// </summary>
        void UpdateSelectedMarketTree()
        {
            MarketColorPalette.SetNight(publishColors, false);
            selectedSavedName.Text = marketSelectedTree == null ? "" : marketSelectedTree.Name;
            selectedSavedName.Visibility = marketSelectedTree == null ? Visibility.Collapsed : Visibility.Visible;
            selectedSavedImage.Source = marketSelectedTree == null ? null : marketSelectedTree.Preview;
            selectedSavedImage.Visibility = selectedSavedImage.Source == null ? Visibility.Collapsed : Visibility.Visible;
            publishEmptyHint.Visibility = selectedSavedImage.Source == null ? Visibility.Visible : Visibility.Collapsed;
            selectedSavedCounts.Text = "";
            selectedSavedCounts.Visibility = marketSelectedTree == null ? Visibility.Collapsed : Visibility.Visible;
            if (marketSelectedTree != null) try
            {
                FirSnow.Accumulation accumulation;
                Scene decorated = TreeLibrary.ReadDesign(
                    MarketTreeAppearance.Copy(marketSelectedTree, ChosenTreeColor), out accumulation);
                MarketColorPalette.SetNight(publishColors, MarketColorPolicy.IsNight(decorated));
                ShareCardStatistics counts = ShareCardStatistics.FromScene(decorated);
                // Toppers are counted together with ornaments in the shown total.
                selectedSavedCounts.Text = ML("Игрушек: ", "Ornaments: ") + (counts.Ornaments + counts.Toppers) +
                                           ML(" · гирлянд: ", " · garlands: ") + counts.Garlands;
            }
            catch (Exception ex)
            {
                // Only read and format failures are handled; the focus is cleared so the broken
                // entry is not published, and any other exception type is rethrown.
                if (!(ex is IOException || ex is System.Xml.XmlException || ex is ArgumentException || ex is InvalidOperationException)) throw;
                marketSelectedTree = null;
                MarketMessage(ML("Не удалось прочитать ёлку. Исходный файл сохранён.", "Could not read the tree. The original file is unchanged."));
            }
        }

        /// <summary>
        /// Validates every tree in the batch and returns the first request, whose Batch holds all
        /// of them including itself. Example: with three trees, the result is batch[0] and its
        /// Batch has length 3.
        /// </summary>
        internal MarketPublishRequest BuildMarketPublishRequest()
        {
            if (!marketLoggedIn || marketSelectedTree == null) throw new InvalidOperationException(ML("Выберите свою сохранённую ёлку.", "Choose your saved tree."));
            // The focused tree's current form values must be stored first, or its latest edits
            // would be missing from marketDrafts.
            StoreMarketDraft();
            var batch = new System.Collections.Generic.List<MarketPublishRequest>();
            foreach (var entry in marketSelectedTrees)
            {
                if (!marketDrafts.TryGetValue(entry.Id, out MarketPublishRequest draft))
                    throw new InvalidOperationException(ML("Настройте карточку для «", "Set up the card for “") + entry.Name + "».");
                FirSnow.Accumulation ignored;
                Scene scene = TreeLibrary.ReadDesign(MarketTreeAppearance.Copy(entry, draft.TreeColor), out ignored);
                // The chosen colours are passed through the colour policy for this scene, so the
                // check below tests the filtered list and not the raw choice.
                string[] colours = MarketColorPolicy.ForScene(draft.Colors, scene);
                string name = (draft.Name ?? "").Trim();
                // The trimmed title must be 3 to 60 characters with no control characters, and at
                // least one colour must remain.
                if (name.Length < 3 || name.Length > 60 ||
                    name.Any(char.IsControl) || colours.Length == 0)
                    throw new InvalidOperationException(
                        ML("Укажите название и цвета для «", "Choose a title and colours for “") + entry.Name + "».");
                string publicationProblem = MarketPublicationPolicy.Problem(scene);
                if (publicationProblem != null)
                    throw new InvalidOperationException(entry.Name + ": " + publicationProblem);
                batch.Add(new MarketPublishRequest { SavedTreeId = entry.Id, TreeColor = draft.TreeColor,
                    Name = name, Colors = colours, Anonymous = draft.Anonymous,
                    Background = draft.Background });
            }
            // The pick rules already keep the batch at 1 to 5 trees, and this repeats the limit on
            // the built list.
            if (batch.Count < 1 || batch.Count > 5) throw new InvalidOperationException();
            var request = batch[0];
            request.Batch = batch.ToArray();
            return request;
        }

        /// <summary>
        /// Shows a modal checklist of saved trees that works on a copy of the current batch.
        /// Nothing changes until Choose passes the picked ids to SelectMarketSavedTrees.
        /// </summary>
        void OpenMarketTreePicker()
        {
            if (marketSavedTrees.Count == 0) { MarketMessage(ML("Сначала сохраните собственное оформление в «Моих ёлках».", "Save your own decoration in My trees first.")); return; }
            var picker = new Window { Title = ML("Выберите ёлки", "Choose trees"), Width = 480, Height = 540, MaxHeight = SystemParameters.WorkArea.Height - 30, Background = Card, Foreground = Ink, FontFamily = FontFamily };
            // WPF refuses an owner window that has not been shown, so the owner and centring are
            // set only when this window is visible.
            if (IsVisible) { picker.Owner = this; picker.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            picker.Resources.MergedDictionaries.Add(EditorTheme.Create());
            var root = new DockPanel { Margin = new Thickness(20) };
            var heading = new TextBlock { Text = ML("До 5 ёлок одной публикацией", "Up to 5 trees in one submission"), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
            var choose = MakeButton(ML("Выбрать", "Choose"), ML("Подготовить выбранные карточки", "Prepare selected cards"));
            choose.HorizontalAlignment = HorizontalAlignment.Left; choose.Margin = new Thickness(0, 16, 0, 0);
            DockPanel.SetDock(choose, Dock.Bottom); root.Children.Add(choose);
            var list = new StackPanel();
            var selected = new System.Collections.Generic.List<TreeLibrary.Entry>(marketSelectedTrees);
            foreach (var entry in marketSavedTrees)
            {
                var current = entry; var check = new CheckBox { IsChecked = selected.Any(t => t.Id == entry.Id), Margin = new Thickness(0, 4, 0, 4) };
                var row = new DockPanel(); row.Children.Add(new Image { Source = entry.Preview, Width = 62, Height = 74, Stretch = Stretch.Uniform });
                row.Children.Add(new TextBlock { Text = entry.Name, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
                check.Content = row;
                // A sixth tick is undone at once, keeping the five-tree limit; Choose stays
                // disabled while nothing is ticked.
                check.Click += (_, __) => { if (check.IsChecked == true) { if (selected.Count == 5) { check.IsChecked = false; return; } selected.Add(current); } else selected.RemoveAll(t => t.Id == current.Id); choose.IsEnabled = selected.Count > 0; };
                list.Children.Add(check);
            }
            choose.IsEnabled = selected.Count > 0;
            choose.Click += (_, __) => { SelectMarketSavedTrees(selected.Select(t => t.Id).ToArray()); picker.DialogResult = true; };
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            picker.Content = root; picker.ShowDialog();
        }

        /// <summary>
        /// Builds one string from the filter fields separated by "|". A missing sort becomes "date"
        /// and missing colours become an empty list.
        /// </summary>
        static string FilterKey(NetworkMarketFilter f)
        {
            return (f.Query ?? "") + "|" + (f.Sort ?? "date") + "|" + (f.TreeColor ?? "") + "|" +
                   string.Join(",", f.Colors ?? new string[0]) + "|" + f.Exact;
        }
        /// <summary>
        /// Each call starts a new thumbnail generation; SetNetworkThumbnail ignores results tagged
        /// with an older one.
        /// </summary>
        internal int BeginNetworkThumbnails() { return ++networkThumbnailGeneration; }
        void ClearNetworkCards()
        {
            networkCards.Children.Clear(); networkThumbnailImages.Clear(); networkThumbnailLabels.Clear();
            networkHeartLabels.Clear(); networkHearts.Clear(); networkItems.Clear();
            // Starting a new generation makes thumbnail loads still running for the removed cards
            // land nowhere.
            BeginNetworkThumbnails();
        }
        /// <summary>
        /// Adds one page of results as cards, replacing the existing cards unless append is true.
        /// An empty Next value hides the "more" control.
        /// </summary>
        internal void SetNetworkPage(MarketNetworkPage page, bool append)
        {
            if (page == null) return;
            if (!append) ClearNetworkCards();
            networkNext = page.Next ?? ""; networkMore.Visibility = networkNext == "" ? Visibility.Collapsed : Visibility.Visible;
            foreach (var item in page.Items)
            {
                // Skipping ids already shown keeps an overlapping appended page from creating
                // duplicate cards and dictionary key clashes.
                if (item == null || networkItems.ContainsKey(item.Id)) continue;
                networkItems.Add(item.Id, item);
                RememberLibraryLikes(item.Id, item.Likes);
                var selected = item;
                var panel = new StackPanel();
                var image = new Image { Stretch = Stretch.Uniform };
                networkThumbnailImages.Add(item.Id, image);
                var pending = new TextBlock { Text = ML("Загружаем ёлку…", "Loading tree…"), Foreground = Muted,
                    TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap };
                networkThumbnailLabels.Add(item.Id, pending);
                var imageArea = new Grid { Height = 245, Background = AppTheme.Brush("Background") };
                imageArea.Children.Add(image); imageArea.Children.Add(pending);
                panel.Children.Add(new Border { Child = imageArea, CornerRadius = new CornerRadius(9), ClipToBounds = true });
                panel.Children.Add(new TextBlock { Text = item.Title, ToolTip = item.Title, FontSize = 15,
                    FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 10, 0, 4) });
                if (!string.IsNullOrEmpty(item.Author))
                    panel.Children.Add(new TextBlock { Text = ML("Автор: ", "By ") + item.Author, ToolTip = item.Author,
                        Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis });
                string counts = ML("Игрушек: ", "Ornaments: ") + item.Ornaments +
                                ML(" · гирлянд: ", " · garlands: ") + item.Garlands;
                // Trimming alone clips a short window at an arbitrary character;
                // the exact tuple must remain available when the window is narrow.
                panel.Children.Add(new TextBlock { Text = counts, ToolTip = counts,
                    TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11, Foreground = Muted,
                    Margin = new Thickness(0, 6, 0, 8) });
                var heart = MarketHeartButton.Create();
                heart.Content = item.Hearted ? "♥" : "♡";
                heart.ToolTip = ML("В избранное", "Add to favourites");
                // Authors cannot heart their own trees.
                heart.IsEnabled = !IsOwnMarketTree(selected);
                // A signed-out click asks for an account instead of sending a heart request.
                heart.Click += (_, __) => { if (!marketLoggedIn) { marketAccountRequested?.Invoke(); return; }
                    NetworkHeartRequested?.Invoke(selected.Id, !selected.Hearted); };
                networkHearts.Add(item.Id, heart);
                var count = new TextBlock { Text = item.Likes.ToString(), Foreground = Muted,
                    VerticalAlignment = VerticalAlignment.Center };
                networkHeartLabels.Add(item.Id, count);
                var view = MakeButton(ML("Посмотреть", "View"), ML("Рассмотреть и применить ёлку", "Inspect and apply this tree"));
                view.Padding = new Thickness(8, 5, 8, 5);
                view.Click += (_, __) => NetworkInspectRequested?.Invoke(selected.Id);
                var actions = new MarketCardActions(view, heart, count);
                panel.Children.Add(actions);
                var card = new MarketCardFrame(panel, imageArea, actions)
                { Tag = item.Id, Width = 218, Background = Card, BorderBrush = Edge, BorderThickness = new Thickness(1),
                  CornerRadius = new CornerRadius(14), Padding = new Thickness(10), Margin = new Thickness(0, 0, 12, 12) };
                networkCards.Children.Add(card); UpdateNetworkHeart(item);
            }
            // The empty message depends on all cards shown, not only on this page.
            NetworkMessage(networkCards.Children.Count == 0 ? ML("Пока нет ёлок по этим условиям.", "No trees match these filters yet.") : "");
            ResizeMarketCards();
        }
        /// <summary>
        /// Sizes the cards to the current width of the card area. The layout is skipped until that
        /// width has been measured.
        /// </summary>
        void ResizeMarketCards()
        {
            double viewport = networkCards.ActualWidth;
            if (viewport <= 0)
                return;
            var layout = MarketTileLayout.ForWidth(viewport, preferredMarketCardWidth);
            int index = 0;
            var source = PresentationSource.FromVisual(this);
            // The device scale comes from the window's composition transform and falls back to 1
            // when the window is not connected to a display.
            double pixelScale = source == null ? 1 : source.CompositionTarget.TransformToDevice.M11;
            foreach (MarketCardFrame card in networkCards.Children)
            {
                card.SetSize(layout, layout.ColumnWidth(index++, pixelScale));
                // The index is already incremented here, so the last card of each row gets no
                // right gap. Example: with 3 columns, cards 1 to 3 give 1, 2 and 3, and only the
                // third gets 0.
                card.Margin = new Thickness(0, 0, index % layout.Columns == 0 ? 0 : MarketTileLayout.Gap, 12);
            }
        }
        bool IsOwnMarketTree(MarketNetworkItem item)
        {
            // The && binds tighter than ||, so a tree is the user's own if the server marks it Own
            // or its author id equals a non-empty account id, and only while signed in.
            return marketLoggedIn && (item.Own || !string.IsNullOrEmpty(marketAccountId) &&
                                      item.AuthorId == marketAccountId);
        }
        /// <summary>
        /// Syncs a card's heart glyph, colour, count, tooltip and accessible name with the item. It
        /// does nothing when no card exists for the id.
        /// </summary>
        void UpdateNetworkHeart(MarketNetworkItem item)
        {
            Button heart; TextBlock count;
            if (!networkHearts.TryGetValue(item.Id, out heart) ||
                !networkHeartLabels.TryGetValue(item.Id, out count)) return;
            heart.IsEnabled = !IsOwnMarketTree(item);
            heart.Content = item.Hearted ? "♥" : "♡";
            heart.Foreground = item.Hearted ? Brushes.IndianRed : Muted;
            count.Text = item.Likes.ToString(); count.ToolTip = count.Text;
            heart.ToolTip = IsOwnMarketTree(item) ? ML("Это ваша ёлка", "This is your own tree")
                : ML(item.Hearted ? "Убрать из избранного" : "В избранное", item.Hearted ? "Remove favourite" : "Add to favourites");
            // Screen readers get the same text as the tooltip.
            System.Windows.Automation.AutomationProperties.SetName(heart, (string)heart.ToolTip);
        }
        internal void SetNetworkHeart(string id, int likes, bool hearted)
        {
            // Library likes are remembered before the checks, so they update even for a hidden
            // card or a negative count.
            RememberLibraryLikes(id, likes);
            MarketNetworkItem item;
            // A negative count is ignored for the card.
            if (likes < 0 || !networkItems.TryGetValue(id, out item)) return;
            item.Likes = likes; item.Hearted = hearted; UpdateNetworkHeart(item);
        }
        /// <summary>
        /// Shows a loaded thumbnail, or an "unavailable" label when the image is null. It ignores
        /// results from an older generation or for ids with no card.
        /// </summary>
        internal void SetNetworkThumbnail(string id, int generation,
            System.Windows.Media.Imaging.BitmapSource image, bool canRetry = false)
        {
            Image target; TextBlock label;
            if (generation != networkThumbnailGeneration ||
                !networkThumbnailImages.TryGetValue(id, out target) ||
                !networkThumbnailLabels.TryGetValue(id, out label)) return;
            target.Source = image;
            label.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
            label.Text = image == null ? ML("Миниатюра недоступна", "Thumbnail unavailable") : "";
            // A retry link is added only for a failed load that the caller marked as retryable.
            if (image != null || !canRetry) return;
            var retry = new System.Windows.Documents.Hyperlink(
                new System.Windows.Documents.Run(ML("Загрузить ещё раз", "Try again")));
            retry.Click += (_, __) =>
            {
                // The generation is checked again at click time because the page may have been
                // replaced since the link was made.
                if (generation != networkThumbnailGeneration || NetworkThumbnailRetryRequested == null) return;
                label.Text = ML("Загружаем ёлку…", "Loading tree…");
                NetworkThumbnailRetryRequested(id);
            };
            label.Inlines.Add(new System.Windows.Documents.LineBreak());
            label.Inlines.Add(retry);
        }
        /// <summary>
        /// Null or whitespace-only messages hide the status line.
        /// </summary>
        internal void NetworkMessage(string message)
        {
            networkStatus.Text = message ?? ""; networkStatus.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
