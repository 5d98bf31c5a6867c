/*
 * Builds the "updates" card in the editor's settings and lets other code drive its state.
 * BuildUpdateSettings creates the controls, loads the automatic-check preference from disk, and
 * turns user actions into events (UpdateCheckRequested, AutomaticUpdateChecksChanged,
 * RollbackRequested, RollbackCheckRequested) for other code to handle. That code reports results
 * back through SetUpdateAvailable, SetRollbackState and SetUpdatesUnavailable, which rewrite
 * labels, tooltips and enabled state. The control fields are assigned only in BuildUpdateSettings,
 * so it must run before any Set method or OpenUpdateSettings.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DesktopFir
{
    public sealed partial class EditorWindow : Window
    {
        const int TutorialSteps = 9;

        Button updateCheckButton;
        Button rollbackButton;
        TextBlock rollbackDescription;
        CheckBox automaticUpdatesCheckBox;
        TextBlock updateDescription;
        FrameworkElement updateSettingsCard;

        /// <summary>
        /// Holds the last value that was saved to disk, and is used to restore the checkbox when a
        /// save fails.
        /// </summary>
        internal bool AutomaticUpdateChecks { get; private set; }

        internal event Action AutomaticUpdateChecksChanged;
        internal event Action RollbackRequested;
        /// <summary>
        /// Raised each time the rollback button becomes visible, so the availability of a previous
        /// version can be checked again.
        /// </summary>
        internal event Action RollbackCheckRequested;

        FrameworkElement BuildUpdateSettings()
        {
            var card = new StackPanel();
            card.Children.Add(new TextBlock
            {
                Text = AppLanguage.T("Обновления"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ink
            });
            updateDescription = new TextBlock
            {
                Text = AppLanguage.T("Проверить наличие новой версии приложения."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Muted,
                Margin = new Thickness(0, 7, 0, 12)
            };
            card.Children.Add(updateDescription);
            var buttons = new WrapPanel();
            var manualCheckLabel = AppLanguage.T("Проверить обновления");
            updateCheckButton = MakeButton(manualCheckLabel, manualCheckLabel);
            updateCheckButton.Margin = new Thickness(0, 0, 12, 4);
            updateCheckButton.Click += delegate { if (UpdateCheckRequested != null) UpdateCheckRequested(); };
            buttons.Children.Add(updateCheckButton);
            // Read before the checkbox is created, so its initial IsChecked matches the stored
            // preference.
            AutomaticUpdateChecks = UpdatePreferences.Read(UpdatePreferences.PathOnDisk);
            var automatic = new CheckBox
            {
                Content = AppLanguage.T("Проверять обновления автоматически"),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ink,
                IsChecked = AutomaticUpdateChecks
            };
            automaticUpdatesCheckBox = automatic;
            automatic.Click += delegate
            {
                bool next = automatic.IsChecked == true;
                // The preference is saved first, and the in-memory value changes only after the
                // save succeeds.
                try { UpdatePreferences.Save(UpdatePreferences.PathOnDisk, next); }
                catch (Exception stored)
                {
                    // Only I/O and access errors are handled. The checkbox reverts to the last
                    // saved value, a warning is shown, and neither the property nor the event
                    // changes. Any other exception propagates.
                    if (!(stored is IOException) && !(stored is UnauthorizedAccessException)) throw;
                    automatic.IsChecked = AutomaticUpdateChecks;
                    RendanoMessageBox.Show(AppLanguage.T("Не удалось сохранить настройку обновлений."),
                        Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                AutomaticUpdateChecks = next;
                if (AutomaticUpdateChecksChanged != null) AutomaticUpdateChecksChanged();
            };
            buttons.Children.Add(automatic);
            card.Children.Add(buttons);
            rollbackButton = MakeButton(
                AppLanguage.IsEnglish ? "Roll back to the previous version"
                    : "Откатить до прежней версии",
                AppLanguage.IsEnglish ? "Install the previous published version"
                    : "Установить предыдущую опубликованную версию");
            // Stays disabled until SetRollbackState supplies a non-null version.
            rollbackButton.IsEnabled = false;
            rollbackButton.HorizontalAlignment = HorizontalAlignment.Left;
            rollbackButton.Margin = new Thickness(0, 12, 0, 0);
            rollbackButton.Click += delegate
            {
                if (RollbackRequested != null) RollbackRequested();
            };
            // Fires on every hidden-to-shown transition, for example each time the settings tab is
            // reopened, and not only the first time.
            rollbackButton.IsVisibleChanged += delegate
            {
                if (rollbackButton.IsVisible && RollbackCheckRequested != null)
                    RollbackCheckRequested();
            };
            card.Children.Add(rollbackButton);
            rollbackDescription = new TextBlock
            {
                Text = AppLanguage.IsEnglish
                    ? "Checking whether a previous version is available."
                    : "Проверим, доступна ли предыдущая версия.",
                FontSize = 12,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 7, 0, 0)
            };
            card.Children.Add(rollbackDescription);
            updateSettingsCard = SettingCard(card);
            return updateSettingsCard;
        }

        /// <summary>
        /// Turns off manual checks, the automatic-check checkbox and rollback, which gets a null
        /// version. The same reason appears in the update description, the rollback tooltip and the
        /// rollback description.
        /// </summary>
        internal void SetUpdatesUnavailable(string reason)
        {
            updateDescription.Text = AppLanguage.T(reason);
            updateCheckButton.IsEnabled = false;
            automaticUpdatesCheckBox.IsEnabled = false;
            SetRollbackState(null, AppLanguage.T(reason));
        }

        /// <summary>
        /// A non-null version enables the button and puts the version's display text in the label.
        /// A null version disables the button and restores the generic label.
        /// </summary>
        internal void SetRollbackState(System.Version version,
            string reason)
        {
            string label = AppLanguage.IsEnglish
                ? "Roll back to the previous version"
                : "Откатить до прежней версии";
            if (version != null)
            {
                label = AppLanguage.IsEnglish
                    ? "Roll back to version " + VersionText.Display(version)
                    : "Откатить до прежней версии № " + VersionText.Display(version);
            }
            rollbackButton.Content = label;
            AutomationProperties.SetName(rollbackButton, label);
            rollbackButton.IsEnabled = version != null;
            rollbackButton.ToolTip = reason;
            // Lets the tooltip appear on a disabled button, so the user can still read why
            // rollback is unavailable.
            ToolTipService.SetShowOnDisabled(rollbackButton, true);
            // A null reason clears the description instead of leaving stale text.
            rollbackDescription.Text = reason ?? "";
        }

        /// <summary>
        /// Only the label changes. A click still just raises UpdateCheckRequested, and the handler
        /// decides whether to check or install.
        /// </summary>
        internal void SetUpdateAvailable(bool available)
        {
            string label = AppLanguage.T(available
                ? "Скачать и установить" : "Проверить обновления");
            updateCheckButton.Content = label;
            AutomationProperties.SetName(updateCheckButton, label);
        }

        internal void OpenUpdateSettings()
        {
            // Does nothing unless both section 3 and settings tab 1 can be selected.
            if (!ShowSection(3) || !SelectSettingsTab(1)) return;
            // The scroll is deferred to Loaded priority so the newly shown tab has finished layout
            // before BringIntoView runs.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() =>
                {
                    // Visibility is checked again because the window or tab may have changed
                    // before the deferred call runs.
                    if (!IsVisible || !updateSettingsCard.IsVisible) return;
                    updateSettingsCard.BringIntoView();
                }));
        }
    }
}
