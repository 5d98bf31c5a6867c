/*
 * Builds a wrap panel of ten color swatches, one per catalog color id, labeled in the current app
 * language. Each swatch is also registered in the caller's dictionary under its id. SetNight then
 * locks the black swatch to the scene's night state.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DesktopFir {
internal static class MarketColorPalette {
    /// <summary>
    /// Russian, English and Values are parallel to MarketCatalog.ColorIds by index.
    /// </summary>
    private static readonly string[] Russian = {
        "Красный", "Оранжевый", "Жёлтый", "Зелёный", "Голубой",
        "Синий", "Фиолетовый", "Розовый", "Белый", "Чёрный" };
    private static readonly string[] English = {
        "Red", "Orange", "Yellow", "Green", "Light blue",
        "Blue", "Purple", "Pink", "White", "Black" };
    private static readonly Color[] Values = {
        Colors.Red, Colors.Orange, Colors.Yellow, Colors.Green, Colors.LightSkyBlue,
        Colors.Blue, Colors.Purple, Colors.HotPink, Colors.White, Colors.Black };

    internal static WrapPanel Create(Dictionary<string, ToggleButton> controls, bool publishing) {
        WrapPanel panel = new WrapPanel() { Margin = new Thickness(0, 6, 0, 6) };
        for (int i = 0; i < MarketCatalog.ColorIds.Length; i++) {
            string label = AppLanguage.IsEnglish ? English[i] : Russian[i];
            MarketColorSwatch swatch = new MarketColorSwatch(Values[i], label);
            AutomationProperties.SetName(swatch, label);
            // Dictionary.Add throws if the id is already present, so the caller must pass a
            // dictionary without these ids.
            controls.Add(MarketCatalog.ColorIds[i], swatch);
            panel.Children.Add(swatch);
        }
        // When publishing, black starts unchecked and disabled until SetNight is called with the
        // scene's state.
        if (publishing) SetNight(controls, false);
        return panel;
    }

    /// <summary>
    /// Black cannot be chosen by the user: its checked state comes from night, it is disabled, and
    /// a tooltip that still shows while disabled explains why. If there is no black entry, the
    /// method returns silently.
    /// </summary>
    internal static void SetNight(Dictionary<string, ToggleButton> controls, bool night) {
        ToggleButton black;
        if (!controls.TryGetValue("black", out black)) return;
        black.IsChecked = night;
        black.IsEnabled = false;
        string reason = AppLanguage.IsEnglish
            ? "Black is added automatically when the saved tree's night mode is above 50%. The card background does not affect this tag."
            : "Чёрный добавляется автоматически, если ночной режим сохранённой ёлки выше 50%. Фон карточки на эту метку не влияет.";
        black.ToolTip = reason;
        ToolTipService.SetShowOnDisabled(black, true);
        AutomationProperties.SetHelpText(black, reason);
    }
}
}
