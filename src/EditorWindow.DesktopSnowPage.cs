/*
 * Builds the editor window's license card and desktop snow page, and switches the window between
 * its sections. Checkbox clicks, selection changes and slider moves all lead to
 * SnowSettingsEdited. It copies the stored performance settings, writes every control's value over
 * them, lets the performance pane and PerformanceProfilePolicy adjust the result, and raises
 * DesktopSnowChanged. SetDesktopSnow works the other way: it pushes a settings object into the
 * controls while syncingDesktopSnow is true, so their change handlers don't send the values back
 * out. A timer polls DesktopSnowStatus only while the window and the snow page are visible, and
 * ShowSection and the visibility handlers start and stop it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace DesktopFir {
    public sealed partial class EditorWindow : Window {
        /// <summary>
        /// Builds the license card: a heading, the status summary, a show/hide toggle for the saved
        /// key, and a button that raises LicenseRequested, all wrapped by SettingCard.
        /// </summary>
        FrameworkElement BuildLicenseSettings() {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock {
                Text = AppLanguage.T("Лицензия"), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink
            });
            panel.Children.Add(licenseSummary);
            // Starts with no status and no key, so the key panel stays collapsed until real status
            // arrives. savedKeyToggle is still unassigned here on a first build, which is why
            // HideSavedLicenseKey checks it for null.
            SetLicenseStatus(null, false);
            AutomationProperties.SetName(savedKeyText, AppLanguage.T("Лицензионный ключ"));
            savedKeyPanel.Children.Add(savedKeyText);
            savedKeyToggle = MakeButton(AppLanguage.T("Показать ключ"), AppLanguage.T("Показать ключ"));
            savedKeyToggle.HorizontalAlignment = HorizontalAlignment.Left;
            savedKeyToggle.Margin = new Thickness(0, 0, 0, 8);
            // Acts as a toggle. A visible key is hidden and cleared. Otherwise the key is fetched
            // through the ReadSavedLicenseKey delegate, which may be unset. A null or empty result
            // leaves the key hidden and the label unchanged.
            savedKeyToggle.Click += (sender, eventArgs) => {
                if (savedKeyText.Visibility == Visibility.Visible) {
                    HideSavedLicenseKey();
                    return;
                }
                string saved = ReadSavedLicenseKey == null ? null : ReadSavedLicenseKey();
                if (string.IsNullOrEmpty(saved)) return;
                savedKeyText.Text = saved;
                savedKeyText.Visibility = Visibility.Visible;
                SetKeyToggleLabel("Скрыть ключ");
            };
            savedKeyPanel.Children.Add(savedKeyToggle);
            // Whenever the panel stops being visible (collapsed by SetLicenseStatus, or hidden
            // along with its page or window), the plain key is wiped so it doesn't stay in the
            // text box.
            savedKeyPanel.IsVisibleChanged += (sender, eventArgs) => {
                if (!savedKeyPanel.IsVisible) HideSavedLicenseKey();
            };
            panel.Children.Add(savedKeyPanel);
            var openLicense = MakeButton(AppLanguage.T("Управление лицензией"),
                AppLanguage.T("Активация и состояние лицензии"));
            openLicense.HorizontalAlignment = HorizontalAlignment.Left;
            openLicense.Click += (sender, eventArgs) => {
                if (LicenseRequested != null) LicenseRequested();
            };
            panel.Children.Add(openLicense);
            return SettingCard(panel);
        }

        /// <summary>
        /// A null status means no activation is needed. Otherwise the seat summary is shown,
        /// falling back to Describe when SeatSummary returns null. Without a key, the panel
        /// collapses and any shown key is cleared.
        /// </summary>
        internal void SetLicenseStatus(Rendano.Licensing.ClientStatus status, bool hasKey) {
            licenseSummary.Text = status == null ? AppLanguage.T("Активация не требуется.")
                : LicenseWindow.SeatSummary(status) ?? LicenseWindow.Describe(status);
            savedKeyPanel.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
            if (!hasKey) HideSavedLicenseKey();
        }

        internal void HideSavedLicenseKey() {
            // Clears the text as well as collapsing it, so the key isn't kept in the control after
            // hiding.
            savedKeyText.Clear();
            savedKeyText.Visibility = Visibility.Collapsed;
            if (savedKeyToggle != null) SetKeyToggleLabel("Показать ключ");
        }

        /// <summary>
        /// The label arrives untranslated and goes through AppLanguage.T here. The automation name
        /// is set to the same text, so screen readers match the visible caption.
        /// </summary>
        void SetKeyToggleLabel(string label) {
            string text = AppLanguage.T(label);
            savedKeyToggle.Content = text;
            AutomationProperties.SetName(savedKeyToggle, text);
        }

        internal event Action<DesktopSnowSettings> DesktopSnowChanged;
        internal event Action DecorationSectionLeft;
        internal event Action<string> DesktopSnowCommand;

        /// <summary>
        /// A 0–100 slider; IsMoveToPointEnabled makes a click on the track jump the thumb to that
        /// point.
        /// </summary>
        static Slider SnowSlider() {
            return new Slider {
                Minimum = 0, Maximum = 100, IsMoveToPointEnabled = true, MinWidth = 140
            };
        }

        /// <summary>
        /// Lays out the snow page and wires every control to SnowSettingsEdited. Each call
        /// subscribes the handlers again and re-parents the shared control fields, so the page is
        /// built once.
        /// </summary>
        void BuildDesktopSnowPage() {
            var content = new StackPanel { Margin = new Thickness(20) };
            content.Children.Add(new TextBlock {
                Text = AppLanguage.T("Снег на рабочем столе"), FontSize = 23, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            content.Children.Add(new TextBlock {
                Text = AppLanguage.T("Хлопья, снежные шапки на окнах и собственные снеговики."), Foreground = Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 22)
            });

            // Row 0 holds the enable checkbox with the build checkbox in an auto-width column on
            // the right; row 1 holds the follow-cursor checkbox spanning both columns.
            var masterRow = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            masterRow.ColumnDefinitions.Add(new ColumnDefinition());
            masterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            masterRow.Children.Add(desktopSnowEnabled);
            Grid.SetColumn(snowBuild, 1);
            masterRow.Children.Add(snowBuild);
            masterRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            masterRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(snowmenFollowCursor, 1);
            Grid.SetColumnSpan(snowmenFollowCursor, 2);
            masterRow.Children.Add(snowmenFollowCursor);
            content.Children.Add(masterRow);
            snowBuild.ToolTip = AppLanguage.T("Потяните снег на краю окна, чтобы скатать шар. Катайте его по снегу и складывайте шары друг на друга. Два устойчивых шара уже становятся снеговиком.\n\nShift временно освобождает мышь для рабочего стола.");

            var fall = new StackPanel();
            fall.Children.Add(new TextBlock {
                Text = AppLanguage.T("Снегопад"), FontSize = 15, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
            fall.Children.Add(snowFalling);
            fall.Children.Add(SnowRow(AppLanguage.T("Вид снега"), snowMode));
            fall.Children.Add(PerformancePane.SnowIntensityControl(snowFallIntensity, snowFallIntensityValue, 12));
            // Two-way binds the intensity slider from PerformancePane to snowDensity, pushing each
            // drag step at once, so both sliders always show the same density.
            snowFallIntensity.SetBinding(Slider.ValueProperty, new System.Windows.Data.Binding("Value"){ Source = snowDensity, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            content.Children.Add(SettingCard(fall));
            // The English text is picked directly by AppLanguage.IsEnglish instead of going
            // through AppLanguage.T.
            content.Children.Add(new TextBlock {
                Text = AppLanguage.IsEnglish ? "Sweep snow with the pointer. Hold Ctrl for a wider sweep. Hold the left button to roll a snowball." : "Смахивайте снег курсором. Если зажать Ctrl, увеличится область сметания снега. Для снежка тяните снег левой кнопкой.",
                Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
            });
            content.Children.Add(BuildWindSettings());

            var cover = new StackPanel();
            snowCover.Margin = new Thickness(0, 0, 0, 8);
            cover.Children.Add(snowCover);
            snowOnWindows.Margin = new Thickness(18, 3, 0, 6);
            snowOnTaskbar.Margin = new Thickness(18, 3, 0, 8);
            cover.Children.Add(snowOnWindows);
            cover.Children.Add(snowOnTaskbar);
            cover.Children.Add(SnowRow(AppLanguage.T("Толщина покрова"), snowDepth));
            content.Children.Add(new SettingsFoldout("snow-cover", AppLanguage.T("Накопление снега"), AppLanguage.T("Окна, панель и толщина покрова"), cover, false));

            var clearRow = new WrapPanel();
            SnowCommandButton(clearRow, AppLanguage.T("Очистить весь снег"), "snow-clear");
            SnowCommandButton(clearRow, AppLanguage.T("Убрать снежки и снеговиков"), "balls-clear");
            content.Children.Add(clearRow);
            content.Children.Add(snowStatus);

            desktopSnowPage.Content = content;
            // Click fires on user interaction but not when SetDesktopSnow assigns IsChecked in
            // code, so loading settings does not echo through these checkboxes.
            foreach (CheckBox control in new[] { desktopSnowEnabled, snowFalling, snowCover, snowOnWindows, snowOnTaskbar, snowBuild, snowmenFollowCursor }) control.Click += (sender, eventArgs) => SnowSettingsEdited();
            // SelectionChanged and ValueChanged do fire on programmatic changes;
            // SnowSettingsEdited returns early while syncingDesktopSnow is set, which keeps
            // SetDesktopSnow from echoing.
            snowMode.SelectionChanged += (sender, eventArgs) => SnowSettingsEdited();
            // The wind look is refreshed first so the direction name and summary are current
            // before the new settings go out.
            snowDirection.SelectionChanged += (sender, eventArgs) => { UpdateWindLook(); SnowSettingsEdited(); };
            foreach (Slider control in new[] { snowWind, snowDepth }) control.ValueChanged += (sender, eventArgs) => SnowSettingsEdited();
            // The tick checks visibility again because a tick can arrive after the page or window
            // is hidden; DesktopSnowStatus may also be unsubscribed.
            snowStatusTimer.Tick += (sender, eventArgs) => {
                if (IsVisible && desktopSnowPage.Visibility == Visibility.Visible && DesktopSnowStatus != null)
                    snowStatus.Text = DesktopSnowStatus();
            };
            // The timer runs only while both the window and the snow page are visible; ShowSection
            // handles page switches while the window stays open.
            IsVisibleChanged += (sender, eventArgs) => {
                if (IsVisible && desktopSnowPage.Visibility == Visibility.Visible)
                    snowStatusTimer.Start();
                else
                    snowStatusTimer.Stop();
            };
            Closed += (sender, eventArgs) => snowStatusTimer.Stop();
            // Fills the controls from a default DesktopSnowSettings so they hold consistent values
            // before real settings are pushed in.
            SetDesktopSnow(new DesktopSnowSettings());
        }

        /// <summary>
        /// Builds the wind card: preset buttons, a custom button that toggles the wind-custom
        /// foldout, a summary line, and the direction picker with a strength slider inside the
        /// foldout.
        /// </summary>
        FrameworkElement BuildWindSettings() {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = AppLanguage.T("Ветер"), FontSize = 15, FontWeight = FontWeights.SemiBold });
            var presets = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            string[] names = { "Штиль", "Лёгкий", "Свежий", "Сильный" };
            // Presets are wind fractions; a click sets the slider to value × 100, so the .35
            // preset gives 35. The same fractions key windPresetButtons for highlighting in
            // UpdateWindLook.
            double[] values = { 0, .1, .35, .65 };
            for (int i = 0; i < values.Length; i++) {
                // Copied into a local so each click handler captures its own preset; capturing the
                // shared loop variable i would leave every handler seeing its final value.
                double value = values[i];
                var button = MakeButton(AppLanguage.T(names[i]), AppLanguage.T(names[i]));
                button.Margin = new Thickness(0, 0, 6, 4);
                button.MinWidth = 75;
                button.Click += (sender, eventArgs) => {
                    // Suppresses the ValueChanged handler while the slider moves, so
                    // SnowSettingsEdited runs once, after the look update. The earlier flag value
                    // is restored rather than cleared, which keeps an outer sync in effect.
                    bool previous = syncingDesktopSnow;
                    syncingDesktopSnow = true;
                    try { snowWind.Value = value * 100; }
                    finally { syncingDesktopSnow = previous; }
                    UpdateWindLook();
                    SnowSettingsEdited();
                };
                windPresetButtons.Add(value, button);
                presets.Children.Add(button);
            }
            customWindButton = MakeButton(AppLanguage.T("Свой"), AppLanguage.T("Настроить ветер"));
            customWindButton.Margin = new Thickness(0, 0, 0, 4);
            customWindButton.Click += (sender, eventArgs) => windCustom.IsExpanded = !windCustom.IsExpanded;
            presets.Children.Add(customWindButton);
            content.Children.Add(presets);
            content.Children.Add(windSummary);
            var customGrid = new Grid();
            customGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            customGrid.ColumnDefinitions.Add(new ColumnDefinition());
            snowDirection.Margin = new Thickness(0, 0, 18, 0);
            customGrid.Children.Add(snowDirection);
            var windControls = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(windControls, 1);
            customGrid.Children.Add(windControls);
            windControls.Children.Add(windDirectionName);
            windControls.Children.Add(new TextBlock { Text = AppLanguage.T("Сила ветра"), Foreground = Muted, Margin = new Thickness(0, 0, 0, 4) });
            windControls.Children.Add(snowWind);
            windControls.Children.Add(new TextBlock { Text = AppLanguage.T("Перетащите стрелку, чтобы выбрать направление."), Foreground = Muted, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 9, 0, 0) });
            windCustom = new SettingsFoldout("wind-custom", AppLanguage.T("Свой ветер"), AppLanguage.T("Направление и точная сила"), customGrid, false);
            content.Children.Add(windCustom);
            return SettingCard(content);
        }

        /// <summary>
        /// Returns early until BuildWindSettings has created the custom button. Each preset is
        /// compared with slider/100 within 0.000001. A slider at 35 matches the .35 preset; at 36
        /// nothing matches, so the custom button is highlighted instead. The summary then reads
        /// like "name · 36%".
        /// </summary>
        void UpdateWindLook() {
            if (customWindButton == null) return;
            bool presetMatches = false;
            foreach (KeyValuePair<double, Button> entry in windPresetButtons) {
                bool selected = Math.Abs(snowWind.Value / 100 - entry.Key) < 0.000001;
                presetMatches |= selected;
                entry.Value.Background = selected ? Selected : Card;
                entry.Value.Foreground = selected ? SelectedInk : Ink;
            }
            customWindButton.Background = presetMatches ? Card : Selected;
            customWindButton.Foreground = presetMatches ? Ink : SelectedInk;
            windDirectionName.Text = snowDirection.DirectionName;
            windSummary.Text = snowDirection.DirectionName + " · "
                + Math.Round(snowWind.Value) + "%";
        }

        /// <summary>
        /// Makes a two-column row with a fixed 175-pixel label. A Slider gets a right-docked
        /// readout, updated on every ValueChanged, that rounds the value and adds "%" only for
        /// 0–100 ranges. For example, 42.6 shows "43%". Math.Round rounds halves to even, so 42.5
        /// shows "42%".
        /// </summary>
        static FrameworkElement SnowRow(string name, FrameworkElement control) {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(175) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
            Slider slider = control as Slider;
            if (slider != null) {
                var dock = new DockPanel();
                var value = new TextBlock {
                    MinWidth = 42, TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Muted,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Action update = () => value.Text = Math.Round(slider.Value).ToString(CultureInfo.CurrentCulture)
                    + (slider.Minimum == 0 && slider.Maximum == 100 ? "%" : "");
                slider.ValueChanged += (sender, eventArgs) => update();
                update();
                // The readout is added before the slider because a DockPanel's last child fills
                // the remaining space by default, which gives the slider the leftover width.
                DockPanel.SetDock(value, Dock.Right);
                dock.Children.Add(value);
                dock.Children.Add(control);
                control = dock;
            }
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            return grid;
        }

        /// <summary>
        /// Each button raises DesktopSnowCommand with its fixed command id, such as "snow-clear";
        /// with no subscriber the click does nothing.
        /// </summary>
        void SnowCommandButton(System.Windows.Controls.Panel panel, string caption, string command) {
            var button = MakeButton(caption, caption);
            button.Margin = new Thickness(0, 4, 8, 4);
            button.Click += (sender, eventArgs) => {
                if (DesktopSnowCommand != null) DesktopSnowCommand(command);
            };
            panel.Children.Add(button);
        }

        /// <summary>
        /// Pushes a settings object into the controls with syncingDesktopSnow set. Fractions are
        /// scaled to slider units (a Wind of .65 sets 65). A garland style or mode not found in its
        /// list makes IndexOf return -1, and Math.Max turns that into the first entry.
        /// </summary>
        internal void SetDesktopSnow(DesktopSnowSettings s) {
            syncingDesktopSnow = true;
            treeVisible = s.TreeVisible;
            treeWind.IsChecked = s.TreeWindEnabled;
            snowmenFollowCursor.IsChecked = s.SnowmenFollowCursor;
            windowGarlandStyle.SelectedIndex = Math.Max(0, Array.IndexOf(WindowGarlandStyles, s.WindowGarlandStyle));
            desktopSnowEnabled.IsChecked = s.Enabled;
            snowFalling.IsChecked = s.FallingEnabled;
            snowCover.IsChecked = s.CoverEnabled;
            snowBuild.IsChecked = s.Build;
            snowOnWindows.IsChecked = s.OnWindows;
            snowOnTaskbar.IsChecked = s.OnTaskbar;
            // These values have no control on this page; they are held here so SnowSettingsEdited
            // can write them back unchanged.
            legacyRandomAccessories = s.RandomAccessories;
            legacyHat = s.Hat;
            legacyScarf = s.Scarf;
            legacyScarfStyle = s.ScarfStyle;
            windowGarlands.IsChecked = s.WindowGarlands;
            windowGarlandsInFullscreen.IsChecked = s.WindowGarlandsInFullscreen;
            windowGarlandMode.SelectedIndex = Math.Max(0, Array.IndexOf(GarlandModes.Ids, s.WindowGarlandMode));
            windowGarlandColor.SelectedIndex = s.WindowGarlandColor;
            windowGarlandBrightness.Value = s.WindowGarlandBrightness * 100;
            windowGarlandSpacing.Value = s.WindowGarlandSpacing;
            UpdatePerformanceSettings(s);
            snowMode.SelectedIndex = s.Mode;
            snowDirection.SelectedIndex = s.Direction;
            snowDensity.Value = s.Density * 100;
            snowWind.Value = s.Wind * 100;
            snowDepth.Value = s.Depth * 100;
            // The flag is cleared before the look updates, which only restyle controls and don't
            // raise settings changes.
            syncingDesktopSnow = false;
            UpdateSnowLook();
            UpdateWindLook();
        }

        /// <summary>
        /// Starts from a copy of performanceSettingsState so fields without a control here keep
        /// their values. It then overwrites every field this window edits, dividing slider values
        /// by 100. Math.Max(0, SelectedIndex) turns a missing selection (-1) into index 0. The
        /// performance pane may then change the copy, Reconcile compares it with the previous
        /// state, and the reconciled object is stored and sent out.
        /// </summary>
        void SnowSettingsEdited() {
            if (syncingDesktopSnow) return;
            var s = performanceSettingsState.Copy();
            s.Enabled = desktopSnowEnabled.IsChecked == true;
            s.FallingEnabled = snowFalling.IsChecked == true;
            s.CoverEnabled = snowCover.IsChecked == true;
            s.TreeVisible = treeVisible;
            s.TreeWindEnabled = treeWind.IsChecked == true;
            s.WindowGarlands = windowGarlands.IsChecked == true;
            s.WindowGarlandsInFullscreen = windowGarlandsInFullscreen.IsChecked == true;
            s.WindowGarlandMode = GarlandModes.Ids[Math.Max(0, windowGarlandMode.SelectedIndex)];
            s.WindowGarlandColor = Math.Max(0, windowGarlandColor.SelectedIndex);
            s.WindowGarlandBrightness = windowGarlandBrightness.Value / 100.0;
            s.WindowGarlandSpacing = (int)Math.Round(windowGarlandSpacing.Value);
            s.Build = snowBuild.IsChecked == true;
            s.SnowmenFollowCursor = snowmenFollowCursor.IsChecked == true;
            s.OnWindows = snowOnWindows.IsChecked == true;
            s.OnTaskbar = snowOnTaskbar.IsChecked == true;
            s.RandomAccessories = legacyRandomAccessories;
            s.WindowGarlandStyle = WindowGarlandStyles[Math.Max(0, windowGarlandStyle.SelectedIndex)];
            s.Mode = Math.Max(0, snowMode.SelectedIndex);
            s.Direction = Math.Max(0, snowDirection.SelectedIndex);
            s.Hat = legacyHat;
            s.ScarfStyle = legacyScarfStyle;
            s.Scarf = legacyScarf;
            s.Density = snowDensity.Value / 100;
            s.Wind = snowWind.Value / 100;
            s.Depth = snowDepth.Value / 100;
            if (performancePane != null)
                performancePane.ApplyTo(s);
            // Reconcile takes both the previous and the edited settings, so it can react to what
            // changed; the performance state is updated only with its result.
            s = PerformanceProfilePolicy.Reconcile(performanceSettingsState, s);
            UpdatePerformanceSettings(s);
            UpdateSnowLook();
            UpdateWindLook();
            // Subscribers receive s.Copy() rather than the object just passed to
            // UpdatePerformanceSettings.
            if (DesktopSnowChanged != null) DesktopSnowChanged(s.Copy());
        }

        void UpdateSnowLook() {
        }

        /// <summary>
        /// Switches the visible section. It returns false with nothing changed when
        /// TryLeavePerformance refuses to leave; re-selecting the current section skips that check.
        /// Sections 0–5 map to the tree, snow, garland, settings, market and about pages; 6 and 7
        /// share accountSection and show the profile and inbox pages.
        /// </summary>
        bool ShowSection(int section) {
            if (section != currentSection && !TryLeavePerformance())
                return false;
            // DecorationSectionLeft fires only on moving away from section 0.
            if (currentSection == 0 && section != 0 && DecorationSectionLeft != null)
                DecorationSectionLeft();
            currentSection = section;
            treeSection.Visibility = section == 0 ? Visibility.Visible : Visibility.Collapsed;
            desktopSnowPage.Visibility = section == 1 ? Visibility.Visible : Visibility.Collapsed;
            windowGarlandPage.Visibility = section == 2 ? Visibility.Visible : Visibility.Collapsed;
            settingsSection.Visibility = section == 3 ? Visibility.Visible : Visibility.Collapsed;
            settingsHost.Visibility = settingsSection.Visibility;
            marketPage.Visibility = section == 4 ? Visibility.Visible : Visibility.Collapsed;
            aboutPage.Visibility = section == 5 ? Visibility.Visible : Visibility.Collapsed;
            accountSection.Visibility = (section == 6 || section == 7) ? Visibility.Visible : Visibility.Collapsed;
            profilePage.Visibility = section == 6 ? Visibility.Visible : Visibility.Collapsed;
            inboxPage.Visibility = section == 7 ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < sectionButtons.Length; i++) {
                if (sectionButtons[i] == null) continue;
                // The inbox (7) has no own nav highlight, so button 6 stays selected for both
                // account pages.
                bool selected = i == section || (i == 6 && section == 7);
                sectionButtons[i].Background = selected ? Selected : System.Windows.Media.Brushes.Transparent;
                sectionButtons[i].Foreground = selected ? SelectedInk : Muted;
            }
            for (int i = 0; i < accountTabs.Length; i++) {
                // Tab 0 is selected for section 6 and every later tab for section 7.
                bool selected = section == (i == 0 ? 6 : 7);
                accountTabs[i].Background = selected ? Selected : Card;
                accountTabs[i].Foreground = selected ? SelectedInk : Ink;
            }
            // While a tutorial is running, the profile-change notice and inbox request are
            // skipped.
            if (tutorial == null && ProfileSectionChanged != null)
                ProfileSectionChanged(section == 6);
            if (tutorial == null && section == 7) RequestInbox("");
            // Keeps the status timer running only when the snow page is shown in a visible window,
            // matching the IsVisibleChanged handler.
            if (section == 1 && IsVisible)
                snowStatusTimer.Start();
            else
                snowStatusTimer.Stop();
            return true;
        }
    }
}
