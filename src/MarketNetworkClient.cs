/*
 * Wraps the account's market requests in typed async operations for browsing, searching,
 * publishing, hearting, reporting and withdrawing shared tree designs. Each operation checks its
 * arguments synchronously and builds a request path or payload. It then runs the blocking account
 * call on the thread pool through Task.Run and checks every field of the JSON reply, throwing
 * InvalidDataException on any mismatch of shape or range. Search stores each catalog page it reads
 * in a page cache keyed by the signed-in account and the request path, and CachedSearch reads
 * pages back by rebuilding the same path from a filter. Batch publication keeps the last body
 * hash, account, key and time under a lock, so resending the same body reuses its idempotency key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DesktopFir {
    internal sealed class MarketNetworkClient {
        private readonly MarketAccountClient account;
        private readonly MarketCatalogPageCache catalogCache;
        /// <summary>
        /// These four fields describe the last batch sent: its body hash, the account that sent it,
        /// the idempotency key issued for it and when that key was issued. They are read and
        /// written only inside the lock on publicationGate.
        /// </summary>
        private string lastPublicationHash;
        private string lastPublicationActor;
        private string lastPublicationKey;
        private DateTime lastPublicationAt;
        private readonly object publicationGate = new object();

        internal MarketNetworkClient(MarketAccountClient account) {
            if (account == null) throw new ArgumentNullException("account");
            this.account = account;
            catalogCache = new MarketCatalogPageCache(account.CatalogOrigin, null);
        }
        /// <summary>
        /// A new serializer is made per call; the caps on length and recursion depth bound the JSON
        /// handled by ReadDesign, PreparePublication and the batch hash.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 1310720, RecursionLimit = 16 }; }
        private static Dictionary<string,object> Dict(object value) {
            Dictionary<string,object> row = value as Dictionary<string,object>;
            if (row == null) throw new InvalidDataException("Invalid market data.");
            return row;
        }
        /// <summary>
        /// A missing key, a non-string value (JSON null included) or a length over max all throw,
        /// so callers never get null back; an empty string is allowed.
        /// </summary>
        private static string Text(Dictionary<string,object> row, string name, int max) {
            object v; string s;
            if (!row.TryGetValue(name, out v) || (s = v as string) == null || s.Length > max) throw new InvalidDataException("Invalid market data.");
            return s;
        }
        /// <summary>
        /// Only the lowercase hyphenated "D" form passes, because the parsed value must format back
        /// to the identical text; an uppercase GUID parses but formats in lowercase and fails the
        /// comparison. With empty set, "" passes through as the marker for no value.
        /// </summary>
        private static string Id(string value, bool empty = false) {
            Guid parsed;
            if (empty && value == "") return value;
            if (value == null || !Guid.TryParseExact(value, "D", out parsed) || value != parsed.ToString("D", CultureInfo.InvariantCulture)) throw new InvalidDataException("Invalid market ID.");
            return value;
        }
        /// <summary>
        /// The reply must carry an "items" list of at most 30 entries; callers check each entry's
        /// shape.
        /// </summary>
        private static object[] Items(Dictionary<string,object> row) {
            object v; System.Collections.IList list;
            if (!row.TryGetValue("items", out v) || (list = v as System.Collections.IList) == null || list.Count > 30) throw new InvalidDataException("Invalid market list.");
            return list.Cast<object>().ToArray();
        }
        /// <summary>
        /// The parsed "scene" object is serialized back to JSON text, because the codec imports
        /// from a string.
        /// </summary>
        private static PortableTreeDesign ReadDesign(Dictionary<string,object> row) {
            object scene;
            if (!row.TryGetValue("scene", out scene)) throw new InvalidDataException("Missing tree design.");
            return PortableTreeCodec.ImportWithSnow(Json().Serialize(scene));
        }
        /// <summary>
        /// The text is checked both as base64 and as decoded bytes. 87384 is the base64 length of
        /// 65536 bytes (ceil(65536/3)*4), matching the decoded cap. Re-encoding must give back the
        /// identical string, so any non-canonical form is rejected.
        /// </summary>
        private static string ThumbnailValue(string value) {
            if (value == null || value.Length == 0 || value.Length > 87384 || value.Length % 4 != 0) throw new InvalidDataException("Invalid thumbnail.");
            byte[] image;
            try { image = Convert.FromBase64String(value); } catch (FormatException) { throw new InvalidDataException("Invalid thumbnail."); }
            if (image.Length < 57 || image.Length > 65536 || Convert.ToBase64String(image) != value) throw new InvalidDataException("Invalid thumbnail.");
            // The first 25 decoded bytes must equal this fixed prefix. The 57-byte minimum above
            // keeps every index used here and below in range.
            byte[] prefix = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 200, 0, 0, 0, 245, 8 };
            for (int i = 0; i < prefix.Length; ++i) if (image[i] != prefix[i]) throw new InvalidDataException("Invalid thumbnail.");
            // Bytes 25 to 28 are limited to fixed values; on success the original string is
            // returned unchanged.
            if ((image[25] != 2 && image[25] != 6) || image[26] != 0 || image[27] != 0 || image[28] != 0) throw new InvalidDataException("Invalid thumbnail.");
            return value;
        }
        /// <summary>
        /// Only these three background names are accepted; any other value throws.
        /// </summary>
        private static string BackgroundValue(Dictionary<string,object> row) { string value = Text(row, "background", 12); if (value != "night" && value != "day" && value != "paper") throw new InvalidDataException(); return value; }
        /// <summary>
        /// The value must be a boxed int from 0 to 2000; any other numeric type the serializer
        /// produces is rejected.
        /// </summary>
        private static int CountValue(Dictionary<string,object> row, string name) { object value; if (!row.TryGetValue(name, out value) || !(value is int) || (int)value < 0 || (int)value > 2000) throw new InvalidDataException(); return (int)value; }
        /// <summary>
        /// An absent key reads as false, but a present value that is not a bool throws.
        /// </summary>
        private static bool Flag(Dictionary<string,object> row, string name) {
            object v; if (!row.TryGetValue(name, out v)) return false; if (!(v is bool)) throw new InvalidDataException("Invalid market flag."); return (bool)v;
        }
        /// <summary>
        /// Likes must be a non-negative int; unlike CountValue, there is no upper bound.
        /// </summary>
        private static int Likes(Dictionary<string,object> row) {
            object v; if (!row.TryGetValue("likes", out v) || !(v is int) || (int)v < 0) throw new InvalidDataException("Invalid market likes.");
            return (int)v;
        }
        /// <summary>
        /// A missing key and an empty string both give ""; any other string must be a canonical
        /// GUID, and a non-string throws.
        /// </summary>
        private static string AuthorId(Dictionary<string, object> row) {
            object value;
            if (!row.TryGetValue("authorId", out value)) return "";
            if (!(value is string)) throw new InvalidDataException();
            return Id((string)value, true);
        }
        /// <summary>
        /// "" stands for the first page. Otherwise the cursor must be exactly 43 characters of
        /// letters, digits, "_" or "-"; \A and \z anchor the whole string, whereas $ would allow a
        /// trailing newline.
        /// </summary>
        private static string Cursor(string value) {
            if (value == "") return value;
            if (value == null || !Regex.IsMatch(value, @"\A[A-Za-z0-9_-]{43}\z")) throw new InvalidDataException("Invalid market cursor.");
            return value;
        }

        /// <summary>
        /// Fetches a date-sorted page with no query and no color filters.
        /// </summary>
        internal Task<MarketNetworkPage> List(string after = "") { return ListFiltered(after, "", new string[0], false); }
        internal Task<MarketNetworkPage> ListFiltered(string after, string treeColor, string[] colors, bool exact) { return Search(after, "", "date", treeColor, colors, exact); }
        internal Task<MarketNetworkPage> Search(string after, string query, string sort, string treeColor, string[] colors, bool exact) {
            after = Cursor(after);
            // The query is NFKC-normalized and trimmed before the 60-character check, so
            // compatibility forms are folded first and the limit applies to the normalized text.
            query = (query ?? "").Normalize(NormalizationForm.FormKC).Trim();
            sort = sort ?? "date";
            treeColor = treeColor ?? "";
            colors = colors ?? new string[0];
            // Colors must be known IDs with no duplicates, and the tree color must be empty or a
            // known ID. Any broken rule throws before a task starts.
            if (query.Length > 60 || query.Any(Char.IsControl) || (sort != "date" && sort != "likes") ||
                (treeColor != "" && !SceneTreeColor.Ids.Contains(treeColor)) || colors.Length > MarketCatalog.ColorIds.Length ||
                colors.Any(c => !MarketCatalog.ColorIds.Contains(c)) || colors.Distinct().Count() != colors.Length)
                throw new InvalidDataException("Invalid market filter.");
            // Parameters are appended in a fixed order, and SearchPath must use the same order so
            // CachedSearch finds pages stored here. Only the query needs escaping, because the
            // other values are already limited to known IDs or the cursor alphabet.
            List<string> query_items = new List<string>();
            query_items.Add("sort=" + sort);
            query_items.Add("limit=15");
            if (after != "") query_items.Add("after=" + after);
            if (treeColor != "") query_items.Add("treeColor=" + treeColor);
            if (query != "") query_items.Add("query=" + Uri.EscapeDataString(query));
            if (colors.Length > 0) query_items.Add("colors=" + String.Join(",", colors));
            if (exact) query_items.Add("exact=1");
            string path = "/v1/catalog?" + string.Join("&", query_items.ToArray());
            // The actor is captured before Task.Run, so the page is cached under the account
            // signed in when the search began. Guests get "", and only a non-empty actor makes the
            // request authenticated.
            string actor = account.LoggedIn ? (account.AccountId ?? "") : "";
            return Task.Run(() => {
                MarketNetworkPage page = ReadCatalogPage(account.MarketRequest(path, null, actor != ""));
                // The page is cached only after ReadCatalogPage succeeds, so a malformed reply
                // never reaches the cache.
                catalogCache.Put(actor, path, page);
                return page;
            });
        }
        /// <summary>
        /// Makes no network request; it returns whatever the cache holds for this actor and path.
        /// For example, a filter with null Sort and Query " pine " gives
        /// "/v1/catalog?sort=date&amp;limit=15&amp;query=pine", the same path Search builds for
        /// those values.
        /// </summary>
        internal Task<MarketNetworkPage> CachedSearch(NetworkMarketFilter filter) {
            string actor = account.LoggedIn ? (account.AccountId ?? "") : "";
            return Task.Run(() => catalogCache.Get(actor, SearchPath(filter)));
        }
        /// <summary>
        /// Unlike Search, this does not check the filter; it only rebuilds the path with the same
        /// defaults and order.
        /// </summary>
        private static string SearchPath(NetworkMarketFilter filter) {
            List<string> items = new List<string>();
            items.Add("sort=" + (filter.Sort ?? "date"));
            items.Add("limit=15");
            if (!String.IsNullOrEmpty(filter.After)) items.Add("after=" + filter.After);
            if (!String.IsNullOrEmpty(filter.TreeColor)) items.Add("treeColor=" + filter.TreeColor);
            string query = (filter.Query ?? "").Normalize(NormalizationForm.FormKC).Trim();
            if (query != "") items.Add("query=" + Uri.EscapeDataString(query));
            if (filter.Colors != null && filter.Colors.Length > 0) items.Add("colors=" + String.Join(",", filter.Colors));
            if (filter.Exact) items.Add("exact=1");
            return "/v1/catalog?" + string.Join("&", items.ToArray());
        }
        /// <summary>
        /// "next" must pass Cursor, so "" means there are no more pages. Any malformed item fails
        /// the whole page rather than being skipped.
        /// </summary>
        internal static MarketNetworkPage ReadCatalogPage(Dictionary<string,object> response) {
            MarketNetworkPage page = new MarketNetworkPage { Next = Cursor(Text(response, "next", 43)) };
            foreach (object item in Items(response)) {
                Dictionary<string,object> row = Dict(item);
                object rawColors;
                object rawLikes;
                System.Collections.IList rawColorList;
                if (!row.TryGetValue("colors", out rawColors) || (rawColorList = rawColors as System.Collections.IList) == null || rawColorList.Count > MarketCatalog.ColorIds.Length ||
                    !row.TryGetValue("likes", out rawLikes) || !(rawLikes is int) || (int)rawLikes < 0)
                    throw new InvalidDataException("Invalid market listing.");
                // Entries that are not strings become null here and are rejected by the check that
                // follows.
                string[] colors = rawColorList.Cast<object>().Select(c => c as string).ToArray();
                if (colors.Any(c => c == null || !MarketCatalog.ColorIds.Contains(c)) || colors.Distinct().Count() != colors.Length)
                    throw new InvalidDataException("Invalid market colors.");
                string treeColor = Text(row, "treeColor", 16);
                if (!SceneTreeColor.Ids.Contains(treeColor)) throw new InvalidDataException("Invalid tree color.");
                object rawThumbnail;
                bool hasThumbnail = false;
                // hasThumbnail is optional and defaults to false, but a present value that is not
                // a bool throws.
                if (row.TryGetValue("hasThumbnail", out rawThumbnail)) {
                    if (!(rawThumbnail is bool)) throw new InvalidDataException("Invalid thumbnail flag.");
                    hasThumbnail = (bool)rawThumbnail;
                }
                page.Items.Add(new MarketNetworkItem {
                    Id = Id(Text(row, "id", 36)), Title = Text(row, "title", 60), Author = Text(row, "author", 24), AuthorId = AuthorId(row),
                    TreeColor = treeColor, Colors = colors, Likes = (int)rawLikes,
                    HasThumbnail = hasThumbnail,
                    Hearted = Flag(row, "hearted"), Own = Flag(row, "own"),
                    Background = BackgroundValue(row), Ornaments = CountValue(row, "ornaments"), Garlands = CountValue(row, "garlands")
                });
            }
            return page;
        }
        /// <summary>
        /// The payload is prepared before the task starts, so bad arguments throw to the caller
        /// directly. The reply must report status "pending", and its canonical ID is returned.
        /// </summary>
        internal Task<string> Publish(string title, string treeColor, string[] colors, bool anonymous, Scene scene, FirSnow.Accumulation snow, string thumbnail = null, string background = "night") {
            Dictionary<string,object> payload = PreparePublication(title, treeColor, colors, anonymous, scene, snow, thumbnail, background);
            return Task.Run(() => {
                Dictionary<string,object> row = account.MarketRequest("/v1/catalog", payload, true);
                if (Text(row, "status", 16) != "pending") throw new InvalidDataException("Unexpected publication status.");
                return Id(Text(row, "id", 36));
            });
        }
        internal static Dictionary<string,object> PreparePublication(
            string title, string treeColor, string[] colors, bool anonymous, Scene scene, FirSnow.Accumulation snow, string thumbnail, string background) {
            // The title is trimmed only for the 3 to 60 character check; the untrimmed title is
            // what gets sent.
            if (scene == null || colors == null || string.IsNullOrWhiteSpace(title) || title.Trim().Length < 3 || title.Trim().Length > 60) throw new ArgumentException();
            // The chosen colors are replaced by the policy's result for this scene, and an empty
            // result stops publication.
            colors = MarketColorPolicy.ForScene(colors, scene);
            if (colors.Length == 0) throw new ArgumentException("Choose market colors.");
            string problem = MarketPublicationPolicy.Problem(scene);
            if (problem != null) throw new InvalidOperationException(problem);
            // The exported scene JSON is parsed back into a dictionary so it nests as an object in
            // the payload instead of as an embedded string.
            Dictionary<string,object> payload = new Dictionary<string,object> {
                { "marketRulesVersion", "market-rules-2026-11-28-v1" },
                { "background", background }, { "title", title }, { "treeColor", treeColor }, { "colors", colors },
                { "anonymous", anonymous }, { "sourceIds", MarketPublicationPolicy.Sources(scene) },
                { "scene", Dict(Json().DeserializeObject(PortableTreeCodec.ExportWithSnow(scene, snow))) }
            };
            // A null thumbnail leaves the key out; "" is sent as-is; anything else must pass
            // ThumbnailValue.
            if (thumbnail != null) payload.Add("thumbnail", thumbnail == "" ? "" : ThumbnailValue(thumbnail));
            return payload;
        }
        /// <summary>
        /// Returns only the IDs and drops the published flag.
        /// </summary>
        internal async Task<string[]> PublishBatch(IList<Dictionary<string, object>> payload) {
            MarketPublicationBatch result = await PublishBatchWithStatus(payload).ConfigureAwait(false);
            return result.Ids;
        }
        /// <summary>
        /// The reply must hold exactly the expected count (1 to 5) of pending rows with distinct
        /// canonical IDs. For example, with expected 2 and IDs A and A, the distinct count is 1 and
        /// the read throws. Published is true only if every row carries a true flag; a missing flag
        /// counts as false.
        /// </summary>
        internal static MarketPublicationBatch ReadPublicationBatch(Dictionary<string,object> result, int expected) {
            Dictionary<string,object>[] rows = Items(result).Select(Dict).ToArray();
            if (expected < 1 || expected > 5 || rows.Length != expected) throw new InvalidDataException();
            foreach (Dictionary<string, object> row in rows)
                if (Text(row, "status", 16) != "pending") throw new InvalidDataException();
            string[] ids = rows.Select(item => Id(Text(item, "id", 36))).ToArray();
            if (ids.Distinct().Count() != expected) throw new InvalidDataException();
            return new MarketPublicationBatch {
                Ids = ids,
                Published = rows.All(item => Flag(item, "published"))
            };
        }

        internal Task<MarketPublicationBatch> PublishBatchWithStatus(IList<Dictionary<string,object>> payload) {
            if (payload == null || payload.Count < 1 || payload.Count > 5) throw new ArgumentException();
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "items", payload.ToArray() }
            };
            string hash;
            // The SHA-256 of the serialized body identifies its content, so resending identical
            // items gives the same hash.
            using (SHA256 sha = SHA256.Create()) hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Json().Serialize(body))));
            string key;
            DateTime now;
            // The key is reused only for the same hash and account within 20 minutes of when it
            // was issued. lastPublicationAt changes only when a new key is issued, so sends at
            // minute 0, 15 and 19 share one key, and a send at minute 21 gets a new one.
            lock (publicationGate) {
                now = DateTime.UtcNow;
                if (lastPublicationHash != hash || lastPublicationActor != account.AccountId ||
                    now - lastPublicationAt > TimeSpan.FromMinutes(20)) {
                    lastPublicationHash = hash;
                    lastPublicationActor = account.AccountId;
                    lastPublicationKey = Guid.NewGuid().ToString("D");
                    lastPublicationAt = now;
                }
                key = lastPublicationKey;
            }
            // Passing payload.Count lets ReadPublicationBatch require one result row per submitted
            // item.
            return Task.Run(() => ReadPublicationBatch(account.MarketRequestWithIdempotency("/v1/catalog/batch", body, true, key), payload.Count));
        }
        /// <summary>
        /// The reply's ID must match the requested ID, or Tree throws.
        /// </summary>
        internal Task<MarketNetworkTree> Detail(string id) {
            id = Id(id);
            return Task.Run(() => {
                Dictionary<string,object> row = account.MarketRequest("/v1/catalog/" + id, null, account.LoggedIn);
                return Tree(row, id);
            });
        }
        /// <summary>
        /// The token goes to both the read and Task.Run, so a token cancelled before the task
        /// starts prevents the read. The reply's ID must match the request, and the text cap equals
        /// the one ThumbnailValue enforces.
        /// </summary>
        internal Task<string> Thumbnail(string id, CancellationToken cancel) {
            id = Id(id);
            return Task.Run(() => {
                Dictionary<string,object> row = account.ReadMarketThumbnail(id, cancel);
                if (Id(Text(row, "id", 36)) != id) throw new InvalidDataException("Unexpected thumbnail ID.");
                return ThumbnailValue(Text(row, "thumbnail", 87384));
            }, cancel);
        }
        /// <summary>
        /// The favorites cursor is a GUID, not the 43-character catalog cursor; "" requests the
        /// first page and, in a reply, means there are no more pages.
        /// </summary>
        internal Task<MarketNetworkTreesPage> Favorites(string after = "") {
            after = Id(after, true);
            string path = "/v1/me/favorites" + (after == "" ? "" : "?after=" + after);
            return Task.Run(() => {
                Dictionary<string,object> response = account.MarketRequest(path, null, true);
                MarketNetworkTreesPage page = new MarketNetworkTreesPage { Next = Id(Text(response, "next", 36), true) };
                foreach (object item in Items(response)) {
                    Dictionary<string,object> row = Dict(item);
                    page.Items.Add(Tree(row, Id(Text(row, "id", 36))));
                }
                return page;
            });
        }
        internal Task<MarketHeartResult> Heart(string id, bool on) {
            id = Id(id);
            return Task.Run(() => {
                // The server's like count and hearted state are returned, so the caller can show
                // them after toggling.
                Dictionary<string,object> row = account.MarketRequest("/v1/heart", new Dictionary<string,object>{{"id",id},{"on",on}}, true);
                return new MarketHeartResult { Likes = Likes(row), Hearted = Flag(row, "hearted") };
            });
        }
        internal Task Report(string id, string reason) {
            id = Id(id);
            // The reason is checked against the four accepted values before any request is made.
            if (!new[] { "copyright", "offensive", "spam", "other" }.Contains(reason)) throw new ArgumentException("Invalid report reason.");
            return Task.Run(() => {
                Dictionary<string,object> row = account.MarketRequest("/v1/catalog/" + id + "/report", new Dictionary<string,object>{{"reason",reason}}, true);
                // A missing "accepted" flag reads as false, so the report counts as failed and
                // throws.
                if (!Flag(row, "accepted")) throw new InvalidDataException();
            });
        }
        internal Task Withdraw(string id) {
            id = Id(id);
            return Task.Run(() => {
                // An empty body is posted, and the reply must confirm "withdrawn" is true.
                Dictionary<string,object> row = account.MarketRequest("/v1/catalog/" + id + "/withdraw", new Dictionary<string,object>(), true);
                if (!Flag(row, "withdrawn")) throw new InvalidDataException();
            });
        }
        /// <summary>
        /// The reply's ID must equal expectedId. hasThumbnail is read with Flag here, and the full
        /// design is imported through ReadDesign, which can throw from the codec.
        /// </summary>
        private static MarketNetworkTree Tree(Dictionary<string,object> row, string expectedId) {
            string id = Id(Text(row, "id", 36));
            if (id != expectedId) throw new InvalidDataException("Unexpected tree ID.");
            return new MarketNetworkTree {
                Id = id, Title = Text(row, "title", 60), Author = Text(row, "author", 24), AuthorId = AuthorId(row),
                Likes = Likes(row), Hearted = Flag(row, "hearted"), HasThumbnail = Flag(row, "hasThumbnail"), Own = Flag(row, "own"),
                Design = ReadDesign(row)
            };
        }
    }
}
