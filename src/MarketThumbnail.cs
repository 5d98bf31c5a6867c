/*
 * Turns a WPF element tree into a fixed 200×245 thumbnail, packs it as a size-capped PNG in
 * Base64, and turns such strings back into bitmaps after strict checks. Capture renders the tree
 * onto a flat background. Encode re-renders any bitmap to the same size, then tries lossier
 * re-quantizations in turn until the PNG fits in MaxBytes. Encode and Decode both run the PNG
 * bytes through the same chunk validator, so Encode refuses output that Decode's chunk checks
 * would reject. MarketThumbnailLoader fetches encoded strings by ID through a supplied delegate,
 * with at most two fetches in flight, retries once on transient failures, and keeps up to sixty
 * decoded results in a first-in, first-out cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir
{
    internal static class MarketThumbnail
    {
        internal const int Width = 200;
        internal const int Height = 245;
        /// <summary>
        /// Upper bound on raw PNG bytes (64 KiB), enforced by Encode, Decode and ValidatePng.
        /// </summary>
        internal const int MaxBytes = 65536;
        /// <summary>
        /// Fill behind every thumbnail; Capture also uses it as the reference colour when deciding
        /// whether anything visible was drawn.
        /// </summary>
        static readonly Color Background = Color.FromRgb(239, 243, 247);

        /// <summary>
        /// Must run on the element's dispatcher thread, since VerifyAccess throws otherwise. No
        /// usable size, full transparency, or output almost indistinguishable from the background
        /// all surface as the same InvalidOperationException.
        /// </summary>
        internal static BitmapSource Capture(FrameworkElement tree)
        {
            if (tree == null) throw new ArgumentNullException("tree");
            tree.VerifyAccess();
            tree.UpdateLayout();
            var scale0 = tree.ActualWidth;
            var height0 = tree.ActualHeight;
            if (!Finite(scale0) || !Finite(height0) || scale0 <= 0 || height0 <= 0 || scale0 > 32768 || height0 > 32768 || tree.Opacity <= 0)
                throw new InvalidOperationException("Tree preview is not ready.");
            // The clip is lifted so descendants drawn outside the element's box count toward the
            // bounds; the finally block restores it and re-runs layout even when capture throws.
            var previous = tree.Clip;
            try
            {
                tree.Clip = null;
                tree.UpdateLayout();
                var source = VisualTreeHelper.GetDescendantBounds(tree);
                // The union keeps the element's full layout box, including its empty areas, even
                // when the children cover less of it.
                source.Union(new Rect(0, 0, scale0, height0));
                if (source.IsEmpty || !Finite(source.X) || !Finite(source.Y) || !Finite(source.Width) || !Finite(source.Height) ||
                    source.Width <= 0 || source.Height <= 0 || source.Width > 32768 || source.Height > 32768)
                    throw new InvalidOperationException("Tree preview bounds are invalid.");
                // Fits the content inside a 6-pixel margin on each side, keeping the aspect ratio.
                // Example: bounds of 400×300 give scale min(188/400, 233/300) = 0.47, so a 188×141
                // image is placed at (6, 52).
                var scale = Math.Min((double)(Width - 12) / source.Width, (double)(Height - 12) / source.Height);
                var destination = new Rect((Width - source.Width * scale) / 2.0, (Height - source.Height * scale) / 2.0,
                    source.Width * scale, source.Height * scale);
                // The absolute viewbox maps exactly the union bounds onto the destination; Fill
                // causes no distortion because destination already has the same aspect ratio.
                var brush = new VisualBrush(tree) {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = source,
                    Stretch = Stretch.Fill,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top
                };
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.DrawRectangle(new SolidColorBrush(Background), null, new Rect(0, 0, Width, Height));
                    context.DrawRectangle(brush, null, destination);
                }
                var image = Render(visual);
                // Render produces Pbgra32, so each pixel's bytes come in B, G, R, A order; the
                // test below ignores alpha.
                var pixels = new byte[Width * Height * 4];
                image.CopyPixels(pixels, Width * 4, 0);
                var nonWhite = 0;
                // A pixel counts as drawn when any colour channel differs from the background by
                // more than 3. Fewer than 16 such pixels is treated as a blank capture.
                for (var i = 0; i < pixels.Length; i += 4)
                    if (Math.Abs(pixels[i] - Background.B) > 3 || Math.Abs(pixels[i + 1] - Background.G) > 3 || Math.Abs(pixels[i + 2] - Background.R) > 3) nonWhite++;
                if (nonWhite < 16) throw new InvalidOperationException("Tree preview is not ready.");
                return image;
            }
            finally
            {
                tree.Clip = previous;
                tree.UpdateLayout();
            }
        }

        /// <summary>
        /// Accepts bitmaps up to 8192 pixels per side and 16,777,216 pixels in total. On success it
        /// returns Base64 of a PNG of exactly Width×Height.
        /// </summary>
        internal static string Encode(BitmapSource image)
        {
            if (image == null) throw new ArgumentNullException("image");
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0 || image.PixelWidth > 8192 || image.PixelHeight > 8192 ||
                (long)image.PixelWidth * image.PixelHeight > 16777216L)
                throw new InvalidDataException("Invalid thumbnail dimensions.");
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(Background), null, new Rect(0, 0, Width, Height));
                // Scales up or down to fit, then centres. Example: a 400×245 input scales by 0.5
                // to 200×122.5 at y = 61.25, leaving background bands above and below.
                var scale = Math.Min((double)Width / image.PixelWidth, (double)Height / image.PixelHeight);
                var w = image.PixelWidth * scale;
                var h = image.PixelHeight * scale;
                context.DrawImage(image, new Rect((Width - w) / 2.0, (Height - h) / 2.0, w, h));
            }
            var rendered = Render(visual);
            // Alpha is dropped here; the opaque background rectangle was drawn first over the
            // whole area.
            var rgb = new FormatConvertedBitmap(rendered, PixelFormats.Rgb24, null, 0);
            rgb.Freeze();
            var result = EncodeRgb(rgb);
            // Fallbacks run in order of increasing loss and stop at the first PNG within MaxBytes.
            // Each attempt starts again from the full rgb bitmap, not from the previous attempt's
            // output.
            foreach (var bits in new[] { 2, 3 })
            {
                if (result.Length <= MaxBytes) break;
                result = EncodeRgb(CompactChannels(rgb, bits));
            }
            foreach (var colours in new[] { 256, 128, 64 })
            {
                if (result.Length <= MaxBytes) break;
                result = EncodeRgb(CompactColours(rgb, colours));
            }
            if (result.Length > MaxBytes) throw new InvalidDataException("Thumbnail is too large.");
            // Checks the encoder's own output against the chunk rules that Decode applies.
            ValidatePng(result);
            return Convert.ToBase64String(result);
        }

        static byte[] EncodeRgb(BitmapSource image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var buffer = new MemoryStream())
            {
                encoder.Save(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Expects an Rgb24 bitmap of exactly Width×Height. Builds a palette of at most limit
        /// colours, then replaces each pixel with its nearest palette entry by squared RGB
        /// distance. Results are cached per distinct colour, so each colour searches the palette
        /// only once.
        /// </summary>
        static BitmapSource CompactColours(BitmapSource image, int limit)
        {
            var palette = new BitmapPalette(image, limit).Colors;
            var pixels = new byte[Width * Height * 3];
            image.CopyPixels(pixels, Width * 3, 0);
            var cache = new Dictionary<int, Color>();
            for (var i = 0; i < pixels.Length; i += 3)
            {
                // Packs R, G and B into one key; for example, (16, 32, 48) becomes 0x102030.
                var key = pixels[i] << 16 | pixels[i + 1] << 8 | pixels[i + 2];
                Color match;
                if (!cache.TryGetValue(key, out match))
                {
                    var best = int.MaxValue;
                    match = palette[0];
                    foreach (var candidate in palette)
                    {
                        int r = pixels[i] - candidate.R, g = pixels[i + 1] - candidate.G, b = pixels[i + 2] - candidate.B;
                        var distance = r * r + g * g + b * b;
                        // Strict less-than keeps the earliest entry on ties, and an exact match
                        // ends the search early.
                        if (distance < best) { best = distance; match = candidate; if (distance == 0) break; }
                    }
                    cache.Add(key, match);
                }
                pixels[i] = match.R; pixels[i + 1] = match.G; pixels[i + 2] = match.B;
            }
            var result = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Rgb24, null, pixels, Width * 3);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Rounds each channel to the nearest multiple of 2^bits and clamps at 255. With bits = 2,
        /// 13 becomes (13 + 2) / 4 * 4 = 12, and 254 becomes 256, which is clamped to 255.
        /// </summary>
        static BitmapSource CompactChannels(BitmapSource image, int bits)
        {
            var pixels = new byte[Width * Height * 3];
            image.CopyPixels(pixels, Width * 3, 0);
            var step = 1 << bits;
            var half = step / 2;
            for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)Math.Min(255, (pixels[i] + half) / step * step);
            var result = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Rgb24, null, pixels, Width * 3);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Returns null for a null or empty string. Other malformed input becomes
        /// InvalidDataException, while unrelated exceptions pass through unchanged.
        /// </summary>
        internal static BitmapSource Decode(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            // 87384 is the Base64 length of MaxBytes bytes: ceil(65536 / 3) = 21846 groups of 4
            // characters.
            if (base64.Length > 87384 || base64.Length % 4 != 0) throw new InvalidDataException("Invalid thumbnail data.");
            // Only the standard alphabet and '=' are allowed, so whitespace, which
            // FromBase64String would skip, is rejected.
            for (var i = 0; i < base64.Length; i++)
            {
                var c = base64[i];
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '='))
                    throw new InvalidDataException("Invalid thumbnail data.");
            }
            try
            {
                var bytes = Convert.FromBase64String(base64);
                // Re-encoding and comparing rejects non-canonical Base64, such as padding bits
                // left non-zero, so each image has exactly one accepted string.
                if (bytes.Length > MaxBytes || Convert.ToBase64String(bytes) != base64) throw new InvalidDataException("Invalid thumbnail data.");
                // The chunk checks run before the WPF decoder sees the bytes.
                ValidatePng(bytes);
                using (var stream = new MemoryStream(bytes, false))
                {
                    // OnLoad reads the whole stream immediately, so the frame stays usable after
                    // the using block disposes the stream.
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (frame.PixelWidth != Width || frame.PixelHeight != Height) throw new InvalidDataException("Invalid thumbnail dimensions.");
                    // Copying through Bgra32 into a new frozen bitmap gives every result the same
                    // pixel format, whether the PNG held RGB or RGBA.
                    var normalized = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                    var pixels = new byte[Width * Height * 4];
                    normalized.CopyPixels(pixels, Width * 4, 0);
                    var result = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, pixels, Width * 4);
                    result.Freeze();
                    return result;
                }
            }
            catch (Exception error)
            {
                if (error is InvalidDataException) throw;
                // Base64 and decoder failures are wrapped, so callers catch a single exception
                // type for bad data.
                if (error is FormatException || error is ArgumentException || error is NotSupportedException || error is IOException || error is System.Runtime.InteropServices.COMException)
                    throw new InvalidDataException("Invalid thumbnail PNG.", error);
                throw;
            }
        }

        static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        static BitmapSource Render(DrawingVisual visual)
        {
            var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Reads a big-endian unsigned 32-bit value, the byte order PNG uses.
        /// </summary>
        static uint Number(byte[] bytes, int offset)
        {
            return (uint)bytes[offset] << 24 | (uint)bytes[offset + 1] << 16 | (uint)bytes[offset + 2] << 8 | bytes[offset + 3];
        }

        /// <summary>
        /// Bitwise CRC-32 with the reflected polynomial 0xEDB88320 and all-ones initial and final
        /// XOR, the checksum PNG stores for each chunk.
        /// </summary>
        static uint Crc(byte[] bytes, int offset, int length)
        {
            uint crc = 0xffffffff;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= bytes[i];
                for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc ^ 0xffffffff;
        }

        /// <summary>
        /// Accepts only a narrow shape: the signature, IHDR first, up to four pHYs, gAMA, sRGB or
        /// cHRM chunks before the image data, one or more non-empty IDAT chunks, then an empty IEND
        /// ending exactly at the last byte.
        /// </summary>
        static void ValidatePng(byte[] bytes)
        {
            var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (bytes == null || bytes.Length < 57 || bytes.Length > MaxBytes) throw new InvalidDataException("Invalid thumbnail PNG.");
            for (var i = 0; i < signature.Length; i++) if (bytes[i] != signature[i]) throw new InvalidDataException("Invalid thumbnail PNG.");
            // seen counts ancillary chunks, data records that an IDAT has appeared, and ended
            // records a valid IEND.
            int offset = 8, seen = 0; bool header = false, data = false, ended = false, after = false;
            while (offset < bytes.Length)
            {
                // Every chunk needs 12 bytes of framing around its data: length, type and CRC.
                if (bytes.Length - offset < 12) throw new InvalidDataException("Invalid thumbnail PNG.");
                var declared = Number(bytes, offset);
                // The length is compared while still unsigned, so values of 2^31 or more are
                // rejected instead of turning negative when cast.
                if (declared > bytes.Length - offset - 12) throw new InvalidDataException("Invalid thumbnail PNG.");
                var length = (int)declared;
                var type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
                // The CRC covers the 4 type bytes plus the data, starting at offset + 4.
                if (Crc(bytes, offset + 4, length + 4) != Number(bytes, offset + 8 + length))
                    throw new InvalidDataException("Invalid thumbnail PNG checksum.");
                if (!header)
                {
                    // IHDR must match the fixed thumbnail size and use 8-bit depth, colour type 2
                    // (RGB) or 6 (RGBA), and zero compression, filter and interlace methods. A
                    // later second IHDR falls to the last branch and is rejected.
                    if (type != "IHDR" || length != 13 || Number(bytes, offset + 8) != Width || Number(bytes, offset + 12) != Height ||
                        bytes[offset + 16] != 8 || bytes[offset + 17] != 2 && bytes[offset + 17] != 6 ||
                        bytes[offset + 18] != 0 || bytes[offset + 19] != 0 || bytes[offset + 20] != 0)
                        throw new InvalidDataException("Invalid thumbnail dimensions or format.");
                    header = true;
                }
                else if (type == "IDAT") { if (after || length == 0) throw new InvalidDataException("Invalid thumbnail PNG data."); data = true; }
                else if (type == "IEND") { if (!data || length != 0 || offset + 12 != bytes.Length) throw new InvalidDataException("Invalid thumbnail PNG end."); ended = true; }
                else { if (data) after = true; if (data || ++seen > 4 || !(type == "pHYs" && length == 9 && bytes[offset + 16] <= 1 || type == "gAMA" && length == 4 ||
                    type == "sRGB" && length == 1 && bytes[offset + 8] <= 3 || type == "cHRM" && length == 32)) throw new InvalidDataException("Unsupported thumbnail PNG chunk."); }
                offset += 12 + length;
            }
            // Bytes that end on a chunk boundary without an IEND still fail here.
            if (!ended) throw new InvalidDataException("Incomplete thumbnail PNG.");
        }
    }

    /// <summary>
    /// The cache and the eviction queue are guarded by sync. The semaphore caps in-flight
    /// fetch-and-decode work at two across all callers.
    /// </summary>
    internal sealed class MarketThumbnailLoader
    {
        internal const int CacheLimit = 60;
        private readonly Func<string, CancellationToken, Task<string>> fetch;
        private readonly SemaphoreSlim slots = new SemaphoreSlim(2, 2);
        private readonly object sync = new object();
        private readonly Dictionary<string, BitmapSource> cache = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Records cache keys in insertion order for eviction; a cache hit does not move a key.
        /// </summary>
        private readonly Queue<string> order = new Queue<string>();

        internal MarketThumbnailLoader(Func<string, CancellationToken, Task<string>> fetch)
        {
            if (fetch == null) throw new ArgumentNullException("fetch");
            this.fetch = fetch;
        }

        /// <summary>
        /// IDs longer than 36 characters are refused. A failed first attempt is retried once, after
        /// 700 ms, only when Transient accepts the error. If the token is cancelled, the check in
        /// the catch rethrows as cancellation before any retry.
        /// </summary>
        internal async Task<BitmapSource> LoadAsync(string id, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 36) throw new ArgumentException("Invalid thumbnail ID.");
            try { return await LoadOnce(id, cancel).ConfigureAwait(false); }
            catch (Exception error)
            {
                cancel.ThrowIfCancellationRequested();
                if (!Transient(error)) throw;
            }
            await Task.Delay(700, cancel).ConfigureAwait(false);
            return await LoadOnce(id, cancel).ConfigureAwait(false);
        }

        /// <summary>
        /// HTTP 408 and 5xx service errors count as transient, as do the listed network-level
        /// WebException statuses and IOExceptions wrapping a socket error or such a WebException.
        /// Other 4xx codes do not.
        /// </summary>
        internal static bool Transient(Exception error)
        {
            var service = error as MarketServiceException;
            if (service != null) return service.HttpStatus == 408 || service.HttpStatus >= 500 && service.HttpStatus <= 599;
            var web = error as WebException;
            if (web != null) return web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ConnectFailure ||
                web.Status == WebExceptionStatus.ReceiveFailure || web.Status == WebExceptionStatus.SendFailure || web.Status == WebExceptionStatus.PipelineFailure ||
                web.Status == WebExceptionStatus.ConnectionClosed || web.Status == WebExceptionStatus.KeepAliveFailure ||
                web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ProxyNameResolutionFailure;
            return error is IOException && (error.InnerException is SocketException || error.InnerException is WebException && Transient(error.InnerException));
        }

        /// <summary>
        /// The cache is checked before and again after taking a slot. A caller that waited while
        /// another load stored the same ID therefore gets the cached image without fetching again.
        /// </summary>
        private async Task<BitmapSource> LoadOnce(string id, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            lock (sync) { BitmapSource found; if (cache.TryGetValue(id, out found)) return found; }
            await slots.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                cancel.ThrowIfCancellationRequested();
                lock (sync) { BitmapSource found; if (cache.TryGetValue(id, out found)) return found; }
                var encoded = await fetch(id, cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                // An empty fetch result decodes to null. It is returned but not cached, so the
                // next call fetches again.
                var image = MarketThumbnail.Decode(encoded); cancel.ThrowIfCancellationRequested();
                if (image != null)
                {
                    lock (sync)
                    {
                        // Two concurrent loads of the same ID can both fetch; only the first to
                        // reach this point stores its image.
                        if (!cache.ContainsKey(id))
                        {
                            // Evicts from the front of the queue until there is room. With a limit
                            // of 60, storing the 61st distinct ID drops the first one stored.
                            while (cache.Count >= CacheLimit) { var old = order.Dequeue(); cache.Remove(old); }
                            cache.Add(id, image); order.Enqueue(id);
                        }
                    }
                }
                return image;
            }
            finally { slots.Release(); }
        }
    }
}
