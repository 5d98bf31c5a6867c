/*
 * Builds the WPF resource dictionary that gives stock buttons, text and password boxes, combo
 * boxes and sliders the editor look. The brushes are read from AppTheme once into static fields,
 * and every style and template here points at those same brush instances. Create puts the brushes
 * under Editor.* keys, registers type-keyed styles with code-built templates, and then hands the
 * dictionary to EditorThemeControls.Add for the remaining controls. Templates are
 * FrameworkElementFactory trees with triggers for hover, focus, pressed and disabled states. The
 * slider's track is the EditorSliderTrack subclass, which creates its own rail buttons and thumb.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DesktopFir
{
    // Visual appearance of the stock WPF controls, built from the app's theme brushes.
    internal static class EditorTheme
    {
        // "Editor.*" resource keys are registered in Create().
        public static readonly Brush Background = AppTheme.Brush("Background");
        /// <summary>
        /// These brush instances are shared by every dictionary Create returns, and also by
        /// EditorThemeControls and EditorSliderTrack.
        /// </summary>
        public static readonly Brush Surface = AppTheme.Brush("Surface");
        public static readonly Brush Foreground = AppTheme.Brush("Foreground");
        public static readonly Brush Secondary = AppTheme.Brush("Secondary");
        public static readonly Brush Border = AppTheme.Brush("Border");
        public static readonly Brush Accent = AppTheme.Brush("Accent");
        public static readonly Brush AccentText = AppTheme.Brush("AccentText");
        public static readonly Brush Selection = AppTheme.Brush("Selection");

        /// <summary>
        /// Also used as the horizontal padding of buttons and combo boxes and as the left margin of
        /// the combo's selection text, so changing it moves those as well.
        /// </summary>
        internal const double ControlCornerRadius = 12;
        /// <summary>
        /// Corner radius of the combo's drop-down panel.
        /// </summary>
        internal const double PanelCornerRadius = 14;

        // Builds the resource dictionary with the brushes and control styles.
        public static ResourceDictionary Create()
        {
            // Each call returns a new dictionary with new styles, but the brushes and the
            // ButtonTemplate instance are shared across calls.
            var resources = new ResourceDictionary();
            // The Editor.* keys let other resource lookups reach the same brush instances the
            // styles use.
            resources["Editor.Background"] = Background;
            resources["Editor.Surface"] = Surface;
            resources["Editor.Foreground"] = Foreground;
            resources["Editor.Secondary"] = Secondary;
            resources["Editor.Border"] = Border;
            resources["Editor.Accent"] = Accent;

            // Keyed by the type itself, so the style applies implicitly to every Button in scope
            // of this dictionary that has no explicit Style.
            var button = new Style(typeof(Button));
            button.Setters.Add(new Setter(Control.BackgroundProperty, Surface));
            button.Setters.Add(new Setter(Control.ForegroundProperty, Foreground));
            button.Setters.Add(new Setter(Control.BorderBrushProperty, Border));
            button.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            // Padding reaches the content through the template's Face border, which binds Padding.
            button.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(ControlCornerRadius, 6, ControlCornerRadius, 6)));
            button.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
            button.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            button.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // The focus visual draws its own Accent outline 3 units outside the control's edge.
            button.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, FocusOutline()));
            // This is the shared static instance, which static initialization has already built by
            // the time Create runs.
            button.Setters.Add(new Setter(Control.TemplateProperty, ButtonTemplate));
            resources[typeof(Button)] = button;

            // TextBox and PasswordBox get matching setters; only the owner of the caret property
            // and the template's target type differ.
            var textBox = new Style(typeof(TextBox));
            textBox.Setters.Add(new Setter(Control.BackgroundProperty, Surface));
            textBox.Setters.Add(new Setter(Control.ForegroundProperty, Foreground));
            textBox.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Foreground));
            textBox.Setters.Add(new Setter(Control.BorderBrushProperty, Border));
            textBox.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            textBox.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
            textBox.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
            // Each control type gets its own template, because a ControlTemplate's TargetType must
            // match the control it is applied to.
            textBox.Setters.Add(new Setter(Control.TemplateProperty, TextInputTemplate(typeof(TextBox))));
            resources[typeof(TextBox)] = textBox;

            var passwordBox = new Style(typeof(PasswordBox));
            passwordBox.Setters.Add(new Setter(Control.BackgroundProperty, Surface));
            passwordBox.Setters.Add(new Setter(Control.ForegroundProperty, Foreground));
            passwordBox.Setters.Add(new Setter(PasswordBox.CaretBrushProperty, Foreground));
            passwordBox.Setters.Add(new Setter(Control.BorderBrushProperty, Border));
            passwordBox.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            passwordBox.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
            passwordBox.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
            passwordBox.Setters.Add(new Setter(Control.TemplateProperty, TextInputTemplate(typeof(PasswordBox))));
            resources[typeof(PasswordBox)] = passwordBox;

            var comboBox = new Style(typeof(ComboBox));
            comboBox.Setters.Add(new Setter(Control.BackgroundProperty, Background));
            comboBox.Setters.Add(new Setter(Control.ForegroundProperty, Foreground));
            comboBox.Setters.Add(new Setter(Control.BorderBrushProperty, Border));
            comboBox.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(ControlCornerRadius, 6, ControlCornerRadius, 6)));
            comboBox.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
            comboBox.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            comboBox.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // ComboTemplate builds its own toggle, selection presenter and popup; the setters
            // above reach the inner parts only through the bindings in that template.
            comboBox.Setters.Add(new Setter(Control.TemplateProperty, ComboTemplate()));
            resources[typeof(ComboBox)] = comboBox;

            // Highlight for dropdown rows.
            var comboBoxItem = new Style(typeof(ComboBoxItem));
            comboBoxItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 7, 9, 7)));
            var highlighted = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            highlighted.Setters.Add(new Setter(Control.BackgroundProperty, Selection));
            comboBoxItem.Triggers.Add(highlighted);
            resources[typeof(ComboBoxItem)] = comboBoxItem;

            var slider = new Style(typeof(Slider));
            slider.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 23.0));
            slider.Setters.Add(new Setter(Control.TemplateProperty, SliderTemplate()));
            resources[typeof(Slider)] = slider;

            // Runs after all the styles above are in place; Add writes its own type-keyed entries
            // into this same dictionary.
            EditorThemeControls.Add(resources);
            return resources;
        }

        /// <summary>
        /// Binds to a property of the control the template is applied to. Unlike a
        /// TemplateBindingExtension, it can be two-way, which Value and IsDropDownOpen need.
        /// </summary>
        static Binding Parent(string property, BindingMode mode = BindingMode.OneWay)
        {
            return new Binding(property) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Mode = mode };
        }

        /// <summary>
        /// The outline's template is a border that ignores hit tests and sits 3 units outside the
        /// control, with a radius of 16 to match the button face.
        /// </summary>
        static Style FocusOutline()
        {
            var outline = new FrameworkElementFactory(typeof(Border));
            outline.SetValue(System.Windows.Controls.Border.BorderBrushProperty, Accent);
            outline.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1.5));
            outline.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(16));
            outline.SetValue(FrameworkElement.MarginProperty, new Thickness(-3));
            outline.SetValue(UIElement.IsHitTestVisibleProperty, false);
            return new Style(typeof(Control))
            {
                Setters = { new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = outline }) }
            };
        }

        static ControlTemplate TextInputTemplate(Type type)
        {
            // Named Face so the triggers below can target this border by name.
            var face = new FrameworkElementFactory(typeof(Border), "Face");
            face.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            face.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            face.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            face.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(ControlCornerRadius));
            // PART_ContentHost is the name TextBox and PasswordBox look for to place their
            // editable text; renaming it leaves the control without a text area.
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            // Not focusable, so keyboard focus goes to the text control rather than to its scroll
            // host.
            scroll.SetValue(UIElement.FocusableProperty, false);
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, new TemplateBindingExtension(ScrollViewer.HorizontalScrollBarVisibilityProperty));
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, new TemplateBindingExtension(ScrollViewer.VerticalScrollBarVisibilityProperty));
            face.AppendChild(scroll);

            var template = new ControlTemplate(type) { VisualTree = face };
            // IsKeyboardFocusWithin is true while focus is on the control or on anything inside
            // its template.
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            // While the trigger holds, this setter on Face overrides the border brush that Face
            // otherwise takes from the control's BorderBrush.
            focus.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, Accent, "Face"));
            template.Triggers.Add(focus);
            // Hover highlight.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, Accent, "Face"));
            template.Triggers.Add(hover);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // The opacity applies to the whole templated control; 0.42 is the same disabled value
            // used by the combo and button templates.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.42));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>
        /// The Grid stacks three layers in one cell: a full-size ToggleButton that opens the
        /// drop-down, the selected item drawn over it, and the PART_Popup that ComboBox drives.
        /// </summary>
        static ControlTemplate ComboTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Grid));
            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            // Not focusable, so keyboard focus stays on the ComboBox itself.
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetBinding(Control.BorderBrushProperty, Parent("BorderBrush"));
            // Two-way, so clicking the toggle opens or closes the drop-down, and closing it from
            // the ComboBox unchecks the toggle.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, Parent("IsDropDownOpen", BindingMode.TwoWay));

            var bar = new FrameworkElementFactory(typeof(Border));
            bar.SetValue(System.Windows.Controls.Border.BackgroundProperty, Surface);
            // Inside the toggle's template the templated parent is the toggle, whose BorderBrush
            // is bound to the ComboBox's, so the combo's hover and focus accent reaches the bar
            // through two bindings.
            bar.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, Parent("BorderBrush"));
            bar.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            bar.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(ControlCornerRadius));

            // A 34-wide slot at the right edge; the selection presenter's right margin of 40 keeps
            // the text clear of it.
            var slot = new FrameworkElementFactory(typeof(Grid), "ArrowSlot");
            slot.SetValue(FrameworkElement.WidthProperty, 34.0);
            slot.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            var chevron = new FrameworkElementFactory(typeof(Path), "Chevron");
            // A downward V that fits the 10×8 size set below.
            chevron.SetValue(Path.DataProperty, Geometry.Parse("M 1,2 L 5,6 L 9,2"));
            chevron.SetValue(Path.StrokeProperty, Secondary);
            chevron.SetValue(Path.StrokeThicknessProperty, 1.5);
            chevron.SetValue(Path.StrokeStartLineCapProperty, PenLineCap.Round);
            chevron.SetValue(Path.StrokeEndLineCapProperty, PenLineCap.Round);
            chevron.SetValue(Path.StrokeLineJoinProperty, PenLineJoin.Round);
            chevron.SetValue(FrameworkElement.WidthProperty, 10.0);
            chevron.SetValue(FrameworkElement.HeightProperty, 8.0);
            chevron.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            chevron.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            slot.AppendChild(chevron);
            bar.AppendChild(slot);
            var toggleTemplate = new ControlTemplate(typeof(ToggleButton)) { VisualTree = bar };
            var open = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            // While the toggle is checked, the chevron turns 180 degrees about its own centre, so
            // it points up while the list is open.
            open.Setters.Add(new Setter(UIElement.RenderTransformOriginProperty, new Point(0.5, 0.5), "Chevron"));
            open.Setters.Add(new Setter(UIElement.RenderTransformProperty, new System.Windows.Media.RotateTransform(180), "Chevron"));
            toggleTemplate.Triggers.Add(open);
            toggle.SetValue(Control.TemplateProperty, toggleTemplate);
            root.AppendChild(toggle);

            var selected = new FrameworkElementFactory(typeof(ContentPresenter), "Selection");
            // SelectionBoxItem and SelectionBoxItemTemplate are what ComboBox exposes for showing
            // the chosen item in the closed box.
            selected.SetBinding(ContentPresenter.ContentProperty, Parent("SelectionBoxItem"));
            selected.SetBinding(ContentPresenter.ContentTemplateProperty, Parent("SelectionBoxItemTemplate"));
            selected.SetBinding(TextElement.ForegroundProperty, Parent("Foreground"));
            selected.SetValue(FrameworkElement.MarginProperty, new Thickness(ControlCornerRadius, 0, 40, 0));
            selected.SetValue(UIElement.ClipToBoundsProperty, true);
            selected.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Hit testing is off, so clicks over the text fall through to the toggle underneath.
            selected.SetValue(UIElement.IsHitTestVisibleProperty, false);
            root.AppendChild(selected);

            // PART_Popup is the name ComboBox looks for to find its drop-down; IsOpen only follows
            // IsDropDownOpen here, while the toggle holds the two-way link.
            var popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            // Transparency lets the area outside the panel's rounded corners show through.
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetBinding(Popup.IsOpenProperty, Parent("IsDropDownOpen"));
            var panel = new FrameworkElementFactory(typeof(Border));
            panel.SetValue(System.Windows.Controls.Border.BackgroundProperty, Surface);
            panel.SetValue(System.Windows.Controls.Border.BorderBrushProperty, Border);
            panel.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            panel.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(PanelCornerRadius));
            panel.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(4));
            panel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
            // MinWidth follows the ComboBox's ActualWidth, so the list is never narrower than the
            // box.
            panel.SetBinding(FrameworkElement.MinWidthProperty, Parent("ActualWidth"));
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            // Lists taller than 320 scroll vertically.
            scroll.SetValue(FrameworkElement.MaxHeightProperty, 320.0);
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            // ItemsPresenter is where the ComboBox's items are generated.
            scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            panel.AppendChild(scroll);
            popup.AppendChild(panel);
            root.AppendChild(popup);

            var template = new ControlTemplate(typeof(ComboBox)) { VisualTree = root };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // These triggers set the ComboBox's own BorderBrush, which reaches the bar through the
            // bindings above.
            hover.Setters.Add(new Setter(Control.BorderBrushProperty, Accent));
            template.Triggers.Add(hover);
            var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focus.Setters.Add(new Setter(Control.BorderBrushProperty, Accent));
            template.Triggers.Add(focus);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.42));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>
        /// A repeat-button template that draws a rounded bar, 3 high and centred vertically in the
        /// space the track gives the button, in the given brush.
        /// </summary>
        internal static ControlTemplate Rail(Brush color)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(FrameworkElement.HeightProperty, 3.0);
            border.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, color);
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(2));
            return new ControlTemplate(typeof(RepeatButton)) { VisualTree = border };
        }

        /// <summary>
        /// PART_Track is the name Slider looks for to find its track; Value is two-way, so dragging
        /// the thumb updates the slider.
        /// </summary>
        static ControlTemplate SliderTemplate()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            var track = new FrameworkElementFactory(typeof(EditorSliderTrack), "PART_Track");
            track.SetBinding(Track.MinimumProperty, Parent("Minimum"));
            track.SetBinding(Track.MaximumProperty, Parent("Maximum"));
            track.SetBinding(Track.ValueProperty, Parent("Value", BindingMode.TwoWay));
            grid.AppendChild(track);
            return new ControlTemplate(typeof(Slider)) { VisualTree = grid };
        }

        /// <summary>
        /// Static field initializers run in declaration order, so these come after the brush fields
        /// whose Accent and Selection MakeButtonTemplate reads; moving them above those fields
        /// would build the templates with null brushes.
        /// </summary>
        public static readonly ControlTemplate ButtonTemplate = MakeButtonTemplate(typeof(Button));
        internal static readonly ControlTemplate ToggleTemplate = MakeButtonTemplate(typeof(ToggleButton));

        /// <summary>
        /// One builder for Button and ToggleButton; only the ToggleButton version gets the checked
        /// trigger.
        /// </summary>
        static ControlTemplate MakeButtonTemplate(Type type)
        {
            var face = new FrameworkElementFactory(typeof(Border), "Face");
            face.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            face.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            face.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            // Padding sits on the Face border, so the control's Padding insets the content
            // presenter.
            face.SetValue(System.Windows.Controls.Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // Radius 16 matches the focus outline from FocusOutline, so the outline follows this
            // shape.
            face.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(16));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            face.AppendChild(content);

            var template = new ControlTemplate(type) { VisualTree = face };

            if (type == typeof(ToggleButton))
            {
                var isChecked = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
                isChecked.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, Accent, "Face"));
                isChecked.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, Selection, "Face"));
                template.Triggers.Add(isChecked);
            }

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, Accent, "Face"));
            template.Triggers.Add(hover);

            var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, Accent, "Face"));
            template.Triggers.Add(focus);

            // When several triggers set the same property, the one added later wins: a pressed
            // button gets 0.72, but disabled, added last, overrides it with 0.42.
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.72));
            template.Triggers.Add(pressed);

            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.42));
            template.Triggers.Add(disabled);

            return template;
        }
    }

    /// <summary>
    /// Each track builds its own two repeat buttons and thumb, because an element can have only one
    /// parent and so can't be shared between tracks.
    /// </summary>
    internal sealed class EditorSliderTrack : Track
    {
        public EditorSliderTrack()
        {
            // The rail before the thumb is Accent and the rail after it is Border, so the filled
            // part shows the value; clicking either side pages by Slider's large step.
            DecreaseRepeatButton = new RepeatButton { Command = Slider.DecreaseLarge, Template = EditorTheme.Rail(EditorTheme.Accent), Focusable = false };
            IncreaseRepeatButton = new RepeatButton { Command = Slider.IncreaseLarge, Template = EditorTheme.Rail(EditorTheme.Border), Focusable = false };
            var face = new FrameworkElementFactory(typeof(Border));
            // Outside EditorTheme, the name Border refers to the control type again rather than to
            // the brush field.
            face.SetValue(Border.BackgroundProperty, EditorTheme.Surface);
            face.SetValue(Border.BorderBrushProperty, EditorTheme.Border);
            face.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            // A 15×15 thumb with a Surface fill, a Border outline and corner radius 8.
            Thumb = new Thumb { Width = 15, Height = 15, Template = new ControlTemplate(typeof(Thumb)) { VisualTree = face } };
        }
    }
}
