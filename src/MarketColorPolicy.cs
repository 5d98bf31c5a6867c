/*
 * Turns the user's color selection into final tags: every id is validated, the list is returned in
 * catalog order, and black depends only on scene darkness above 0.5.
 */
using System;
using System.Linq;

namespace DesktopFir {
internal static class MarketColorPolicy {
    internal const double NightThreshold = 0.5;

    internal static bool IsNight(Scene scene) {
        return scene != null && scene.Darkness > NightThreshold;
    }

    internal static string[] ForScene(string[] selected, Scene scene) {
        selected = selected ?? new string[0];
        if (selected.Any(color => !MarketCatalog.ColorIds.Contains(color)))
            throw new System.IO.InvalidDataException("Invalid market color.");
        // Example: selected {"black", "red", "red"} with Darkness 0.3 returns {"red"}.
        return MarketCatalog.ColorIds.Where(color => color == "black" ? IsNight(scene) : selected.Contains(color)).ToArray();
    }
}
}
