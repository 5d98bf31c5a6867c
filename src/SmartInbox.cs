/*
 * Builds two pieces of WPF interface in code: a shared Expander template for inbox letters and a
 * borderless dialog that asks for a restart after graphics settings change. InboxLetterTemplate
 * creates its template once in a static field. The template has a toggle header bound two-way to
 * IsExpanded and a details presenter that only a trigger makes visible. GraphicsRestartDialog
 * records which action button was pressed in Outcome before closing, so callers read Outcome after
 * the window closes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;
using System.Windows.Interop;
using System.Windows.Threading;
namespace DesktopFir
{
    /// <summary>
    /// One template is shared by every Expander that uses it; the factory trees are instantiated
    /// separately for each control.
    /// </summary>
    internal static class InboxLetterTemplate
    {
        internal static readonly ControlTemplate Value = Create();
        /// <summary>
        /// Binds to a property of the control the template is applied to, one-way unless another
        /// mode is given.
        /// </summary>
        private static Binding Parent(string name, BindingMode mode = BindingMode.OneWay)
        {
            return new Binding(name) { RelativeSource = RelativeSource.TemplatedParent, Mode = mode };
        }
        /// <summary>
        /// Gives the header toggle no chrome beyond a transparent border, which still takes mouse
        /// hits, so the whole header area is clickable while only the bound content shows.
        /// </summary>
        private static ControlTemplate HeaderTemplate()
        {
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, Parent("Content"));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, Brushes.Transparent);
            border.AppendChild(content);
            return new ControlTemplate(typeof(ToggleButton)) { VisualTree = border };
        }
        /// <summary>
        /// Stacks the header above the details.
        /// </summary>
        private static ControlTemplate Create()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            FrameworkElementFactory header = new FrameworkElementFactory(typeof(ToggleButton));
            header.SetValue(ToggleButton.TemplateProperty, HeaderTemplate());
            header.SetValue(ToggleButton.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            header.SetValue(ToggleButton.BackgroundProperty, Brushes.Transparent);
            header.SetValue(ToggleButton.BorderThicknessProperty, new Thickness(0));
            header.SetValue(ToggleButton.PaddingProperty, new Thickness(0));
            header.SetValue(ToggleButton.MinHeightProperty, 34.0);
            header.SetBinding(ToggleButton.ContentProperty, Parent("Header"));
            // The two-way binding lets a click on the toggle set the Expander's IsExpanded, and
            // setting IsExpanded from code updates the toggle.
            header.SetBinding(ToggleButton.IsCheckedProperty, Parent("IsExpanded", BindingMode.TwoWay));
            panel.AppendChild(header);
            // Named Details so that the trigger's setter can target it; it starts collapsed.
            FrameworkElementFactory details = new FrameworkElementFactory(typeof(ContentPresenter), "Details");
            details.SetBinding(ContentPresenter.ContentProperty, Parent("Content"));
            details.SetValue(ContentPresenter.VisibilityProperty, Visibility.Collapsed);
            panel.AppendChild(details);
            ControlTemplate template = new ControlTemplate(typeof(Expander)) { VisualTree = panel };
            // While IsExpanded is true the trigger shows Details; when it turns false the setter
            // stops applying and Collapsed returns.
            Trigger trigger = new Trigger { Property = Expander.IsExpandedProperty, Value = true };
            trigger.Setters.Add(new Setter(ContentPresenter.VisibilityProperty, Visibility.Visible, "Details"));
            template.Triggers.Add(trigger);
            return template;
        }
    }
}
namespace DesktopFir { internal sealed class GraphicsRestartDialog : Window {
/// <summary>
/// Exposed so callers can reach the buttons; each is assigned once in the constructor.
/// </summary>
internal readonly Button CancelChangesButton;
internal readonly Button RestartButton;
internal readonly Button CloseButton;
/// <summary>
/// Keeps its default value when the window is closed by the close button or Escape; only the two
/// action buttons set Revert or Restart.
/// </summary>
internal GraphicsRestartOutcome Outcome { get; private set; }

internal GraphicsRestartDialog(Window owner) {
    Title = AppLanguage.IsEnglish ? "Restart" : "Перезапуск"; Icon = AppBranding.TitleLogo; WindowStyle = WindowStyle.None;
    // AllowsTransparency with a transparent background makes the rounded, shadowed shell the
    // visible window; the height follows the content at a fixed width of 450.
    ResizeMode = ResizeMode.NoResize; AllowsTransparency = true; Background = Brushes.Transparent; Width = 450; SizeToContent = SizeToContent.Height;
    ShowInTaskbar = false; FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
    // Centers on the owner only when the owner is visible, and otherwise centers on the screen.
    if (owner != null && owner.IsVisible) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; } else { WindowStartupLocation = WindowStartupLocation.CenterScreen; }
    Resources.MergedDictionaries.Add(EditorTheme.Create());
    // The 12-unit margin leaves room inside the window for the drop shadow.
    Border shell = new Border { Margin = new Thickness(12), Padding = new Thickness(20), Background = EditorTheme.Background, BorderBrush = EditorTheme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .2 } };
    StackPanel panel = new StackPanel();
    shell.Child = panel;
    DockPanel header = new DockPanel { LastChildFill = true };
    CloseButton = new Button { Width = 30, Height = 30, MinHeight = 0, Padding = new Thickness(0), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, ToolTip = AppLanguage.T("Закрыть"), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
    // Draws an X from two diagonal strokes in an 8 by 8 box.
    CloseButton.Content = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"), Width = 8, Height = 8, Stroke = EditorTheme.Secondary, StrokeThickness = 1.3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    CloseButton.Click += delegate { Close(); }; DockPanel.SetDock(CloseButton, Dock.Right); header.Children.Add(CloseButton);
    // Reuses the localized Title as the visible heading, since the window has no system title bar.
    header.Children.Add(new TextBlock { Text = Title, Foreground = EditorTheme.Foreground, FontWeight = FontWeights.SemiBold, FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
    panel.Children.Add(header);
    panel.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Restart the app after changing graphics settings." : "После изменения графики перезапустите приложение.", Foreground = EditorTheme.Foreground, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 21, Margin = new Thickness(0, 14, 0, 22) });
    StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    CancelChangesButton = new Button { Content = AppLanguage.IsEnglish ? "Cancel" : "Отменить", MinWidth = 144, Margin = new Thickness(0, 0, 8, 0) };
    RestartButton = new Button { Content = AppLanguage.IsEnglish ? "Restart" : "Перезапустить", MinWidth = 144, Background = new SolidColorBrush(Color.FromRgb(180, 37, 49)), BorderBrush = new SolidColorBrush(Color.FromRgb(180, 37, 49)), Foreground = Brushes.White };
    // Outcome is set before Close so that it is already in place when closing handlers and the
    // caller run.
    CancelChangesButton.Click += delegate { Outcome = GraphicsRestartOutcome.Revert; Close(); };
    RestartButton.Click += delegate { Outcome = GraphicsRestartOutcome.Restart; Close(); };
    actions.Children.Add(CancelChangesButton); actions.Children.Add(RestartButton); panel.Children.Add(actions);
    Content = shell;
    // Escape closes without setting Outcome, and marking the key handled stops its further
    // processing.
    PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
    RendanoWindowFrame.Track(this);
} }
}
