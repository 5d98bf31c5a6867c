/*
 * Stores desktop tree scenes and several small preference files as XML, and adds helpers that
 * choose a season mode, remember which editor groups are open, match the tree tint to a named
 * color, rebind a saved-tree list and dim bitmaps. ReadElementWithToyIndices parses a "fir" root
 * and clamps or drops out-of-range values, so a loaded scene holds only catalog shapes at
 * positions inside the unit square. ToElement writes the same scene back and leaves out attributes
 * that equal the reader's fallbacks. WriteXml writes to a temporary file and then swaps it into
 * place, and EditorLayoutPreferences saves through it. The preference readers cap document size,
 * prohibit DTDs and swallow I/O, access and XML errors, so a bad file falls back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Linq;

namespace DesktopFir {
/// <summary>
/// Keeps the configured preference path and the one open selection dialog, if any.
/// ChooseBeforeStart configures the path and then either trusts a saved winter default or asks;
/// ShowForRunning asks again over an existing window.
/// </summary>
internal static class SeasonModes {
    static string preferences;
    static ModeSelectionWindow openWindow;
    /// <summary>
    /// Until ConfigurePreferencePath runs, the file is season-modes.xml in the same folder as
    /// AppLanguage.PreferencePath.
    /// </summary>
    internal static string PreferencesPath { get { return preferences ?? Path.Combine(Path.GetDirectoryName(AppLanguage.PreferencePath), "season-modes.xml"); } }
    internal static void ConfigurePreferencePath(string preferencesPath) {
        if (string.IsNullOrWhiteSpace(preferencesPath)) throw new ArgumentException("A season preference path is required.", "preferencesPath");
        // Stored as a full path, so a relative argument is resolved against the current directory
        // at configuration time.
        preferences = Path.GetFullPath(preferencesPath);
    }
    internal static bool ChooseBeforeStart(string preferencesPath) {
        ConfigurePreferencePath(preferencesPath);
        // Short-circuits: a saved winter default skips the dialog entirely, otherwise the dialog's
        // result decides.
        return ReadDefault(preferences) || ShowSelection(null);
    }
    internal static void ShowForRunning(Window owner) {
        if (owner == null) throw new ArgumentNullException("owner");
        ShowSelection(owner);
    }
    static bool ShowSelection(Window owner) {
        // A second request while the dialog is open only brings it forward and reports false, not
        // winter.
        if (openWindow != null) { openWindow.Activate(); return false; }
        var host = System.Windows.Application.Current;
        if (host == null) throw new InvalidOperationException("Initialize the host WPF application before choosing a mode.");
        var mode = host.ShutdownMode;
        var main = host.MainWindow;
        // With the default WPF shutdown mode, closing this dialog could end the application when
        // no other window exists yet, and WPF may make the first created window the MainWindow.
        // Both settings are therefore saved here and restored afterwards.
        host.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try {
            var window = new ModeSelectionWindow(PreferencesPath);
            openWindow = window;
            // When an owner is given, the dialog centres over it and stays out of the taskbar;
            // before start it is shown unowned.
            if (owner != null) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; window.ShowInTaskbar = false; }
            window.ShowDialog();
            return window.WinterChosen;
        } finally {
            // Runs even if the dialog throws, so a later call can open a new dialog and the host's
            // main window and shutdown mode are restored.
            openWindow = null;
            host.MainWindow = main;
            host.ShutdownMode = mode;
        }
    }
    internal static bool ReadDefault(string path) {
        try {
            // A missing file or one over 2048 bytes counts as no winter default; the reader also
            // caps the document at 2048 characters.
            if (!File.Exists(path) || new FileInfo(path).Length > 2048) return false;
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2048 })) {
                XElement root = XElement.Load(reader);
                // Only a "season-modes" root whose default attribute is exactly "winter" counts;
                // an absent or different value means false.
                return root.Name == "season-modes" && (string)root.Attribute("default") == "winter";
            }
        } catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (XmlException) { }
        return false;
    }
    /// <summary>
    /// Writes a fresh document to a uniquely named temporary file in the target folder and swaps it
    /// in. I/O and access errors are swallowed, and the finally removes any temporary file left
    /// behind.
    /// </summary>
    internal static void SaveDefault(string path, bool winter) {
        string temp = null;
        try {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            temp = Path.Combine(dir, "season-modes-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Choosing non-winter writes an empty default attribute, which ReadDefault reads as
            // false.
            XElement root = new XElement("season-modes"
                , new XAttribute("version", "1")
                , new XAttribute("default", winter ? "winter" : ""));
            root.Save(temp);
            // File.Replace needs an existing destination, so the first save moves the file
            // instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { if (temp != null) { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
    }
}
/// <summary>
/// Loads the whole layout file into memory on the first Get, then serves lookups from the
/// dictionary. Every Set rewrites the file with all values held in memory.
/// </summary>
internal static class EditorLayoutPreferences {
    static readonly Dictionary<string, bool> values = new Dictionary<string, bool>();
    static bool loaded;
    /// <summary>
    /// Read each time Location is used, but the file is loaded only once, so a change after the
    /// first Get does not cause a reload.
    /// </summary>
    internal static string StoragePathOverride = null;
    static string Location { get { return StoragePathOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rendano", "editor-layout.xml"); } }
    internal static bool Get(string key, bool fallback) {
        if (!loaded) {
            // Set before reading, so a missing or broken file is not retried; a read error leaves
            // whatever values were parsed before it.
            loaded = true;
            try { if (File.Exists(Location)) {
                using (XmlReader reader = XmlReader.Create(Location, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 })) {
                XElement root = XElement.Load(reader);
                if (root.Name == "layout") foreach (XElement group in root.Elements("group")) {
                    // Empty ids and ids over 60 characters are skipped; open is true only for "1",
                    // and a repeated id keeps its last value.
                    string id = (string)group.Attribute("id"); if (!string.IsNullOrEmpty(id) && id.Length <= 60) values[id] = (string)group.Attribute("open") == "1";
                } }
            } } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (XmlException) { }
        }
        // Keys not in the file return the caller's fallback.
        bool open; return values.TryGetValue(key, out open) ? open : fallback;
    }
    internal static void Set(string key, bool value) {
        // The memory value changes before the write, so it holds for this session even if saving
        // fails.
        values[key] = value;
        try {
            string path = Location;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XElement root = new XElement("layout", new XAttribute("version", 1));
            // Written as 1 or 0 to match the reader's check for "1".
            foreach (var pair in values) root.Add(new XElement("group", new XAttribute("id", pair.Key), new XAttribute("open", pair.Value ? 1 : 0)));
            Scene.WriteXml(path, root);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
/// <summary>
/// Names the tree color by picking the closest of five sample colors. Ids and Samples are parallel
/// arrays, and Label reuses the same index into FoliagePresets.Names.
/// </summary>
internal static class SceneTreeColor {
    internal static readonly string[] Ids = new[] { "white", "green", "turquoise", "blue", "yellow" };
    static readonly System.Windows.Media.Color[] Samples = {
        System.Windows.Media.Color.FromRgb(244, 248, 252), System.Windows.Media.Color.FromRgb(48, 112, 55), System.Windows.Media.Color.FromRgb(55, 179, 171), System.Windows.Media.Color.FromRgb(0, 168, 255), System.Windows.Media.Color.FromRgb(201, 185, 67) };
    internal static string Detect(Scene scene) {
        if (scene == null) throw new ArgumentNullException("scene");
        OrnamentStyle style = scene.TreeStyle;
        // The style's own tint wins over the tint of its basis.
        var tint = style.Tint; if (tint == null && style.Basis != null) tint = style.Basis.Value.Tint;
        // A tree with no tint at all is reported as green.
        if (tint == null) return "green";
        int best = 0; int bestScore = int.MaxValue;
        for (int i = 0; i < Samples.Length; i++) {
            int dr = tint.Value.R - Samples[i].R, dg = tint.Value.G - Samples[i].G, db = tint.Value.B - Samples[i].B;
            // Squared RGB distance; for example, tint (50,110,60) against the green sample
            // (48,112,55) scores 4+4+25=33. The strict comparison keeps the earlier sample on a
            // tie.
            int score = dr * dr + dg * dg + db * db;
            if (score < bestScore) { bestScore = score; best = i; }
        }
        return Ids[best];
    }
    internal static string Label(string id) {
        // Ids not in the list get a fixed translated fallback label rather than an exception.
        int i = System.Array.IndexOf(Ids, id); return i >= 0 ? FoliagePresets.Names[i] : AppLanguage.T("Зелёная");
    }
}
/// <summary>
/// Rebinds the saved-tree list to new entries and restores the selection. In favorites mode nothing
/// is selected; otherwise the entry whose id equals current is selected, if present.
/// </summary>
internal static class SavedTreeCollectionView {
    internal static void Apply(System.Windows.Controls.ListBox control, System.Windows.Controls.TextBox name, System.Collections.Generic.List<TreeLibrary.Entry> entries, string current, bool favorites) {
        var previous = control.SelectedItem as TreeLibrary.Entry;
        control.ItemsSource = entries;
        control.SelectedItem = favorites ? null : entries.FirstOrDefault(entry => entry.Id == current);
        // The name box is reset to the default name only when nothing is selected and the
        // previously selected entry is no longer in the list.
        if (control.SelectedItem == null && !favorites && previous != null && !entries.Any(entry => entry.Id == previous.Id)) name.Text = AppLanguage.T("Моя ёлка");
        // Refresh makes the list re-read each entry's displayed values.
        control.Items.Refresh();
    }
}
/// <summary>
/// One placed ornament. Anchor and End are in unit-square coordinates, which the reader enforces.
/// Plane -1 and PieceCount 0 mean unset. End, PieceCount and Chain are read and written only for
/// strand shapes, LampMode only for light strands, and Lit only for toppers.
/// </summary>
internal sealed class Decoration {
    public string Shape;
    public string MarketSource;
    public System.Windows.Media.Color Color;
    public double Scale = 1.0;
    public double LampBrightness = 1.0;
    public Point Anchor;
    public Point End;
    public bool Legacy;
    public bool Mirrored;
    public OrnamentStyle Style;
    public int Plane = -1;
    public int PieceCount;
    public string LampMode;
    public bool Lit;
    public string Chain;
}
/// <summary>
/// Produces darkened copies of bitmaps for the scene's darkness level and caches them per source
/// bitmap.
/// </summary>
internal static class SceneLighting {
    /// <summary>
    /// Keyed weakly on the source, so an entry disappears with its bitmap. The darkened copies are
    /// held through weak references, so they can be collected too.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Media.Imaging.BitmapSource,
        System.Collections.Generic.Dictionary<int, System.WeakReference>> cache =
        new System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Media.Imaging.BitmapSource,
            System.Collections.Generic.Dictionary<int, System.WeakReference>>();
    /// <summary>
    /// Darkness is clamped to 0..1 and maps to a gain from 1 down to 0.035; for example, 0.5 gives
    /// 0.035^0.5 ≈ 0.187.
    /// </summary>
    public static double Gain(double darkness) {
        return Math.Pow(0.035, Math.Max(0.0, Math.Min(1.0, darkness)));
    }
    public static System.Windows.Media.Imaging.BitmapSource Dim(System.Windows.Media.Imaging.BitmapSource source, double darkness) {
        // Null or non-positive darkness returns the source itself, not a copy.
        if (source == null || darkness <= 0.0) return source;
        // Darkness is quantized to hundredths (0.426 becomes 43), and the gain is computed from
        // the key, so a cached and a fresh result for the same key are identical.
        int key = (int)Math.Round(Math.Min(1.0, darkness) * 100.0);
        var perSource = cache.GetOrCreateValue(source);
        // Calls for the same source share this dictionary, so the lookup and the insert happen
        // under one lock.
        lock (perSource) {
            System.WeakReference old;
            if (perSource.TryGetValue(key, out old)) {
                var cached = old.Target as BitmapSource;
                if (cached != null) return cached;
            }
            int width = source.PixelWidth, height = source.PixelHeight;
            byte[] pixels = new byte[width * height * 4];
            // Pbgra32 gives four bytes per pixel in blue, green, red, alpha order, with colors
            // premultiplied, so scaling them down keeps them no larger than alpha.
            new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0).CopyPixels(pixels, width * 4, 0);
            double gain = Gain(key / 100.0);
            // Only the three color bytes are scaled; alpha is left as it was.
            for (int i = 0; i < pixels.Length; i += 4)
                for (int channel = 0; channel < 3; channel++)
                    pixels[i + channel] = (byte)Math.Round(pixels[i + channel] * gain);
            BitmapSource result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
            // Freezing makes the bitmap immutable, so it can be shared and used from other
            // threads.
            result.Freeze();
            // At most three darkness levels are kept per source; a fourth clears the dictionary
            // rather than evicting one entry.
            if (perSource.Count >= 3) perSource.Clear();
            perSource[key] = new System.WeakReference(result);
            return result;
        }
    }
}
/// <summary>
/// A whole tree composition: window placement, lighting, snow, base, styles and the ornament list.
/// It round-trips through ReadElementWithToyIndices and ToElement.
/// </summary>
internal sealed class Scene {
    public readonly List<Decoration> Items = new List<Decoration>();
    /// <summary>
    /// NaN means unset; ReadNumber returns NaN for missing or non-finite attributes, and ToElement
    /// writes NaN back as text that reads back as NaN.
    /// </summary>
    public double Height = double.NaN, Left = double.NaN, Top = double.NaN;
    public string LightDirection = "left";
    public double ShadowDepth = 0.45, Darkness;
    public Vector BaseOffset = new Vector(0, 0);
    public string Renderer = "auto";
    public double BaseScale = 1.0;
    /// <summary>
    /// PreviousWindowBounds is set only for files whose version is "1" or "2".
    /// </summary>
    public bool SnowEnabled, PreviousWindowBounds;
    public string BaseStyle = "tinsel";
    public bool SnowSheddingEnabled = true;
    public double SnowAmount = 1.0;
    public System.Nullable<System.Windows.Media.Color> BaseRibbonTint;
    public OrnamentStyle TreeStyle, BaseStyleSettings;
    /// <summary>
    /// A copy of the file's snowCover element; ReadDesign uses it when the library entry has no
    /// snow of its own.
    /// </summary>
    internal XElement StartupSnowCover;
    public static bool IsFinite(double value) { return !double.IsInfinity(value) && !double.IsNaN(value); }
    /// <summary>
    /// Parses with the invariant culture; missing, unparsable, infinite and NaN values all become
    /// NaN.
    /// </summary>
    static double ReadNumber(XElement node, string name) { double value; return double.TryParse((string)node.Attribute(name),
        NumberStyles.Float, CultureInfo.InvariantCulture, out value) && IsFinite(value) ? value : double.NaN; }
    /// <summary>
    /// Finite values are clamped to the range and anything else takes the fallback; for example,
    /// exposure 3 with range -1..1 becomes 1.
    /// </summary>
    static double Setting(XElement node, string name, double low, double high, double fallback) {
        double value = ReadNumber(node, name); return IsFinite(value) ? Math.Max(low, Math.Min(high, value)) : fallback; }
    static OrnamentStyle ReadStyle(XElement node) {
        OrnamentStyle style = ReadStyleLevels(node);
        XElement basis = node == null ? null : node.Element("basis");
        // The basis reads only the level attributes; a basis inside a basis is not read.
        if (basis != null) style.Basis = new OrnamentBasis(ReadStyleLevels(basis));
        return style;
    }
    static OrnamentStyle ReadStyleLevels(XElement node) {
        OrnamentStyle style = new OrnamentStyle();
        if (node == null) return style;
        System.Windows.Media.Color tint;
        if (TryColor((string)node.Attribute("tint"), out tint))
            style.Tint = System.Windows.Media.Color.FromRgb(tint.R, tint.G, tint.B);
        // Attribute names differ from property names (exposure is Brightness, fill is Light);
        // WriteStyleLevels uses the same mapping.
        style.Brightness = Setting(node, "exposure", -1.0, 1.0, 0.0);
        style.Contrast = Setting(node, "contrast", -1.0, 1.0, 0.0);
        style.Saturation = Setting(node, "saturation", -1.0, 1.0, 0.0);
        style.Light = Setting(node, "fill", -1.0, 1.0, 0.0);
        return style;
    }
    static XElement WriteStyle(OrnamentStyle style) {
        // A default style yields null, and XElement.Add ignores null, so callers can add the
        // result unconditionally.
        if (style.IsDefault) return null;
        XElement node = new XElement("style");
        WriteStyleLevels(node, style);
        if (style.Basis != null) { XElement basis = new XElement("basis"); WriteStyleLevels(basis, style.Basis.Value); node.Add(basis); }
        return node;
    }
    static void WriteStyleLevels(XElement el, OrnamentStyle style) {
        // Color.ToString gives "#AARRGGBB", the only format TryColor accepts.
        if (style.Tint != null) el.SetAttributeValue("tint", style.Tint.Value.ToString());
        // Zero levels are left out, and the reader's fallback restores them as 0.
        if (style.Brightness != 0.0) el.SetAttributeValue("exposure", style.Brightness);
        if (style.Contrast != 0.0) el.SetAttributeValue("contrast", style.Contrast);
        if (style.Saturation != 0.0) el.SetAttributeValue("saturation", style.Saturation);
        if (style.Light != 0.0) el.SetAttributeValue("fill", style.Light);
    }
    public static Scene Read(string path) {
        // A missing file gives a default scene instead of an error.
        if (!File.Exists(path)) return new Scene();
        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        // DTDs are prohibited and no resolver is used; unlike the preference readers, no size cap
        // applies here.
        using (XmlReader reader = XmlReader.Create(path, settings)) return ReadElement(XElement.Load(reader));
    }
    internal static Scene ReadElement(XElement root) { return ReadElementWithToyIndices(root, null); }
    /// <summary>
    /// imported receives each toy's index among all toy elements, skipped ones included, so the
    /// indexes match the toy indexes stored in snowCover.
    /// </summary>
    internal static Scene ReadElementWithToyIndices(XElement root, Action<int, Decoration> imported) {
        Scene scene = new Scene();
        if (root.Name != "fir") throw new InvalidDataException(AppLanguage.T("Некорректный файл композиции."));
        // Marks files from versions 1 and 2; ToElement always writes version 12.
        scene.PreviousWindowBounds = (string)root.Attribute("version") == "2" || (string)root.Attribute("version") == "1";
        scene.Height = ReadNumber(root, "height");
        scene.Left = ReadNumber(root, "left"); scene.Top = ReadNumber(root, "top");
        string baseStyle = (string)root.Attribute("base");
        double bx = ReadNumber(root, "baseX"), by = ReadNumber(root, "baseY");
        // The offset changes only when both coordinates are valid numbers.
        if (IsFinite(bx) && IsFinite(by)) scene.BaseOffset = new Vector(bx, by);
        scene.SnowEnabled = (string)root.Attribute("snow") == "1";
        // Shedding stays on unless the file says "0", while snow is on only for "1".
        scene.SnowSheddingEnabled = (string)root.Attribute("snowShedding") != "0";
        scene.SnowAmount = Setting(root, "snowAmount", 0.0, 1.0, 1.0);
        scene.Darkness = Setting(root, "darkness", 0.0, 1.0, 0.0);
        string renderer = (string)root.Attribute("renderer");
        // Any other renderer value leaves "auto".
        if (renderer == "gpu" || renderer == "cpu") scene.Renderer = renderer;
        scene.BaseScale = Setting(root, "baseScale", 0.1, 4.0, 1.0);
        scene.TreeStyle = ReadStyle(root.Element("treeStyle"));
        scene.BaseStyleSettings = ReadStyle(root.Element("baseStyle"));
        System.Windows.Media.Color baseTint;
        if (TryColor((string)root.Attribute("baseRibbonTint"), out baseTint))
            scene.BaseRibbonTint = System.Windows.Media.Color.FromRgb(baseTint.R, baseTint.G, baseTint.B);
        // Unrecognized base names keep the default "tinsel".
        if (baseStyle == "gifts" || baseStyle == "knit" || baseStyle == "snow" || baseStyle == "none") scene.BaseStyle = baseStyle;
        // The two colored base variants become the plain style plus a tint, unless the file
        // already set a base tint.
        if (baseStyle == "tinsel-gold" || baseStyle == "knit-red") {
            scene.BaseStyle = baseStyle == "tinsel-gold" ? "tinsel" : "knit";
            if (scene.BaseStyleSettings.Tint == null)
                scene.BaseStyleSettings.Tint = baseStyle == "tinsel-gold" ? System.Windows.Media.Color.FromRgb(255, 199, 97) : System.Windows.Media.Color.FromRgb(255, 73, 76);
        }
        string direction = (string)root.Attribute("light");
        if (direction == "left" || direction == "right" || direction == "front" || direction == "above") scene.LightDirection = direction;
        double shadows = ReadNumber(root, "shadows");
        // "intensity" is read only when "shadows" is missing or invalid; values outside 0..1, NaN
        // included, keep the default 0.45.
        if (!IsFinite(shadows)) shadows = ReadNumber(root, "intensity");
        if (shadows >= 0.0 && shadows <= 1.0) scene.ShadowDepth = shadows;
        // Starts at -1 and is incremented before any skip, so every toy element consumes an index.
        int index = -1;
        foreach (XElement node in root.Elements("toy")) {
            index++;
            string shape = (string)node.Attribute("shape");
            double x = ReadNumber(node, "x"), y = ReadNumber(node, "y");
            // Unknown shapes and anchors outside the unit square are dropped; the negated range
            // test also rejects NaN.
            if (!Catalog.Contains(shape) || !(x >= 0.0 && x <= 1.0 && y >= 0.0 && y <= 1.0)) continue;
            // Legacy comes from a version-1 file or from a per-toy flag.
            bool legacy = (string)root.Attribute("version") == "1" || (string)node.Attribute("legacy") == "1";
            System.Windows.Media.Color color;
            // A missing or malformed color falls back to the catalog color for the shape.
            if (!TryColor((string)node.Attribute("color"), out color)) color = Catalog.ColorOf(shape);
            Decoration d = new Decoration { Shape = shape, Color = color, Anchor = new Point(x, y), Legacy = legacy };
            string marketSource = (string)node.Attribute("marketSource");
            Guid marketId;
            // Stored in hyphenated "D" form whatever GUID form the file used; an invalid value
            // leaves it null.
            if (Guid.TryParse(marketSource, out marketId)) d.MarketSource = marketId.ToString("D");
            d.Style = ReadStyle(node.Element("style"));
            d.Mirrored = (string)node.Attribute("mirrored") == "1";
            d.Scale = Setting(node, "scale", 0.1, 4.0, 1.0);
            // For light strands, a non-catalog color becomes the style tint (unless the style
            // already has a tint or basis), and Color is reset to the catalog color.
            if (Catalog.IsLightStrand(shape) && color != Catalog.ColorOf(shape)) { if (d.Style.Tint == null && d.Style.Basis == null) d.Style.Tint = color; d.Color = Catalog.ColorOf(shape); }
            d.LampBrightness = Setting(node, "brightness", 0.0, 1.0, 1.0);
            if (Catalog.IsLightStrand(shape)) d.LampMode = GarlandModes.Normalize(shape, (string)node.Attribute("mode"));
            // Only toppers can be lit.
            d.Lit = Catalog.IsTopper(shape) && (string)node.Attribute("lit") == "1";
            int plane;
            // Planes outside 0..2 keep -1.
            if (int.TryParse((string)node.Attribute("plane"), out plane) && plane >= 0 && plane <= 2) d.Plane = plane;
            if (Catalog.IsStrand(shape)) {
                Guid chainId;
                // Chain ids are kept as 32 hex digits without hyphens.
                if (Guid.TryParse((string)node.Attribute("chain"), out chainId)) d.Chain = chainId.ToString("N");
                double ex = ReadNumber(node, "endX"), ey = ReadNumber(node, "endY");
                // A strand without a valid end inside the unit square is dropped entirely and is
                // not reported to imported.
                if (!(ex >= 0.0) || !(ex <= 1.0) || !(ey >= 0.0) || !(ey <= 1.0)) continue;
                d.End = new Point(ex, ey);
                // Piece counts outside 1..1024 leave 0.
                int count; if (int.TryParse((string)node.Attribute("pieces"), out count) && count > 0 && count <= 1024) d.PieceCount = count;
            }
            scene.Items.Add(d); if (imported != null) imported(index, d);
        }
        XElement cover = root.Element("snowCover");
        // Copied, so the scene holds its own node rather than one that still belongs to the source
        // document.
        if (cover != null) scene.StartupSnowCover = new XElement(cover);
        return scene;
    }
    /// <summary>
    /// Accepts only "#" plus eight hex digits in AARRGGBB order; "#FF3070AB" gives A=255, R=48,
    /// G=112, B=171, and six-digit "#RRGGBB" is rejected.
    /// </summary>
    public static bool TryColor(string text, out System.Windows.Media.Color result) {
        result = System.Windows.Media.Colors.Transparent;
        if (text == null || text.Length != 9 || text[0] != '#') return false;
        uint value;
        if (!uint.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) return false;
        // On failure the result stays Transparent.
        result = System.Windows.Media.Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }
    /// <summary>
    /// Placement, light, shadows, base and snow flag are always written, even when NaN; optional
    /// settings are written only when they differ from the reader's fallbacks.
    /// </summary>
    internal XElement ToElement() {
        XElement root = new XElement("fir", new XAttribute("version", 12), new XAttribute("snow", SnowEnabled ? 1 : 0),
            new XAttribute("left", Left), new XAttribute("top", Top), new XAttribute("height", Height),
            new XAttribute("light", LightDirection), new XAttribute("shadows", ShadowDepth),
            new XAttribute("base", BaseStyle));
        root.Add(new XAttribute("baseX", BaseOffset.X), new XAttribute("baseY", BaseOffset.Y));
        if (SnowAmount != 1.0) root.SetAttributeValue("snowAmount", SnowAmount);
        if (!SnowSheddingEnabled) root.SetAttributeValue("snowShedding", 0);
        if (Darkness != 0.0) root.SetAttributeValue("darkness", Darkness);
        if (Renderer != "auto") root.SetAttributeValue("renderer", Renderer);
        if (BaseScale != 1.0) root.SetAttributeValue("baseScale", BaseScale);
        if (BaseRibbonTint != null) root.SetAttributeValue("baseRibbonTint", BaseRibbonTint.Value.ToString());
        XElement treeStyle = WriteStyle(TreeStyle);
        if (treeStyle != null) { treeStyle.Name = "treeStyle"; root.Add(treeStyle); }
        XElement baseStyleNode = WriteStyle(BaseStyleSettings);
        if (baseStyleNode != null) { baseStyleNode.Name = "baseStyle"; root.Add(baseStyleNode); }
        foreach (Decoration d in Items) {
            // Color is always written, even for light strands whose tint lives in the style.
            XElement el = new XElement("toy", new XAttribute("shape", d.Shape), new XAttribute("color", d.Color.ToString()),
                new XAttribute("x", d.Anchor.X), new XAttribute("y", d.Anchor.Y));
            if (!string.IsNullOrEmpty(d.MarketSource)) el.SetAttributeValue("marketSource", d.MarketSource);
            if (d.Legacy) el.Add(new XAttribute("legacy", "1"));
            if (d.Mirrored) el.Add(new XAttribute("mirrored", 1));
            if (d.Scale != 1.0) el.SetAttributeValue("scale", d.Scale);
            if (d.Plane >= 0) el.Add(new XAttribute("plane", d.Plane));
            if (d.Lit) el.Add(new XAttribute("lit", 1));
            // Strand-only data is written only for strands, matching the reader.
            if (Catalog.IsStrand(d.Shape)) {
                el.Add(new XAttribute("endX", d.End.X), new XAttribute("endY", d.End.Y));
                if (d.PieceCount > 0) el.Add(new XAttribute("pieces", d.PieceCount));
                if (d.Chain != null) el.Add(new XAttribute("chain", d.Chain));
            }
            if (d.LampBrightness != 1.0) el.Add(new XAttribute("brightness", d.LampBrightness));
            // Mode is written only when its normalized value differs from the shape's default.
            if (Catalog.IsLightStrand(d.Shape) && GarlandModes.Normalize(d.Shape, d.LampMode) != GarlandModes.DefaultFor(d.Shape)) el.SetAttributeValue("mode", d.LampMode);
            // WriteStyle returns null for a default style, so no style child appears.
            el.Add(WriteStyle(d.Style));
            root.Add(el);
        }
        return root;
    }
    public void Save(string path) { WriteXml(path, ToElement()); }
    internal static void WriteXml(string path, XElement root) {
        // Replace only after a complete disk write so an interrupted exit cannot erase the scene.
        string temporaryPath = path + ".tmp";
        try {
            // FileShare.None keeps other writers and readers off the temporary file during the
            // write.
            using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                new XDocument(root).Save(stream);
                // Flush(true) forces the data to disk before the swap.
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so the first save moves the file. The
            // finally removes a leftover temporary file, but exceptions still reach the caller,
            // unlike the preference writers.
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        } finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
}
}
