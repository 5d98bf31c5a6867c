/*
 * Holds small UI enums for graphics restart outcomes, market profile steps and scene surfaces,
 * plus shared layout size constants.
 */
namespace DesktopFir {
internal enum GraphicsRestartOutcome { Dismiss, Revert, Restart }

internal enum MarketProfileStep { Email, Code, Details, Login, Reset, Success, Profile, Blacklist }

/// <summary>
/// Tree and Base have explicit values, so their numbers stay the same if members are reordered.
/// </summary>
internal enum SceneSurface { Tree = 0, Base = 1 }

internal static class UiMetrics {
  internal const double PageTitleSize = 23, SectionTitleSize = 16, Gap = 8,
    SectionGap = 16, PagePadding = 20, ButtonHeight = 34, CardRadius = 14,
    ButtonRadius = 16, InputRadius = 12;
}
}
