/*
 * Supplies the market preview's colours and its picture pane. MarketPreviewTheme makes brushes
 * whose Color is bound one way to properties of its own AppThemePalette, so SetDark changes the
 * palette without rebuilding brushes; Style applies them to a button. MarketPreviewPane shows the
 * picture through a scale transform followed by a translate transform. SetZoom, dragging and
 * resizing all route through Pan, which clamps the offset to the reach allowed at the current
 * zoom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir
{
    /// <summary>
    /// Colours of the market preview, bound to a palette of its own that follows the device theme
    /// rather than the app's.
    /// </summary>
    internal sealed class MarketPreviewTheme
    {
        internal readonly AppThemePalette Palette = new AppThemePalette();
        internal readonly Brush Background, Foreground, Secondary, Surface, Edge;

        internal MarketPreviewTheme(bool dark)
        {
            Palette.SetDark(dark);
            Background = ColorBrush("Background");
            Foreground = ColorBrush("Foreground");
            Secondary = ColorBrush("Secondary");
            Surface = ColorBrush("Surface");
            Edge = ColorBrush("Border");
        }

        Brush ColorBrush(string name)
        {
            var brush = new SolidColorBrush();
            BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty,
                new Binding(name) { Source = Palette, Mode = BindingMode.OneWay });
            return brush;
        }

        internal void SetDark(bool dark) { Palette.SetDark(dark); }

        internal void Style(Button button)
        {
            button.Template = EditorTheme.ButtonTemplate;
            button.Background = Surface;
            button.Foreground = Foreground;
            button.BorderBrush = Edge;
            button.BorderThickness = new Thickness(1);
        }

        /// <summary>DWM's COLORREF, 0x00BBGGRR.</summary>
        internal static int ColorRef(Color color) { return color.R | (color.G << 8) | (color.B << 16); }
    }

    /// <summary>The tree picture, zoomed 1 to 2.5 times about its centre and panned by dragging.</summary>
    internal sealed class MarketPreviewPane : Border
    {
        readonly Image image = new Image { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5) };
        readonly ScaleTransform scale = new ScaleTransform();
        readonly TranslateTransform pan = new TranslateTransform();
        double zoom = 1;
        Point? grip;

        internal MarketPreviewPane()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            var transform = new TransformGroup();
            transform.Children.Add(scale);
            transform.Children.Add(pan);
            image.RenderTransform = transform;
            Child = image;
            MouseLeftButtonDown += (sender, e) => {
                // A drag starts only when zoomed in and mouse capture succeeds; marking the press
                // handled stops it from bubbling further.
                if (zoom > 1 && CaptureMouse()) { grip = e.GetPosition(this); e.Handled = true; }
            };
            MouseMove += (sender, e) => {
                if (grip == null) return;
                Point at = e.GetPosition(this);
                // Each move adds the pointer's shift since the last event to the offset and then
                // moves the grip, so the picture follows the pointer.
                Pan(pan.X + at.X - grip.Value.X, pan.Y + at.Y - grip.Value.Y);
                grip = at;
            };
            MouseLeftButtonUp += (sender, e) => EndDrag();
            // Losing capture ends the drag even without a button-up.
            LostMouseCapture += (sender, e) => grip = null;
            // A resize changes the reach, so the current offset is clamped again.
            SizeChanged += (sender, e) => Pan(pan.X, pan.Y);
        }

        internal void SetPicture(BitmapSource picture) { image.Source = picture; }

        internal void SetZoom(double value)
        {
            // Out-of-range values are clamped: 3 becomes 2.5 and 0.5 becomes 1. At 1 the reach is
            // zero, so Pan recentres the picture.
            zoom = Math.Max(1, Math.Min(2.5, value));
            scale.ScaleX = scale.ScaleY = zoom;
            Cursor = zoom > 1 ? Cursors.SizeAll : null;
            Pan(pan.X, pan.Y);
        }

        internal void EndDrag()
        {
            grip = null;
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        // The pan stops where an edge of the enlarged picture meets the pane's edge.
        void Pan(double x, double y)
        {
            // Scaling about the centre grows each side by half the extra size, so a 400-wide image
            // at zoom 2 may move 200 either way; at zoom 1 both reaches are 0.
            double reachX = image.ActualWidth * (zoom - 1) / 2, reachY = image.ActualHeight * (zoom - 1) / 2;
            pan.X = Math.Max(-reachX, Math.Min(reachX, x));
            pan.Y = Math.Max(-reachY, Math.Min(reachY, y));
        }
    }
}
