/*
 * Lays out a market card's action row: a details button beside a heart button and its count, which
 * can switch to a stacked layout for narrow cards. The constructor builds a grid with two columns
 * and two rows, and SetCompact moves the two children between the wide and stacked positions.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopFir {
internal sealed class MarketCardActions : Grid {
    private readonly Button details;
    private readonly StackPanel hearts = new StackPanel() {
        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    internal MarketCardActions(Button view, Button heart, TextBlock count) {
        details = view;
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        // The count is capped at 46 px with an ellipsis so a long like count cannot widen the
        // auto-sized column.
        count.MaxWidth = 46;
        count.TextTrimming = TextTrimming.CharacterEllipsis;
        count.Margin = new Thickness(6, 0, 0, 0);
        hearts.Children.Add(heart);
        hearts.Children.Add(count);
        Children.Add(details);
        Children.Add(hearts);
        // Applies the wide layout so the children have valid positions before any resize.
        SetCompact(false);
    }

    /// <summary>
    /// Wide mode puts details in the star column and hearts in the auto column of row 0. Compact
    /// mode gives both a two-column span and moves hearts, centered, to row 1.
    /// </summary>
    internal void SetCompact(bool compact) {
        Grid.SetRow(details, 0); Grid.SetColumn(details, 0);
        Grid.SetColumnSpan(details, compact ? 2 : 1);
        Grid.SetRow(hearts, compact ? 1 : 0); Grid.SetColumn(hearts, compact ? 0 : 1);
        Grid.SetColumnSpan(hearts, compact ? 2 : 1);
        hearts.Margin = compact ? new Thickness(0, 4, 0, 0) : new Thickness(8, 0, 0, 0);
        hearts.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Right;
    }
}
}
