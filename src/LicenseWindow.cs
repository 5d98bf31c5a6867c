/*
 * Builds and drives the licence dialog. The constructor lays out a borderless, draggable card with
 * a status line, a key box, a device-name row, action buttons and a message line, then subscribes
 * to runtime.Changed. Refresh alone derives text, visibility and enabled state from runtime.Client
 * and runtime.Status; it runs at start, on every runtime change and around each action. Button
 * handlers go through Run, which sets busy, awaits the client call and maps exceptions to
 * messages, except Recover, which calls the runtime directly. Describe and SeatSummary are static,
 * so they turn a ClientStatus into text without a window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using Rendano.Licensing;

namespace DesktopFir
{
    /// <summary>
    /// The licence dialog: state, key and activation, check, deactivation, the device name and
    /// recovery of unreadable storage. Everything goes through LicenseRuntime and its client.
    /// </summary>
    internal sealed class LicenseWindow : Window
    {
        private readonly LicenseRuntime runtime;
        /// <summary>
        /// When true, a successful activation or naming closes the dialog, and an unnamed device
        /// gets a save-and-continue label on the rename button.
        /// </summary>
        private readonly bool required;
        private readonly TextBlock state = Line(null), message = Line(EditorTheme.Secondary), deviceTitle = Line(null);
        private readonly TextBox key = new TextBox(), deviceName = new TextBox { MaxLength = 128 };
        private readonly Button activate = MakeButton("Активировать", true), check = MakeButton("Проверить", false), deactivate = MakeButton("Отключить этот ПК", false),
            recover = MakeButton("Восстановить активацию", true), rename = MakeButton("Изменить имя", false);
        private readonly StackPanel keyPanel = new StackPanel(), devicePanel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        /// <summary>
        /// Set for the length of one Run call; while it is set Refresh disables every button and
        /// both text boxes, and Run ignores new work.
        /// </summary>
        private bool busy;

        internal LicenseWindow(LicenseRuntime runtime, bool required)
        {
            this.runtime = runtime;
            this.required = required;
            Title = AppLanguage.T("Лицензия «Снежно»");
            Icon = AppBranding.TitleLogo;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Foreground = EditorTheme.Foreground;
            // Keeps the card between 285 and 494 wide and otherwise 24 narrower than the work
            // area; a 400-wide work area gives 376, and a 1920-wide one gives 494.
            Width = Math.Min(494, Math.Max(285, SystemParameters.WorkArea.Width - 24));
            SizeToContent = SizeToContent.Height;
            UseLayoutRounding = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Resources.MergedDictionaries.Add(EditorTheme.Create());

            var root = new StackPanel();
            Content = new Border {
                Margin = new Thickness(12), Padding = new Thickness(20, 16, 20, 18), Child = root,
                Background = EditorTheme.Background, BorderBrush = EditorTheme.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.22 }
            };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var close = new Button { Content = "×", Width = 34, Height = 34, MinHeight = 0, Padding = new Thickness(0), Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent, Foreground = EditorTheme.Secondary, FontSize = 18, IsCancel = true, VerticalAlignment = VerticalAlignment.Top };
            // A required dialog closes into the end of the app, so its close button says so.
            AutomationProperties.SetName(close, AppLanguage.T(required ? "Выход" : "Закрыть"));
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            var titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold });
            titles.Children.Add(new TextBlock { Text = AppLanguage.T("Бессрочная лицензия · до 3 устройств"), Foreground = EditorTheme.Secondary, Margin = new Thickness(0, 3, 0, 0) });
            header.Children.Add(titles);
            header.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down, so the press is checked first and that exception is swallowed.
                if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch (InvalidOperationException) { }
            };
            root.Children.Add(header);
            root.Children.Add(state);

            keyPanel.Margin = new Thickness(0, 16, 0, 0);
            keyPanel.Children.Add(Line(EditorTheme.Secondary, "Лицензионный ключ"));
            key.Margin = new Thickness(0, 6, 0, 0);
            key.MaxLength = 128;
            AutomationProperties.SetName(key, AppLanguage.T("Введите персональный ключ из письма"));
            keyPanel.Children.Add(key);
            root.Children.Add(keyPanel);

            devicePanel.Children.Add(deviceTitle);
            var nameRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            rename.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(rename, Dock.Right);
            nameRow.Children.Add(rename);
            AutomationProperties.SetName(deviceName, AppLanguage.T("Дайте имя этому компьютеру"));
            nameRow.Children.Add(deviceName);
            devicePanel.Children.Add(nameRow);
            root.Children.Add(devicePanel);

            var actions = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            foreach (var button in new[] { activate, recover, check, deactivate }) actions.Children.Add(button);
            root.Children.Add(actions);
            message.Margin = new Thickness(0, 12, 0, 0);
            root.Children.Add(message);

            activate.Click += delegate { Activate(); };
            check.Click += delegate { Run(async () => await runtime.Client.RefreshAsync()); };
            deactivate.Click += delegate { Deactivate(); };
            rename.Click += delegate { NameDevice(); };
            recover.Click += delegate { Recover(); };
            key.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && activate.IsEnabled) Activate(); };
            // The handler queues Refresh on the window's dispatcher instead of touching controls,
            // so it works whichever thread raises Changed; the status argument is ignored because
            // Refresh rereads runtime.Status.
            Action<ClientStatus> changed = status => Dispatcher.BeginInvoke((Action)Refresh);
            runtime.Changed += changed;
            // Unsubscribing on Closed stops the runtime from holding this window and queueing
            // refreshes for it after it is gone.
            Closed += delegate { runtime.Changed -= changed; };
            // With no client, recover is the only action shown, so focus goes there; otherwise it
            // goes to the key box.
            Loaded += delegate { (runtime.Client == null ? (IInputElement)recover : key).Focus(); };
            Refresh();
        }

        /// <summary>
        /// Picks one sentence for the lease state, with any unlisted state falling to the default
        /// text. It then appends a second sentence only for the Offline, Rejected, RateLimited and
        /// ProtocolError contact states. Each part is translated on its own, so a valid lease
        /// reached offline reads as the valid sentence plus the offline one.
        /// </summary>
        internal static string Describe(ClientStatus status)
        {
            string text;
            switch (status.Lease)
            {
                case LeaseState.Valid: text = "Лицензия активирована на этом компьютере."; break;
                case LeaseState.NotActivated: text = "Введите ключ из письма. Для первой активации нужен интернет."; break;
                case LeaseState.Pending: text = "Ключ сохранён. Для завершения активации нужна успешная проверка через интернет."; break;
                case LeaseState.TimeExpired: text = "Подключитесь к интернету и нажмите «Проверить», чтобы подтвердить лицензию."; break;
                case LeaseState.ClockInvalid: text = "Проверьте дату и время компьютера, затем повторите проверку лицензии."; break;
                case LeaseState.HardwareChanged: text = "Активация принадлежит другому устройству. Активируйте этот ПК или обратитесь в поддержку."; break;
                case LeaseState.DeviceDisconnected: text = "Этот ПК отключён в кабинете. Чтобы подключить его снова, нажмите «Активировать»."; break;
                default: text = "Сохранённая активация не прошла проверку. Повторите проверку или обратитесь в поддержку."; break;
            }
            string contact = status.Contact == ContactState.Offline ? " Не удалось связаться с сервером."
                : status.Contact == ContactState.Rejected ? " Сервер отклонил запрос. Проверьте ключ и количество подключённых устройств."
                : status.Contact == ContactState.RateLimited ? " Слишком много запросов. Повторите позже."
                : status.Contact == ContactState.ProtocolError ? " Не удалось проверить ответ сервера. Попробуйте позже." : null;
            return AppLanguage.T(text) + (contact == null ? "" : AppLanguage.T(contact));
        }

        /// <summary>
        /// Free seats from the signed lease, or null when the lease carries none (callers fall back
        /// to Describe).
        /// </summary>
        internal static string SeatSummary(ClientStatus status)
        {
            if (status == null || status.Lease != LeaseState.Valid || status.SeatsUsed == null || status.SeatsTotal == null) return null;
            // Free seats are total minus used: with 3 total and 1 used, the text is Describe's
            // sentence, then 2 of 3, then the check time on a third line.
            return Describe(status) + "\n" + AppLanguage.T("Свободно мест: ") + (status.SeatsTotal.Value - status.SeatsUsed.Value) + AppLanguage.T(" из ") + status.SeatsTotal.Value
                + "\n" + AppLanguage.T("Данные на момент проверки: ") + Date(status.SeatsCheckedAt);
        }

        /// <summary>
        /// Converts Unix seconds to the machine's local time in the current culture's short date
        /// and time pattern.
        /// </summary>
        private static string Date(long seconds) { return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString("g"); }

        private void Refresh()
        {
            var client = runtime.Client;
            var status = runtime.Status;
            // The status line has three exclusive cases: unreadable storage, activation not
            // required, or the seat summary, which falls back to Describe when the lease carries
            // no seat data.
            if (client == null) state.Text = AppLanguage.T("Не удалось прочитать сохранённую активацию. Введите ключ повторно после восстановления. Оформление приложения сохранится.");
            else if (!runtime.Required) state.Text = AppLanguage.T("Активация не требуется.");
            else state.Text = SeatSummary(status) ?? Describe(status);
            bool valid = client != null && status.Lease == LeaseState.Valid;
            // Key entry and activate show only when a client exists and the lease is not Valid.
            // Recover shows only without a client, check only once a key is saved, and deactivate
            // only for a valid lease. The device row shows only for a valid lease whose status
            // enables device management.
            keyPanel.Visibility = client != null && !valid ? Visibility.Visible : Visibility.Collapsed;
            activate.Visibility = keyPanel.Visibility;
            recover.Visibility = client == null ? Visibility.Visible : Visibility.Collapsed;
            check.Visibility = client != null && client.HasSavedLicenseKey ? Visibility.Visible : Visibility.Collapsed;
            deactivate.Visibility = valid ? Visibility.Visible : Visibility.Collapsed;
            devicePanel.Visibility = valid && status.DeviceManagement ? Visibility.Visible : Visibility.Collapsed;
            if (devicePanel.Visibility == Visibility.Visible)
            {
                deviceTitle.Text = status.DeviceName == null ? AppLanguage.T("Дайте имя этому компьютеру")
                    : AppLanguage.T("Этот ПК") + ": " + status.DeviceName + (status.DeviceCode == null ? "" : " · " + status.DeviceCode);
                rename.Content = AppLanguage.T(status.DeviceName == null && required ? "Сохранить и продолжить" : "Изменить имя");
                // The box is not overwritten while it has keyboard focus, so a refresh arriving
                // mid-typing keeps what the user is entering.
                if (!deviceName.IsKeyboardFocused) deviceName.Text = status.DeviceName ?? "";
            }
            foreach (var button in new[] { activate, check, deactivate, recover, rename }) button.IsEnabled = !busy;
            key.IsEnabled = deviceName.IsEnabled = !busy;
        }

        /// <summary>
        /// Runs one licence action with the buttons locked. A failure the client reports through
        /// its status shows in Describe; anything thrown ends in the general message.
        /// </summary>
        private async void Run(Func<Task> work)
        {
            // A second click during an action is a no-op here, and busy is cleared in finally
            // whatever the work does.
            if (busy) return;
            busy = true;
            string checking = message.Text = AppLanguage.T("Проверяем лицензию…");
            Refresh();
            // The progress text is cleared only if it is unchanged, so a message the work set
            // itself, such as the deactivation result, stays visible.
            try { await work(); if (message.Text == checking) message.Text = ""; }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                // ArgumentException gets the message about entering the whole key;
                // OutOfMemoryException is not caught at all.
                message.Text = AppLanguage.T(error is ArgumentException ? "Проверьте ключ из письма и введите его целиком."
                    : "Не удалось завершить действие. Проверьте ключ и повторите попытку. Если ошибка повторится, обратитесь в поддержку.");
            }
            finally { busy = false; if (IsLoaded) Refresh(); }
        }

        private void Activate()
        {
            // Leading and trailing spaces from a pasted key are dropped before the client sees it.
            string value = key.Text.Trim();
            Run(async () => {
                // runtime.Client is set here because activate is only shown when a client exists.
                var status = await runtime.Client.ActivateAsync(value);
                // A lease that is not Valid leaves the key in the box so it can be corrected and
                // retried.
                if (status.Lease != LeaseState.Valid) return;
                key.Clear();
                // A first start continues as soon as access is granted, unless this PC still needs a name.
                if (required && runtime.HasAccess && !(status.DeviceManagement && status.DeviceName == null)) Close();
            });
        }

        private void Deactivate()
        {
            if (RendanoMessageBox.Show(this, AppLanguage.T("Отключить лицензию на этом компьютере? Оформление сохранится. После отключения вы увидите, когда можно будет подключить другое устройство."),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes) return;
            Run(async () => {
                var result = await runtime.Client.DeactivateAsync();
                // Released means the seat is free now. Otherwise the text shows SeatAvailableAt as
                // a local date when it is positive, or falls back to the server-check wording.
                message.Text = result.Released ? AppLanguage.T("Устройство отключено. Место свободно.")
                    : AppLanguage.T("Устройство отключено. Место освобождается после ") + (result.SeatAvailableAt > 0 ? Date(result.SeatAvailableAt) : AppLanguage.T("проверки на сервере")) + ".";
            });
        }

        private void NameDevice()
        {
            // A name the client normalizes to null shows a message and never enters Run, so busy
            // is untouched.
            string name = ClientService.NormalizeDeviceName(deviceName.Text);
            if (name == null) { message.Text = AppLanguage.T("Введите имя компьютера от 1 до 64 символов в одну строку."); return; }
            Run(async () => {
                // A false result gets the network message; an exception still ends in Run's
                // general message.
                if (!await runtime.Client.NameDeviceAsync(name)) message.Text = AppLanguage.T("Не удалось сохранить имя. Проверьте интернет и повторите попытку.");
                else if (required && runtime.HasAccess) Close();
            });
        }

        private void Recover()
        {
            // Recovery runs synchronously outside Run, so busy is not set. Success clears any old
            // message, and the Refresh afterwards shows key entry if a client now exists.
            try { runtime.RecoverStorage(); message.Text = ""; }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                message.Text = AppLanguage.T("Не удалось восстановить активацию. Закройте другой экземпляр приложения или обратитесь в поддержку.");
            }
            Refresh();
        }

        private static TextBlock Line(Brush brush, string text = null)
        {
            // Text is translated only when given, and a null brush keeps the inherited foreground.
            var line = new TextBlock { Text = text == null ? null : AppLanguage.T(text), TextWrapping = TextWrapping.Wrap };
            if (brush != null) line.Foreground = brush;
            return line;
        }

        private static Button MakeButton(string label, bool main)
        {
            // The right and bottom margins space buttons inside the wrapping action row; main
            // buttons get the accent fill with white text.
            var button = new Button { Content = AppLanguage.T(label), MinWidth = 96, Margin = new Thickness(0, 0, 8, 8) };
            if (main) { button.Background = EditorTheme.Accent; button.BorderBrush = EditorTheme.Accent; button.Foreground = Brushes.White; }
            return button;
        }
    }
}
