/*
 * Loads three stacked photo planes of fir branches from embedded resources, blends them into one
 * full-size composite, and builds per-plane masks at a smaller working resolution for later
 * queries. Each query takes normalized coordinates, maps them to a working pixel through Index,
 * and reads the masks' alpha, distance-to-branch and nearest-branch arrays. Plane 0 is drawn first
 * and plane 2 last, so higher indices cover lower ones. SetLighting replaces the per-plane colour
 * buffers that FoliageColor samples and increments LightVersion.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DesktopFir {
// Три плана фотографии ветвей: общая картинка, маски планов,
// глубина украшений и цвет хвои под освещением.
internal sealed class FirLayers {
  public readonly BitmapSource[] Layers;
  public readonly BitmapSource Composite;
  private readonly int width;
  private readonly int height;
  /// <summary>
  /// Indexed by plane, like Layers and lighting; filled in the constructor.
  /// </summary>
  private readonly PlaneMask[] masks = new PlaneMask[3];
  /// <summary>
  /// One Pbgra32 buffer per plane at working resolution; it starts as the unlit layers and
  /// SetLighting replaces the whole array at once.
  /// </summary>
  private byte[][] lighting;
  public int LightVersion { get; private set; }
  /// <summary>
  /// Fractions of the ornament height below the hook at which BodyObscured samples the body.
  /// </summary>
  private static readonly double[] BodyRows = { 0.30, 0.54, 0.78, 0.90 };

  public FirLayers() {
    Layers = new[] { Load("fir-back"), Load("fir-middle"), Load("fir-front") };
    int w = Layers[0].PixelWidth, h = Layers[0].PixelHeight;
    byte[] composite = new byte[w * h * 4];
    // Маски и освещение считаются в рабочем разрешении, а не по полному
    // снимку.
    height = Math.Min(h, 448);
    // Width keeps the source aspect ratio, for example a 1200×1600 source gives height 448 and
    // width round(448·1200/1600) = 336.
    width = Math.Max(1, (int)Math.Round(height * (double)w / h));
    lighting = new byte[Layers.Length][];
    for (int i = 0; i < Layers.Length; i++) {
      BitmapSource L = Layers[i];
      // Every plane must match the first, because the composite loop walks all planes with the
      // same byte offsets.
      if (L.PixelWidth != w || L.PixelHeight != h)
        throw new InvalidDataException(
            AppLanguage.T("У фотографий ветвей должны совпадать"
                          + " размеры холста."));
      byte[] px = ReadPixels(L, w, h);
      // Premultiplied "over" blending: each later layer covers what is already in composite, so
      // out = src + composite·(255−srcA)/255, rounded. With srcA 200 and composite 255, 55 is added
      // to the source channel. Fully transparent source pixels are skipped.
      for (int p = 0; p < composite.Length; p += 4) {
        int keep = 255 - px[p + 3];
        // keep is 255 only when source alpha is 0.
        if (keep == 255) continue;
        for (int c = 0; c < 4; c++)
          composite[p + c] = (byte)(px[p + c]
                               + (composite[p + c] * keep + 127) / 255);
      }
      // Masks and lighting use the working-resolution copy.
      lighting[i] = ReadPixels(L, width, height);
      masks[i] = new PlaneMask(lighting[i], width, height);
    }
    Composite = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32,
                                    null, composite, w * 4);
    // Freezing makes the bitmap unmodifiable and lets other threads read it.
    Composite.Freeze();
  }

  private static BitmapSource Load(string name) {
    using (var s = typeof(FirLayers).Assembly.GetManifestResourceStream(
                   "DesktopFir." + name + ".png")) {
      if (s == null)
        throw new InvalidDataException(AppLanguage.T("Отсутствует фотография ветвей ")
                                        + name + ".");
      BitmapFrame source = BitmapFrame.Create(
          s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
      return TreeBaseLayout.ConcealTrunk(source);
    }
  }

  private static byte[] ReadPixels(BitmapSource source, int w, int h) {
    // Scales to the requested size first, then converts to Pbgra32, so the copy below always holds
    // w·h four-byte pixels.
    if (source.PixelWidth != w || source.PixelHeight != h)
      source = new TransformedBitmap(source, new ScaleTransform(
          (double)w / source.PixelWidth, (double)h / source.PixelHeight));
    if (source.Format != PixelFormats.Pbgra32)
      source = new FormatConvertedBitmap(source, PixelFormats.Pbgra32,
                                         null, 0);
    byte[] bytes = new byte[w * h * 4];
    source.CopyPixels(bytes, w * 4, 0);
    return bytes;
  }

  private int Index(Point point) {
    // Clamping maps X = 1.0 or any coordinate outside the image to the nearest edge pixel instead
    // of leaving the array.
    int x = Math.Max(0, Math.Min(width - 1, (int)(point.X * width)));
    int y = Math.Max(0, Math.Min(height - 1, (int)(point.Y * height)));
    return y * width + x;
  }

  // Определяет план ветвей, на котором висит украшение: сначала ищется
  // ближайший план рядом с точкой подвеса, затем проверяется, не закрыто
  // ли тело украшения ветвями.
  public int ResolveDepth(Point anchor, int previous = -1,
                          double ornamentHeight = 0) {
    int p = Index(anchor);
    int depth = 0;
    for (int layer = 2; layer >= 1; layer--) {
      // Thresholds are in working pixels: a plane the ornament already used keeps it up to 2.6, a
      // first placement accepts 1.45, and switching to another plane needs 0.8, which stops depth
      // from flickering near plane edges.
      double distance = previous == layer ? 2.6 :
                         previous < 0 ? 1.45 : 0.8;
      if (masks[layer].Distance[p] <= distance) { depth = layer; break; }
    }
    double reach = previous == 1 ? 6.5 : 5.5;
    // A hook farther from planes 1 and 2 can still land on plane 1 if the front plane is within
    // 5.5 pixels, or 6.5 when it was already on plane 1.
    if (depth == 0 && masks[2].Distance[p] <= reach) depth = 1;
    // Высокая декорация тоже проверяется по телу.
    while (ornamentHeight > 0 && depth < 2 && BodyObscured(anchor, depth,
                                                           ornamentHeight))
      depth++;
    return depth;
  }

  private bool BodyObscured(Point hook, int layer, double itemHeight) {
    // half is a horizontal offset in normalized X, scaled by height/width so that it equals 0.26
    // of the ornament height on screen.
    double half = itemHeight * 0.26 * height / width;
    // Samples 4 rows × 3 columns; the body counts as obscured only if all 12 points are hidden,
    // and any point off the canvas counts as visible.
    foreach (double rowFrac in BodyRows) {
      double y = rowFrac * itemHeight;
      for (int side = -1; side <= 1; side++)
        if (!HiddenByBranches(
                new Point(hook.X + side * half, hook.Y + y), layer))
          return false;
    }
    return true;
  }

  public bool Occludes(Point normalized, int layer) {
    if (normalized.X < 0 || normalized.X >= 1
        || normalized.Y < 0 || normalized.Y >= 1)
      return false;
    // Needs alpha of at least 156 on this plane itself, a stricter level than the 88 used for
    // branch pixels.
    return masks[layer].Alpha[Index(normalized)] >= 156;
  }

  public double CoverageAt(Point uv) {
    if (uv.X < 0 || uv.X >= 1 || uv.Y < 0 || uv.Y >= 1) return 0;
    int p = Index(uv);
    double clear = 1;
    foreach (PlaneMask mask in masks)
      clear *= 1 - mask.Alpha[p] / 255.0;
    return 1 - clear;
  }

  public bool Support(Point uv, double reach, out Point hook) {
    hook = uv;
    // Unlike the other queries, this one accepts X or Y equal to 1.
    if (uv.X < 0 || uv.X > 1 || uv.Y < 0 || uv.Y > 1) return false;
    int p = Index(uv);
    double best = double.PositiveInfinity;
    foreach (PlaneMask mask in masks) {
      // A point already on any branch pixel supports itself.
      if (mask.Alpha[p] >= 88) { hook = uv; return true; }
      int n = mask.Nearest[p];
      var candidate = new Point((n % width + 0.5) / width,
                                (n / width + 0.5) / height);
      // dx is rescaled so that distance is measured in units of image height on both axes.
      double dx = (candidate.X - uv.X) * width / height;
      double dy = candidate.Y - uv.Y;
      double d2 = dx * dx + dy * dy;
      if (mask.Alpha[n] >= 88 && d2 < best) { best = d2; hook = candidate; }
    }
    // If no plane has a branch pixel, best stays infinite and the result is false.
    return best <= reach * reach;
  }

  private bool HiddenByBranches(Point normalized, int layer) {
    if (normalized.X < 0 || normalized.X >= 1
        || normalized.Y < 0 || normalized.Y >= 1)
      return false;
    int p = Index(normalized);
    int light = 255;
    // Multiplies the light that passes through each plane in front of layer; one front alpha of
    // 200 leaves 255·55/255 = 55, which is hidden, while alpha 150 leaves 105, which is not.
    for (int i = Math.Max(0, layer + 1); i < masks.Length; i++)
      light = light * (255 - masks[i].Alpha[p]) / 255;
    return light < 100;
  }

  public void SetLighting(BitmapSource[] litLayers) {
    byte[][] lit = new byte[Layers.Length][];
    for (int i = 0; i < lit.Length; i++)
      lit[i] = ReadPixels(litLayers[i], width, height);
    // The new array is built before it is assigned, so readers see either the old set or the new
    // one.
    lighting = lit;
    LightVersion++;
  }

  public Color FoliageColor(Point normalized, int layer) {
    int p = Index(normalized);
    layer = Math.Max(0, Math.Min(2, layer));
    // More than 16 pixels from its own plane, the sample moves to whichever plane is nearest,
    // keeping the current one on ties.
    if (masks[layer].Distance[p] > 16f) {
      for (int i = 0; i < masks.Length; i++)
        if (masks[i].Distance[p] < masks[layer].Distance[p]) layer = i;
    }
    int n = masks[layer].Nearest[p];
    int cx = n % width, cy = n / width;
    byte[] px = lighting[layer];
    int sumA = 0, sumB = 0, sumG = 0, sumR = 0;
    for (int y = Math.Max(0, cy - 4); y <= Math.Min(height - 1, cy + 4); y++) {
      for (int x = Math.Max(0, cx - 4); x <= Math.Min(width - 1, cx + 4); x++) {
        int o = (y * width + x) * 4;
        // Weights fall from 9 at the centre to 1 at the window corners, so every pixel in the 9×9
        // window contributes.
        int weight = 9 - Math.Abs(x - cx) - Math.Abs(y - cy);
        sumA += weight * px[o + 3];
        sumB += weight * px[o];
        sumG += weight * px[o + 1];
        sumR += weight * px[o + 2];
      }
    }
    // Dividing by the weighted alpha undoes premultiplication; a window with no alpha uses a fixed
    // dark green.
    if (sumA == 0) return Color.FromRgb(52, 65, 38);
    return Color.FromRgb((byte)(sumR * 255 / sumA), (byte)(sumG * 255 / sumA),
                         (byte)(sumB * 255 / sumA));
  }

  // Маска плана: прозрачность, расстояние до ближайшей ветви и её пиксель.
  private sealed class PlaneMask {
    public readonly byte[] Alpha;
    public readonly float[] Distance;
    public readonly int[] Nearest;

    public PlaneMask(byte[] pixels, int w, int h) {
      int count = w * h;
      Alpha = new byte[count];
      Distance = new float[count];
      Nearest = new int[count];
      for (int i = 0; i < count; i++) {
        Alpha[i] = pixels[i * 4 + 3];
        // Pixels with alpha 88 or more are seeds at distance 0; w + h is larger than any path the
        // passes can build.
        Distance[i] = Alpha[i] >= 88 ? 0 : w + h;
        Nearest[i] = i;
      }
      // The forward pass relaxes from left and upper neighbours and the backward pass from right
      // and lower ones, so together they give an approximate chamfer distance that uses steps of 1
      // and √2.
      for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
          int p = y * w + x;
          if (x > 0) Visit(p, p - 1, 1f);
          if (y != 0) {
            Visit(p, p - w, 1f);
            if (x > 0) Visit(p, p - w - 1, 1.4142f);
            if (x + 1 < w) Visit(p, p - w + 1, 1.4142f);
          }
        }
      }
      for (int y = h - 1; y >= 0; y--) {
        for (int x = w - 1; x >= 0; x--) {
          int p = y * w + x;
          if (x + 1 < w) Visit(p, p + 1, 1f);
          if (y + 1 != h) {
            Visit(p, p + w, 1f);
            if (x > 0) Visit(p, p + w - 1, 1.4142f);
            if (x + 1 < w) Visit(p, p + w + 1, 1.4142f);
          }
        }
      }
    }

    private void Visit(int p, int neighbor, float step) {
      float candidate = Distance[neighbor] + step;
      // Only a strictly shorter path replaces the distance, and Nearest inherits the neighbour's
      // seed index together with it.
      if (candidate >= Distance[p]) return;
      Distance[p] = candidate;
      Nearest[p] = Nearest[neighbor];
    }
  }
}
}
