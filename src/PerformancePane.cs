/*
 * Builds a WPF settings pane for graphics performance: a preset slider, frame rate, snowfall
 * amount, shedding particles and effect toggles, laid out in cards, with a live FPS status line at
 * the end. Values come in through SetSettings, which fills the sliders and effect boxes while the
 * updating flag mutes their handlers. They go out through ApplyTo, which copies control values
 * back onto a settings object. User edits raise Edited, moving the preset slider raises
 * PresetRequested with a profile id, and the two tree-snow boxes raise their own events instead of
 * using that pair. Every slider gets one custom template whose track is PerformanceSliderTrack.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DesktopFir {
    internal sealed class PerformancePane : StackPanel {
        /// <summary>
        /// Kept so callers can reach the preset card and the effects card directly; both are also
        /// children of this panel.
        /// </summary>
        internal readonly FrameworkElement PresetsBlock, EffectsBlock;
        /// <summary>
        /// Carries an id from ProfileIds. The pane does not apply the preset itself, and ApplyTo
        /// never writes PerformanceProfile.
        /// </summary>
        internal event Action<string> PresetRequested;
        /// <summary>
        /// Raised for user changes to FPS, intensity, layers, shedding particles and the seven
        /// effect boxes, never while updating is set.
        /// </summary>
        internal event Action Edited;
        /// <summary>
        /// Raised from Click, which fires only on user clicks. SetTreeSnow changing IsChecked
        /// therefore does not echo back through these events.
        /// </summary>
        internal event Action<bool> TreeSnowRequested, TreeSnowSheddingRequested;
        /// <summary>
        /// Profile is a position 0–5 into ProfileIds and Fps a position 0–4 into FpsModes, while
        /// Layers holds the layer count itself. WindowParticles is a continuous percent that
        /// ApplyTo scales by 1.5. Intensity is supplied by the caller.
        /// </summary>
        internal readonly Slider Profile = Choice(0, 5), Fps = Choice(0, 4), Layers = Choice(1, 4), Intensity, WindowParticles = new() { Minimum = 0, Maximum = 100, TickFrequency = 25, IsSnapToTickEnabled = false, SmallChange = 5, LargeChange = 10 };
        internal readonly TextBlock WindowParticlesValue = ValueText();
        /// <summary>
        /// TreeWind is supplied by the caller, like Intensity. The constructor attaches handlers to
        /// both of these shared controls.
        /// </summary>
        internal readonly CheckBox BallPhysics = new(), SnowmanAnimation = new(), TreeWind, TreeCursor = new(), DecorationSway = new(), AdvancedLighting = new(), BranchLighting = new();
        /// <summary>
        /// These two boxes sit outside SetSettings and ApplyTo and are driven only through
        /// SetTreeSnow and their request events.
        /// </summary>
        internal readonly CheckBox TreeSnow = new(), TreeSnowShedding = new();
        internal readonly TextBlock ProfileValue = ValueText(), FpsValue = ValueText(), IntensityValue = ValueText(),
                          LayersValue = ValueText(), LiveStatus = Hint("");
        /// <summary>
        /// Order must match the Profile slider positions, the tick labels and the captions in
        /// RefreshValues. The last entry, "custom", is where unknown ids land.
        /// </summary>
        internal static readonly string[] ProfileIds = { "auto", "low", "medium", "high", "max", "custom" };
        /// <summary>
        /// Holds frame rates by Fps slider position. The last entry is the "monitor maximum"
        /// choice, and ClosestFps never picks it.
        /// </summary>
        internal static readonly int[] FpsModes = { 30, 60, 120, 144, 0 };
        /// <summary>
        /// fpsMode stores the frame-rate value itself, not a slider position. qualityLevel only
        /// feeds the caption shown under Auto. updating mutes every handler during programmatic
        /// writes.
        /// </summary>
        int fpsMode = 60, qualityLevel = 2; bool updating;
        internal PerformancePane(Slider intensity, CheckBox treeWind) {
            Intensity = intensity; TreeWind = treeWind;
            // The choice sliders are styled inside Choice. WindowParticles is built directly, so
            // it needs this call, and Intensity is styled in SnowIntensityControl.
            StyleSlider(WindowParticles);

            var presets = new StackPanel();
            presets.Children.Add(Label(L("Предустановки графики", "Graphics presets"), ProfileValue));
            presets.Children.Add(Profile);
            presets.Children.Add(new PerformanceTickLabels(new[] { L("Авто", "Auto"), L("Низкий", "Low"),
                                                                 L("Средний", "Medium"), L("Высокий", "High"),
                                                                 L("Максимальный", "Maximum"), L("Свой", "Custom") }));
            presets.Children.Add(Hint(L("Предустановки задают FPS: 30 / 60 / 120 / 144. «Авто» учитывает память и нагрузку. Измените FPS вручную — включится набор «Свой».",
                "Presets request 30 / 60 / 120 / 144 FPS. Auto considers memory and workload. Change FPS manually to use Custom.")));
            PresetsBlock = Card(presets);
            Children.Add(PresetsBlock);

            var display = new StackPanel();
            display.Children.Add(Label(L("Частота обновления, кадров/с", "Refresh rate, frames per second"), FpsValue));
            display.Children.Add(Fps);
            display.Children.Add(new PerformanceTickLabels(new[] { "30", "60", "120", "144", L("По монитору", "Monitor maximum") }));
            display.Children.Add(Hint(L("Частота ограничивается герцовкой каждого монитора. Качество выбранного набора при этом сохраняется. «По монитору» использует максимум экрана.",
                "The rate is capped by each display while preset quality stays unchanged. Monitor maximum uses that display's limit.")));
            display.Children.Add(SnowIntensityControl(Intensity, IntensityValue, 16));
            display.Children.Add(Label(L("Слои снегопада", "Snowfall layers"), LayersValue, 16));
            display.Children.Add(Layers);
            display.Children.Add(new PerformanceTickLabels(new[] { "1", "2", "3", "4" }));
            display.Children.Add(Label(L("Частицы при стряхивании снега с окон", "Window snow shedding particles"), WindowParticlesValue, 16));
            display.Children.Add(WindowParticles);
            display.Children.Add(Hint(L("Меньше частиц — ниже нагрузка и плотность облака. Количество снега сохраняется.",
                "Fewer particles reduce rendering work and cloud density. The amount of snow is preserved.")));
            Children.Add(Card(display));

            var behaviorStack = new StackPanel();
            behaviorStack.Children.Add(new TextBlock { Text = L("Эффекты", "Effects"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            AddEffect(behaviorStack, BallPhysics, L("Физика снежков на поверхности", "Snowball surface physics"));
            BallPhysics.ToolTip = L("Качение и реакция на движение окна. Падение и разбивание остаются включены.",
                                    "Rolling and reaction to moving windows. Falling and breaking stay enabled.");
            AddEffect(behaviorStack, SnowmanAnimation, L("Анимация снеговиков", "Snowman animation"));
            AddEffect(behaviorStack, TreeWind, L("Покачивание ветвей на ветру", "Branch sway in the wind"));
            AddEffect(behaviorStack, TreeCursor, L("Покачивание ветвей от курсора", "Branch sway from the cursor"));
            behaviorStack.Children.Add(Hint(L("Если приложение или окна начинают тормозить, отключите покачивание ветвей.",
                "If the app or your windows become slow, turn off branch sway.")));
            AddEffect(behaviorStack, DecorationSway, L("Покачивание игрушек и гирлянд", "Ornament and garland sway"));
            AddEffect(behaviorStack, AdvancedLighting, L("Отражения на ёлочных игрушках", "Reflections on tree ornaments"));
            AddEffect(behaviorStack, BranchLighting, L("Объёмный свет и тени (программная трассировка лучей)", "Volumetric light and shadows (software ray tracing)"));
            BranchLighting.ToolTip = L(
                "Программный расчёт освещения ветвей от гирлянд. Отключение уменьшает нагрузку, отражения на игрушках настраиваются отдельно.",
                "Software-calculated garland lighting on branches. Disabling reduces workload; ornament reflections are controlled separately.");
            behaviorStack.Children.Add(Hint(L("В наборе «Авто» эффекты подстраиваются под нагрузку. Измените галочку вручную — включится набор «Свой», и ваш выбор сохранится.",
                "In Auto, effects adapt to workload. Change a checkbox to use Custom and keep your own choices.")));
            behaviorStack.Children.Add(new TextBlock { Text = AppLanguage.T("Снег на ёлке"),
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 3) });
            AddEffect(behaviorStack, TreeSnow, AppLanguage.T("Снег на ветвях"));
            AddEffect(behaviorStack, TreeSnowShedding, AppLanguage.T("Осыпание снега с ёлки"));
            EffectsBlock = Card(behaviorStack);
            Children.Add(EffectsBlock);

            var status = new StackPanel();
            status.Children.Add(new TextBlock { Text = L("Заданный и фактический FPS", "Requested and measured FPS"), FontWeight = FontWeights.SemiBold });
            LiveStatus.Margin = new Thickness(0, 8, 0, 0);
            status.Children.Add(LiveStatus);
            Children.Add(Card(status));

            AutomationProperties.SetName(Profile, L("Предустановки графики", "Graphics presets"));
            AutomationProperties.SetName(Fps, L("Частота обновления", "Refresh rate"));
            AutomationProperties.SetName(Layers, L("Число слоёв снегопада", "Snowfall layer count"));
            AutomationProperties.SetName(WindowParticles,
                L("Количество частиц при стряхивании снега с окон, проценты",
                  "Window snow shedding particles, percent"));
            // Unlike the Profile handler, this one refreshes captions and reports an edit.
            WindowParticles.ValueChanged += (_, _) => { if (!updating) { RefreshValues(); Changed(); } };
            // Only the request is raised here, and ProfileValue keeps its old caption until
            // RefreshValues next runs, for example from SetSettings. Snap makes the index a whole
            // number before it is used in ProfileIds.
            Profile.ValueChanged += (_, _) => { if (updating) return; int i = Snap(Profile);
                PresetRequested?.Invoke(ProfileIds[i]); };
            Fps.ValueChanged += (_, _) => {
                if (updating) return;
                // The slider position is turned into a real rate, for example position 2 becomes
                // 120, and stored in fpsMode so that ApplyTo writes the rate, not the index.
                fpsMode = FpsModes[Snap(Fps)]; RefreshValues(); Changed();
            };
            Intensity.ValueChanged += (_, _) => { if (updating) return; RefreshValues(); Changed(); };
            // The return value of Snap is unused; the call only forces a whole layer count before
            // the caption updates.
            Layers.ValueChanged += (_, _) => { if (updating) return; Snap(Layers); RefreshValues(); Changed(); };
            foreach (var c in new[] { BallPhysics, SnowmanAnimation, TreeWind, TreeCursor,
                                      DecorationSway, AdvancedLighting, BranchLighting }) {
                // During SetSettings these fire as IsChecked is assigned, but Changed drops them
                // because updating is set.
                c.Checked += (_, _) => Changed(); c.Unchecked += (_, _) => Changed();
            }
            TreeSnow.Click += (_, _) => TreeSnowRequested?.Invoke(TreeSnow.IsChecked == true);
            TreeSnowShedding.Click += (_, _) =>
                TreeSnowSheddingRequested?.Invoke(TreeSnowShedding.IsChecked == true);
            // A null status shows the "no measurements yet" placeholder.
            UpdateStatus(null);
            // Fills the captions once so they are not empty before the first SetSettings.
            RefreshValues();
        }

        /// <summary>
        /// No updating guard is needed, because these boxes report through Click, which
        /// programmatic IsChecked changes do not raise.
        /// </summary>
        internal void SetTreeSnow(bool enabled, bool shedding) {
            TreeSnow.IsChecked = enabled; TreeSnowShedding.IsChecked = shedding;
        }

        internal void SetSettings(DesktopSnowSettings settings) {
            // Every slider and checkbox write below would otherwise raise Edited or
            // PresetRequested. The finally clears the flag even if a settings getter throws.
            updating = true;
            try {
                qualityLevel = PerformanceProfilePolicy.QualityLevel(settings);
                int profile = Array.IndexOf(ProfileIds, settings.PerformanceProfile);
                // An id not found in ProfileIds shows as position 5, Custom.
                Profile.Value = profile < 0 ? 5 : profile;
                fpsMode = settings.RenderFpsMode;
                int target = Array.IndexOf(FpsModes, fpsMode);
                // A rate outside FpsModes, such as 100, puts the thumb at the nearest fixed rate,
                // here 120. fpsMode keeps 100, so the caption reads 100 and ApplyTo writes 100
                // back until the user moves the slider.
                Fps.Value = target < 0 ? ClosestFps(fpsMode) : target;
                // A stored intensity of 1.0 shows as 100 on the 0–500 slider.
                Intensity.Value = settings.SnowIntensity * 100;
                Layers.Value = settings.SnowLayers;
                // A stored amount of 1.5 maps to 100% and 0.75 to 50%. Larger amounts are clipped
                // by the slider's maximum of 100.
                WindowParticles.Value = settings.WindowSnowParticleAmount * 100.0 / 1.5;
                BallPhysics.IsChecked = settings.BallPhysicsEnabled;
                SnowmanAnimation.IsChecked = settings.SnowmanAnimationEnabled;
                TreeWind.IsChecked = settings.TreeWindEnabled;
                TreeCursor.IsChecked = settings.TreeCursorEnabled;
                DecorationSway.IsChecked = settings.DecorationSwayEnabled;
                AdvancedLighting.IsChecked = settings.AdvancedLightingEnabled;
                BranchLighting.IsChecked = settings.BranchLightingEnabled;
                RefreshValues();
            } finally { updating = false; }
        }

        /// <summary>
        /// Reverses the scaling done in SetSettings. The preset id and the two tree-snow flags are
        /// not written here.
        /// </summary>
        internal void ApplyTo(DesktopSnowSettings settings) {
            // 100% gives 1.5 and 40% gives 0.6.
            settings.WindowSnowParticleAmount = WindowParticles.Value * 1.5 / 100.0;
            settings.RenderFpsMode = fpsMode;
            settings.SnowIntensity = Intensity.Value / 100.0;
            // Rounding covers a fractional value that Snap has not yet corrected.
            settings.SnowLayers = (int)Math.Round(Layers.Value);
            settings.BallPhysicsEnabled = BallPhysics.IsChecked == true;
            settings.SnowmanAnimationEnabled = SnowmanAnimation.IsChecked == true;
            settings.TreeWindEnabled = TreeWind.IsChecked == true;
            settings.TreeCursorEnabled = TreeCursor.IsChecked == true;
            settings.DecorationSwayEnabled = DecorationSway.IsChecked == true;
            settings.AdvancedLightingEnabled = AdvancedLighting.IsChecked == true;
            settings.BranchLightingEnabled = BranchLighting.IsChecked == true;
        }

        internal void UpdateStatus(string status) {
            // Null, empty or whitespace-only text all fall back to the placeholder message.
            LiveStatus.Text = string.IsNullOrWhiteSpace(status)
                ? L("Нет измерений. Показатели появятся после начала отрисовки.", "No measurements yet. Rates will appear after rendering starts.") : status;
        }

        /// <summary>
        /// Checking updating here as well as in the handlers also covers the checkbox events, which
        /// have no guard of their own.
        /// </summary>
        void Changed() { if (!updating) Edited?.Invoke(); }

        /// <summary>
        /// Rounds the slider to a whole number and writes it back under updating, so the nested
        /// ValueChanged does nothing. It returns the rounded value, which callers use as an array
        /// index.
        /// </summary>
        int Snap(Slider slider) {
            int value = (int)Math.Round(slider.Value);
            if (slider.Value != value) { updating = true; try { slider.Value = value; } finally { updating = false; } }
            return value;
        }

        void RefreshValues() {
            // Clamped so a value outside 0–5 cannot index past the caption array.
            int profile = Math.Max(0, Math.Min(5, (int)Math.Round(Profile.Value)));
            ProfileValue.Text = new[] { L("Авто", "Auto"), L("Низкий", "Low"), L("Средний", "Medium"),
                                        L("Высокий", "High"), L("Максимальный", "Maximum"), L("Свой", "Custom") }[profile];
            // Under Auto the caption also names the quality level the policy chose, for example
            // qualityLevel 2 gives "Auto · High". The level is clamped to 0–2.
            if (profile == 0) ProfileValue.Text += " · " + new[] { L("Низкий", "Low"), L("Средний", "Medium"),
                                                           L("Высокий", "High") }[Math.Max(0, Math.Min(2, qualityLevel))];
            // Shows the monitor-maximum caption only when fpsMode equals FrameRatePolicy.Auto; any
            // other value is printed as a number.
            FpsValue.Text = fpsMode == FrameRatePolicy.Auto ? L("По монитору", "Monitor maximum") : fpsMode.ToString(CultureInfo.CurrentCulture);
            WindowParticlesValue.Text = Math.Round(WindowParticles.Value).ToString(CultureInfo.CurrentCulture) + "%";
            LayersValue.Text = Math.Round(Layers.Value).ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Configures the caller's slider as a 0–500 percent range with ticks every 100 and no
        /// snapping. It returns a block holding the caption, the slider, the tick labels and a
        /// hint.
        /// </summary>
        internal static FrameworkElement SnowIntensityControl(Slider slider, TextBlock value, double gap = 0) {
            slider.Minimum = 0; slider.Maximum = 500; slider.TickFrequency = slider.Maximum / 5; slider.IsSnapToTickEnabled = false;
            slider.SmallChange = 1; slider.LargeChange = 25; StyleSlider(slider);
            AutomationProperties.SetName(slider, L("Интенсивность снегопада, проценты", "Snowfall intensity, percent"));
            Action update = () => value.Text = Math.Round(slider.Value, 1).ToString(CultureInfo.CurrentCulture) + "%";
            // This label handler has no updating guard, so the caption also follows values written
            // by SetSettings. The direct call fills it at once.
            slider.ValueChanged += (_, _) => update(); update();
            return new StackPanel { Children = {
                Label(L("Интенсивность снегопада, %", "Snowfall intensity, %"), value, gap), slider,
                new PerformanceTickLabels(new[] { "0%", "100%", "200%", "300%", "400%", "500%" }),
                Hint(L("Снег, падающий сверху. Большие значения усиливают поток средних и крупных хлопьев и увеличивают нагрузку.",
                    "Snow falling from above. Higher values add more medium and large flakes and increase rendering workload.")) } };
        }

        /// <summary>
        /// Searches only indices 0–3, leaving out the final monitor-maximum entry. The strict
        /// comparison keeps the earlier rate on a tie: 45 is 15 away from both 30 and 60 and
        /// resolves to index 0.
        /// </summary>
        static int ClosestFps(int value) {
            int best = 0;
            for (int i = 1; i < FpsModes.Length - 1; i++) if (Math.Abs(value - FpsModes[i]) < Math.Abs(value - FpsModes[best])) best = i;
            return best;
        }

        /// <summary>
        /// Chooses the English text when AppLanguage.IsEnglish is set, and the Russian text
        /// otherwise.
        /// </summary>
        static string L(string ru, string en) => AppLanguage.IsEnglish ? en : ru;

        static TextBlock ValueText() => new() { Foreground = EditorTheme.Secondary,
                                                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };

        static TextBlock Hint(string text) => new() { Text = text, Foreground = EditorTheme.Secondary,
                                                            TextWrapping = TextWrapping.Wrap, FontSize = 12, LineHeight = 18, Margin = new Thickness(0, 8, 0, 0) };

        /// <summary>
        /// The value is docked right and added first, so the name, as the last child of the
        /// DockPanel, fills the remaining width and wraps instead of pushing the value off.
        /// </summary>
        static FrameworkElement Label(string name, TextBlock value, double gap = 0) {
            var dock = new DockPanel { Margin = new Thickness(0, gap, 0, 0) };
            DockPanel.SetDock(value, Dock.Right); dock.Children.Add(value);
            dock.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            return dock;
        }

        static Border Card(UIElement child) => new() { Child = child, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 16),
                                                       Background = EditorTheme.Surface, BorderBrush = EditorTheme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14) };

        static void AddEffect(Panel panel, CheckBox check, string label) {
            check.Content = label; check.Margin = new Thickness(0, 5, 0, 5);
            AutomationProperties.SetName(check, label); panel.Children.Add(check);
        }

        /// <summary>
        /// Makes a discrete slider that snaps to whole steps, moving by one per key or page press.
        /// </summary>
        static Slider Choice(double min, double max) {
            var s = new Slider { Minimum = min, Maximum = max, TickFrequency = 1, IsSnapToTickEnabled = true,
                                 SmallChange = 1, LargeChange = 1 };
            StyleSlider(s); return s;
        }

        /// <summary>
        /// Replaces the stock slider look with a bare track. FocusVisualStyle is cleared because
        /// focus is shown by the thumb trigger in PerformanceSliderTrack instead.
        /// </summary>
        static void StyleSlider(Slider slider) {
            slider.MinHeight = 40; slider.Height = 40; slider.Margin = new Thickness(0, 4, 0, 0);
            slider.IsMoveToPointEnabled = true; slider.FocusVisualStyle = null;
            var root = new FrameworkElementFactory(typeof(Border));
            // A transparent background, unlike a null one, is hit-testable, so clicks anywhere in
            // the 40-pixel height reach the slider for move-to-point.
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // The name PART_Track is the template part Slider looks for to drive its thumb and
            // track.
            var track = new FrameworkElementFactory(typeof(PerformanceSliderTrack), "PART_Track");
            track.SetBinding(Track.MinimumProperty, new System.Windows.Data.Binding("Minimum") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            track.SetBinding(Track.MaximumProperty, new System.Windows.Data.Binding("Maximum") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            // Minimum and Maximum flow from the slider, and Value is bound two-way so the track
            // and slider keep the same value.
            track.SetBinding(Track.ValueProperty, new System.Windows.Data.Binding("Value") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent), Mode = System.Windows.Data.BindingMode.TwoWay });
            root.AppendChild(track); slider.Template = new ControlTemplate(typeof(Slider)) { VisualTree = root };
        }
    }

    /// <summary>
    /// The track for every styled slider: two rail buttons step by the large change, and the thumb
    /// is a round dot that thickens its border while the slider holds keyboard focus.
    /// </summary>
    internal sealed class PerformanceSliderTrack : Track {
        public PerformanceSliderTrack() {
            // Focusable is false so clicking the rail leaves keyboard focus on the slider, which
            // the focus trigger watches.
            DecreaseRepeatButton = new RepeatButton { Command = Slider.DecreaseLarge,
                Template = EditorTheme.Rail(EditorTheme.Border), Focusable = false };
            IncreaseRepeatButton = new RepeatButton { Command = Slider.IncreaseLarge,
                Template = EditorTheme.Rail(EditorTheme.Border), Focusable = false };
            var visual = new FrameworkElementFactory(typeof(Border), "FocusDot");
            // With corner radius 10, this 20 by 20 border draws as a circle inside the larger 28
            // by 36 thumb, giving a bigger grab area than the dot.
            visual.SetValue(FrameworkElement.WidthProperty, 20.0); visual.SetValue(FrameworkElement.HeightProperty, 20.0);
            visual.SetValue(Border.BackgroundProperty, EditorTheme.Surface);
            visual.SetValue(Border.BorderBrushProperty, EditorTheme.Accent);
            visual.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            var template = new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb)) { VisualTree = visual };
            // Looks up to the nearest Slider ancestor, because the thumb itself never takes focus.
            var focused = new DataTrigger { Binding = new System.Windows.Data.Binding("IsKeyboardFocusWithin") {
                RelativeSource = new(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Slider), 1) }, Value = true };
            // The setter targets FocusDot by name, growing its border from 2 to 3 while focused.
            focused.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(3), "FocusDot"));
            template.Triggers.Add(focused);
            Thumb = new System.Windows.Controls.Primitives.Thumb { Width = 28, Height = 36, FocusVisualStyle = null, Template = template };
        }
    }

}
