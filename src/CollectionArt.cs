/*
 * Serves transparent cut-out pictures and per-item data (display name, colour, gloss, hook point,
 * size factor) for artwork packed onto several PNG sheets embedded in the assembly. The static
 * constructor registers each group. Every id is mapped to its Item and to one lazily built
 * dictionary shared by its whole sheet. The first Picture call for any id of a sheet decodes that
 * PNG once and crops every item's bounds. Ids starting with "eu-snow" are also passed through
 * CleanCutout to drop stray fragments. Ids must be unique across all groups, because Register adds
 * them with Dictionary.Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {

  /// <summary>The handmade pictures of the designer collections.  Each work is a
  /// transparent cut-out of the matching attached artwork, carved apart once at
  /// first use.  Every item also carries its hook position in the cut-out.</summary>
  internal static class CollectionArt {

    /// <remarks>Bounds frame the subject on its collection sheet.  The eye is the
    ///  hook pixel inside those bounds; the Size factor scales the shape.</remarks>
    private sealed class Item {
      public readonly string Id;
      public readonly string Name;
      public readonly Color Color;
      public readonly bool Glossy;
      public readonly Int32Rect Bounds;
      /// <summary>
      /// Stored as a fraction of the bounds, not in pixels; for su-rocket the eye (62, 2) in a
      /// 122×249 rectangle becomes about (0.508, 0.008).
      /// </summary>
      public readonly Point Hanger;
      public readonly double Size;
      public Item(string id, string name, uint rgb, bool glossy, Int32Rect bounds,
                  int eyeX, int eyeY, double size = 1.0) {
        Id = id; Name = name; Glossy = glossy; Bounds = bounds;
        // The shifts take the top, middle and low bytes of a 0xRRGGBB value, and the byte casts
        // keep only the low 8 bits; 0xBD493B gives red 0xBD, green 0x49, blue 0x3B.
        Color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        Hanger = new Point((double)eyeX / bounds.Width, (double)eyeY / bounds.Height);
        Size = size;
      }
    }

    /// <summary>
    /// Each row holds the id, the translated display name, the colour, the gloss flag, the pixel
    /// rectangle on the sheet, the hook pixel relative to that rectangle and the size factor.
    /// </summary>
    private static readonly Item[] SovietItems = new Item[] {
      new Item("su-rocket",   AppLanguage.T("Ракета"),        0xBD493Bu, true,  new Int32Rect(  67,   3, 122, 249),  62, 2, 1.0),
      new Item("su-corn",     AppLanguage.T("Кукуруза"),      0xD69D35u, true,  new Int32Rect(316,   3, 136, 249),  69, 2, 1.0),
      new Item("su-clock",    AppLanguage.T("Будильник"),     0xAD3E43u, true,  new Int32Rect(555,  10, 170, 236),  90, 2, 1.0),
      new Item("su-samovar",  AppLanguage.T("Самовар"),       0x9C894Eu, true,  new Int32Rect( 33, 259, 190, 249),  92, 2, 1.0),
      new Item("su-maiden",   AppLanguage.T("Снегурочка"),    0x93B5D1u, true,  new Int32Rect(324, 259, 120, 250),  62, 2, 1.0),
      new Item("su-airship",  AppLanguage.T("Дирижабль"),     0x9FAE98u, true,  new Int32Rect(517, 299, 245, 169), 109, 2, 1.0)
    };

    private static readonly Item[] EuropeanItems = new Item[] {
      new Item("eu-reflector", AppLanguage.T("Шар-рефлектор"),      0xAF608Au, true,  new Int32Rect( 34,  11, 188, 233),  96, 2, 1.0),
      new Item("eu-finial",    AppLanguage.T("Серебряное веретено"), 0x82B9C8u, true,  new Int32Rect(334,   5, 100, 245),  49, 3, 1.0),
      new Item("eu-beadstar",  AppLanguage.T("Звезда из бусин"),     0xC1646Bu, true,  new Int32Rect(545,  10, 190, 235),  94, 2, 1.0),
      new Item("eu-violin",    AppLanguage.T("Скрипка"),             0xA76937u, false, new Int32Rect( 78, 259,  99, 250),  48, 2, 1.0),
      new Item("eu-cottage",   AppLanguage.T("Пряничный домик"),     0xB17D59u, false, new Int32Rect(277, 269, 213, 230), 107, 3, 1.0),
      new Item("eu-heart",     AppLanguage.T("Рубиновое сердце"),    0x9E3946u, true,  new Int32Rect(548, 265, 183, 238),  92, 2, 1.0)
    };

    private static readonly Item[] AnimalItems = new Item[] {
      new Item("fa-squirrel",  AppLanguage.T("Белка с орехом"), 0xB6693Eu, true,  new Int32Rect( 31,   7, 193, 242), 100, 2, 1.0),
      new Item("fa-bullfinch", AppLanguage.T("Снегирь"),        0xBC5750u, true,  new Int32Rect(261,  41, 246, 173), 105, 3, 1.0),
      new Item("fa-hare",      AppLanguage.T("Заяц-беляк"),     0xD1C8AFu, true,  new Int32Rect(577,   6, 126, 243),  51, 2, 1.0),
      new Item("fa-owl",       AppLanguage.T("Резная сова"),    0xAC784Fu, false, new Int32Rect( 62, 260, 131, 247),  73, 2, 1.0),
      new Item("fa-fish",      AppLanguage.T("Золотая рыбка"),  0xC9924Eu, true,  new Int32Rect(257, 292, 254, 184), 118, 2, 1.0),
      new Item("fa-swan",      AppLanguage.T("Лебедь"),         0xD3C8ADu, true,  new Int32Rect(526, 285, 227, 197), 123,40, 1.0)
    };

    /// <remarks>The patterned shapes differ in size: each carries its own size
    ///  factor.  The hang mark is the top of each arch.</remarks>
    private static readonly Item[] PatternedItems = new Item[] {
      new Item("bauble-scroll",   AppLanguage.T("Вензель · большой"), 0xB54249u, true,  new Int32Rect( 25,   3, 205, 250), 100, 3, 1.43),
      new Item("bauble-frost",    AppLanguage.T("Иней · малый"),      0x38639Au, true,  new Int32Rect(280,   3, 207, 250), 103, 3, 0.79),
      new Item("bauble-stripe",   AppLanguage.T("Полосы · большой"),  0xCFAB79u, true,  new Int32Rect(537,   3, 205, 250), 106, 3, 1.36),
      new Item("bauble-lattice",  AppLanguage.T("Ромбы · малый"),     0x4B7350u, true,  new Int32Rect( 23, 258, 209, 251), 105, 3, 0.82),
      new Item("bauble-fern",     AppLanguage.T("Папоротник · малый"), 0x9CB6C9u, true,  new Int32Rect(278, 259, 211, 250), 106, 3, 0.78),
      new Item("bauble-swirl",    AppLanguage.T("Вихрь"),             0xB14768u, true,  new Int32Rect(536, 259, 207, 251), 106, 3, 0.994)
    };

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below PatternedItems;
    /// placed above it, the array would still be null and ConvertAll would throw during type
    /// initialization.
    /// </summary>
    public static readonly string[] Patterns = Array.ConvertAll(PatternedItems, delegate(Item i) { return i.Id; });

    /// <summary>
    /// Plain id lists, not checked against the registry here; they mix ids from several groups, for
    /// example su-bunny from the woodland group.
    /// </summary>
    public static readonly string[] Soviet   = new string[] { "su-samovar", "su-maiden", "cone", "mushroom", "su-bunny", "su-hedgehog", "su-bear" };
    public static readonly string[] European = new string[] { "eu-reflector", "eu-cottage", "eu-heart", "eu-stocking-red", "eu-stocking-green",
                                                              "eu-bow-velvet", "eu-bow-gold", "eu-snowflake-silver", "eu-snowflake-ice", "eu-snowman-hat", "eu-snowman-knit" };

    /// <summary>
    /// These ids carry the su- prefix even though they sit on their own sheet, so lookups by id
    /// never reveal which sheet an item comes from.
    /// </summary>
    private static readonly Item[] WoodlandItems = new Item[] {
      new Item("su-bunny",    AppLanguage.T("Зайчик с морковкой"),    0xD0BCA5u, true,  new Int32Rect( 77,   2, 103, 251),  47, 4, 1.0),
      new Item("su-hedgehog", AppLanguage.T("Ёжик с яблоком"),        0xA47A51u, true,  new Int32Rect(306,   3, 156, 251),  81, 3, 1.0),
      new Item("su-bear",     AppLanguage.T("Мишка в шарфе"),         0xB08756u, true,  new Int32Rect(572,   2, 136, 252),  76, 4, 1.0)
    };

    /// <summary>
    /// Both snowflakes and both snowmen start with "eu-snow", so Read runs them through
    /// CleanCutout.
    /// </summary>
    private static readonly Item[] HolidayItems = new Item[] {
      new Item("eu-stocking-red",   AppLanguage.T("Рождественский носок"), 0xB3393Bu, false, new Int32Rect( 49,   3, 158, 250),  97, 4, 1.0),
      new Item("eu-stocking-green", AppLanguage.T("Носочек со звёздами"),  0x50775Au, false, new Int32Rect(306,   3, 156, 250),  86, 4, 1.0),
      new Item("eu-bow-velvet",     AppLanguage.T("Бархатный бант"),       0x9D3644u, false, new Int32Rect(520,   3, 239, 250), 118, 4, 1.0),
      new Item("eu-bow-gold",       AppLanguage.T("Шёлковый бант"),        0xD6B778u, false, new Int32Rect(784,   3, 223, 250), 109, 4, 1.0),
      new Item("eu-snowflake-silver",AppLanguage.T("Ажурная снежинка"),    0xB9C6CDu, true,  new Int32Rect( 26, 259, 203, 250), 101, 3, 1.0),
      new Item("eu-snowflake-ice",   AppLanguage.T("Ледяная снежинка"),    0x98C5DCu, true,  new Int32Rect(282, 259, 204, 250), 100, 4, 1.0),
      new Item("eu-snowman-hat",    AppLanguage.T("Снеговик в цилиндре"),  0xE2D7C1u, true,  new Int32Rect(570, 259, 140, 250),  74, 3, 1.0),
      new Item("eu-snowman-knit",   AppLanguage.T("Снеговик в шапке"),     0xCBDBD6u, false, new Int32Rect(816, 259, 159, 250),  76, 3, 1.0)
    };

    /// <summary>
    /// items holds the metadata for each id; sheets maps every id of a group to the same Lazy
    /// instance, so all ids of one sheet share one decode.
    /// </summary>
    private static readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
    private static readonly Dictionary<string, Lazy<Dictionary<string, BitmapSource>>> sheets =
      new Dictionary<string, Lazy<Dictionary<string, BitmapSource>>>();

    /// <summary>
    /// Runs after all field initializers, so every group array is filled by now; a duplicate id
    /// would make Add throw and fail the whole type's initialization.
    /// </summary>
    static CollectionArt() {
      Register("collection-soviet",   SovietItems);
      Register("collection-european", EuropeanItems);
      Register("collection-animals",  AnimalItems);
      Register("collection-baubles",  PatternedItems);
      Register("collection-woodland", WoodlandItems);
      Register("collection-holiday",  HolidayItems);
    }

    private static void Register(string name, Item[] group) {
      // The delegate captures name and group. Lazy's default thread-safe mode runs Read at most
      // once, even under concurrent first calls, and if Read throws, that exception is cached and
      // rethrown on every later access.
      Lazy<Dictionary<string, BitmapSource>> sheet = new Lazy<Dictionary<string, BitmapSource>>(delegate() { return Read(name, group); });
      foreach (Item item in group) { items.Add(item.Id, item); sheets.Add(item.Id, sheet); }
    }

    private static Dictionary<string, BitmapSource> Read(string name, Item[] group) {
      Dictionary<string, BitmapSource> cut = new Dictionary<string, BitmapSource>();
      string file = name + ".png";
      // The resource name is the namespace prefix plus the sheet name, e.g. "collection-soviet"
      // becomes "DesktopFir.collection-soviet.png".
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopFir." + file)) {
        if (stream == null) { throw new FileNotFoundException(AppLanguage.T("В сборке отсутствует изображение ") + file); }
        // OnLoad reads all pixels before the using block disposes the stream; a deferred cache
        // option would leave the frame tied to a closed stream.
        PngBitmapDecoder decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Converting to premultiplied BGRA fixes four bytes per pixel with alpha at offset 3,
        // which CleanCutout relies on.
        FormatConvertedBitmap pixels = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Pbgra32, null, 0);
        pixels.Freeze();
        foreach (Item item in group) {
          BitmapSource part = PackedImage.Crop(pixels, item.Bounds);
          // Snowflakes and snowmen keep only the parts that belong to the figure.
          cut.Add(item.Id, item.Id.StartsWith("eu-snow", StringComparison.Ordinal) ? CleanCutout(part, item.Hanger) : part);
        }
      }
      return cut;
    }

    /// <summary>
    /// Labels 8-connected groups of pixels with alpha of at least 20 by breadth-first search. It
    /// keeps groups that touch the zone under the hook and have at least 6 pixels, plus any group
    /// large enough relative to the biggest one. Everything else is cleared, except faint edge
    /// pixels that touch a kept pixel.
    /// </summary>
    private static BitmapSource CleanCutout(BitmapSource source, Point hanger) {
      int width = source.PixelWidth, height = source.PixelHeight;
      byte[] pixels = new byte[width * height * 4];
      source.CopyPixels(pixels, width * 4, 0);
      // Label 0 means not yet visited or too transparent; size[0] and keep[0] are placeholders, so
      // keep[label[i]] is valid for background pixels and yields false.
      int[] label = new int[width * height];
      List<int> size = new List<int> { 0 };
      List<bool> keep = new List<bool> { false };
      // A pixel is labelled when it is queued, so it is queued at most once, and tail can never
      // exceed the pixel count.
      int[] queue = new int[width * height];
      int largest = 0;
      for (int start = 0; start < label.Length; start++) {
        if (label[start] != 0 || pixels[start * 4 + 3] < 20) { continue; }
        // Ids are assigned in order, so each id equals that group's index in size and keep.
        int id = size.Count, head = 0, tail = 1, count = 0;
        bool anchored = false;
        queue[0] = start;
        label[start] = id;
        while (head < tail) {
          int current = queue[head++], x = current % width, y = current / width;
          count++;
          // Hook zone example: width 200 and hanger X 0.5 give |x − 100| < 17, and height 250
          // gives y < 42.5.
          if (Math.Abs(x - hanger.X * width) < width * 0.085 && y < height * 0.17) { anchored = true; }
          // The 3×3 block includes the current pixel, but it is already labelled and is skipped.
          for (int yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1); yy++) {
            for (int xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++) {
              int near = yy * width + xx;
              if (label[near] != 0 || pixels[near * 4 + 3] < 20) { continue; }
              label[near] = id;
              queue[tail++] = near;
            }
          }
        }
        size.Add(count);
        keep.Add(anchored && count >= 6);
        largest = Math.Max(largest, count);
      }
      // Large enough pieces are kept regardless of where they lie.
      for (int id = 1; id < size.Count; id++) {
        // Example: a largest group of 5000 pixels gives a threshold of max(10, 20) = 20; one of
        // 1000 gives max(10, 4) = 10.
        if (size[id] >= Math.Max(10, largest * 0.004)) { keep[id] = true; }
      }
      // kept is built completely before any clearing, so clearing pixels in place cannot change
      // which neighbours count as kept.
      bool[] kept = new bool[width * height];
      for (int index = 0; index < label.Length; index++) {
        if (keep[label[index]]) { kept[index] = true; }
      }
      // Faint pixels next to a kept piece stay; everything else not kept is cleared.
      for (int index = 0; index < label.Length; index++) {
        if (kept[index]) { continue; }
        bool adjoins = false;
        // Only faint, non-zero pixels can be saved; a visible pixel that is not kept is always
        // cleared.
        if (pixels[index * 4 + 3] > 0 && pixels[index * 4 + 3] < 20) {
          int x = index % width, y = index / width;
          for (int my = Math.Max(0, y - 1); my <= Math.Min(height - 1, y + 1); my++) {
            for (int mx = Math.Max(0, x - 1); mx <= Math.Min(width - 1, x + 1); mx++) { adjoins |= kept[my * width + mx]; }
          }
        }
        if (!adjoins) { Array.Clear(pixels, index * 4, 4); }
      }
      // The buffer is rebuilt at 96 dpi with the same Pbgra32 layout and a stride of width × 4
      // bytes that it was copied with.
      BitmapSource cut = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
      cut.Freeze();
      return cut;
    }

    /// <summary>
    /// The null check is needed because Dictionary.ContainsKey throws on a null key.
    /// </summary>
    public static bool Contains(string id)    { return id != null && items.ContainsKey(id); }
    public static IEnumerable<string> Ids     { get { return items.Keys; } }
    /// <summary>
    /// Name and ColorOf index directly, so an unknown id throws KeyNotFoundException, unlike
    /// IsGlossy, Hanger and SizeFactor below.
    /// </summary>
    public static string     Name(string id)  { return items[id].Name; }
    public static Color      ColorOf(string id) { return items[id].Color; }
    public static bool       IsGlossy(string id) { return Contains(id) && items[id].Glossy; }
    /// <summary>The hook position in the cut-out, as a fraction of its size.</summary>
    public static Point      Hanger(string id)  { return Contains(id) ? items[id].Hanger : new Point(0.5, 0); }
    /// <summary>The size factor of this shape; 1 for unknown ids.</summary>
    public static double     SizeFactor(string id) { return Contains(id) ? items[id].Size : 1.0; }
    /// <summary>The cut-out itself; one catalogue's sheet is read once for all its works.</summary>
    public static BitmapSource Picture(string id) { return sheets[id].Value[id]; }
  }
}
