/*
 * Shows a password either masked in a PasswordBox or as plain text in a TextBox that shares its
 * grid cell, switching between them with a button docked on the right. Revealing copies the
 * password into the text box; Hide copies it back and clears the text box, so edits made in either
 * mode survive the switch. Caption keeps the button's symbol, tooltip and accessible name in step
 * with the mode and the label.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace DesktopFir
{
    /// <summary>A password box with a button that shows the typed password until Hide.</summary>
    internal sealed class MarketPasswordField : DockPanel
    {
        readonly PasswordBox box = new PasswordBox { MinHeight = 34 };
        readonly TextBox shown = new TextBox { MinHeight = 34, Visibility = Visibility.Collapsed };
        readonly Button reveal = new Button { MinHeight = 34, MinWidth = 34, Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(8, 0, 8, 0) };
        string label = "";

        internal MarketPasswordField()
        {
            SetDock(reveal, Dock.Right);
            Children.Add(reveal);
            // One cell for both boxes: the panel's last child fills even while collapsed, so the
            // hidden-password box would otherwise shrink to its empty width.
            var fill = new Grid();
            fill.Children.Add(box);
            fill.Children.Add(shown);
            Children.Add(fill);
            reveal.Click += delegate {
                if (shown.Visibility == Visibility.Visible) { Hide(); return; }
                shown.Text = box.Password;
                box.Visibility = Visibility.Collapsed;
                shown.Visibility = Visibility.Visible;
                Caption();
                shown.Focus();
            };
            Caption();
        }

        /// <summary>
        /// Reads whichever box is visible, so text typed while revealed counts even before Hide
        /// copies it back.
        /// </summary>
        internal string Password { get { return shown.Visibility == Visibility.Visible ? shown.Text : box.Password; } }

        internal void Clear()
        {
            box.Clear();
            shown.Clear();
            // Hide does nothing when the password is already masked; when revealed, it copies the
            // now empty text back and collapses the plain box.
            Hide();
        }

        internal void Hide()
        {
            if (shown.Visibility != Visibility.Visible) return;
            box.Password = shown.Text;
            // The plain copy does not outlive the reveal.
            shown.Clear();
            shown.Visibility = Visibility.Collapsed;
            box.Visibility = Visibility.Visible;
            Caption();
        }

        internal void SetLabel(string text)
        {
            label = text ?? "";
            AutomationProperties.SetName(box, label);
            AutomationProperties.SetName(shown, label);
            Caption();
        }

        void Caption()
        {
            bool open = shown.Visibility == Visibility.Visible;
            reveal.Content = open ? "🙈" : "👁";
            // The tooltip language follows AppLanguage.IsEnglish, and the accessible name appends
            // the field label after a colon when one is set.
            reveal.ToolTip = AppLanguage.IsEnglish ? (open ? "Hide password" : "Show password")
                : (open ? "Скрыть пароль" : "Показать пароль");
            AutomationProperties.SetName(reveal, reveal.ToolTip + (label == "" ? "" : ": " + label));
        }
    }
}
