using System;
using System.Linq;

namespace DesktopFir {
/// <summary>
/// Decorations taken from a market tree carry its id in Decoration.MarketSource. A tree is
/// published only while most of its decorations are the author's own; the borrowed ones are
/// named to the market as sources.
/// </summary>
internal static class MarketPublicationPolicy {
    internal static string Problem(Scene scene) {
        int borrowed = scene.Items.Count(d => !string.IsNullOrEmpty(d.MarketSource));
        if (borrowed == 0 || borrowed * 2 < scene.Items.Count) return null;
        return AppLanguage.IsEnglish
            ? "This tree is mostly made of another market tree's decorations. Add more of your own to publish it."
            : "Эта ёлка в основном собрана из украшений чужой ёлки с рынка. Добавьте больше своих украшений, чтобы опубликовать её.";
    }
    internal static string[] Sources(Scene scene) {
        return scene.Items.Where(d => !string.IsNullOrEmpty(d.MarketSource))
            .Select(d => d.MarketSource).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal static void MarkImported(Scene scene, string marketId) {
        Guid id;
        if (!Guid.TryParse(marketId, out id)) return;
        foreach (Decoration d in scene.Items) d.MarketSource = id.ToString("D");
    }
}
}
