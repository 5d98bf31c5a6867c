/*
 * Warps a stack of image planes through a grid mesh whose (columns+1)*(rows+1) vertices are moved
 * by per-frame offsets. Present either hands the offsets to a GpuBranchWarp or, on the CPU path,
 * has MapPose rasterize two triangles per moved mesh cell into a per-pixel source map and then has
 * Paint bilinearly resample each plane's unwarped pixels into a double-buffered WriteableBitmap.
 * Only 32-pixel tiles touched this frame or the last are repainted, so areas a pose leaves are
 * restored to the source. Rest returns every plane to its unwarped image, and
 * SuspendPresentation/ResumePresentation drop and rebuild all GPU and CPU resources. Planes are
 * referenced by index for alpha masks and foliage lights, so they should be added before those
 * links are made.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DesktopFir {
    // Warped photograph planes for a branch strip. Moving poses are rasterized on the CPU in tiles
    // or handed to a GPU warp; at rest each plane shows its unwarped source.
    internal sealed class BranchRaster {
        /// <summary>
        /// Side in pixels of the square tiles used to track which parts of the raster the warp
        /// touched; across and down are tile counts rounded up, so a 100-pixel-wide raster has
        /// (100+31)/32 = 4 tiles across.
        /// </summary>
        private const int Tile = 32;
        private int width, height;
        private int across, down;
        /// <summary>
        /// Mesh cell counts, fixed for the life of the object; the vertex arrays below are
        /// row-major with columns + 1 entries per row.
        /// </summary>
        private readonly int columns, rows;
        /// <summary>
        /// Per destination pixel, the index of the top-left source pixel of its bilinear cell plus
        /// one, so zero means the pixel is not warped and copies its own source pixel.
        /// </summary>
        private int[] sourceIndex;
        /// <summary>
        /// Per destination pixel, the horizontal fraction (0 to 256) in bits 0-8 and the vertical
        /// fraction from bit 9 on.
        /// </summary>
        private int[] fraction;
        /// <summary>
        /// Scratch output for one painted region, which ForRegions limits to one tile tall and at
        /// most the raster width, so Tile * width ints always fit.
        /// </summary>
        private int[] strip;
        /// <summary>
        /// Rest positions of the mesh vertices in raster pixels; position holds the displaced
        /// positions and displaced flags vertices that moved more than the threshold in MapPose.
        /// </summary>
        private readonly Point[] origin;
        private readonly Point[] position;
        private readonly bool[] displaced;
        /// <summary>
        /// Tile flags for this frame and the previous one, swapped by MapPose so tiles that are no
        /// longer warped still get repainted.
        /// </summary>
        private bool[] current;
        private bool[] previous;
        private GpuBranchWarp gpu;
        private bool hardware;
        private bool presentationSuspended;
        internal bool Hardware { get { return hardware; } }
        /// <summary>
        /// True when the GPU path is on and the first plane has a non-frozen source; then the GPU
        /// views stay shown even at rest.
        /// </summary>
        private bool WarpAtRest { get { return hardware && planes.Count > 0
                                               && planes[0].Source != null && !planes[0].Source.IsFrozen; } }
        /// <summary>
        /// One layer: an image element inside its host grid, plus its GPU views, mask brushes and
        /// the CPU buffers used for warping and display.
        /// </summary>
        private sealed class Plane {
            public readonly System.Windows.Controls.Image View = new System.Windows.Controls.Image {
                Stretch = Stretch.Fill, IsHitTestVisible = false };
            public readonly System.Windows.Controls.Grid Host = new System.Windows.Controls.Grid {
                IsHitTestVisible = false };
            public ImageBrush Mask;
            public DrawingBrush LiveMask;
            public readonly DrawingGroup MaskDrawing = new DrawingGroup();
            public ImageBrush GpuTexture;
            public FrameworkElement GpuView;
            public FrameworkElement LitView;
            public Plane LightSupport;
            public bool LightVisible;
            public VisualBrush GpuMask;           // alpha source used on the GPU path
            public System.Windows.Size MaskDeviceSize = System.Windows.Size.Empty;
            public BitmapSource Source;
            /// <summary>
            /// Double buffer for the warped CPU output; Present writes whichever one it can lock
            /// without waiting.
            /// </summary>
            public WriteableBitmap Surface;
            public WriteableBitmap Spare;
            /// <summary>
            /// Unwarped pixels of CpuTexture, the sampling source for Paint.
            /// </summary>
            public int[] Original;
            /// <summary>
            /// Passed by reference to RasterPixels.Copy; reset to -1 together with Dirty whenever
            /// the source or buffers change.
            /// </summary>
            public long SourceVersion = -1;
            public bool Dirty;
            public bool Locked;
            public BitmapSource CpuSource;      // premultiplied source as shown on the CPU path
            public BitmapSource CpuInput;       // scaled/converted chain kept for a non-frozen source
            public WriteableBitmap CpuSurface;
            public WriteableBitmap CpuSpare;
            public int[] CpuPixels;
            public DispatcherTimer CpuRetry;
            public Action SourceInvalidated;
            public Brush ClipMask;                // alpha taken from the mask plane
            public int AlphaIndex = -1;

            /// <summary>
            /// Handler attached to the Changed event of a non-frozen Source: the next Present
            /// resyncs Original, CpuTexture rebuilds, and SourceInvalidated (set in Add) refreshes
            /// a resting CPU display.
            /// </summary>
            public void SourceChanged(object sender, EventArgs args) {
                Dirty = true;
                CpuSource = null;
                if (SourceInvalidated != null) SourceInvalidated();
            }

            /// <summary>
            /// Keeps the Mask brush on the same image as the view, so planes that use this one as
            /// their alpha mask follow what it shows.
            /// </summary>
            public void Display(ImageSource texture) {
                if (View.Source == texture) return;
                View.Source = texture;
                if (Mask != null) Mask.ImageSource = texture;
            }
        }
        /// <summary>
        /// Order matters: AlphaIndex, SetTexture, AlphaMask and LinkFoliageLight all refer to
        /// planes by position in this list.
        /// </summary>
        private readonly List<Plane> planes = new List<Plane>(6);
        private bool resting = true;

        /// <summary>
        /// Lays the rest mesh out evenly over the raster; for width 640 and 4 columns the vertex x
        /// positions are 0, 160, 320, 480 and 640.
        /// </summary>
        public BranchRaster(int width, int height, int columns, int rows) {
            this.width = width; this.height = height;
            this.columns = columns; this.rows = rows;
            across = (width + Tile - 1) / Tile; down = (height + Tile - 1) / Tile;
            current = new bool[across*down]; previous = new bool[current.Length];
            origin = new Point[(columns + 1) * (rows + 1)];
            position = new Point[origin.Length];
            displaced = new bool[origin.Length];
            for (int y = 0; y <= rows; y++) for (int x = 0; x <= columns; x++)
                origin[y*(columns + 1) + x] = new Point((double)x*width/columns, (double)y*height/rows);
        }

        public int Count { get { return planes.Count; } }

        /// <summary>
        /// Returns true only when the size changes; the maps and all per-plane buffers are dropped
        /// so Present and CpuTexture reallocate them at the new size. The minimum of 2 keeps a full
        /// bilinear cell, since Triangle clamps to cell width - 2.
        /// </summary>
        internal bool SetRasterSize(int targetWidth, int targetHeight) {
            if (targetWidth < 2 || targetHeight < 2) throw new ArgumentOutOfRangeException("targetWidth");
            if (width == targetWidth && height == targetHeight) return false;
            width = targetWidth; height = targetHeight;
            across = (width + Tile - 1) / Tile; down = (height + Tile - 1) / Tile;
            current = new bool[across * down]; previous = new bool[current.Length];
            sourceIndex = fraction = null; strip = null;
            for (int y = 0; y <= rows; y++) for (int x = 0; x <= columns; x++)
                origin[y*(columns + 1) + x] = new Point((double)x*width/columns, (double)y*height/rows);
            foreach (Plane p in planes) {
                p.Surface = null; p.Spare = null; p.Original = null;
                p.CpuSource = null; p.CpuInput = null; p.CpuPixels = null;
                p.CpuSurface = p.CpuSpare = null; p.SourceVersion = -1; p.Dirty = true;
            }
            return true;
        }

        internal void SetHardware(bool enabled) {
            // While suspended only the requested mode is recorded; ResumePresentation applies it.
            if (presentationSuspended) { hardware = enabled; return; }
            if (hardware == enabled) return;
            // The GPU warp is created lazily, and when TryCreate yields null the mode stays on the
            // CPU path.
            if (enabled && gpu == null) gpu = GpuBranchWarp.TryCreate(columns, rows);
            if (enabled && gpu == null) enabled = false;
            hardware = enabled;
            // At rest, show the plain source or the CPU texture that fits the new mode.
            if (resting) foreach (Plane p in planes) p.Display(hardware ? p.Source : CpuTexture(p));
            ConfigurePlanes();
            // The CPU workspace is not needed on the hardware path.
            if (enabled) foreach (Plane p in planes) { p.CpuInput = null; p.CpuPixels = null;
                p.CpuSurface = p.CpuSpare = null; p.CpuSource = null;
                if (p.CpuRetry != null) p.CpuRetry.Stop(); }
            if (!enabled) ReleaseGpuPresentation();
        }

        /// <summary>
        /// Removes and releases each plane's GPU view, lit view and mask visual, clears the texture
        /// brushes, then disposes the warp so the next enable creates a new one.
        /// </summary>
        private void ReleaseGpuPresentation() {
            foreach (Plane p in planes) {
                if (p.GpuView != null) { gpu.Release(p.GpuView); p.Host.Children.Remove(p.GpuView); }
                if (p.LitView != null) { gpu.Release(p.LitView); p.Host.Children.Remove(p.LitView); p.LitView = null; }
                if (p.GpuMask != null) { gpu.Release(p.GpuMask.Visual as FrameworkElement);
                    p.GpuMask.Visual = null; }
                if (p.GpuTexture != null) p.GpuTexture.ImageSource = null;
                p.GpuView = null; p.GpuMask = null; p.GpuTexture = null;
            }
            if (gpu != null) gpu.Dispose();
            gpu = null;
        }

        /// <summary>
        /// Does nothing when already suspended; drops every GPU and CPU resource and the images the
        /// elements hold, but keeps sources, the requested mode and the mask and light links.
        /// </summary>
        internal void SuspendPresentation() {
            if (presentationSuspended) return;
            presentationSuspended = true;
            ReleaseGpuPresentation();
            ReleaseCpuWorkspace();
            foreach (Plane p in planes) {
                if (p.CpuRetry != null) p.CpuRetry.Stop();
                p.CpuSource = p.CpuInput = null; p.CpuPixels = null;
                p.CpuSurface = p.CpuSpare = null;
                p.Display(null);        // release the image the element itself still holds
                p.Host.OpacityMask = null;
                using (p.MaskDrawing.Open()) { } // clear the mask drawing
            }
        }

        internal void ResumePresentation() {
            if (!presentationSuspended) return;
            presentationSuspended = false;
            // Clearing hardware first keeps SetHardware from returning early on an unchanged mode.
            bool enabled = hardware;    // reset so SetHardware(true) rebuilds the GPU presentation
            hardware = false;
            if (enabled) { SetHardware(true); return; }
            // CPU mode: show the rebuilt unwarped textures and restore visibility and masks.
            foreach (Plane p in planes) p.Display(CpuTexture(p));
            ConfigurePlanes();
        }

        private void ConfigurePlanes() {
            foreach (Plane p in planes) Configure(p);
            // Foliage lights go last: they need the GPU views of their support planes.
            foreach (Plane p in planes) if (p.LightSupport != null) ApplyFoliageLight(p);
        }

        /// <summary>
        /// Makes the plane hosted by host a light over the plane at basePlane; only the first match
        /// is linked, and an unknown host does nothing.
        /// </summary>
        internal void LinkFoliageLight(FrameworkElement host, int basePlane) {
            foreach (Plane p in planes) if (p.Host == host) {
                p.LightSupport = planes[basePlane]; ApplyFoliageLight(p); return; }
        }

        internal void SetFoliageLightVisible(FrameworkElement host, bool visible) {
            foreach (Plane p in planes) if (p.Host == host && p.LightSupport != null) {
                p.LightVisible = visible; ApplyFoliageLight(p); return; }
        }

        /// <summary>
        /// Only on the GPU path with both views built. The light plane's own view is hidden, and
        /// the support plane shows either a lit view built from both textures or its plain GPU
        /// view, never both.
        /// </summary>
        private void ApplyFoliageLight(Plane light) {
            Plane support = light.LightSupport;
            if (!hardware || support.GpuView == null || light.GpuView == null) return;
            // The GPU views are shown only while warping; otherwise the ordinary support image is used.
            bool active = !resting || WarpAtRest;
            bool lit = active && light.LightVisible;
            // The lit view is created on first use.
            if (lit && support.LitView == null) {
                support.LitView = gpu.Create(support.GpuTexture, light.GpuTexture, true);
                support.Host.Children.Add(support.LitView);
            }
            if (support.LitView != null)
                support.LitView.Visibility = lit ? Visibility.Visible : Visibility.Collapsed;
            support.GpuView.Visibility = active && !lit ? Visibility.Visible : Visibility.Collapsed;
            light.GpuView.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Builds the GPU view once per plane, with the alpha plane's texture as its mask, then
        /// chooses between GPU view and image element. The host opacity mask is set only when the
        /// image element is shown, since the GPU view already carries the mask.
        /// </summary>
        private void Configure(Plane p) {
            if (presentationSuspended) return;
            // GPU views are shown while warping; a resting plane returns to its ordinary image element,
            // which then carries the clip mask.
            if (hardware && p.GpuView == null) {
                if (p.GpuTexture == null) p.GpuTexture = new ImageBrush(p.Source) { Stretch = Stretch.Fill };
                // The alpha plane may not have been configured yet, so its texture brush is
                // created here if needed.
                Plane alpha = p.AlphaIndex < 0 ? null : planes[p.AlphaIndex];
                if (alpha != null && alpha.GpuTexture == null)
                    alpha.GpuTexture = new ImageBrush(alpha.Source) { Stretch = Stretch.Fill };
                ImageBrush portalMask = alpha == null ? null : alpha.GpuTexture;
                p.GpuView = gpu.Create(p.GpuTexture, portalMask);
                p.Host.Children.Add(p.GpuView);
            }
            if (hardware) p.GpuTexture.ImageSource = p.Source;
            // Example: in GPU mode while warping, or at rest with WarpAtRest, the GPU view is
            // shown and the image element collapsed; otherwise the reverse.
            bool retained = hardware && (!resting || WarpAtRest);
            p.View.Visibility = retained ? Visibility.Collapsed : Visibility.Visible;
            if (p.GpuView != null) p.GpuView.Visibility =
                retained ? Visibility.Visible : Visibility.Collapsed;
            p.Host.OpacityMask = p.AlphaIndex >= 0 && !retained ? p.ClipMask : null;
            if (p.LiveMask != null) RefreshMask(p);
        }

        // Uses the plane at alphaIndex as the alpha mask of the plane hosted by target.
        internal bool ConfigureAlphaMask(FrameworkElement target, int alphaIndex) {
            // Returns false when no plane is hosted by target; the index is checked only after a
            // match is found.
            foreach (Plane p in planes) if (object.ReferenceEquals(p.Host, target)) {
                if (alphaIndex < 0 || alphaIndex >= planes.Count) throw new ArgumentOutOfRangeException("alphaIndex");
                if (p.AlphaIndex == alphaIndex) return true;
                Plane mask = planes[alphaIndex];
                // The brush follows the mask plane's image element, whose Source Display() keeps current.
                if (mask.Mask == null) mask.Mask = new ImageBrush(mask.View.Source) { Stretch = Stretch.Fill };
                p.AlphaIndex = alphaIndex;
                p.ClipMask = mask.Mask;
                // A GPU view built with the old mask is rebuilt.
                if (p.GpuView != null) {
                    gpu.Release(p.GpuView);
                    p.Host.Children.Remove(p.GpuView);
                    p.GpuView = null;
                }
                Configure(p);
                return true;
            }
            return false;
        }

        /// <summary>
        /// MaskDrawing backs the DrawingBrush from AlphaMask: one unit rectangle filled with either
        /// the image mask or the GPU mask, so users of the brush see the switch without replacing
        /// it.
        /// </summary>
        private void RefreshMask(Plane p) {
            if (presentationSuspended) {
                // An empty drawing drops the brush held by the mask.
                using (p.MaskDrawing.Open()) { }
                return;
            }
            // The GPU mask is an image of the GPU texture cached as a bitmap at scale 1 and sized
            // by FitMask.
            if (hardware && p.GpuMask == null) {
                Image source = gpu.Create(p.GpuTexture);
                source.CacheMode = new BitmapCache(1.0);
                p.GpuMask = new VisualBrush(source) { Stretch = Stretch.Fill };
                FitMask(p);
            }
            // Whenever the image elements are shown (CPU path, or at rest without WarpAtRest), the
            // ordinary image mask is used.
            Brush mask = !hardware || (resting && !WarpAtRest) ? p.Mask : (Brush)p.GpuMask;
            using (DrawingContext draw = p.MaskDrawing.Open())
                draw.DrawRectangle(mask, null, new Rect(0, 0, 1, 1));
        }

        /// <summary>
        /// Ignores empty, non-finite or non-positive sizes; otherwise rounds up and clamps to
        /// 2..raster size, so 300.2 x 0.5 on a 640x480 raster becomes 301 x 2.
        /// </summary>
        internal void SetAlphaMaskSize(int index, System.Windows.Size devicePixels) {
            if (devicePixels.IsEmpty || !Scene.IsFinite(devicePixels.Width) ||
                !Scene.IsFinite(devicePixels.Height) || devicePixels.Width <= 0 || devicePixels.Height <= 0)
                return;
            System.Windows.Size full = new System.Windows.Size(
                Math.Min((double)width, Math.Max(2, Math.Ceiling(devicePixels.Width))),
                Math.Min((double)height, Math.Max(2, Math.Ceiling(devicePixels.Height))));
            Plane p = planes[index];
            if (p.MaskDeviceSize == full) return;
            p.MaskDeviceSize = full;
            if (p.GpuMask != null) FitMask(p);
        }

        /// <summary>
        /// Lays the mask element out at the device size, or the raster size when none is set, so
        /// the VisualBrush renders it at that size; nothing is done when the size is unchanged.
        /// </summary>
        private void FitMask(Plane p) {
            var source = p.GpuMask.Visual as FrameworkElement;
            if (source == null) return;
            System.Windows.Size full = p.MaskDeviceSize.IsEmpty
                ? new System.Windows.Size(width, height) : p.MaskDeviceSize;
            if (source.Width == full.Width && source.Height == full.Height) return;
            source.Width = full.Width; source.Height = full.Height;
            source.Measure(full);
            source.Arrange(new Rect(new Point(), full));
            source.UpdateLayout();
        }

        /// <summary>
        /// Returns the host grid for the caller to place. The source is shown only as a bitmap, so
        /// other image sources are drawn once into a frozen PBGRA32 bitmap of the raster size.
        /// </summary>
        public FrameworkElement Add(ImageSource texture) {
            var plane = new Plane();
            // Refreshes the display only for a resting CPU-path plane; while warping, Present
            // resyncs through Dirty instead.
            plane.SourceInvalidated = () => {
                if (!presentationSuspended && !hardware && resting) plane.Display(CpuTexture(plane));
            };
            planes.Add(plane);
            plane.Host.Children.Add(plane.View);
            RenderOptions.SetBitmapScalingMode(plane.View, BitmapScalingMode.LowQuality);
            BitmapSource full = texture as BitmapSource;
            if (texture != null && full == null) {      // vector sources are rendered to a bitmap
                var visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                    context.DrawImage(texture, new Rect(0, 0, width, height));
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                bitmap.Freeze();
                full = bitmap;
            }
            // The plane starts with a null Source, so a null texture returns early in SetTexture.
            SetTexture(planes.Count - 1, full);
            Configure(plane);
            return plane.Host;
        }

        /// <summary>
        /// Creates the live mask brush once and returns the same instance on later calls.
        /// </summary>
        public Brush AlphaMask(int index) {
            Plane p = planes[index];
            if (p.Mask == null) p.Mask = new ImageBrush(p.View.Source) { Stretch = Stretch.Fill };
            if (p.LiveMask == null) {
                p.LiveMask = new DrawingBrush(p.MaskDrawing) { Stretch = Stretch.Fill,
                    ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 1, 1) };
                RefreshMask(p);
            }
            return p.LiveMask;
        }

        /// <summary>
        /// Changed is subscribed only for non-frozen sources, and the old subscription is removed
        /// first so one plane never listens to two sources.
        /// </summary>
        public void SetTexture(int index, BitmapSource source) {
            Plane p = planes[index];
            if (source == p.Source) return;
            if (p.Source != null && !p.Source.IsFrozen) p.Source.Changed -= p.SourceChanged;
            p.Source = source;
            p.CpuSource = null; p.CpuInput = null;
            p.SourceVersion = -1; p.Dirty = true;
            if (source != null && !source.IsFrozen) source.Changed += p.SourceChanged;
            if (presentationSuspended) return;
            // If a warped CPU surface is showing, it stays; the next Present resyncs it through
            // Dirty instead of flashing the unwarped image mid-pose.
            bool chosen = p.Surface != null && p.View.Source == (ImageSource)p.Surface
                       || p.Spare != null && p.View.Source == (ImageSource)p.Spare;
            if (!chosen) p.Display(hardware ? (ImageSource)source : CpuTexture(p));
            if (hardware && p.GpuTexture != null) p.GpuTexture.ImageSource = source;
            // At rest, WarpAtRest depends on the first plane's source, so a new texture can change
            // which views are shown.
            if (hardware && resting) ConfigurePlanes();
        }

        /// <summary>
        /// Offsets are indexed like the mesh vertices and given as fractions of the raster size;
        /// the cell bounds limit the rasterized cells. Returns false when suspended or when a frame
        /// is skipped, otherwise true, or the GPU result on the hardware path.
        /// </summary>
        public bool Present(Vector[] offsets, int left, int top, int right, int bottom) {
            if (presentationSuspended) return false;
            if (hardware) {
                // Leaving rest switches the planes to their GPU views.
                if (resting) { resting = false; ConfigurePlanes(); }
                return gpu.Present(offsets);
            }
            resting = false;
            try {
                foreach (Plane p in planes) {
                    // Hidden or empty planes are not warped and show their unwarped texture.
                    if (p.Source == null || p.Host.Visibility != Visibility.Visible) {
                        p.Display(CpuTexture(p)); continue;
                    }
                    if (p.Surface == null) {
                        p.Surface = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                        p.Original = new int[width*height];
                    }
                    // A zero timeout never blocks the UI thread; a surface still held by rendering
                    // fails the lock.
                    p.Locked = p.Surface.TryLock(new Duration(TimeSpan.Zero));
                    if (!p.Locked) {
                        // The shown buffer may still be held; write the other one instead. If both are
                        // held, skip this frame.
                        if (p.Spare == null) p.Spare = new WriteableBitmap(width, height, 96, 96,
                            PixelFormats.Pbgra32, null);
                        // Earlier planes already locked are unlocked in the finally block; the map
                        // and tile flags are not touched, so the next frame starts from the same
                        // state.
                        if (!p.Spare.TryLock(new Duration(TimeSpan.Zero))) return false;
                        var held = p.Surface; p.Surface = p.Spare; p.Spare = held; p.Locked = true;
                    }
                }
                // The map is allocated on the first CPU frame and after each size change or
                // workspace release.
                if (sourceIndex == null) { sourceIndex = new int[width*height]; fraction = new int[sourceIndex.Length];
                    strip = new int[Tile * width]; }

                MapPose(offsets, left, top, right, bottom);
                // Tiles warped now are painted with their new mapping, and tiles warped only last
                // frame are painted from the cleared map, which restores their source pixels.
                bool[] displayed = current, reconcile = previous;
                foreach (Plane p in planes) {
                    if (!p.Locked) continue;
                    // After a buffer swap the view still shows the other bitmap, so the whole
                    // surface is rewritten before only the touched tiles are painted.
                    if (p.Dirty || p.View.Source != (ImageSource)p.Surface) Synchronize(p);
                    ForRegions(displayed, reconcile,
                               region => Paint(p, region));
                    p.Display(p.Surface);
                }
                return true;
            } finally {
                foreach (Plane p in planes) if (p.Locked) { p.Surface.Unlock(); p.Locked = false; }
            }
        }

        /// <summary>
        /// Swaps the tile sets and clears the map only where last frame wrote it, so pixels not
        /// covered this frame read as unwarped without clearing the whole array.
        /// </summary>
        private void MapPose(Vector[] offsets, int left, int top, int right, int bottom) {
            bool[] displayed = previous; previous = current; current = displayed;
            Array.Clear(current, 0, current.Length);
            ForRegions(previous, null, ClearMap);

            for (int i = 0; i < origin.Length; i++) {
                double dx = offsets[i].X*width, dy = offsets[i].Y*height;
                // A vertex counts as moved when |dx| + |dy| exceeds 0.04 pixels; offset (0.0001,
                // 0) on a 640-wide raster gives dx = 0.064, so it counts.
                displaced[i] = Math.Abs(dx) + Math.Abs(dy) > 0.04;
                position[i] = new Point(origin[i].X + dx, origin[i].Y + dy);
            }
            int stride = columns + 1;
            // The cell range is widened by one on each side and clamped to the mesh; left 2 and
            // right 3 give cells x = 1 to 3 when columns > 3.
            for (int y = Math.Max(0, top - 1); y < Math.Min(rows, bottom + 1); y++)
            for (int x = Math.Max(0, left - 1); x < Math.Min(columns, right + 1); x++) {
                int p = y*stride + x;
                // Cells with no moved corner keep a zero map and copy their own pixels; others are
                // split into two triangles sharing the top-right to bottom-left diagonal.
                if (displaced[p] || displaced[p+1] || displaced[p+stride] || displaced[p+stride+1]) {
                    Triangle(p, p+1, p+stride);
                    Triangle(p+1, p+stride+1, p+stride);
                }
            }
        }

        /// <summary>
        /// Copies the unwarped texture into Original, using the changed rectangle reported by
        /// RasterPixels.Copy, or a full CopyPixels when it returns false, then writes that
        /// rectangle, or the whole raster when the view shows another buffer, into the surface.
        /// </summary>
        private void Synchronize(Plane p) {
            bool rewriteAll = p.View.Source != (ImageSource)p.Surface;
            Int32Rect dirty = Int32Rect.Empty;
            if (p.Dirty) {
                BitmapSource source = CpuTexture(p);
                if (!RasterPixels.Copy(source, p.Original, ref p.SourceVersion, out dirty)) {
                    source.CopyPixels(p.Original, width*4, 0);
                    rewriteAll = true;
                }
                p.Dirty = false;
            }
            if (rewriteAll) dirty = new Int32Rect(0, 0, width, height);
            if (!dirty.IsEmpty) p.Surface.WritePixels(dirty, p.Original, width*4, dirty.X, dirty.Y);
        }

        // Rasterizes one destination triangle, storing for each covered pixel the affine-mapped
        // source cell and its 8-bit fractions.
        private void Triangle(int ai, int bi, int ci) {
            Point a = position[ai];
            Point b = position[bi];
            Point c = position[ci];
            double dxb = b.X - a.X;
            double dyb = b.Y - a.Y;
            double dxc = c.X - a.X;
            double dyc = c.Y - a.Y;
            double det = dxb*dyc - dyb*dxc;
            // The threshold also rejects folded triangles with a negative determinant, so they
            // leave pixels unmapped.
            if (det < 0.0001) return;
            Point sourcePoint = origin[ai];
            Vector sxb = origin[bi] - sourcePoint;
            Vector sxc = origin[ci] - sourcePoint;
            // These four values are the inverse affine derivatives (source per destination pixel)
            // obtained by solving the two edge vectors with Cramer's rule.
            double sourceXdx = (sxb.X*dyc - sxc.X*dyb) / det;
            double sourceXdy = (sxc.X*dxb - sxb.X*dxc) / det;
            double sourceYdx = (sxb.Y*dyc - sxc.Y*dyb) / det;
            double sourceYdy = (sxc.Y*dxb - sxb.Y*dxc) / det;
            // Steps per destination pixel along a row, in 16.16 fixed point.
            int sourceXStep = (int)Math.Round(sourceXdx * 65536.0);
            int sourceYStep = (int)Math.Round(sourceYdx * 65536.0);
            // Covers rows whose centre row + 0.5 lies in [minY, maxY); minY 10.3 gives first =
            // ceil(9.8) = 10.
            int first = Math.Max(0, (int)Math.Ceiling(Math.Min(a.Y, Math.Min(b.Y, c.Y)) - 0.5));
            int last = Math.Min(height, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y)) - 0.5));
            for (int row = first; row < last; row++) {
                double lo = double.MaxValue, hi = double.MinValue;
                double y = row + 0.5;
                Cross(a, b, y, ref lo, ref hi);
                Cross(b, c, y, ref lo, ref hi);
                Cross(c, a, y, ref lo, ref hi);
                // Both edge crossings are needed; a row touching only a vertex has lo >= hi.
                if (lo >= hi) continue;       // the triangle does not span this row
                int start = Math.Max(0, (int)Math.Ceiling(lo - 0.5));
                int end = Math.Min(width, (int)Math.Ceiling(hi - 0.5));
                if (start >= end) continue;
                int rowTile = (row / Tile) * across;
                // Marks every tile the row span touches so this frame paints it.
                for (int tile = start / Tile; tile <= (end - 1) / Tile; tile++) current[rowTile + tile] = true;
                // The source point minus 0.5 places pixel centres so the integer part is the
                // top-left pixel of the bilinear cell.
                int sourceX = (int)Math.Round(65536.0 * (sourcePoint.X - 0.5
                                                       + (start + 0.5 - a.X) * sourceXdx
                                                       + (y           - a.Y) * sourceXdy));
                int sourceY = (int)Math.Round(65536.0 * (sourcePoint.Y - 0.5
                                                       + (start + 0.5 - a.X) * sourceYdx
                                                       + (y           - a.Y) * sourceYdy));
                int finish = row*width + end;
                for (int i = row*width + start; i < finish; i++) {
                    // The arithmetic shift floors negative positions, and the fraction keeps the
                    // top 8 bits of the 16 fractional bits.
                    int cellX = sourceX >> 16, cellY = sourceY >> 16;
                    int fx = (sourceX >> 8) & 255, fy = (sourceY >> 8) & 255;
                    // The unsigned compare catches negative cells and cells past width - 2 at
                    // once; clamping with fraction 0 or 256 picks the exact edge pixel, so on a
                    // 640-wide raster cell 639 becomes cell 638 with fx 256, which selects pixel
                    // 639.
                    if ((uint)cellX >= (uint)(width - 1)) { fx = cellX < 0 ? 0 : 256;
                        cellX = cellX < 0 ? 0 : width - 2; }
                    if ((uint)cellY >= (uint)(height - 1)) { fy = cellY < 0 ? 0 : 256;
                        cellY = cellY < 0 ? 0 : height - 2; }
                    sourceIndex[i] = cellY*width + cellX + 1;   // zero marks an unwritten pixel
                    // fy is shifted 9 places because fx can reach 256, which needs 9 bits.
                    fraction[i] = fx | (fy << 9);
                    sourceX += sourceXStep;
                    sourceY += sourceYStep;
                }
            }
        }

        /// <summary>
        /// Half-open test: a vertex on the scan line counts for only one of its edges, and
        /// horizontal edges never reach the division.
        /// </summary>
        private static void Cross(Point a, Point b, double y, ref double lo, ref double hi) {
            if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y)) {
                double x = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                lo = Math.Min(lo, x); hi = Math.Max(hi, x);
            }
        }

        /// <summary>
        /// Merges each run of adjacent flagged tiles in a tile row into one rectangle clipped to
        /// the raster; with width 100 and tiles 2-3 flagged, x = 64 and width = min(100, 128) - 64
        /// = 36.
        /// </summary>
        private void ForRegions(bool[] set, bool[] also, Action<Int32Rect> visit) {
            for (int row = 0; row < down; row++) {
                int tile = 0;
                while (tile < across) {
                    int i = row*across + tile;
                    if (!set[i] && !(also != null && also[i])) { tile++; continue; }
                    int first = tile;
                    while (++tile < across) {
                        i = row*across + tile;
                        if (!set[i] && !(also != null && also[i])) break;
                    }
                    int x = first * Tile, y = row * Tile;
                    visit(new Int32Rect(x, y, Math.Min(width, tile * Tile) - x, Math.Min(Tile, height - y)));
                }
            }
        }

        /// <summary>
        /// A zero entry makes Paint copy the source pixel in place.
        /// </summary>
        private void ClearMap(Int32Rect rect) {
            for (int y = rect.Y; y < rect.Y + rect.Height; y++)
                Array.Clear(sourceIndex, y*width + rect.X, rect.Width);
        }

        /// <summary>
        /// Blends two packed PBGRA pixels with weight f/256 toward b, f from 0 to 256. Blue and
        /// red, then green and alpha, are weighted in parallel, since each 8-bit channel times 256
        /// still fits its 16-bit lane; e.g. blue 255 against 0 with f 128 gives (255*128) &gt;&gt;
        /// 8 = 127.
        /// </summary>
        private static int Mix(int a, int b, int f) {
            int l = ((a & 0x00FF00FF) * (256-f) + (b & 0x00FF00FF) * f >> 8) & 0x00FF00FF;
            int h = ((a >> 8 & 0x00FF00FF) * (256-f) + (b >> 8 & 0x00FF00FF) * f) & unchecked((int)0xFF00FF00);
            return l | h;
        }

        /// <summary>
        /// Unwarped pixels copy Original at the same position; warped ones blend their four cell
        /// neighbours, with a shortcut when all four are fully transparent zeros.
        /// </summary>
        private void Paint(Plane p, Int32Rect rect) {
            int[] source = p.Original;
            int o = 0;
            for (int sy = rect.Y; sy < rect.Y + rect.Height; sy++) {
                int end = sy*width + rect.X + rect.Width;
                int col = end - rect.Width;
                while (col < end) {
                    int tl = sourceIndex[col] - 1;
                    if (tl < 0) { strip[o] = source[col]; } else {
                        int p00 = source[tl], p10 = source[tl+1], p01 = source[tl+width], p11 = source[tl+width+1];
                        if ((p00 | p10 | p01 | p11) == 0) { strip[o] = 0; } else {
                            int f = fraction[col], fx = f & 511;
                            strip[o] = Mix(Mix(p00, p10, fx), Mix(p01, p11, fx), f >> 9);
                        }
                    }
                    col++; o++;
                }
            }
            // The strip is packed with the region's own width as stride, matching the rectangle
            // written.
            p.Surface.WritePixels(rect, strip, rect.Width*4, 0);
        }

        public void Rest() {
            // While suspended the map buffers are already released, so only the flags are reset.
            if (presentationSuspended) {
                resting = true;
                Array.Clear(current, 0, current.Length); Array.Clear(previous, 0, previous.Length);
                return;
            }
            if (gpu != null) gpu.Rest();
            // Back at rest, clear the pose map and show each plane's unwarped texture.
            if (!resting) { resting = true; ConfigurePlanes(); }
            // Clears the map in every tile touched in the last two frames so the next Present
            // starts from an identity mapping.
            if (sourceIndex != null) ForRegions(current, previous, ClearMap);
            Array.Clear(current, 0, current.Length); Array.Clear(previous, 0, previous.Length);
            foreach (Plane p in planes) p.Display(hardware ? p.Source : CpuTexture(p));
        }

        // The source as a premultiplied PBGRA32 bitmap of the raster size. A matching source is used
        // directly; others are scaled and converted once per source change.
        private BitmapSource CpuTexture(Plane plane) {
            if (presentationSuspended || plane.Source == null) return null;
            if (plane.CpuSource != null) return plane.CpuSource;
            BitmapSource source = plane.Source;
            if (source.PixelWidth == width && source.PixelHeight == height
                && source.Format == PixelFormats.Pbgra32) return plane.CpuSource = source;
            if (plane.CpuInput == null) {
                // Scale the source to the raster size.
                if (source.PixelWidth != width || source.PixelHeight != height)
                    source = new TransformedBitmap(source,
                        new ScaleTransform((double)width / source.PixelWidth, (double)height / source.PixelHeight));
                if (source.Format != PixelFormats.Pbgra32)
                    source = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
                // A non-frozen source keeps the chain for its later changes.
                if (!plane.Source.IsFrozen) plane.CpuInput = source;
            } else {
                source = plane.CpuInput;
            }
            if (plane.Source.IsFrozen) {
                int[] frozenPixels = new int[width*height];
                source.CopyPixels(frozenPixels, width*4, 0);
                var frozen = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null,
                                                  frozenPixels, width*4);
                frozen.Freeze();
                return plane.CpuSource = frozen;
            }
            // A changing source is copied into a double-buffered writeable bitmap, locked without waiting.
            if (plane.CpuPixels == null) plane.CpuPixels = new int[width*height];
            source.CopyPixels(plane.CpuPixels, width*4, 0);
            if (plane.CpuSurface == null) plane.CpuSurface = new WriteableBitmap(width, height, 96, 96,
                PixelFormats.Pbgra32, null);
            // The lock never waits; when the shown buffer is held, the spare is written and
            // swapped in.
            if (!plane.CpuSurface.TryLock(new Duration(TimeSpan.Zero))) {
                if (plane.CpuSpare == null) plane.CpuSpare = new WriteableBitmap(width, height, 96, 96,
                    PixelFormats.Pbgra32, null);
                if (!plane.CpuSpare.TryLock(new Duration(TimeSpan.Zero))) {
                    // Both buffers are held; retry shortly.
                    if (plane.CpuRetry == null) {
                        plane.CpuRetry = new DispatcherTimer(DispatcherPriority.Background) {
                            Interval = TimeSpan.FromMilliseconds(16) };
                        plane.CpuRetry.Tick += delegate { plane.CpuRetry.Stop();
                            if (!hardware && resting) { plane.CpuSource = null; plane.Display(CpuTexture(plane)); } };
                    }
                    plane.CpuRetry.Start();
                    // The currently shown buffer is returned but not cached, so the timer tick
                    // rebuilds it on a resting CPU-path plane.
                    return plane.CpuSurface;
                }
                // Publish the completed spare and keep the previously visible one as the next spare.
                var shown = plane.CpuSurface; plane.CpuSurface = plane.CpuSpare; plane.CpuSpare = shown;
            }
            // Unlocking in finally keeps the buffer usable if the write throws.
            try { plane.CpuSurface.WritePixels(new Int32Rect(0, 0, width, height), plane.CpuPixels, width*4, 0); }
            finally { plane.CpuSurface.Unlock(); }
            return plane.CpuSource = plane.CpuSurface;
        }

        /// <summary>
        /// Drops the warp map and per-plane warp buffers and marks planes dirty so the next Present
        /// reallocates and resyncs them; the CPU texture caches are left alone.
        /// </summary>
        internal void ReleaseCpuWorkspace() {
            sourceIndex = fraction = null; strip = null;
            foreach (Plane p in planes) {
                p.Surface = null; p.Spare = null; p.Original = null; p.SourceVersion = -1; p.Dirty = true;
            }
        }
    }
}
