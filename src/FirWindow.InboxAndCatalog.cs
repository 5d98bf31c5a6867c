/*
 * Handles the market account's mailbox, the network favorites list and the network catalog for the
 * main window, and defines the small progress window shown while an update downloads. Each async
 * loader captures marketSessionGeneration before awaiting and drops its result if the session
 * changed or the app is quitting, so a response from an earlier login never reaches the editor.
 * Inbox loads and letter reads wait on the shared mailboxRequests gate. Busy flags paired with
 * pending slots fold repeated requests into one follow-up run. Network errors that can be shown
 * become editor messages, and any other error is rethrown.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DesktopFir {
    internal sealed partial class FirWindow : Window {
        private sealed partial class UpdateDownloadProgress : Window {
            /// <summary>
            /// Builds the window entirely in code. rollback only changes the wording to "previous
            /// version", and manualRestart swaps the closing hint for one asking the user to start
            /// the app from its shortcut.
            /// </summary>
            internal UpdateDownloadProgress(bool rollback = false, bool manualRestart = false) {
                Title = AppLanguage.T("Обновление СНЕЖНО");
                Width = 390;
                SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.NoResize;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ShowInTaskbar = true;
                WindowStyle = WindowStyle.ToolWindow;
                // Merging the editor theme lets the child controls pick up the same styles as the
                // editor.
                Resources.MergedDictionaries.Add(EditorTheme.Create());
                Background = EditorTheme.Background;
                Foreground = EditorTheme.Foreground;
                StackPanel panel = new StackPanel { Margin = new Thickness(20) };
                string action = rollback
                    ? (AppLanguage.IsEnglish ? "Downloading and verifying the previous version…" : "Скачиваем и проверяем предыдущую версию…")
                    : AppLanguage.T("Скачиваем и проверяем обновление…");
                panel.Children.Add(new TextBlock {
                    Text = action,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12)
                });
                // An indeterminate bar only shows that work is ongoing, not how much remains.
                panel.Children.Add(new ProgressBar {
                    IsIndeterminate = true,
                    Height = 12,
                    Foreground = EditorTheme.Accent,
                    Background = EditorTheme.Surface,
                    BorderBrush = EditorTheme.Border
                });
                panel.Children.Add(new TextBlock {
                    Text = manualRestart
                        ? (AppLanguage.IsEnglish
                            ? "After installation, start RENDANO from its shortcut. Closing this window does not cancel the download."
                            : "После установки запустите «Снежно» с ярлыка. Закрытие этого окна не отменяет загрузку.")
                        : AppLanguage.T("После установки приложение перезапустится. Закрытие этого окна не отменяет загрузку."),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0)
                });
                Content = panel;
            }
        }

        /// <summary>
        /// An empty cursor loads the first page, and a non-empty one loads a further page that
        /// SetInboxPage is told to append. While a load is running, only a first-page request is
        /// remembered for later. A request for a further page made during a load is dropped.
        /// </summary>
        private async void LoadInbox(string after) {
            if (quitting || !marketAccount.LoggedIn) return;
            if (inboxBusy) {
                if (String.IsNullOrEmpty(after)) inboxRefreshPending = true;
                return;
            }
            inboxBusy = true;
            int generation = marketSessionGeneration;
            editor.InboxMessage(AppLanguage.IsEnglish ? "Loading messages…" : "Загружаем письма…");
            // The session and quit state are checked again after the wait, because either can
            // change while the request is queued.
            await mailboxRequests.WaitAsync();
            try {
                try {
                    if (quitting || generation != marketSessionGeneration) return;
                    AccountInboxPage page = await marketAccount.Inbox(after);
                    if (!quitting && generation == marketSessionGeneration)
                        editor.SetInboxPage(page, !String.IsNullOrEmpty(after));
                } catch (Exception ex) {
                    // Exceptions that ShowableNetworkError rejects are rethrown out of this async
                    // void method.
                    if (!ShowableNetworkError(ex)) throw;
                    if (!quitting && generation == marketSessionGeneration) {
                        MarketServiceException service = ex as MarketServiceException;
                        // A MarketServiceException supplies its code and HTTP status. Any other
                        // showable error is reported as "transport" with status 0.
                        editor.InboxMessage(MarketAccountError.Describe(service != null ? service.Code : "transport", MarketProfileStep.Profile, service != null ? service.HttpStatus : 0));
                    }
                }
            } finally {
                // The gate is released and the busy flag cleared before the follow-up run, so that
                // run can pass both the busy check and the gate.
                mailboxRequests.Release();
                inboxBusy = false;
                // The follow-up runs once, with an empty cursor, however many refreshes were
                // requested meanwhile.
                if (inboxRefreshPending) {
                    inboxRefreshPending = false;
                    LoadInbox("");
                }
            }
        }

        private async void MarkLetterRead(string id) {
            // The Add call fails for an id that is already in flight, so repeated opens of the
            // same letter send only one request.
            if (quitting || !marketAccount.LoggedIn || !pendingLetterReads.Add(id)) return;
            int generation = marketSessionGeneration;
            await mailboxRequests.WaitAsync();
            try {
                try {
                    if (quitting || generation != marketSessionGeneration) return;
                    AccountInboxPage page = await marketAccount.ReadLetter(id);
                    // The server answers with an updated inbox page, and the editor applies it as
                    // the read state.
                    if (!quitting && generation == marketSessionGeneration) editor.SetLetterRead(page);
                } catch (Exception ex) {
                    if (!ShowableNetworkError(ex)) throw;
                    if (!quitting && generation == marketSessionGeneration)
                        editor.InboxMessage(AppLanguage.IsEnglish ? "Could not mark the message as read. Try opening it again." : "Не удалось отметить письмо прочитанным. Откройте его ещё раз.");
                }
            } finally {
                mailboxRequests.Release();
                // The id is removed even after a failure, so opening the letter again can retry.
                pendingLetterReads.Remove(id);
            }
        }

        /// <summary>
        /// This is a fire-and-forget wrapper, while RefreshNetworkFavorites returns a Task that
        /// callers can await.
        /// </summary>
        private async void RefreshFavorites() {
            await RefreshNetworkFavorites();
        }

        private async Task RefreshNetworkFavorites() {
            int generation = marketSessionGeneration;
            if (!marketAccount.LoggedIn) return;
            try {
                Dictionary<string, TreeLibrary.Entry> remote = new Dictionary<string, TreeLibrary.Entry>();
                List<string> thumbnails = new List<string>();
                string after = "";
                // Reads at most 20 pages and stops early when Next is empty. For example, three
                // pages give three iterations before the break.
                for (int pages = 0; pages < 20; pages++) {
                    MarketNetworkTreesPage treePage = await marketNetwork.Favorites(after);
                    if (quitting || generation != marketSessionGeneration) return;
                    foreach (MarketNetworkTree tree in treePage.Items) {
                        // Keying by id means a tree repeated across pages keeps only its last
                        // entry.
                        remote[tree.Id] = RemoteEntry(tree);
                        if (tree.HasThumbnail) thumbnails.Add(tree.Id);
                    }
                    after = treePage.Next;
                    if (after == "") break;
                }
                // The shared dictionary is replaced only after every page has loaded. A failure
                // partway leaves the previous favorites untouched.
                networkFavorites.Clear();
                foreach (KeyValuePair<string, TreeLibrary.Entry> pair in remote) networkFavorites.Add(pair.Key, pair.Value);
                editor.SetFavoriteTrees(networkFavorites.Values);
                // Thumbnails start after the list is shown and load independently, each carrying
                // this generation.
                foreach (string id in thumbnails) LoadFavoriteThumbnail(id, generation);
            } catch (Exception ex) {
                if (!ShowableNetworkError(ex)) throw;
                if (!quitting && generation == marketSessionGeneration) editor.LibraryMessage(AppLanguage.T("Не удалось обновить понравившиеся ёлки. Проверьте сервер рынка и вход в профиль."));
            }
        }

        private async void LoadFavoriteThumbnail(string id, int generation) {
            // Without a cancellation source no thumbnail is requested. Taking the token now ties
            // this load to the current source.
            if (networkThumbnailCancel == null) return;
            var cancellation = networkThumbnailCancel.Token;
            try {
                BitmapSource image = await networkThumbnailLoader.LoadAsync(id, cancellation);
                TreeLibrary.Entry entry;
                // The preview is set only if the tree is still among the favorites, because the
                // list may have been rebuilt during the download.
                if (!quitting && !cancellation.IsCancellationRequested && generation == marketSessionGeneration && networkFavorites.TryGetValue(id, out entry))
                    entry.SetPreview(image);
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                // Cancellation is ignored silently, and library errors are tolerated along with
                // showable network errors.
                if (!ShowableNetworkError(ex) && !LibraryError(ex)) throw;
            }
        }

        private async void RemoveNetworkHeart(string id) {
            if (String.IsNullOrEmpty(id)) return;
            await SetNetworkHeart(id, false);
        }

        /// <summary>
        /// While a load runs, only the newest filter is kept, and each call overwrites the last.
        /// RunPendingMarketFilter picks it up once the current load ends.
        /// </summary>
        private async void LoadNetworkCatalogAsync(NetworkMarketFilter filter) {
            if (filter == null) return;
            if (networkMarketBusy) {
                pendingNetworkFilter = filter;
                return;
            }
            networkMarketBusy = true;
            int generation = marketSessionGeneration;
            ResetNetworkThumbnails();
            editor.NetworkMessage(AppLanguage.T("Загрузка каталога..."));
            try {
                // A cached page, when there is one and the editor accepts it, is shown first. The
                // live search below then replaces it.
                MarketNetworkPage cached = await marketNetwork.CachedSearch(filter);
                if (cached != null && !quitting && generation == marketSessionGeneration
                    && editor.ApplyNetworkPage(cached, filter)) {
                    LoadNetworkThumbnails(cached);
                    editor.NetworkMessage(AppLanguage.IsEnglish ? "Updating catalog…" : "Обновляем каталог…");
                }
                MarketNetworkPage page = await marketNetwork.Search(filter.After, filter.Query,
                    filter.Sort, filter.TreeColor, filter.Colors, filter.Exact);
                if (!quitting && generation == marketSessionGeneration && editor.ApplyNetworkPage(page, filter)) {
                    // Thumbnail state from the cached page is reset before loading thumbnails for
                    // the fresh page.
                    ResetNetworkThumbnails();
                    LoadNetworkThumbnails(page);
                }
            } catch (Exception ex) {
                if (!ShowableNetworkError(ex)) throw;
                if (!quitting && generation == marketSessionGeneration)
                    editor.NetworkMessage(MarketConnectionPolicy.Message(ex));
            } finally {
                // Clearing the flag in finally means an error never leaves the catalog stuck as
                // busy.
                networkMarketBusy = false;
                RunPendingMarketFilter();
            }
        }
    }
}
