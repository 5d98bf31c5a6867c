/*
 * Draws atlas sprites and gradient-filled snow paths into a window through a DXGI composition swap
 * chain and a Direct2D render target, calling COM methods by vtable slot through delegates. The
 * DXGI factory, D3D11 device and context, Direct2D factory and shared atlas bitmap live in a
 * per-thread SharedGraphics cache counted by Users; new surfaces reuse it unless it is marked
 * Invalid. After the last user disposes, the cache waits GraphicsIdleGraceSeconds before
 * TrimIdleGraphics frees it. Callers get a surface from TryCreate, which returns null on failure
 * and sets LastFailure. Each frame they call Begin, then draws and clips, then End, which presents
 * and prunes cached path geometry.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DesktopFir {
    internal sealed class NativeGpuSurface : IDisposable {
        /// <summary>
        /// Seconds an unused cache survives after its last surface is disposed;
        /// IdleGraphicsWaitMilliseconds and TrimIdleGraphics both measure against it.
        /// </summary>
        internal const double GraphicsIdleGraceSeconds = 10;
        [DllImport("dxgi.dll")] static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);
        [DllImport("d3d11.dll")] static extern int D3D11CreateDevice(IntPtr adapter, uint type, IntPtr software, uint flags, IntPtr levels, uint count, uint sdk, out IntPtr device, out uint level, out IntPtr context);
        [DllImport("dcomp.dll")] static extern int DCompositionCreateDevice(IntPtr dxgi, ref Guid iid, out IntPtr device);
        [DllImport("d2d1.dll")] static extern int D2D1CreateFactory(uint type, ref Guid iid, IntPtr options, out IntPtr factory);
        /// <summary>
        /// Each non-zero pointer holds one reference that Dispose releases; factory, device and
        /// context are extra references to the objects held by the shared cache.
        /// </summary>
        IntPtr factory, adapter, device, context, composition, target, visual, swap, d2d, render, atlas;
        /// <summary>
        /// Bound to vtable slots of render and swap at the end of Create and reused every frame;
        /// they are null until Create finishes.
        /// </summary>
        BeginDraw begin; ClearDraw clear; EndDraw end; DrawBitmap draw; SetTransform transform; Present present; PushAxisClip pushClip; PopAxisClip popClip;
        /// <summary>
        /// True while render holds a non-identity transform, so a reset to identity is issued only
        /// when one is needed.
        /// </summary>
        bool transformed;
        /// <summary>
        /// Created lazily: the gradient stops and brush on the first DrawSnow, the layer, unit
        /// circle and atlas bitmap brush on the first masked draw.
        /// </summary>
        IntPtr snowBrush, snowStops, shadowLayer, shadowCircle, shadowMaskBrush;
        PushLayer pushLayer; PopLayer popLayer; SetTransform maskTransform;
        /// <summary>
        /// Incremented by Begin; stamps cached paths as seen and drives the pruning that End runs
        /// every 120 frames.
        /// </summary>
        int frameNumber;
        /// <summary>
        /// Version is the SnowPath version the Geometry was built from, and Seen is the frame it
        /// was last drawn in; a Version of -1 forces the first build.
        /// </summary>
        sealed class CachedPath { internal int Version, Seen; internal IntPtr Geometry; }
        readonly System.Collections.Generic.Dictionary<long, CachedPath> snowPaths = new System.Collections.Generic.Dictionary<long, CachedPath>();
        /// <summary>
        /// Scratch list of ids to remove, so the dictionary is not changed while it is being
        /// enumerated.
        /// </summary>
        readonly System.Collections.Generic.List<long> stalePaths = new System.Collections.Generic.List<long>();
        /// <summary>
        /// ThreadStatic, so each thread has its own cache and surfaces on different threads never
        /// share a device.
        /// </summary>
        [ThreadStatic] static SharedGraphics sharedGraphics;
        SharedGraphics graphics;
        /// <summary>
        /// Per-thread counters that only count events; nothing here reads them.
        /// </summary>
        [ThreadStatic] internal static int DeviceCreateCount;
        [ThreadStatic] internal static int DeviceReuseCount;
        [ThreadStatic] internal static int DeviceReleaseCount;
        [ThreadStatic] internal static int AtlasCreateCount;
        [ThreadStatic] internal static int AtlasShareCount;
        /// <summary>
        /// Static but not ThreadStatic, so it holds the last failure message from any thread.
        /// </summary>
        internal static string LastFailure;
        /// <summary>
        /// The instance atlas is keyed by array reference and size, so changing the same array in
        /// place does not cause a re-upload.
        /// </summary>
        byte[] currentAtlasPixels;
        int currentAtlasWidth, currentAtlasHeight;
        /// <summary>
        /// Users counts live surfaces. IdleSince is the time the last one left, and 0 while the
        /// cache is in use. Invalid blocks reuse. Atlas holds its own reference, separate from each
        /// surface's.
        /// </summary>
        sealed class SharedGraphics { internal IntPtr Factory, Device, Context, D2DFactory, Atlas; internal byte[] AtlasPixels; internal int AtlasWidth, AtlasHeight, Users; internal string Name; internal double IdleSince; internal bool Invalid; }
        internal int MaskedDraws { get; private set; }
        internal string AdapterName { get; private set; }
        /// <summary>
        /// OutOfMemory and ThreadAbort propagate. Any other failure is recorded and marks the cache
        /// Invalid, so the next creation builds a new device. Dispose then frees the partly built
        /// objects and, as the last user, releases the invalid cache at once.
        /// </summary>
        internal static NativeGpuSurface TryCreate(IntPtr hwnd, int width, int height, byte[] pixels, int atlasWidth, int atlasHeight) {
            NativeGpuSurface result = new NativeGpuSurface();
            try { result.Create(hwnd, width, height, pixels, atlasWidth, atlasHeight); return result; }
            catch (Exception exception) {
                if (exception is OutOfMemoryException || exception is System.Threading.ThreadAbortException) throw;
                LastFailure = exception.Message;
                if (result.graphics != null) result.graphics.Invalid = true;
                SnowRenderDiagnostics.Record("gpu-fallback", exception);
                result.Dispose(); return null;
            }
        }
        /// <summary>
        /// Reads the vtable pointer stored at the start of the COM object, then the function
        /// pointer in slot index. For example, index 3 on a 64-bit process reads offset 24.
        /// </summary>
        static T Method<T>(IntPtr self, int index) where T : class { return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), index * IntPtr.Size), typeof(T)) as T; }
        /// <summary>
        /// Only negative HRESULTs throw; zero and positive success codes pass through.
        /// </summary>
        static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
        /// <summary>
        /// QueryInterface is slot 0 of every COM interface; the returned pointer carries a
        /// reference that the caller must release.
        /// </summary>
        static IntPtr Query(IntPtr value, string id) { Guid guid = new Guid(id); IntPtr result; Check(Method<QueryInterface>(value, 0)(value, ref guid, out result)); return result; }
        /// <summary>
        /// The steps run in a fixed order: trim the cache, acquire the shared device, make the swap
        /// chain, wire it into the window's composition tree, build the Direct2D target on buffer
        /// 0, then the atlas and the delegates. Any failing Check throws out to TryCreate.
        /// </summary>
        void Create(IntPtr hwnd, int width, int height, byte[] pixels, int atlasWidth, int atlasHeight) {
            // Trimming first frees an expired or invalid idle cache before the reuse decision
            // below.
            TrimIdleGraphics(SnowFlight.Now);
            if (sharedGraphics != null && !sharedGraphics.Invalid) {
                // When the cache is reused, the instance takes its own reference on each object,
                // so the Releases in Dispose stay balanced.
                graphics = sharedGraphics; graphics.Users++; graphics.IdleSince = 0;
                factory = graphics.Factory; device = graphics.Device; context = graphics.Context;
                Marshal.AddRef(factory); Marshal.AddRef(device); Marshal.AddRef(context);
                AdapterName = graphics.Name; DeviceReuseCount++;
            } else CreateGraphics();
            // The swap chain matches the given width and height, with two buffers; fields not set
            // here stay zero.
            SwapDesc desc = new SwapDesc { Width = (uint)width, Height = (uint)height, Format = 87, Sample = new SizeU { Width = 1 }, Usage = 0x20, Buffers = 2, SwapEffect = 3, Alpha = 1 };
            Check(Method<CreateCompositionSwap>(factory, 24)(factory, device, ref desc, IntPtr.Zero, out swap));
            // The temporary DXGI interface is released in the finally block whether or not the
            // composition device is created.
            IntPtr dxgiDevice = Query(device, "54ec77fa-1377-44e6-8c32-88fd5f44c84c"); try {
                Guid compositionId = new Guid("c37ea93a-e7aa-450d-b16f-9746cb0407f3"); Check(DCompositionCreateDevice(dxgiDevice, ref compositionId, out composition));
            } finally { Marshal.Release(dxgiDevice); }
            // The target is bound to hwnd, the visual shows the swap chain, the target shows the
            // visual, and Commit applies the tree.
            Check(Method<CreateTarget>(composition, 6)(composition, hwnd, true, out target));
            Check(Method<CreateObject>(composition, 7)(composition, out visual));
            Check(Method<SetObject>(visual, 15)(visual, swap));
            Check(Method<SetObject>(target, 3)(target, visual));
            Check(Method<Commit>(composition, 3)(composition));

            // The Direct2D factory is made once per cache and shared afterwards; each surface adds
            // its own reference below.
            if (graphics.D2DFactory == IntPtr.Zero) { Guid d2dId = new Guid("06152247-6f50-465a-9245-118bfd3b6007"); Check(D2D1CreateFactory(0, ref d2dId, IntPtr.Zero, out graphics.D2DFactory)); }
            d2d = graphics.D2DFactory; Marshal.AddRef(d2d); Guid bufferId = new Guid("cafcb56c-6ac3-4889-bf47-9e23bbd260ec");
            // The local buffer reference is released in the finally block once the render target
            // has been attempted.
            IntPtr buffer; Check(Method<GetBuffer>(swap, 9)(swap, 0, ref bufferId, out buffer)); try {
                TargetProperties target = new TargetProperties { Format = new PixelFormat { Format = 87, Alpha = 1 }, DpiX = 96, DpiY = 96 };
                Check(Method<CreateSurfaceTarget>(d2d, 15)(d2d, buffer, ref target, out render));
            } finally { Marshal.Release(buffer); }
            // Must run after render and graphics exist, because UpdateAtlas uses both.
            UpdateAtlas(pixels, atlasWidth, atlasHeight);
            begin = Method<BeginDraw>(render, 48); clear = Method<ClearDraw>(render, 47); end = Method<EndDraw>(render, 49); draw = Method<DrawBitmap>(render, 26); transform = Method<SetTransform>(render, 30); present = Method<Present>(swap, 8); pushClip = Method<PushAxisClip>(render, 45); popClip = Method<PopAxisClip>(render, 46);
        }
        /// <summary>
        /// Gives the instance an atlas bitmap. It first tries to share the cache's bitmap when the
        /// pixel array is the same, and otherwise uploads the pixels. Afterwards it makes the new
        /// bitmap the cache's atlas if the cache recorded a different array.
        /// </summary>
        internal void UpdateAtlas(byte[] pixels, int width, int height) {
            // Returns early only when an atlas already exists for the very same array and size.
            if (atlas != IntPtr.Zero && object.ReferenceEquals(currentAtlasPixels, pixels) && currentAtlasWidth == width && currentAtlasHeight == height) return;
            // Needs 4 bytes per pixel; a 256×128 atlas needs 131072 bytes. The product is computed
            // as long so large sizes cannot overflow int.
            if (pixels == null || width <= 0 || height <= 0 || pixels.Length != (long)width * height * 4) throw new ArgumentException("Invalid atlas size.");
            IntPtr bitmap = IntPtr.Zero; try {
                if (graphics.Atlas != IntPtr.Zero && object.ReferenceEquals(graphics.AtlasPixels, pixels) && graphics.AtlasWidth == width && graphics.AtlasHeight == height) {
                    Guid bitmapId = new Guid("a2296057-ea42-4099-983b-539fb6505426");
                    int shared = Method<CreateSharedBitmap>(render, 6)(render, ref bitmapId, graphics.Atlas, IntPtr.Zero, out bitmap);
                    // On a failed share, any returned pointer is released, so bitmap stays zero
                    // and the pixels are uploaded instead.
                    if (shared >= 0) AtlasShareCount++; else Release(ref bitmap);
                }
                if (bitmap == IntPtr.Zero) {
                    BitmapProperties properties = new BitmapProperties { Format = new PixelFormat { Format = 87, Alpha = 1 }, DpiX = 96, DpiY = 96 };
                    SizeU size = new SizeU { Width = (uint)width, Height = (uint)height };
                    // The array is pinned so the native copy reads a fixed address; the row pitch
                    // is width*4.
                    GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                    try { Check(Method<CreateBitmap>(render, 4)(render, size, handle.AddrOfPinnedObject(), (uint)(width * 4), ref properties, out bitmap)); }
                    finally { handle.Free(); }
                    AtlasCreateCount++;
                }
                // The cache takes its own reference before releasing its previous atlas, so both
                // the cache and this instance own the bitmap.
                if (!object.ReferenceEquals(graphics.AtlasPixels, pixels) || graphics.AtlasWidth != width || graphics.AtlasHeight != height) {
                    IntPtr oldGraphicsAtlas = graphics.Atlas; Marshal.AddRef(bitmap); graphics.Atlas = bitmap; graphics.AtlasPixels = pixels; graphics.AtlasWidth = width; graphics.AtlasHeight = height; Release(ref oldGraphicsAtlas);
                }
                // The mask brush was built on the previous atlas, so it is dropped here and
                // PushShadowMask rebuilds it along with maskTransform.
                Release(ref shadowMaskBrush); maskTransform = null;
                // Ownership moves from the local into atlas; zeroing the local keeps the finally
                // block from releasing it. Any earlier exception lets the finally block free the
                // partial bitmap.
                Release(ref atlas); atlas = bitmap; bitmap = IntPtr.Zero;
                currentAtlasPixels = pixels; currentAtlasWidth = width; currentAtlasHeight = height;
            } finally { Release(ref bitmap); }
        }
        /// <summary>
        /// Lists up to 16 adapters, skipping those whose description flags contain bit 2, and tries
        /// a hardware device on each in order until one succeeds. Every adapter reference and the
        /// DXGI factory are released in the finally block either way. It then starts a new cache
        /// with Users 1 that holds its own references.
        /// </summary>
        void CreateGraphics() {
            Guid factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387"); IntPtr dxgi; Check(CreateDXGIFactory1(ref factoryId, out dxgi));
            var adapters = new System.Collections.Generic.List<Adapter>();
            try {
                var enumerate = Method<EnumAdapters>(dxgi, 12);
                for (uint i = 0; i < 16; i++) {
                    // Enumeration stops at the first index that fails.
                    IntPtr value; if (enumerate(dxgi, i, out value) < 0) break; AdapterDesc desc; int hr = Method<GetAdapterDesc>(value, 10)(value, out desc);
                    if (hr >= 0 && (desc.Flags & 2) == 0) adapters.Add(new Adapter { Pointer = value, Description = desc });
                    else Marshal.Release(value);
                }
                foreach (Adapter item in adapters) {
                    IntPtr deviceValue, contextValue; uint level; int hr = D3D11CreateDevice(item.Pointer, 0, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7, out deviceValue, out level, out contextValue);
                    // The name comes from a fixed 128-character field, so trailing NULs are
                    // trimmed.
                    if (hr >= 0) { device = deviceValue; context = contextValue; AdapterName = item.Description.Name.TrimEnd('\0'); break; }
                }
                // Thrown when no adapter produced a device; TryCreate turns it into a null result.
                if (device == IntPtr.Zero) throw new NotSupportedException(AppLanguage.T("Аппаратный Direct3D недоступен."));
                factory = Query(dxgi, "50c83a1c-e072-4c48-87b0-3630fa36a6d0");
            } finally { foreach (var item in adapters) Marshal.Release(item.Pointer); Marshal.Release(dxgi); }
            // Replaces any earlier cache for this thread; an older invalid cache stays with its
            // remaining users until the last one disposes it.
            graphics = sharedGraphics = new SharedGraphics { Factory = factory, Device = device, Context = context, Users = 1, Name = AdapterName };
            Marshal.AddRef(factory); Marshal.AddRef(device); Marshal.AddRef(context);
            // Records whether this is the thread's first device or a later one.
            DeviceCreateCount++; SnowRenderDiagnostics.RecordState(DeviceCreateCount == 1 ? "gpu-device-created" : "gpu-device-recreated");
        }
        /// <summary>
        /// Returns -1 when there is no cache or it is still in use. Otherwise it returns the grace
        /// time left, clamped to 0–10 s, with a minimum of 1 ms. For example, idle for 3.2 s gives
        /// 6800, and idle for 12 s gives 1.
        /// </summary>
        internal static int IdleGraphicsWaitMilliseconds(double now) {
            SharedGraphics cached = sharedGraphics;
            if (cached == null || cached.Users != 0) return -1;
            double ms = Math.Min(GraphicsIdleGraceSeconds, Math.Max(0, GraphicsIdleGraceSeconds - (now - cached.IdleSince))) * 1000;
            return Math.Max(1, (int)Math.Ceiling(ms));
        }
        /// <summary>
        /// Frees only an unused cache, and only when forced, Invalid, or idle for at least the
        /// grace period. Returns true when it freed the cache.
        /// </summary>
        internal static bool TrimIdleGraphics(double now, bool force = false) {
            SharedGraphics cached = sharedGraphics;
            if (cached == null || cached.Users != 0 || (!force && !cached.Invalid && now - cached.IdleSince < GraphicsIdleGraceSeconds)) return false;
            ReleaseGraphics(cached); return true;
        }
        static void ReleaseGraphics(SharedGraphics cached) {
            Release(ref cached.Atlas); cached.AtlasPixels = null;
            Release(ref cached.D2DFactory); Release(ref cached.Context); Release(ref cached.Device); Release(ref cached.Factory);
            // The thread slot is cleared only if it still points at this cache; a newer cache may
            // already have replaced it.
            if (sharedGraphics == cached) sharedGraphics = null;
            DeviceReleaseCount++; SnowRenderDiagnostics.RecordState("gpu-device-released");
        }
        internal void Begin() {
            frameNumber++;
            // ColorF defaults to all zero, so every frame starts fully transparent, and any
            // transform left from the previous frame is reset.
            begin(render); ColorF clearValue = new ColorF(); clear(render, ref clearValue); if (transformed) { MatrixF identity = new MatrixF { M11 = 1, M22 = 1 }; transform(render, ref identity); transformed = false; }
        }
        /// <summary>
        /// Fills a path of at least three points with a vertical gradient. Geometry is cached by
        /// path Id and rebuilt only when the path Version changes, and the path is placed by
        /// translating to its position relative to the origin.
        /// </summary>
        internal void DrawSnow(SnowPath path, double originX, double originY) {
            if (path.Count < 3) return;
            if (snowBrush == IntPtr.Zero) {
                // Three stops fade from white to a pale blue-grey; the brush start and end points
                // are moved to each path's Top and Bottom below.
                GradientStopF[] stops = { new GradientStopF { Position = 0, Color = new ColorF { R = 1, G = 1, B = 1, A = 1 } }, new GradientStopF { Position = 0.45f, Color = new ColorF { R = 0.955f, G = 0.978f, B = 0.995f, A = 1 } }, new GradientStopF { Position = 1, Color = new ColorF { R = 0.79f, G = 0.86f, B = 0.91f, A = 1 } } };
                GCHandle stopHandle = GCHandle.Alloc(stops, GCHandleType.Pinned); try { Check(Method<CreateGradientStops>(render, 9)(render, stopHandle.AddrOfPinnedObject(), 3, 0, 0, out snowStops)); }
                finally { stopHandle.Free(); }
                LinearProperties brushProperties = new LinearProperties { Start = new PointF(0, -32), End = new PointF(0, 0) };
                Check(Method<CreateLinearBrush>(render, 10)(render, ref brushProperties, IntPtr.Zero, snowStops, out snowBrush));
            }
            CachedPath cached;
            if (!snowPaths.TryGetValue(path.Id, out cached)) { cached = new CachedPath { Version = -1 }; snowPaths.Add(path.Id, cached); }
            cached.Seen = frameNumber;
            if (cached.Version != path.Version) {
                Release(ref cached.Geometry);
                Check(Method<CreateObject>(d2d, 10)(d2d, out cached.Geometry));
                IntPtr sink; Check(Method<CreateObject>(cached.Geometry, 17)(cached.Geometry, out sink));
                var handle = GCHandle.Alloc(path.Coordinates, GCHandleType.Pinned);
                // The first point opens the figure; AddLines starts 8 bytes into the pinned array,
                // skipping that first point, and adds the remaining Count-1 points.
                try { Method<BeginFigure>(sink, 5)(sink, new PointF(path.Coordinates[0], path.Coordinates[1]), 0); Method<AddLines>(sink, 6)(sink, IntPtr.Add(handle.AddrOfPinnedObject(), 8), (uint)(path.Count - 1)); Method<EndFigure>(sink, 8)(sink, 1); Check(Method<Commit>(sink, 9)(sink)); }
                finally { handle.Free(); Marshal.Release(sink); }
                cached.Version = path.Version;
            }
            // For example, path.X 120 with originX 100 gives Dx 20.
            MatrixF matrix = new MatrixF { M11 = 1, M22 = 1, Dx = (float)(path.X - originX), Dy = (float)(path.Y - originY) };
            transform(render, ref matrix); transformed = true;
            Method<SetBrushPoint>(snowBrush, 8)(snowBrush, new PointF(0f, (float)path.Top));
            // The end point is kept at least 0.1 below the start so the gradient never has zero
            // length; Top = Bottom = 50 gives an end of 50.1.
            Method<SetBrushPoint>(snowBrush, 9)(snowBrush, new PointF(0f, (float)Math.Max(path.Top + 0.1, path.Bottom)));
            Method<FillGeometry>(render, 23)(render, cached.Geometry, snowBrush, IntPtr.Zero);
        }
        /// <summary>
        /// Draws an atlas region rotated by angle degrees about the destination centre, optionally
        /// inside a shadow mask layer that is always popped.
        /// </summary>
        internal void Draw(System.Windows.Rect source, System.Windows.Rect destination, float opacity, double angle, SnowSpriteMask mask = null, double originX = 0, double originY = 0) {
            if (destination.IsEmpty || opacity <= 0) return;
            if (mask != null) PushShadowMask(mask, originX, originY);
            try {
            if (Math.Abs(angle) > 0.0001) {
                double radians = angle * Math.PI / 180, c = Math.Cos(radians), s = Math.Sin(radians);
                double cx = destination.X + destination.Width * 0.5, cy = destination.Y + destination.Height * 0.5;
                // Rotates, then translates so the centre maps onto itself. At 90° with centre
                // (10,20), Dx = 30 and Dy = 10, and the point (10,20) maps to 20·(−1)+30 = 10 and
                // 10·1+10 = 20.
                MatrixF matrix = new MatrixF { M11 = (float)c, M12 = (float)s, M21 = (float)-s, M22 = (float)c, Dx = (float)(cx - cx * c + cy * s), Dy = (float)(cy - cx * s - cy * c) };
                transform(render, ref matrix); transformed = true;
            } else if (transformed) { MatrixF identity = new MatrixF { M11 = 1, M22 = 1 }; transform(render, ref identity); transformed = false; }
            bool exactCopy = IsExactAtlasCopy(source, destination, angle);
            System.Windows.Rect sampleBounds = source;
            // Non-exact draws shrink the source by min(0.55, 0.499·size) per side, so filtered
            // samples stay inside the sprite's cell. A width of 10 becomes 8.9; a width of 0.8
            // keeps 0.0016.
            if (!exactCopy) { double ix = Math.Min(0.55, source.Width * 0.499), iy = Math.Min(0.55, source.Height * 0.499); sampleBounds = new System.Windows.Rect(source.X + ix, source.Y + iy, source.Width - ix * 2, source.Height - iy * 2); }
            RectF s0 = new RectF(sampleBounds), d0 = new RectF(destination); draw(render, atlas, ref d0, opacity, 1, ref s0);
            } finally { if (mask != null) PopShadowMask(); }
        }
        /// <summary>
        /// Draws with an arbitrary pose that replaces the whole transform. A non-invertible pose
        /// draws nothing, and the source is always inset.
        /// </summary>
        internal void DrawAffine(System.Windows.Rect source, System.Windows.Rect destination, float opacity, System.Windows.Media.Matrix pose, SnowSpriteMask mask = null, double originX = 0, double originY = 0) {
            if (destination.IsEmpty || opacity <= 0 || !pose.HasInverse) return;
            if (mask != null) PushShadowMask(mask, originX, originY);
            try {
            MatrixF matrix = new MatrixF { M11 = (float)pose.M11, M12 = (float)pose.M12, M21 = (float)pose.M21, M22 = (float)pose.M22, Dx = (float)pose.OffsetX, Dy = (float)pose.OffsetY };
            transform(render, ref matrix); transformed = true;
            double ix = Math.Min(0.55, source.Width * 0.499), iy = Math.Min(0.55, source.Height * 0.499);
            RectF sampleBounds = new RectF(new System.Windows.Rect(source.X + ix, source.Y + iy, source.Width - ix * 2, source.Height - iy * 2)); RectF destinationBounds = new RectF(destination);
            draw(render, atlas, ref destinationBounds, opacity, 1, ref sampleBounds);
            } finally { if (mask != null) PopShadowMask(); }
        }
        void ResetTransform() { if (transformed) { MatrixF identity = new MatrixF { M11 = 1, M22 = 1 }; transform(render, ref identity); transformed = false; } }
        /// <summary>
        /// Pushes a layer clipped to an ellipse that fills mask.Bounds, shifted by the origin. The
        /// layer's opacity comes from the atlas, mapped so that mask.Source lands on those bounds
        /// and rotated by mask.Angle about their centre.
        /// </summary>
        void PushShadowMask(SnowSpriteMask mask, double originX, double originY) {
            if (shadowLayer == IntPtr.Zero) Check(Method<CreateLayer>(render, 13)(render, IntPtr.Zero, out shadowLayer));
            if (shadowCircle == IntPtr.Zero) { EllipseF unit = new EllipseF { RadiusX = 1, RadiusY = 1 }; Check(Method<CreateEllipse>(d2d, 7)(d2d, ref unit, out shadowCircle)); }
            if (shadowMaskBrush == IntPtr.Zero) { Check(Method<CreateBitmapBrush>(render, 7)(render, atlas, IntPtr.Zero, IntPtr.Zero, out shadowMaskBrush)); maskTransform = Method<SetTransform>(shadowMaskBrush, 5); }
            if (pushLayer == null) { pushLayer = Method<PushLayer>(render, 40); popLayer = Method<PopLayer>(render, 41); }
            // The transform is reset first so the layer and brush are set in untransformed render
            // coordinates.
            ResetTransform(); System.Windows.Rect source = mask.Source, raw = mask.Bounds; raw.Offset(-originX, -originY);
            double xScale = raw.Width / source.Width, yScale = raw.Height / source.Height;
            System.Windows.Media.Matrix brush = System.Windows.Media.Matrix.Identity;
            // For example, a source of 32×32 at (64,0) and raw bounds of 16×16 at (100,50) give a
            // scale of 0.5 and a translation of (68,50), so atlas point (64,0) maps to (100,50).
            brush.Scale(xScale, yScale); brush.Translate(raw.X - source.X * xScale, raw.Y - source.Y * yScale);
            brush.RotateAt(mask.Angle, raw.X + raw.Width * 0.5, raw.Y + raw.Height * 0.5);
            MatrixF maskMatrix = new MatrixF { M11 = (float)brush.M11, M12 = (float)brush.M12, M21 = (float)brush.M21, M22 = (float)brush.M22, Dx = (float)brush.OffsetX, Dy = (float)brush.OffsetY };
            maskTransform(shadowMaskBrush, ref maskMatrix);
            // The unit circle is scaled to 35/36 of the half-size and centred; for 16×16 bounds
            // the radii are about 7.78.
            LayerParameters parameters = new LayerParameters { Content = new RectF(raw),
                Geometry = shadowCircle, Antialias = 0, OpacityBrush = shadowMaskBrush, Opacity = 1,
                MaskTransform = new MatrixF { M11 = (float)(raw.Width * 0.5 * 35 / 36), M22 = (float)(raw.Height * 0.5 * 35 / 36), Dx = (float)(raw.X + raw.Width * 0.5), Dy = (float)(raw.Y + raw.Height * 0.5) }
            };
            // MaskedDraws counts pushes and appears in End's failure message.
            pushLayer(render, ref parameters, shadowLayer); MaskedDraws++;
        }
        /// <summary>
        /// Clears the transform left by the masked draw before the layer is popped.
        /// </summary>
        void PopShadowMask() { ResetTransform(); popLayer(render); }
        /// <summary>
        /// True only for an unrotated, same-size draw with whole-number source edges and
        /// destination origin, where pixels map one to one. For example, source (32,0,16,16) to
        /// destination (100,50,16,16) is true, while a destination X of 100.5 is false.
        /// </summary>
        internal static bool IsExactAtlasCopy(System.Windows.Rect source, System.Windows.Rect destination, double angle) {
            return angle == 0 && source.Width == destination.Width && source.Height == destination.Height && source.X == Math.Floor(source.X) && source.Y == Math.Floor(source.Y) && source.Width == Math.Floor(source.Width) && source.Height == Math.Floor(source.Height) && destination.X == Math.Floor(destination.X) && destination.Y == Math.Floor(destination.Y);
        }
        /// <summary>
        /// The clip is pushed in untransformed coordinates, so any transform is reset first; each
        /// call needs a matching PopClip.
        /// </summary>
        internal void PushClip(System.Windows.Rect bounds) { if (transformed) { MatrixF identity = new MatrixF { M11 = 1, M22 = 1 }; transform(render, ref identity); transformed = false; } RectF value = new RectF(bounds); pushClip(render, ref value, 1); }
        internal void PopClip() { popClip(render); }
        internal bool End(bool sync = true) {
            // Present runs only if EndDraw succeeded, with sync interval 1 when sync is set and 0
            // otherwise; a skipped Present leaves presentHr at 0.
            ulong tag1, tag2; int hr = end(render, out tag1, out tag2); int presentHr = hr >= 0 ? present(swap, (uint)(sync ? 1 : 0), 0) : 0;
            bool ok = hr >= 0 && presentHr >= 0;
            if (!ok) LastFailure = string.Format("D2D EndDraw=0x{0:X8}, Present=0x{1:X8}, tags={2}/{3}, maskedDraws={4}", hr, presentHr, tag1, tag2, MaskedDraws);
            // On failure, the cache is marked Invalid so later surfaces create a new device.
            if (!ok && graphics != null) { graphics.Invalid = true; SnowRenderDiagnostics.RecordState("gpu-device-invalid"); }
            // Every 120th frame, paths not drawn within the previous 120 frames are freed; at
            // frame 240, entries with Seen below 120 are removed.
            if (frameNumber % 120 == 0) { stalePaths.Clear(); foreach (var item in snowPaths) if (item.Value.Seen < frameNumber - 120) stalePaths.Add(item.Key); foreach (long id in stalePaths) { CachedPath value = snowPaths[id]; Release(ref value.Geometry); snowPaths.Remove(id); } }
            return ok;
        }
        /// <summary>
        /// Frees instance resources, then leaves the cache. The last user drops the shared atlas
        /// and either frees an invalid cache or starts its idle grace period. A second call finds
        /// every pointer zero and graphics null, so it changes nothing.
        /// </summary>
        public void Dispose() {
            foreach (CachedPath item in snowPaths.Values) Release(ref item.Geometry);
            snowPaths.Clear(); Release(ref snowBrush); Release(ref snowStops); Release(ref shadowMaskBrush); Release(ref shadowCircle); Release(ref shadowLayer); currentAtlasPixels = null; currentAtlasWidth = currentAtlasHeight = 0; Release(ref atlas); Release(ref render); Release(ref d2d); Release(ref visual); Release(ref target); Release(ref composition); Release(ref swap); Release(ref context); Release(ref device); Release(ref adapter); Release(ref factory);
            if (graphics != null && --graphics.Users == 0) {
                Release(ref graphics.Atlas); graphics.AtlasPixels = null;
                if (graphics.Invalid) ReleaseGraphics(graphics); else graphics.IdleSince = SnowFlight.Now;
            } graphics = null;
        }
        /// <summary>
        /// Zeroes the pointer after releasing it, so a repeated call does nothing.
        /// </summary>
        static void Release(ref IntPtr value) { if (value == IntPtr.Zero) return; Marshal.Release(value); value = IntPtr.Zero; }
        sealed class Adapter { public IntPtr Pointer; public AdapterDesc Description; }
        /// <summary>
        /// Stores edges rather than a size, converted from the WPF Rect.
        /// </summary>
        struct RectF { public float Left, Top, Right, Bottom; public RectF(System.Windows.Rect r) { Left = (float)r.Left; Top = (float)r.Top; Right = (float)r.Right; Bottom = (float)r.Bottom; } }
        struct PointF { public float X, Y; public PointF(float x, float y) { X = x; Y = y; } }
        /// <summary>
        /// Sequential layout with a 128-character Unicode name; CreateGraphics reads Name and
        /// Flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct AdapterDesc { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name; public uint Vendor, Device, Subsystem, Revision; public UIntPtr VideoMemory, SystemMemory, SharedMemory; public uint LuidLow; public int LuidHigh; public uint Flags; }
        /// <summary>
        /// Every delegate below takes the COM object as its first argument; int results are
        /// HRESULTs passed to Check, and void methods report nothing.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void AddLines(IntPtr self, IntPtr points, uint count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void BeginDraw(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void BeginFigure(IntPtr self, PointF point, uint begin);
        [StructLayout(LayoutKind.Sequential)] struct BitmapProperties { public PixelFormat Format; public float DpiX, DpiY; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void ClearDraw(IntPtr self, ref ColorF color);
        [StructLayout(LayoutKind.Sequential)] struct ColorF { public float R, G, B, A; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Commit(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateBitmap(IntPtr self, SizeU size, IntPtr pixels, uint pitch, ref BitmapProperties properties, out IntPtr bitmap);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateBitmapBrush(IntPtr self, IntPtr bitmap, IntPtr bitmapProperties, IntPtr brushProperties, out IntPtr brush);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateCompositionSwap(IntPtr self, IntPtr device, ref SwapDesc desc, IntPtr output, out IntPtr swap);
        [StructLayout(LayoutKind.Sequential)] struct EllipseF { public PointF Center; public float RadiusX, RadiusY; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateEllipse(IntPtr self, ref EllipseF ellipse, out IntPtr geometry);
        [StructLayout(LayoutKind.Sequential)] struct GradientStopF { public float Position; public ColorF Color; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateGradientStops(IntPtr self, IntPtr stops, uint count, uint gamma, uint extend, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateLayer(IntPtr self, IntPtr size, out IntPtr layer);
        [StructLayout(LayoutKind.Sequential)] struct LinearProperties { public PointF Start, End; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateLinearBrush(IntPtr self, ref LinearProperties properties, IntPtr brush, IntPtr stops, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateObject(IntPtr self, out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateSharedBitmap(IntPtr self, ref Guid iid, IntPtr source, IntPtr properties, out IntPtr bitmap);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateSurfaceTarget(IntPtr self, IntPtr surface, ref TargetProperties properties, out IntPtr target);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateTarget(IntPtr self, IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool top, out IntPtr target);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void DrawBitmap(IntPtr self, IntPtr bitmap, ref RectF destination, float opacity, uint interpolation, ref RectF source);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EndDraw(IntPtr self, out ulong tag1, out ulong tag2);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void EndFigure(IntPtr self, uint end);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumAdapters(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void FillGeometry(IntPtr self, IntPtr geometry, IntPtr brush, IntPtr opacity);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetAdapterDesc(IntPtr self, out AdapterDesc desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetBuffer(IntPtr self, uint index, ref Guid iid, out IntPtr value);
        /// <summary>
        /// Field order and types must match the native layout, since the struct is passed by
        /// reference to PushLayer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct LayerParameters { public RectF Content; public IntPtr Geometry; public uint Antialias; public MatrixF MaskTransform; public float Opacity; public IntPtr OpacityBrush; public uint Options; }
        [StructLayout(LayoutKind.Sequential)] struct MatrixF { public float M11, M12, M21, M22, Dx, Dy; }
        [StructLayout(LayoutKind.Sequential)] struct PixelFormat { public uint Format, Alpha; }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void PopAxisClip(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void PopLayer(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Present(IntPtr self, uint sync, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void PushAxisClip(IntPtr self, ref RectF bounds, uint antialias);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void PushLayer(IntPtr self, ref LayerParameters parameters, IntPtr layer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int QueryInterface(IntPtr self, ref Guid id, out IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetBrushPoint(IntPtr self, PointF point);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetObject(IntPtr self, IntPtr value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void SetTransform(IntPtr self, ref MatrixF matrix);
        [StructLayout(LayoutKind.Sequential)] struct SizeU { public uint Width, Height; }
        /// <summary>
        /// Fields Create leaves unset, such as Stereo, Scaling and Flags, are zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct SwapDesc { public uint Width, Height, Format; public int Stereo; public SizeU Sample; public uint Usage, Buffers, Scaling, SwapEffect, Alpha, Flags; }
        [StructLayout(LayoutKind.Sequential)] struct TargetProperties { public uint Type; public PixelFormat Format; public float DpiX, DpiY; public uint Usage, MinimumLevel; }
    }
}
