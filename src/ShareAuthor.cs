/*
 * Decides which author name a share card shows and displays it with a sign-in button.
 * ShareAuthorPolicy is built through Imported or Own, and ShareAuthorPane renders it. The pane
 * renders its policy once when constructed, then UpdateProfile swaps in a new own-tree policy on
 * each sign-in change and calls the changed callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DesktopFir
{
    /// <summary>
    /// Whose name a share card carries: a market tree keeps its author; an own tree carries the
    /// profile nickname while signed in, and no name otherwise.
    /// </summary>
    internal sealed class ShareAuthorPolicy
    {
        internal readonly bool IsImported;
        internal readonly bool LoggedIn;
        internal readonly string RenderedAuthor;

        ShareAuthorPolicy(bool imported, bool loggedIn, string author)
        {
            IsImported = imported;
            LoggedIn = loggedIn;
            // A null author becomes empty after trimming, and an empty RenderedAuthor means the
            // card carries no name.
            RenderedAuthor = (author ?? "").Trim();
        }

        internal static ShareAuthorPolicy Imported(string author) { return new ShareAuthorPolicy(true, false, author); }

        internal static ShareAuthorPolicy Own(bool loggedIn, string nickname)
        {
            // A signed-out own tree gets an empty author even when a nickname is passed.
            return new ShareAuthorPolicy(false, loggedIn, loggedIn ? nickname : "");
        }
    }

    /// <summary>The card's author line, with a way into the profile for an own tree while signed out.</summary>
    internal sealed class ShareAuthorPane : StackPanel
    {
        readonly TextBlock line = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = EditorTheme.Secondary };
        readonly Button profile = new Button { MinHeight = 34, Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 8, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        readonly Action changed;

        internal ShareAuthorPolicy Policy { get; private set; }

        internal ShareAuthorPane(ShareAuthorPolicy policy, Action requestProfile, Action changed)
        {
            this.changed = changed;
            Margin = new Thickness(0, 0, 0, 16);
            Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Author" : "Автор", FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8) });
            Children.Add(line);
            profile.Content = AppLanguage.IsEnglish ? "Sign in to sign the card" : "Войти, чтобы подписать открытку";
            // With a null requestProfile the button does nothing when clicked.
            profile.Click += delegate { if (requestProfile != null) requestProfile(); };
            Children.Add(profile);
            Show(policy);
        }

        /// <summary>Follows sign-in and sign-out for an own tree; a market tree's author never changes.</summary>
        internal void UpdateProfile(bool loggedIn, string nickname)
        {
            // A market tree keeps its author, and changed is not called.
            if (Policy.IsImported) return;
            Show(ShareAuthorPolicy.Own(loggedIn, nickname));
            // Runs after Show, so the callback already sees the new Policy.
            if (changed != null) changed();
        }

        void Show(ShareAuthorPolicy policy)
        {
            Policy = policy;
            bool english = AppLanguage.IsEnglish;
            // Own(true, "  ") trims to empty and shows the no-name text, not the sign-in prompt,
            // because LoggedIn is true.
            line.Text = policy.RenderedAuthor.Length > 0
                ? (english ? "By " : "Автор: ") + policy.RenderedAuthor
                : policy.IsImported || policy.LoggedIn ? (english ? "The card carries no author name." : "Открытка без имени автора.")
                : english ? "Sign in to your profile to put your nickname on the card." : "Войдите в профиль, чтобы на открытке стоял ваш ник.";
            // The button is visible only for an own tree while signed out.
            profile.Visibility = policy.IsImported || policy.LoggedIn ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
