/*
 * Lets a consumer copy only the changed parts of a registered bitmap. Register attaches the pixel
 * array to the bitmap in a weak table. Changed records dirty rectangles in a 128-slot ring under a
 * growing version number. Copy brings the caller's array up to date from the caller's last seen
 * version.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DesktopFir
{
    internal static class RasterPixels
    {
        private sealed class Buffer
        {
            public int[] Pixels;
            public long Version;
            public readonly Int32Rect[] Changes = new Int32Rect[128];
        }
        private static readonly ConditionalWeakTable<BitmapSource, Buffer> buffers =
            new ConditionalWeakTable<BitmapSource, Buffer>();
        public static void Register(BitmapSource image, int[] pixels)
        {
            buffers.Add(image, new Buffer { Pixels = pixels });
        }

        public static void Changed(BitmapSource image, Int32Rect rect)
        {
            Buffer buffer;
            if (!buffers.TryGetValue(image, out buffer))
                return;
            // Incrementing first puts change n in slot n % 128, so each change overwrites the one
            // 128 changes before it. Unregistered images are ignored.
            buffer.Changes[(int)((++buffer.Version) % buffer.Changes.Length)] = rect;
        }
        public static bool Copy(BitmapSource image, int[] destination, ref long version, out Int32Rect changed)
        {
            changed = Int32Rect.Empty;
            Buffer buffer;
            if (!buffers.TryGetValue(image, out buffer) ||
                    buffer.Pixels.Length != destination.Length)
                return false;
            int width = image.PixelWidth;
            // A negative version, or a gap of 128 or more, copies the whole image. At buffer
            // version 200, a caller at 72 gets everything, while one at 100 gets the bounding box
            // of changes 101 to 200.
            if (version < 0 || buffer.Version - version >= buffer.Changes.Length) {
                changed = new Int32Rect(0, 0, width, image.PixelHeight);
            } else {
                for (long change = version + 1; change <= buffer.Version; ++change) {
                    Int32Rect rect = buffer.Changes[change % buffer.Changes.Length];
                    if (changed.IsEmpty) {
                        changed = rect;
                    } else {
                        int left = System.Math.Min(changed.X, rect.X);
                        int top = System.Math.Min(changed.Y, rect.Y);
                        int right = System.Math.Max(
                            changed.X + changed.Width, rect.X + rect.Width);
                        int bottom = System.Math.Max(
                            changed.Y + changed.Height, rect.Y + rect.Height);
                        changed = new Int32Rect(left, top, right - left, bottom - top);
                    }
                }
            }
            // Rows use a stride of the pixel width. A caller already at the current version copies
            // nothing but still gets true.
            if (!changed.IsEmpty)
                for (int y = changed.Y; y < changed.Y + changed.Height; ++y)
                    System.Array.Copy(buffer.Pixels, y * width + changed.X,
                        destination, y * width + changed.X, changed.Width);
            version = buffer.Version;
            return true;
        }
    }
}
