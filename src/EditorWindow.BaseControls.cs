/*
 * Builds and drives the base (tree stand) section of the editor window: a tile for each base
 * style, tint and ribbon pickers, and brightness, contrast and saturation sliders. It also holds
 * renderer status and the window's events and properties. Tile clicks set the index in `bases` and
 * call `UpdateBaseTiles`, which shows or hides the pickers to suit the chosen id. Picker and
 * slider edits update `baseMaterial` and the tint fields and raise preview events at once. Commit
 * events are raised separately when an edit finishes. The `syncingBaseLevels` and
 * `syncingRenderer` flags stop programmatic loads from being reported back as user edits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DesktopFir
{
    public sealed partial class EditorWindow : Window
    {
        /// <summary>
        /// Raised through `CommitBaseColor` when a picker or level slider edit finishes, as
        /// distinct from the live preview events.
        /// </summary>
        internal event Action BaseColorCommitted;
        /// <summary>
        /// `names` is read in parallel with `BaseIds`, so it needs at least `BaseIds.Length - 1`
        /// entries. The last `BaseIds` slot gets no tile here; it is reached through the separate
        /// "none" button at the end.
        /// </summary>
        private FrameworkElement BuildBaseTiles(string[] names)
        {
            var stack = new StackPanel();
            var wrap = new WrapPanel { ItemWidth = 108, ItemHeight = 96, Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(wrap);
            for (var i = 0; i < BaseIds.Length - 1; i++)
            {
                // A `for` loop variable is shared by all iterations, so the click handler captures
                // this per-iteration copy. Without it, every tile would select the index reached
                // after the loop ends.
                var index = i;
                var id = BaseIds[i];
                var row = new StackPanel();
                var image = new Image
                {
                    Source = BaseArt.Picture(id), Height = 52, Width = 84, Stretch = System.Windows.Media.Stretch.Uniform
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                row.Children.Add(image);
                row.Children.Add(new TextBlock
                {
                    Text = names[i], TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12, Margin = new Thickness(0, 4, 0, 0)
                });
                var button = MakeButton(row, names[i]);
                button.ToolTip = names[i]; button.Margin = new Thickness(4); button.Padding = new Thickness(4);
                button.Click += (s, e) => { bases.SelectedIndex = index; UpdateBaseTiles(); };
                wrap.Children.Add(button);
                // Tiles are keyed by base id so `UpdateBaseTiles` can match the selected id. A
                // repeated id would replace the earlier button in the map.
                baseTiles[id] = button;
            }
            baseColors.Children.Add(baseColorTitle); baseColors.Children.Add(baseColorPicker);
            baseRibbonColors.Children.Add(new TextBlock { Text = AppLanguage.T("Ленты и банты"), FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 5) });
            baseRibbonColors.Children.Add(baseRibbonPicker);
            baseColorColumns.Children.Add(baseColors); baseColorColumns.Children.Add(baseRibbonColors);
            // Rearranges the pickers on every resize, because the one-or-two-column choice depends
            // on the current width.
            baseColorColumns.SizeChanged += (s, e) => ArrangeBasePickers();
            var settings = new StackPanel();
            settings.Children.Add(baseColorColumns);
            // Picker `Changed` feeds the live preview, and `Committed` marks the end of an edit.
            // Both pickers share a single commit handler.
            baseColorPicker.Changed += PreviewBaseTint;
            baseRibbonPicker.Changed += PreviewBaseRibbonTint;
            baseColorPicker.Committed += CommitBaseColor;
            baseRibbonPicker.Committed += CommitBaseColor;
            baseLevels.Children.Add(new TextBlock { Text = AppLanguage.T("Настройка вида"), FontWeight = FontWeights.SemiBold });
            AddBaseLevel(AppLanguage.T("Яркость"), baseBrightness); AddBaseLevel(AppLanguage.T("Контраст"), baseContrast); AddBaseLevel(AppLanguage.T("Насыщенность"), baseSaturation);
            settings.Children.Add(baseLevels);
            stack.Children.Add(new SettingsFoldout("base-material", AppLanguage.T("Цвет и материал основания"), AppLanguage.T("Оттенки, ленты и яркость"), settings, false));
            var none = MakeButton(AppLanguage.T("Без основания"), AppLanguage.T("Убрать основание ёлки")); none.Margin = new Thickness(5,12,5,0);
            // Selects the last `BaseIds` slot, the one the tile loop skipped.
            none.Click += (s, e) => { bases.SelectedIndex = BaseIds.Length - 1; UpdateBaseTiles(); };
            // Stored under the key "none" so `UpdateBaseTiles` highlights this button like any
            // other tile.
            stack.Children.Add(none); baseTiles["none"] = none;
            return stack;
        }

        private static System.Windows.Controls.Slider BaseLevelSlider()
        {
            // The range -100..100 is shown as a percent and divided by 100 into the material, so
            // the material levels run from -1 to 1.
            return new System.Windows.Controls.Slider
            {
                Minimum = -100, Maximum = 100, SmallChange = 1, LargeChange = 10, IsMoveToPointEnabled = true
            };
        }

        private void AddBaseLevel(string name, System.Windows.Controls.Slider slider)
        {
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = name, FontSize = 12 });
            var number = new TextBlock
            {
                Text = "0%", MinWidth = 42, TextAlignment = TextAlignment.Right,
                Foreground = EditorTheme.Secondary, FontSize = 12
            };
            Grid.SetColumn(number, 1);
            grid.Children.Add(number);
            Grid.SetRow(slider, 1); Grid.SetColumnSpan(slider, 2);
            grid.Children.Add(slider);
            System.Windows.Automation.AutomationProperties.SetName(slider, AppLanguage.T("Основание") + ": " + name);
            // The label follows every change. The handler then copies all three sliders, not only
            // this one, into `baseMaterial`. For example, brightness at 35 gives a label of "35%"
            // and `Brightness` 0.35.
            slider.ValueChanged += (s, e) =>
            {
                number.Text = Math.Round(slider.Value) + "%";
                // During `SetBaseStyle`, each slider assignment fires this handler while the other
                // sliders still hold old values. Returning here keeps those stale values out of
                // `baseMaterial`.
                if (syncingBaseLevels) return;
                baseMaterial.Brightness = baseBrightness.Value / 100.0;
                baseMaterial.Contrast = baseContrast.Value / 100.0;
                baseMaterial.Saturation = baseSaturation.Value / 100.0;
                if (BaseMaterialChanged != null) BaseMaterialChanged(baseMaterial);
            };
            // Any of these four ends of interaction commits, so one drag or key press can raise
            // `BaseColorCommitted` more than once.
            slider.LostMouseCapture += (s, e) => CommitBaseColor();
            slider.PreviewMouseLeftButtonUp += (s, e) => CommitBaseColor();
            slider.KeyUp += (s, e) => CommitBaseColor();
            slider.LostKeyboardFocus += (s, e) => CommitBaseColor();
            baseLevels.Children.Add(grid);
        }

        /// <summary>
        /// Loads a whole style: first the tint, then the three levels scaled by 100 back into
        /// slider units. The `try/finally` clears the sync flag even if an assignment throws.
        /// </summary>
        internal void SetBaseStyle(OrnamentStyle style)
        {
            baseMaterial = style;
            SetBaseTint(style.Tint);
            syncingBaseLevels = true;
            try
            {
                baseBrightness.Value = style.Brightness * 100.0;
                baseContrast.Value = style.Contrast * 100.0;
                baseSaturation.Value = style.Saturation * 100.0;
            }
            finally { syncingBaseLevels = false; }
        }

        private void CommitBaseColor()
        {
            if (BaseColorCommitted != null) BaseColorCommitted();
        }

        private void PreviewBaseTint(System.Windows.Media.Color? color)
        {
            SetBaseTint(color);
            if (BaseTintChanged != null) BaseTintChanged(color);
        }

        /// <summary>
        /// Preview followed by commit, for a tint choice that is final at once.
        /// </summary>
        private void ChooseBaseTint(System.Windows.Media.Color? color)
        {
            PreviewBaseTint(color); CommitBaseColor();
        }

        internal void SetBaseTint(System.Windows.Media.Color? color)
        {
            // Writes the tint both to `baseTint` and into `baseMaterial`, then reloads the picker
            // with the base's natural color passed alongside.
            baseTint = color; baseMaterial.Tint = color; baseColorPicker.Load(color, BaseNaturalColor());
        }

        private void PreviewBaseRibbonTint(System.Windows.Media.Color? color)
        {
            SetBaseRibbonTint(color);
            if (BaseRibbonTintChanged != null) BaseRibbonTintChanged(color);
        }

        private void ChooseBaseRibbonTint(System.Windows.Media.Color? color)
        {
            PreviewBaseRibbonTint(color); CommitBaseColor();
        }

        /// <summary>
        /// Unlike the base tint, the ribbon tint is kept only in `baseRibbonTint` and not written
        /// into `baseMaterial`.
        /// </summary>
        internal void SetBaseRibbonTint(System.Windows.Media.Color? color)
        {
            baseRibbonTint = color;
            baseRibbonPicker.Load(color, System.Windows.Media.Color.FromRgb(0xdd, 0xb8, 0x6f));
        }

        /// <summary>
        /// A negative index, meaning no selection, is read as the first base. Only "knit" and
        /// "gifts" have their own colors; every other id, including "none", falls through to the
        /// last color.
        /// </summary>
        private System.Windows.Media.Color BaseNaturalColor()
        {
            var id = BaseIds[bases.SelectedIndex < 0 ? 0 : bases.SelectedIndex];
            if (id == "knit") return System.Windows.Media.Color.FromRgb(0xe1, 0xd6, 0xb8);
            if (id == "gifts") return System.Windows.Media.Color.FromRgb(0xae, 0x30, 0x37);
            return System.Windows.Media.Color.FromRgb(0xd8, 0xdb, 0xdf);
        }

        private void ArrangeBasePickers()
        {
            // Two columns are used only when the ribbon picker is visible and there are at least
            // 320 units of width. At 300 wide, or with ribbons hidden, a single column is used.
            var two = baseRibbonColors.Visibility == Visibility.Visible && baseColorColumns.ActualWidth >= 320;
            baseColorColumns.Columns = two ? 2 : 1;
            // In two-column mode each side gets 4 of margin toward the other, leaving an 8-unit
            // gap. In one column both margins drop to 0.
            baseColors.Margin = new Thickness(0, 0, two ? 4 : 0, 0);
            baseRibbonColors.Margin = new Thickness(two ? 4 : 0, 0, 0, 0);
        }

        private void UpdateBaseTiles()
        {
            var id = BaseIds[bases.SelectedIndex < 0 ? 0 : bases.SelectedIndex];
            // "snow" and "none" hide the tint picker, and only "none" hides the level sliders.
            // Ribbons appear only for "gifts", whose color title changes too.
            baseColors.Visibility = id == "snow" || id == "none" ? Visibility.Collapsed : Visibility.Visible;
            baseLevels.Visibility = id == "none" ? Visibility.Collapsed : Visibility.Visible;
            baseColorTitle.Text = id == "gifts" ? AppLanguage.T("Коробки") : AppLanguage.T("Цвет основания");
            baseRibbonColors.Visibility = id == "gifts" ? Visibility.Visible : Visibility.Collapsed;
            ArrangeBasePickers();
            // The pickers are reloaded because the natural color passed to them depends on the
            // base just selected.
            baseColorPicker.Load(baseTint, BaseNaturalColor());
            baseRibbonPicker.Load(baseRibbonTint, System.Windows.Media.Color.FromRgb(0xdd, 0xb8, 0x6f));
            foreach (var pair in baseTiles)
            {
                // Every tile is restyled, so the previous selection is cleared in the same pass
                // that highlights the new one.
                var current = pair.Key == id;
                pair.Value.Background = current ? Selected : Card;
                pair.Value.BorderBrush = current ? Pine : Edge;
                pair.Value.BorderThickness = new Thickness(current ? 2 : 1);
            }
        }

        internal event Action<string> RendererChanged;
        /// <summary>
        /// The combo index maps "cpu" to 2, "gpu" to 1 and anything else to 0. `syncingRenderer`
        /// brackets the assignment so the combo's own handler can tell it apart from a user choice.
        /// </summary>
        internal void SetRenderer(string preference, bool gpu, bool lightBudget = false)
        {
            currentRendererPreference = preference;
            syncingRenderer = true;
            renderer.SelectedIndex = preference == "cpu" ? 2 : preference == "gpu" ? 1 : 0;
            syncingRenderer = false;
            rendererStatus.Text = lightBudget
                ? (AppLanguage.IsEnglish
                    ? "CPU draws branch movement with a smaller texture at the frame rate selected in settings. Your selected effects remain enabled."
                    : "CPU рассчитывает движение ветвей с меньшей текстурой и частотой, выбранной в настройках FPS. Выбранные эффекты остаются включены.")
                : gpu
                    ? AppLanguage.IsEnglish ? "Layer deformation: WPF shader (Windows selects the GPU)." : "Деформация слоёв: шейдер WPF (видеокарту выбирает Windows)."
                    : AppLanguage.IsEnglish ? "Software rendering. Use Auto graphics to select effects for this computer." : "Программная отрисовка. Для подбора эффектов под этот компьютер выберите «Авто».";
            // The snow frame-rate note is added only with the light budget on the "cpu" path.
            if (lightBudget && preference == "cpu") rendererStatus.Text += (AppLanguage.IsEnglish ? " Snow: up to 30 frames/s." : " Снег — до 30 кадров/с.");
            // "auto" replaces all of the text built above, including the light-budget note, and
            // only the `gpu` flag picks between its two messages.
            if (preference == "auto") rendererStatus.Text = gpu ? (AppLanguage.IsEnglish ? "Automatic: accelerated tree rendering. Your selected effects and frame rate are preserved." : "Автоматически: отрисовка ёлки с аппаратным ускорением. Выбранные эффекты и частота кадров сохраняются.") : (AppLanguage.IsEnglish ? "Automatic: software tree rendering. Your selected effects and frame rate are preserved." : "Автоматически: программная отрисовка ёлки. Выбранные эффекты и частота кадров сохраняются.");
            // The tooltip is set only for the `gpu` path; otherwise it is cleared to null.
            rendererStatus.ToolTip = gpu
                ? (AppLanguage.IsEnglish
                    ? "WPF may use software rendering. This indicator describes the selected rendering path; it does not measure GPU usage."
                    : "WPF может перейти на программную отрисовку. Здесь показан выбранный способ расчёта, а не измеренная загрузка видеокарты.")
                : null;
        }

        public string SelectedShape { get; private set; }
        internal StyleChoice CurrentStyle { get { return controls.Value; } }
        /// <summary>
        /// Returns the stored template for `id`. If there is none, it starts from
        /// `StyleChoice.Original` with its garland mode set to the default for that id.
        /// </summary>
        internal StyleChoice TemplateFor(string id)
        {
            StyleChoice choice;
            if (templates.TryGetValue(id, out choice)) return choice;
            choice = StyleChoice.Original;
            choice.Mode = GarlandModes.DefaultFor(id);
            return choice;
        }
        /// <summary>
        /// These events are declared here and raised elsewhere in the window. The `Changed` events
        /// carry live values, and the `Committed` ones mark a finished edit.
        /// </summary>
        internal event Action StyleChanged;
        internal event Action StyleCommitted;
        internal event Action PickRequested;
        internal event Action SnowAmountCommitted;
        internal event Action<object> TargetChanged;
        internal event Action<double> SnowAmountChanged;
        internal event Action<double> DarknessChanged;
        internal event Action DarknessCommitted;
        public event Action ResetRequested;
        /// <summary>
        /// A selection index of -1 is clamped to 0, so with nothing selected the first light id is
        /// returned.
        /// </summary>
        public string LightDirection { get { return LightIds[Math.Max(0, lightDirection.SelectedIndex)]; } }
        /// <summary>
        /// Converts the slider's percent value to a fraction, so 40 becomes 0.4.
        /// </summary>
        public double ShadowDepth { get { return shadows.Value / 100.0; } }
        public event Action LightChanged;
        public event Action SelectionChanged;
        public event Action DoneRequested;
        public event Action UndoRequested;
        public event Action<int> ScaleRequested;
        public event Action<string> BaseChanged;
        internal event Action<System.Windows.Media.Color?> BaseTintChanged;
        internal event Action<System.Windows.Media.Color?> BaseRibbonTintChanged;
        public event Action CenterBaseRequested;
        internal event Action<double> BaseScaleRequested;
        internal void SetBaseScale(double value)
        {
            // Shows the scale times ten with one decimal in the current culture. For example, 1.25
            // becomes "12.5", or "12,5" in a culture that uses a decimal comma.
            baseSize.Text = (value * 10.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
