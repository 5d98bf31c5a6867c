/*
 * A 32 px toggle button that paints its own colored circle. Its template is only a transparent
 * border, and OnRender draws the circle and rings from the checked, focus and hover state. Each
 * state change calls InvalidateVisual, so the swatch repaints.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DesktopFir {
internal sealed class MarketColorSwatch : ToggleButton {
    private readonly Brush colour;
    private readonly Pen edge = new Pen(EditorTheme.Border, 1), selection = new Pen(EditorTheme.Accent, 2);

    internal MarketColorSwatch(Color value, string label) {
        colour = new SolidColorBrush(value);
        colour.Freeze();
        Width = 32;
        Height = 32;
        MinWidth = 0;
        MinHeight = 0;
        Padding = new Thickness(0);
        Margin = new Thickness(0, 0, 3, 3);
        Cursor = System.Windows.Input.Cursors.Hand;
        ToolTip = label;
        // Turning off the default style and using a bare template removes the standard toggle
        // button chrome.
        OverridesDefaultStyle = true;
        FocusVisualStyle = null;
        System.Windows.Automation.AutomationProperties.SetName(this, label);
        FrameworkElementFactory root = new FrameworkElementFactory(typeof(Border));
        // A transparent background, unlike a null one, makes the whole square respond to clicks
        // and hovering.
        root.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = root };
        Checked += (_, __) => InvalidateVisual();
        Unchecked += (_, __) => InvalidateVisual();
        MouseEnter += (_, __) => InvalidateVisual();
        MouseLeave += (_, __) => InvalidateVisual();
        GotKeyboardFocus += (_, __) => InvalidateVisual();
        LostKeyboardFocus += (_, __) => InvalidateVisual();
    }

    /// <summary>
    /// The dot has radius 9, or 11 when checked. An accent ring of radius 14 shows when the swatch
    /// is checked or has keyboard focus; otherwise a thin ring of radius 13 shows on hover.
    /// </summary>
    protected override void OnRender(DrawingContext drawing) {
        base.OnRender(drawing);
        Point center = new Point(RenderSize.Width * 0.5, RenderSize.Height * 0.5);
        bool selected = IsChecked == true;
        double size = selected ? 11 : 9;
        drawing.DrawEllipse(colour, edge, center, size, size);
        if (selected || IsKeyboardFocused) drawing.DrawEllipse(null, selection, center, 14, 14);
        else if (IsMouseOver) drawing.DrawEllipse(null, edge, center, 13, 13);
    }
}
}
