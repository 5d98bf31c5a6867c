/*
 * Keeps a library of saved trees in one XML file. Each "tree" element wraps a scene's "fir"
 * element, plus optional snowCover and base64 PNG preview; the file also holds layer-order and
 * perspective helpers. The constructor detaches valid tree entries from the loaded root and keeps
 * the rest as album metadata. Commit writes copies of the metadata and entries through
 * Scene.WriteXml and only then updates memory. LinkPublications and Delete reload the file into a
 * fresh instance, compare SHA-256 hashes of the file before and after, then adopt the reloaded
 * state. ReadDesign rebuilds a Scene and its snow, matching snow to toys by their original element
 * index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace DesktopFir {
internal static class TreeLayerPolicy {
    internal static bool NeedsWeatherPlacement(
        bool show, bool nativeTopmost, bool alreadyBehindTree
    ) {
        // Placement is skipped only when hiding, not natively topmost and already behind the tree.
        return show || nativeTopmost || !alreadyBehindTree;
    }

    /// <summary>
    /// Returns one more than the largest usable value; negatives and int.MaxValue are ignored so +1
    /// cannot overflow. {2, 5, -1} gives 6, and an empty set gives 0.
    /// </summary>
    internal static int OrderBelow(IEnumerable<int> above) {
        int order = 0;
        foreach (int value in above) {
            if (value >= 0 && value < int.MaxValue) order = Math.Max(order, value + 1);
        }
        return order;
    }

    internal static void ClipTaskbars(
        Rect bounds, IEnumerable<Rect> taskbars, List<Rect> visible, List<Rect> scratch
    ) {
        // Stops at the first taskbar for which SnowVisibility.Subtract returns false.
        foreach (Rect bar in taskbars) {
            if (!SnowVisibility.Subtract(bounds, bar, visible, scratch)) break;
        }
    }
}

/// <summary>
/// In-memory view of the library file. Every change writes the full file before memory changes, so
/// memory and disk agree after a successful write.
/// </summary>
internal sealed class TreeLibrary {
    internal IEnumerable<Entry> Entries {
        // Sorted by name using the current culture and ignoring case, and recomputed on each
        // enumeration.
        get { return entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase); }
    }
    private readonly string path;
    // Preserve unknown/future album metadata even when loading only known <tree> entries.
    private readonly XElement albumMetadata = new XElement("trees",
        new XAttribute("version", 1));
    private readonly List<Entry> entries = new List<Entry>();
    internal TreeLibrary(string path) {
        this.path = path;
        // A missing file gives an empty library with the default version-1 root.
        if (!File.Exists(path)) return;
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null, MaxCharactersInDocument = 64L << 20 };
        using (var reader = XmlReader.Create(path, settings)) {
            var root = XElement.Load(reader);
            if (root.Name != "trees")
                throw new InvalidDataException(AppLanguage.T("Некорректная библиотека ёлок."));
            string schema = (string)root.Attribute("version");
            // An absent version is accepted; any version other than "1" is rejected.
            if (schema != null && schema != "1")
                throw new InvalidDataException(AppLanguage.T("Некорректная библиотека ёлок."));
            // ToArray is needed because nodes are removed while looping.
            foreach (var node in root.Elements("tree").ToArray()) {
                Guid id;
                // Trees without a fir element or a parseable id stay in the root, so they survive
                // as metadata and are written back by Commit.
                if (node.Element("fir") == null || !Guid.TryParse(
                    (string)node.Attribute("id"), out id)) continue;
                // Detaching the node keeps the metadata free of the entries that are tracked
                // separately.
                node.Remove();
                entries.Add(new Entry { Data = node });
            }
            // Replaces the default root, keeping the file's attributes and any other children.
            albumMetadata = root;
        }
    }
    internal Entry Find(string id) { return entries.FirstOrDefault(e => e.Id == id); }
    internal Entry Save(string name, Scene scene, FirSnow.Accumulation snow,
            BitmapSource preview, string replaceId) {
        // The name is trimmed, blank becomes a default name, and long names are cut to 80
        // characters.
        name = (name ?? "").Trim();
        if (name.Length == 0) name = "Моя ёлка";
        if (name.Length > 80) name = name.Substring(0, 80);
        if (replaceId == null) {
            string baseName = name;
            // New entries get a unique name by suffix: with "Tree" and "Tree (2)" present, "Tree"
            // becomes "Tree (3)". Replacements keep the given name.
            for (int i = 2; entries.Any(e => string.Equals(e.Name, name,
                    StringComparison.CurrentCultureIgnoreCase)); )
                name = baseName + " (" + i++ + ")";
        } else if (Find(replaceId) == null || Find(replaceId).IsImported) {
            // Only an existing, non-imported entry can be replaced.
            throw new InvalidOperationException(AppLanguage.T("Сохранённая ёлка не найдена."));
        }
        // A replacement keeps its id; new ids are 32 hex digits without hyphens.
        var element = new XElement("tree",
            new XAttribute("id", replaceId ?? Guid.NewGuid().ToString("N")),
            new XAttribute("name", name), scene.ToElement());
        // The replaced entry's publication link is carried over; a null value adds no attribute.
        if (replaceId != null)
            element.SetAttributeValue("publicationId", Find(replaceId).PublicationId);
        if (snow != null) element.Add(WriteSnow(scene, snow));
        if (preview != null) {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(preview));
            using (var raw = new MemoryStream()) {
                encoder.Save(raw);
                element.Add(new XElement("preview", Convert.ToBase64String(raw.ToArray())));
            }
        }
        var updated = new Entry { Data = element };
        // The old version is removed and the new one appended, so a replaced tree moves to the end
        // of the file.
        var next = entries.Where(e => e.Id != updated.Id).ToList();
        next.Add(updated);
        // If the write throws, memory keeps the previous entries.
        Commit(next);
        return updated;
    }
    /// <summary>
    /// savedIds and marketIds are paired by index and must be non-empty and equal in length.
    /// </summary>
    internal void LinkPublications(string[] savedIds, string[] marketIds) {
        if (savedIds == null || marketIds == null || savedIds.Length != marketIds.Length
            || marketIds.Length == 0) throw new InvalidDataException();
        Guid dummy;
        // Only canonical lowercase hyphenated GUIDs pass; the exact parse accepts uppercase, but
        // the round-trip comparison then rejects it.
        foreach (string market in marketIds)
            if (!Guid.TryParseExact(market, "D", out dummy) || dummy.ToString("D") != market)
                throw new InvalidDataException();
        // The hash is taken before reloading and compared before writing, so a change by another
        // writer in between aborts. FileSignature throws on a missing, empty or oversized file.
        string before = FileSignature(path);
        var current = new TreeLibrary(path);
        bool changed = false;
        for (int i = 0; i < savedIds.Length; i++) {
            var entry = current.Find(savedIds[i]);
            // Unknown or imported ids are skipped silently, as are links that already match.
            if (entry == null || entry.IsImported) continue;
            if (entry.PublicationId == marketIds[i]) continue;
            entry.Data.SetAttributeValue("publicationId", marketIds[i]);
            changed = true;
        }
        if (before != FileSignature(path))
            throw new IOException("Библиотека изменилась во время записи.");
        // Written only when something changed, but the reloaded state is always adopted, so memory
        // reflects the file.
        if (changed) current.Commit(current.entries.ToList());
        Adopt(current);
    }
    internal void Delete(string id) {
        // Same pattern as LinkPublications: hash, reload, validate, check the hash again, then
        // write.
        string before = FileSignature(path);
        var current = new TreeLibrary(path);
        current.ValidateForDelete();
        if (current.Find(id) == null)
            throw new InvalidOperationException(AppLanguage.T("Сохранённая ёлка не найдена."));
        if (before != FileSignature(path))
            throw new IOException(
                "Библиотека изменилась во время проверки. Исходный файл сохранён.");
        // Removing an id that occurs more than once would drop all copies; ValidateForDelete has
        // already refused duplicate ids.
        current.Commit(current.entries.Where(e => e.Id != id).ToList());
        Adopt(current);
    }
    /// <summary>
    /// The metadata is copied so this instance shares no nodes with current; the Entry objects
    /// themselves are shared.
    /// </summary>
    private void Adopt(TreeLibrary current) {
        var metadata = new XElement(current.albumMetadata);
        albumMetadata.ReplaceAttributes(metadata.Attributes());
        albumMetadata.ReplaceNodes(metadata.Nodes());
        entries.Clear();
        entries.AddRange(current.entries);
    }
    /// <summary>
    /// Returns the hash as dash-separated hex; files must be 1 byte to 64 MB.
    /// </summary>
    private static string FileSignature(string file) {
        // Re-use the hard 64 MB library limit.
        using (var s = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read)) {
            if (s.Length < 1 || s.Length > 64L << 20)
                throw new InvalidDataException(
                    "Не удалось проверить размер библиотеки. Исходный файл сохранён.");
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s));
        }
    }
    private void ValidateForDelete() {
        // Unknown future album metadata must be either identifiable or absent.  Delete
        // therefore writes only the complete known <tree> set.  Duplicate identifiers
        // would otherwise collapse during save; refuse before mutation instead.
        if (albumMetadata.Elements("tree").Any()
            || entries.Select(e => Guid.Parse(e.Id)).Distinct().Count() != entries.Count)
            throw new InvalidDataException(
                "Не удалось полностью прочитать библиотеку. Исходный файл сохранён.");
        // Every entry must parse fully before anything is deleted.
        foreach (var entry in entries) {
            try {
                FirSnow.Accumulation tree;
                Scene scene = ReadDesign(entry, out tree);
                // A lower count means the scene reader dropped toys, for example unknown shapes or
                // out-of-range positions, so saving would lose them.
                if (scene.Items.Count !=
                        entry.Data.Element("fir").Elements("toy").Count())
                    throw new InvalidDataException(
                        "Не все украшения удалось прочитать. Исходный файл сохранён.");
            } catch (Exception ex) {
                // Only parse-type failures become InvalidDataException; other exceptions pass
                // through unchanged.
                if (!(ex is XmlException || ex is FormatException
                        || ex is ArgumentException || ex is InvalidOperationException
                        || ex is OverflowException)) throw;
                throw new InvalidDataException(
                    "Не удалось проверить композицию. Исходный файл сохранён.", ex);
            }
        }
    }
    /// <summary>
    /// Exact string match on marketId; a null argument matches the first entry with no marketId
    /// attribute.
    /// </summary>
    internal Entry FindMarket(string marketId) {
        return entries.FirstOrDefault(e => (string)e.Data.Attribute("marketId") == marketId);
    }
    internal Entry SaveImported(string name, string author, string authorId,
            string marketId, Scene scene, FirSnow.Accumulation snow,
            BitmapSource preview) {
        // The short form saves untracked.
        return SaveImported(name, author, authorId, marketId, scene, snow, preview, false);
    }
    internal Entry SaveImported(string name, string author, string authorId,
            string marketId, Scene scene, FirSnow.Accumulation snow,
            BitmapSource preview, bool tracked) {
        name = (name ?? "").Trim();
        // Unlike Save, a blank or over-long imported name throws instead of being fixed.
        if (name.Length < 1 || name.Length > 80)
            throw new InvalidDataException("Invalid imported title.");
        // Untracked imports are marked before ToElement, so the marks are written into the saved
        // scene.
        if (!tracked) MarketPublicationPolicy.MarkImported(scene, marketId);
        string baseName = name;
        for (int i = 2; entries.Exists(e => string.Equals(e.Name, name,
                StringComparison.CurrentCultureIgnoreCase)); )
            name = baseName + " (" + i++ + ")";
        // tracking="items" tells ReadDesign not to mark the scene again. An empty marketId still
        // makes IsImported true because the attribute exists.
        var element = new XElement("tree",
            new XAttribute("id", Guid.NewGuid().ToString("N")),
            new XAttribute("name", name), new XAttribute("origin", "market"),
            new XAttribute("tracking", "items"),
            new XAttribute("author", author ?? ""),
            new XAttribute("authorId", authorId ?? ""),
            new XAttribute("marketId", marketId ?? ""), scene.ToElement());
        if (snow != null) element.Add(WriteSnow(scene, snow));
        if (preview != null) {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(preview));
            using (var raw = new MemoryStream()) {
                encoder.Save(raw);
                element.Add(new XElement("preview", Convert.ToBase64String(raw.ToArray())));
            }
        }
        var updated = new Entry { Data = element };
        // Always appended; saving the same marketId twice creates two entries.
        var next = entries.ToList();
        next.Add(updated);
        Commit(next);
        return updated;
    }
    private void Commit(List<Entry> next) {
        var metadata = new XElement(albumMetadata);
        // Entry data is copied, so the live Data elements never get a parent inside the written
        // document.
        metadata.Add(next.Select(e => new XElement(e.Data)));
        Scene.WriteXml(path, metadata);
        // Memory changes only after WriteXml has succeeded.
        entries.Clear();
        entries.AddRange(next);
    }
    /// <summary>
    /// Branch layers are stored by position; toy snow is stored by the toy's index in scene.Items,
    /// and toys not in the scene are skipped.
    /// </summary>
    internal static XElement WriteSnow(Scene scene, FirSnow.Accumulation snow) {
        var element = new XElement("snowCover");
        for (int i = 0; i < snow.Branches.Length; i++) element.Add(new XElement("layer",
            new XAttribute("index", i), Numbers(snow.Branches[i])));
        if (snow.Base != null) element.Add(new XElement("base", Numbers(snow.Base)));
        foreach (var pair in snow.Toys) {
            int index = scene.Items.IndexOf(pair.Key);
            if (index >= 0) element.Add(new XElement("toy",
                new XAttribute("index", index), Numbers(pair.Value)));
        }
        return element;
    }
    /// <summary>
    /// "R" with the invariant culture round-trips each double; a null array writes empty text.
    /// </summary>
    private static string Numbers(double[] values) {
        return values == null ? "" : string.Join(" ", values.Select(
            v => v.ToString("R", CultureInfo.InvariantCulture)));
    }
    /// <summary>
    /// A missing node gives an empty array. Unparsable or non-finite numbers stay 0 and the rest
    /// are clamped to 0..16; "3 x 20 -1" gives [3, 0, 16, 0].
    /// </summary>
    private static double[] Mass(XElement node) {
        if (node == null) return new double[0];
        string[] items = node.Value.Split(new[] { ' ', '\r', '\n', '\t' },
            StringSplitOptions.RemoveEmptyEntries);
        // More than 200,000 numbers are rejected outright.
        if (items.Length > 200000)
            throw new InvalidDataException(AppLanguage.T("Слишком много данных снега."));
        var result = new double[items.Length];
        for (int i = 0; i < items.Length; i++) {
            double parsed;
            if (double.TryParse(items[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed) && Scene.IsFinite(parsed))
                result[i] = Math.Max(0, Math.Min(16, parsed));
        }
        return result;
    }
    /// <summary>
    /// Toy indexes past the end of scene.Items map to null and are ignored.
    /// </summary>
    internal static FirSnow.Accumulation ReadSnow(XElement root, Scene scene) {
        return ReadSnow(root, i => i >= scene.Items.Count ? null : scene.Items[i]);
    }

    /// <summary>
    /// sourceToys maps each original toy element index to its Decoration, so toys dropped by the
    /// reader do not shift the snow of later toys.
    /// </summary>
    internal static Scene ReadDesign(Entry entry, out FirSnow.Accumulation snow) {
        var sourceToys = new Dictionary<int, Decoration>();
        Scene scene = Scene.ReadElementWithToyIndices(
            entry.Data.Element("fir"), sourceToys.Add);
        // The entry's own snowCover is preferred over one stored inside the fir element.
        var snowNode = entry.Data.Element("snowCover")
            ?? scene.StartupSnowCover;
        // Imported entries saved without item tracking and without any market source are marked on
        // every load.
        if (entry.IsImported
                && (string)entry.Data.Attribute("tracking") != "items"
                && !scene.Items.Any(t => !string.IsNullOrEmpty(t.MarketSource)))
            MarketPublicationPolicy.MarkImported(scene,
                (string)entry.Data.Attribute("marketId"));
        snow = ReadSnow(snowNode, index => {
            Decoration toy;
            sourceToys.TryGetValue(index, out toy);
            return toy;
        });
        return scene;
    }
    private static FirSnow.Accumulation ReadSnow(XElement root,
            Func<int, Decoration> findToy) {
        if (root == null) return null;
        var snow = new FirSnow.Accumulation();
        // All three branch layers start empty; indexes outside 0..2 are ignored, and a repeated
        // index keeps the last one.
        for (int i = 0; i < 3; i++) snow.Branches[i] = new double[0];
        int value;
        foreach (var node in root.Elements("layer"))
            if (int.TryParse((string)node.Attribute("index"), out value)
                    && value >= 0 && value < 3)
                snow.Branches[value] = Mass(node);
        // Base is always set, as an empty array when absent.
        snow.Base = Mass(root.Element("base"));
        foreach (var node in root.Elements("toy")) {
            if (!int.TryParse((string)node.Attribute("index"), out value) || value < 0)
                continue;
            // Toys without a matching decoration are ignored.
            Decoration toy = findToy(value);
            if (toy != null) snow.Toys[toy] = Mass(node);
        }
        return snow;
    }
    /// <summary>
    /// Wraps one stored tree element for list binding. It decodes the preview lazily and raises
    /// change notifications for Preview and Detail.
    /// </summary>
    internal sealed class Entry : System.ComponentModel.INotifyPropertyChanged {
        internal XElement Data;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private bool previewRead;
        private BitmapSource preview;
        internal void SetPreview(BitmapSource image) {
            // Marking the preview as read stops the lazy decode from replacing the supplied image.
            preview = image; previewRead = true;
            var h = PropertyChanged;
            if (h != null) h(this,
                new System.ComponentModel.PropertyChangedEventArgs("Preview"));
        }
        public string Id { get { return (string)Data.Attribute("id"); } }
        public string Name {
            get { return (string)Data.Attribute("name") ?? "Ёлка"; }
        }
        public string Author {
            get { return (string)Data.Attribute("author") ?? ""; }
        }
        public string AuthorId {
            get { return (string)Data.Attribute("authorId") ?? ""; }
        }
        /// <summary>
        /// True for market origin or for any marketId attribute, even an empty one.
        /// </summary>
        public bool IsImported {
            get { return (string)Data.Attribute("origin") == "market"
                || Data.Attribute("marketId") != null; }
        }
        public string AuthorLine {
            get { return IsImported
                ? AppLanguage.T("Автор: ") + (string.IsNullOrEmpty(Author)
                    ? AppLanguage.T("Не указан") : Author)
                : AppLanguage.T("Моя ёлка"); }
        }
        /// <summary>
        /// Imports read marketId and own trees read publicationId; only canonical GUIDs are
        /// returned, in lowercase "D" form, otherwise null.
        /// </summary>
        internal string PublicationId {
            get {
                Guid dummy;
                string value = (string)Data.Attribute(IsImported
                    ? "marketId" : "publicationId");
                return Guid.TryParseExact(value, "D", out dummy)
                    ? dummy.ToString("D") : null;
            }
        }
        internal int? MarketLikes { get; private set; }
        internal void SetMarketLikes(int? count, bool stale = false) {
            // No event is raised when neither the count nor the staleness changed.
            if (MarketLikes == count && likesStale == stale) return;
            MarketLikes = count; likesStale = stale;
            var h = PropertyChanged;
            if (h != null) h(this,
                new System.ComponentModel.PropertyChangedEventArgs("Detail"));
        }
        // A failed telemetry pass is an unknown, not an authoritative zero.
        // Restored rows keep their last known count visibly marked as such.
        private bool likesStale;
        /// <summary>
        /// Live only when a count is known and it is not marked stale.
        /// </summary>
        internal bool HasLiveMarketLikes { get { return MarketLikes.HasValue && !likesStale; } }
        /// <summary>
        /// Counts toy elements in the stored data, including toys the scene reader would drop.
        /// </summary>
        public string Detail {
            get { return AppLanguage.T("Украшений: ") + Data.Element("fir")
                .Elements("toy").Count() + (MarketLikes.HasValue
                ? "   ♥ " + MarketLikes.Value.ToString("N0",
                    CultureInfo.CurrentCulture) + (likesStale
                        ? (AppLanguage.IsEnglish ? " (last known)" : " (последние данные)")
                        : "") : ""); }
        }
        public BitmapSource Preview {
            get {
                // Decoding is attempted at most once; a failure leaves null and is not retried.
                if (previewRead) return preview;
                previewRead = true;
                try {
                    string data = (string)Data.Element("preview");
                    if (string.IsNullOrEmpty(data)) return null;
                    using (var raw = new MemoryStream(Convert.FromBase64String(data))) {
                        // OnLoad reads the whole image before the stream is disposed, and freezing
                        // lets the bitmap be used from other threads.
                        var loaded = BitmapFrame.Create(raw,
                            BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        loaded.Freeze();
                        preview = loaded;
                    }
                } catch (FormatException) {
                    // An invalid optional thumbnail never blocks listing or loading.
                } catch (NotSupportedException) {
                } catch (IOException) {
                }
                return preview;
            }
        }
    }
}
/// <summary>
/// Points are in unit-square coordinates with Y as depth down the tree.
/// </summary>
internal static class TreePerspective {
    public static double ScaleAt(System.Windows.Point point) {
        double depth = Math.Max(0, Math.Min(1, point.Y));
        // Blends a side scale and a facing scale by Facing. At Y=1 and x=0.5 this gives 0.55 +
        // 0.76 = 1.31; at Y=0 it ranges from 0.39 at the sides to 0.55 in the centre.
        double smallEdge = .39 + .16 * depth, largeEdge = .55 + .76 * Math.Pow(depth, .8);
        return smallEdge + (largeEdge - smallEdge) * Facing(point);
    }
    public static double Facing(System.Windows.Point point) {
        double depth = Math.Max(0, Math.Min(1, point.Y / .86));
        // The half-width grows from 0.037 at the top to 0.5 once Y reaches 0.86.
        double halfAngle = .037 + .463 * Math.Pow(Math.Sin(depth * Math.PI * .5), .84);
        // Equals 1 at x=0.5 and falls to 0 at the half-width; at Y=1 and x=0.75 the ratio is 0.5,
        // giving 0.75^0.78 ≈ 0.80.
        return Math.Pow(1 - Math.Pow(Math.Min(1, Math.Abs(point.X - .5) / halfAngle), 2), .78);
    }
}
}
