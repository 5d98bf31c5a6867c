/*
 * Provides a hue-only colour picker and a CPU budget that scales down requested values.
 * ColorTonePicker converts a loaded RGB colour into hue, saturation and brightness, and rebuilds
 * the colour through Channel whenever the slider moves, keeping the stored saturation, brightness
 * and alpha. Changed fires on every edit, while Committed fires once per burst of edits, when the
 * slider loses the mouse, a key or focus. HueTrack draws a round thumb filled with the slider's
 * Tag brush, which the picker keeps at the current colour. CpuPresentationBudget turns CPU-time
 * samples into a factor that Limit applies.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DesktopFir {
  internal sealed class ColorTonePicker : StackPanel {
    internal event Action<Color?> Changed;
    internal event Action Committed;

    /// <summary>
    /// Runs from 0 to 360 degrees of hue; its Tag holds the current colour brush that the thumb's
    /// ellipse binds to.
    /// </summary>
    private readonly Slider hue = new Slider { Minimum = 0, Maximum = 360, SmallChange = 1, LargeChange = 15, IsMoveToPointEnabled = true, Height = 34, Padding = new Thickness(0), Margin = new Thickness(0), Template = hueTemplate, Cursor = Cursors.Hand };
    private Color natural;
    /// <summary>
    /// Null means no own colour, so natural is shown.
    /// </summary>
    private Color? selected;
    private double saturation = 1;
    private double brightness = 1;
    private bool loaded;
    /// <summary>
    /// Set while Load writes hue.Value, so the ValueChanged handler ignores that write.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Lets the several release events after one edit raise Committed only once.
    /// </summary>
    private bool changedSinceCommit;

    internal Color? SelectedColor { get { return selected; } }

    internal ColorTonePicker(string name) {
      SetLabel(name);
      this.Children.Add(hue);

      var original = new Button { Content = AppLanguage.T("Исходный цвет"), MinHeight = 34, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
      original.Click += delegate {
        // Load clears changedSinceCommit, so it is set again afterwards; otherwise Commit would
        // not raise Committed for the reset.
        Load(null, natural); changedSinceCommit = true;
        if (Changed != null) Changed(null);
        Commit();
      };
      this.Children.Add(original);

      hue.ValueChanged += delegate {
        if (loading) return;
        // With no selection, the first move starts from full saturation and brightness and gives a
        // pure hue.
        if (!selected.HasValue) { saturation = 1; brightness = 1; }
        var fraction = hue.Value / 360.0;
        byte alpha = selected.HasValue ? selected.Value.A : (byte)255;
        // Shifts 0, 4 and 2 give red, green and blue; hue 60 with both values at 1 yields
        // (255,255,0).
        selected = Color.FromArgb(alpha, Channel(fraction, 0, saturation, brightness), Channel(fraction, 4, saturation, brightness), Channel(fraction, 2, saturation, brightness));
        hue.Tag = new SolidColorBrush(selected.Value);
        changedSinceCommit = true;
        if (Changed != null) Changed(selected);
      };
      hue.LostMouseCapture += delegate { Commit(); };
      hue.PreviewMouseLeftButtonUp += delegate { Commit(); };
      hue.KeyUp += delegate { Commit(); };
      hue.LostKeyboardFocus += delegate { Commit(); };
    }

    internal void SetLabel(string name) {
      hue.ToolTip = name;
      AutomationProperties.SetName(hue, name);
    }

    internal void Load(Color? color, Color source) {
      // Loading the same pair again is skipped, so a pending uncommitted edit is kept.
      if (loaded && Nullable.Equals(selected, color) && natural == source) return;
      loading = true;
      try {
        selected = color; natural = source; loaded = true; changedSinceCommit = false;
        var value = color ?? source;
        double max = Math.Max(value.R, Math.Max(value.G, value.B));
        double min = Math.Min(value.R, Math.Min(value.G, value.B));
        double spread = max - min;
        // Finds the hue sector from the largest channel: (255,128,0) gives (128−0)/255≈0.50, so
        // hue≈30; (255,0,128) gives −0.50, which becomes 5.50, so hue≈330; grey gives 0.
        var angle = spread == 0 ? 0.0 : max == value.R ? (value.G - value.B) / spread : max == value.G ? 2 + (value.B - value.R) / spread : 4 + (value.R - value.G) / spread;
        hue.Value = (angle < 0 ? angle + 6 : angle) * 60;
        // Black gets saturation 0 instead of a division by zero.
        saturation = max == 0 ? 0 : spread / max; brightness = max / 255.0;
        hue.Tag = new SolidColorBrush(value);
      }
      finally { loading = false; }
    }

    private static byte Channel(double hue, int shift, double sat, double value)
    {
      // k is 1 where the channel is full and 0 where it is at its lowest, so the result runs from
      // 255·value·(1−sat) up to 255·value.
      var k = Math.Max(0, Math.Min(1, Math.Abs((6 * hue + shift) % 6 - 3) - 1));
      return (byte)Math.Round(255 * value * (1 - sat + sat * k));
    }

    private void Commit() { if (!loading && changedSinceCommit) { changedSinceCommit = false; if (Committed != null) Committed(); } }

    /// <summary>
    /// One template is built once and shared by every picker.
    /// </summary>
    private static readonly ControlTemplate hueTemplate = CreateHueTemplate();

    private static ControlTemplate CreateHueTemplate() {
      var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
      // Seven stops at sixths give red, yellow, green, cyan, blue, magenta and red again.
      for (int stop = 0; stop <= 6; stop++) {
        double fraction = stop / 6.0;
        gradient.GradientStops.Add(new GradientStop(Color.FromRgb(Channel(fraction, 0, 1, 1), Channel(fraction, 4, 1, 1), Channel(fraction, 2, 1, 1)), fraction));
      }
      gradient.Freeze();

      var root = new FrameworkElementFactory(typeof(Grid));
      // Sits behind the gradient, which is inset by 13, half the thumb Diameter, so the gradient
      // spans the thumb centre's travel and the red ends fill the inset.
      var ticks = new FrameworkElementFactory(typeof(Border), "HueRail");
      ticks.SetValue(Border.BackgroundProperty, Brushes.Red);
      ticks.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
      ticks.SetValue(FrameworkElement.HeightProperty, 18.0);
      ticks.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
      root.AppendChild(ticks);
      var rail = new FrameworkElementFactory(typeof(Border));
      rail.SetValue(Border.BackgroundProperty, gradient); rail.SetValue(FrameworkElement.HeightProperty, 18.0);
      rail.SetValue(FrameworkElement.MarginProperty, new Thickness(13, 0, 13, 0));
      rail.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
      root.AppendChild(rail);
      // Slider finds its track by the PART_Track name; Value is two-way so thumb drags reach the
      // slider.
      var track = new FrameworkElementFactory(typeof(HueTrack), "PART_Track");
      track.SetBinding(Track.MinimumProperty, new System.Windows.Data.Binding("Minimum") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
      track.SetBinding(Track.MaximumProperty, new System.Windows.Data.Binding("Maximum") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
      track.SetBinding(Track.ValueProperty, new System.Windows.Data.Binding("Value") { Mode = System.Windows.Data.BindingMode.TwoWay, RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
      root.AppendChild(track);
      return new ControlTemplate(typeof(Slider)) { VisualTree = root };
    }
  }

  internal sealed class HueTrack : Track {
    internal const double Diameter = 26;
    public HueTrack() {
      // The invisible repeat buttons fill the track on each side of the thumb and send the
      // slider's large-step commands.
      DecreaseRepeatButton = new RepeatButton { Command = Slider.DecreaseLarge, Opacity = 0, Focusable = false };
      IncreaseRepeatButton = new RepeatButton { Command = Slider.IncreaseLarge, Opacity = 0, Focusable = false };
      var visual = new FrameworkElementFactory(typeof(Border));
      visual.SetValue(Border.BackgroundProperty, Brushes.White);
      visual.SetValue(Border.BorderBrushProperty, EditorTheme.Secondary);
      visual.SetValue(Border.BorderThicknessProperty, new Thickness(1));
      visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(Diameter / 2));
      visual.SetValue(Border.PaddingProperty, new Thickness(3));
      var marker = new FrameworkElementFactory(typeof(Ellipse));
      // Fills with the Tag of the nearest Slider ancestor.
      marker.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Tag") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Slider), 1) });
      visual.AppendChild(marker);
      Thumb = new Thumb {
        Width = Diameter, Height = Diameter, Cursor = Cursors.SizeWE,
        Template = new ControlTemplate(typeof(Thumb)) { VisualTree = visual }
      };
    }
  }

  /// <summary>
  /// Measures CPU cores used per window of at least 0.5 and lowers or raises a factor that Limit
  /// applies to requested values.
  /// </summary>
  internal sealed class CpuPresentationBudget {
    private const double Window = .5, Budget = .65;
    private double factor = 1, start = double.NaN, busy, warmUntil, last;
    private int bad, good;
    internal bool Limited { get { return factor < .995; } }
    internal double LastCpuCores { get; private set; }
    /// <summary>
    /// Scaled but never below 10 nor above the request: 60 at factor 0.5 gives 30, at 0.1 gives 10,
    /// and 8 stays 8.
    /// </summary>
    internal double Limit(double requested) { return Math.Min(requested, Math.Max(10, requested * factor)); }
    internal void Reset(double now) {
      factor = 1; start = last = now; warmUntil = now + 1; busy = 0; bad = good = 0; LastCpuCores = 0;
    }
    /// <summary>
    /// Starts a new window and clears the streaks but keeps factor and warm-up.
    /// </summary>
    internal void Rest(double now) {
      start = last = now; busy = 0; bad = good = 0;
    }
    internal void Observe(double now, double cpuSeconds) {
      if (!Scene.IsFinite(now) || !Scene.IsFinite(cpuSeconds) || cpuSeconds < 0) return;
      // A first sample before any Reset, or time going backwards, restarts everything.
      if (!Scene.IsFinite(start) || now < last) { Reset(now); return; }
      last = now;
      // During the warm-up after Reset, samples are dropped.
      if (now < warmUntil) { start = now; busy = 0; return; }
      busy += cpuSeconds; double elapsed = now - start;
      if (elapsed < Window) return;
      double cores = busy / Math.Max(.001, elapsed);
      LastCpuCores = cores;
      if (cores > .72) {
        bad++; good = 0;
        // Only two high windows in a row cut the factor: 1.3 cores gives 0.65/1.3 = 0.5, 0.8 cores
        // gives 0.8125, and 5 cores is limited to 0.20.
        if (bad >= 2) { factor = Math.Max(.001, factor * Math.Max(.20, Math.Min(.92, Budget / cores))); bad = 0; }
      } else if (cores < .45) {
        good++; bad = 0;
        // Восстановление не должно полностью отменять предыдущее решение.
        if (good >= 4) { factor = Math.Min(1, factor * 1.15); good = 3; }
      } else bad = good = 0;
      start = now; busy = 0;
    }
  }
}
