/*
 * Builds five foliage presets once, in the static constructor: localized names, foundation styles
 * with tint and tone adjustments, and the final styles. Names, Foundations and Styles share
 * indexes. Each non-default foundation becomes the Basis of a new style in Styles, while the
 * default entry at index 1 is copied through unchanged.
 */
using System;
using System.Windows.Media;

namespace DesktopFir {
    internal static class FoliagePresets {
        internal static readonly string[] Names;
        internal static readonly OrnamentStyle[] Foundations;
        internal static readonly OrnamentStyle[] Styles;

        static FoliagePresets() {
            Names = new[] { AppLanguage.T("Белая"), AppLanguage.T("Зелёная"), AppLanguage.T("Бирюзовая"), AppLanguage.T("Голубая"), AppLanguage.T("Желтоватая") };
            OrnamentStyle[] foundations = new OrnamentStyle[5];
            foundations[0] = new OrnamentStyle { Tint = Color.FromRgb(244, 248, 252), Light = -1, Brightness = -0.16, Contrast = 0.62, Saturation = -0.45 };
            foundations[1] = default(OrnamentStyle);
            foundations[2] = new OrnamentStyle { Tint = Color.FromRgb(55, 179, 171), Contrast = 0.15 };
            foundations[3] = new OrnamentStyle { Tint = Color.FromRgb(0, 168, 255), Light = 0.13, Brightness = 0.08, Contrast = 0.06 };
            foundations[4] = new OrnamentStyle { Tint = Color.FromRgb(201, 185, 67), Light = 0.05, Contrast = 0.19 };
            Foundations = foundations;
            Styles = Array.ConvertAll(Foundations, value => !value.IsDefault ? new OrnamentStyle { Basis = new OrnamentBasis(value) } : value);
        }
    }
}
