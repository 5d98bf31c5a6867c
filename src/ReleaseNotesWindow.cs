/*
 * Builds a fixed-width release-notes dialog around ReleaseNotesView and keeps its colors in step
 * with the system light or dark setting. One palette instance is shared with the view.
 * RefreshDeviceTheme updates that palette and, once the native handle exists, sends dark mode and
 * caption colors to the window frame. Refreshes run when the handle is created, on two window
 * messages caught by a hook, and on a two-second timer that runs from Loaded until Closed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DesktopFir
{
    internal sealed class ReleaseNotesWindow : Window
    {
        readonly AppThemePalette devicePalette;
        readonly DispatcherTimer watcher;

        IntPtr handle;
        HwndSource source;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        internal ReleaseNotesWindow(Window owner)
        {
            var english = AppLanguage.IsEnglish;
            Title = english ? "What's new?" : "Что нового?";
            Icon = AppBranding.TitleLogo;
            FontFamily = new FontFamily("Segoe UI");
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            SizeToContent = SizeToContent.Height;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            var area = SystemParameters.WorkArea;
            // Width is the work area minus a 24-pixel margin, clamped to 280..560, so a 300-wide
            // work area gives max(280, 276) = 280.
            Width = Math.Min(560, Math.Max(280, area.Width - 24));
            MaxHeight = Math.Max(220, area.Height - 24);
            // An owner is attached only if it is loaded and visible. Otherwise the dialog centers
            // on screen and, having no Owner, shows in the taskbar.
            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = Owner == null;

            devicePalette = new AppThemePalette();
            devicePalette.SetDark(AppTheme.SystemDark());
            // The third argument is the work-area height minus 235, clamped to 80..430, so a
            // 1000-high area gives 430 and a 250-high area gives 80.
            var view = new ReleaseNotesView(devicePalette, english, Math.Min(430, Math.Max(80, area.Height - 235)), Close);
            Content = view;
            Background = view.Background;
            Foreground = view.Ink;

            // The native handle exists only after SourceInitialized, so the hook and the first
            // frame styling wait for it.
            SourceInitialized += delegate
            {
                handle = new WindowInteropHelper(this).Handle;
                source = HwndSource.FromHwnd(handle);
                if (source != null) source.AddHook(Messages);
                RefreshDeviceTheme();
            };
            watcher = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            watcher.Tick += delegate { RefreshDeviceTheme(); };
            Loaded += delegate { watcher.Start(); };
            Closed += delegate
            {
                watcher.Stop();
                if (source != null) source.RemoveHook(Messages);
            };
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            };
        }

        IntPtr Messages(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The refresh is posted to the dispatcher instead of running inside the hook.
            // Returning zero and leaving handled untouched lets normal message processing go on.
            if (message == 0x1A || message == 0x031A)
                Dispatcher.BeginInvoke((Action)RefreshDeviceTheme);
            return IntPtr.Zero;
        }

        void RefreshDeviceTheme()
        {
            var dark = AppTheme.SystemDark();
            devicePalette.SetDark(dark);
            // Before SourceInitialized, only the palette is updated.
            if (handle == IntPtr.Zero) return;
            try
            {
                var value = dark ? 1 : 0;
                // If attribute 20 returns nonzero, attribute 19 is tried with the same value.
                if (DwmSetWindowAttribute(handle, 20, ref value, sizeof(int)) != 0)
                    DwmSetWindowAttribute(handle, 19, ref value, sizeof(int));
                var background = devicePalette.Background;
                // Colors are packed as 0x00BBGGRR, so R=0x20, G=0x30, B=0x40 gives 0x00403020.
                int backgroundColor = background.R | (background.G << 8) | (background.B << 16);
                DwmSetWindowAttribute(handle, 35, ref backgroundColor, sizeof(int));
                var text = devicePalette.Foreground;
                int textColor = text.R | (text.G << 8) | (text.B << 16);
                DwmSetWindowAttribute(handle, 36, ref textColor, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
