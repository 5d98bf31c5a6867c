using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Rendano.Licensing;

namespace DesktopFir {
    internal static class VersionText {
        /// <summary>
        /// A zero revision is left out: 1.33.18.0 shows as "1.33.18", 1.33.18.2 in full.
        /// </summary>
        internal static string Display(Version version) {
            return version.Revision > 0 || version.Build < 0 ? version.ToString() : version.ToString(3);
        }
    }

    /// <summary>
    /// Reads the update manifest, a flat JSON object (StrictUpdateJson), from the address that the
    /// embedded DesktopFir.UpdateConfig.json names, and downloads the installer it describes into
    /// the local update folder. With a "bucket" in the configuration the channel is private: each
    /// download address is granted by the licence server for the manifest's exact digests.
    /// </summary>
    internal sealed class UpdateClient {
        internal sealed class Release {
            internal Version Version;
            internal long Size;
            internal bool Rollback;
            /// <summary>SHA-256 of the installer and of the manifest bytes it was read from.</summary>
            internal byte[] Sha256, ManifestSha256;
            internal Uri Url;
            internal string Notes, NotesEn;
        }

        internal sealed class PrivateDownloadForbidden : Exception {
            internal PrivateDownloadForbidden() : base("The private update download was refused.") { }
        }

        internal const int ConfigLimit = 4096, ManifestLimit = 64 * 1024;
        readonly Uri manifest, previous;
        readonly string bucket;
        readonly Dictionary<string, Release> downloaded = new Dictionary<string, Release>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The licence client that the private channel asks for download addresses.
        /// </summary>
        internal ClientService LicenseService;
        internal bool IsPrivate { get { return bucket != null; } }

        internal static string Folder {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rendano", "updates"); }
        }

        UpdateClient(Uri manifest, Uri previous, string bucket) { this.manifest = manifest; this.previous = previous; this.bucket = bucket; }

        internal static UpdateClient FromEmbedded() {
            using (Stream stream = typeof(UpdateClient).Assembly.GetManifestResourceStream("DesktopFir.UpdateConfig.json")) {
                // A build without the resource has no updates; a present but malformed one throws.
                if (stream == null) return null;
                MemoryStream bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return FromConfiguration(bytes.ToArray());
            }
        }

        internal static UpdateClient FromConfiguration(byte[] json) {
            Dictionary<string, object> values = StrictUpdateJson.Read(json, ConfigLimit);
            // "previousManifest" describes the rollback release, which only the private channel offers.
            return new UpdateClient(Https(Text(values, "manifest")),
                values.ContainsKey("previousManifest") ? Https(Text(values, "previousManifest")) : null,
                values.ContainsKey("bucket") ? Text(values, "bucket") : null);
        }

        internal Release Check(Version current) {
            Release release = Fetch(manifest, false);
            return release.Version > current ? release : null;
        }

        internal Release CheckPrevious(Version current) {
            if (previous == null) return null;
            Release release = Fetch(previous, true);
            return release.Version < current ? release : null;
        }

        /// <summary>
        /// One note per non-empty line, in English when the interface is English and the manifest
        /// has English notes. Never throws: the window shows "unavailable" for an empty list.
        /// </summary>
        internal string[] GetNotes(Release release) {
            string text = AppLanguage.IsEnglish && release.NotesEn != null ? release.NotesEn : release.Notes;
            if (text == null) return new string[0];
            return text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        }

        internal string Download(Release release, bool installed, Action<long, long?> progress) {
            // Only an installed copy is updated in place.
            if (!installed) throw new InvalidOperationException("Updates need an installed copy.");
            Uri address = release.Url;
            if (IsPrivate) {
                ClientService service = LicenseService;
                if (service == null) throw new PrivateDownloadForbidden();
                PrivateUpdateGrant grant = service.AuthorizePrivateUpdateAsync(release.Version, release.ManifestSha256, release.Size, release.Sha256).GetAwaiter().GetResult();
                address = new Uri(PrivateUpdateUrl.Validate(grant.DownloadUri.OriginalString, bucket, grant.ExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            }
            string path = Path.Combine(Folder, "rendano-update-" + Guid.NewGuid().ToString("N") + ".exe");
            try {
                try { Get(address, path, release.Size, progress); }
                catch (WebException error) {
                    HttpWebResponse reply = error.Response as HttpWebResponse;
                    if (IsPrivate && reply != null && reply.StatusCode == HttpStatusCode.Forbidden) throw new PrivateDownloadForbidden();
                    throw;
                }
                Verify(path, release);
            } catch { Delete(path); throw; }
            lock (downloaded) downloaded[path] = release;
            return path;
        }

        /// <summary>
        /// Hands a downloaded installer to the update worker, which installs it once this copy has
        /// closed. False when it was not downloaded here or the worker could not start.
        /// </summary>
        internal bool InstallAndClose(string installer, bool installed) {
            Release release;
            lock (downloaded) if (!installed || installer == null || !downloaded.TryGetValue(installer, out release)) return false;
            try {
                string folder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string settings = Path.GetDirectoryName(AppLanguage.PreferencePath);
                // The profile is CustomerSceneStorage's UserData folder beside the settings.
                UpdateWorker.Launch(installer, release, folder, release.Rollback, Path.Combine(settings, "UserData"), settings);
                return true;
            } catch (Exception error) {
                if (error is OutOfMemoryException || error is System.Threading.ThreadAbortException) throw;
                return false;
            }
        }

        Release Fetch(Uri address, bool rollback) {
            string path = Path.Combine(Folder, "update-manifest-" + Guid.NewGuid().ToString("N") + ".json");
            try {
                Get(address, path, ManifestLimit, null);
                return ReadManifest(File.ReadAllBytes(path), rollback, IsPrivate);
            } finally { Delete(path); }
        }

        /// <summary>
        /// "version", "size" and "sha256" (64 lowercase hex digits) are required, "notes" and
        /// "notesEn" optional; the public channel also needs the https "url" of the installer.
        /// </summary>
        internal static Release ReadManifest(byte[] bytes, bool rollback, bool isPrivate) {
            Dictionary<string, object> values = StrictUpdateJson.Read(bytes, ManifestLimit);
            Version version;
            object size;
            if (!Version.TryParse(Text(values, "version"), out version) || !values.TryGetValue("size", out size) || !(size is long) || (long)size <= 0)
                throw new InvalidDataException("Invalid update manifest.");
            Release release = new Release {
                Version = version, Size = (long)size, Rollback = rollback, Sha256 = Hash(Text(values, "sha256")),
                Notes = Optional(values, "notes"), NotesEn = Optional(values, "notesEn")
            };
            using (SHA256 sha = SHA256.Create()) release.ManifestSha256 = sha.ComputeHash(bytes);
            // The private channel gets a signed address for each download instead.
            if (!isPrivate) release.Url = Https(Text(values, "url"));
            return release;
        }

        internal static void Verify(string path, Release release) {
            using (FileStream file = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                if (file.Length != release.Size || !sha.ComputeHash(file).SequenceEqual(release.Sha256))
                    throw new InvalidDataException("The update does not match its manifest.");
        }

        /// <summary>
        /// Streams the body into a new file, stopping as soon as it passes limit bytes.
        /// </summary>
        static void Get(Uri address, string path, long limit, Action<long, long?> progress) {
            Directory.CreateDirectory(Folder);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = request.ReadWriteTimeout = 30000;
            using (WebResponse response = request.GetResponse())
            using (Stream body = response.GetResponseStream())
            using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] buffer = new byte[81920];
                long received = 0;
                for (int read; (read = body.Read(buffer, 0, buffer.Length)) > 0; ) {
                    received += read;
                    if (received > limit) throw new InvalidDataException("The update is larger than announced.");
                    file.Write(buffer, 0, read);
                    if (progress != null) progress(received, limit);
                }
            }
        }

        static string Text(Dictionary<string, object> values, string name) {
            object value;
            if (!values.TryGetValue(name, out value) || !(value is string) || ((string)value).Length == 0) throw new InvalidDataException("Missing " + name + ".");
            return (string)value;
        }

        static string Optional(Dictionary<string, object> values, string name) {
            object value;
            return values.TryGetValue(name, out value) ? value as string : null;
        }

        static Uri Https(string text) {
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("An https address is required.");
            return uri;
        }

        static byte[] Hash(string hex) {
            if (!Regex.IsMatch(hex, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)) throw new InvalidDataException("Invalid SHA-256.");
            byte[] bytes = new byte[32];
            for (int i = 0; i < 32; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        static void Delete(string path) {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
