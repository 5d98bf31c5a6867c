/*
 * Fetches like counts one at a time for up to 24 visible library publications, stores them in
 * libraryCounts and pushes them to the linked tree entries. The libraryCountsLoading flag keeps
 * runs from overlapping. The viewport revision and session captured at the start let a scroll or a
 * new session stop the loop partway. A failed fetch keeps the previous count, marks it stale and
 * delays retrying it by 45 seconds.
 */
using System;
using System.Linq;
using System.Windows;
namespace DesktopFir {
    public sealed partial class EditorWindow : Window {
        private async System.Threading.Tasks.Task RefreshLibraryLikeCounts() {
            if (libraryCountsLoading || !libraryPage.IsVisible || showFavoriteTrees || LoadLibraryLikeCount == null) return;
            int viewportRevision = libraryViewportRevision;
            int session = libraryCountSession;
            libraryCountsLoading = true;
            try {
                foreach (string publicationId in VisiblePublicationIds().Take(24).ToArray()) {
                    // Checked before each fetch, so a scroll or a new session stops the loop
                    // before any further network calls.
                    if (viewportRevision != libraryViewportRevision || session != libraryCountSession) break;
                    LikeSnapshot before;
                    libraryCounts.TryGetValue(publicationId, out before);
                    // A publication still inside its retry delay is skipped without a request.
                    if (before != null && before.RetryAfter > DateTime.UtcNow) continue;
                    int? count = await LoadLibraryLikeCount(publicationId);
                    // After the await the session may have changed or the publication may have
                    // been unlinked, so the whole run stops.
                    if (session != libraryCountSession || !linkedTrees.ContainsKey(publicationId)) break;
                    LikeSnapshot after;
                    libraryCounts.TryGetValue(publicationId, out after);
                    // A different snapshot means another path already stored a newer result during
                    // the await, so this one is dropped.
                    if (!ReferenceEquals(before, after)) continue;
                    if (count.HasValue) {
                        RememberLibraryLikes(publicationId, count.Value);
                    } else {
                        int? stale = null;
                        if (before != null) stale = before.Count;
                        // On failure the last known count, or null if there was none, is kept with
                        // Stale set, and retry waits 45 seconds.
                        libraryCounts[publicationId] = new LikeSnapshot { Count = stale, RetryAfter = DateTime.UtcNow.AddSeconds(45), Stale = true };
                        foreach (TreeLibrary.Entry entry in linkedTrees[publicationId]) entry.SetMarketLikes(stale, true);
                    }
                }
            } finally {
                libraryCountsLoading = false;
                // If the viewport moved during the run, a fresh refresh is queued so the newly
                // visible items get counts.
                if (viewportRevision != libraryViewportRevision) ScheduleLibraryLikeRefresh();
            }
        }
    }
}
