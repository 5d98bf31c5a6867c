/*
 * Loads branding images from embedded resources: a tray icon, falling back to the executable's
 * associated icon or the generic application icon, and a title logo decoded once into a frozen WPF
 * bitmap.
 */
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir
{
    internal static class AppBranding
    {
        /// <summary>
        /// Set once on first use of the class; null when the logo resource is absent.
        /// </summary>
        internal static readonly ImageSource TitleLogo = LoadTitleLogo();

        internal static Icon CreateTrayIcon()
        {
            using (Stream stream = typeof(AppBranding).Assembly.GetManifestResourceStream("DesktopFir.AppIcon.ico"))
            {
                if (stream != null)
                {
                    return new Icon(stream);
                }
            }

            // Cloning gives the caller its own Icon to dispose.
            return Icon.ExtractAssociatedIcon(typeof(AppBranding).Assembly.Location)
                ?? (Icon)SystemIcons.Application.Clone();
        }

        private static ImageSource LoadTitleLogo()
        {
            return LoadImage("DesktopFir.TitleLogo.png", 64);
        }

        private static ImageSource LoadImage(string name, int width)
        {
            using (Stream s = typeof(AppBranding).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                // OnLoad reads the stream fully during EndInit, so the using block may close it
                // afterwards.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.DecodePixelWidth = width;
                b.StreamSource = s;
                b.EndInit();
                // Frozen so the shared image can be used from any thread.
                b.Freeze();
                return b;
            }
        }
    }
}
