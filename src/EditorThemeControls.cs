/*
 * Adds the editor styles for scrollbars, checkboxes and dropdown options to a resource dictionary
 * that EditorTheme.Create passes in. Each style carries a code-built template. The scrollbar draws
 * a rounded rail under an EditorScrollTrack, whose thumb and invisible paging buttons come from
 * ThumbTemplate and InvisibleButton. Checkboxes draw a box holding a check or dash mark, and
 * options draw a rounded face that highlights. The checkbox and option presenters use
 * EditorWrappedContent so that string content wraps, and EditorScrollTrack resets its commands,
 * direction and thumb minimums whenever its bound Orientation changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace DesktopFir
{
    // Owner of Rendano editor form-control presentation: scrollbars,
    // checkboxes and dropdown options share one editor look.
    internal static class EditorThemeControls
    {
        /// <summary>
        /// A TemplatedParent binding, as in EditorTheme; only Value is passed as TwoWay.
        /// </summary>
        static Binding Parent(string path, BindingMode mode = BindingMode.OneWay)
        {
            return new Binding(path) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Mode = mode };
        }

        /// <summary>
        /// Writes three type-keyed entries through the indexer, so an entry already stored under
        /// the same type key is replaced.
        /// </summary>
        internal static void Add(ResourceDictionary resources)
        {
            // Type-keyed styles let every editor surface inherit the look. The
            // templates reference editor brushes, so there is one source of
            // visual truth instead of per-window definitions.
            Style scroll = new Style(typeof(ScrollBar));
            scroll.Setters.Add(new Setter(Control.TemplateProperty, ScrollTemplate()));
            resources[typeof(ScrollBar)] = scroll;

            Style check = new Style(typeof(CheckBox));
            check.Setters.Add(new Setter(Control.ForegroundProperty, EditorTheme.Foreground));
            // The font size is set on the style, so it reaches the content presenter's text
            // through inheritance.
            check.Setters.Add(new Setter(Control.FontSizeProperty, 15.0));
            check.Setters.Add(new Setter(Control.TemplateProperty, CheckTemplate()));
            resources[typeof(CheckBox)] = check;

            Style option = new Style(typeof(ComboBoxItem));
            option.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 8, 12, 8)));
            option.Setters.Add(new Setter(Control.ForegroundProperty, EditorTheme.Foreground));
            option.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            option.Setters.Add(new Setter(Control.TemplateProperty, OptionTemplate()));
            resources[typeof(ComboBoxItem)] = option;
        }

        // The editor owns the rounded dark rail, while the custom track owns
        // the thumb and paging areas. The vertical template is adjusted by a
        // trigger for horizontal ScrollBars.
        static ControlTemplate ScrollTemplate()
        {
            // Root is 12 wide for a vertical bar; the horizontal trigger resets Width to NaN
            // (auto) and sets Height to 12 instead.
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid), "Root");
            grid.SetValue(FrameworkElement.WidthProperty, 12.0);

            FrameworkElementFactory rail = new FrameworkElementFactory(typeof(Border), "Rail");
            rail.SetValue(Border.BackgroundProperty, EditorTheme.Background);
            rail.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            // Inset by 2 on each side across the bar, leaving an 8-wide strip in a 12-wide bar;
            // the horizontal trigger moves the inset to top and bottom.
            rail.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            grid.AppendChild(rail);

            // PART_Track is the name ScrollBar looks for; binding Orientation here is what drives
            // EditorScrollTrack's setup for each orientation.
            FrameworkElementFactory track = new FrameworkElementFactory(typeof(EditorScrollTrack), "PART_Track");
            track.SetBinding(Track.OrientationProperty, Parent("Orientation"));
            track.SetBinding(Track.MinimumProperty, Parent("Minimum"));
            track.SetBinding(Track.MaximumProperty, Parent("Maximum"));
            track.SetBinding(Track.ValueProperty, Parent("Value", BindingMode.TwoWay));
            // ViewportSize makes the thumb length proportional to the visible part of the content.
            track.SetBinding(Track.ViewportSizeProperty, Parent("ViewportSize"));
            grid.AppendChild(track);

            ControlTemplate result = new ControlTemplate(typeof(ScrollBar)) { VisualTree = grid };

            Trigger horizontal = new Trigger() { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
            // NaN resets Width to automatic, so a horizontal bar stretches along its length.
            horizontal.Setters.Add(new Setter(FrameworkElement.WidthProperty, double.NaN, "Root"));
            horizontal.Setters.Add(new Setter(FrameworkElement.HeightProperty, 12.0, "Root"));
            horizontal.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2), "Rail"));
            result.Triggers.Add(horizontal);

            Trigger disabled = new Trigger() { Property = ScrollBar.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            result.Triggers.Add(disabled);
            return result;
        }

        /// <summary>
        /// Built fresh for each EditorScrollTrack. The thumb turns Accent while hovered or while
        /// dragged, so it stays lit if the pointer leaves it mid-drag.
        /// </summary>
        internal static ControlTemplate ThumbTemplate()
        {
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border), "Face");
            face.SetValue(Border.BackgroundProperty, EditorTheme.Secondary);
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            // Keep the thumb inset from the darker rail.
            face.SetValue(FrameworkElement.MarginProperty, new Thickness(2));

            ControlTemplate result = new ControlTemplate(typeof(Thumb)) { VisualTree = face };
            Trigger hot = new Trigger() { Property = UIElement.IsMouseOverProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BackgroundProperty, EditorTheme.Accent, "Face"));
            result.Triggers.Add(hot);
            Trigger dragging = new Trigger() { Property = Thumb.IsDraggingProperty, Value = true };
            dragging.Setters.Add(new Setter(Border.BackgroundProperty, EditorTheme.Accent, "Face"));
            result.Triggers.Add(dragging);
            return result;
        }

        /// <summary>
        /// A transparent background rather than none, so the paging areas on either side of the
        /// thumb still receive clicks.
        /// </summary>
        internal static ControlTemplate InvisibleButton()
        {
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border));
            face.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            return new ControlTemplate(typeof(RepeatButton)) { VisualTree = face };
        }

        static ControlTemplate OptionTemplate()
        {
            // Named Face so the highlight triggers below can target it.
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border), "Face");
            face.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            // The option's own Padding is applied inside the rounded face.
            face.SetBinding(Border.PaddingProperty, Parent("Padding"));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            // The presenter shows the option's Content, and the selector wraps it when it is a
            // string.
            content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            content.SetValue(ContentPresenter.ContentTemplateSelectorProperty, new EditorWrappedContent());
            face.AppendChild(content);
            ControlTemplate result = new ControlTemplate(typeof(ComboBoxItem)) { VisualTree = face };
            Trigger hot = new Trigger() { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BackgroundProperty, EditorTheme.Selection, "Face"));
            result.Triggers.Add(hot);
            // IsSelected is a ListBoxItem property that ComboBoxItem inherits; it gives the same
            // Selection fill as highlighting.
            Trigger chosen = new Trigger() { Property = ListBoxItem.IsSelectedProperty, Value = true };
            chosen.Setters.Add(new Setter(Border.BackgroundProperty, EditorTheme.Selection, "Face"));
            result.Triggers.Add(chosen);
            Trigger disabled = new Trigger() { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            result.Triggers.Add(disabled);
            return result;
        }

        static ControlTemplate CheckTemplate()
        {
            // The DockPanel puts the box on the left and lets the content fill the rest; its
            // transparent background makes the whole row, label included, receive clicks.
            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.SetValue(DockPanel.LastChildFillProperty, true);
            dock.SetValue(Panel.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border), "Box");
            box.SetValue(FrameworkElement.WidthProperty, 16.0);
            box.SetValue(FrameworkElement.HeightProperty, 16.0);
            box.SetValue(DockPanel.DockProperty, Dock.Left);
            // Top-aligned and 1 unit down, so the box lines up with the first line when the label
            // wraps.
            box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 8, 0));
            box.SetValue(Border.BackgroundProperty, EditorTheme.Surface);
            box.SetValue(Border.BorderBrushProperty, EditorTheme.Border);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));

            FrameworkElementFactory mark = new FrameworkElementFactory(typeof(Shapes.Path), "Mark");
            // A check stroke inside the 16×16 box, collapsed until a trigger shows it.
            mark.SetValue(Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse("M 3,8 L 6.5,11 L 13,4.5"));
            mark.SetValue(FrameworkElement.WidthProperty, 16.0);
            mark.SetValue(FrameworkElement.HeightProperty, 16.0);
            mark.SetValue(Shapes.Shape.StrokeProperty, System.Windows.Media.Brushes.White);
            mark.SetValue(Shapes.Shape.StrokeThicknessProperty, 1.8);
            mark.SetValue(Shapes.Shape.StrokeStartLineCapProperty, System.Windows.Media.PenLineCap.Round);
            mark.SetValue(Shapes.Shape.StrokeEndLineCapProperty, System.Windows.Media.PenLineCap.Round);
            mark.SetValue(Shapes.Shape.StrokeLineJoinProperty, System.Windows.Media.PenLineJoin.Round);
            mark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            mark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            box.AppendChild(mark);
            dock.AppendChild(box);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            content.SetValue(ContentPresenter.ContentTemplateSelectorProperty, new EditorWrappedContent());
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            dock.AppendChild(content);

            ControlTemplate result = new ControlTemplate(typeof(CheckBox)) { VisualTree = dock };
            Trigger hot = new Trigger() { Property = UIElement.IsMouseOverProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BorderBrushProperty, EditorTheme.Accent, "Box"));
            result.Triggers.Add(hot);
            Trigger focused = new Trigger() { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focused.Setters.Add(new Setter(Border.BorderBrushProperty, EditorTheme.Accent, "Box"));
            result.Triggers.Add(focused);
            // Checked fills the box with Accent and shows the mark.
            Trigger on = new Trigger() { Property = ToggleButton.IsCheckedProperty, Value = true };
            on.Setters.Add(new Setter(Border.BackgroundProperty, EditorTheme.Accent, "Box"));
            on.Setters.Add(new Setter(Border.BorderBrushProperty, EditorTheme.Accent, "Box"));
            on.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Mark"));
            result.Triggers.Add(on);
            // A null IsChecked is the indeterminate state; it swaps the mark's geometry for a
            // horizontal dash and shows it.
            Trigger indeterminate = new Trigger() { Property = ToggleButton.IsCheckedProperty, Value = null };
            indeterminate.Setters.Add(new Setter(Border.BackgroundProperty, EditorTheme.Accent, "Box"));
            indeterminate.Setters.Add(new Setter(Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse("M 4,8 L 12,8"), "Mark"));
            indeterminate.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Mark"));
            result.Triggers.Add(indeterminate);
            Trigger disabled = new Trigger() { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            result.Triggers.Add(disabled);
            return result;
        }
    }

    /// <summary>
    /// Every editor option/choice label that is plain text wraps; non-string
    /// content keeps standard presentation.
    /// </summary>
    internal sealed class EditorWrappedContent : DataTemplateSelector
    {
        /// <summary>
        /// One template shared by every selector instance; each use builds new elements from it.
        /// </summary>
        static readonly DataTemplate Wrapped = Create();
        static DataTemplate Create()
        {
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            // An empty Binding binds to the data item itself, here the string.
            text.SetBinding(TextBlock.TextProperty, new Binding());
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            return new DataTemplate() { VisualTree = text };
        }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return item is string ? Wrapped : null;
        }
    }

    internal sealed class EditorScrollTrack : System.Windows.Controls.Primitives.Track
    {
        public EditorScrollTrack()
        {
            // Transparent repeat buttons cover the paging areas; their commands are set in
            // SetOrientation.
            DecreaseRepeatButton = new RepeatButton() { Focusable = false, Template = EditorThemeControls.InvisibleButton() };
            IncreaseRepeatButton = new RepeatButton() { Focusable = false, Template = EditorThemeControls.InvisibleButton() };
            Thumb = new Thumb() { Template = EditorThemeControls.ThumbTemplate() };
            // Runs once here for the starting Orientation; later changes arrive through
            // OnPropertyChanged.
            SetOrientation();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // SetOrientation uses Thumb and both repeat buttons, so it only runs once Thumb has
            // been assigned.
            if (e.Property == OrientationProperty && Thumb != null) SetOrientation();
        }

        void SetOrientation()
        {
            bool vertical = Orientation == Orientation.Vertical;
            // A vertical track is reversed so that larger values lie further down, matching
            // vertical scrolling.
            IsDirectionReversed = vertical;
            DecreaseRepeatButton.Command = vertical ? ScrollBar.PageUpCommand : ScrollBar.PageLeftCommand;
            IncreaseRepeatButton.Command = vertical ? ScrollBar.PageDownCommand : ScrollBar.PageRightCommand;
            // A minimum thumb length of 24 along the bar, with no minimum across it.
            Thumb.MinHeight = vertical ? 24 : 0;
            Thumb.MinWidth = vertical ? 0 : 24;
        }
    }
}
