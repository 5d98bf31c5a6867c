/*
 * Builds a share postcard from a tree bitmap and statistics in a WPF dialog, and exports it as a
 * JPEG file or a clipboard image. The user picks one of three background themes and sets author
 * options in an author pane. Theme changes, and the author pane through the callback it is given,
 * call Queue, which restarts a 140 ms timer so a burst of edits leads to a single Refresh. Refresh
 * re-renders the shared card field and the preview. Copy and save each call Refresh first, so the
 * exported picture matches the current settings even when a queued render is still pending.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DesktopFir;

internal sealed class ShareCardWindow : Window
{
    /// <summary>
    /// Source bitmap handed unchanged to every render; the window never modifies it.
    /// </summary>
    private readonly BitmapSource tree;
    private readonly ShareCardStatistics stats;
    private readonly Image preview = new() { Stretch = Stretch.Uniform };
    private readonly ComboBox theme = new() { MinHeight = 34, Margin = new Thickness(0, 8, 0, 16) };
    private readonly ShareAuthorPane authorPane;
    /// <summary>
    /// Last rendered card, written only by Refresh. The constructor's final Refresh fills it before
    /// copy or save can read it.
    /// </summary>
    private BitmapSource card;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = EditorTheme.Secondary, Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Debounce timer: Queue restarts it on each change, and its Tick stops it again, so it fires
    /// once per burst.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMilliseconds(140) };

    internal ShareCardWindow(Window owner, BitmapSource tree, ShareCardStatistics stats, ShareAuthorPolicy attribution, Action<Window> requestProfile)
    {
        this.tree = tree;
        this.stats = stats;
        // The profile callback receives this window, and a null callback is skipped by the
        // null-conditional call. Queue is handed over so author edits are debounced like theme
        // changes.
        authorPane = new ShareAuthorPane(attribution, () => requestProfile?.Invoke(this), Queue);
        Title = AppLanguage.IsEnglish ? "Share your tree" : "Поделиться ёлкой";
        Width = 960;
        Height = 800;
        MinWidth = 640;
        MinHeight = 480;
        // Keeps the window 28 px inside the work area but never below MinHeight. For example, a
        // 1040 px work area gives 1012, while a 400 px work area gives 480.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 28);
        ResizeMode = ResizeMode.CanResize;
        // The window is owned and centered only when the owner exists and is visible; otherwise it
        // centers on screen.
        if (owner is not null && owner.IsVisible)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        Background = EditorTheme.Background;
        Foreground = EditorTheme.Foreground;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        FontSize = 13;
        Resources.MergedDictionaries.Add(EditorTheme.Create());

        var grid = new Grid { Margin = new Thickness(20), Background = EditorTheme.Background };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var panel = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Postcard background" : "Фон карточки", FontWeight = FontWeights.SemiBold });
        // Item order matters because Refresh maps index 1 to "day", index 2 to "paper" and
        // anything else to "night".
        theme.ItemsSource = AppLanguage.IsEnglish ? new[] { "Night village", "Snowy morning", "Paper postcard" } : new[] { "Ночная деревня", "Снежное утро", "Бумажная открытка" };
        theme.SelectedIndex = 0;
        panel.Children.Add(theme);
        panel.Children.Add(authorPane);
        panel.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Export picture" : "Экспорт картинки", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });

        var save = Button(AppLanguage.IsEnglish ? "Save JPEG image" : "Сохранить картинку JPEG");
        save.Background = EditorTheme.Accent;
        save.Foreground = Brushes.White;
        save.Click += (_, _) => Save();
        panel.Children.Add(save);

        var copyCard = Button(AppLanguage.IsEnglish ? "Copy picture" : "Скопировать картинку");
        // Renders again before copying so a change still waiting on the timer is included. A busy
        // clipboard throws ExternalException, which only updates the status text.
        copyCard.Click += (_, _) => { try { Refresh(); System.Windows.Clipboard.SetImage(card); status.Text = AppLanguage.IsEnglish ? "Picture copied. Right-click where you want to share it and choose Paste, or press Ctrl+V." : "Картинка скопирована. Нажмите ПКМ → «Вставить» там, где хотите поделиться, или Ctrl+V."; } catch (ExternalException) { status.Text = AppLanguage.IsEnglish ? "Clipboard is busy. Try again." : "Буфер обмена занят. Попробуйте ещё раз."; } };
        panel.Children.Add(copyCard);
        panel.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Click Copy picture, then right-click where you want to share it and choose Paste (or press Ctrl+V)." : "Нажмите «Скопировать картинку», затем там, где хотите поделиться ёлкой, нажмите ПКМ → «Вставить» или Ctrl+V.", TextWrapping = TextWrapping.Wrap, Foreground = EditorTheme.Secondary, FontSize = 12, Margin = new Thickness(0, 0, 0, 16) });

        var copyCaption = Button(AppLanguage.IsEnglish ? "Copy caption" : "Скопировать подпись");
        // The caption text is the same in both UI languages.
        copyCaption.Click += (_, _) => { try { System.Windows.Clipboard.SetText("Попробуй собрать ёлку красивее моей.\nСобрано в приложении СНЕЖНО\ntree-postcards.example"); status.Text = AppLanguage.IsEnglish ? "Caption copied." : "Подпись скопирована."; } catch (ExternalException) { status.Text = AppLanguage.IsEnglish ? "Clipboard is busy." : "Буфер обмена занят."; } };
        panel.Children.Add(copyCaption);

        panel.Children.Add(new TextBlock { Text = "JPEG · 1080 × 1350", Foreground = EditorTheme.Secondary, Margin = new Thickness(0, 16, 0, 8) });
        panel.Children.Add(new TextBlock { Text = AppLanguage.IsEnglish ? "Your current tree, with all decorations and snow. The caption is part of the image." : "Ваша текущая ёлка со всеми украшениями и снегом. Фраза уже на изображении.", TextWrapping = TextWrapping.Wrap, Foreground = EditorTheme.Secondary });
        panel.Children.Add(status);

        grid.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var border = new Border { Child = preview, Background = EditorTheme.Surface, Padding = new Thickness(8), CornerRadius = new CornerRadius(14) };
        Grid.SetColumn(border, 1);
        grid.Children.Add(border);
        Content = ShareCardFrame.Create(this, grid);

        // Stopping first makes the timer a one-shot, so each debounced burst renders once.
        refresh.Tick += (_, _) =>
        {
            refresh.Stop();
            Refresh();
        };
        theme.SelectionChanged += (_, _) => Queue();
        // Stops the timer so a queued render cannot run after the window has closed.
        Closed += (_, _) => refresh.Stop();
        PreviewKeyDown += OnWindowKeyDown;
        // Initial render fills the preview and the card field before the window appears.
        Refresh();
    }

    private static Button Button(string text) =>
        new()
        {
            Content = text,
            MinHeight = 34,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
        };

    internal void UpdateProfileAuthor(bool loggedIn, string nickname) =>
        authorPane.UpdateProfile(loggedIn, nickname);

    /// <summary>
    /// Stop followed by Start resets the full interval. Changes at 0 ms and 100 ms therefore
    /// produce a single render at about 240 ms.
    /// </summary>
    private void Queue()
    {
        refresh.Stop();
        refresh.Start();
    }

    /// <summary>
    /// Stops the timer so a direct call, such as from copy or save, is not followed by a redundant
    /// queued render. An index of -1 or any unlisted index falls back to the night theme.
    /// </summary>
    private void Refresh()
    {
        refresh.Stop();
        card = ShareCardRenderer.Render(
            tree,
            theme.SelectedIndex == 1 ? "day" : theme.SelectedIndex == 2 ? "paper" : "night",
            authorPane.Policy.RenderedAuthor,
            stats, AppLanguage.IsEnglish);
        preview.Source = card;
    }

    /// <summary>
    /// Cancelling the dialog returns without rendering. The default file name carries a local
    /// timestamp, so repeated saves do not collide.
    /// </summary>
    private void Save()
    {
        var dialog = new SaveFileDialog
        {
            Title = AppLanguage.IsEnglish ? "Save tree postcard" : "Сохранить карточку с ёлкой",
            FileName = "Rendano-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jpg",
            DefaultExt = ".jpg",
            AddExtension = true,
            Filter = "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            Refresh();
            ShareCardRenderer.SaveJpeg(card, dialog.FileName);
            status.Text = AppLanguage.IsEnglish ? "JPEG saved." : "Карточка сохранена в JPEG.";
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
        {
            status.Text = AppLanguage.IsEnglish ? "Could not save the card. Choose another folder." : "Не удалось сохранить карточку. Выберите другую папку.";
        }
    }

    /// <summary>
    /// Runs during the preview phase, so Escape closes the window even when a child control, such
    /// as the combo box, has focus. Marking the key as handled stops it from going further.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
