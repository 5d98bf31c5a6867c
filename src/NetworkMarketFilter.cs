/*
 * Plain mutable holder for market paging, search, sort and colour filters.
 */
namespace DesktopFir {
    internal sealed class NetworkMarketFilter {
        internal int Page, Serial;
        internal string After, TreeColor, Query, Sort;
        internal string[] Colors;
        internal bool Exact;
    }
}
