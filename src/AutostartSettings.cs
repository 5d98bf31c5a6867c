/*
 * Manages the current user's Run registry value that starts this executable at sign-in. The value
 * holds the quoted executable path, and an entry counts as this copy's own only when it matches
 * that text case-insensitively. SetEnabled refuses to overwrite another copy's entry and deletes
 * only an entry it owns. Portable handling records a marker file beside the language preference so
 * a first-run default is applied once, but it runs only when PortableDefaultEnabled is true.
 */
using System;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace DesktopFir
{
    internal static class AutostartSettings
    {
        internal const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string ValueName = "Rendano";
        internal static bool PortableDefaultEnabled { get { return false; } }

        internal static string Command(string executable)
        {
            // The quotes keep a path containing spaces as one program name in the Run value.
            return "\"" + executable + "\"";
        }

        internal static string Executable
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        internal static bool IsEnabled(RegistryKey key, string executable)
        {
            // Raw stored text is compared without environment expansion, so an entry written in
            // %VAR% form does not count as this copy's.
            return key != null && string.Equals(key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string, Command(executable), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunPath, false))
            {
                return IsEnabled(key, Executable);
            }
        }

        internal static void SetEnabled(RegistryKey key, string executable, bool enabled)
        {
            SetEnabled(key, executable, enabled, null);
        }

        internal static void SetEnabled(RegistryKey key, string executable, bool enabled, string portableChoice)
        {
            if (key == null) throw new InvalidOperationException("Startup settings are unavailable.");
            var current = key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            var ours = string.Equals(current, Command(executable), StringComparison.OrdinalIgnoreCase);
            // Enabling over a different existing value throws before anything is changed, while
            // disabling leaves a foreign value in place.
            if (enabled && current != null && !ours)
            {
                throw new InvalidOperationException("Another installation controls this startup entry.");
            }
            // The marker is written before the registry value changes.
            if (portableChoice != null) RememberPortableChoice(portableChoice);
            if (enabled)
            {
                key.SetValue(ValueName, Command(executable), RegistryValueKind.String);
            }
            else if (ours)
            {
                key.DeleteValue(ValueName, false);
            }
        }

        internal static void SetEnabled(bool enabled)
        {
            // CreateSubKey opens the Run key for writing and creates it if absent.
            using (var key = Registry.CurrentUser.CreateSubKey(RunPath))
            {
                SetEnabled(key, Executable, enabled, PortableDefaultEnabled ? PortableChoicePath : null);
            }
        }

        private static string PortableChoicePath
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppLanguage.PreferencePath), "portable-autostart.initialized"); }
        }

        private static bool PortableChoiceExists(string path)
        {
            try
            {
                // Presence is tested by opening the file; failures other than a missing file or
                // directory, such as access denial, propagate.
                using (System.IO.File.OpenRead(path))
                {
                    return true;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return false;
            }
        }

        private static void RememberPortableChoice(string path)
        {
            if (PortableChoiceExists(path)) return;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // OpenOrCreate avoids failing if the file appears in the meantime; the file stays
            // empty because only its existence matters.
            using (System.IO.File.Open(path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.Read)) { }
        }

        internal static void InitializePortableDefault(RegistryKey key, string executable, string choicePath, bool installedCopy)
        {
            if (!PortableDefaultEnabled || installedCopy || PortableChoiceExists(choicePath) || key == null) return;
            // A value of any type blocks the default; only an absent value leads to enabling.
            var current = key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (current == null)
            {
                SetEnabled(key, executable, true, choicePath);
                return;
            }
            // When the entry already belongs to this copy, only the marker is recorded so later
            // runs skip this step.
            if (string.Equals(current as string, Command(executable), StringComparison.OrdinalIgnoreCase))
            {
                RememberPortableChoice(choicePath);
            }
        }

        internal static void InitializePortableDefault()
        {
            if (!PortableDefaultEnabled) return;
            // IO, access and security failures are swallowed so startup continues;
            // InvalidOperationException covers SetEnabled refusing a foreign entry.
            try
            {
                var choice = PortableChoicePath;
                if (PortableChoiceExists(choice)) return;
                const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C391D0EB-5C7C-43C1-B29B-4700361CBB10}_is1";
                using (var installed = Registry.CurrentUser.OpenSubKey(uninstall, false))
                {
                    // An uninstall entry with a non-blank InstallLocation marks an installed copy,
                    // which skips the portable default.
                    if (installed != null && !string.IsNullOrWhiteSpace(installed.GetValue("InstallLocation") as string)) return;
                }
                using (var key = Registry.CurrentUser.CreateSubKey(RunPath))
                {
                    InitializePortableDefault(key, Executable, choice, false);
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

}
