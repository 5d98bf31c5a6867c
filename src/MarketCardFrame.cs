/*
 * Wraps a card body in a border whose width drives the picture height and whether the action row
 * uses its compact layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DesktopFir {
internal sealed class MarketCardFrame : Border {
    private readonly Grid picture;
    private readonly MarketCardActions actions;

    internal MarketCardFrame(UIElement body, Grid image, MarketCardActions controls) {
        Child = body;
        picture = image;
        actions = controls;
    }

    internal void SetSize(MarketTileLayout layout) {
        SetSize(layout, layout.CardWidth);
    }

    internal void SetSize(MarketTileLayout layout, double width) {
        Width = width;
        // The height is 1.15 times (width − 20), clamped to 80..420. For example, width 218 gives
        // 198 × 1.15 = 227.7, and width 60 gives 46, which is raised to 80.
        picture.Height = Math.Max(80, Math.Min(420, Math.Max(1, width - 20) * 1.15));
        // Cards narrower than 218 px stack the heart controls under the details button.
        actions.SetCompact(Width < 218);
    }
}
}
