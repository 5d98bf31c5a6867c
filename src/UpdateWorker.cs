using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace DesktopFir {
    /// <summary>
    /// Installs a downloaded update after the program has closed: a copy of the program started
    /// with --internal-update-worker, the installer, the install folder, the profile folder and the
    /// state folder, and --rollback (or --rollback-all-users for a machine-wide install).
    /// </summary>
    internal static class UpdateWorker {
        internal static void Launch(string file, UpdateClient.Release release, string folder, bool rollback, string stateDir, string prefsDir) {
            // The installer sits in a user-writable folder, so it is checked again right before
            // it is handed on.
            UpdateClient.Verify(file, release);
            bool perUser;
            string flag = !rollback ? "" : UpdatePaths.TryGetInstallation(folder, out perUser) && !perUser ? " --rollback-all-users" : " --rollback";
            // The worker runs from a copy in the update folder, so the installer can replace the
            // program's own file.
            string helper = Path.Combine(Path.GetDirectoryName(file), "update-helper-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, helper);
            Process.Start(new ProcessStartInfo(helper, "--internal-update-worker " + Quote(file) + " " + Quote(folder) + " " + Quote(stateDir) + " " + Quote(prefsDir) + flag) {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file)
            }).Dispose();
        }

        internal static void Run(string[] args) {
            string installer = args[1], folder = args[2], profile = args[3], state = args[4];
            // A machine-wide rollback runs its installer elevated; the user starts the program
            // from its shortcut afterwards, so it never inherits that elevation.
            bool restart = !(args.Length == 6 && args[5] == "--rollback-all-users");
            string program = Path.Combine(folder, UpdatePaths.ApplicationFile);
            string backup = Path.Combine(state, "update-backup");
            string snapshot = Path.Combine(Path.GetDirectoryName(installer), "pre-update-" + Guid.NewGuid().ToString("N") + ".exe");
            string message = null;
            WaitForExit(program);
            try {
                Copy(profile, Path.Combine(backup, "profile"));
                Copy(state, Path.Combine(backup, "settings"));
                if (File.Exists(program)) File.Copy(program, snapshot);
                if (!UpdatePaths.InstallerMatchesEnvironment(installer)) message = "Установщик относится к другому окружению.";
                else {
                    int? code = Install(installer, folder);
                    if (code == null) { message = "Установщик ещё не завершился. Дождитесь его окончания и запустите «Снежно» вручную."; restart = false; }
                    // Inno Setup's 8: preparing to install found that Windows must restart first.
                    else if (code == 8) { message = "Для завершения обновления требуется перезагрузка Windows. После неё запустите «Снежно»."; restart = false; }
                    else if (code != 0) message = Restore(backup, profile, state, snapshot, program)
                        ? "Обновление не завершилось. Предыдущая версия восстановлена; попробуем открыть её снова."
                        : "Обновление не завершилось. Если приложение было закрыто, попробуем открыть его снова. Проверьте его работу.";
                }
            } catch (Exception error) {
                if (!(error is IOException || error is UnauthorizedAccessException || error is Win32Exception || error is InvalidOperationException)) throw;
                message = "Обновление не завершилось. Если приложение было закрыто, попробуем открыть его снова. Проверьте его работу.";
            }
            if (message != null) RendanoMessageBox.Show(message, "Снежно", MessageBoxButton.OK, MessageBoxImage.Warning);
            if (!restart) return;
            try { Process.Start(new ProcessStartInfo(program, "--restart") { UseShellExecute = false, WorkingDirectory = folder }).Dispose(); }
            catch (Win32Exception) { }
            catch (IOException) { }
        }

        /// <summary>
        /// Waits up to a minute for every copy started from the install folder to exit.
        /// </summary>
        static void WaitForExit(string program) {
            DateTime until = DateTime.UtcNow.AddMinutes(1);
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(program)))
                using (process)
                    try {
                        if (string.Equals(process.MainModule.FileName, program, StringComparison.OrdinalIgnoreCase))
                            process.WaitForExit((int)Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds));
                    }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs the installer silently into the same folder; the shell raises it to administrator
        /// when its manifest asks. Null when it is still running after ten minutes.
        /// </summary>
        static int? Install(string installer, string folder) {
            using (Process process = Process.Start(new ProcessStartInfo(installer, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /DIR=" + Quote(folder)) {
                UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installer)
            })) {
                if (!process.WaitForExit(10 * 60 * 1000)) return null;
                return process.ExitCode;
            }
        }

        static bool Restore(string backup, string profile, string state, string snapshot, string program) {
            try {
                Copy(Path.Combine(backup, "profile"), profile, false);
                Copy(Path.Combine(backup, "settings"), state, false);
                if (File.Exists(snapshot)) File.Copy(snapshot, program, true);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Copies the folder's own files (not its subfolders). A fresh copy replaces the target
        /// folder; a restore only overwrites.
        /// </summary>
        static void Copy(string from, string to, bool fresh = true) {
            if (fresh && Directory.Exists(to)) Directory.Delete(to, true);
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from)) return;
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }

        static string Quote(string value) { return "\"" + value + "\""; }
    }
}
