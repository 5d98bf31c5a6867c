/*
 * Opens market inspection cards, links the current license to the market account, reports or
 * withdraws publications, and builds share cards from the live tree or a saved library entry. The
 * market handlers note marketSessionGeneration and the current marketInspection window before
 * awaiting. After each await they check quitting, that generation and, in most places, that the
 * same card is still open, so results from an older session or a replaced card are dropped. Busy
 * flags refuse a second request while one is running and are cleared in finally blocks; report and
 * withdraw then call RunPendingMarketFilter.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using Microsoft.Win32;
using Rendano.Licensing;

namespace DesktopFir
{
    internal sealed partial class FirWindow : Window
    {
        private async void InspectMarketTreeAsync(string id)
        {
            if (quitting) return;
            // Close the previous card before the new window opens so two never overlap.
            var generation = marketSessionGeneration;
            CloseMarketInspection();
            // The card opens at once in a loading state and is filled in after the download. The
            // apply and save callbacks check quitting when clicked, because the card can stay open
            // long after this method returns.
            var window = new MarketTreeWindow(editor, AppLanguage.T("Ёлка с рынка"), "",
                () => { if (!quitting) ApplyNetworkTree(id); },
                () => { if (!quitting) SaveNetworkTree(id); });
            marketInspection = window;
            // The field is cleared only if it still points to this window, so closing an old card
            // cannot drop the reference to a newer one.
            window.Closed += (sender, eventArgs) => { if (ReferenceEquals(marketInspection, window)) marketInspection = null; };
            window.Show();
            try
            {
                MarketNetworkTree remote = await marketNetwork.Detail(id);
                // The same three-part check follows each await, because the user may close or
                // replace the card, or the session may change, while the request or capture runs.
                if (quitting || generation != marketSessionGeneration || marketInspection != window) return;
                var image = await CaptureSavedTreeAsync(RemoteEntry(remote));
                if (quitting || generation != marketSessionGeneration || marketInspection != window) return;
                window.Title = remote.Title;
                window.SetTreeCaption(remote.Title, remote.Author);
                window.SetPicture(image);
                // A logged-in owner, either flagged by the server or matched by account id, gets
                // only withdraw. Everyone else gets report and block, and their withdraw action is
                // null.
                var own = marketAccount.LoggedIn && (remote.Own || remote.AuthorId == marketAccount.AccountId);
                window.SetManagement(
                    own ? null : (Action<string>)(reason => ReportMarketTreeAsync(id, reason)),
                    own ? (Action)(() => WithdrawMarketTreeAsync(id)) : null,
                    own ? null : (Action)(() => editor.RequestNetworkBlock(id)));
                // The share card reuses the image already captured for this card instead of
                // rendering it again.
                window.SetShare(() => OpenRemoteShareCard(window, remote, image));
            }
            catch (Exception failure) when (ShowableNetworkError(failure) || LibraryError(failure))
            {
                // Only displayable network errors and library errors are caught, and the card
                // shows its failure state only if it is still current.
                if (!quitting && generation == marketSessionGeneration && marketInspection == window) window.Failed();
            }
        }

        private async void LinkCurrentMarketLicenseAsync()
        {
            // Linking needs a logged-in account and a licensing client that is required and
            // present; otherwise nothing is sent.
            if (quitting || marketAccount == null || !marketAccount.LoggedIn ||
                licensing == null || !licensing.Required || licensing.Client == null) return;
            if (marketLicenseLinkBusy) return;
            var service = licensing.Client;
            var accountId = marketAccount.AccountId;
            // Skips the request when this account and this exact client object were already
            // linked.
            if (linkedMarketAccount == accountId && ReferenceEquals(linkedLicenseService, service)) return;
            if (licensing.Status.Lease != LeaseState.Valid) return;
            marketLicenseLinkBusy = true;
            // The account is given the licensing client before the call so LinkCurrentLicense can
            // use it.
            marketAccount.LicenseService = service;
            try
            {
                await marketAccount.LinkCurrentLicense();
                // The pair is recorded only if neither the account nor the client changed during
                // the await. Failures caught below are swallowed and leave the pair unrecorded, so
                // a later call tries again.
                if (!quitting && marketAccount.AccountId == accountId && ReferenceEquals(licensing.Client, service))
                {
                    linkedMarketAccount = accountId;
                    linkedLicenseService = service;
                }
            }
            catch (Exception failure) when (
                ShowableNetworkError(failure) || failure is TransportFailure || failure is System.Security.Cryptography.CryptographicException)
            {
            }
            finally { marketLicenseLinkBusy = false; }
        }

        private async void ReportMarketTreeAsync(string id, string reason)
        {
            if (quitting || networkMarketBusy) return;
            // A user who is not logged in is sent to the account screen instead of sending a
            // report.
            if (!marketAccount.LoggedIn) { OpenMarketAccount(); return; }
            var generation = marketSessionGeneration;
            // The card is noted now so the thank-you or error text goes only to the card that
            // started the report.
            var window = marketInspection;
            networkMarketBusy = true;
            try
            {
                await marketNetwork.Report(id, reason);
                if (!quitting && generation == marketSessionGeneration && marketInspection == window && window != null)
                    window.Message(AppLanguage.IsEnglish ? "Thank you. The report has been sent for review." : "Спасибо. Жалоба отправлена на проверку.");
            }
            catch (Exception failure) when (ShowableNetworkError(failure))
            {
                if (!quitting && generation == marketSessionGeneration && marketInspection == window && window != null)
                    window.Message(AppLanguage.IsEnglish ? "Could not send the report. Please try again." : "Не удалось отправить жалобу. Попробуйте ещё раз.");
            }
            finally { networkMarketBusy = false; RunPendingMarketFilter(); }
        }

        private async void WithdrawMarketTreeAsync(string id)
        {
            if (quitting || networkMarketBusy || !marketAccount.LoggedIn) return;
            // Anything but Yes cancels before the busy flag is set.
            if (RendanoMessageBox.Show(AppLanguage.IsEnglish
                    ? "Remove this publication from the market? Your saved tree will remain."
                    : "Снять публикацию с рынка? Сохранённая ёлка останется.",
                    AppLanguage.IsEnglish ? "Remove publication" : "Снять публикацию", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var generation = marketSessionGeneration;
            var window = marketInspection;
            networkMarketBusy = true;
            try
            {
                await marketNetwork.Withdraw(id);
                // Only the session generation is checked here, so the tree is removed from the
                // editor even if the card was closed meanwhile. The card is closed only if it is
                // still the one that started the withdrawal.
                if (quitting || generation != marketSessionGeneration) return;
                editor.RemoveNetworkTree(id);
                if (marketInspection == window && window != null) CloseMarketInspection();
                editor.NetworkMessage(AppLanguage.IsEnglish ? "The publication has been removed. Your saved tree is unchanged." : "Публикация снята с рынка. Сохранённая ёлка не изменена.");
            }
            catch (Exception failure) when (ShowableNetworkError(failure))
            {
                if (!quitting && generation == marketSessionGeneration && marketInspection == window && window != null)
                    window.Message(AppLanguage.IsEnglish ? "Could not remove the publication. Please try again." : "Не удалось снять публикацию. Попробуйте ещё раз.");
            }
            finally { networkMarketBusy = false; RunPendingMarketFilter(); }
        }

        private async void ShareCurrentTreeAsync()
        {
            // Without license access the license screen opens instead of a share card.
            if (!LicenseAccess) { OpenLicense(); return; }
            // At most one live share card exists; a second request brings the open one to the
            // front.
            if (shareCard != null) { shareCard.Activate(); return; }
            if (shareCaptureBusy) return;
            shareCaptureBusy = true;
            try
            {
                // Pending edits are committed and in-progress gestures, strands, previews and
                // selection are cleared so the capture shows the settled tree.
                CommitDarkness(); CommitAmount(); CommitStyle();
                CancelGesture(); CancelStrand(); ClearDropPreview(); SelectTarget(null);
                // Wait out a settling light change, bounded so a stuck animation cannot trap the user.
                var sw = Stopwatch.StartNew();
                // Polls every 25 ms, so the 8-second bound allows about 320 checks. The loop also
                // stops if the app is quitting or license access is lost.
                while (!quitting && LicenseAccess &&
                       (lightingBusy || lightingPending || lightTimer.IsEnabled || baseLightTimer.IsEnabled))
                {
                    // The timeout is thrown as an InvalidOperationException so the catch below
                    // shows its text as an information message.
                    if (sw.Elapsed.TotalSeconds > 8)
                        throw new InvalidOperationException(AppLanguage.IsEnglish
                            ? "The tree is still updating. Try again in a moment."
                            : "Ёлка ещё обновляется. Повторите через мгновение.");
                    await Task.Delay(25);
                }
                if (quitting || !LicenseAccess) return;
                var image = ShareCardRenderer.CaptureTree(surface);
                var statistics = ShareCardStatistics.FromScene(scene);
                // An imported tree keeps its original author; otherwise the author is the
                // logged-in user's nickname.
                var author = currentImportedTree != null
                    ? ShareAuthorPolicy.Imported(currentImportedTree.Author)
                    : ShareAuthorPolicy.Own(marketAccount.LoggedIn, marketAccount.Nickname);
                shareCard = CreateShareCard(editor, image, statistics, author);
                // Clearing the field on close lets the next share request build a new card.
                shareCard.Closed += (sender, eventArgs) => shareCard = null;
                shareCard.Show();
            }
            catch (InvalidOperationException failure)
            {
                RendanoMessageBox.Show(editor, failure.Message,
                    AppLanguage.T("Приложение СНЕЖНО"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { shareCaptureBusy = false; }
        }

        /// <summary>Builds a saved tree's image from a copy of its entry and opens its share card.</summary>
        private async void ShareLibraryEntryAsync(string id)
        {
            // A request is ignored while another saved card is being prepared or when there is no
            // library.
            if (preparingSavedCard || library == null) return;
            var snapshot = library.Find(id);
            if (snapshot == null) return;
            var entry = new TreeLibrary.Entry { Data = new XElement(snapshot.Data) };
            preparingSavedCard = true;
            editor.LibraryMessage(AppLanguage.T("Готовим открытку из сохранённой ёлки..."));
            try
            {
                BitmapSource image = await CaptureSavedTreeAsync(entry);
                // Nothing is shown if the editor window was hidden during the capture.
                if (quitting || !editor.IsVisible) return;
                FirSnow.Accumulation accumulation;
                // The scene is read from the same copied entry so the statistics match the
                // captured image.
                var scene = TreeLibrary.ReadDesign(entry, out accumulation);
                var statistics = ShareCardStatistics.FromScene(scene);
                var author = entry.IsImported
                    ? ShareAuthorPolicy.Imported(entry.Author)
                    : ShareAuthorPolicy.Own(marketAccount.LoggedIn, marketAccount.Nickname);
                editor.LibraryMessage("");
                // ShowDialog is modal, so preparingSavedCard stays set until the dialog closes,
                // which blocks a second saved card until then.
                CreateShareCard(editor, image, statistics, author).ShowDialog();
            }
            catch (Exception failure) when (LibraryError(failure) || failure is ArgumentException || failure is NotSupportedException)
            {
                // The library, argument and unsupported-format errors caught here leave only a
                // status message.
                if (!quitting)
                    editor.LibraryMessage(AppLanguage.T("Не удалось создать открытку из сохранённой ёлки. Файлы и текущая ёлка не изменены."));
            }
            finally
            {
                preparingSavedCard = false;
            }
        }
    }
}
