/*
 * Supplies light and dark colors to WPF through brushes bound to one shared palette object. The
 * user's choice of light, dark or system is stored as text in a file under local application data.
 * Initialize loads and applies that choice, then starts a three-second timer that re-reads the
 * Windows app theme while the choice is system. Save writes through a temporary file before
 * applying the new choice.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace DesktopFir
{
    internal sealed class AppThemePalette : INotifyPropertyChanged
    {
        private bool dark;
        internal bool Dark { get { return dark; } }

        public event PropertyChangedEventHandler PropertyChanged;

        internal void SetDark(bool value)
        {
            // No event is raised when the value is unchanged, so bound brushes are not refreshed
            // needlessly.
            if (dark == value) return;
            dark = value;
            var changed = PropertyChanged;
            if (changed != null)
            {
                // An empty property name tells WPF bindings that all properties changed, so every
                // brush from Brush re-reads its color after one event.
                changed(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        private static Color Rgb(byte r, byte g, byte b)
        {
            return Color.FromRgb(r, g, b);
        }

        public Color Background { get { return Dark ? Rgb(30, 31, 34) : Rgb(245, 245, 247); } }
        public Color Surface { get { return Dark ? Rgb(43, 45, 49) : Rgb(255, 255, 255); } }
        public Color Foreground { get { return Dark ? Rgb(242, 243, 245) : Rgb(29, 29, 31); } }
        public Color Secondary { get { return Dark ? Rgb(179, 182, 190) : Rgb(113, 113, 122); } }
        public Color Border { get { return Dark ? Rgb(75, 78, 84) : Rgb(221, 221, 227); } }
        /// <summary>
        /// Accent is the same in both modes, while AccentText is lightened in dark mode.
        /// </summary>
        public Color Accent { get { return Rgb(0, 113, 227); } }
        public Color AccentText { get { return Dark ? Rgb(123, 190, 255) : Rgb(0, 113, 227); } }
        public Color Danger { get { return Dark ? Rgb(255, 130, 139) : Rgb(180, 37, 49); } }
        public Color Selection { get { return Dark ? Rgb(40, 62, 88) : Rgb(235, 244, 255); } }
    }

    internal static class AppTheme
    {
        internal const string SystemPreference = "system";
        private static readonly AppThemePalette palette = new AppThemePalette();
        private static string preference = SystemPreference;
        private static string activePreferencePath;
        internal static string Preference { get { return preference; } }
        internal static bool IsDark { get { return palette.Dark; } }
        private static System.Windows.Threading.DispatcherTimer watcher;

        internal static string Normalize(string value)
        {
            // Anything else, including null, surrounding text or other casing such as "Dark",
            // becomes system.
            return value == "light" || value == "dark" ? value : SystemPreference;
        }

        internal static bool IsDarkFor(string selected, bool systemDark)
        {
            // Only an explicit light choice ignores the system setting.
            return selected == "dark" || (selected != "light" && systemDark);
        }

        internal static string PreferencePath
        {
            get
            {
                const string appName = "Rendano";
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName, "theme.txt");
            }
        }

        internal static string LoadPreference(string path)
        {
            try
            {
                // A missing file gives null, which Normalize turns into system; Trim drops a
                // trailing newline from a hand-edited file.
                var text = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, Encoding.UTF8).Trim() : null;
                return Normalize(text);
            }
            catch (System.IO.IOException) { return SystemPreference; }
            catch (UnauthorizedAccessException) { return SystemPreference; }
        }

        internal static void Initialize()
        {
            Initialize(PreferencePath);
        }

        internal static void Initialize(string path)
        {
            // The path is remembered so that Save writes back to the same file that was loaded.
            activePreferencePath = path;
            preference = LoadPreference(path);
            Refresh();

            // The timer is created only once; later calls reload the preference without adding a
            // second timer.
            if (watcher == null)
            {
                watcher = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
                watcher.Interval = TimeSpan.FromSeconds(3);
                watcher.Tick += delegate
                {
                    if (preference == SystemPreference) Refresh();
                };
                watcher.Start();
            }
        }

        internal static bool SystemDark()
        {
            try
            {
                const string path = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
                using (var key = Registry.CurrentUser.OpenSubKey(path))
                {
                    var value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    // An AppsUseLightTheme value of 0 means dark; a missing key, a missing value
                    // or a non-integer value counts as light.
                    return value is int && (int)value == 0;
                }
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            catch (System.IO.IOException) { return false; }
        }

        internal static void Apply(string selected, bool systemDark)
        {
            palette.SetDark(IsDarkFor(selected, systemDark));
        }

        internal static void Refresh()
        {
            Apply(preference, SystemDark());
        }

        internal static Brush Brush(string property)
        {
            // A shared, changing property value cannot be frozen safely.
            var brush = new SolidColorBrush();
            // Each call returns a new brush whose color follows the named palette property through
            // a one-way binding.
            BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new Binding(property) { Source = palette, Mode = BindingMode.OneWay });
            return brush;
        }

        internal static void SavePreference(string path, string value)
        {
            value = Normalize(value);
            var directory = System.IO.Path.GetDirectoryName(path);
            System.IO.Directory.CreateDirectory(directory);
            // The temporary file sits in the target directory so that Replace or Move works within
            // one volume; the GUID keeps its name unique.
            var temp = System.IO.Path.Combine(directory, "theme-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                System.IO.File.WriteAllText(temp, value, new UTF8Encoding(false));
                // File.Replace swaps out an existing file, and Move is used when there is none
                // yet.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
            }
            finally
            {
                // After a successful swap the temporary file no longer exists, so this removes it
                // only when the write or swap failed.
                if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
            }
        }

        internal static void Save(string value)
        {
            value = Normalize(value);
            SavePreference(activePreferencePath ?? PreferencePath, value);
            // The in-memory preference changes only after the file was saved; if SavePreference
            // throws, the current choice stays.
            preference = value;
            Refresh();
        }
    }

}
