/*
 * Runs the update flow (checks, notices, the update or rollback offer, a background download and
 * the handoff to the installer) and prunes old update files; it also covers tree wind, a
 * diagnostics report and onboarding. The interlocked updateBusy flag is shared by checks and
 * installs: a worker is started only after the flag moves from 0 to 1, and the flag goes back to 0
 * on the dispatcher thread. Control goes from CheckUpdates to SetAvailableUpdate, then to
 * NotifyUpdate or OfferUpdate, then OfferRelease, Download, InstallAndClose and finally
 * RequestShutdown. Onboarding is queued at ContextIdle and retried by a 250 ms timer until it can
 * be shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Rendano.Licensing;

namespace DesktopFir
{
    sealed partial class FirWindow : Window
    {
        /// <summary>
        /// 40 ms gives 25 ticks per second.
        /// </summary>
        static readonly TimeSpan IdlePointerInterval = TimeSpan.FromMilliseconds(40);
        /// <summary>
        /// 16 ms gives about 62.5 ticks per second.
        /// </summary>
        static readonly TimeSpan MovingPointerInterval = TimeSpan.FromMilliseconds(16);

        /// <summary>
        /// Mutable holder with public fields only; unset fields keep the language defaults (null,
        /// zero, false).
        /// </summary>
        sealed class SpanStart
        {
            public Decoration Item;
            public Point A;
            public Point B;
            public int Plane;
            public int Pieces;
            public bool MoveA;
            public bool MoveB;
        }

        /// <summary>
        /// Pairs an angle with a speed; both start at zero.
        /// </summary>
        sealed class Swing
        {
            public double Angle;
            public double Speed;
        }

        /// <summary>
        /// The guards run in order. Quitting returns without a message, and every other refusal
        /// shows an information box before CheckUpdates(true) is reached.
        /// </summary>
        void ManualUpdateCheck()
        {
            if (quitting)
                return;
            if (updater == null)
            {
                RendanoMessageBox.Show(AppLanguage.T("В этой сборке проверка обновлений пока не настроена."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!InstalledHere())
            {
                RendanoMessageBox.Show(AppLanguage.T("Проверка обновлений доступна в установленной версии приложения."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // CompareExchange with 0 and 0 is only an atomic read. CheckUpdates still claims the
            // flag itself, so if another check wins in between, this call returns without a
            // message.
            if (Interlocked.CompareExchange(ref updateBusy, 0, 0) != 0)
            {
                RendanoMessageBox.Show(AppLanguage.T("Проверка или установка обновления уже выполняется."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CheckUpdates(true);
        }

        /// <summary>
        /// Files are handled one at a time with their own catch blocks, so a locked or protected
        /// file is skipped and the rest are still processed. The outer catch covers failures while
        /// listing the directory.
        /// </summary>
        void CleanupOldUpdateFiles()
        {
            try
            {
                if (!System.IO.Directory.Exists(UpdateDirectory))
                    return;
                foreach (string path in System.IO.Directory.GetFiles(UpdateDirectory))
                {
                    string name = System.IO.Path.GetFileName(path);
                    // Only names with exactly 32 lowercase hex digits are touched; any other file
                    // in the directory is left alone even if it is old.
                    if (!Regex.IsMatch(name,
                            "^(?:update-helper-[0-9a-f]{32}\\.exe|update-manifest-[0-9a-f]{32}\\.json|rendano-update-[0-9a-f]{32}\\.exe)$",
                            RegexOptions.CultureInvariant))
                    {
                        continue;
                    }
                    // A file last written more than 7 days before now (UTC) is deleted.
                    try { if (System.IO.File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-7)) System.IO.File.Delete(path); }
                    catch (System.IO.IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Keep several rollback points, but avoid letting repeated updates consume disk indefinitely.
                List<string> snapshots = new List<string>();
                // The wildcard matches any middle part, so the regex then keeps only names with a
                // 32-digit hex id.
                foreach (string path in System.IO.Directory.GetFiles(UpdateDirectory, "pre-update-*.exe"))
                    if (Regex.IsMatch(System.IO.Path.GetFileName(path), "^pre-update-[0-9a-f]{32}\\.exe$", RegexOptions.CultureInvariant)) snapshots.Add(path);
                // Sorts newest first by comparing b to a.
                snapshots.Sort(delegate(string a, string b) { return System.IO.File.GetLastWriteTimeUtc(b).CompareTo(System.IO.File.GetLastWriteTimeUtc(a)); });
                // Indexes 0 and 1, the two newest snapshots, are never deleted. With five
                // snapshots, indexes 2 to 4 are deleted only if they are more than 30 days old.
                for (int i = 2; i < snapshots.Count; i++)
                    try { if (System.IO.File.GetLastWriteTimeUtc(snapshots[i]) < DateTime.UtcNow.AddDays(-30)) System.IO.File.Delete(snapshots[i]); }
                    catch (System.IO.IOException) { }
                    catch (UnauthorizedAccessException) { }
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A null release means no update is available: the menu item goes back to the check text
        /// and the editor's update marker is cleared.
        /// </summary>
        void SetAvailableUpdate(UpdateClient.Release release)
        {
            availableUpdate = release;
            if (updateItem != null)
                updateItem.Text = release == null
                    ? AppLanguage.T("Проверить обновления")
                    : AppLanguage.T("Обновить до версии ") + release.Version;
            editor.SetUpdateAvailable(release != null);
        }
        /// <summary>
        /// Shows at most one notice at a time, and at most one per version while lastNotifiedUpdate
        /// holds it. Nothing is shown when the user has turned off automatic checks.
        /// </summary>
        void NotifyUpdate(UpdateClient.Release release)
        {
            if (updateNotification != null || lastNotifiedUpdate == release.Version || !editor.AutomaticUpdateChecks)
                return;
            // Clicking the notice starts a fresh manual check rather than using this release, so
            // the guards and eligibility tests run again.
            UpdateNotification notice = new UpdateNotification(release.Version, delegate
            {
                if (quitting || !LicenseAccess)
                    return;
                ManualUpdateCheck();
            });
            // Clears the field only if it still refers to this notice, so a notice that closes
            // late cannot clear a newer one.
            notice.Closed += delegate { if (updateNotification == notice) updateNotification = null; };
            updateNotification = notice;
            notice.Show();
            lastNotifiedUpdate = release.Version;
        }
        /// <summary>
        /// When manual is true, each outcome gives the user feedback. When it is false, only the
        /// menu state and the notice change.
        /// </summary>
        void CheckUpdates(bool manual)
        {
            CheckRollbackAvailability();
            // Eligibility for the private channel is checked before the busy flag is claimed, so a
            // refused check never leaves the flag set.
            if (updater != null && updater.IsPrivate && !PrivateUpdateEligible())
            {
                SetAvailableUpdate(null);
                if (manual)
                    RendanoMessageBox.Show(AppLanguage.T("Для обновления нужна действующая активация."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The check is skipped while an offer dialog is open or another check or install holds
            // updateBusy.
            if (updater == null || quitting || updateOfferOpen || Interlocked.CompareExchange(ref updateBusy, 1, 0) != 0)
                return;
            // The running version is read on the UI thread and captured for the worker.
            Version current = Assembly.GetExecutingAssembly().GetName().Version;
            Task.Run(delegate
            {
                UpdateClient.Release release = null;
                Exception error = null;
                try { release = updater.Check(current); }
                catch (Exception exception) { if (exception is OutOfMemoryException || exception is System.Threading.ThreadAbortException) throw; error = exception; }
                Dispatcher.BeginInvoke((Action)delegate
                {
                    // The flag is reset before the quitting test, so it is never left set when the
                    // app exits during a check.
                    Interlocked.Exchange(ref updateBusy, 0);
                    if (quitting)
                        return;
                    // Eligibility is tested again because activation can change while the network
                    // call runs.
                    if (updater.IsPrivate && !PrivateUpdateEligible())
                    {
                        SetAvailableUpdate(null);
                        return;
                    }
                    if (error != null)
                    {
                        SetAvailableUpdate(null);
                        if (manual)
                            RendanoMessageBox.Show(AppLanguage.T("Не удалось проверить обновления. Попробуйте позже."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    SetAvailableUpdate(release);
                    if (release != null)
                    {
                        // A manual check opens the offer at once; an automatic one only raises the
                        // notice.
                        if (manual)
                            OfferUpdate();
                        else
                            NotifyUpdate(release);
                    }
                    else if (manual)
                        RendanoMessageBox.Show(AppLanguage.T("У вас установлена актуальная версия."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                });
            });
        }

        void OfferUpdate()
        {
            OfferRelease(availableUpdate, false);
        }
        /// <summary>
        /// The release's Rollback flag must match the requested mode, so an update offer never
        /// installs a rollback release and a rollback offer never installs an update.
        /// </summary>
        void OfferRelease(UpdateClient.Release release, bool rollback)
        {
            if (release == null || release.Rollback != rollback || quitting)
                return;
            if (updater.IsPrivate && !PrivateUpdateEligible())
            {
                SetAvailableUpdate(null);
                RendanoMessageBox.Show(AppLanguage.T("Для обновления нужна действующая активация."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            bool silent = false;
            if (rollback)
            {
                bool perUser;
                // A rollback stops quietly when the installation state cannot be determined. When
                // the app is installed for all users rather than per user, the rollback is silent:
                // there is no restart, the user starts it from the shortcut, and download errors
                // are not shown.
                if (!UpdatePaths.TryGetInstallation(AppDomain.CurrentDomain.BaseDirectory, out perUser)) return;
                silent = !perUser;
            }
            bool english = AppLanguage.IsEnglish;
            // While this is set, CheckUpdates will not start. The finally block clears it even if
            // the dialog throws.
            updateOfferOpen = true;
            bool approved;
            try
            {
                if (rollback)
                {
                    string prompt = english
                        ? "Roll back to version " + release.Version + "? Your saved trees and settings will be backed up before installation."
                        : "Откатить до версии " + release.Version + "? Перед установкой прежней версии сохраним резервную копию ваших ёлок и настроек.";
                    prompt += silent
                        ? (english ? " When it is finished, start RENDANO from its shortcut." : " После завершения запустите «Снежно» с ярлыка.")
                        : (english ? " The app will restart afterwards." : " После установки приложение перезапустится.");
                    approved = RendanoMessageBox.Show(editor, prompt, Title,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
                else
                {
                    // The notes are fetched through the delegate, so the window decides when to
                    // load them. A dialog closed without a result counts as a refusal.
                    bool? choice = new UpdateNotesWindow(editor, release.Version, delegate { return updater.GetNotes(release); }, release.Size).ShowDialog();
                    approved = (choice ?? false);
                }
            }
            finally { updateOfferOpen = false; }
            if (!approved || quitting)
                return;
            // The flag is claimed only after approval. If a check took it while the dialog was
            // open, the install is dropped silently.
            if (Interlocked.CompareExchange(ref updateBusy, 1, 0) != 0)
                return;
            // The menu item stays disabled until a failure path enables it again; on success the
            // app closes.
            updateItem.Enabled = false;
            // The private channel asks the licence client for the download address.
            updater.LicenseService = licensing != null && licensing.Required ? licensing.Client : null;
            UpdateDownloadProgress progress = null;
            // If the progress window cannot be created, a tray balloon is shown instead and
            // progress updates are skipped.
            try { progress = new UpdateDownloadProgress(rollback, silent); progress.Show(); }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException || exception is System.Threading.ThreadAbortException) throw;
                progress = null;
                try { tray.ShowBalloonTip(7000, Title, AppLanguage.T("Скачиваем и проверяем обновление."), System.Windows.Forms.ToolTipIcon.Info); }
                catch (Exception inner) { if (inner is OutOfMemoryException || inner is System.Threading.ThreadAbortException) throw; }
            }
            // Once the window closes, the captured variable becomes null, so later progress
            // callbacks and cleanup stop using it.
            if (progress != null) progress.Closed += delegate { progress = null; };
            Task.Run(delegate
            {
                try
                {
                    string installer = updater.Download(release, InstalledHere(), delegate(long received, long? expected)
                    {
                        // -1 means the size is unknown. For example, 512 bytes received of 2048
                        // expected gives a ratio of 0.25 and 25 percent, and the clamp turns any
                        // overshoot into 100.
                        int percent = -1;
                        if (expected.HasValue && expected.Value > 0)
                        {
                            double ratio = (double)received / expected.Value;
                            percent = (int)Math.Max(0, Math.Min(100, Math.Round(ratio * 100)));
                        }
                        if (progress != null) progress.SetProgress(percent, received, expected);
                    });
                    // Invoke blocks the worker until the UI-side handoff has finished.
                    Dispatcher.Invoke((Action)delegate
                    {
                        // AllowClose is called before Close on every path that closes the window.
                        if (progress != null) { progress.AllowClose(); progress.Close(); }
                        if (quitting)
                        {
                            Interlocked.Exchange(ref updateBusy, 0);
                            return;
                        }
                        // On success updateBusy stays at 1, so no new check or install can start
                        // while the window shuts down.
                        if (updater.InstallAndClose(installer, InstalledHere()))
                            RequestShutdown();
                        else
                        {
                            Interlocked.Exchange(ref updateBusy, 0);
                            updateItem.Enabled = true;
                            tray.ShowBalloonTip(7000, Title, AppLanguage.T("Скачали и проверили обновление, но не смогли запустить установщик."), System.Windows.Forms.ToolTipIcon.Warning);
                        }
                    });
                }
                catch (Exception error)
                {
                    if (error is OutOfMemoryException || error is System.Threading.ThreadAbortException) throw;
                    // The flag is reset and the menu item enabled again even when quitting.
                    Dispatcher.Invoke((Action)delegate
                    {
                        if (progress != null) { progress.AllowClose(); progress.Close(); }
                        Interlocked.Exchange(ref updateBusy, 0);
                        updateItem.Enabled = true;
                        if (!quitting)
                        {
                            // The error category is recorded even for a silent rollback; only the
                            // message box is skipped.
                            string message = DescribeUpdateDownloadError(error);
                            if (!silent)
                            {
                                RendanoMessageBox.Show(message, Title,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Closes the window as the tray's Exit does; its Closed handler shuts the app down.
        /// </summary>
        void RequestShutdown() { Close(); }

        /// <summary>
        /// Picks a category from the exception type; the order of tests decides which one wins. For
        /// example, a WebException with status Timeout is recorded as download-Timeout, not
        /// download-timeout.
        /// </summary>
        string DescribeUpdateDownloadError(Exception error)
        {
            TransportFailure transport = error as TransportFailure;
            WebException web = error as WebException;
            string category = transport != null ? "authorization-" + transport.State
                : web != null ? "download-" + web.Status
                : error is UpdateClient.PrivateDownloadForbidden ? "download-forbidden"
                : error is InvalidDataException ? "download-verification"
                : error is TimeoutException ? "download-timeout"
                : error is System.IO.IOException ? "download-io" : "download-failed";
            try
            {
                System.IO.Directory.CreateDirectory(UpdateDirectory);
                // Overwrites a single line: an ISO 8601 UTC time stamp, a space and the category.
                System.IO.File.WriteAllText(System.IO.Path.Combine(UpdateDirectory, "last-download-error.txt"),
                    DateTime.UtcNow.ToString("o") + " " + category + Environment.NewLine);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            if (transport != null && transport.State == ContactState.RateLimited)
                return "Сервер обновлений временно занят. Попробуйте позже.";
            // && binds tighter than ||, so the connection message is used for a WebException with
            // no response or a transport failure in the Offline state; every other case gets the
            // general message.
            return web != null && web.Response == null || (transport != null && transport.State == ContactState.Offline)
                ? "Не удалось подключиться к серверу обновлений. Проверьте интернет и попробуйте ещё раз."
                : "Не удалось безопасно скачать обновление. Попробуйте позже.";
        }

        /// <summary>
        /// While occluded, the method returns without calling SetWind, so the branches keep their
        /// last wind.
        /// </summary>
        void UpdateTreeWind()
        {
            if (treeOccluded) return;
            if (branches == null || desktopSnowSettings == null) return;
            // Wind strength is zero unless wind is enabled, the tree is visible, the licence is
            // not suspended and the tree is not shaking. The direction is passed either way.
            bool effective = desktopSnowSettings.TreeWindEnabled && desktopSnowSettings.TreeVisible && !licenseSuspended && !shakingTree;
            branches.SetWind(effective ? desktopSnowSettings.Wind : 0, desktopSnowSettings.Direction);
        }

        /// <summary>
        /// Reads a field or property by name through reflection, public or not; a field wins over a
        /// property of the same name. Returns -1 when neither exists, 1 or 0 for a bool, and
        /// otherwise Convert.ToInt64, which rounds doubles to nearest (2.6 gives 3) and turns null
        /// into 0.
        /// </summary>
        static long LocalDiagnosticNumber(object target, string name)
        {
            FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            PropertyInfo property = field == null ? target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
            if (field == null && property == null)
                return -1;
            object value = field != null ? field.GetValue(target) : property.GetValue(target, null);
            return value is bool ? ((bool)value ? 1 : 0) : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one "Runtime.Key: value" line per entry. The branches, settings, snow, scene and
        /// lampLight objects are used without null checks; the native snow block is optional.
        /// </summary>
        internal string LocalPerformanceSnapshot()
        {
            StringBuilder report = new StringBuilder();
            Action<string, object> add = delegate(string key, object value)
            {
                // Formattable values use the invariant culture, so decimals always use a dot
                // whatever the user's locale.
                IFormattable formattable = value as IFormattable;
                report.Append("Runtime.").Append(key).Append(": ")
                    .Append(formattable == null ? value.ToString() : formattable.ToString(null, CultureInfo.InvariantCulture))
                    .AppendLine();
            };
            add("WrittenUTC", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            add("Version", Assembly.GetExecutingAssembly().GetName().Version);
            // Byte counts are divided by 1048576 and rounded to two places; 52428800 bytes is
            // written as 50. Passing false to GetTotalMemory avoids forcing a collection.
            add("ManagedEstimateMiB", Math.Round(GC.GetTotalMemory(false) / 1048576.0, 2));
            add("GenZeroCollections", GC.CollectionCount(0));
            add("GenOneCollections", GC.CollectionCount(1));
            add("GenTwoCollections", GC.CollectionCount(2));
            using (Process current = Process.GetCurrentProcess())
            {
                add("PrivateMiB", Math.Round(current.PrivateMemorySize64 / 1048576.0, 2));
                add("WorkingMiB", Math.Round(current.WorkingSet64 / 1048576.0, 2));
            }
            add("TreeBackend", branches.Hardware ? "GPU" : "CPU");
            add("TreePaused", TreeComputationsPaused ? 1 : 0);
            add("AutoStage", automaticStage);
            add("AutoCpuFallback", automaticBranchFallback ? 1 : 0);
            add("Quality", desktopSnowSettings.GraphicsQuality);
            add("SelectedFPS", desktopSnowSettings.RenderFpsMode);
            add("CoverResolution", snow.CoverResolution);
            add("SceneItems", scene.Items.Count);
            add("LightingReleasableBytes", LocalDiagnosticNumber(lampLight, "DiagnosticReleasableBytes"));
            double treeRate = treeFrameMeter.CurrentRate(SnowFlight.Now);
            add("TreeMeasuredFPS", Scene.IsFinite(treeRate) ? Math.Round(treeRate, 2).ToString(CultureInfo.InvariantCulture) : "unknown");
            if (desktopSnow != null)
            {
                add("NativeBackend", desktopSnow.Status.StartsWith("GPU", StringComparison.Ordinal)
                    ? "GPU" : desktopSnow.Status.StartsWith("CPU", StringComparison.Ordinal) ? "CPU" : "unknown");
                add("NativeSurfaces", desktopSnow.PresentationSurfaceCount);
                // Interlocked.Read gives an untorn 64-bit read of a field that another thread may
                // write.
                add("NativeBufferPixels", Interlocked.Read(ref desktopSnow.PresentationBufferPixels));
                add("Balls", desktopSnow.BallCount);
                add("Particles", desktopSnow.ParticleCount);
                add("AtlasManagedBytes", LocalDiagnosticNumber(desktopSnow, "DiagnosticAtlasBytes"));
                add("MaterialWorkspaceBytes", LocalDiagnosticNumber(desktopSnow, "DiagnosticMaterialBytes"));
                add("WorldPaused", LocalDiagnosticNumber(desktopSnow, "DiagnosticWorldPaused"));
            }
            return report.ToString();
        }

        /// <summary>
        /// Returns true when onboarding is already queued or is queued now. The requested flag
        /// bypasses the ShouldOffer test.
        /// </summary>
        internal bool QueueOnboarding(bool existingProfile, bool requested)
        {
            if (onboardingQueued) return true;
            if (!requested && !OnboardingState.ShouldOffer(OnboardingState.StatePath, existingProfile))
                return false;
            onboardingQueued = true;
            // Yield back to the dispatcher first.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)TryPresentOnboarding);
            return true;
        }
        /// <summary>
        /// Clearing the flag turns any callback or timer tick already posted into a no-op, because
        /// TryPresentOnboarding tests the flag first.
        /// </summary>
        void StopWaitingForOnboarding()
        {
            onboardingQueued = false;
            if (onboardingWait != null) { onboardingWait.Stop(); onboardingWait = null; }
        }
        void TryPresentOnboarding()
        {
            if (!onboardingQueued) return;
            if (quitting || Dispatcher.HasShutdownStarted)
            {
                StopWaitingForOnboarding();
                return;
            }
            // Thread-modal dialogs, an open licence dialog and a suspended licence all count as
            // blocking input.
            bool inputModal = licenseDialogOpen || licenseSuspended || ComponentDispatcher.IsThreadModal;
            if (!OnboardingState.CanPresent(IsLoaded, quitting, LicenseAccess, inputModal,
                IsEnabled && editor.IsEnabled))
            {
                // A single 250 ms ContextIdle timer is created; each tick calls this method again
                // until it presents the onboarding or gives up.
                if (onboardingWait == null)
                {
                    onboardingWait = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher)
                    { Interval = TimeSpan.FromMilliseconds(250) };
                    onboardingWait.Tick += delegate { TryPresentOnboarding(); };
                    onboardingWait.Start();
                }
                return;
            }
            // An active tutorial ends the wait for good instead of stacking onboarding on top of
            // it.
            if (editor.TutorialActive)
            {
                StopWaitingForOnboarding();
                return;
            }
            OpenEditorCore(false);
            // onboardingQueued and any wait timer are left as they are.
            if (!editor.IsVisible)
            {
                // Keep the offer for a later attempt instead of consuming it.
                return;
            }
            // The state is marked before the editor starts onboarding; the timer is stopped only
            // after that.
            OnboardingState.TryMark(false);
            editor.StartOnboarding(true);
            StopWaitingForOnboarding();
        }

    }
}
