/*
 * Builds the editor window's About page, the account area with its Profile and Mail tabs, and an
 * autostart settings card, and keeps the mail list in step with data handed in from outside. The
 * inbox never loads anything itself: RequestInbox raises InboxRequested with a paging cursor and
 * expects the host to answer with SetInboxPage. Expanding an unread letter raises
 * InboxReadRequested, and SetLetterRead applies the host's answer. The dictionaries inboxMessages,
 * inboxSubjects and inboxExpanders, together with inboxNext and inboxUnread, are shared by these
 * methods, and ClearInbox resets all of them. Until SetAccountNavigation marks the user as logged
 * in, Refresh and More open the profile section instead of raising a request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DesktopFir;

public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// Fills aboutPage with a four-row grid. The rows hold the title, the content cards, an empty
    /// star row that soaks up spare height, and a footer of document links.
    /// </summary>
    private void BuildAboutPage()
    {
        Grid page = new Grid { Margin = new Thickness(20, 0, 20, 0), MaxWidth = 650, HorizontalAlignment = HorizontalAlignment.Left };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // This star-sized row is the only flexible one, so any extra height lands here and pushes
        // the footer row to the bottom of the page.
        page.RowDefinitions.Add(new RowDefinition());
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Binding MinHeight to aboutPage's ActualHeight keeps the grid at least as tall as the
        // visible page. Without it the grid shrinks to its content, the star row gets zero height,
        // and the footer sits directly under the cards.
        page.SetBinding(FrameworkElement.MinHeightProperty, new Binding("ActualHeight") { Source = aboutPage });
        page.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "About us" : "О нас", FontSize = UiMetrics.PageTitleSize, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 20, 0, 16) });
        StackPanel content = new StackPanel();
        Grid.SetRow(content, 1);
        page.Children.Add(content);

        StackPanel team = new StackPanel();
        team.Children.Add(new TextBlock { Text = AppLanguage.T("СНЕЖНО"), FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        // The shown version is read from the running assembly's metadata and formatted by
        // VersionText.Display.
        Version version = Assembly.GetExecutingAssembly().GetName().Version;
        team.Children.Add(new TextBlock { Text = AppLanguage.T("Версия ") + VersionText.Display(version), Foreground = Muted, Margin = new Thickness(0, 4, 0, 16) });
        team.Children.Add(new TextBlock { Text = AppLanguage.T("Спасибо вам за покупку!"), FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0,0,0,10) });
        team.Children.Add(new TextBlock { Text = AppLanguage.T("«Снежно» — приложение, созданное всего одним человеком без команды, бюджета и спонсорской поддержки. Только на первую версию автор потратил месяц своего времени, а затем постепенно улучшал и оптимизировал приложение. Всё для того, чтобы дарить тепло, уют и новогоднее настроение."), TextWrapping = TextWrapping.Wrap, Foreground = Ink, LineHeight = 21 });
        team.Children.Add(new TextBlock { Text = AppLanguage.T("Если вы хотите поддержать автора, поделитесь своей радостью в социальных сетях, расскажите о приложении друзьям или подарите ещё одну копию близким."), TextWrapping = TextWrapping.Wrap, Foreground = Ink, LineHeight = 21, Margin = new Thickness(0,12,0,0) });
        team.Children.Add(new TextBlock { Text = AppLanguage.T("Спасибо и приятного пользования!"), TextWrapping = TextWrapping.Wrap, Foreground = Ink, Margin = new Thickness(0,12,0,0) });
        WrapPanel mail = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        mail.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "If you have a problem, email " : "Если возникли проблемы — пишите ", Foreground = Ink, VerticalAlignment = VerticalAlignment.Center });
        // A borderless read-only TextBox is used instead of a TextBlock so the address can be
        // selected and copied while still looking like inline text. Undo is turned off because the
        // text is never edited.
        TextBox supportEmail = new TextBox
        {
            Text = "support@winter-app.example", IsReadOnly = true, IsReadOnlyCaretVisible = false, IsUndoEnabled = false,
            Background = Brushes.Transparent, Foreground = Ink, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            MinHeight = 0, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Cursors.IBeam
        };
        AutomationProperties.SetName(supportEmail, AppLanguage.IsEnglish ? "Support email" : "Электронная почта поддержки");
        // Any keyboard focus, including tabbing in, selects the whole address so it can be copied
        // at once.
        supportEmail.GotKeyboardFocus += delegate { supportEmail.SelectAll(); };
        // The first click on an unfocused box focuses it and selects everything. Marking the event
        // handled stops the default mouse handling from placing a caret, which would clear that
        // selection. Once the box has focus, clicks behave normally so part of the text can be
        // selected.
        supportEmail.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
        {
            if (!supportEmail.IsKeyboardFocusWithin)
            {
                supportEmail.Focus();
                supportEmail.SelectAll();
                e.Handled = true;
            }
        };
        mail.Children.Add(supportEmail);
        mail.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? ". We will reply as soon as possible." : ". Ответим как можно скорее.", Foreground = Ink, VerticalAlignment = VerticalAlignment.Center });
        team.Children.Add(mail);
        content.Children.Add(SettingCard(team));

        StackPanel resources = new StackPanel();
        resources.Children.Add(new TextBlock { Text = AppLanguage.T("Сайт"), FontSize = UiMetrics.SectionTitleSize, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 0, 0, 12) });
        resources.Children.Add(AboutLink("winter-app.example", "https://winter-app.example/"));
        resources.Children.Add(new TextBlock { Text = AppLanguage.T("Социальные сети"), FontSize = UiMetrics.SectionTitleSize, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 10, 0, 12) });
        WrapPanel socials = new WrapPanel();
        socials.Children.Add(AboutLink(AppLanguage.T("ВКонтакте"), "https://vk.ru/winterapp"));
        socials.Children.Add(AboutLink("Telegram", "https://t.me/winterapp"));
        socials.Children.Add(AboutLink("Instagram*", "https://www.instagram.com/winterapp"));
        resources.Children.Add(socials);
        content.Children.Add(SettingCard(resources));


        StackPanel links = new StackPanel();
        Grid.SetRow(links, 3);
        page.Children.Add(links);
        links.Children.Add(new TextBlock { Text = AppLanguage.T("Документы"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Muted, Margin = new Thickness(0, 18, 0, 5) });
        WrapPanel linkPanel = new WrapPanel();
        // Passing true picks the subtle style in AboutLink: muted, borderless, smaller and more
        // tightly spaced than the social links above.
        linkPanel.Children.Add(AboutLink(AppLanguage.T("Условия лицензии"), "https://winter-app.example/legal/offer.html", true));
        linkPanel.Children.Add(AboutLink(AppLanguage.T("Обработка данных"), "https://winter-app.example/legal/privacy.html", true));
        linkPanel.Children.Add(AboutLink(AppLanguage.T("Получение и возврат"), "https://winter-app.example/legal/delivery-and-returns.html", true));
        links.Children.Add(linkPanel);
        links.Children.Add(new TextBlock { Text = AppLanguage.T("* Instagram – продукт Meta Platforms Inc., деятельность которой запрещена в Российской Федерации как экстремистская."), FontSize = 11, Foreground = Ink, Opacity = 0.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 24) });
        aboutPage.Content = page;
    }
    /// <summary>
    /// Builds a link-styled button through MakeButton, using the caption for both arguments. The
    /// target address is kept in Tag and captured by the click handler, which hands it to
    /// OpenAboutLink.
    /// </summary>
    private Button AboutLink(string caption, string address, bool subtle = false)
    {
        Button button = MakeButton(caption, caption);
        button.Tag = address;
        button.Cursor = Cursors.Hand;
        button.Margin = new Thickness(0, 0, 8, 8);
        button.Foreground = subtle ? Muted : Pine;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        if (subtle)
        {
            button.Background = Brushes.Transparent;
            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(0, 2, 0, 2);
            button.MinHeight = 24;
            button.FontSize = 12;
            // This margin replaces the one set a few lines earlier, so subtle links get wider
            // horizontal gaps and smaller vertical ones. It has to stay after the common setup to
            // win.
            button.Margin = new Thickness(0, 0, 18, 2);
        }
        button.Click += delegate
        {
            try
            {
                OpenAboutLink(address);
            }
            catch (Exception ex)
            {
                // Only Win32Exception, InvalidOperationException and IOException count as a
                // failure to open the link, and those show a message. Any other exception is
                // rethrown with a bare throw, which keeps its original stack trace.
                if (!(ex is Win32Exception) && !(ex is InvalidOperationException) && !(ex is IOException))
                {
                    throw;
                }
                RendanoMessageBox.Show(AppLanguage.T("Не удалось открыть ссылку. Проверьте настройки браузера."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };
        return button;
    }

    internal event Action<bool> ProfileSectionChanged;
    /// <summary>
    /// The argument is the paging cursor: an empty string asks for the first page, and a non-empty
    /// one continues from an earlier page's Next value.
    /// </summary>
    internal event Action<string> InboxRequested;
    /// <summary>
    /// The argument is the Id of a letter that was expanded while its ReadAt was still zero.
    /// </summary>
    internal event Action<string> InboxReadRequested;

    /// <summary>
    /// Builds the Profile/Mail tab bar and the mail page. profilePage and inboxPage are both placed
    /// in the same single grid cell, so they overlap in one spot.
    /// </summary>
    private void BuildAccountPages()
    {
        WrapPanel tabs = new WrapPanel { Margin = new Thickness(20, 16, 20, 8) };
        string[] labels = { AppLanguage.T("Профиль"), AppLanguage.IsEnglish ? "Mail" : "Почта" };
        for (int i = 0; i < labels.Length; i++)
        {
            // The first tab opens section 6 and the second opens section 7. Because section is
            // declared inside the loop, each click handler captures its own value rather than the
            // last one.
            int section = i == 0 ? 6 : 7;
            Button button = MakeButton(labels[i], labels[i]);
            button.MinWidth = 130; button.MinHeight = 35; button.Margin = new Thickness(0, 0, 8, 0);
            button.Click += delegate { ShowSection(section); };
            // UpdateAccountBadges later redraws accountTabs[1], so the Mail tab must sit at index
            // 1.
            accountTabs[i] = button;
            tabs.Children.Add(button);
        }
        DockPanel.SetDock(tabs, Dock.Top); accountSection.Children.Add(tabs);
        Grid pages = new Grid();
        pages.Children.Add(profilePage); pages.Children.Add(inboxPage);
        accountSection.Children.Add(pages);

        StackPanel inbox = new StackPanel { Margin = new Thickness(20) };
        DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        Button refresh = MakeButton(AppLanguage.IsEnglish ? "Refresh" : "Обновить", AppLanguage.IsEnglish ? "Refresh inbox" : "Обновить почту");
        DockPanel.SetDock(refresh, Dock.Right); header.Children.Add(refresh);
        // Refresh always asks for the first page by passing an empty cursor.
        refresh.Click += delegate { RequestInbox(""); };
        header.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Mail" : "Почта", FontSize = UiMetrics.PageTitleSize, FontWeight = FontWeights.SemiBold });
        inbox.Children.Add(header);
        inbox.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Messages from the RENDANO team." : "Сообщения команды СНЕЖНО.", TextWrapping = TextWrapping.Wrap, Foreground = Muted });
        inbox.Children.Add(inboxStatus); inbox.Children.Add(inboxRows);
        inboxMore.HorizontalAlignment = HorizontalAlignment.Left; inboxMore.Margin = new Thickness(0, 16, 0, 0); inboxMore.Visibility = Visibility.Collapsed;
        // More asks only when a continuation cursor is known. SetInboxPage also hides the button
        // whenever inboxNext is empty.
        inboxMore.Click += delegate { if (inboxNext != "") RequestInbox(inboxNext); };
        inbox.Children.Add(inboxMore);
        inboxPage.Content = inbox;
    }
    /// <summary>
    /// When the user is logged out, this switches to section 6 and raises nothing. A null cursor is
    /// normalized to an empty one, so handlers never receive null.
    /// </summary>
    private void RequestInbox(string after) { if (!inboxLoggedIn) { ShowSection(6); return; } InboxRequested?.Invoke(after ?? ""); }
    internal void SetProfileContent(UIElement content) { profilePage.Content = content; }
    internal void OpenProfilePage() { ShowSection(6); }
    /// <summary>
    /// The profile navigation label uses the nickname only when logged in and the nickname is not
    /// blank. For example, (true, "  ") falls back to the default caption. When logged out, the
    /// inbox is wiped and replaced by a status line and a button that opens section 6.
    /// </summary>
    internal void SetAccountNavigation(bool loggedIn, string nickname)
    {
        inboxLoggedIn = loggedIn; profileNavigationLabel = loggedIn && !string.IsNullOrWhiteSpace(nickname) ? nickname : AppLanguage.T("Профиль"); UpdateAccountBadges();
        if (!loggedIn)
        {
            // ClearInbox runs before the sign-in button is added, because it empties inboxRows and
            // would otherwise remove the button.
            ClearInbox(); InboxMessage(AppLanguage.IsEnglish ? "Sign in to read messages." : "Войдите в профиль, чтобы читать письма.");
            Button signIn = MakeButton(AppLanguage.T("Войти"), AppLanguage.T("Профиль"));
            signIn.HorizontalAlignment = HorizontalAlignment.Left; signIn.Click += delegate { ShowSection(6); }; inboxRows.Children.Add(signIn);
        }
    }
    internal void ClearInbox()
    {
        // Resets every piece of shared inbox state at once. SetInboxUnread(0) also redraws both
        // badges without a count.
        inboxRows.Children.Clear(); inboxMessages.Clear(); inboxSubjects.Clear(); inboxExpanders.Clear(); inboxNext = ""; inboxMore.Visibility = Visibility.Collapsed; SetInboxUnread(0);
    }
    internal void InboxMessage(string message) { inboxStatus.Text = message ?? ""; }
    /// <summary>
    /// Negative counts are clamped to zero, so for example -3 is stored as 0 and no badge is drawn.
    /// </summary>
    internal void SetInboxUnread(int count) { inboxUnread = Math.Max(0, count); UpdateAccountBadges(); }
    private void UpdateAccountBadges()
    {
        // sectionButtons[6] shows the profile label and the Mail tab shows a fixed caption. Both
        // display the same total unread count.
        SetUnreadLabel(sectionButtons[6], profileNavigationLabel, true);
        SetUnreadLabel(accountTabs[1], AppLanguage.IsEnglish ? "Mail" : "Почта", false);
    }
    /// <summary>
    /// Rebuilds the button's content from scratch on every call and does nothing if the button is
    /// still null. The content is a label column that can trim with an ellipsis, plus an auto-width
    /// badge column. The badge is added only when inboxUnread is above zero.
    /// </summary>
    private void SetUnreadLabel(Button button, string label, bool navigation)
    {
        if (button == null) return;
        Grid content = new Grid { VerticalAlignment = VerticalAlignment.Center };
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
        if (inboxUnread > 0)
        {
            // A corner radius of 11 on a height of 22 makes the badge a circle, or a pill when the
            // text is wider. Counts above 99 are capped, so 150 shows "99+" while 7 shows "7".
            Border badge = new Border { Background = new SolidColorBrush(Color.FromRgb(197, 55, 67)), CornerRadius = new CornerRadius(11), MinWidth = 22, Height = 22, Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(6, 0, 0, 0), Child = new TextBlock { Text = inboxUnread > 99 ? "99+" : inboxUnread.ToString(CultureInfo.CurrentCulture), Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            Grid.SetColumn(badge, 1); content.Children.Add(badge);
        }
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Content = content;
        button.ToolTip = label;
        // The unread count is also added to the automation name for screen readers. For example, a
        // Mail tab with 3 unread in English is named "Mail, unread: 3". The navigation button also
        // gets the profile caption and ": " as a prefix.
        string suffix = inboxUnread > 0 ? (AppLanguage.IsEnglish ? ", unread: " : ", непрочитанных: ") + inboxUnread.ToString(CultureInfo.CurrentCulture) : "";
        AutomationProperties.SetName(button, (navigation ? AppLanguage.T("Профиль") + ": " : "") + label + suffix);
    }
    /// <summary>
    /// Treats the value as milliseconds since 1970-01-01 UTC, converts it to local time, and
    /// formats it with the culture's short date and time pattern ("g"). For example, 0 shows
    /// midnight on 1 Jan 1970 UTC, shifted to local time. Values outside DateTime's range throw
    /// ArgumentOutOfRangeException and produce an empty string.
    /// </summary>
    private static string LetterDate(long value)
    {
        try
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMilliseconds(value).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "";
        }
    }
    /// <summary>
    /// Shows one page of letters, either replacing the list or appending to it (append). Ids that
    /// are already shown are skipped, so overlapping pages never duplicate rows. Letters that were
    /// open stay open after a refresh.
    /// </summary>
    internal void SetInboxPage(AccountInboxPage page, bool append)
    {
        HashSet<string> open = new HashSet<string>();
        // The open Ids must be collected before ClearInbox empties inboxExpanders, or a refresh
        // would lose which letters were expanded.
        foreach (KeyValuePair<string, Expander> item in inboxExpanders) if (item.Value.IsExpanded) open.Add(item.Key);
        // Only ClearInbox depends on append. SetInboxUnread runs in both cases, so the page's
        // Unread total always replaces the current count.
        if (!append) ClearInbox(); SetInboxUnread(page.Unread);
        // A null Next is stored as an empty string, which hides More. Any other value shows it.
        inboxNext = page.Next ?? ""; inboxMore.Visibility = inboxNext == "" ? Visibility.Collapsed : Visibility.Visible;
        foreach (AccountLetter item in page.Items)
        {
            if (inboxMessages.ContainsKey(item.Id)) continue;
            inboxMessages.Add(item.Id, item);

            // ── Letter header ──
            Grid letterHeader = new Grid();
            letterHeader.ColumnDefinitions.Add(new ColumnDefinition());
            letterHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A ReadAt of zero marks the letter as unread and makes its subject semibold.
            // inboxSubjects keeps this TextBlock so SetLetterRead can un-bold it later.
            TextBlock subjectText = new TextBlock { Text = item.Subject, Foreground = Ink, TextWrapping = TextWrapping.Wrap, FontWeight = item.ReadAt == 0 ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 8, 0) };
            inboxSubjects[item.Id] = subjectText;
            letterHeader.Children.Add(subjectText);
            TextBlock date = new TextBlock { Text = LetterDate(item.Created), FontSize = 11, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(date, 1); letterHeader.Children.Add(date);

            // ── Chevron ──
            letterHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The chevron sits in a third column. RenderTransformOrigin at its centre lets the
            // 180-degree rotation on expand flip it in place.
            System.Windows.Shapes.Path chevron = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 1,2 L 5,6 L 9,2"),
                Stroke = Muted, StrokeThickness = 1.5, Width = 10, Height = 8,
                Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            Grid.SetColumn(chevron, 2);
            letterHeader.Children.Add(chevron);

            // ── Expander ──
            Expander expander = new Expander
            {
                Header = letterHeader,
                Template = InboxLetterTemplate.Value,
                Foreground = Ink,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            inboxExpanders[item.Id] = expander;
            AutomationProperties.SetName(expander, item.Subject);

            // The handlers below use selected for the letter's text and read state.
            AccountLetter selected = item;
            expander.Expanded += delegate
            {
                chevron.RenderTransform = new RotateTransform(180);
                // The body is built lazily on the first expand and then kept, so collapsing and
                // re-expanding does not rebuild it.
                if (expander.Content == null)
                {
                    StackPanel body = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                    body.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "From: RENDANO" : "От: СНЕЖНО", Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 8) });
                    body.Children.Add(new TextBlock { Text = selected.Text, TextWrapping = TextWrapping.Wrap, Foreground = Ink });
                    expander.Content = body;
                }
                // The read request fires only while this letter's ReadAt is still zero and a
                // handler is attached. The subject's weight is left alone here and is changed only
                // in SetLetterRead.
                if (selected.ReadAt == 0 && InboxReadRequested != null) InboxReadRequested(selected.Id);
            };
            expander.Collapsed += delegate
            {
                chevron.RenderTransform = Transform.Identity;
            };

            inboxRows.Children.Add(new Border
            {
                Child = expander,
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(UiMetrics.CardRadius),
                Background = Card,
                BorderBrush = Edge,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8)
            });
            // Setting IsExpanded raises Expanded, so a restored letter also gets its body built.
            // If it is still unread, this raises InboxReadRequested again.
            if (open.Contains(item.Id)) expander.IsExpanded = true;
        }
        // The status line shows the empty-list text only when no letters are held at all, counting
        // earlier appended pages, and is cleared otherwise.
        InboxMessage(inboxMessages.Count == 0 ? (AppLanguage.IsEnglish ? "No messages yet." : "Писем пока нет.") : "");
    }
    /// <summary>
    /// Applies the host's answer to a read request. The unread total is replaced, and each returned
    /// letter that is already known gets its stored ReadAt updated and its subject set to normal
    /// weight. Ids that are not in the list are ignored.
    /// </summary>
    internal void SetLetterRead(AccountInboxPage response)
    {
        SetInboxUnread(response.Unread);
        foreach (AccountLetter item in response.Items)
        {
            AccountLetter stored;
            if (inboxMessages.TryGetValue(item.Id, out stored)) stored.ReadAt = item.ReadAt;
            TextBlock subject;
            if (inboxSubjects.TryGetValue(item.Id, out subject)) subject.FontWeight = FontWeights.Normal;
        }
    }
    /// <summary>
    /// Builds the autostart card. If the current state cannot be read because of an IO, access or
    /// security error, the checkbox is disabled and an explanatory line is added.
    /// </summary>
    private FrameworkElement BuildAutostartSettings()
    {
        StackPanel card = new StackPanel();
        card.Children.Add(new TextBlock { Text = AppLanguage.T("Автозапуск"), FontSize = UiMetrics.SectionTitleSize, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        CheckBox choice = new CheckBox { Content = AppLanguage.T("Запускать Снежно при входе в Windows"), Margin = new Thickness(0, 12, 0, 0) };
        bool available = true;
        try { choice.IsChecked = AutostartSettings.IsEnabled(); }
        catch (Exception ex) { if (!(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is SecurityException)) throw; available = false; }
        choice.IsEnabled = available;
        choice.Click += delegate
        {
            // Click fires after IsChecked has toggled, so the new value is what gets written.
            try { AutostartSettings.SetEnabled(choice.IsChecked == true); }
            catch (Exception ex)
            {
                // Writing may also fail with InvalidOperationException, which reading does not
                // handle. All four types lead to the same recovery, and anything else is rethrown.
                if (!(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is SecurityException) && !(ex is InvalidOperationException)) throw;
                // The real state is read back so the checkbox undoes the failed toggle. If even
                // that read fails, the box is disabled instead.
                try { choice.IsChecked = AutostartSettings.IsEnabled(); } catch { choice.IsEnabled = false; }
                RendanoMessageBox.Show(AppLanguage.T("Не удалось изменить автозапуск. Проверьте настройки Windows и другие установки Снежно."), AppLanguage.T("Приложение СНЕЖНО"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        };
        card.Children.Add(choice);
        if (!available) card.Children.Add(new TextBlock { Text = AppLanguage.T("Настройки автозапуска Windows недоступны."), Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        return SettingCard(card);
    }
    internal event Action<OrnamentStyle> BaseMaterialChanged;
}
