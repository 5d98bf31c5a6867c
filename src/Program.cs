/*
 * Picks a mode from the command line. The performance report, license release worker and demo
 * handoff run and exit, an update-worker argument shape runs the updater, and anything else starts
 * the desktop application. A normal start is single-instance: a named mutex marks the running
 * copy, and a named auto-reset event lets a later launch ask it to open the editor. Release notes,
 * license activation and the season-mode choice follow, and RunWinter finally loads the scene and
 * runs the window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using Rendano.Licensing;

namespace DesktopFir
{
    static class Program
    {
        private const string InstanceName = "Local\\DesktopFir.Next.PortableWidget.1";
        private const string EditorEventName = "Local\\DesktopFir.Next.OpenPalette.1";
        internal const string PerformanceReportEventName = "Local\\DesktopFir.Next.PerformanceReport.1";

        [STAThread]
        static void Main(string[] args)
        {
            // Asks the running copy for a performance report and exits with
            // LocalPerformanceReport.Request's code, without starting anything.
            if (args.Length == 1 && args[0] == "--local-performance-report")
            {
                Environment.ExitCode = RequestPerformanceReport();
                return;
            }
            if (args.Length == 1 && args[0] == "--internal-license-release-worker")
            {
                try { LicenseReleaseQueue.Run(); }
                catch (Exception ex)
                {
                    // Only OutOfMemoryException and ThreadAbortException escape; any other worker
                    // failure becomes exit code 1.
                    if (ex is OutOfMemoryException || ex is ThreadAbortException) throw;
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (args.Length == 1 && args[0] == "--internal-demo-handoff")
            {
                DemoHandoff.Run();
                return;
            }
            RunApplication(args);
        }
        /// <summary>
        /// Not inlined: LocalPerformanceReport holds a FirWindow, so Main itself must not name it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RequestPerformanceReport()
        {
            return LocalPerformanceReport.Request(PerformanceReportEventName);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunApplication(string[] args)
        {
            AppRendererPolicy.ConfigureStartup();
            AppLanguage.Initialize();
            // The update worker is recognised by exactly five arguments, or six when the last is a
            // rollback flag. Any other shape with the same first argument starts the application
            // normally.
            if ((args.Length == 5 ||
                (args.Length == 6 && (args[5] == "--rollback" || args[5] == "--rollback-all-users")))
                && args[0] == "--internal-update-worker")
            {
                AppTheme.Initialize();
                UpdateWorker.Run(args);
                return;
            }
            bool created;
            using (EventWaitHandle openEditor = new EventWaitHandle(
                false, EventResetMode.AutoReset, EditorEventName))
            {
                // Initial ownership is granted only when this call creates the mutex. When created
                // is false, another copy holds it and this process owns nothing yet.
                using (var mutex = new System.Threading.Mutex(true, InstanceName, out created))
                {
                    if (!created)
                    {
                        // Without --restart, a second launch only sets the event so that the
                        // running copy opens its editor.
                        if (Array.IndexOf(args, "--restart") < 0)
                        {
                            openEditor.Set();
                            return;
                        }
                        // A restart waits up to 20 seconds for the previous copy to give up the
                        // mutex. AbandonedMutexException means that copy ended without releasing
                        // it, and ownership still passes here. A timeout exits quietly.
                        bool acquired = false;
                        try { acquired = mutex.WaitOne(20000); }
                        catch (AbandonedMutexException) { acquired = true; }
                        if (!acquired) return;
                    }
                 // Explicit shutdown keeps the startup dialogs below from ending the application
                 // when they close, before any main window runs.
                 var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    AppTheme.Initialize();
                    bool existingProfile = ReleaseNotesStartup.HasProfile(
                        CustomerSceneStorage.CurrentUserDirectory,
                        AppDomain.CurrentDomain.BaseDirectory);
                    ReleaseNotesStartup.ShowBeforeStartup(existingProfile);
                    LicenseRuntime license;
                    try { license = LicenseRuntime.Create(); }
                    catch (Exception failure)
                    {
                        if (failure is OutOfMemoryException || failure is ThreadAbortException) throw;
                        RendanoMessageBox.Show(AppLanguage.T(
                            "Не удалось загрузить настройки активации. Используйте официальный установочный файл или обратитесь в поддержку."),
                            AppLanguage.T("Приложение СНЕЖНО"),
                            MessageBoxButton.OK, MessageBoxImage.Warning, false);
                        return;
                    }
                    using (license)
                    {
                        // File, permission, security and Win32 failures while starting the release
                        // queue are ignored, and startup continues.
                        try { LicenseReleaseQueue.StartIfNeeded(); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (SecurityException) { }
                        catch (Win32Exception) { }
                        if (!license.EnsureActivated(null)) return;
                        DemoHandoff.Run();

                        string seasonModePath = Path.Combine(
                            Path.GetDirectoryName(AppLanguage.PreferencePath),
                            "season-modes.xml");
                        SeasonModes.ConfigurePreferencePath(seasonModePath);
                        // A restart skips the season-mode chooser. A false result shuts the
                        // application down explicitly, which explicit shutdown mode requires.
                        if (Array.IndexOf(args, "--restart") < 0 &&
                            !SeasonModes.ChooseBeforeStart(seasonModePath))
                        {
                            app.Shutdown();
                            return;
                        }
                        RunWinter(app, license, args, openEditor);
                    }
                }
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunWinter(Application app, LicenseRuntime license,
            string[] args, EventWaitHandle openEditor)
        {
            string scenePath;
            bool existingProfile;
            Scene scene;
            try
            {
                string profile = CustomerSceneStorage.Resolve(
                    AppDomain.CurrentDomain.BaseDirectory);
                scenePath = Path.Combine(profile, "scene.xml");
                // existingProfile is taken before ApplyFirstRun, so it reflects the profile as
                // found; it is later passed to QueueOnboarding together with the --tutorial flag.
                existingProfile = File.Exists(scenePath) ||
                    File.Exists(Path.Combine(profile, "trees.xml")) ||
                    File.Exists(Path.Combine(profile, "desktop-snow.xml"));
                SpaceTemplate.ApplyFirstRun(profile, Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "space-template.xml"));
                scene = Scene.Read(scenePath);
                if (!SpaceTemplate.HasPendingInitialSnow(profile))
                    scene.StartupSnowCover = null;
            }
            catch (Exception ex)
            {
                // Only XML, I/O, invalid-data and access errors turn into a warning and an exit;
                // other exceptions propagate.
                if (!(ex is System.Xml.XmlException) && !(ex is IOException) &&
                    !(ex is InvalidDataException) && !(ex is UnauthorizedAccessException))
                    throw;
                RendanoMessageBox.Show(AppLanguage.T("Не удалось прочитать композицию. ") + ex.Message,
                    AppLanguage.T("Приложение СНЕЖНО"), MessageBoxButton.OK, MessageBoxImage.Warning, false);
                return;
            }
            var window = new FirWindow(scene, scenePath);
            app.MainWindow = window;
            window.AttachLicensing(license);
            System.Threading.RegisteredWaitHandle listener = null;
            // The listener starts after the window loads. Because the event is auto-reset, a
            // signal sent earlier stays set until the wait consumes it. The wait repeats with no
            // timeout, and its callback runs on a thread-pool thread, so OpenEditor is queued onto
            // the window's dispatcher.
            window.Loaded += delegate
            {
                listener = System.Threading.ThreadPool.RegisterWaitForSingleObject(
                    openEditor,
                    delegate
                    {
                        window.Dispatcher.BeginInvoke(new Action(window.OpenEditor));
                    },
                    null, -1, false);
                window.QueueOnboarding(existingProfile,
                    Array.IndexOf(args, "--tutorial") >= 0);
            };
            try { app.Run(window); }
            finally
            {
                // listener stays null if the window never loaded, and the wait is removed even
                // when Run throws.
                if (listener != null) listener.Unregister(null);
            }
        }
    }
}
