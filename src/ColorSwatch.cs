/*
 * A round colour-picker button that paints itself in OnRender instead of through a visual
 * template. Its template is replaced by a transparent Border, so the whole 34×34 square accepts
 * clicks. Setting IsChosen enlarges the disc, adds an accent ring and sets the automation item
 * status. Hover and keyboard-focus changes only trigger a redraw; focus reuses the chosen ring,
 * while hover gets a thinner one.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DesktopFir {
  internal sealed class ColorSwatch : Button {
    private readonly Brush colour;
    private readonly Pen edge, selectedEdge;
    private bool chosen;

    internal bool IsChosen {
      get { return chosen; }
      set {
        // Returning on an unchanged value avoids a needless status update and redraw.
        if (chosen == value) { return; }
        chosen = value;
        AutomationProperties.SetItemStatus(this, value ? AppLanguage.T("Выбран") : "");
        InvalidateVisual();
      }
    }

    internal ColorSwatch(Color value, string name) {
      this.colour = new SolidColorBrush(value);
      colour.Freeze();
      edge = new Pen(EditorTheme.Border, 1);
      selectedEdge = new Pen(EditorTheme.Accent, 2);
      Width = 34; Height = 34;
      MinWidth = 0; MinHeight = 0;
      Padding = new Thickness(0);
      Margin = new Thickness(1);
      Cursor = Cursors.Hand;
      ToolTip = name;
      // Keeps theme styles from replacing the template set below.
      OverridesDefaultStyle = true;
      /// <remarks>This control's rendering is entirely its own: without an explicit
      ///  background the control template leaves the button's hit area empty, so
      ///  clicking the circle itself would do nothing.</remarks>
      Background = Brushes.Transparent;
      BorderThickness = new Thickness(0);
      FocusVisualStyle = null;
      AutomationProperties.SetName(this, name);
      FrameworkElementFactory hitArea = new FrameworkElementFactory(typeof(Border));
      hitArea.SetValue(Border.BackgroundProperty, Brushes.Transparent);
      Template = new ControlTemplate(typeof(Button)) { VisualTree = hitArea };
      // OnRender reads IsMouseOver and IsKeyboardFocused, but WPF does not re-render when they
      // change, so each change forces a redraw.
      MouseEnter += delegate { InvalidateVisual(); };
      MouseLeave += delegate { InvalidateVisual(); };
      GotKeyboardFocus += delegate { InvalidateVisual(); };
      LostKeyboardFocus += delegate { InvalidateVisual(); };
    }

    protected override void OnRender(DrawingContext drawing) {
      base.OnRender(drawing);
      Point center = new Point(RenderSize.Width * 0.5, RenderSize.Height * 0.5);
      // The outer ring of radius 14.5 with a 2-pixel pen reaches 15.5 from the centre, which stays
      // within the 17-pixel half-width.
      double radius = chosen ? 11.5 : 9.5;
      drawing.DrawEllipse(colour, edge, center, radius, radius);
      if (chosen || IsKeyboardFocused) {
        drawing.DrawEllipse(null, selectedEdge, center, 14.5, 14.5);
      } else if (IsMouseOver) {
        drawing.DrawEllipse(null, edge, center, 13.5, 13.5);
      }
    }
  }
}
