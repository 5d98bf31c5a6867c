/*
 * Replaces a Button's template with a code-built one: a Border named Face with 16 px corners that
 * takes the button's Background and Padding through template bindings and centres the content.
 * Template triggers keyed to "Face" swap its background to darker frozen brushes on hover and
 * press, and dim it when the button is disabled. Apply sets the base colours on the button itself,
 * so the template shows red only through those bindings.
 */
namespace DesktopFir
{
    using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media;
    /// <summary>Share button style: a red pill with 16 px corners.
    /// Every interactive state is an explicit trigger, so a pressed pointer never inherits the base theme's black fill.</summary>
    internal static class TreeShareButton
    {
        /// <summary>
        /// Frozen brushes are immutable and can be shared by every button that receives this style.
        /// </summary>
        private static SolidColorBrush ColorBrush(byte r, byte g, byte b) { SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
        private static readonly Brush Red = ColorBrush(216, 82, 84);
        private static readonly Brush Hover = ColorBrush(185, 63, 67);
        private static readonly Brush Pressed = ColorBrush(153, 47, 52);
        /// <summary>Makes the standard WPF Button template use the shared Red button scheme.</summary>
        internal static void Apply(Button button)
        {
            button.MinHeight = 34; button.Background = Red; button.BorderBrush = Red;
            button.Foreground = Brushes.White; button.FontWeight = FontWeights.SemiBold;
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border), "Face");
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
            face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            face.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            face.AppendChild(content);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = face };
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, Hover, "Face"));
            template.Triggers.Add(hover);
            // Added after the hover trigger, so while the pointer is both over and pressing the
            // button, the later pressed setter wins.
            Trigger pressedTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Pressed, "Face"));
            template.Triggers.Add(pressedTrigger);
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // Only the Face opacity is lowered to .52, which dims the content with it.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, .52, "Face"));
            template.Triggers.Add(disabled);
            button.Template = template;
        }
    }
}
