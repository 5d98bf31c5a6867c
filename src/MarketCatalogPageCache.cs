/*
 * Caches up to 20 catalog pages in memory, keyed by actor and request path, with a 24-hour
 * lifetime and least-recently-used eviction. Pages stored for the empty actor are also written to
 * a JSON file. Get and Put both take the gate lock and first call Load, which reads the file at
 * most once. Payloads are checked by parsing them back through ReadPayload both when stored and
 * when restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DesktopFir {
internal sealed class MarketCatalogPageCache {
    internal const int Capacity = 20;
    internal const int MaximumFileBytes = 1048576;
    private static readonly TimeSpan MaximumAge = TimeSpan.FromHours(24);
    private readonly string path;
    private readonly object gate = new object();
    private readonly List<Entry> entries = new List<Entry>();
    private bool loaded;

    private sealed class Entry {
        internal string Actor;
        internal string Path;
        internal string Payload;
        internal DateTime Saved;
    }

    /// <summary>
    /// An explicit storagePath wins. Otherwise the origin's SHA-256 hash gives 20 hex characters
    /// for the file name. If origin is null or empty, path stays null and the cache lives only in
    /// memory.
    /// </summary>
    internal MarketCatalogPageCache(string origin, string storagePath = null) {
        if (storagePath != null) path = storagePath;
        else if (!string.IsNullOrEmpty(origin)) {
            string hash;
            using (SHA256 digest = SHA256.Create())
                hash = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(origin))).Replace("-", "").Substring(0, 20);
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Rendano", "market-catalog-" + hash + ".json");
        }
    }

    private static JavaScriptSerializer Json() {
        // The JSON length limit matches the file size cap, and Capacity (20) is reused as the
        // nesting limit.
        return new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = Capacity };
    }

    /// <summary>
    /// Load and Save swallow these exception types, so an unreadable or inaccessible file only
    /// means no disk cache. Any other exception is rethrown.
    /// </summary>
    private static bool Recoverable(Exception error) {
        return error is IOException || error is InvalidDataException || error is UnauthorizedAccessException ||
            error is ArgumentException || error is InvalidOperationException || error is FormatException || error is System.Security.SecurityException;
    }

    private static MarketNetworkPage ReadPayload(string text) {
        Dictionary<string, object> payload = Json().DeserializeObject(text) as Dictionary<string, object>;
        if (payload == null) throw new InvalidDataException("Invalid cached catalog page.");
        return MarketNetworkClient.ReadCatalogPage(payload);
    }

    /// <summary>
    /// Builds the same shape that ReadCatalogPage reads. A null Next or AuthorId is written as "".
    /// </summary>
    private static Dictionary<string, object> Metadata(MarketNetworkPage page) {
        return new Dictionary<string, object> {
            { "next", page.Next ?? "" },
            { "items", page.Items.Select(delegate(MarketNetworkItem i) { return (object)new Dictionary<string, object> {
                { "id", i.Id }, { "title", i.Title }, { "author", i.Author }, { "authorId", i.AuthorId ?? "" }, { "treeColor", i.TreeColor }, { "colors", i.Colors },
                { "likes", i.Likes }, { "hasThumbnail", i.HasThumbnail }, { "hearted", i.Hearted }, { "own", i.Own }, { "background", i.Background }, { "ornaments", i.Ornaments }, { "garlands", i.Garlands } }; }).ToArray() }
        };
    }

    private void Load() {
        if (loaded) return;
        // The flag is set before reading, so a bad file is not retried on later calls.
        loaded = true;
        if (string.IsNullOrEmpty(path)) return;
        try {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length > MaximumFileBytes) return;
            IDictionary<string, object> file = Json().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as IDictionary<string, object>;
            object version, pages;
            // Only version 1 files are accepted, and the version must deserialize as an int.
            if (file == null || !file.TryGetValue("version", out version) || !(version is int) || (int)version != 1 || !file.TryGetValue("pages", out pages))
                return;
            IList list = pages as IList;
            if (list == null || list.Count > Capacity) return;
            List<Entry> restored = new List<Entry>();
            // A malformed item returns before AddRange, so nothing is restored. Expired or
            // future-dated items are skipped individually.
            foreach (object item in list) {
                IDictionary<string, object> page = item as IDictionary<string, object>;
                object apiPath, payload, saved;
                if (page == null || !page.TryGetValue("path", out apiPath) || !(apiPath is string) || !page.TryGetValue("payload", out payload) || !(payload is string)
                    || !page.TryGetValue("saved", out saved) || !(saved is string)) return;
                long ticks;
                // Ticks are stored as a string. The range check keeps the DateTime constructor
                // from throwing.
                if (!long.TryParse((string)saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                    return;
                DateTime timestamp = new DateTime(ticks, DateTimeKind.Utc);
                if (timestamp > DateTime.UtcNow || DateTime.UtcNow - timestamp > MaximumAge) continue;
                string candidate = (string)apiPath;
                if (candidate.Length > 600 || !candidate.StartsWith("/v1/catalog?", StringComparison.Ordinal)) return;
                // This call only validates the payload; the parsed page is discarded.
                ReadPayload((string)payload);
                // Restored entries get the empty actor, because only empty-actor pages are ever
                // saved.
                restored.Add(new Entry { Actor = "", Path = candidate, Payload = (string)payload, Saved = timestamp });
            }
            entries.AddRange(restored);
        } catch (Exception error) { if (!Recoverable(error)) throw; }
    }

    internal MarketNetworkPage Get(string actor, string requestPath) {
        lock (gate) {
            Load();
            // A null actor is treated as the empty, persisted actor.
            actor = actor ?? "";
            Entry entry = entries.FirstOrDefault(e => e.Actor == actor && e.Path == requestPath);
            if (entry == null) return null;
            // Expired or future-dated entries are dropped when they are looked up.
            if (DateTime.UtcNow - entry.Saved > MaximumAge || entry.Saved > DateTime.UtcNow) {
                entries.Remove(entry);
                return null;
            }
            // Moving the entry to the end marks it as most recently used, so index 0 is always the
            // next to be evicted.
            entries.Remove(entry);
            entries.Add(entry);
            return ReadPayload(entry.Payload);
        }
    }

    internal void Put(string actor, string requestPath, MarketNetworkPage page) {
        // Pages with more than 15 items and paths longer than 600 characters are ignored. Load
        // uses the same 600-character limit.
        if (page == null || page.Items.Count > 15 || string.IsNullOrEmpty(requestPath) || requestPath.Length > 600) return;
        string payload = Json().Serialize(Metadata(page));
        // The round trip runs before the lock is taken, so an unreadable payload throws without
        // changing the cache.
        ReadPayload(payload);
        lock (gate) {
            Load();
            actor = actor ?? "";
            // Removes the old entry with the same key and every expired entry.
            entries.RemoveAll(e => e.Actor == actor && e.Path == requestPath || DateTime.UtcNow - e.Saved > MaximumAge);
            while (entries.Count >= Capacity) entries.RemoveAt(0);
            entries.Add(new Entry { Actor = actor, Path = requestPath, Payload = payload, Saved = DateTime.UtcNow });
            // Actor-specific pages stay in memory only.
            if (actor == "") Save();
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file, then replaces or moves it over the target so the
    /// target is never partly written. If any step fails, the finally block deletes the leftover
    /// temporary file.
    /// </summary>
    private void Save() {
        if (string.IsNullOrEmpty(path)) return;
        string temporary = null;
        try {
            object[] anonymous = entries.Where(e => e.Actor == "").Select(e => (object)new Dictionary<string, object> {
                { "path", e.Path }, { "payload", e.Payload }, { "saved", e.Saved.Ticks.ToString(CultureInfo.InvariantCulture) } }).ToArray();
            string content = Json().Serialize(new Dictionary<string, object> { { "version", 1 }, { "pages", anonymous } });
            // Oversized content is not written, which keeps the file within the size Load accepts.
            if (Encoding.UTF8.GetByteCount(content) > MaximumFileBytes) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            temporary = null;
        } catch (Exception error) {
            if (!Recoverable(error)) throw;
        } finally {
            if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
}
