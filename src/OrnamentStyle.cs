/*
 * Recolours decoration bitmaps, tracks this process's context menu windows, and crops packed
 * bitmaps. OrnamentStyle.Apply first resolves any Basis style, then looks up a per-source,
 * per-shape cache of weak references. On a miss it builds a ColorTransform, which holds a
 * 256-entry tone table plus tint settings. It then copies the source as Bgra32 and transforms each
 * pixel into premultiplied output, weighted by an optional material raster. The result is a frozen
 * Pbgra32 bitmap. OwnMenuVisibility keeps two concurrent handle sets updated from menu events, and
 * PackedImage copies one rectangle into a new frozen bitmap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {
    /// <summary>
    /// Tint, brightness, contrast, saturation and light edits for decoration bitmaps.
    /// Results are cached per source bitmap and shape.
    /// </summary>
    internal struct OrnamentStyle : IEquatable<OrnamentStyle> {
        /// <summary>
        /// The weak table drops a source's entry once that source is collected, and results sit
        /// behind WeakReferences, so a collected result just counts as a miss and is rebuilt.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource,
            Dictionary<string, Dictionary<OrnamentStyle, WeakReference>>>
            cache = new System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource,
            Dictionary<string, Dictionary<OrnamentStyle, WeakReference>>>();

        sealed class ColorTransform {
            readonly bool tint;
            readonly double paleShoulder, red, green, blue, saturation;
            /// <summary>
            /// Light, contrast and brightness are folded into this table once, so each pixel
            /// channel costs only one lookup.
            /// </summary>
            readonly byte[] tone = new byte[256];

            public ColorTransform(OrnamentStyle style, string shape) {
                tint = style.Tint.HasValue;
                paleShoulder = Array.IndexOf(Catalog.BallColors, shape) >= 0 ? 0.86 : 0.52;
                var color = style.Tint ?? default(Color);
                red = color.R / 255.0; green = color.G / 255.0; blue = color.B / 255.0;
                saturation = SaturationScale(style.Saturation);
                // Contrast 0 gives factor 1, contrast 1 gives about 2.93 and contrast -1 about
                // 0.34; the stretch pivots on 0.42 below.
                double contrast = Math.Pow(2.0, 1.55 * style.Contrast);
                for (int i = 0; i < tone.Length; i++) {
                    double x = i / 255.0;
                    // Both branches leave 0 and 1 fixed; Light 1 at x = 0.25 gives 0.25 + 0.78 *
                    // 0.75 * 0.5 = 0.5425.
                    if (style.Light >= 0)
                        x += style.Light * 0.78 * (1.0 - x) * Math.Sqrt(x);
                    else
                        x *= 1.0 + style.Light * 0.92 * (1.0 - x);
                    x = Math.Max(0, Math.Min(1, (x - 0.42) * contrast + 0.42));
                    // Positive brightness blends toward white and negative scales toward black, so
                    // -1 maps every entry to 0.
                    x = style.Brightness >= 0 ? x + (1.0 - x) * style.Brightness : x * (1.0 + style.Brightness);
                    tone[i] = Byte(255.0 * x);
                }
            }

            /// <summary>
            /// origR reads byte k+2, which is red in Bgra32, and takes the tint's red, so each tint
            /// component lands on its own channel. The result is premultiplied by alpha with
            /// rounding: tone 200 at alpha 128 gives (25600 + 127) / 255 = 100.
            /// </summary>
            public void Apply(byte[] p, int k, int a, double weight) {
                double origR = p[k + 2], origG = p[k + 1], origB = p[k];
                double red = origR, green = origG, blue = origB;
                if (tint) {
                    double high = Math.Max(origR, Math.Max(origG, origB));
                    double shoulder = Math.Min(origR, Math.Min(origG, origB));
                    // The luma is mostly the largest channel, with 17% perceptual weighting.
                    double luma = high * 0.83 + (0.213 * origR + 0.715 * origG + 0.072 * origB) * 0.17;
                    // The smallest tint component measures paleness. A white tint (1) with
                    // shoulder 0.86 lifts luma to 255 * (0.86 + 0.14 * l^0.42), while a tint with
                    // any zero component leaves luma unchanged.
                    double quality = Math.Min(this.red, Math.Min(this.green, this.blue));
                    luma = 255.0 * (paleShoulder * quality + (1.0 - paleShoulder * quality) * Math.Pow(luma / 255.0, 1.0 - 0.58 * quality));
                    double bright = shoulder / 255.0;
                    // Fourth power of the darkest channel: near-white pixels stay white under the
                    // tint, and a darkest channel of 128 adds only about 6%.
                    double fill = bright * bright * bright * bright;
                    red = luma * (this.red + (1.0 - this.red) * fill);
                    green = luma * (this.green + (1.0 - this.green) * fill);
                    blue = luma * (this.blue + (1.0 - this.blue) * fill);
                    // A weight of 0 keeps the original colour, and 1 takes the full tint.
                    red = origR + (red - origR) * weight;
                    green = origG + (green - origG) * weight;
                    blue = origB + (blue - origB) * weight;
                }
                // Saturation scales each channel's distance from the Rec. 709 luma, so a scale of
                // 0 turns the pixel grey.
                double y = 0.213 * red + 0.715 * green + 0.072 * blue;
                p[k] = (byte)((tone[Byte(y + (blue - y) * saturation)] * a + 127) / 255);
                p[k + 1] = (byte)((tone[Byte(y + (green - y) * saturation)] * a + 127) / 255);
                p[k + 2] = (byte)((tone[Byte(y + (red - y) * saturation)] * a + 127) / 255);
            }
        }

        public OrnamentBasis Basis;
        public Color? Tint;
        public double Brightness;
        public double Contrast;
        public double Saturation;
        public double Light;

        /// <summary>
        /// When true, Apply returns the source itself without copying.
        /// </summary>
        public bool IsDefault {
            get { return Basis == null && Tint == null && Brightness == 0 && Contrast == 0 && Saturation == 0 && Light == 0; }
        }

        /// <summary>
        /// Ignores this instance and returns the all-zero style.
        /// </summary>
        internal OrnamentStyle WithOriginalColor() { return default(OrnamentStyle); }

        /// <summary>
        /// The static object.Equals handles a null Basis on either side. Equal styles hash equally
        /// because GetHashCode combines the same six fields, which the cache dictionary relies on.
        /// </summary>
        public bool Equals(OrnamentStyle other) {
            return Equals(Basis, other.Basis) && Tint == other.Tint && Brightness == other.Brightness &&
                Contrast == other.Contrast && Saturation == other.Saturation && Light == other.Light;
        }

        public override bool Equals(object value) { return value is OrnamentStyle && Equals((OrnamentStyle) value); }

        public override int GetHashCode() {
            int result = Tint.GetHashCode() * 31 + Brightness.GetHashCode();
            result = ((result * 31 + Contrast.GetHashCode()) * 31 + Saturation.GetHashCode()) * 31 + Light.GetHashCode();
            return result * 31 + (Basis == null ? 0 : Basis.GetHashCode());
        }

        /// <summary>
        /// A null shape shares the cache key "" with an empty shape.
        /// </summary>
        public BitmapSource Apply(BitmapSource source) { return Apply(source, null); }

        /// <summary>
        /// Applies the basis style first, if any, then the tone, tint and saturation edits.
        /// </summary>
        public BitmapSource Apply(BitmapSource source, string shape) {
            if (source == null || IsDefault) return source;
            if (Basis != null) {
                var basis = Basis.Value;
                var restored = basis.Apply(source, shape);
                // The struct copy lets Basis be cleared without touching this, and the recursive
                // call ends because next has no basis.
                var next = this;
                next.Basis = null;
                return next.IsDefault ? restored : next.Apply(restored, shape);
            }
            // The lock is per source bitmap, so work on different sources can run in parallel.
            var byShape = cache.GetOrCreateValue(source);
            lock (byShape) {
                string staticKey = shape ?? "";
                Dictionary<OrnamentStyle, WeakReference> byStyle;
                if (!byShape.TryGetValue(staticKey, out byStyle))
                    byShape.Add(staticKey, byStyle = new Dictionary<OrnamentStyle, WeakReference>());

                WeakReference cached;
                // A dead weak reference falls through, and its entry is overwritten below.
                if (byStyle.TryGetValue(this, out cached)) {
                    var value = cached.Target as BitmapSource;
                    if (value != null) return value;
                }
                var colorTransform = new ColorTransform(this, shape);
                var raster = OrnamentMaterial.For(shape);
                int width = source.PixelWidth, height = source.PixelHeight;
                var sourceBgra = source.Format == PixelFormats.Bgra32
                    ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                var pixels = new byte[width * height * 4];
                sourceBgra.CopyPixels(pixels, width * 4, 0);

                for (int k = 0; k < pixels.Length; k += 4) {
                    int a = pixels[k + 3];
                    // Zeroing colour keeps fully transparent pixels valid in premultiplied form.
                    if (a == 0) {
                        pixels[k] = pixels[k + 1] = pixels[k + 2] = 0;
                        continue;
                    }
                    double weight = raster == null ? 1.0 :
                        raster.At((k / 4) % width, (k / 4) / width, width, height) / 255.0;
                    colorTransform.Apply(pixels, k, a, weight);
                }
                var hardware = OrnamentHardware.For(shape);
                // Protect runs after the colour pass and before the bitmap is built, so anything
                // it writes into pixels ends up in the result.
                if (hardware != null)
                    hardware.Protect(source, pixels);
                // The format is Pbgra32 because ColorTransform.Apply already multiplied colour by
                // alpha.
                var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null,
                    pixels, width * 4);
                // Freezing lets the cached bitmap be shared across threads.
                bitmap.Freeze();
                // Sources over 200000 pixels, for example 500 × 500, keep at most 2 styles per
                // shape, and others keep 6. Reaching the cap clears every entry, not just the
                // oldest.
                if (byStyle.Count >= (width * height > 200000 ? 2 : 6)) byStyle.Clear();
                byStyle[this] = new WeakReference(bitmap);
                return bitmap;
            }
        }

        /// <summary>
        /// A single-colour proxy for the decoration's glow: the tint (or the basis colour) with
        /// this style's saturation applied.
        /// </summary>
        public Color EmissionColor(Color original) {
            // Tint wins over the basis colour, which wins over the original.
            var color = Tint ?? (Basis == null ? original : Basis.Value.EmissionColor(original));
            double luma = 0.213 * color.R + 0.715 * color.G + 0.072 * color.B;
            double factor = SaturationScale(Saturation);
            return Color.FromRgb(Byte(luma + (color.R - luma) * factor),
                Byte(luma + (color.G - luma) * factor),
                Byte(luma + (color.B - luma) * factor));
        }

        static double SaturationScale(double value) {
            // Positive values count 1.5 times, so 0.5 gives 1.75; -1 or lower gives 0.
            return Math.Max(0.0, 1.0 + value * (value > 0.0 ? 1.5 : 1.0));
        }

        /// <summary>
        /// Rounds half up and clamps: 254.6 gives 255 and -3 gives 0.
        /// </summary>
        static byte Byte(double value) { return (byte) Math.Max(0, Math.Min(255, value + 0.5)); }
    }

    /// <summary>Tracks this process's own context menu windows and whether any of them is open.</summary>
    static class OwnMenuVisibility {
        /// <summary>
        /// Keys are window handles and the byte values are unused: known holds live menu windows
        /// and visible holds the open ones.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<long, byte>
            known = new System.Collections.Concurrent.ConcurrentDictionary<long, byte>(),
            visible = new System.Collections.Concurrent.ConcurrentDictionary<long, byte>();

        internal static bool AnyOpen { get { return !visible.IsEmpty; } }

        internal static bool IsMenuWindow(IntPtr handle) { return known.ContainsKey(handle.ToInt64()); }

        internal static void Track(System.Windows.Forms.ContextMenuStrip menu) {
            // The closures share this handle, and 0 means no window is recorded.
            long handle = 0;
            Action forget = () => {
                // Resetting to 0 stops later Opened or Closed events from re-adding a destroyed
                // handle.
                if (handle != 0) { byte ignored; visible.TryRemove(handle, out ignored); known.TryRemove(handle, out ignored); }
                handle = 0;
            };
            // A recreated window handle is recorded again.
            menu.HandleCreated += (sender, args) => { handle = menu.Handle.ToInt64(); known[handle] = 0; };
            menu.HandleDestroyed += (sender, args) => forget();
            menu.Disposed += (sender, args) => forget();
            menu.Opened += (sender, args) => { if (handle != 0) visible[handle] = 0; };
            menu.Closed += (sender, args) => {
                if (handle != 0) { byte ignored; visible.TryRemove(handle, out ignored); }
            };
            // HandleCreated will not fire for a handle that already exists, so it is recorded
            // here.
            if (menu.IsHandleCreated) { handle = menu.Handle.ToInt64(); known[handle] = 0; }
        }
    }

    /// <summary>Exact packed crops that keep the source's format, palette and resolution.</summary>
    static class PackedImage {
        internal static BitmapSource Crop(BitmapSource source, Int32Rect bounds) {
            // Rounds bits up to whole bytes, so 5 pixels at 1 bit need 1 byte; checked throws
            // instead of wrapping.
            int stride = checked((bounds.Width * source.Format.BitsPerPixel + 7) / 8);
            var pixels = new byte[checked(stride * bounds.Height)];
            source.CopyPixels(bounds, pixels, stride, 0);
            // Keeping the palette and DPI keeps indexed formats valid and sizes unchanged.
            var result = BitmapSource.Create(bounds.Width, bounds.Height, source.DpiX, source.DpiY,
                source.Format, source.Palette, pixels, stride);
            result.Freeze();
            return result;
        }
    }
}
