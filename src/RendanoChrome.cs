/*
 * Helpers for windows and menus that the app draws instead of the system. ShareCardFrame swaps a
 * window's system frame for WindowChrome and wraps the given content in a rounded border with its
 * own title row and close button. RendanoWindowFrame lets a captionless window be dragged by its
 * surface. RendanoMenus recolours WPF context menus through a MenuItem template built in code and
 * prepares WinForms tray menus. The helpers keep no state beyond the handlers they attach, so each
 * repeated call adds further handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Forms = System.Windows.Forms;

namespace DesktopFir
{
    /// <summary>The rounded, captionless frame that MarketAccountWindow builds, for the share card.</summary>
    internal static class ShareCardFrame
    {
        internal static UIElement Create(Window window, UIElement content)
        {
            window.WindowStyle = WindowStyle.None;
            // A caption height of 0 leaves no system drag area, so the title row handler below
            // does the dragging, while the 6-pixel border still resizes the window.
            WindowChrome.SetWindowChrome(window, new WindowChrome {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                UseAeroCaptionButtons = false,
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(14)
            });
            var root = new DockPanel();
            var title = new DockPanel { Margin = new Thickness(20, 12, 8, 0), Background = Brushes.Transparent };
            var close = new Button { Content = "×", Width = 34, Height = 34, MinHeight = 0, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, FontSize = 20,
                Foreground = EditorTheme.Secondary, ToolTip = AppLanguage.T("Закрыть") };
            close.Click += delegate { window.Close(); };
            // The close button is docked right before the title text is added, so the text takes
            // the width to its left.
            DockPanel.SetDock(close, Dock.Right); title.Children.Add(close);
            title.Children.Add(new TextBlock { Text = window.Title, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center });
            // With no system caption, the title row drags the window.
            title.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                if (e.LeftButton == MouseButtonState.Pressed) {
                    // DragMove throws InvalidOperationException if the left button is already
                    // released when it runs; that case is ignored.
                    try { window.DragMove(); } catch (InvalidOperationException) { }
                }
            };
            // The title is docked at the top before the content is added, so the content fills the
            // rest.
            DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
            root.Children.Add(content);
            // The caller sets the returned border as the window's content; its 14-pixel corner
            // radius matches the chrome's radius.
            return new Border { Child = root, BorderBrush = EditorTheme.Border,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Background = EditorTheme.Background };
        }
    }

    internal static class RendanoWindowFrame
    {
        /// <summary>
        /// A captionless window moves with a press on its own surface; presses that a control
        /// handles (buttons, text boxes) never reach the window.
        /// </summary>
        internal static void Track(Window window)
        {
            window.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                if (e.LeftButton == MouseButtonState.Pressed) {
                    try { window.DragMove(); } catch (InvalidOperationException) { }
                }
            };
        }
    }

    internal static class RendanoMenus
    {
        /// <summary>Colours a WPF context menu and its items, submenus included.</summary>
        internal static void Apply(ContextMenu menu, Brush background, Brush foreground, Brush border, Brush highlight)
        {
            menu.Background = background;
            menu.Foreground = foreground;
            menu.BorderBrush = border;
            // Stored as the implicit MenuItem style in the menu's resources, so it replaces the
            // template of every item under the menu, submenu items included.
            var item = new Style(typeof(MenuItem));
            item.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            item.Setters.Add(new Setter(Control.TemplateProperty, ItemTemplate(background, border, highlight)));
            menu.Resources[typeof(MenuItem)] = item;
        }

        static ControlTemplate ItemTemplate(Brush background, Brush border, Brush highlight)
        {
            // "Back" and "Arrow" are named so the triggers at the end can set their properties.
            var back = new FrameworkElementFactory(typeof(Border), "Back");
            back.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            back.SetValue(Border.PaddingProperty, new Thickness(12, 6, 12, 6));
            var row = new FrameworkElementFactory(typeof(DockPanel));
            var arrow = new FrameworkElementFactory(typeof(TextBlock), "Arrow");
            arrow.SetValue(TextBlock.TextProperty, "›");
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 0, 0));
            arrow.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            arrow.SetValue(DockPanel.DockProperty, Dock.Right);
            row.AppendChild(arrow);
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            row.AppendChild(header);
            // The submenu opens to the right of its item, in the menu's own colours.
            var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Right);
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            // Binding IsOpen to the templated item's IsSubmenuOpen makes the popup open and close
            // with the item's own submenu state.
            popup.SetBinding(Popup.IsOpenProperty, new Binding("IsSubmenuOpen") {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            var list = new FrameworkElementFactory(typeof(Border));
            list.SetValue(Border.BackgroundProperty, background);
            list.SetValue(Border.BorderBrushProperty, border);
            list.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            list.SetValue(Border.PaddingProperty, new Thickness(0, 2, 0, 2));
            var items = new FrameworkElementFactory(typeof(StackPanel));
            // IsItemsHost makes this panel hold the MenuItem's child items, which is how a
            // submenu's items appear inside the popup.
            items.SetValue(Panel.IsItemsHostProperty, true);
            list.AppendChild(items);
            popup.AppendChild(list);
            row.AppendChild(popup);
            back.AppendChild(row);
            var template = new ControlTemplate(typeof(MenuItem)) { VisualTree = back };
            // Highlighting gives the Back border the highlight brush, and an item with children
            // shows the arrow.
            var hot = new Trigger { Property = MenuItem.IsHighlightedProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BackgroundProperty, highlight, "Back"));
            template.Triggers.Add(hot);
            var parent = new Trigger { Property = ItemsControl.HasItemsProperty, Value = true };
            parent.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Arrow"));
            template.Triggers.Add(parent);
            return template;
        }

        /// <summary>The tray menu: registered so desktop snow input steps aside while it is open.</summary>
        internal static void Apply(Forms.ContextMenuStrip menu)
        {
            OwnMenuVisibility.Track(menu);
            menu.Font = new System.Drawing.Font("Segoe UI", 9.75f);
        }

        /// <summary>A toggle item whose click leaves the menu open, so several toggles can be set in one visit.</summary>
        internal static void KeepOpenOnClick(Forms.ToolStripMenuItem item)
        {
            // The Closing handler is attached only once the item belongs to a drop-down, and each
            // owner change adds another handler.
            item.OwnerChanged += delegate {
                var menu = item.Owner as Forms.ToolStripDropDown;
                if (menu != null) menu.Closing += delegate(object sender, Forms.ToolStripDropDownClosingEventArgs e) {
                    // Only a click closes with ItemClicked. Cancelling while this item is selected
                    // keeps the menu open after its own click, while a click on another item still
                    // closes it.
                    if (e.CloseReason == Forms.ToolStripDropDownCloseReason.ItemClicked && item.Selected) e.Cancel = true;
                };
            };
        }
    }
}
