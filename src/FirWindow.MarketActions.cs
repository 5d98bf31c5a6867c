/*
 * Runs the window's market actions: publishing saved trees, applying or saving a market tree,
 * setting hearts, re-reading like counts and blacklisting authors. The publish, apply, save and
 * blacklist actions take the shared networkMarketBusy flag so only one runs at a time, and release
 * it in a finally block that also calls RunPendingMarketFilter. Before awaiting, most actions copy
 * marketSessionGeneration, and after each await they compare it and check quitting, so results and
 * errors from an ended session or a closing window are dropped without a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using FormsKeys = System.Windows.Forms.Keys;
using FormsScreen = System.Windows.Forms.Screen;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace DesktopFir {
    internal sealed partial class FirWindow : Window {
        /// <summary>
        /// Async void, so every failure must be caught here. It silently does nothing while another
        /// market action is busy, when signed out, or when no library is loaded.
        /// </summary>
        private async void PublishOnMarket(MarketPublishRequest request) {
            if (networkMarketBusy || request == null || !marketAccount.LoggedIn || library == null) {
                return;
            }

            // A request with a Batch publishes every item in it, and one without publishes only
            // itself. An empty batch or one of six or more items returns before anything is shown.
            MarketPublishRequest[] requests = request.Batch ?? new[] { request };
            if (requests.Length < 1 || requests.Length > 5) {
                return;
            }

            // The flag is set before the first await, so a second click during publication is
            // ignored by the guard above.
            networkMarketBusy = true;
            int generation = marketSessionGeneration;
            editor.MarketMessage(AppLanguage.IsEnglish ? "Preparing publication…" : "Готовим публикацию…");
            try {
                var publications = new List<Dictionary<string, object>>();
                foreach (MarketPublishRequest item in requests) {
                    TreeLibrary.Entry entry = library.Find(item.SavedTreeId);
                    // A saved tree missing from the library aborts the whole batch before anything
                    // is sent.
                    if (entry == null) {
                        throw new InvalidOperationException();
                    }
                    FirSnow.Accumulation accumulation;
                    // The design is read from a recoloured copy of the entry, so the local entry
                    // keeps its own colour. A policy problem is thrown so the general catch shows
                    // its text as written.
                    Scene design = TreeLibrary.ReadDesign(MarketTreeAppearance.Copy(entry, item.TreeColor), out accumulation);
                    string problem = MarketPublicationPolicy.Problem(design);
                    if (problem != null) {
                        throw new InvalidOperationException(problem);
                    }
                    // The preview is taken from a fresh recoloured copy. If the session changed
                    // during capture, the method returns without a message, and the finally block
                    // still clears the busy flag.
                    BitmapSource image = await CaptureSavedTreeAsync(MarketTreeAppearance.Copy(entry, item.TreeColor));
                    if (quitting || generation != marketSessionGeneration) {
                        return;
                    }
                    // Publications are added in request order. This order matters because the
                    // returned ids are later matched to saved trees by position.
                    publications.Add(MarketNetworkClient.PreparePublication(
                        item.Name,
                        SceneTreeColor.Detect(design),
                        item.Colors,
                        item.Anonymous,
                        design,
                        accumulation,
                        MarketCardRenderer.Encode(image, item.Background),
                        item.Background));
                }

                // The whole batch goes in one call. Published false means the server accepted the
                // trees for review, not for immediate listing.
                MarketPublicationBatch batch = await marketNetwork.PublishBatchWithStatus(publications);
                string[] ids = batch.Ids;
                string outcome = batch.Published
                    ? (AppLanguage.IsEnglish ? "Published on the market. " : "Опубликовано на рынке. ")
                    : (AppLanguage.IsEnglish ? "Sent for review. " : "Отправлено на проверку. ");
                try {
                    // Saved tree ids and returned ids are paired by index. For example, requests
                    // A, B and C with ids x, y and z link A to x, B to y and C to z.
                    library.LinkPublications(requests.Select(item => item.SavedTreeId).ToArray(), ids);
                    editor.SetSavedTrees(library.Entries, currentSavedTree);
                } catch (Exception error) when (LibraryError(error)) {
                    // The server has already accepted the trees at this point, so the outcome is
                    // still reported, with a note that only the local link was lost.
                    editor.MarketMessage(outcome + (AppLanguage.IsEnglish
                        ? "The publication link could not be saved locally."
                        : "Не удалось сохранить связь с публикацией на этом устройстве."));
                    return;
                }
                if (!quitting && generation == marketSessionGeneration) {
                    editor.MarketMessage(outcome + (AppLanguage.IsEnglish
                        ? "You can publish again in 10 minutes."
                        : "Следующая публикация — через 10 минут."));
                }
            } catch (MarketServiceException error) {
                if (!quitting && generation == marketSessionGeneration) {
                    // Known service codes get specific texts. Any other code falls back to a
                    // generic connection-and-profile message. The English chain below mirrors this
                    // one code for code.
                    string russian = error.Code == "publish_cooldown" ? "Публиковать можно раз в 10 минут. В следующий раз выберите несколько ёлок сразу."
                        : error.Code == "too_few_ornaments" ? "На каждой ёлке должно быть не меньше 10 игрушек."
                        : error.Code == "borrowed_design" ? "На рынок можно отправить только собственное оформление."
                        : error.Code == "duplicate_design" ? "Такое оформление уже отправлено на рынок. Повторная публикация не нужна."
                        : error.Code == "catalog_limit" ? "Лимит публикаций исчерпан. Попробуйте позже."
                        : "Не удалось отправить публикацию. Проверьте подключение и профиль.";
                    string english = error.Code == "publish_cooldown" ? "Please wait 10 minutes between submissions. You can select several trees at once."
                        : error.Code == "too_few_ornaments" ? "Each tree needs at least 10 ornaments."
                        : error.Code == "borrowed_design" ? "Only your own decoration can be published."
                        : error.Code == "duplicate_design" ? "This design has already been submitted."
                        : error.Code == "catalog_limit" ? "The publication limit has been reached. Please try again later."
                        : "Could not submit the trees. Check your connection and profile.";
                    editor.MarketMessage(AppLanguage.IsEnglish ? english : russian);
                }
            } catch (Exception error) when (ShowableNetworkError(error)) {
                if (!quitting && generation == marketSessionGeneration) {
                    // Invalid operations come from the checks above and carry a user-facing
                    // message. Other network errors get a generic text.
                    editor.MarketMessage(error is InvalidOperationException
                        ? error.Message
                        : AppLanguage.T("Не удалось отправить ёлку. Проверьте профиль, сервер, название и цвета оформления."));
                }
            } finally {
                networkMarketBusy = false;
                RunPendingMarketFilter();
            }
        }

        /// <summary>
        /// Fetches the tree's details, turns them into a library entry with RemoteEntry and loads
        /// it into the editor. LoadLibraryTree's result picks the success or failure message.
        /// </summary>
        private async void ApplyNetworkTree(string id) {
            if (networkMarketBusy || library == null) {
                return;
            }

            networkMarketBusy = true;
            int generation = marketSessionGeneration;
            editor.NetworkMessage(AppLanguage.T("Загружаем ёлку..."));
            try {
                var tree = await marketNetwork.Detail(id);
                if (quitting || generation != marketSessionGeneration) {
                    return;
                }
                bool ready = LoadLibraryTree(RemoteEntry(tree), true);
                editor.NetworkMessage(AppLanguage.T(ready ? "Ёлка с рынка применена. Автор сохранён." : "Не удалось загрузить ёлку с рынка."));
            } catch (Exception error) when (ShowableNetworkError(error)) {
                if (!quitting && generation == marketSessionGeneration) {
                    editor.NetworkMessage(AppLanguage.T("Не удалось загрузить ёлку с рынка."));
                }
            } finally {
                networkMarketBusy = false;
                RunPendingMarketFilter();
            }
        }

        /// <summary>
        /// Adds a market tree to the local library without touching the tree currently open in the
        /// editor.
        /// </summary>
        private async void SaveNetworkTree(string id) {
            if (networkMarketBusy || library == null) {
                return;
            }

            networkMarketBusy = true;
            int generation = marketSessionGeneration;
            editor.NetworkMessage(AppLanguage.T("Сохраняем ёлку с рынка..."));
            try {
                var tree = await marketNetwork.Detail(id);
                if (quitting || generation != marketSessionGeneration) {
                    return;
                }
                // Never trust server geometry.
                PortableTreeDesign imported = PortableTreeCodec.ImportWithSnow(
                    PortableTreeCodec.ExportWithSnow(tree.Design.Scene, tree.Design.Snow));
                BitmapSource thumbnail = null;
                // A thumbnail is fetched only when the server reports one. A failed fetch leaves
                // it null and the save goes on.
                if (tree.HasThumbnail) {
                    try {
                        thumbnail = await networkThumbnailLoader.LoadAsync(id, System.Threading.CancellationToken.None);
                    } catch (Exception error) when (ShowableNetworkError(error)) {
                        // A preview is optional.
                    }
                }
                // Checked again because the thumbnail download is a second await that the session
                // may not survive.
                if (quitting || generation != marketSessionGeneration) {
                    return;
                }
                // The author name, author id and market id are stored with the entry.
                var saved = library.SaveImported(
                    tree.Title,
                    tree.Author,
                    tree.AuthorId,
                    tree.Id,
                    imported.Scene,
                    imported.Snow,
                    thumbnail);
                editor.SetSavedTrees(library.Entries, currentSavedTree);
                // Keeps the market's like count for the new library entry.
                editor.RememberLibraryLikes(tree.Id, tree.Likes);
                editor.NetworkMessage(AppLanguage.T("Сохранено в «Мои ёлки»: «") + saved.Name
                    + AppLanguage.T("». Автор указан, текущая ёлка не изменена."));
            } catch (Exception error) when (ShowableNetworkError(error) || LibraryError(error)) {
                if (!quitting && generation == marketSessionGeneration) {
                    editor.NetworkMessage(AppLanguage.T("Не удалось сохранить сетевую ёлку. Проверьте сервер и библиотеку."));
                }
            } finally {
                networkMarketBusy = false;
                RunPendingMarketFilter();
            }
        }

        /// <summary>
        /// Async void wrapper for UI callbacks. The Task version below can be awaited by other
        /// code.
        /// </summary>
        private async void ToggleNetworkHeart(string id, bool on) { await SetNetworkHeart(id, on); }

        /// <summary>
        /// This method does not take the busy flag, so it can run during other market actions. It
        /// requires sign-in and shows the server's returned count and state rather than the
        /// requested value, then reloads favourites.
        /// </summary>
        private async System.Threading.Tasks.Task SetNetworkHeart(string id, bool on) {
            if (!marketAccount.LoggedIn) {
                return;
            }
            int generation = marketSessionGeneration;
            try {
                var result = await marketNetwork.Heart(id, on);
                if (quitting || generation != marketSessionGeneration) {
                    return;
                }
                editor.SetNetworkHeart(id, result.Likes, result.Hearted);
                await RefreshNetworkFavorites();
            } catch (Exception error) when (ShowableNetworkError(error)) {
                if (!quitting && generation == marketSessionGeneration) {
                    // The text also tells the user that one's own tree cannot be rated.
                    editor.NetworkMessage(AppLanguage.T("Не удалось изменить оценку. Собственную ёлку оценить нельзя."));
                }
            }
        }

        /// <summary>
        /// Returns the current like count, or null when quitting, when the market is not
        /// configured, when the call fails, or when the server returns a different tree. For
        /// example, a request for "a" answered with a tree whose id is "b" returns null. This
        /// method does not require sign-in.
        /// </summary>
        private async System.Threading.Tasks.Task<int?> RefreshRemoteLikes(string id) {
            if (quitting || marketNetwork == null || marketAccount == null || !marketAccount.IsConfigured) {
                return null;
            }
            try {
                MarketNetworkTree tree = await marketNetwork.Detail(id);
                return tree.Id == id ? (int?)tree.Likes : null;
            } catch (Exception error) when (ShowableNetworkError(error)) {
                return null;
            }
        }

        /// <summary>
        /// Hides an author's trees for the signed-in user. When signed out, it opens the account
        /// window instead.
        /// </summary>
        private async void BlacklistAuthor(string id) {
            if (quitting || networkMarketBusy) {
                return;
            }
            if (!marketAccount.LoggedIn) {
                OpenMarketAccount();
                return;
            }
            int generation = marketSessionGeneration;
            // The inspection window open at the start is kept, so an error is shown in it only if
            // that same window is still the current inspection after the await.
            MarketTreeWindow window = marketInspection;
            networkMarketBusy = true;
            try {
                await marketAccount.SetBlacklist(id, true);
                // The success message checks only quitting, not the session generation.
                if (!quitting) {
                    editor.NetworkMessage(AppLanguage.IsEnglish
                        ? "This author's trees are hidden for you. Manage the blacklist in your profile."
                        : "Ёлки автора скрыты для вас. Управлять чёрным списком можно в профиле.");
                }
            } catch (Exception error) when (ShowableNetworkError(error)) {
                if (!quitting && generation == marketSessionGeneration && ReferenceEquals(marketInspection, window) && window != null) {
                    window.Message(AppLanguage.IsEnglish
                        ? "Could not add the author to your blacklist. Please try again."
                        : "Не удалось добавить автора в чёрный список. Попробуйте ещё раз.");
                }
            } finally {
                networkMarketBusy = false;
                RunPendingMarketFilter();
            }
        }
    }
}
