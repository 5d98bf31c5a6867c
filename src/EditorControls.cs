using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
namespace DesktopFir {
    /// <summary>
    /// A titled group whose body opens and closes from its header. The open state is kept per key in
    /// EditorLayoutPreferences, so each group reopens as the user left it.
    /// </summary>
    internal sealed class SettingsFoldout : StackPanel {
        /// <summary>
        /// The body is a separate child of this panel under the header, so collapsing it only hides
        /// it and keeps its state.
        /// </summary>
        readonly ToggleButton header; readonly TextBlock chevron; readonly UIElement body;
        internal SettingsFoldout(string key, string title, string subtitle, UIElement content, bool expanded) {
            body = content; Margin = new Thickness(0, 6, 0, 6);
            // The origin sits at the centre so the 90° turn in Show spins the chevron in place
            // rather than around its corner.
            chevron = new TextBlock { Text = "\u203A", FontSize = 16, Foreground = EditorTheme.Secondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), RenderTransformOrigin = new Point(.5, .5) };
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = EditorTheme.Foreground });
            if (!string.IsNullOrEmpty(subtitle)) texts.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Foreground = EditorTheme.Secondary, TextWrapping = TextWrapping.Wrap });
            var row = new DockPanel(); DockPanel.SetDock(chevron, Dock.Left); row.Children.Add(chevron); row.Children.Add(texts);
            // A transparent Border takes clicks over the whole row, not only over the text.
            var face = new FrameworkElementFactory(typeof(Border)); face.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            face.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            header = new ToggleButton { Content = row, MinHeight = 34, Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch, Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = face } };
            AutomationProperties.SetName(header, title);
            Children.Add(header); Children.Add(content);
            // Show is called by hand here because the Checked and Unchecked handlers are not
            // attached yet.
            header.IsChecked = EditorLayoutPreferences.Get(key, expanded); Show(header.IsChecked == true);
            // Hooked after the saved state is applied, so only the user's toggles are written back.
            header.Checked += (s, e) => { Show(true); EditorLayoutPreferences.Set(key, true); };
            header.Unchecked += (s, e) => { Show(false); EditorLayoutPreferences.Set(key, false); };
        }
        /// <summary>
        /// Setting this raises Checked or Unchecked when the value changes, so a change made from
        /// code is saved as well.
        /// </summary>
        internal bool IsExpanded { get { return header.IsChecked == true; } set { header.IsChecked = value; } }
        void Show(bool open) {
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // 90° turns the right-pointing chevron downward for an open body; 0 leaves it pointing
            // right.
            chevron.RenderTransform = new RotateTransform(open ? 90 : 0);
        }
    }
    /// <summary>
    /// Picks one of the eight wind directions. Index 0 blows to the right and each step turns 45°
    /// clockwise on screen (y down), as DesktopSnowWorld reads Settings.Direction.
    /// </summary>
    internal sealed class WindDirectionDial : FrameworkElement {
        static readonly string[] names = { "Вправо", "Вправо и вниз", "Вниз", "Влево и вниз", "Влево", "Влево и вверх", "Вверх", "Вправо и вверх" };
        int selected;
        internal event EventHandler SelectionChanged;
        internal WindDirectionDial() {
            Width = Height = 96; Focusable = true; Cursor = Cursors.Hand;
            ToolTip = AppLanguage.T("Перетащите стрелку. Клавиши влево и вправо меняют направление.");
            AutomationProperties.SetName(this, AppLanguage.T("Направление ветра"));
        }
        internal int SelectedIndex {
            get { return selected; }
            // Wraps any integer into 0..7, e.g. -1 gives 7 and 9 gives 1, so the arrow keys cycle.
            // Setting the current value again neither redraws nor raises SelectionChanged.
            set { int next = ((value % 8) + 8) % 8; if (next == selected) return; selected = next; InvalidateVisual(); SelectionChanged?.Invoke(this, EventArgs.Empty); }
        }
        internal string DirectionName { get { return AppLanguage.T(names[selected]); } }
        protected override void OnRender(DrawingContext dc) {
            // The radius leaves a 2 px rim. At the default 96 × 96 it is 46: dots at 39 from the
            // centre, tip at 32, tail 24 behind the centre.
            Point c = new Point(ActualWidth / 2, ActualHeight / 2); double r = Math.Min(c.X, c.Y) - 2;
            // Below 5 px the fixed 7, 14 and 22 px offsets no longer fit, so nothing is drawn.
            if (r <= 4) return;
            dc.DrawEllipse(EditorTheme.Surface, new Pen(EditorTheme.Border, 1), c, r, r);
            for (int i = 0; i < 8; i++) {
                Vector v = Unit(i);
                dc.DrawEllipse(i == selected ? EditorTheme.Accent : EditorTheme.Secondary, null, c + v * (r - 7), 2, 2);
            }
            // n is d turned a quarter turn. Each barb runs 8 px back along the shaft and 6 px to
            // one side.
            Vector d = Unit(selected), n = new Vector(-d.Y, d.X); Point tip = c + d * (r - 14);
            var arrow = new Pen(IsKeyboardFocused ? EditorTheme.Accent : EditorTheme.Foreground, 2.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawLine(arrow, c - d * (r - 22), tip);
            dc.DrawLine(arrow, tip, tip - d * 8 + n * 6); dc.DrawLine(arrow, tip, tip - d * 8 - n * 6);
        }
        /// <summary>
        /// Angles run clockwise on screen because y points down, so index 2 is (0, 1), straight
        /// down.
        /// </summary>
        static Vector Unit(int index) { double a = index * Math.PI / 4; return new Vector(Math.Cos(a), Math.Sin(a)); }
        void Pick(Point p) {
            Vector v = p - new Point(ActualWidth / 2, ActualHeight / 2);
            // Within 3 px of the centre the angle jumps with every pixel, so such points leave the
            // selection alone.
            if (v.Length < 3) return;
            // Atan2 gives -π..π, so this is -4..4 before wrapping. A point straight above gives
            // -2, stored as 6.
            SelectedIndex = (int)Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4));
        }
        /// <summary>
        /// Focus lets the arrow keys work after a click. Capture keeps the drag updating when the
        /// pointer leaves the dial.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { Focus(); CaptureMouse(); Pick(e.GetPosition(this)); e.Handled = true; }
        protected override void OnMouseMove(MouseEventArgs e) { if (IsMouseCaptured) Pick(e.GetPosition(this)); }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { if (IsMouseCaptured) ReleaseMouseCapture(); }
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.Key == Key.Left) { SelectedIndex--; e.Handled = true; } else if (e.Key == Key.Right) { SelectedIndex++; e.Handled = true; }
        }
        /// <summary>
        /// The arrow's colour follows keyboard focus, so a focus change needs a redraw.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) { InvalidateVisual(); }
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { InvalidateVisual(); }
    }
}
