/*
 * Builds the update user interface and the file and registry checks around it. UpdateNotesWindow
 * is a dialog that shows release notes, which are read on a background thread after it loads, and
 * returns true when the user picks the download button. UpdateNotification is a topmost,
 * non-activating popup that wraps an UpdateNotificationView card and docks it at the bottom-right
 * of the primary screen's working area. UpdatePaths decides whether a directory matches an install
 * location recorded in the registry, and UpdatePreferences keeps the automatic-update switch in a
 * small text file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Automation;

namespace DesktopFir {
    /// <summary>
    /// Dialog for one version's release notes; setting DialogResult from the update button means it
    /// is meant to be shown with ShowDialog, where a true result means the user asked to download.
    /// </summary>
    internal sealed class UpdateNotesWindow : Window {
        internal UpdateNotesWindow(Window owner, Version version, Func<string[]> readNotes, long downloadBytes = 0) {
            Title = AppLanguage.T("Что нового");
            Icon = AppBranding.TitleLogo;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Foreground = EditorTheme.Foreground;
            Rect work = SystemParameters.WorkArea;
            // Clamps the width between 285 and 554 device-independent units with 24 to spare, e.g.
            // a 1366-wide work area gives 554, and a 300-wide one gives 285.
            Width = Math.Min(554, Math.Max(285, work.Width - 24));
            SizeToContent = SizeToContent.Height;
            UseLayoutRounding = true;
            // An owner is only taken while it is loaded and visible; otherwise the dialog centres
            // on the screen and shows its own taskbar button so it stays reachable.
            if (owner != null && owner.IsLoaded && owner.IsVisible) Owner = owner;
            ShowInTaskbar = Owner == null;
            WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            Resources.MergedDictionaries.Add(EditorTheme.Create());

            Border shell = new Border {
                Margin = new Thickness(12), Padding = new Thickness(20, 16, 20, 16),
                Background = EditorTheme.Background, BorderBrush = EditorTheme.Border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.22 }
            };
            StackPanel root = new StackPanel();
            shell.Child = root;
            Content = shell;

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            // IsCancel lets Escape close the dialog with a false result, just as a click on this
            // button does.
            Button close = new Button {
                Content = "×", Width = 34, Height = 34, MinHeight = 0, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Foreground = EditorTheme.Secondary,
                FontSize = 18, IsCancel = true, VerticalAlignment = VerticalAlignment.Top
            };
            AutomationProperties.SetName(close, AppLanguage.T("Закрыть"));
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            StackPanel titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold });
            string displayVersion = VersionText.Display(version);
            titles.Children.Add(new TextBlock {
                Text = AppLanguage.T("Версия ") + displayVersion, Foreground = EditorTheme.Secondary,
                Margin = new Thickness(0, 3, 0, 0)
            });
            header.Children.Add(titles);
            // DragMove throws InvalidOperationException when the left button is no longer down, so
            // that case is swallowed and the drag is skipped.
            header.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                if (e.ButtonState == MouseButtonState.Pressed) {
                    try { DragMove(); } catch (InvalidOperationException) { }
                }
            };
            root.Children.Add(header);

            StackPanel items = new StackPanel { Margin = new Thickness(16) };
            // Caps the notes area between 72 and 174 units, leaving 165 for the header and
            // buttons, e.g. a work-area height of 1040 gives 174, and 200 gives 72.
            double maxLines = Math.Min(174, Math.Max(72, work.Height - 165));
            ScrollViewer viewer = new ScrollViewer {
                Content = items, MaxHeight = maxLines,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            AutomationProperties.SetName(viewer, Title);
            root.Children.Add(new Border {
                Background = EditorTheme.Surface, BorderBrush = EditorTheme.Border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Child = viewer
            });
            // Placeholder text that stays until the Loaded handler replaces the list.
            items.Children.Add(Message("Загружаем список изменений…"));
            Button update = new Button {
                Content = AppLanguage.IsEnglish ? "Download update" : "Скачать обновление", MinWidth = 96, MinHeight = 34, Margin = new Thickness(0, 16, 0, 0),
                Background = EditorTheme.Accent, BorderBrush = EditorTheme.Accent, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            update.Click += delegate { DialogResult = true; };
            root.Children.Add(update);
            if (downloadBytes > 0) {
                // The size line is only added for a positive byte count, so zero or a negative
                // value shows no size.
                root.Children.Add(new TextBlock { Text = DownloadSize(downloadBytes), Foreground = EditorTheme.Secondary, Margin = new Thickness(0, 10, 0, 0) });
            }
            // readNotes runs on the thread pool so slow reads do not block the UI; the rows are
            // built back on the UI thread after the await.
            Loaded += async delegate {
                string[] notes = await System.Threading.Tasks.Task.Run(readNotes);
                // If the dialog was closed while the notes were loading, the result is dropped
                // instead of filling a window that is no longer shown.
                if (!IsVisible) return;
                items.Children.Clear();
                if (notes.Length == 0) items.Children.Add(Message("Список изменений для этой версии недоступен."));
                for (int i = 0; i < notes.Length; i++) {
                    // Only the first row has no top margin, so the gap of 7 sits between rows and
                    // not above the list.
                    DockPanel row = new DockPanel { Margin = new Thickness(0, i == 0 ? 0 : 7, 0, 0) };
                    TextBlock bullet = new TextBlock { Text = "•", Foreground = EditorTheme.Secondary, Margin = new Thickness(0, 0, 9, 0) };
                    DockPanel.SetDock(bullet, Dock.Left);
                    row.Children.Add(bullet);
                    row.Children.Add(new TextBlock { Text = notes[i], TextWrapping = TextWrapping.Wrap });
                    items.Children.Add(row);
                }
            };
        }

        /// <summary>
        /// Converts bytes to binary megabytes with one decimal in the current culture, e.g. 5767168
        /// bytes gives 5.5 (or 5,5 under a comma culture).
        /// </summary>
        internal static string DownloadSize(long bytes) {
            return (AppLanguage.IsEnglish ? "Update size: " : "Размер обновления: ")
                + (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)
                + (AppLanguage.IsEnglish ? " MiB" : " МБ");
        }

        /// <summary>
        /// Text goes through AppLanguage.T before display, so callers pass the untranslated key.
        /// </summary>
        private static TextBlock Message(string text) {
            return new TextBlock { Text = AppLanguage.T(text), Foreground = EditorTheme.Secondary, TextWrapping = TextWrapping.Wrap };
        }
    }

    /// <summary>
    /// Card content for the update popup: a close button docked on the right and a borderless
    /// button that covers the caption and hint, so the whole text area is clickable.
    /// </summary>
    internal sealed class UpdateNotificationView : Border {
        /// <summary>
        /// Width of the card before UpdateNotification.Position narrows it to fit a small screen.
        /// </summary>
        internal const double CardWidth = 370;
        internal const double Gap = 16;
        internal readonly Button UpdateButton;
        internal readonly Button CloseButton;
        internal readonly TextBlock Caption;
        internal readonly TextBlock Hint;

        internal UpdateNotificationView(Version version, Action update, Action dismiss) {
            Width = CardWidth;
            // The right padding is smaller because the close button already brings its own 34-unit
            // hit area on that edge.
            Padding = new Thickness(Gap, Gap, 8, Gap);
            CornerRadius = new CornerRadius(14);
            Background = EditorTheme.Surface;
            BorderBrush = EditorTheme.Border;
            BorderThickness = new Thickness(1);

            DockPanel root = new DockPanel();
            Child = root;

            CloseButton = new Button {
                Content = "×", Width = 34, Height = 34, MinHeight = 0, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, Foreground = EditorTheme.Secondary,
                FontSize = 20, VerticalAlignment = VerticalAlignment.Top
            };
            AutomationProperties.SetName(CloseButton, AppLanguage.T("Закрыть уведомление"));
            CloseButton.Click += delegate { dismiss(); };
            DockPanel.SetDock(CloseButton, Dock.Right);
            root.Children.Add(CloseButton);

            Caption = new TextBlock {
                Text = AppLanguage.T("Доступно обновление ") + VersionText.Display(version), FontWeight = FontWeights.SemiBold,
                FontSize = 14, Foreground = EditorTheme.Foreground, TextWrapping = TextWrapping.Wrap
            };
            Hint = new TextBlock {
                Text = AppLanguage.T("Нажмите, чтобы обновить сейчас"), FontSize = 13, Foreground = EditorTheme.Secondary,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0)
            };
            StackPanel text = new StackPanel();
            text.Children.Add(Caption);
            text.Children.Add(Hint);
            UpdateButton = new Button {
                Content = text, Padding = new Thickness(0), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
                HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            UpdateButton.BorderThickness = new Thickness(0);
            // The accessible name joins caption and hint because the button's content is a panel
            // and has no plain text of its own.
            AutomationProperties.SetName(UpdateButton, Caption.Text + ". " + Hint.Text);
            UpdateButton.Click += delegate { update(); };
            root.Children.Add(UpdateButton);
        }

        /// <summary>
        /// Puts a card of the given size gap units in from the bottom-right corner, but never left
        /// of or above the work area, e.g. work 0,0,1920,1040, card 370x90 and gap 16 give (1534,
        /// 934).
        /// </summary>
        internal static Point Place(Rect work, Size card, double gap) {
            return new Point(Math.Max(work.Left, work.Right - card.Width - gap), Math.Max(work.Top, work.Bottom - card.Height - gap));
        }
    }

    internal sealed class UpdateNotification : Window {
        /// <summary>
        /// Fixed three-minute span exposed for callers that schedule the first update check.
        /// </summary>
        internal static TimeSpan InitialCheckDelay { get { return TimeSpan.FromMinutes(3); } }

        /// <summary>
        /// ShowActivated false and Topmost keep the popup above other windows without taking focus
        /// from whatever the user is typing in.
        /// </summary>
        internal UpdateNotification(Version version, Action update) {
            Title = AppLanguage.T("Доступно обновление ") + VersionText.Display(version);
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            UseLayoutRounding = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Resources.MergedDictionaries.Add(EditorTheme.Create());

            // The update action closes the popup before running the caller's callback, while the
            // close button only closes it.
            UpdateNotificationView view = new UpdateNotificationView(version, delegate { Close(); update(); }, Close);
            Content = view;
            Rect work = SystemParameters.WorkArea;
            // A first placement in WPF units, using an estimated 370x90 size, so the window does
            // not appear at a default spot before Position runs with the real size.
            Point point = UpdateNotificationView.Place(work, new Size(370, 90), 16);
            Left = point.X;
            Top = point.Y;
            Loaded += delegate { Position(); };
            // Position can change the card width, which resizes the window through SizeToContent
            // and comes back here; the IsLoaded check keeps this from running before the window
            // handle exists.
            SizeChanged += delegate { if (IsLoaded) Position(); };
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { internal int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Re-places the window in device pixels against the primary screen, using the real window
        /// rectangle from GetWindowRect instead of WPF's scaled size.
        /// </summary>
        private void Position() {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            NativeRect rect;
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
            // Without a handle, a primary screen or a readable window rectangle there is nothing
            // to place, so the current position stays.
            if (handle == IntPtr.Zero || screen == null || !GetWindowRect(handle, out rect)) return;
            double dpi = 1;
            // The scale factor is never below 1, and when GetDpiForWindow is not exported by
            // user32 it stays at 1, e.g. 144 DPI gives 1.5.
            try { dpi = Math.Max(96U, GetDpiForWindow(handle)) / 96.0; } catch (EntryPointNotFoundException) { }
            var area = screen.WorkingArea;
            FrameworkElement view = (FrameworkElement) Content;
            // Converts the pixel working-area width to units and keeps 32 spare, clamped to
            // 180..370, e.g. 1920 px at 1.5 gives 370, and 400 px at 1.0 gives 368.
            double width = Math.Min(370, Math.Max(180, area.Width / dpi - 32));
            // When the width has to change, placement waits: the new width triggers SizeChanged,
            // which calls Position again with the final rectangle.
            if (Math.Abs(view.Width - width) > 0.1) {
                view.Width = width;
                return;
            }
            Point point = UpdateNotificationView.Place(
                new Rect(area.Left, area.Top, area.Width, area.Height), new Size(rect.Right - rect.Left, rect.Bottom - rect.Top), Math.Round(16 * dpi));
            SetWindowPos(handle, new IntPtr(-1), (int) Math.Round(point.X), (int) Math.Round(point.Y), 0, 0, 0x0010 | 0x0004 | 0x0001);
        }
    }

    internal static class UpdatePaths {
        internal const string ApplicationFile = "Rendano.exe";
        internal const string UserDirectory = "Rendano";
        internal const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{C391D0EB-5C7C-43C1-B29B-4700361CBB10}_is1";

        /// <summary>
        /// True only when both paths are rooted, resolve to the same full path ignoring case and
        /// trailing separators, and the recorded one is more than a bare root.
        /// </summary>
        internal static bool InstallLocationMatches(string location, string directory) {
            if (string.IsNullOrWhiteSpace(location) || string.IsNullOrWhiteSpace(directory)) return false;
            try {
                if (!Path.IsPathRooted(location) || !Path.IsPathRooted(directory)) return false;
                string recordedRoot = Path.GetPathRoot(location);
                string currentRoot = Path.GetPathRoot(directory);
                // Roots under three characters or without a trailing separator, such as the
                // drive-relative "C:" in "C:folder", are rejected; UNC roots starting with two
                // backslashes are allowed.
                if (string.IsNullOrEmpty(recordedRoot) || string.IsNullOrEmpty(currentRoot) || recordedRoot.Length < 3 || currentRoot.Length < 3
                    || !(recordedRoot.StartsWith("\\\\", StringComparison.Ordinal)
                        || recordedRoot[recordedRoot.Length - 1] == Path.DirectorySeparatorChar || recordedRoot[recordedRoot.Length - 1] == Path.AltDirectorySeparatorChar)
                    || !(currentRoot.StartsWith("\\\\", StringComparison.Ordinal)
                        || currentRoot[currentRoot.Length - 1] == Path.DirectorySeparatorChar || currentRoot[currentRoot.Length - 1] == Path.AltDirectorySeparatorChar)) {
                    return false;
                }

                string recorded = Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string current = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A recorded location that is just a drive or share root, e.g. "C:\", never counts
                // as a match.
                if (recorded.Length <= recordedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length) return false;
                // e.g. "C:\Program Files\App\" and "c:\program files\app" compare equal here.
                return string.Equals(recorded, current, StringComparison.OrdinalIgnoreCase);
            } catch (ArgumentException) {
                return false;
            } catch (NotSupportedException) {
                return false;
            } catch (PathTooLongException) {
                return false;
            } catch (System.Security.SecurityException) {
                return false;
            }
        }

        /// <summary>
        /// Searches the current-user hive before the machine hive, 64-bit view before 32-bit, and
        /// stops at the first match; readLocation is passed in, so the search order can be run
        /// without the real registry.
        /// </summary>
        internal static bool FindRegisteredInstallation(string directory, Func<Microsoft.Win32.RegistryHive, Microsoft.Win32.RegistryView, string> readLocation, out bool perUser) {
            foreach (Microsoft.Win32.RegistryHive hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine }) {
                foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 }) {
                    string recorded = null;
                    // A registry read that fails with any of these exceptions is treated like an
                    // absent value and the search moves on.
                    try { recorded = readLocation(hive, view); }
                    catch (UnauthorizedAccessException) { }
                    catch (System.Security.SecurityException) { }
                    catch (IOException) { }
                    catch (ArgumentException) { }
                    if (InstallLocationMatches(recorded, directory)) {
                        // perUser tells the caller whether the match came from the current-user
                        // hive.
                        perUser = hive == Microsoft.Win32.RegistryHive.CurrentUser;
                        return true;
                    }
                }
            }
            perUser = false;
            return false;
        }

        internal static bool TryGetInstallation(string directory, out bool perUser) {
            // Reads InstallLocation from the uninstall key in each hive and view; a missing key
            // gives null, and a non-string value becomes null through the as cast.
            return FindRegisteredInstallation(directory, delegate(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view) {
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                using (Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(UninstallKey, false))
                    return key == null ? null : key.GetValue("InstallLocation", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            }, out perUser);
        }

        internal static bool InstallerMatchesEnvironment(string path) {
            string product = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductName;
            // Trailing whitespace in the product name is ignored, and an installer with no product
            // name never matches.
            return product != null && product.TrimEnd() == "Приложение СНЕЖНО";
        }
    }

    internal static class UpdatePreferences {
        internal static string PathOnDisk {
            // The switch file sits beside the language preference file.
            get { return Path.Combine(Path.GetDirectoryName(AppLanguage.PreferencePath), "automatic-updates.txt"); }
        }

        internal static bool Read(string path) {
            // Updates stay on unless the file exists and its trimmed text is exactly "off"; a
            // missing, unreadable or differently worded file leaves them on.
            try { return !File.Exists(path) || File.ReadAllText(path, Encoding.UTF8).Trim() != "off"; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        internal static void Save(string path, bool enabled) {
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // The temporary name is unique and sits in the target's own directory, so File.Replace
            // and File.Move stay on the same volume.
            string temporary = Path.Combine(directory, "automatic-updates-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // Written as UTF-8 without a byte-order mark; Read trims the text, so stray
                // whitespace in the file does not flip the setting.
                File.WriteAllText(temporary, enabled ? "on" : "off", new UTF8Encoding(false));
                // Replacing an existing file, or moving into a missing one, swaps in the new
                // content in one step instead of rewriting the live file.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                // After a successful replace or move the temporary file is gone; this only removes
                // what a failed write or swap left behind, and the exception still propagates.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
