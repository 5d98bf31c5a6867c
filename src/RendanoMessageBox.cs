/*
 * Builds a borderless, transparent, themed dialog in code on each call and shows it with
 * ShowDialog. It returns the clicked button's result, or a default when the box closes any other
 * way. The overload without an owner passes null, which makes the box topmost, centred on the
 * screen and shown in the taskbar. One local helper adds every button and sets its automation
 * name, and each click stores its value in a captured local before closing.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Automation;

namespace DesktopFir
{
    /// <summary>
    /// MessageBox in the app's theme. With localize (the default) the text and caption go through
    /// AppLanguage.T; callers that pass text already translated give false.
    /// </summary>
    internal static class RendanoMessageBox
    {
        internal static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image, bool localize = true)
        {
            return Show(null, text, caption, button, image, localize);
        }

        internal static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image, bool localize = true)
        {
            if (localize) { text = AppLanguage.T(text); caption = AppLanguage.T(caption); }
            // Closing without a choice answers as the stock box does: OK alone gives OK, Yes/No gives No.
            MessageBoxResult result = button == MessageBoxButton.OK ? MessageBoxResult.OK : button == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
            // The width is 450 or the work area less 24, whichever is smaller, and the height
            // follows the content.
            var dialog = new Window {
                Title = caption, Icon = AppBranding.TitleLogo, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true, Background = Brushes.Transparent, FontFamily = new FontFamily("Segoe UI"), FontSize = 13,
                Foreground = EditorTheme.Foreground, Width = Math.Min(450, SystemParameters.WorkArea.Width - 24), SizeToContent = SizeToContent.Height
            };
            // An owner that is not yet loaded or not visible is ignored, and the ownerless
            // settings apply.
            if (owner != null && owner.IsLoaded && owner.IsVisible) dialog.Owner = owner;
            dialog.ShowInTaskbar = dialog.Owner == null;
            // Without an owner, the box stays above other windows.
            dialog.Topmost = dialog.Owner == null;
            dialog.WindowStartupLocation = dialog.Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            dialog.Resources.MergedDictionaries.Add(EditorTheme.Create());
            var root = new StackPanel();
            // The 12-pixel margin leaves room inside the transparent window for the drop shadow.
            dialog.Content = new Border {
                Margin = new Thickness(12), Padding = new Thickness(22, 18, 22, 20), Child = root,
                Background = EditorTheme.Background, BorderBrush = EditorTheme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.22 }
            };
            var title = new TextBlock { Text = caption, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
            // With no caption, the title text drags the window; a DragMove that fails because the
            // button is already released is ignored.
            title.MouseLeftButtonDown += delegate { try { dialog.DragMove(); } catch (InvalidOperationException) { } };
            root.Children.Add(title);
            root.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            root.Children.Add(actions);
            // The label is translated, value is what a click stores in result, and main marks the
            // accented default button that Enter presses.
            Action<string, MessageBoxResult, bool> add = (label, value, main) => {
                var choice = new Button { Content = AppLanguage.T(label), MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsDefault = main };
                if (main) { choice.Background = EditorTheme.Accent; choice.BorderBrush = EditorTheme.Accent; choice.Foreground = Brushes.White; }
                AutomationProperties.SetName(choice, AppLanguage.T(label));
                choice.Click += delegate { result = value; dialog.Close(); };
                actions.Children.Add(choice);
            };
            // Buttons are added left to right in the order Yes, No, Cancel or OK, Cancel, and only
            // the first is the default.
            if (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel) { add("Да", MessageBoxResult.Yes, true); add("Нет", MessageBoxResult.No, false); }
            else add("OK", MessageBoxResult.OK, true);
            if (button == MessageBoxButton.OKCancel || button == MessageBoxButton.YesNoCancel) add("Отмена", MessageBoxResult.Cancel, false);
            // Escape closes without touching result, so the default chosen above is returned.
            dialog.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { dialog.Close(); e.Handled = true; } };
            // The image names the stock sound; the themed box shows no icon.
            if (image == MessageBoxImage.Error) SystemSounds.Hand.Play();
            else if (image == MessageBoxImage.Warning) SystemSounds.Exclamation.Play();
            else if (image == MessageBoxImage.Question) SystemSounds.Question.Play();
            else if (image == MessageBoxImage.Information) SystemSounds.Asterisk.Play();
            // Blocks until the dialog closes, and then result holds the answer.
            dialog.ShowDialog();
            return result;
        }
    }
}
