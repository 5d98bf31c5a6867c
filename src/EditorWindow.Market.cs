/*
 * Holds the data for publishing trees to the market, a tile grid for the library list, and the
 * asynchronous capture of the picture shown before publishing. LibraryTilePanel picks its column
 * count from the available width. FirstVisibleIndex works back from the scroll offset to an item
 * index, assuming all rows are the same height. RefreshPublishPicture captures the selected tree
 * in the chosen color. It applies the picture only if the selection and color are unchanged when
 * the capture ends.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Xml;

namespace DesktopFir {
    internal sealed class MarketPublishRequest {
        internal string Name, SavedTreeId, Background, TreeColor;
        internal bool Anonymous;
        internal string[] Colors;
        internal MarketPublishRequest[] Batch;
    }
    internal sealed class LibraryTilePanel : UniformGrid {
        internal const double MinimumPitch = 148;
        protected override Size MeasureOverride(Size available) {
            if (!double.IsInfinity(available.Width)) {
                // Columns are the whole number of minimum pitches that fit, at least one; width
                // 600 gives 600/148 = 4.05, so 4 columns, and width 100 gives 0, raised to 1.
                int columns = Math.Max(1, (int)(available.Width / MinimumPitch));
                if (Columns != columns) Columns = columns;
            }
            return base.MeasureOverride(available);
        }
        /// <summary>
        /// The first item in the list's viewport, from the scrolled offset and the uniform row height;
        /// -1 while the panel is not laid out.
        /// </summary>
        internal static int FirstVisibleIndex(System.Windows.Controls.ListBox list) {
            var item = list.Items.Count == 0 ? null : list.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.ListBoxItem;
            var panel = item == null ? null : System.Windows.Media.VisualTreeHelper.GetParent(item) as LibraryTilePanel;
            // The first container is not generated yet, or the panel has no height.
            if (panel == null || panel.ActualHeight <= 0) return -1;
            int columns = Math.Max(1, panel.Columns), rows = (list.Items.Count + columns - 1) / columns;
            // The list origin in panel coordinates equals how far the panel has scrolled up; a
            // negative value is clamped to 0.
            double top = Math.Max(0, list.TranslatePoint(new Point(), panel).Y);
            // Example: 10 items in 4 columns make 3 rows; a panel 600 high gives rows of 200, so
            // top 450 falls in row 2 and returns index 8, capped at the last item, 9.
            return Math.Min(list.Items.Count - 1, (int)(top / (panel.ActualHeight / rows)) * columns);
        }
    }
    public sealed partial class EditorWindow : Window {
        private async void RefreshPublishPicture(TreeLibrary.Entry entry) {
            // The flag stays set for the whole capture and is cleared in the finally block
            // whatever the outcome.
            preparingPublishPreview = true;
            string color = ChosenTreeColor;
            try {
                try {
                    BitmapSource picture = await FirWindow.CaptureSavedTreeAsync(MarketTreeAppearance.Copy(entry, color));
                    // The result is kept only if the user still has the same tree and color
                    // selected once the capture ends.
                    if (ReferenceEquals(entry, marketSelectedTree) && color == ChosenTreeColor) {
                        publishTreePicture = picture;
                        publishTreePictureEntry = entry;
                        publishPictureColor = color;
                        UpdateMarketPreview();
                    }
                } catch (Exception ex) {
                    // Only these exception types count as a failed capture and produce a message;
                    // anything else propagates.
                    if (!(ex is IOException) && !(ex is InvalidOperationException) && !(ex is ArgumentException) && !(ex is XmlException) && !(ex is NotSupportedException)) throw;
                    if (ReferenceEquals(entry, marketSelectedTree))
                        MarketMessage(ML("Не удалось подготовить превью. Сохранённая ёлка не изменена.", "Could not prepare the preview. The saved tree is unchanged."));
                }
            } finally {
                preparingPublishPreview = false;
                if (marketSelectedTree != null) {
                    // If the selection or color changed during the capture, the preview is rebuilt
                    // now that the flag is clear, so it reflects the current choice.
                    if (!ReferenceEquals(marketSelectedTree, entry) || color != ChosenTreeColor) UpdateMarketPreview();
                }
            }
        }
        private struct EditorRect {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;
        }
        private struct EditorWindowPosition {
            internal IntPtr Window;
            internal IntPtr After;
            internal int X;
            internal int Y;
            internal int Width;
            internal int Height;
            internal uint Flags;
        }
    }
}
