/*
 * Holds the fixed color tag ids, whose order the palette arrays follow index by index.
 */
namespace DesktopFir {
internal static class MarketCatalog {
    internal static readonly string[] ColorIds = {
        "red", "orange", "yellow", "green", "lightblue", "blue", "purple", "pink", "white", "black" };
}
}
