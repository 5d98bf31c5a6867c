/*
 * Renders a saved tree to a bitmap by building a separate FirWindow from a copy of its design,
 * waiting until its lighting and snow report ready, and capturing its surface. Files the preview
 * writes go into a per-call temporary folder that is emptied and removed afterwards. It also loads
 * network thumbnails in the background and passes each result or reportable failure to the editor.
 * Plain integer structs hold monitor, point and rectangle values.
 */
using System.Runtime.CompilerServices;
namespace DesktopFir {
    internal sealed partial class FirWindow : System.Windows.Window {
        /// <summary>
        /// Creating a WPF Window needs an STA thread with a dispatcher, so callers must run and
        /// await this there.
        /// </summary>
        internal static async System.Threading.Tasks.Task<System.Windows.Media.Imaging.BitmapSource> CaptureSavedTreeAsync(TreeLibrary.Entry entry) {
            if (entry == null || entry.Data == null || entry.Data.Element("fir") == null) {
                throw new System.ArgumentException("A saved tree is required.");
            }
            // The XElement copy constructor makes a deep copy, so reading and previewing cannot
            // alter the library entry's XML.
            var data = new System.Xml.Linq.XElement(entry.Data);
            var copy = new TreeLibrary.Entry();
            copy.Data = data;
            FirSnow.Accumulation accumulation;
            var scene = TreeLibrary.ReadDesign(copy, out accumulation);
            // A fixed height keeps the capture size independent of the saved window, and NaN
            // leaves the position unset.
            scene.Height = 800d;
            scene.Left = scene.Top = double.NaN;
            // A GUID name gives each call its own folder, so concurrent captures never share
            // files.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Rendano-Share-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            FirWindow preview = null;
            try {
                preview = new FirWindow(scene, System.IO.Path.Combine(folder, "share-scene.xml"));
                preview.initialAppearanceShown = true;
                preview.surface.Opacity = 1d;
                // Layout runs by hand so the crown has real ActualWidth and ActualHeight before
                // SetViewport reads them.
                preview.surface.Measure(new System.Windows.Size(preview.Width, preview.Height));
                preview.surface.Arrange(new System.Windows.Rect(0d, 0d, preview.Width, preview.Height));
                preview.surface.UpdateLayout();
                preview.lightTimer.Stop();
                preview.baseLightTimer.Stop();
                preview.dirty = false;
                preview.snow.HoldInitialGrowth();
                preview.snow.SetAmount(scene.SnowAmount);
                preview.snow.SetEnabled(scene.SnowEnabled);
                preview.snow.SetViewport(new System.Windows.Rect(0d, 0d, preview.crown.ActualWidth, preview.crown.ActualHeight));
                if (accumulation != null) {
                    preview.snow.RestoreAccumulation(accumulation);
                }
                preview.ApplyLighting();
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Each 20 ms pass advances the lamp preview one step and exits only when all four
                // readiness checks hold. After 20 seconds, about 1000 passes, it throws, and the
                // finally block still cleans up.
                while (true) {
                    preview.lampLight.AdvanceSharePreview();
                    if (!preview.lightingBusy && preview.initialLightingReady && preview.snow.InitialCoverReady && preview.lampLight.SharePreviewReady) {
                        break;
                    }
                    if (watch.Elapsed > System.TimeSpan.FromSeconds(20d)) {
                        throw new System.InvalidOperationException("The saved tree preview could not finish rendering.");
                    }
                    await System.Threading.Tasks.Task.Delay(20);
                }
                preview.surface.UpdateLayout();
                // Yielding at Background priority lets queued higher-priority dispatcher work run
                // before the last layout pass and the capture.
                await preview.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                preview.surface.UpdateLayout();
                return ShareCardRenderer.CaptureTree(preview.surface);
            } finally {
                // The preview is null only when the constructor threw.
                if (preview != null) {
                    ReleaseSavedPreview(preview);
                }
                // Only these known names are deleted. The non-recursive Directory.Delete fails if
                // anything else remains, and that error is ignored, which leaves the folder in
                // place.
                foreach (var name in new[] { "share-scene.xml", "share-scene.xml.tmp", "desktop-snow.xml", "desktop-snow.xml.tmp" }) {
                    var path = System.IO.Path.Combine(folder, name);
                    try {
                        if (System.IO.File.Exists(path)) {
                            System.IO.File.Delete(path);
                        }
                    } catch (System.IO.IOException) {
                    } catch (System.UnauthorizedAccessException) {
                    }
                }
                try {
                    System.IO.Directory.Delete(folder, false);
                } catch (System.IO.IOException) {
                } catch (System.UnauthorizedAccessException) {
                }
            }
        }
        /// <summary>
        /// Being async void, this returns to the caller at the first await. The id and generation
        /// go back to the editor unchanged, and no result is applied once quitting or cancelled.
        /// </summary>
        private async void BeginNetworkThumbnailLoad(string id, int generation, System.Threading.CancellationToken cancel) {
            try {
                var thumbnail = await networkThumbnailLoader.LoadAsync(id, cancel);
                if (!quitting && !cancel.IsCancellationRequested) {
                    editor.SetNetworkThumbnail(id, generation, thumbnail, false);
                }
            } catch (System.OperationCanceledException) {
            } catch (System.Exception ex) {
                // Other exceptions are rethrown, which in async void raises them on the captured
                // synchronization context. Reportable ones reach the editor as a null thumbnail
                // plus the Transient flag.
                if (!ShowableNetworkError(ex) && !LibraryError(ex)) {
                    throw;
                }
                if (!quitting && !cancel.IsCancellationRequested) {
                    editor.SetNetworkThumbnail(id, generation, null, MarketThumbnailLoader.Transient(ex));
                }
            }
        }
        private struct TransportMonitorInfo {
            internal int Size;
            internal TransportRect Bounds;
            internal TransportRect Work;
            internal uint Flags;
        }
        private struct TransportPoint {
            internal int X;
            internal int Y;
        }
        private struct TransportRect {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;
        }
    }
}
