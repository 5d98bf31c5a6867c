// Stale copies, left out of the build (see README): FirWindow's fields that FirWindow.cs declared
// again without the starting values that FirWindow.Construction.cs gives them.
namespace DesktopFir {
    internal sealed partial class FirWindow {
        /// <summary>
        /// surface and crown are readonly, so they can only be assigned in a constructor. Every
        /// method below reads them without a null check.
        /// </summary>
        private readonly Grid surface, crown;
        private readonly Canvas[] ornaments;
        private readonly Canvas baseLayer;
        private readonly PhotoOrnament baseImage;
        /// <summary>
        /// Maps each Decoration to the element that draws it. TreeReleaseTick walks these values
        /// and clears the reflection and snow-exposure sources of each PhotoOrnament it finds.
        /// </summary>
        private readonly Dictionary<Decoration, FrameworkElement> visuals;
        private readonly Dictionary<Decoration, Swing> swings;
        private readonly Dictionary<string, BitmapSource> litItems;
        private readonly Dictionary<string, BitmapSource> legacyPhotos;
        private double lastTreeShadows, lastTreeDarkness;
        private readonly Canvas toppers;
        /// <summary>
        /// Undo stack of closures. Each undoable edit first captures the old value, pushes a
        /// delegate that restores it, and only then applies the new value. The pushed delegate
        /// therefore always holds the state from before the change.
        /// </summary>
        private readonly Stack<Action> history;
        private readonly EditorWindow editor;
        private readonly Forms.NotifyIcon tray;
        private readonly DispatcherTimer pointerTimer;
        private double lastPointerMaintenance, lastHoverMovement;
        private TimeSpan lastRenderingTime;
        private readonly Stopwatch animationClock;
        private readonly TreeCursorMotion decorationPointer;
        /// <summary>
        /// Stopped explicitly in WindowClosed. lightTimer and baseLightTimer stop themselves in
        /// their tick handlers, so each Start yields exactly one lighting or base-shading pass.
        /// </summary>
        private readonly DispatcherTimer dragEffectsTimer, lightTimer, baseLightTimer;
        private int heldEnd, dropPlane;
        /// <summary>
        /// WindowClosed passes this window handle to TreeTaskbarClip.Forget.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Stopped by its own tick handler and again in WindowClosed, so the reveal fallback fires
        /// at most once per Start.
        /// </summary>
        private readonly DispatcherTimer initialRevealFallback;
        private readonly DispatcherTimer desktopSnowSave;
        private readonly DispatcherTimer inboxTimer;
        private readonly System.Threading.SemaphoreSlim mailboxRequests;
        private readonly HashSet<string> pendingLetterReads;
        /// <summary>
        /// Favorite trees keyed by network id. RefreshNetworkFavorites fills it and
        /// RemoveFavoriteTree shrinks it. LoadFavoriteThumbnail checks it so that a thumbnail
        /// arriving for an id no longer present is dropped.
        /// </summary>
        private readonly Dictionary<string, TreeLibrary.Entry> networkFavorites;
        private string treeMonitor;
        private readonly AutomaticLoadMonitor automaticLoad;
        private readonly FrameCadence treeCadence;
        private readonly FrameMeter treeFrameMeter;
        private readonly Random designRandom;
        private DateTime lastRollbackCheck;
        private readonly DispatcherTimer updateTimer, firstUpdateCheck;
        /// <summary>
        /// Fetches one inbox page starting after the given cursor and hands it to the editor. As an
        /// async void method it must catch its own exceptions; any failure becomes an inbox
        /// message. Both paths check quitting, because the window may have closed during the await.
        /// </summary>
        private async void LoadInbox(string after)
        {
            try
            {
                MarketInboxPage page = await marketAccount.InboxAsync(null, after);
                if (!quitting) editor.SetInbox(page);
            }
            catch (Exception e) { if (!quitting) editor.InboxMessage((AppLanguage.IsEnglish ? "Could not open the letters: " : "Не удалось открыть письма: ") + e.Message); }
        }
        /// <summary>
        /// Fetches one letter by id; a null result ends silently. The statistics come from the
        /// library entries, or from an empty array when no library exists. The letter window
        /// receives a callback that marks this id read in the editor.
        /// </summary>
        private async void ReadInboxLetter(string id)
        {
            try
            {
                MarketScreenshot letter = await marketAccount.ReadInboxAsync(id);
                if (quitting || letter == null) return;
                MarketProfileStatistics stats = MarketProfileStatistics.FromEntries(library == null ? new TreeLibrary.Entry[0] : library.Entries);
                // The letter number is formatted with the invariant culture, so the title digits
                // do not depend on the user's regional settings.
                new MarketScreenshotWindow(letter, stats, () => editor.MarkInboxRead(id)) { Title = (AppLanguage.IsEnglish ? "FinLand letter #" : "Письмо FinLand #") + letter.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), Owner = this }.Show();
            }
            catch (Exception e) { if (!quitting) editor.InboxMessage((AppLanguage.IsEnglish ? "Could not open the letter: " : "Не удалось открыть письмо: ") + e.Message); }
        }
        /// <summary>
        /// Rebuilds the favorites list for the current market session. This method has no try
        /// block, so a failed fetch faults the returned Task for the caller to handle.
        /// </summary>
        private async Task RefreshNetworkFavorites()
        {
            // The generation is captured before the await. If a new session starts while the
            // request is in flight, the counters differ and the stale page is discarded.
            int generation = marketSessionGeneration;
            // Cleared before the request, so old favorites are gone even if the fetch then fails.
            networkFavorites.Clear();
            MarketNetworkPage page = await marketNetwork.FavoritesAsync();
            if (quitting || generation != marketSessionGeneration) return;
            // Uses indexer assignment, so a duplicated id keeps its last item rather than
            // throwing.
            foreach (MarketNetworkTree item in page.Items) networkFavorites[item.Id] = RemoteEntry(item);
            editor.SetFavoriteTrees(networkFavorites.Values);
            // The truncation notice counts the map, not the page, so it reports the number of
            // distinct ids actually shown.
            if (marketNetwork.LastPageWasTruncated)
                editor.NetworkMessage(AppLanguage.IsEnglish
                    ? "Showing the first " + networkFavorites.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " liked ornaments."
                    : "Показаны первые " + networkFavorites.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " понравившихся ёлочек.");
            // Thumbnails start only after the list is in the editor. Each call is a separate
            // fire-and-forget load tagged with this generation.
            foreach (MarketNetworkTree item in page.Items) LoadFavoriteThumbnail(item.Id, generation);
        }
        /// <summary>
        /// Downloads the full tree, decodes its design and snow, renders a thumbnail and
        /// round-trips it through PNG before giving it to the editor. The empty catch means any
        /// failure just leaves that favorite without a picture.
        /// </summary>
        private async void LoadFavoriteThumbnail(string id, int generation)
        {
            try
            {
                MarketNetworkTree tree = await marketNetwork.TreeAsync(id);
                TreeLibrary.Entry entry;
                // Bails out if the tree is missing, the app is quitting, the session changed, or
                // the id was removed from favorites while the download ran.
                if (tree == null || quitting || generation != marketSessionGeneration || !networkFavorites.TryGetValue(id, out entry)) return;
                FirSnow.Accumulation mass; Scene design = TreeLibrary.ReadDesign(RemoteEntry(tree), out mass);
                RenderTargetBitmap bitmap = TreeLibrary.RenderThumbnail(design, mass);
                MarketThumbnail thumbnail = MarketThumbnail.Png(bitmap);
                if (generation == marketSessionGeneration && networkFavorites.ContainsKey(id)) editor.SetFavoriteTreeThumbnail(id, thumbnail.ToBitmap());
            }
            catch { }
        }
        /// <summary>
        /// Unlikes a tree on the server and, on success, removes it locally. Nothing changes
        /// locally unless the user is logged in to a configured account.
        /// </summary>
        private void RemoveFavoriteTree(string id)
        {
            if (marketAccount == null || !marketAccount.IsConfigured || !marketAccount.LoggedIn)
            {
                editor.NetworkMessage(AppLanguage.T("Сначала войдите в аккаунт FinLand. Закладка хранится на сервере."));
                return;
            }
            int generation = marketSessionGeneration;
            Task<MarketNetworkTreeState> task = marketNetwork.HeartAsync(id, false);
            // The continuation may run on a pool thread, so all editor and dictionary work is
            // marshalled back with Dispatcher.BeginInvoke. The generation check there drops
            // results from an earlier session.
            task.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (quitting || generation != marketSessionGeneration) return;
                if (task.IsFaulted)
                {
                    // The AggregateException is unwrapped to its base exception, so
                    // MarketFailure.Message sees the real network error.
                    Exception e = task.Exception == null ? null : task.Exception.GetBaseException();
                    if (ShowableNetworkError(e)) editor.NetworkMessage((AppLanguage.IsEnglish ? "Could not save the ornament: " : "Не удалось сохранить ёлочку: ") + MarketFailure.Message(e));
                    return;
                }
                // The local entry is removed whenever the request succeeds. The message then
                // reflects the server's Liked flag, which can report that the tree is still liked.
                networkFavorites.Remove(id);
                editor.SetFavoriteTrees(networkFavorites.Values);
                editor.NetworkMessage(task.Result.Liked ? AppLanguage.T("Ёлочка оставлена в понравившихся.") : AppLanguage.T("Ёлочка убрана из понравившихся."));
            })));
        }
        /// <summary>
        /// Loads a page of market trees for a filter, allowing at most one browse in flight.
        /// </summary>
        private async void RefreshNetworkMarket(NetworkMarketFilter filter)
        {
            if (marketAccount == null || !marketAccount.IsConfigured) return;
            // While a browse runs, only the latest filter is kept. For example, calls with filters
            // A, B and C during one request leave just C in pendingNetworkFilter. The running
            // call's finally block then schedules RunPendingMarketFilter once. This return comes
            // before the try, so it does not reach that finally.
            if (marketNetwork.Busy) { pendingNetworkFilter = filter; return; }
            // A null filter means the default, unfiltered filter.
            filter = filter ?? new NetworkMarketFilter();
            int generation = marketSessionGeneration;
            try
            {
                MarketNetworkPage page = await marketNetwork.BrowseAsync(filter);
                if (quitting || generation != marketSessionGeneration) return;
                editor.SetNetworkPage(page, false);
                if (marketNetwork.LastPageWasTruncated)
                    editor.NetworkMessage((AppLanguage.IsEnglish ? "Showing the first " : "Показаны первые ") + page.Items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + (AppLanguage.IsEnglish ? " ornaments." : " ёлочек."));
                foreach (MarketNetworkTree item in page.Items) LoadNetworkThumbnail(item.Id, generation);
            }
            catch (Exception e)
            {
                // Errors are shown only for the current session and only when ShowableNetworkError
                // accepts them.
                if (quitting || generation != marketSessionGeneration || !ShowableNetworkError(e)) return;
                editor.NetworkMessage((AppLanguage.IsEnglish ? "Could not load the ornaments: " : "Не удалось загрузить ёлочки: ") + MarketFailure.Message(e));
            }
            finally { if (pendingNetworkFilter != null) Dispatcher.BeginInvoke(new Action(RunPendingMarketFilter)); }
        }
        /// <summary>
        /// Publishes the tree that is currently open. It reads that tree from the library, renders
        /// a thumbnail if none was supplied, prepares portable data including the live snow,
        /// uploads it, and then records the returned id on the library entry.
        /// </summary>
        private async void PublishNetworkTree(MarketPublishRequest request)
        {
            // Publishing requires a complete request whose EntryId equals currentSavedTree. A tree
            // that is not the saved, currently open one is refused with a prompt to save it first.
            if (library == null || request == null || request.EntryId == null || request.Title == null || request.Description == null || request.EntryId != currentSavedTree) { editor.NetworkPublishMessage(AppLanguage.T("Сначала сохраните текущую ёлку в «Моих ёлках».")); return; }
            if (marketAccount == null || !marketAccount.IsConfigured || !marketAccount.LoggedIn) { editor.NetworkPublishMessage(AppLanguage.T("Войдите в аккаунт FinLand")); return; }
            try
            {
                TreeLibrary.Entry entry = library.Find(currentSavedTree);
                FirSnow.Accumulation mass; Scene design = TreeLibrary.ReadDesign(entry, out mass);
                // All later mutation happens on the value returned by Clone(), not on the caller's
                // request.
                MarketPublishRequest safe = request.Clone();
                // Snow accumulation goes into the rendered thumbnail only when IncludeSnow is set.
                // The portable data in the next step uses snow.CaptureAccumulation() either way.
                if (safe.Thumbnail == null) safe.Thumbnail = MarketThumbnail.Measure(TreeLibrary.RenderThumbnail(design, request.IncludeSnow ? mass : null));
                Task<PreparedMarketPublish> prepare = marketNetwork.PreparePublicationAsync(design, snow.CaptureAccumulation(), safe);
                safe.PortableData = await prepare;
                MarketNetworkTree remote = await marketNetwork.PublishAsync(safe);
                // Stores the market id on the saved entry and persists the library before the
                // editor list is refreshed, so the list shows the publication.
                entry.SetMarketPublication(remote.Id, false);
                library.Save();
                editor.SetSavedTrees(library.Entries, currentSavedTree);
                editor.RememberLibraryLikes(remote.Id, remote.Likes);
                // Resets ExactTotal on the account to zero after a publish.
                marketAccount.ExactTotal = 0;
                LinkMarketLicense();
                editor.NetworkPublishMessage(AppLanguage.T("Ёлочка добавлена на локальный маркет."));
                request.PortableData = null;
                // After publishing, the market is reloaded with a default filter and the favorites
                // are refreshed, so the new tree can appear in both.
                RefreshNetworkMarket(new NetworkMarketFilter());
                RefreshFavoritesAfterSession();
            }
            catch (Exception e)
            {
                if (!quitting && ShowableNetworkError(e)) editor.NetworkPublishMessage((AppLanguage.IsEnglish ? "Could not publish the ornament: " : "Не удалось опубликовать ёлочку: ") + MarketFailure.Message(e));
            }
            finally { request.PortableData = null; }
        }
        /// <summary>
        /// Loads a market tree into the workspace. It is ignored while a browse is busy, for an
        /// empty id, or while quitting.
        /// </summary>
        private async void ApplyNetworkTree(string id)
        {
            if (marketNetwork.Busy || string.IsNullOrEmpty(id) || quitting) return;
            try
            {
                MarketNetworkTree remote = await marketNetwork.TreeAsync(id);
                // The success message appears when the id equals currentSavedTree or when
                // LoadLibraryTree reports true. Otherwise nothing is shown.
                if (string.IsNullOrEmpty(id) || id == currentSavedTree || LoadLibraryTree(RemoteEntry(remote), true)) editor.NetworkMessage(AppLanguage.T("Ёлочка загружена в рабочую область."));
            }
            catch (Exception e)
            {
                if (!quitting && ShowableNetworkError(e)) editor.NetworkMessage((AppLanguage.IsEnglish ? "Could not load the ornament: " : "Не удалось загрузить ёлочку: ") + MarketFailure.Message(e));
            }
        }
        /// <summary>
        /// Imports a downloaded tree into the local library and refreshes the editor's saved list
        /// and like count.
        /// </summary>
        private TreeLibrary.Entry SaveNetworkTreeDesign(MarketNetworkTree remote)
        {
            // Rejects a missing design or scene, and any title that is blank, longer than 60
            // characters, or contains a control character. For example, a 61-character title
            // throws InvalidDataException, which SaveNetworkTree reports as a save failure.
            if (library == null || remote == null || remote.Design == null || remote.Design.Scene == null
                || string.IsNullOrWhiteSpace(remote.Title) || remote.Title.Length > 60
                || remote.Title.Any(char.IsControl)) throw new InvalidDataException("Invalid network tree.");
            // Сохраняем в «Мои ёлки» тот же переносимый снимок, который сначала
            // вернул сервер; параметры чужого Scene не переходят напрямую в библиотеку.
            PortableTreeDesign design = PortableTreeCodec.ImportWithSnow(PortableTreeCodec.ExportWithSnow(remote.Design.Scene, remote.Design.Snow));
            // Saved with a null preview bitmap. The entry keeps the remote title, author, author
            // id and tree id.
            TreeLibrary.Entry entry = library.SaveImported(remote.Title, remote.Author, remote.AuthorId, remote.Id, design.Scene, design.Snow, (BitmapSource)null);
            editor.SetSavedTrees(library.Entries, currentSavedTree);
            editor.RememberLibraryLikes(remote.Id, remote.Likes);
            return entry;
        }
        /// <summary>
        /// Downloads a market tree and stores it in "My trees", showing a progress message first.
        /// Only logged-in users of a configured account may do this.
        /// </summary>
        private async void SaveNetworkTree(string id)
        {
            if (library == null || string.IsNullOrEmpty(id)) return;
            if (marketAccount == null || !marketAccount.IsConfigured || !marketAccount.LoggedIn) { editor.NetworkMessage(AppLanguage.T("Войдите в аккаунт FinLand")); return; }
            try
            {
                editor.NetworkMessage(AppLanguage.T("Сохраняем в «Моих ёлках»…"));
                MarketNetworkTree remote = await marketNetwork.TreeAsync(id);
                TreeLibrary.Entry entry = SaveNetworkTreeDesign(remote);
                editor.NetworkMessage(AppLanguage.T("Ёлка сохранена в «Моих ёлках»: «") + entry.Name + "».");
            }
            catch (Exception e)
            {
                if (!quitting && ShowableNetworkError(e)) editor.NetworkMessage((AppLanguage.IsEnglish ? "Could not save the ornament: " : "Не удалось сохранить ёлочку: ") + MarketFailure.Message(e));
            }
        }
        /// <summary>
        /// Toggles a heart and reports the outcome in the library panel. Only HttpRequestException
        /// is turned into a message; any other exception escapes this async void.
        /// </summary>
        async void HeartNetworkTree(string id, bool on)
        {
            string failure = null;
            try { await SetNetworkHeart(id, on); }
            catch (HttpRequestException e) { failure = e.Message; }
            // Checked before Dispatcher.Invoke, because invoking on a dispatcher that is shutting
            // down cannot deliver the message.
            if (quitting || this.Dispatcher.HasShutdownStarted) return;
            this.Dispatcher.Invoke(delegate
            {
                // The message appears only while the editor is visible. On failure, the exception
                // text replaces the success text.
                if (editor.IsVisible) editor.LibraryMessage(failure == null
                    ? (on ? AppLanguage.T("Сердечко сохранено.") : AppLanguage.T("Сердечко убрано."))
                    : failure);
            });
        }
        /// <summary>
        /// Sends a hand-built HTTP/1.1 POST with an empty body. The path is the escaped id followed
        /// by either the heart or the unheart suffix. For example, id "a b" with on set to true
        /// produces "/xmas/tree/a%20b/.well-known/xmas/tree-heart"; a null id becomes an empty
        /// segment.
        /// </summary>
        async Task SetNetworkHeart(string id, bool on)
        {
            string question = on ? "/.well-known/xmas/tree-heart" : "/.well-known/xmas/tree-unheart";
            string request = "POST /xmas/tree/" + Uri.EscapeDataString(id ?? "") + question + " HTTP/1.1\r\nHost: rendano.example\r\nConnection: close\r\nOrigin: https://rendano.example\r\nSec-Fetch-Site: same-origin\r\nX-Xmas-Version: " + AppVersion.Current + "\r\nContent-Length: 0\r\n\r\n";
            HttpStatusCode status = (await MarketClient.Send(request, JalmeZa.web, MarketClient.Capability.XmasTrees)).Status;
            // Only 200 counts as success. Any other status, 204 included, throws
            // HttpRequestException with a status description.
            if (status != HttpStatusCode.OK)
                throw new HttpRequestException(NetworkStatusText(status, AppLanguage.T("Не удалось сохранить сердечко")));
        }
        /// <summary>
        /// Looks up the current like count of one tree. It calls FetchRemote with offset 0, count
        /// 1, the config kind, the id and popular order, and returns LikeCount of the entry whose
        /// Id matches. It returns null when no entry matches or the lookup fails.
        /// </summary>
        async Task<int?> ReadLibraryLikeCount(string id)
        {
            try
            {
                TreeLibrary.RemoteSearch query = await library.FetchRemote(0, 1, CancellationToken.None, TreeLibrary.RemoteKind.Config, id, "popular", false);
                foreach (TreeLibrary.Entry item in query.Entries)
                    if (item.Id == id) return item.LikeCount;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // The submitted vote is authoritative; only the optional local refresh failed.
            }
            return null;
        }
        /// <summary>
        /// After a Yes confirmation, asks the server to block a tree. On success it forgets the
        /// cached remote copy and reruns the search.
        /// </summary>
        async void BlockNetworkTree(string id)
        {
            if (MessageBox.Show(editor, AppLanguage.T("Заблокировать эту ёлку в сообществе? Все пользователи перестанут её получать, а у автора откроется обращение в поддержку."), "Снег и Ёлка", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Any open inspection window is closed first, so the tree being blocked is not left
            // open in a preview.
            CloseMarketInspection();
            // Task.Yield returns control to the dispatcher so the progress message can render
            // before the request starts.
            editor.LibraryMessage(AppLanguage.T("Блокируем ёлку и обращение пользователя…")); await Task.Yield();
            HttpStatusCode status = await RequestNetworkBlock(id, "True");
            // A non-200 status shows its description and leaves the cache and search results
            // untouched.
            if (status != HttpStatusCode.OK) { editor.LibraryMessage(NetworkStatusText(status, AppLanguage.T("Не удалось заблокировать ёлку"))); return; }
            library.ForgetRemote(NetworkTreeKey(id));
            if (editor.IsVisible) SearchNetworkTrees();
            editor.LibraryMessage(AppLanguage.T("Ёлка заблокирована. Автор получил обращение в поддержку."));
        }
        /// <summary>
        /// Opens a preview window for a market tree, replacing any earlier inspection window.
        /// </summary>
        async void InspectNetworkTree(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            CloseMarketInspection();
            editor.LibraryMessage(AppLanguage.T("Проверяем ёлку перед вставкой…"));
            await Task.Yield();
            // The preview works on a copy of the settings, so turning effects off here does not
            // change the main window's settings.
            DesktopSnowSettings inspectionSettings = desktopSnowSettings.Copy();
            // Ёлка уже вставлена на основной экран. Отдельное окно нужно только для превью:
            // любые графические настройки работают внутри него, но не создают второй снег.
            inspectionSettings.DesktopEffects = false; inspectionSettings.WindowGarlands = false;
            marketInspection = new MarketTreeWindow(id, AppendLightImport, inspectionSettings, RenderBackend);
            // The Closed handler clears the field only if the closing window is still the current
            // one. This keeps an older window, closed late, from clearing a newer inspection.
            marketInspection.Owner = this; marketInspection.Closed += delegate(object s, EventArgs a) { if (ReferenceEquals(marketInspection, s)) marketInspection = null; };
            marketInspection.Show();
            editor.LibraryMessage("");
        }
        /// <summary>
        /// Links the market account to the licence. It runs only when licensing is required, a
        /// licence client exists, and no account is linked yet.
        /// </summary>
        async void LinkMarketLicense()
        {
            if (licensing == null || !licensing.Required || licensing.Client == null || linkedMarketAccount != null)
                return;
            // The continuation is scheduled on TaskScheduler.Default, so it does not run on the UI
            // thread; only the final field update goes through the dispatcher.
            await MarketClient.Send(BuildRequest("GET", MarketEndpoint("MarketAccount.aspx", "Request="), true, null, null), authenticatedMarket).ContinueWith(async delegate(Task<HttpResult> ready)
            {
                try
                {
                    if (quitting || Dispatcher.HasShutdownStarted) return;
                    HttpResult result = ready.Result;
                    // Anything outside the 2xx range ends the attempt silently.
                    if ((int)result.Status < 200 || (int)result.Status >= 300) return;
                    MessageDocument document = MessageDocument.Read(result.Body);
                    TreeMarketAccount.Account account = new TreeMarketAccount.Account(document, (int)result.Status, "GET", "MarketAccount.aspx");
                    // The account document must declare the expected model string and a non-blank
                    // market id before the licence client is asked to link it.
                    if (account.AccountModel != "DaltetoMarket.Account.V2" || string.IsNullOrWhiteSpace(account.MarketId)) return;
                    LicenseClient.LinkResult linked = await licensing.Client.LinkMarket(account);
                    if (quitting || Dispatcher.HasShutdownStarted) return;
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        // The market id is recorded even when the link reports an error. Later
                        // calls then return early, and the error is shown once through
                        // NotifyMarketAccountError.
                        linkedMarketAccount = account.MarketId;
                        if (!string.IsNullOrWhiteSpace(linked.Error)) NotifyMarketAccountError(linked.Error);
                    });
                } catch (Exception expected)
                {
                    // Link failures are only written to debug output, and only when a debugger is
                    // attached.
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debug.WriteLine("Licence/JalmeZa market link failed: " + expected.Message);
                }
            }, TaskScheduler.Default);
        }
        /// <summary>
        /// Sends a "report" moderation request with the given reason. The result message appears
        /// only if the editor is still visible.
        /// </summary>
        async void ReportNetworkTree(string id, string reason)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            editor.LibraryMessage(AppLanguage.T("Отправляем жалобу в поддержку…")); await Task.Yield();
            HttpStatusCode status = await RequestNetworkModeration(id, "report", reason);
            if (editor.IsVisible) editor.LibraryMessage(status == HttpStatusCode.OK ? AppLanguage.T("Жалоба отправлена в поддержку.") : NetworkStatusText(status, AppLanguage.T("Не удалось отправить жалобу")));
        }
        /// <summary>
        /// After a Yes confirmation, sends a "withdraw" moderation request with no reason. On 200
        /// it forgets the cached remote copy and refreshes the search.
        /// </summary>
        async void WithdrawNetworkTree(string id)
        {
            if (MessageBox.Show(editor, AppLanguage.T("Снять эту ёлку с публикации? Она останется только как ваша сохранённая ёлка."), "Снег и Ёлка", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            editor.LibraryMessage(AppLanguage.T("Снимаем ёлку с публикации…")); await Task.Yield();
            HttpStatusCode status = await RequestNetworkModeration(id, "withdraw", null);
            if (status != HttpStatusCode.OK) { editor.LibraryMessage(NetworkStatusText(status, AppLanguage.T("Не удалось снять ёлку с публикации"))); return; }
            library.ForgetRemote(NetworkTreeKey(id));
            if (editor.IsVisible) SearchNetworkTrees();
            editor.LibraryMessage(AppLanguage.T("Ёлка снята с публикации и остаётся только у вас."));
        }
/// <summary>
/// Wraps OpenShareCardAsync for callers that need a void method.
/// </summary>
async void OpenShareCard() {
await OpenShareCardAsync();
}
/// <summary>
/// Builds a share card for a saved tree. It needs the window hosting the editor and a captured
/// picture, and shows an error if either the entry or the picture is missing.
/// </summary>
async void OpenSavedShareCard(string id) {
var window = Window.GetWindow(editor); if (window == null) return;
var entry = library == null ? null : library.Find(id);
// The capture is awaited, so quitting is checked again before any UI is shown.
BitmapSource picture = entry == null ? null : await CaptureSavedTreeAsync(entry);
if (quitting) return;
if (entry == null || picture == null) {
editor.ShowShareCardError(AppLanguage.T("Сначала откройте и сохраните эту ёлку."));
return;
}
// ShowDialog keeps the card modal over the editor's window.
CreateShareCard(window, picture, ShareCardStatistics.FromScene(entry.Scene),
ShareAuthorPolicy.Saved(entry)).ShowDialog();
}
/// <summary>
/// Renders a saved entry in a separate FirWindow and returns its first share-card frame. An empty
/// frame array gives null, and cancellation also gives null.
/// </summary>
internal static async Task<BitmapSource> CaptureSavedTreeAsync(TreeLibrary.Entry entry) {
var window = new FirWindow(entry);
try {
// Both owners are cleared so the hidden preview window and its editor are not attached to any
// window.
window.Owner = null; window.editor.Owner = null;
BitmapSource[] frames = await window.ShareCardFramesAsync();
return frames.Length == 0 ? null : frames[0];
} catch (OperationCanceledException) {
return null;
} finally {
// In finally, so the preview window is released whether capture succeeds, is cancelled or throws.
ReleaseSavedPreview(window);
}
}
/// <summary>
/// Fetches a network thumbnail's file path and passes it to the editor with its generation.
/// Cancellation is ignored; any other failure except OutOfMemoryException and
/// StackOverflowException marks the tile as failed with a null path and true.
/// </summary>
async void LoadNetworkThumbnail(string id, int generation, CancellationToken cancel) {
try {
string path = await networkThumbnailLoader.GetAsync(id, cancel);
if (!quitting) editor.SetNetworkThumbnail(id, generation, path, false);
} catch (OperationCanceledException) {
} catch (Exception ex) when (!(ex is OutOfMemoryException) &&
!(ex is StackOverflowException)) {
if (!quitting) editor.SetNetworkThumbnail(id, generation, null, true);
}
}
        // Named handlers that repeat the constructor's lambdas (FirWindow.Construction.cs) and an older,
        // single-threaded QueueTreeOcclusionRefresh; nothing subscribes them.
        void InitialRevealFallbackTick(object sender, EventArgs e)
        {
            // Stops its own timer, so the fallback fires once. The reveal happens only if lighting
            // is ready and the initial appearance has not been shown yet.
            initialRevealFallback.Stop();
            if (!initialAppearanceShown && initialLightingReady) RevealInitialAppearance();
        }
        void RendererModeSelected(string mode)
        {
            // The mode is stored in the scene before ApplyRenderer(true), and the scene is saved
            // afterwards.
            scene.Renderer = mode;
            ApplyRenderer(true);
            SaveScene();
        }
        void SceneSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize re-lays the ornaments, then updates the snow viewport with false.
            LayoutOrnaments();
            UpdateSnowViewport(false);
        }
        void RestoreRequested()
        {
            RestartAndRestore(false);
        }
        void SelectionCleared()
        {
            // Resets the remembered depth choice and any strand in progress before clearing the
            // target. Relighting is queued only once the window is loaded.
            lastDepthChoice = null;
            CancelStrand();
            SelectTarget(null);
            if (IsLoaded) QueueLight();
        }
        void PickObjectRequested()
        {
            CancelStrand();
            SelectTarget(null);
            // Clears the selection first, then sets pickingObject, so the next pick starts from an
            // empty target.
            pickingObject = true;
            editor.PromptPick();
        }
        void BaseScaleStep(double step)
        {
            // Pending style edits are committed before the undo entry is pushed, so undo steps
            // stay in order. For example, with BaseScale at 1.0 and a step of 0.1, the scale
            // becomes 1.1 and undo restores 1.0.
            CommitStyle();
            double before = scene.BaseScale;
            history.Push(delegate { SetBaseScale(before); });
            SetBaseScale(before + step);
            // If the base is the styled target, it is selected again.
            if (Equals(styleTarget, SceneSurface.Base)) SelectTarget(SceneSurface.Base);
            SaveScene();
        }
        void ResetBaseOffset()
        {
            Vector previous = scene.BaseOffset;
            // A zero offset returns at once, so no empty undo entry is pushed.
            if (previous.LengthSquared == 0) return;
            history.Push(delegate { SetBaseOffset(previous); });
            SetBaseOffset(default(Vector));
            SaveScene();
        }
        void SnowToggled(bool value)
        {
            // Unlike the shedding toggle, turning snow on or off pushes no undo entry.
            SetSnow(value);
            SaveScene();
        }
        void SnowSheddingToggled(bool value)
        {
            bool before = scene.SnowSheddingEnabled;
            // Setting the current value again is a no-op and pushes no undo entry.
            if (before == value) return;
            CommitStyle();
            history.Push(delegate { SetSnowShedding(before); });
            SetSnowShedding(value);
            SaveScene();
        }
        void LightingChanged()
        {
            scene.LightDirection = editor.LightDirection;
            scene.ShadowDepth = editor.ShadowDepth;
            // Marks the scene dirty instead of saving now. WindowClosed saves it if it is still
            // dirty.
            dirty = true;
            QueueLight();
        }
        void LightTimerTick(object sender, EventArgs e)
        {
            // Stopping before applying makes the timer a one-shot debounce: repeated QueueLight
            // calls lead to a single ApplyLighting.
            lightTimer.Stop();
            ApplyLighting();
        }
        void BaseLightTimerTick(object sender, EventArgs e)
        {
            baseLightTimer.Stop();
            ShadeBase();
        }
        void EditorClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (quitting) return;
            // Closing the editor is cancelled and turned into FinishEditing, posted so it runs
            // after this handler returns. When quitting, the close is allowed, which is how
            // WindowClosed's editor.Close() actually closes it.
            e.Cancel = true;
            Dispatcher.BeginInvoke((Action)FinishEditing);
        }
        void DropPreviewLeave(object sender, DragEventArgs e)
        {
            ClearDropPreview();
        }
        void DragEffectsTimerTick(object sender, EventArgs e)
        {
            FlushTreeDragEffects();
        }
        void RenderSettingsChanged(object sender, EventArgs e)
        {
            ApplyRenderer(false);
        }
        void TreeWindowOrderChanged(object sender, EventArgs e)
        {
            RefreshTreeWindowOrder();
        }
        void TreeWindowStateChanged(object sender, EventArgs e)
        {
            RefreshTreeWindowOrder();
        }
        void DisplayRefreshChanged(object sender, EventArgs e)
        {
            // Clears the cached refresh rate. While the tree is shaking, only drag effects are
            // scheduled, and only when no frame fit is in progress; otherwise the desktop clip is
            // recomputed.
            currentTreeRefresh = null;
            if (shakingTree)
            {
                if (!fittingFrame) ScheduleTreeDragEffects();
                return;
            }
            UpdateDesktopClip();
        }
        void DesktopClipSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateDesktopClip();
        }
        /// <summary>
        /// Order matters here. Tray, library, desktop snow, updater and share cards are set up
        /// before the editor opens. When no state file exists yet, the editor opens; otherwise
        /// editing is switched off.
        /// </summary>
        void WindowLoaded(object sender, RoutedEventArgs e)
        {
            CreateTray();
            InitializeLibrary();
            InitializeDesktopSnow();
            InitializeUpdater();
            InitializeShareCards();
            if (!File.Exists(statePath)) OpenEditor();
            else SetEditing(false);
            // When a startup snow cover will be restored, growth is held before SetSnow starts the
            // snow, so it does not start from bare branches.
            waitForInitialCover = scene.StartupSnowCover != null && scene.SnowEnabled;
            if (waitForInitialCover) snow.HoldInitialGrowth();
            SetSnow(scene.SnowEnabled);
            if (scene.StartupSnowCover != null)
            {
                snow.RestoreAccumulation(TreeLibrary.ReadSnow(scene.StartupSnowCover, scene));
                initialSnowRestored = true;
                // The startup cover is cleared after being restored, so it applies only once.
                // initialSnowRestored tells WindowClosed to finish that initial snow.
                scene.StartupSnowCover = null;
            }
            pointerTimer.Start();
            QueueLight();
            SetTreeVisible(desktopSnowSettings.TreeVisible, false);
        }
        void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set at the start of closing, so async callbacks that check quitting stop touching
            // the UI.
            quitting = true;
        }
        void WindowClosed(object sender, EventArgs e)
        {
            if (treeEffectWindows != null) { treeEffectWindows.Dispose(); treeEffectWindows = null; }
            TreeTaskbarClip.Forget(handle);
            // RenderCapability.TierChanged is a static event, so it is detached here to stop it
            // referencing this window.
            System.Windows.Media.RenderCapability.TierChanged -= RendererTierChanged;
            quitting = true;
            pointerTimer.Stop();
            StopUpdateNotifications();
            CloseDesktopSnow();
            StopAnimation();
            dragEffectsTimer.Stop();
            lightTimer.Stop();
            baseLightTimer.Stop();
            branches.Stop();
            snow.Stop();
            if (snowWindow != null) { snowWindow.Dispose(); snowWindow = null; }
            // Unsaved lighting or other dirty changes are written once more on close.
            if (dirty) SaveScene();
            if (initialSnowRestored)
            {
                // I/O and access errors from finishing the initial snow are ignored, so shutdown
                // continues.
                try { SpaceTemplate.FinishInitialSnow(System.IO.Path.GetDirectoryName(statePath)); }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            initialRevealFallback.Stop();
            // The tray icon is hidden before it is disposed. The context menu is detached first
            // and then disposed separately.
            tray.Visible = false;
            var menu = tray.ContextMenuStrip; tray.ContextMenuStrip = null;
            if (menu != null) menu.Dispose();
            tray.Dispose();
            if (trayIcon != null) { trayIcon.Dispose(); trayIcon = null; }
            editor.Close();
            // Closing this window shuts down the whole application.
            System.Windows.Application.Current.Shutdown();
        }
        /// <summary>
        /// Coalesces occlusion refreshes. Each call clears the pending flag and starts an 80 ms
        /// Input-priority timer unless one is already running. For example, calls at 0, 30 and 60
        /// ms give a single refresh about 80 ms after the first. The tick checks the occlusion
        /// state again before refreshing.
        /// </summary>
        void QueueTreeOcclusionRefresh()
        {
            Interlocked.Exchange(ref treeOcclusionEventPending, 0);
            if (quitting || !treeOccluded || !TreeOcclusionTrackingEnabled) return;
            if (treeOcclusionEvent == null)
            {
                // Created lazily on first use; a Closed handler stops it together with the window.
                treeOcclusionEvent = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
                { Interval = TimeSpan.FromMilliseconds(80) };
                treeOcclusionEvent.Tick += delegate
                {
                    treeOcclusionEvent.Stop();
                    if (!quitting && treeOccluded && TreeOcclusionTrackingEnabled) RefreshEffectOcclusion(true);
                };
                Closed += delegate { treeOcclusionEvent.Stop(); };
            }
            if (!treeOcclusionEvent.IsEnabled) treeOcclusionEvent.Start();
        }
        void TreeOcclusionEventTick(object sender, EventArgs e)
        {
            treeOcclusionEvent.Stop();
            if (!quitting && treeOccluded && TreeOcclusionTrackingEnabled) RefreshEffectOcclusion(true);
        }
        void StopTreeOcclusionEvent(object sender, EventArgs e)
        {
            treeOcclusionEvent.Stop();
        }
        void TreeOcclusionWatchdogTick(object sender, EventArgs e)
        {
            // The watchdog stops itself once the tree is no longer occluded, tracking is off, or
            // the app is quitting. Otherwise it refreshes on every tick.
            if (quitting || !treeOccluded || !TreeOcclusionTrackingEnabled)
            {
                treeOcclusionWatchdog.Stop();
                return;
            }
            RefreshEffectOcclusion(true);
        }
        void StopTreeOcclusionWatchdog(object sender, EventArgs e)
        {
            treeOcclusionWatchdog.Stop();
        }
        void AutomaticHealthTick(object sender, EventArgs e)
        {
            if (quitting) { automaticHealthTimer.Stop(); return; }
            // Load is measured only while the tree is visible, unoccluded, unsuspended and
            // presenting. In any other state, or while calibration is paused, the monitor is reset
            // so those samples do not count.
            bool measuring = !treeOccluded && IsVisible && desktopSnowSettings != null
                && desktopSnowSettings.TreeVisible && !licenseSuspended && !branches.PresentationSuspended;
            if (!measuring || AutomaticCalibrationPaused) { ResetAutomaticMonitor(); return; }
            // Sample returns an overload level. Zero means nothing to do; any other level is
            // handled at Background priority, after input and rendering work.
            int overload = automaticLoad.Sample(SnowFlight.Now, animationActive, TreeTargetRate());
            if (overload == 0) return;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate { HandleAutomaticOverload(overload); });
        }
        void StopAutomaticHealth(object sender, EventArgs e)
        {
            automaticHealthTimer.Stop();
        }
        void TreeReleaseTick(object sender, EventArgs e)
        {
            // The release applies only while the tree is hidden or the licence is suspended. Once
            // neither holds, the timer stops.
            if (quitting || desktopSnowSettings.TreeVisible && !licenseSuspended) { treeReleaseTimer.Stop(); return; }
            // Effects and graphics backing stores are window cache: they may be released without losing the saved model.
            lampLight.SetEffects(false, false);
            branches.SuspendPresentation();
            // If the snow cannot release its presentation yet, the interval drops to 100 ms and
            // the tick retries. Reflection sources are cleared only after the release succeeds.
            if (!snow.TryReleasePresentation())
            {
                // A short render may still be in flight. Retry quickly instead of waiting for the next hide/show.
                treeReleaseTimer.Interval = TimeSpan.FromMilliseconds(100);
                return;
            }
            treeReleaseTimer.Stop();
            foreach (FrameworkElement visual in visuals.Values)
            {
                PhotoOrnament photo = visual as PhotoOrnament;
                if (photo != null) { photo.SceneReflection = null; photo.SnowExposureSource = null; }
            }
            baseImage.SceneReflection = null;
            baseImage.SnowExposureSource = null;
        }
        void StopTreeRelease(object sender, EventArgs e)
        {
            treeReleaseTimer.Stop();
            if (treeRestoreReveal != null) treeRestoreReveal.Stop();
        }
        void ShareCardClosed(object sender, EventArgs e)
        {
            shareCard = null;
        }
        /// <summary>
        /// Downloads an update on the thread pool while a progress window is shown, then returns to
        /// the dispatcher to save state, launch UpdateWorker and close. A download error is
        /// reported and no install starts.
        /// </summary>
        private System.Threading.Tasks.Task DownloadAvailableUpdate(UpdateClient.Release release, bool rollback) {
            bool english = October();
            // The english flag from October() is passed to ReadReleaseNotes for the progress
            // window's notes.
            var progress = new UpdateDownloadProgress(AppLanguage.T("Загрузка обновления"), () => updater.ReadReleaseNotes(release, english));
            // Nulling progress on Closed keeps the later dispatcher step from closing an
            // already-closed window.
            progress.Closed += (sender, args) => progress = null;
            progress.Owner = this;
            progress.Show();
            return System.Threading.Tasks.Task.Run(async () => {
                string file = null;
                System.Exception error = null;
                try {
                    if (rollback) {
                        // For a rollback, the release is rechecked against the running assembly's
                        // version before downloading.
                        updater.RecheckPrevious(release, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                    }
                    if (!updater.IsPrivate) {
                        file = updater.Download(release, UpdateDirectory);
                    } else {
                        file = await updater.DownloadPrivateAsync(release, licensing.Client, UpdateDirectory).ConfigureAwait(false);
                    }
                } catch (System.Exception ex) {
                    // OutOfMemoryException and ThreadAbortException are rethrown; every other
                    // error is kept and reported on the UI thread.
                    if (ex is System.OutOfMemoryException || ex is System.Threading.ThreadAbortException) {
                        throw;
                    }
                    error = ex;
                }
                await Dispatcher.BeginInvoke(new System.Action(() => {
                    if (progress != null) {
                        progress.Close();
                    }
                    // updateBusy is cleared before the quitting check, so it is reset even if the
                    // app is closing.
                    System.Threading.Interlocked.Exchange(ref updateBusy, 0);
                    if (quitting) {
                        return;
                    }
                    updateItem.Enabled = true;
                    if (error != null) {
                        SetAvailableUpdate(null);
                        RendanoMessageBox.Show(AppLanguage.T(DescribeUpdateDownloadError(error)), Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation, false);
                        return;
                    }
                    try {
                        // If the installation or private-update eligibility changed during the
                        // download, the step throws and the install is cancelled.
                        if (!InstalledHere() || (updater.IsPrivate && !PrivateUpdateEligible())) {
                            throw new System.InvalidOperationException(AppLanguage.T("Установка или активация изменилась."));
                        }
                        if (editing) {
                            FinishEditing();
                        }
                        SaveScene();
                        // SaveScene is expected to clear dirty. If it is still set, the save
                        // failed and the install is abandoned rather than losing the scene.
                        if (dirty) {
                            throw new System.IO.IOException(AppLanguage.T("Не удалось сохранить композицию."));
                        }
                        desktopSnowSettings.Save(desktopSnowPath);
                        // Trailing separators are trimmed from the base directory before it is
                        // passed to UpdateWorker.Launch.
                        var folder = System.IO.Path.GetFullPath(System.AppDomain.CurrentDomain.BaseDirectory).TrimEnd(new[] {
                            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar,
                        });
                        UpdateWorker.Launch(file, release, folder, rollback, System.IO.Path.GetDirectoryName(statePath), System.IO.Path.GetDirectoryName(AppLanguage.PreferencePath));
                        Close();
                    } catch (System.Exception ex) {
                        if (ex is System.OutOfMemoryException || ex is System.Threading.ThreadAbortException) {
                            throw;
                        }
                        // Any failure while saving or launching leaves the app open and shows a
                        // message instead of closing.
                        RendanoMessageBox.Show(AppLanguage.T("Обновление отменено: не удалось сохранить настройки или запустить установщик. Приложение остаётся открытым."), Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation, false);
                    }
                }));
            });
        }
    }
}
