/*
 * Builds the rules window entirely in code, choosing the title and the rules text once from
 * AppLanguage.IsEnglish in the constructor. A DockPanel holds the Close button docked at the
 * bottom, and a wrapped, vertically scrolling text block fills the rest.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopFir
{
    /// <summary>The full market rules in the app's language, shown modally over the screen that links to them.</summary>
    internal sealed class MarketRulesWindow : Window
    {
        internal MarketRulesWindow(Window owner)
        {
            Title = AppLanguage.IsEnglish ? "Market rules" : "Правила рынка";
            Width = 640;
            Height = 720;
            MinWidth = 420;
            MinHeight = 360;
            // Caps the height at the work area less 30 pixels, but never below the 360 minimum; a
            // 700-pixel work area caps it at 670, so the 720 default shrinks.
            MaxHeight = System.Math.Max(360, SystemParameters.WorkArea.Height - 30);
            // An owner that is not visible is not used, and the window centres on the screen
            // instead.
            if (owner != null && owner.IsVisible) {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            } else {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Without an owner, the window needs its own taskbar button.
            ShowInTaskbar = Owner == null;
            Icon = AppBranding.TitleLogo;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Background = AppTheme.Brush("Background");
            Foreground = AppTheme.Brush("Foreground");
            Resources.MergedDictionaries.Add(EditorTheme.Create());
            var root = new DockPanel { Margin = new Thickness(20) };
            var close = new Button { Content = AppLanguage.T("Закрыть"), MinWidth = 110, MinHeight = 34, IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            close.Click += delegate { Close(); };
            // The button is docked and added before the scroll viewer because a DockPanel's last
            // child fills the remaining space.
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);
            root.Children.Add(new ScrollViewer {
                Content = new TextBlock { Text = AppLanguage.IsEnglish ? MarketRules.English : MarketRules.Russian,
                    TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 0, 12, 0) },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            Content = root;
            PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            };
        }
    }
}
