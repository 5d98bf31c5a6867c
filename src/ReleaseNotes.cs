/*
 * Decides when to show the what's-new dialog, shows it, and records that it was seen.
 * ReleaseNotesState compares the assembly version with the one stored in a small state file and
 * rewrites that file through a temporary copy. ReleaseNotesStartup uses it at startup: it quietly
 * marks the notes seen for a new profile and shows a modal ReleaseNotesWindow for an existing one.
 * ReleaseNotesView builds the dialog content with brushes bound to a theme palette, and
 * ReleaseNotesScrollTrack supplies the thin scroll bar track used inside it.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace DesktopFir
{
    internal static class ReleaseNotesState
    {
        internal static readonly Version Release = typeof(ReleaseNotesState).Assembly.GetName().Version;

        internal static string StatePath
        {
            get { return Path.Combine(ReleaseNotesStorage.Directory, "release-notes-seen.txt"); }
        }

        internal static bool ShouldShow(string path, bool existingProfile)
        {
            if (!existingProfile) return false;
            try
            {
                if (!File.Exists(path)) return true;
                if (new FileInfo(path).Length > 128) return true;
                Version seen;
                return !Version.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(), out seen)
                    || seen < Release;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// Writes all four version components to a uniquely named temporary file and flushes it to
        /// disk. Only then does it replace or move the file into place, so the state file changes
        /// only through that final step. The finally block deletes the temporary file whenever the
        /// swap did not happen.
        /// </summary>
        internal static void MarkSeen(string path)
        {
            string folder = Path.GetDirectoryName(path);
            Directory.CreateDirectory(folder);
            string temporary = Path.Combine(folder, "release-notes-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var file = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(Release.ToString(4) + Environment.NewLine);
                    file.Write(bytes, 0, bytes.Length);
                    file.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    internal static class ReleaseNotesStartup
    {
        /// <summary>
        /// Returns true as soon as any non-empty directory holds one of the five profile files;
        /// null or empty entries are skipped.
        /// </summary>
        internal static bool HasProfile(params string[] directories)
        {
            foreach (string directory in directories)
                if (!String.IsNullOrEmpty(directory))
                    foreach (string name in new[] { "scene.xml", "trees.xml", "desktop-snow.xml",
                        "editor-layout.xml", "season-modes.xml" })
                        if (File.Exists(Path.Combine(directory, name))) return true;
            return false;
        }

        internal static void ShowBeforeStartup(bool existingProfile)
        {
            string path = ReleaseNotesState.StatePath;
            // For a new profile the dialog is never shown. The current version is recorded
            // instead, so these notes will not appear later once the profile exists.
            if (!existingProfile)
            {
                if (ReleaseNotesState.ShouldShow(path, true)) TryMarkSeen(path);
                return;
            }
            if (!ReleaseNotesState.ShouldShow(path, true)) return;

            // An Application instance is required. Explicit shutdown is set temporarily so that
            // closing this dialog cannot end the application. MainWindow and ShutdownMode are
            // restored afterwards, because WPF makes the first window created the main window when
            // none is set.
            Application application = Application.Current;
            if (application == null)
                throw new InvalidOperationException("An application is required for release notes.");
            Window existingWindow = application.MainWindow;
            ShutdownMode existingMode = application.ShutdownMode;
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                var window = new ReleaseNotesWindow(null);
                bool recorded = false;
                // The notes are marked seen only after the dialog content has rendered, and only
                // once. A dialog that never appears leaves them due at the next start.
                window.ContentRendered += delegate
                {
                    if (recorded) return;
                    recorded = true;
                    TryMarkSeen(path);
                };
                window.ShowDialog();
            }
            finally
            {
                application.MainWindow = existingWindow;
                application.ShutdownMode = existingMode;
            }
        }

        /// <summary>
        /// File and permission errors while saving are ignored; the notes simply show again at the
        /// next start.
        /// </summary>
        private static void TryMarkSeen(string path)
        {
            try { ReleaseNotesState.MarkSeen(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal sealed class ReleaseNotesView : Border
    {
        internal readonly AppThemePalette Palette;
        internal readonly TextBlock[] NoteBlocks;
        internal readonly ScrollViewer NotesScroll;
        internal readonly Button Dismiss;
        internal readonly Brush Ink;
        internal readonly Brush Card;
        internal readonly Brush Muted;
        internal readonly Brush Accent;
        internal readonly Brush Line;
        /// <summary>
        /// Each brush is a new SolidColorBrush whose Color follows the named palette property
        /// through a one-way binding, rather than copying the colour once.
        /// </summary>
        private Brush ColorBrush(string name)
        {
            var brush = new SolidColorBrush();
            BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty,
                new Binding(name) { Source = Palette, Mode = BindingMode.OneWay });
            return brush;
        }

        /// <summary>
        /// Builds a DockPanel with the header docked at the top and the button at the bottom. The
        /// bordered notes card is added last, so LastChildFill gives it the remaining space. close
        /// runs when the button is clicked.
        /// </summary>
        internal ReleaseNotesView(AppThemePalette palette, bool english,
            double viewportHeight, Action close)
        {
            Palette = palette;
            Ink = ColorBrush("Foreground");
            Card = ColorBrush("Surface");
            Muted = ColorBrush("Secondary");
            Accent = ColorBrush("Accent");
            Line = ColorBrush("Border");
            Background = ColorBrush("Background");
            Padding = new Thickness(20, 16, 20, 16);
            Resources.MergedDictionaries.Add(EditorTheme.Create());
            TextElementForeground(this, Ink);
            var layout = new DockPanel { LastChildFill = true };
            Child = layout;

            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            header.Children.Add(new TextBlock
            {
                Text = english ? "What's new?" : "Что нового?",
                FontSize = 23,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ink,
            });
            header.Children.Add(new TextBlock
            {
                Text = (english ? "Version " : "Версия ")
                    + VersionText.Display(ReleaseNotesState.Release),
                Foreground = Muted,
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0),
            });
            DockPanel.SetDock(header, Dock.Top);
            layout.Children.Add(header);

            // IsDefault and IsCancel are both set, so Enter and Escape each click the button and
            // run close.
            Dismiss = new Button
            {
                Content = english ? "Got it" : "Понятно",
                MinWidth = 110,
                MinHeight = 34,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 16, 0, 0),
                FontSize = 13,
                Background = Accent,
                Foreground = Brushes.White,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                IsDefault = true,
                IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            Dismiss.Template = EditorTheme.ButtonTemplate;
            Dismiss.Click += delegate { close(); };
            DockPanel.SetDock(Dismiss, Dock.Bottom);
            layout.Children.Add(Dismiss);

            var content = new StackPanel { Margin = new Thickness(16) };
            // Each note gets a two-column grid row: a bullet in a fixed 16-pixel column and
            // wrapping text beside it. Only the first row has no top margin. The text blocks are
            // kept in NoteBlocks in note order.
            string[] notes = english ? EnglishNotes : RussianNotes;
            NoteBlocks = new TextBlock[notes.Length];
            for (int index = 0; index < notes.Length; index++)
            {
                var row = new Grid { Margin = new Thickness(0, index == 0 ? 0 : 8, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.Children.Add(new TextBlock
                {
                    Text = "•",
                    Foreground = Muted,
                    FontSize = 14,
                    LineHeight = 20,
                });
                var text = new TextBlock
                {
                    Text = notes[index],
                    Foreground = Ink,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    LineHeight = 20,
                };
                NoteBlocks[index] = text;
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                content.Children.Add(row);
            }
            // CanContentScroll is false, so the list scrolls by pixels rather than by whole rows.
            // Its height is capped by the viewport height but never below 80.
            NotesScroll = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = Math.Max(80, viewportHeight),
                CanContentScroll = false,
            };
            AutomationProperties.SetName(NotesScroll,
                english ? "Release notes" : "Список изменений");
            // Registering the style under the ScrollBar type makes it the implicit style for
            // scroll bars inside NotesScroll only.
            NotesScroll.Resources.Add(typeof(ScrollBar), ScrollbarStyle());
            layout.Children.Add(new Border
            {
                Background = Card,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Child = NotesScroll,
            });
        }

        private static void TextElementForeground(DependencyObject target, Brush brush)
        {
            TextElement.SetForeground(target, brush);
        }

        /// <summary>
        /// The template is a Card-coloured grid holding a ReleaseNotesScrollTrack named PART_Track,
        /// the part name ScrollBar looks for to drive its track. There are no arrow buttons, and
        /// the thumb uses the Muted brush.
        /// </summary>
        private Style ScrollbarStyle()
        {
            var style = new Style(typeof(ScrollBar));
            style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 10.0));
            var root = new FrameworkElementFactory(typeof(Grid));
            root.SetValue(Panel.BackgroundProperty, Card);
            var track = new FrameworkElementFactory(typeof(ReleaseNotesScrollTrack), "PART_Track");
            track.SetValue(ReleaseNotesScrollTrack.ThumbBrushProperty, Muted);
            root.AppendChild(track);
            style.Setters.Add(new Setter(Control.TemplateProperty,
                new ControlTemplate(typeof(ScrollBar)) { VisualTree = root }));
            return style;
        }
        internal static readonly string[] RussianNotes = new[]
        {
            "Добавлен экран выбора сезонных режимов. Текущий режим получил название «Зима».",
            "Добавлена настройка показа гирлянд окон в полноэкранном режиме.",
            "Улучшена оптимизация и исправлены некоторые ошибки.",
        };
        private static readonly string[] EnglishNotes = new[]
        {
            "Added a seasonal mode selection screen. The current mode is now called Winter.",
            "Added an option to show window garlands in fullscreen mode.",
            "Improved performance and fixed several issues.",
        };
    }

    /// <summary>
    /// A Track with invisible, unfocusable page buttons and a rounded thumb whose colour comes from
    /// ThumbBrush, which defaults to gray.
    /// </summary>
    internal sealed class ReleaseNotesScrollTrack : Track
    {
        public static readonly DependencyProperty ThumbBrushProperty =
            DependencyProperty.Register("ThumbBrush", typeof(Brush), typeof(ReleaseNotesScrollTrack),
            new PropertyMetadata(Brushes.Gray));
        public Brush ThumbBrush
        {
            get { return (Brush)GetValue(ThumbBrushProperty); }
            set { SetValue(ThumbBrushProperty, value); }
        }
        public ReleaseNotesScrollTrack()
        {
            // Reversing the direction makes the value grow downwards, as a vertical scroll bar
            // needs. The transparent repeat buttons still page up and down when the empty track is
            // clicked.
            IsDirectionReversed = true;
            DecreaseRepeatButton = new RepeatButton
            {
                Command = ScrollBar.PageUpCommand,
                Focusable = false,
                Opacity = 0,
            };
            IncreaseRepeatButton = new RepeatButton
            {
                Command = ScrollBar.PageDownCommand,
                Focusable = false,
                Opacity = 0,
            };
            var thumb = new FrameworkElementFactory(typeof(Border));
            // The thumb's Border binds to this track's ThumbBrush, so the brush set by the scroll
            // bar style reaches it.
            thumb.SetBinding(Border.BackgroundProperty,
                new Binding("ThumbBrush") { Source = this });
            thumb.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            Thumb = new Thumb { Template = new ControlTemplate(typeof(Thumb)) { VisualTree = thumb } };
        }
    }
}
