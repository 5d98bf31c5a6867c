/*
 * Builds a window in code that previews one published tree. It has a title, an optional author and
 * a status line on top, an action row at the bottom (zoom slider, overflow menu, share, apply,
 * save) and the preview pane filling the rest. The window follows the system light or dark setting
 * by two paths, a two-second timer and a window message hook. Both end in RefreshDeviceTheme,
 * which recolors MarketPreviewTheme and the native title bar. Callers construct it with apply and
 * save callbacks, then fill it through SetPicture, SetTreeCaption, Message, Failed, SetShare and
 * SetManagement; the last two also decide which buttons appear.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace DesktopFir
{
    /// <summary>Window showing a published tree with its author label.</summary>
    sealed class MarketTreeWindow : Window
    {
        /// <summary>
        /// Theme shared by every styled control here; RefreshDeviceTheme switches it between light
        /// and dark.
        /// </summary>
        readonly MarketPreviewTheme deviceTheme;
        readonly DispatcherTimer themeWatcher;
        readonly MarketPreviewPane preview = new MarketPreviewPane();
        readonly TextBlock titleLabel;
        readonly TextBlock authorLabel;
        readonly TextBlock status;
        /// <summary>
        /// The native handle and its source exist only after SourceInitialized; until then the
        /// title bar is left alone.
        /// </summary>
        IntPtr handle;
        HwndSource source;
        readonly Button more = new Button { Content = "⋯", MinWidth = 34,
            Padding = new Thickness(8, 2, 8, 2), Visibility = Visibility.Collapsed };
        readonly Button share = new Button { Content = "", Visibility = Visibility.Collapsed };
        /// <summary>
        /// Null keeps the share button hidden and makes its click do nothing.
        /// </summary>
        Action shareAction;
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute,
            ref int value, int size);

        internal MarketTreeWindow(Window owner, string title, string author,
            Action apply, Action save)
        {
            Title = title;
            Width = 780;
            Height = 800;
            MinWidth = 500;
            MinHeight = 420;
            // Caps the window at the screen work area so the 780 by 800 default cannot grow past a
            // smaller display.
            MaxWidth = SystemParameters.WorkArea.Width;
            MaxHeight = SystemParameters.WorkArea.Height;
            // A hidden or missing owner cannot be centered on, so the window then has no owner and
            // centers on the screen.
            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            WindowStyle = WindowStyle.SingleBorderWindow;
            AllowsTransparency = false;
            Icon = AppBranding.TitleLogo;
            deviceTheme = new MarketPreviewTheme(AppTheme.SystemDark());
            // Background priority keeps the two-second theme poll behind input and rendering work.
            themeWatcher = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromSeconds(2) };
            Background = deviceTheme.Background;
            Foreground = deviceTheme.Foreground;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 14;
            Resources.MergedDictionaries.Add(EditorTheme.Create());

            status = new TextBlock { Foreground = deviceTheme.Secondary,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };

            DockPanel root = new DockPanel { Margin = new Thickness(20) };
            StackPanel top = new StackPanel();
            titleLabel = new TextBlock { Text = title, FontSize = 21,
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            authorLabel = new TextBlock { Text = AppLanguage.T("Автор: ") + author,
                Foreground = deviceTheme.Secondary, Margin = new Thickness(0, 5, 0, 4) };
            top.Children.Add(titleLabel);
            // The author line stays hidden for a null or empty author, though its text still
            // carries the prefix.
            authorLabel.Visibility = String.IsNullOrEmpty(author)
                ? Visibility.Collapsed : Visibility.Visible;
            top.Children.Add(authorLabel);
            top.Children.Add(status);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);
            StackPanel zoom = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 16, 8) };
            zoom.Children.Add(new TextBlock { Text = AppLanguage.T("Масштаб"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            Slider slider = new Slider { Minimum = 1, Maximum = 2.5, Value = 1,
                Width = 140, VerticalAlignment = VerticalAlignment.Center };
            // Zoom runs from 1x to 2.5x and goes straight to the preview pane.
            slider.ValueChanged += (sender, e) => preview.SetZoom(slider.Value);
            zoom.Children.Add(slider);
            actions.Children.Add(zoom);
            deviceTheme.Style(more);
            more.Margin = new Thickness(0, 0, 8, 8);
            more.ToolTip = AppLanguage.IsEnglish ? "Tree actions" : "Действия с ёлкой";
            actions.Children.Add(more);
            share.Content = AppLanguage.IsEnglish ? "Share tree" : "Поделиться ёлкой";
            StyleAction(share);
            TreeShareButton.Apply(share);
            share.Click += (sender, e) => { if (shareAction != null) shareAction(); };
            actions.Children.Add(share);

            Button applyButton = new Button { Content = AppLanguage.T("Применить") };
            StyleAction(applyButton);
            // Apply runs its callback and then closes the window; saving leaves it open.
            applyButton.Click += (sender, e) => { if (apply != null) apply(); Close(); };
            actions.Children.Add(applyButton);
            Button keep = new Button { Content = AppLanguage.T("Сохранить в Мои ёлки") };
            StyleAction(keep);
            keep.Click += (sender, e) => { if (save != null) save(); };
            actions.Children.Add(keep);

            root.Children.Add(preview);
            Content = root;

            status.Text = AppLanguage.T("Загружаем ёлку...");
            // PreviewKeyDown sees Escape before focused children can consume it.
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            };
            // Losing focus ends any drag in progress so the preview does not stay in drag mode.
            Deactivated += (sender, e) => preview.EndDrag();
            // The hook and the first native refresh need the window handle, which exists from here
            // on.
            SourceInitialized += (sender, e) =>
            {
                handle = new WindowInteropHelper(this).Handle;
                source = HwndSource.FromHwnd(handle);
                if (source != null)
                    source.AddHook(ThemeMessages);
                RefreshDeviceTheme();
            };
            themeWatcher.Tick += (sender, e) => RefreshDeviceTheme();
            // Polling starts only once the window is loaded. Closed stops it and removes the hook
            // so neither calls into a closed window.
            Loaded += (sender, e) => themeWatcher.Start();
            Closed += (sender, e) =>
            {
                themeWatcher.Stop();
                preview.EndDrag();
                if (source != null)
                    source.RemoveHook(ThemeMessages);
            };
        }

        void StyleAction(Button button)
        {
            deviceTheme.Style(button);
            button.Padding = new Thickness(12, 6, 12, 6);
            button.MinHeight = 34;
            button.Margin = new Thickness(0, 0, 8, 8);
        }

        IntPtr ThemeMessages(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            // Either message only queues a refresh on the dispatcher. Handled stays false and zero
            // is returned so default processing continues.
            if (message == 0x001A || message == 0x031A)
                Dispatcher.BeginInvoke(new Action(RefreshDeviceTheme));
            return IntPtr.Zero;
        }

        void RefreshDeviceTheme()
        {
            bool dark = AppTheme.SystemDark();
            deviceTheme.SetDark(dark);
            // The palette is updated even before a handle exists; only the native title-bar calls
            // wait for it.
            if (handle == IntPtr.Zero) return;
            // Exceptions for a missing dwmapi library or entry point are swallowed, leaving the
            // default frame.
            try
            {
                int d = dark ? 1 : 0;
                // A nonzero result retries the same dark flag with attribute 19. The colors are
                // then set from the palette background and foreground, and their results are
                // ignored.
                if (DwmSetWindowAttribute(handle, 20, ref d, 4) != 0)
                    DwmSetWindowAttribute(handle, 19, ref d, 4);
                int captionColor = MarketPreviewTheme.ColorRef(deviceTheme.Palette.Background);
                int textColor = MarketPreviewTheme.ColorRef(deviceTheme.Palette.Foreground);
                DwmSetWindowAttribute(handle, 35, ref captionColor, 4);
                DwmSetWindowAttribute(handle, 36, ref textColor, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>Overflow actions beside the compact mandatory controls;
        /// hidden until the menu holds at least one action.</summary>
        internal void SetManagement(Action<string> report, Action withdraw,
            Action block = null)
        {
            // The menu takes the window font and opens on a plain click, anchored to the button.
            // The button shows only when the menu has items.
            ContextMenu menu = MarketTreeActionsMenu.Create(deviceTheme, report, withdraw, block);
            menu.FontFamily = FontFamily;
            more.ContextMenu = menu;
            more.Click += (sender, e) =>
            {
                menu.PlacementTarget = more;
                menu.IsOpen = true;
            };
            more.Visibility = menu.Items.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void SetShare(Action action)
        {
            shareAction = action;
            share.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Shows a status line inside the window (load or action errors).</summary>
        internal void Message(string text)
        {
            // A null text clears the line; SetPicture and Failed write to this same line.
            status.Text = text ?? "";
        }

        internal void SetTreeCaption(string title, string author)
        {
            titleLabel.Text = title;
            authorLabel.Text = AppLanguage.T("Автор: ") + author;
            authorLabel.Visibility = String.IsNullOrEmpty(author)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void SetPicture(BitmapSource image)
        {
            preview.SetPicture(image);
            // A shown picture clears any loading or error text.
            status.Text = "";
        }

        internal void Failed()
        {
            status.Text = AppLanguage.T("Не удалось открыть ёлку. Проверьте сервер и попробуйте ещё раз.");
        }
    }
}
