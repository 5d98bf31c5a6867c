/*
 * Drives a market account through a borderless WPF window: three-step registration (email, emailed
 * six-digit code, then nickname and password), sign-in, password reset, a profile view with local
 * and market counters and a single nickname change, and a paged list of hidden authors. ShowStep
 * clears stepBody and rebuilds it for one MarketProfileStep. Every action button sends its async
 * work through Execute, which blocks overlapping actions with the busy flag, turns exceptions into
 * a status message via ShowFailure and then empties the password fields. RefreshProfile and
 * RefreshBlacklist fetch from MarketAccountClient and re-render, and viewGeneration lets a late
 * profile reply notice that the view has since changed. The window runs as its own dialog or hands
 * its body to a host through EmbedContent, and DisposeView must run to clear secrets and unhook
 * the client event and the status watcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace DesktopFir {
	internal sealed class MarketAccountWindow : Window
	{
		/// <summary>
		/// Russian text of the one-time rename warning; RenameWarning returns it when the app is
		/// not in English, for both the confirmation box and the notice under the nickname box.
		/// </summary>
		private const string NicknameWarning = "Хорошо обдумайте новый ник: изменить его можно только один раз. " +
			"После сохранения повторная смена будет недоступна.";

		private readonly MarketAccountClient client;
		private readonly MarketProfileStatistics statistics;
		private readonly Action onGoToMarket;
		private readonly TextBox email = new TextBox { MinHeight = 34, MaxLength = 100 };
		/// <summary>
		/// MaxLength only caps typing here; the real nickname rule is checked by ValidNickname
		/// before registering.
		/// </summary>
		private readonly TextBox nick = new TextBox { MinHeight = 34, MaxLength = 96 };
		/// <summary>
		/// Six characters matches ValidCode's exact six digits; the PreviewTextInput filter in the
		/// constructor also rejects typed non-digits.
		/// </summary>
		private readonly TextBox code = new TextBox { MinHeight = 34, MaxLength = 6 };
		private readonly MarketPasswordField password = new MarketPasswordField();
		private readonly MarketPasswordField repeatPassword = new MarketPasswordField();
		/// <summary>
		/// Its Visibility follows its Text through statusVisibilityChanged, so setting empty text
		/// collapses it and any other text shows it.
		/// </summary>
		private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
		/// <summary>
		/// Holds stepBody followed by status; this is the element EmbedContent gives to a host.
		/// </summary>
		private readonly StackPanel body = new StackPanel { Margin = new Thickness(20, 8, 20, 20) };
		/// <summary>
		/// Cleared and refilled by every ShowStep, while status and the shared input boxes keep
		/// their values across steps.
		/// </summary>
		private readonly StackPanel stepBody = new StackPanel();
		private MarketProfileStep step;
		/// <summary>
		/// Rows gathered over all loaded pages, kept unique by Id in RefreshBlacklist.
		/// </summary>
		private readonly List<MarketBlacklistEntry> blacklistRows = new List<MarketBlacklistEntry>();
		/// <summary>
		/// Paging cursor for the next blacklist request; empty means no further page and hides the
		/// "Load more" button.
		/// </summary>
		private string blacklistAfter = "";
		/// <summary>
		/// Tells "not fetched yet" apart from "fetched and empty", so the empty-list message
		/// appears only after a load.
		/// </summary>
		private bool blacklistLoaded;
		/// <summary>
		/// True while Execute runs an action; further clicks are dropped and OnSessionChanged
		/// ignores events, because the running action re-renders the view itself.
		/// </summary>
		private bool busy;
		/// <summary>
		/// Set once by DisposeView; code that resumes after an await checks it before touching
		/// controls.
		/// </summary>
		private bool closed;
		private bool embedded;
		private EventHandler statusVisibilityChanged;
		private readonly DependencyPropertyDescriptor statusDescriptor =
			DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
		/// <summary>
		/// Bumped by every ShowStep. For example, RefreshProfile captures 7, the user opens the
		/// hidden-authors list (now 8), and the late profile reply is dropped because 7 differs
		/// from 8.
		/// </summary>
		private int viewGeneration;
		/// <summary>
		/// These references point into the controls of the latest BuildProfileView and are replaced
		/// on each rebuild; the nickname pair stays null until the profile view is first built.
		/// </summary>
		private TextBlock profileEmailText;
		private TextBlock profilePublishedText;
		private TextBlock profileHeartsText;
		private Button saveNicknameButton;
		private TextBlock nicknameNotice;

		/// <summary>
		/// Runs at most once thanks to closed, both from the Closed event and from DisposeEmbedded.
		/// Unhooking SessionChanged stops the client from calling into this window after it is
		/// gone, and RemoveValueChanged releases the watcher registered in the constructor.
		/// </summary>
		private void DisposeView()
		{
			if (closed) return;
			closed = true;
			// A permanently closed modal window must not retain credentials.
			ClearSecrets();
			code.Clear();
			client.SessionChanged -= OnSessionChanged;
			if (statusVisibilityChanged != null)
				statusDescriptor.RemoveValueChanged(status, statusVisibilityChanged);
		}

		/// <summary>
		/// Close raises Closed, which calls DisposeView again; that second call returns at once
		/// because closed is already set.
		/// </summary>
		internal void DisposeEmbedded()
		{
			DisposeView();
			Close();
		}

		/// <summary>
		/// A WPF element can have only one logical parent, so body is first removed from the
		/// ScrollViewer (or an earlier host) that holds it. The embedded flag stops GoToMarket from
		/// setting DialogResult on a window that is not shown.
		/// </summary>
		internal UIElement EmbedContent()
		{
			embedded = true;
			if (LogicalTreeHelper.GetParent(body) is ContentControl oldParent)
				oldParent.Content = null;
			body.Margin = new Thickness(20);
			return body;
		}

		/// <summary>
		/// Runs the profile refresh through Execute, so it does nothing while another action is
		/// running or after disposal.
		/// </summary>
		internal async void ActivateEmbedded()
		{
			await Execute(RefreshProfile);
		}

		internal MarketProfileStep CurrentStep { get { return step; } }

		internal string CompletionActionText { get; set; }

		internal Action<string> ErrorNotification { get; set; }

		/// <summary>
		/// Uses statistics built from an empty entry list and no market callback, so the Success
		/// and profile "go to market" buttons only close the dialog.
		/// </summary>
		internal MarketAccountWindow(Window owner, MarketAccountClient client)
			: this(owner, client, MarketProfileStatistics.FromEntries(new TreeLibrary.Entry[0]),
				null) { }

		internal MarketAccountWindow(MarketAccountClient client,
			MarketProfileStatistics statistics, Action onGoToMarket)
			: this(null, client, statistics, onGoToMarket) { }

		internal MarketAccountWindow(Window owner, MarketAccountClient client,
			MarketProfileStatistics statistics, Action onGoToMarket)
		{
			if (client == null) throw new ArgumentNullException(nameof(client));
			this.client = client;
			// A null statistics argument falls back to counts from an empty entry list, so the
			// in-app card never dereferences null.
			this.statistics = statistics ?? MarketProfileStatistics.FromEntries(new TreeLibrary.Entry[0]);
			this.onGoToMarket = onGoToMarket;
			Title = L("Профиль", "Profile");
			Width = 440;
			SizeToContent = SizeToContent.Height;
			MinWidth = 380;
			MinHeight = 0;
			// At least 430 pixels, otherwise the work area minus 30; a 1040-pixel work area gives
			// 1010, a 400-pixel one gives 430.
			MaxHeight = Math.Max(430, SystemParameters.WorkArea.Height - 30);
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.CanResize;
			// With no system caption (CaptionHeight 0), the custom title row below does the
			// dragging, while the 6-pixel resize border keeps edge resizing.
			WindowChrome.SetWindowChrome(this, new WindowChrome {
				CaptionHeight = 0,
				ResizeBorderThickness = new Thickness(6),
				UseAeroCaptionButtons = false,
				GlassFrameThickness = new Thickness(0),
				CornerRadius = new CornerRadius(14)
			});
			// A hidden owner is not used; the window then centers on the screen instead.
			if (owner != null && owner.IsVisible) {
				Owner = owner;
				WindowStartupLocation = WindowStartupLocation.CenterOwner;
			} else {
				WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}
			FontFamily = new FontFamily("Segoe UI");
			FontSize = 13;
			Background = AppTheme.Brush("Background");
			Foreground = AppTheme.Brush("Foreground");
			Resources.MergedDictionaries.Add(EditorTheme.Create());
			status.Foreground = AppTheme.Brush("Secondary");
			statusVisibilityChanged = delegate {
				status.Visibility = string.IsNullOrEmpty(status.Text) ? Visibility.Collapsed : Visibility.Visible;
			};
			statusDescriptor.AddValueChanged(status, statusVisibilityChanged);
			var root = new DockPanel();
			var title = new DockPanel { Margin = new Thickness(20, 28, 8, 0) };
			// The close button and Escape both go through Close, so the Closed handler disposes
			// the view on either path.
			var close = new Button { Content = "×", Width = 34, Height = 34, MinHeight = 0, Padding = new Thickness(0),
				Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, FontSize = 20,
				Foreground = AppTheme.Brush("Secondary") };
			close.Click += delegate { Close(); };
			DockPanel.SetDock(close, Dock.Right); title.Children.Add(close);
			title.Children.Add(new TextBlock { Text = Title, FontWeight = FontWeights.SemiBold,
				VerticalAlignment = VerticalAlignment.Center });
			title.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
				if (e.LeftButton == MouseButtonState.Pressed) {
					// DragMove throws InvalidOperationException when the left button is no longer
					// down at call time; that case is ignored.
					try { DragMove(); } catch (InvalidOperationException) { }
				}
			};
			DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
			body.Children.Add(stepBody);
			body.Children.Add(status);
			root.Children.Add(new ScrollViewer { Content = body,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
			Content = new Border { Child = root, BorderBrush = AppTheme.Brush("Border"),
				BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
				Background = AppTheme.Brush("Background") };
			PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
				if (e.Key == Key.Escape) { e.Handled = true; Close(); }
			};
			// Calls Hide on both password fields whenever the window loses activation.
			Deactivated += delegate {
				password.Hide();
				repeatPassword.Hide();
			};
			// Typed text that is not all digits is rejected; RequireCode still validates the final
			// value before any request.
			code.PreviewTextInput += delegate(object sender, TextCompositionEventArgs e) {
				e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
			};
			client.SessionChanged += OnSessionChanged;
			Closed += delegate { DisposeView(); };
			// A signed-in user first sees the profile layout with placeholders; the data is
			// fetched once the window has loaded. Embedded hosts get the same fetch through
			// ActivateEmbedded.
			ShowStep(client.LoggedIn ? MarketProfileStep.Profile : MarketProfileStep.Email);
			if (client.LoggedIn)
				Loaded += async delegate { await RefreshProfile(); };
		}

		/// <summary>
		/// Reads the language on every call, so text follows the setting at the moment a step is
		/// built.
		/// </summary>
		private static string L(string russian, string english)
		{
			return AppLanguage.IsEnglish ? english : russian;
		}

		/// <summary>
		/// RequireEmail throws before any request, so Execute reports a bad address without
		/// contacting the server. The closed check matters because the window may have been closed
		/// during the await.
		/// </summary>
		private async Task RequestCode()
		{
			RequireEmail();
			await client.RequestRegistrationCode(email.Text.Trim());
			if (closed) return;
			code.Clear();
			ShowStep(MarketProfileStep.Code);
			status.Text = L("Если адрес доступен для регистрации, на него придёт код. Проверьте входящие и папку «Спам».",
				"If this email can be registered, a code will arrive. Check your inbox and spam folder.");
		}

		// Secrets should not remain in live controls after a step/session change.
		private void ClearSecrets()
		{
			password.Clear();
			repeatPassword.Clear();
		}

		/// <summary>
		/// The validators are static wrappers so other code can check input with the same rules the
		/// window enforces.
		/// </summary>
		internal static bool ValidEmail(string value)
		{
			return MarketAccountClient.ValidEmail(value);
		}

		internal static bool ValidCode(string value)
		{
			// Exactly six ASCII digits with nothing else: "012345" passes, while "12345" or
			// "123456" followed by a newline fail, since \z, unlike $, does not allow a trailing
			// newline.
			return value != null && Regex.IsMatch(value, @"\A[0-9]{6}\z", RegexOptions.CultureInvariant);
		}

		internal static bool ValidNickname(string value)
		{
			return MarketAccountClient.ValidNickname(value);
		}

		internal static bool ValidPasswordPair(string first, string second)
		{
			// A null issue from PasswordIssue means the pair is acceptable; any other value is an
			// error code.
			return MarketAccountError.PasswordIssue(first, second) == null;
		}

		/// <summary>
		/// The Require helpers throw MarketServiceException with status 0, so local validation
		/// failures reach ShowFailure the same way server errors do.
		/// </summary>
		private void RequireEmail()
		{
			if (!ValidEmail(email.Text.Trim()))
				throw new MarketServiceException("invalid_email", 0);
		}

		private void RequireCode()
		{
			if (!ValidCode(code.Text))
				throw new MarketServiceException("invalid_code_format", 0);
		}

		private void RequirePasswordPair()
		{
			string issue = MarketAccountError.PasswordIssue(password.Password, repeatPassword.Password);
			if (issue != null) throw new MarketServiceException(issue, 0);
		}

		/// <summary>
		/// The step is passed to Describe so one error code can be worded per step.
		/// ErrorNotification fires only on the signed-out steps; errors on the profile, blacklist
		/// and success views appear in status alone.
		/// </summary>
		private void ShowFailure(string reason, int httpStatus = 0)
		{
			if (closed) return;
			string message = MarketAccountError.Describe(reason, step, httpStatus);
			status.Text = message;
			if (ErrorNotification != null &&
				(step == MarketProfileStep.Email || step == MarketProfileStep.Code ||
				step == MarketProfileStep.Details || step == MarketProfileStep.Reset ||
				step == MarketProfileStep.Login))
				ErrorNotification(message);
		}

		private void Heading(string text, string detail)
		{
			stepBody.Children.Add(new TextBlock { Text = text, FontSize = 22, FontWeight = FontWeights.SemiBold,
				TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
			if (!string.IsNullOrEmpty(detail))
				stepBody.Children.Add(new TextBlock { Text = detail, Foreground = AppTheme.Brush("Secondary"),
					TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
		}

		/// <summary>
		/// Password fields also receive the label through SetLabel.
		/// </summary>
		private void Field(string label, FrameworkElement control)
		{
			stepBody.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 16, 0, 4) });
			var secret = control as MarketPasswordField;
			if (secret != null) secret.SetLabel(label);
			stepBody.Children.Add(control);
		}

		/// <summary>
		/// Each action button routes its work through Execute, which supplies the busy guard, the
		/// error handling and the clearing of secrets.
		/// </summary>
		private void AddAction(string label, Func<Task> action, bool primary = false)
		{
			var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 16, 0, 0), Width = 230, MinWidth = 230, MinHeight = 34 };
			if (primary) {
				button.Background = AppTheme.Brush("Accent");
				button.Foreground = Brushes.White;
				button.BorderBrush = AppTheme.Brush("Accent");
			}
			button.Click += async delegate { await Execute(action); };
			stepBody.Children.Add(button);
		}

		/// <summary>
		/// Pure navigation with no network call: it empties the password fields, the code and
		/// status before showing the destination. The email text is kept, so it carries over
		/// between sign-in, reset and registration.
		/// </summary>
		private void Switch(string label, MarketProfileStep destination)
		{
			var button = new Button { Content = label, Width = 230, MinWidth = 230,
				HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
			button.Click += delegate {
				ClearSecrets();
				code.Clear();
				status.Text = "";
				ShowStep(destination);
			};
			stepBody.Children.Add(button);
		}

		private void ShowStep(MarketProfileStep next)
		{
			// Step-specific sizing must not leak between different UI states.
			ClearValue(FrameworkElement.HeightProperty);
			SizeToContent = SizeToContent.Height;
			viewGeneration++;
			step = next;
			stepBody.Children.Clear();
			// Leftover text stays in status but is hidden; it shows again only when Text next
			// changes, since the watcher reacts to changes alone.
			status.Visibility = Visibility.Collapsed;
			// While the client reports a registration problem, its description replaces the
			// registration form. "Check again" just re-runs ShowStep, which shows the form only if
			// RegistrationProblem has become null meanwhile.
			if (next == MarketProfileStep.Email && client.RegistrationProblem != null) {
				Heading(L("Создать профиль", "Create a profile"), "");
				stepBody.Children.Add(new TextBlock {
					Text = MarketAccountError.Describe(client.RegistrationProblem, MarketProfileStep.Email, 0),
					TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
				AddAction(L("Проверить ещё раз", "Check again"), delegate {
					ShowStep(MarketProfileStep.Email);
					return Task.FromResult(0);
				}, true);
				Switch(L("Уже есть профиль? Войти", "Already registered? Sign in"), MarketProfileStep.Login);
				if (onGoToMarket != null)
					AddAction(L("Открыть каталог", "Browse the catalog"), delegate {
						onGoToMarket();
						return Task.FromResult(0);
					});
				return;
			}
			if (next == MarketProfileStep.Email) {
				Heading(L("Создать профиль", "Create a profile"),
					L("Шаг 1 из 3 · Почту видите только вы", "Step 1 of 3 · Your email stays private"));
				Field(L("Электронная почта", "Email"), email);
				AddAction(L("Получить код", "Get a code"), RequestCode, true);
				Switch(L("Уже есть профиль? Войти", "Already registered? Sign in"), MarketProfileStep.Login);
			} else if (next == MarketProfileStep.Code) {
				// The heading shows the email as typed, while requests send the trimmed value.
				Heading(L("Подтвердить почту", "Verify your email"),
					L("Шаг 2 из 3 · Код для ", "Step 2 of 3 · Code for ") + email.Text);
				Field(L("Код из 6 цифр", "Six-digit code"), code);
				// After the code is accepted it is cleared and the Details step opens; status is
				// emptied after ShowStep so "Working..." does not stay.
				AddAction(L("Подтвердить код", "Verify code"), async delegate {
					RequireCode();
					await client.VerifyRegistrationCode(email.Text.Trim(), code.Text);
					if (closed) return;
					code.Clear();
					ShowStep(MarketProfileStep.Details);
					status.Text = "";
				}, true);
				AddAction(L("Отправить код снова", "Send code again"), RequestCode);
				Switch(L("Изменить почту", "Change email"), MarketProfileStep.Email);
			} else if (next == MarketProfileStep.Details) {
				Heading(L("Осталось представиться", "Introduce yourself"),
					L("Шаг 3 из 3 · Ник и пароль", "Step 3 of 3 · Nickname and password"));
				// The nick box is shared with the profile view, which may have disabled it, so it
				// is re-enabled for registration.
				nick.IsEnabled = true;
				Field(L("Ник · от 3 до 24 символов", "Nickname · 3–24 characters"), nick);
				Field(L("Пароль · от 12 символов", "Password · at least 12 characters"), password);
				Field(L("Повторите пароль", "Repeat password"), repeatPassword);
				stepBody.Children.Add(MarketRules.Notice(true));
				AddAction(L("Зарегистрироваться", "Register"), async delegate {
					if (!ValidNickname(nick.Text))
						throw new MarketServiceException("invalid_nickname", 0);
					RequirePasswordPair();
					await client.CompleteRegistration(nick.Text, password.Password);
					ShowStep(MarketProfileStep.Success);
					status.Text = "";
				}, true);
				Switch(L("Начать заново", "Start again"), MarketProfileStep.Email);
			} else if (next == MarketProfileStep.Login) {
				Heading(L("Войти в профиль", "Sign in"), "");
				Field(L("Электронная почта", "Email"), email);
				Field(L("Пароль", "Password"), password);
				// Passwords shorter than 12 characters are rejected locally as invalid_login. The
				// profile load runs inside the same Execute, so its failures are caught there and
				// busy stays set until both finish.
				AddAction(L("Войти", "Sign in"), async delegate {
					RequireEmail();
					if (password.Password.Length < 12) throw new MarketServiceException("invalid_login", 0);
					await client.Login(email.Text.Trim(), password.Password);
					await RefreshProfile();
				}, true);
				Switch(L("Забыли пароль?", "Forgot password?"), MarketProfileStep.Reset);
				Switch(L("Создать профиль", "Create a profile"), MarketProfileStep.Email);
			} else if (next == MarketProfileStep.Reset) {
				Heading(L("Восстановить доступ", "Recover access"),
					L("Получите код на почту и задайте новый пароль.", "Get an email code and set a new password."));
				Field(L("Электронная почта", "Email"), email);
				// Sending the code leaves the Reset step in place, so code and new password are
				// entered on the same page.
				AddAction(L("Получить код", "Get a code"), async delegate {
					RequireEmail();
					await client.ResetRequest(email.Text.Trim());
					status.Text = L("Если на этой почте есть аккаунт, мы отправили код восстановления. Проверьте входящие и папку «Спам».",
					"If this email has an account, we sent a recovery code. Check your inbox and spam folder.");
				});
				Field(L("Код из письма", "Email code"), code);
				Field(L("Новый пароль · от 12 символов", "New password · at least 12 characters"), password);
				Field(L("Повторите пароль", "Repeat password"), repeatPassword);
				// Email, code and password pair are all checked locally before ResetConfirm; on
				// success the user is sent to sign in with a confirmation message.
				AddAction(L("Сохранить пароль", "Save password"), async delegate {
					RequireEmail();
					RequireCode();
					RequirePasswordPair();
					await client.ResetConfirm(email.Text.Trim(), code.Text, password.Password);
					ShowStep(MarketProfileStep.Login);
					status.Text = L("Пароль изменён. Войдите с новым паролем.",
						"Password changed. Sign in with your new password.");
				}, true);
				Switch(L("Вернуться ко входу", "Back to sign in"), MarketProfileStep.Login);
			} else if (next == MarketProfileStep.Blacklist) {
				Heading(L("Чёрный список", "Hidden authors"),
					L("Скрытые авторы и их публикации на вашем рынке.", "Authors and publications hidden from your market."));
				if (blacklistLoaded && blacklistRows.Count == 0)
					stepBody.Children.Add(new TextBlock { Text = L("В чёрном списке пока никого нет.", "Your list is empty."),
						TextWrapping = TextWrapping.Wrap, Foreground = AppTheme.Brush("Secondary"),
						Margin = new Thickness(0, 8, 0, 8) });
				// Each row's restore runs its own Execute, then reloads the list from the first
				// page so the restored author disappears.
				foreach (MarketBlacklistEntry entry in blacklistRows) {
					var current = entry;
					stepBody.Children.Add(CreateBlacklistRow(current, async delegate { await Execute(async delegate {
						await client.SetBlacklist(current.Id, false);
						await RefreshBlacklist(false);
					}); }));
				}
				// Shown only while the server has returned a cursor for a further page.
				if (!string.IsNullOrEmpty(blacklistAfter))
					AddAction(L("Загрузить ещё", "Load more"), delegate { return RefreshBlacklist(true); });
				AddAction(L("Вернуться в профиль", "Back to profile"), RefreshProfile);
			} else if (next == MarketProfileStep.Success) {
				Heading(L("Поздравляем!", "Congratulations!"),
					L("Теперь вы можете делиться своими шедеврами на ёлочном рынке!",
						"You can now share your masterpieces at the tree market!"));
				// CompletionActionText, when a host sets it, replaces the default button text here
				// and on the profile view.
				AddAction(CompletionActionText ?? L("На рынок", "Go to the market"), delegate {
					GoToMarket();
					return Task.FromResult(0);
				}, true);
				AddAction(L("Открыть профиль", "Open profile"), RefreshProfile);
			} else {
				BuildProfileView();
				status.Text = L("Загружаем данные профиля...", "Loading profile data...");
			}
		}

		private void Metric(string label, string value)
		{
			var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
			panel.Children.Add(new TextBlock { Text = label, Foreground = AppTheme.Brush("Secondary"), TextWrapping = TextWrapping.Wrap });
			panel.Children.Add(new TextBlock { Text = value ?? "", FontSize = 16, TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 3, 0, 0) });
			stepBody.Children.Add(panel);
		}

		/// <summary>
		/// Shows the profile layout first, then fills it from client.Profile() only if the window,
		/// step and generation are still the same. Only IO, web, invalid-operation and argument
		/// errors are handled here; any other exception is rethrown to Execute or the caller. On a
		/// handled failure the market counters become dashes, while the email keeps client.Email.
		/// </summary>
		private async Task RefreshProfile()
		{
			if (!client.LoggedIn) {
				ShowStep(MarketProfileStep.Email);
				return;
			}
			ShowStep(MarketProfileStep.Profile);
			int generation = viewGeneration;
			try {
				MarketAccountProfile detail = await client.Profile();
				if (closed || step != MarketProfileStep.Profile || generation != viewGeneration)
					return;
				profileEmailText.Text = detail.Email;
				profilePublishedText.Text = detail.TreesPublished.ToString(CultureInfo.CurrentCulture);
				profileHeartsText.Text = detail.HeartsReceived.ToString(CultureInfo.CurrentCulture);
				status.Text = "";
				SetNicknameAvailability(detail.CanChangeNickname);
			} catch (Exception ex) {
				if (!(ex is IOException) && !(ex is WebException) &&
					!(ex is InvalidOperationException) && !(ex is ArgumentException))
					throw;
				if (closed || step != MarketProfileStep.Profile || generation != viewGeneration)
					return;
				// If the failure also ended the session, the user is asked to sign in again
				// instead of seeing stale counters.
				if (!client.LoggedIn) {
					ShowStep(MarketProfileStep.Login);
					status.Text = L("Войдите в профиль ещё раз.", "Please sign in again.");
					return;
				}
				profilePublishedText.Text = profileHeartsText.Text = "—";
				status.Text = L("Данные рынка недоступны. Счётчики публикаций и сердечек не получены.",
					"Market data is unavailable. Publication and heart counts could not be loaded.");
			}
		}

		/// <summary>
		/// With more false the list is reset and a loading view is shown before the first page is
		/// requested; with more true the saved cursor is sent and new rows are appended. Exceptions
		/// are not caught here, so they reach Execute.
		/// </summary>
		private async Task RefreshBlacklist(bool more)
		{
			if (!client.LoggedIn) {
				ShowStep(MarketProfileStep.Login);
				return;
			}
			if (!more) {
				blacklistRows.Clear();
				blacklistAfter = "";
				blacklistLoaded = false;
				ShowStep(MarketProfileStep.Blacklist);
				status.Text = L("Загружаем чёрный список...", "Loading hidden authors...");
			}
			MarketBlacklistPage page = await client.Blacklist(more ? blacklistAfter : "");
			if (closed) return;
			foreach (MarketBlacklistEntry entry in page.Items) {
				// Skips rows whose Id is already listed, so overlapping pages do not show an
				// author twice.
				if (!blacklistRows.Exists(delegate(MarketBlacklistEntry row) {
					return row.Id == entry.Id;
				})) blacklistRows.Add(entry);
			}
			// A null cursor becomes empty, which ends paging.
			blacklistAfter = page.Next ?? "";
			blacklistLoaded = true;
			ShowStep(MarketProfileStep.Blacklist);
			status.Text = "";
		}

		/// <summary>
		/// Static so other views can build the same row; an empty author shows as anonymous, and a
		/// null restore leaves the button inert.
		/// </summary>
		internal static FrameworkElement CreateBlacklistRow(MarketBlacklistEntry entry, Action restore)
		{
			var panel = new StackPanel();
			panel.Children.Add(new TextBlock {
				Text = string.IsNullOrEmpty(entry.Author) ? L("Анонимно", "Anonymous") : entry.Author, FontWeight = FontWeights.SemiBold,
				TextWrapping = TextWrapping.Wrap });
			if (!string.IsNullOrEmpty(entry.Title))
				panel.Children.Add(new TextBlock { Text = entry.Title, Foreground = AppTheme.Brush("Secondary"),
					TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
			var button = new Button { Content = L("Показать автора снова", "Show author again"), HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 8, 0, 0) };
			button.Click += delegate { if (restore != null) restore(); };
			panel.Children.Add(button);
			return new Border { Child = panel, Background = AppTheme.Brush("Surface"),
				BorderBrush = AppTheme.Brush("Border"), BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(14), Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 0) };
		}

		private async Task Execute(Func<Task> work)
		{
			// A click while busy or after disposal is ignored rather than queued.
			if (busy || closed) return;
			busy = true;
			// Disabling body blocks every button, including navigation, until the action ends.
			body.IsEnabled = false;
			status.Text = L("Выполняется...", "Working...");
			try {
				await work();
			} catch (MarketServiceException ex) {
				// A sign_in error on the blacklist first switches to the Login step, so the
				// message is worded for sign-in and also reaches ErrorNotification.
				if (!closed && ex.Code == "sign_in" && step == MarketProfileStep.Blacklist)
					ShowStep(MarketProfileStep.Login);
				ShowFailure(ex.Code, ex.HttpStatus);
			} catch (WebException) {
				ShowFailure("transport");
			} catch (IOException) {
				ShowFailure("transport");
			} catch (ArgumentException) {
				// An argument error during Details is reported as invalid_ticket; on other steps
				// it is a rejected request.
				ShowFailure(step == MarketProfileStep.Details ? "invalid_ticket" : "request_rejected");
			} catch (InvalidOperationException) {
				ShowFailure("request_rejected");
			} finally {
				// Runs after success as well as failure, so every action leaves both password
				// fields empty, and a failed sign-in needs the password typed again.
				ClearSecrets();
				busy = false;
				if (!closed) body.IsEnabled = true;
			}
		}

		private void GoToMarket()
		{
			// The callback is read before the window closes. Setting DialogResult closes a dialog
			// and throws InvalidOperationException when the window was not shown with ShowDialog,
			// in which case Close is used instead.
			Action next = onGoToMarket;
			if (!embedded) {
				try { DialogResult = true; }
				catch (InvalidOperationException) { Close(); }
			}
			if (next != null) next();
		}

		/// <summary>
		/// The event may be raised off the UI thread, so the handler re-posts itself to the
		/// dispatcher; the closed and busy checks run again when the posted call arrives.
		/// </summary>
		private void OnSessionChanged()
		{
			if (closed || busy) return;
			if (!Dispatcher.CheckAccess()) {
				Dispatcher.BeginInvoke((Action)OnSessionChanged);
				return;
			}
			if (client.LoggedIn) {
				Execute(RefreshProfile);
			} else {
				ClearSecrets();
				ShowStep(MarketProfileStep.Email);
			}
		}

		private static string RenameWarning {
			get { return AppLanguage.IsEnglish ? "Choose carefully. You can change your nickname only once. " +
				"After this change, you will not be able to change it again." : NicknameWarning; }
		}

		/// <summary>
		/// Called with the server's CanChangeNickname after each profile load. BuildProfileView
		/// starts both controls disabled, so the nickname cannot be edited before the answer
		/// arrives.
		/// </summary>
		private void SetNicknameAvailability(bool allowed)
		{
			nick.IsEnabled = allowed;
			if (saveNicknameButton != null) saveNicknameButton.IsEnabled = allowed;
			if (nicknameNotice != null)
				nicknameNotice.Text = allowed ? RenameWarning :
					L("Вы уже использовали единственную смену ника.", "You have already used your one nickname change.");
		}

		private static TextBlock ProfileValue(string value)
		{
			return new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.SemiBold,
				VerticalAlignment = VerticalAlignment.Center };
		}

		/// <summary>
		/// labels and values are parallel arrays read by the same index, so values must hold at
		/// least as many entries as labels; each row puts the label in a star column and the value
		/// in an auto column.
		/// </summary>
		private static Border ProfileCard(string title, string[] labels, TextBlock[] values)
		{
			var panel = new StackPanel();
			panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0, 0, 0, 8) });
			for (int i = 0; i < labels.Length; i++) {
				var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
				row.ColumnDefinitions.Add(new ColumnDefinition());
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				row.Children.Add(new TextBlock { Text = labels[i], Foreground = AppTheme.Brush("Secondary"),
					FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(0, 0, 8, 0) });
				Grid.SetColumn(values[i], 1);
				row.Children.Add(values[i]);
				panel.Children.Add(row);
			}
			return new Border { Child = panel, Background = AppTheme.Brush("Surface"),
				BorderBrush = AppTheme.Brush("Border"), BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(14), Padding = new Thickness(16) };
		}

		/// <summary>
		/// Link style gives a flat 34-pixel text button underlined on hover; danger changes the
		/// color only together with link.
		/// </summary>
		private Button ProfileAction(string text, Func<Task> action, bool primary = false,
			bool link = false, bool danger = false)
		{
			var button = new Button { Content = text, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
			if (primary) {
				button.Background = AppTheme.Brush("Accent"); button.BorderBrush = AppTheme.Brush("Accent");
				button.Foreground = Brushes.White;
			}
			if (link) {
				var label = new TextBlock { Text = text, FontSize = 12 };
				button.Content = label;
				button.Cursor = Cursors.Hand; button.MinHeight = 34; button.Height = 34; button.Padding = new Thickness(0);
				button.Background = Brushes.Transparent; button.BorderThickness = new Thickness(0);
				button.Foreground = danger ? AppTheme.Brush("Danger") : AppTheme.Brush("Secondary");
				button.MouseEnter += delegate { label.TextDecorations = TextDecorations.Underline; };
				button.MouseLeave += delegate { label.TextDecorations = null; };
			}
			button.Click += async delegate { await Execute(action); };
			return button;
		}

		/// <summary>
		/// Rebuilds the profile controls and the references RefreshProfile writes into. The in-app
		/// card uses the local statistics, while the market counters show "…" until the server
		/// answers.
		/// </summary>
		private void BuildProfileView()
		{
			Heading(client.Nickname ?? L("Мой профиль", "My profile"), "");
			profileEmailText = new TextBlock { Text = client.Email ?? "", Foreground = AppTheme.Brush("Secondary"),
				TextWrapping = TextWrapping.Wrap };
			stepBody.Children.Add(profileEmailText);
			stepBody.Children.Add(new TextBlock { Text = L("Почта видна только вам", "Your email is private"), Foreground = AppTheme.Brush("Secondary"),
				FontSize = 11, Margin = new Thickness(0, 3, 0, 0) });
			var cards = new Grid { Margin = new Thickness(0, 16, 0, 16) };
			cards.ColumnDefinitions.Add(new ColumnDefinition());
			cards.ColumnDefinitions.Add(new ColumnDefinition());
			var inAppLabel = L("В приложении", "In the app");
			var inAppRows = new[] { L("Своих ёлок", "Own trees"), L("Украшений", "Decorations"), L("Гирлянд", "Garlands") };
			var inApp = ProfileCard(inAppLabel, inAppRows,
				new[] { ProfileValue(statistics.Trees.ToString(CultureInfo.CurrentCulture)),
					ProfileValue(statistics.Ornaments.ToString(CultureInfo.CurrentCulture)),
					ProfileValue(statistics.Garlands.ToString(CultureInfo.CurrentCulture)) });
			inApp.Margin = new Thickness(0, 0, 4, 0);
			cards.Children.Add(inApp);
			profilePublishedText = ProfileValue("…");
			profileHeartsText = ProfileValue("…");
			var marketLabel = L("На рынке", "On the market");
			var marketRows = new[] { L("Публикаций", "Publications"), L("Сердечек", "Hearts") };
			var market = ProfileCard(marketLabel, marketRows,
				new[] { profilePublishedText, profileHeartsText });
			market.Margin = new Thickness(4, 0, 0, 0);
			Grid.SetColumn(market, 1);
			cards.Children.Add(market);
			stepBody.Children.Add(cards);
			var actionsRow = new Grid();
			actionsRow.ColumnDefinitions.Add(new ColumnDefinition());
			actionsRow.ColumnDefinitions.Add(new ColumnDefinition());
			var goToMarket = ProfileAction(CompletionActionText ?? L("На рынок", "Go to the market"), delegate {
				GoToMarket();
				return Task.FromResult(0);
			}, true);
			goToMarket.Margin = new Thickness(0, 0, 4, 0);
			actionsRow.Children.Add(goToMarket);
			var blacklist = ProfileAction(L("Чёрный список", "Hidden authors"), delegate { return RefreshBlacklist(false); });
			blacklist.Margin = new Thickness(4, 0, 0, 0);
			Grid.SetColumn(blacklist, 1);
			actionsRow.Children.Add(blacklist);
			stepBody.Children.Add(actionsRow);
			stepBody.Children.Add(new TextBlock { Text = L("Изменить ник", "Change nickname"), FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0, 16, 0, 8) });
			nick.Text = client.Nickname ?? "";
			stepBody.Children.Add(nick);
			nicknameNotice = new TextBlock { Text = L("Проверяем возможность смены ника…", "Checking nickname availability…"),
				Foreground = AppTheme.Brush("Secondary"), TextWrapping = TextWrapping.Wrap, FontSize = 12,
				Margin = new Thickness(0, 8, 0, 0) };
			stepBody.Children.Add(nicknameNotice);
			var save = ProfileAction(L("Сохранить ник", "Save nickname"), async delegate {
				// The normalized nickname is compared ordinally with the current one; an unchanged
				// name sends nothing. After the confirmed save, RefreshProfile reloads the heading
				// and the remaining rename right.
				string requested = MarketAccountClient.NormalizeNickname(nick.Text);
				if (string.Equals(requested, client.Nickname, StringComparison.Ordinal))
					return;
				if (RendanoMessageBox.Show(RenameWarning, L("Сменить ник один раз?", "Use your one nickname change?"),
					MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
					return;
				await client.SaveNickname(requested);
				await RefreshProfile();
			});
			saveNicknameButton = save;
			save.IsEnabled = false; nick.IsEnabled = false;
			save.HorizontalAlignment = HorizontalAlignment.Left;
			save.Margin = new Thickness(0, 8, 0, 0);
			stepBody.Children.Add(save);
			var rules = ProfileAction(L("Правила рынка", "Market rules"),
				delegate { MarketRules.Show(Window.GetWindow(body)); return Task.FromResult(0); }, false, true, false);
			rules.HorizontalAlignment = HorizontalAlignment.Left;
			rules.Margin = new Thickness(0, 8, 0, 0);
			stepBody.Children.Add(rules);
			var footer = new Grid { Margin = new Thickness(0, 16, 0, 0) };
			footer.ColumnDefinitions.Add(new ColumnDefinition());
			footer.ColumnDefinitions.Add(new ColumnDefinition());
			var logout = ProfileAction(L("Выйти", "Sign out"), async delegate {
				// The view returns to the Email step even if Logout throws; the exception still
				// reaches Execute, whose ShowFailure then replaces the sign-out message.
				try { await client.Logout(); }
				finally {
					ShowStep(MarketProfileStep.Email);
					status.Text = L("Вы вышли из профиля.", "You signed out.");
				}
			}, false, true, false);
			logout.HorizontalAlignment = HorizontalAlignment.Left;
			footer.Children.Add(logout);
			// Asks for confirmation first; after DeleteAccount succeeds the view returns to the
			// Email step with a notice.
			var delete = ProfileAction(L("Удалить аккаунт", "Delete account"), async delegate {
				if (RendanoMessageBox.Show(
						L("Удалить профиль и его публикации с рынка? Сохранённые на компьютере ёлки останутся.",
						"Delete your profile and its market publications? Trees saved on this computer will remain."),
						L("Удаление профиля", "Delete profile"), MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
					return;
				await client.DeleteAccount();
				ShowStep(MarketProfileStep.Email);
				status.Text = L("Профиль закрыт. Его данные удаляются с рынка.",
					"Your profile is closed. Its market data is being deleted.");
			}, false, true, true);
			delete.HorizontalAlignment = HorizontalAlignment.Right;
			Grid.SetColumn(delete, 1);
			footer.Children.Add(delete);
			stepBody.Children.Add(footer);
		}
	}
}
