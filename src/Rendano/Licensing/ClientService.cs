/*
 * Keeps one device's license state for the current user: an RSA device key, the license key and a
 * signed lease are serialized to JSON, encrypted with DPAPI using the hardware string as entropy,
 * and replaced atomically on disk while a .lock file is held open exclusively. Every async entry
 * point takes the `serial` semaphore, so only one network exchange runs at a time, and does
 * blocking work through Task.Run; reads and writes of `saved`, `contact` and the clock fields
 * happen under `sync`. Each exchange posts a challenge, signs the returned nonce with the device
 * key, checks what comes back, then replaces `saved` with an edited copy and publishes a status.
 * Status is recomputed on demand from the saved lease, the hardware string and a clock guard that
 * combines wall time with a stopwatch. A one-minute timer checkpoints time and starts refreshes
 * once NextAttempt is reached, and deactivation drops the lease locally before handing the seat
 * release to a durable queue file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Rendano.Licensing
{
    public sealed class ClientService : IDisposable
    {
        /// <summary>
        /// Durations in seconds: a successful refresh schedules the next attempt Week (7 × 86400)
        /// later, a failed one Retry (one hour) later, and ClockTolerance is how far the wall clock
        /// may lag recorded times before the lease is reported ClockInvalid.
        /// </summary>
        const long Week = 604800, Retry = 3600, ClockTolerance = 300;
        /// <summary>
        /// Limits used by UpdateExpiry: a challenge may expire at most 120 + 300 = 420 seconds
        /// after now(), and an update grant at most 300 + 300 = 600 seconds after.
        /// </summary>
        const long UpdateChallengeLifetime = 120, UpdateGrantLifetime = 300, UpdateClockTolerance = 300;
        /// <summary>
        /// Base64url without padding: 32 bytes give 44 standard characters ending in one '=',
        /// trimmed to 43, which is the length MarketToken demands; '+' and '/' become '-' and '_'.
        /// </summary>
        static string MarketBase64(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// SHA-256 of the UTF-8 bytes; used both to hash a registration ticket into its binding and
        /// as the digest that gets signed.
        /// </summary>
        static byte[] MarketHash(string value)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        }
        /// <summary>
        /// Lowercase hex with no separators, so a 32-byte hash becomes 64 characters, matching the
        /// 64-character limit applied to the echoed binding.
        /// </summary>
        static string MarketHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
        /// <summary>
        /// Accepts only the canonical lowercase hyphenated form: TryParseExact with "D" also parses
        /// uppercase, but the round trip through ToString("D") produces lowercase, so such input
        /// fails and ids can be compared as plain text.
        /// </summary>
        static string MarketUuid(string value)
        {
            Guid parsed;
            if (!Guid.TryParseExact(value, "D", out parsed) || parsed.ToString("D") != value)
                throw new InvalidDataException("Invalid market identity.");
            return value;
        }
        /// <summary>
        /// Accepts exactly 43 characters from the base64url alphabet, the unpadded length of a
        /// 32-byte value; null or any other length or character raises InvalidDataException.
        /// </summary>
        static string MarketToken(string value)
        {
            if (value == null || value.Length != 43) throw new InvalidDataException("Invalid market challenge.");
            foreach (char c in value)
            {
                if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') &&
                    !(c >= '0' && c <= '9') && c != '_' && c != '-')
                    throw new InvalidDataException("Invalid market challenge.");
            }
            return value;
        }
        /// <summary>
        /// Decodes the middle segment of a three-part dot-separated token as base64url JSON and
        /// returns its "license" field, which must be a canonical GUID of at most 36 characters.
        /// </summary>
        static string MarketLeaseLicense(string lease)
        {
            var parts = lease.Split('.');
            if (parts.Length != 3) throw new InvalidDataException();
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores base64 padding: a 43-character segment becomes (43 + 3) / 4 * 4 = 44
            // characters, so one '=' is added; a length already divisible by 4 is unchanged.
            payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
            // Size and nesting caps bound the work of parsing the payload.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 };
            var values = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return MarketUuid(Text(values, "license", 36));
        }
        /// <summary>
        /// Proves possession of this installation's device key to caller-supplied callbacks, either
        /// to link (binding is a license GUID) or to register (binding is a 43-character ticket).
        /// The challenge callback gets the lease and public key and must echo purpose, binding
        /// hash, license id and device id; the resolve callback gets the challenge id and a
        /// signature over those values plus the nonce. Both callbacks run with no lock held, while
        /// `serial` keeps other exchanges out for the whole call.
        /// </summary>
        internal async Task<Dictionary<string, object>> AuthorizeMarketAsync(string purpose, string binding,
            Func<Dictionary<string, object>, Task<Dictionary<string, object>>> challenge,
            Func<Dictionary<string, object>, Task<Dictionary<string, object>>> resolve)
        {
            // Binding is validated before the semaphore is taken, so malformed input fails without
            // waiting on other operations.
            if ((purpose != "link" && purpose != "register") || challenge == null || resolve == null)
                throw new ArgumentException();
            if (purpose == "link") MarketUuid(binding);
            else MarketToken(binding);
            await serial.WaitAsync().ConfigureAwait(false);
            byte[] privateBlob = null;
            try
            {
                Saved current;
                lock (sync)
                {
                    EnsureLive();
                    // A copy is taken so later identity checks compare against the state as it was
                    // here, even if `saved` is replaced during an await.
                    current = saved == null ? null : saved.Copy();
                    // Throws when there is no saved state or the lease isn't Valid, so `current`
                    // is non-null below.
                    EnsureUpdateIdentity(current);
                }
                // Market authorization is refused when the service was built for the test
                // environment.
                if (expectedEnvironment != "production")
                    throw new InvalidOperationException("A production activation is required.");
                // The decoded private-key bytes are wiped in the finally block.
                privateBlob = Convert.FromBase64String(current.Device);
                using (var device = LicenseClient.ReadPrivateKey(privateBlob))
                {
                    string licenseId = MarketLeaseLicense(current.Lease);
                    string device64 = LicenseClient.DeviceId(device);
                    string publicKey = LicenseClient.PublicPem(device);
                    // A link binds directly to its GUID; a registration ticket is reduced to 64
                    // hex characters of SHA-256, and only that digest enters the signed message
                    // and the echo check.
                    string bindingHash = purpose == "link" ? binding : MarketHex(MarketHash(binding));
                    var request = new Dictionary<string, object>
                    {
                        { "purpose", purpose }, { "certificate", current.Lease },
                        { "publicKey", publicKey }
                    };
                    // Only registration sends the raw ticket to the challenge callback.
                    if (purpose == "register") request.Add("registrationTicket", binding);
                    var values = await challenge(request).ConfigureAwait(false);
                    // Every echoed field must match what this client computed, so a challenge
                    // issued for another purpose, binding, license or device is rejected before
                    // anything is signed.
                    if (UpdateInteger(values, "protocol") != 1L ||
                        Text(values, "purpose", 16) != purpose || Text(values, "binding", 64) != bindingHash ||
                        Text(values, "licenseId", 36) != licenseId || Text(values, "device", 64) != device64)
                        throw new InvalidDataException("Unexpected market challenge.");
                    string id = MarketUuid(Text(values, "id", 36));
                    string nonce = MarketToken(Text(values, "nonce", 43));
                    // The challenge must not have expired and must expire no more than 420 seconds
                    // ahead; with now() at 1000, expiresAt 1001 through 1420 passes.
                    UpdateExpiry(values, UpdateChallengeLifetime);
                    // Newline-joined fields behind a fixed version prefix; the verifier has to
                    // rebuild exactly this text, so field order and separators can't change on one
                    // side only.
                    string message = "rendano-market-license-proof-v1\n" + purpose + "\n" + id + "\n" +
                        nonce + "\n" + bindingHash + "\n" + licenseId + "\n" + device64;
                    // PKCS#1 v1.5 RSA signature over the SHA-256 digest of the message, then
                    // encoded as unpadded base64url.
                    var signer = new RSAPKCS1SignatureFormatter(device);
                    signer.SetHashAlgorithm("SHA256");
                    string signature = MarketBase64(signer.CreateSignature(MarketHash(message)));
                    // Before sending the proof, the live state must still hold the same key and
                    // device with a Valid lease; otherwise TransportFailure(Rejected) ends the
                    // exchange.
                    lock (sync) EnsureUpdateIdentity(current);
                    var result = await resolve(new Dictionary<string, object>
                    {
                        { "id", id },
                        { "proof", signature }, { "publicKey", publicKey }
                    }).ConfigureAwait(false);
                    // Checked again after resolve, so a result is never returned for an identity
                    // that changed while the callback ran.
                    lock (sync) EnsureUpdateIdentity(current);
                    // A registration result must carry a well-formed proofTicket and a near-term
                    // expiry; a link result must report linked = true for the same license id with
                    // a positive verifiedAt.
                    if (purpose == "register")
                    {
                        MarketToken(Text(result, "proofTicket", 43));
                        UpdateExpiry(result, UpdateChallengeLifetime);
                    }
                    else if (!(result.TryGetValue("linked", out object linked) && linked is bool &&
                        (bool)linked && Text(result, "licenseId", 36) == licenseId &&
                        UpdateInteger(result, "verifiedAt") > 0))
                    {
                        throw new InvalidDataException("Invalid license link.");
                    }
                    return result;
                }
            }
            finally
            {
                // privateBlob stays null when validation threw before decoding, so only decoded
                // bytes are cleared; the semaphore is released on every path.
                if (privateBlob != null) Array.Clear(privateBlob, 0, privateBlob.Length);
                serial.Release();
            }
        }
        /// <summary>
        /// Requires exactly 32 bytes, so the output is always 64 lowercase hex characters.
        /// </summary>
        static string UpdateHex(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 32) throw new ArgumentException("A SHA-256 value is required.");
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
        /// <summary>
        /// Only int or long values are accepted, so a missing field, a string or a fractional
        /// number becomes a ProtocolError transport failure.
        /// </summary>
        static long UpdateInteger(Dictionary<string, object> fields, string name)
        {
            object value;
            if (fields == null || !fields.TryGetValue(name, out value) || !(value is int || value is long))
                throw new TransportFailure(ContactState.ProtocolError);
            return Convert.ToInt64(value);
        }
        /// <summary>
        /// Requires the exact field count as well as protocol 1, so a response with an extra or
        /// missing member fails.
        /// </summary>
        static void UpdateProtocol(Dictionary<string, object> fields, int count)
        {
            if (fields == null || fields.Count != count || UpdateInteger(fields, "protocol") != 1)
                throw new TransportFailure(ContactState.ProtocolError);
        }
        /// <summary>
        /// Rejects an expiry at or before now() and one further ahead than lifetime plus
        /// UpdateClockTolerance; with now() at 1000 and a 300-second grant lifetime, 1600 passes
        /// and 1601 fails.
        /// </summary>
        void UpdateExpiry(Dictionary<string, object> fields, long lifetime)
        {
            long expires = UpdateInteger(fields, "expiresAt"), current = now();
            if (expires <= current || expires - current > lifetime + UpdateClockTolerance)
                throw new TransportFailure(ContactState.ProtocolError);
        }
        /// <summary>
        /// Called under `sync`: the live state must still have the captured key and device and a
        /// Valid lease, or TransportFailure(Rejected) is thrown. Lease text isn't compared, so a
        /// refreshed lease for the same device still passes.
        /// </summary>
        void EnsureUpdateIdentity(Saved expected)
        {
            EnsureLive();
            if (expected == null || saved == null || saved.Key != expected.Key ||
                saved.Device != expected.Device || Snapshot().Lease != LeaseState.Valid)
                throw new TransportFailure(ContactState.Rejected);
        }
        /// <summary>
        /// Validates the release description before taking `serial`, then runs the blocking
        /// exchange on the thread pool.
        /// </summary>
        internal async Task<PrivateUpdateGrant> AuthorizePrivateUpdateAsync(
            Version version, byte[] payloadHash, long size, byte[] installerHash)
        {
            // Revision is -1 when the Version has fewer than four components, so all four parts
            // are required; size must be 1 to 268435456 bytes (256 MiB).
            if (version == null || version.Revision < 0 || size <= 0 || size > 256L * 1024L * 1024L)
                throw new ArgumentException("Invalid signed release.");
            string releaseVersion = version.ToString();
            string payloadDigest = UpdateHex(payloadHash);
            string fileDigest = UpdateHex(installerHash);
            await serial.WaitAsync().ConfigureAwait(false);
            try
            {
                return await Task.Run(() => AuthorizePrivateUpdate(releaseVersion, payloadDigest, size, fileDigest))
                    .ConfigureAwait(false);
            }
            finally { serial.Release(); }
        }
        /// <summary>
        /// Obtains a download grant: posts a challenge naming this device and the release, signs
        /// the returned nonce with the device key, posts the proof, and accepts the grant only if
        /// it echoes the same version, both hashes and size and carries an acceptable HTTPS URL.
        /// </summary>
        PrivateUpdateGrant AuthorizePrivateUpdate(string version, string payloadHash, long size, string installerHash)
        {
            Saved current;
            lock (sync)
            {
                EnsureLive();
                current = saved == null ? null : saved.Copy();
                EnsureUpdateIdentity(current);
            }
            // Decoded key bytes are wiped in the outer finally.
            byte[] privateBlob = Convert.FromBase64String(current.Device);
            try
            {
                using (var device = LicenseClient.ReadPrivateKey(privateBlob))
                {
                    var challenge = transport.Post("/v1/updates/challenge", new Dictionary<string, object>
                    {
                        { "protocol", 1 }, { "key", current.Key },
                        { "publicKey", LicenseClient.PublicPem(device) },
                        { "hardware", hardware },
                        { "release", new Dictionary<string, object> {
                            { "version", version },
                            { "manifestPayloadSha256", payloadHash } } }
                    });
                    // Exactly four fields with protocol 1, and an expiry at most 420 seconds
                    // ahead.
                    UpdateProtocol(challenge, 4);
                    UpdateExpiry(challenge, UpdateChallengeLifetime);
                    string id = Text(challenge, "id", 36);
                    string nonce = Text(challenge, "nonce", 43);
                    string proof;
                    try
                    {
                        // The signed structure binds environment, challenge id, nonce, device id
                        // and payload hash; a FormatException from building or signing it is
                        // reported as a protocol error.
                        var signed = PrivateUpdateProof.Create(expectedEnvironment, id, nonce,
                            LicenseClient.DeviceId(device), payloadHash);
                        proof = LicenseClient.Proof(device, PrivateUpdateProof.Base64Url(signed));
                    }
                    catch (FormatException) { throw new TransportFailure(ContactState.ProtocolError); }
                    // Identity is rechecked between the two network calls so a change during the
                    // first isn't carried into the second.
                    lock (sync) EnsureUpdateIdentity(current);
                    var resolved = transport.Post("/v1/updates/resolve", new Dictionary<string, object>
                    {
                        { "protocol", 1 }, { "id", id }, { "proof", proof }
                    });
                    // Exactly seven fields, and a grant expiry at most 600 seconds ahead.
                    UpdateProtocol(resolved, 7);
                    UpdateExpiry(resolved, UpdateGrantLifetime);
                    // The grant must describe the same release the caller verified locally:
                    // version, manifest payload hash, installer hash and byte size.
                    if (Text(resolved, "version", 64) != version ||
                        Text(resolved, "manifestPayloadSha256", 64) != payloadHash ||
                        Text(resolved, "sha256", 64) != installerHash ||
                        UpdateInteger(resolved, "size") != size)
                        throw new TransportFailure(ContactState.ProtocolError);
                    Uri uri;
                    string rawUri = Text(resolved, "downloadUrl", 8192);
                    // The URL must be absolute HTTPS on port 443, not loopback, with no user info
                    // or fragment and a non-empty query.
                    if (!Uri.TryCreate(rawUri, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps ||
                        uri.Port != 443 || uri.IsLoopback || uri.UserInfo != string.Empty ||
                        uri.Fragment != string.Empty || uri.Query == string.Empty)
                        throw new TransportFailure(ContactState.ProtocolError);
                    lock (sync) EnsureUpdateIdentity(current);
                    // ExpiresAt is the already checked expiresAt field.
                    return new PrivateUpdateGrant { DownloadUri = uri, ExpiresAt = UpdateInteger(resolved, "expiresAt") };
                }
            }
            finally { Array.Clear(privateBlob, 0, privateBlob.Length); }
        }
        /// <summary>
        /// Raised outside `sync` on whichever thread finished the operation, with the status
        /// computed at that point.
        /// </summary>
        public event Action<ClientStatus> StatusChanged;
        readonly string path, issuerId, expectedEnvironment;
        readonly RSA issuer;
        readonly ILicenseTransport transport;
        readonly IDemoActivationProof demoActivation;
        /// <summary>
        /// Unix seconds; a `clock` passed to the constructor replaces the system time.
        /// </summary>
        readonly Func<long> now;
        readonly Func<string> hardwareId;
        /// <summary>
        /// Read once at construction; it is the DPAPI entropy and must match saved state and lease
        /// claims, while Snapshot compares it with a fresh hardwareId() call.
        /// </summary>
        readonly string hardware;
        /// <summary>
        /// Held open with FileShare.None for the service's lifetime, so a second instance on the
        /// same state path fails to construct.
        /// </summary>
        readonly FileStream storageLock;
        /// <summary>
        /// `sync` guards field access and is never held across a network call; `serial` is held
        /// across whole exchanges.
        /// </summary>
        readonly object sync = new object();
        readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Monotonic time since clockAnchor, used to detect the wall clock being set back during a
        /// session.
        /// </summary>
        readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// observedTime is the highest time Snapshot has seen; clockAnchor is the wall time at
        /// construction or at the last successful refresh.
        /// </summary>
        long observedTime, clockAnchor;
        /// <summary>
        /// Never edited in place: every change writes a new copy and then assigns it, so copies
        /// taken earlier stay stable.
        /// </summary>
        Saved saved;
        ContactState contact;
        Timer timer;
        bool disposed, backgroundRunning;

        /// <summary>
        /// Validates configuration, keeps only the issuer's public parameters, takes the file lock,
        /// loads state, and reconciles a pending seat release with the release queue.
        /// </summary>
        public ClientService(string statePath, RSA issuerPublicKey, string keyId, ILicenseTransport transport,
            Func<long> clock = null, string environment = "production", Func<string> hardwareId = null, IDemoActivationProof demoActivation = null)
        {
            if (string.IsNullOrEmpty(statePath) || issuerPublicKey == null || transport == null ||
                string.IsNullOrEmpty(keyId) || keyId.Length > 64 ||
                (environment != "test" && environment != "production"))
                throw new ArgumentException("Missing licensing configuration.");
            path = Path.GetFullPath(statePath);
            issuerId = keyId;
            this.transport = transport;
            expectedEnvironment = environment;
            this.demoActivation = demoActivation;
            // The hardware identity is read once here and must pass LicenseHardware.Valid, or
            // construction fails.
            this.hardwareId = hardwareId ?? LicenseHardware.Current;
            hardware = this.hardwareId();
            if (!LicenseHardware.Valid(hardware)) throw new ArgumentException("Invalid hardware identity.");
            now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            clockAnchor = now();
            issuer = RSA.Create();
            // ExportParameters(false) copies only the public part, so this service owns a key
            // object independent of the caller's.
            issuer.ImportParameters(issuerPublicKey.ExportParameters(false));
            try
            {
                // Creates the state directory if needed before the lock file is opened in it.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                storageLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                saved = Read();
                if (saved != null)
                {
                    string queuePath = LicenseReleaseQueue.QueuePath(path);
                    // An acknowledgement matching this key, device, hardware and request time
                    // means the release completed: ReleasePending is cleared and written before
                    // the receipt is consumed, and failure to consume it is ignored, so it is
                    // matched again on a later start.
                    if (LicenseReleaseQueue.Acknowledged(queuePath, saved.Key, saved.Device, saved.Hardware, saved.ReleaseRequestedAt))
                    {
                        if (saved.ReleasePending)
                        {
                            Saved confirmed = saved.Copy();
                            confirmed.ReleasePending = false;
                            Write(confirmed);
                            saved = confirmed;
                        }
                        try { LicenseReleaseQueue.ConsumeAcknowledgement(queuePath, saved.Key,
                            saved.Device, saved.Hardware, saved.ReleaseRequestedAt); }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                    // A crashed prior process may have committed the local release before creating its queued
                    // request. Recreate the latest durable request so the seat release continues
                    // without requiring manual queue repair.
                    else if (saved.ReleasePending && !File.Exists(queuePath))
                    {
                        // The request reuses the saved ReleaseRequestedAt, so its acknowledgement
                        // can later be matched to this state.
                        LicenseReleaseQueue.Save(queuePath, new LicenseReleaseQueue.Request
                        {
                            Key = saved.Key, Device = saved.Device, Hardware = saved.Hardware,
                            CreatedAt = saved.ReleaseRequestedAt
                        });
                    }
                }
            }
            catch
            {
                // Dispose never runs for an object whose constructor threw, so the lock and issuer
                // key are released here before rethrowing.
                if (storageLock != null) storageLock.Dispose();
                issuer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A new serializer each time, with a 32 KB JSON limit and nesting depth 8.
        /// </summary>
        static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 8 };
        }
        /// <summary>
        /// Returns the trimmed NFC form, or null when the input is null, over 128 characters before
        /// trimming, rejected by normalization, empty or over 64 characters after, or contains
        /// control, format, lone surrogate, line or paragraph separator characters. Callers compare
        /// the result with the input to test whether a name is already canonical.
        /// </summary>
        internal static string NormalizeDeviceName(string value)
        {
            if (value == null || value.Length > 128) return null;
            string normalized;
            try { normalized = value.Trim().Normalize(NormalizationForm.FormC); }
            catch (ArgumentException) { return null; }
            if (normalized.Length < 1 || normalized.Length > 64) return null;
            for (int index = 0; index < normalized.Length; index++)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(normalized, index);
                if (category == UnicodeCategory.Control || category == UnicodeCategory.Format ||
                    category == UnicodeCategory.Surrogate ||
                    category == UnicodeCategory.LineSeparator || category == UnicodeCategory.ParagraphSeparator)
                    return null;
                // Count one astral character once; surrogate codepoints are never trusted as standalone chars.
                if (char.IsSurrogatePair(normalized, index)) index++;
            }
            return normalized;
        }
        /// <summary>
        /// Returns null when no file exists; a file outside 1 to 65536 bytes or any failed check
        /// throws.
        /// </summary>
        Saved Read()
        {
            if (!File.Exists(path)) return null;
            var info = new FileInfo(path);
            if (info.Length <= 0 || info.Length > 65536) throw new InvalidDataException("Invalid protected license state.");
            byte[] protectedBytes = File.ReadAllBytes(path);
            // Current-user DPAPI with the hardware string as entropy, so another user's profile or
            // a changed hardware string makes Unprotect throw CryptographicException.
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes(hardware), DataProtectionScope.CurrentUser);
            try
            {
                // The throwing UTF-8 decoder rejects invalid byte sequences instead of
                // substituting replacement characters.
                var result = Json().Deserialize<Saved>(new UTF8Encoding(false, true).GetString(bytes));
                // Saved hardware must equal the current string, and key, device and lease lengths
                // are capped.
                if (result == null || result.Hardware != hardware ||
                    string.IsNullOrEmpty(result.Key) || result.Key.Length > 128 ||
                    string.IsNullOrEmpty(result.Device) || result.Device.Length > 32768 ||
                    (result.Lease != null && result.Lease.Length > 12000))
                    throw new InvalidDataException("Invalid protected license state.");
                // Old local data is not authority. Use it only when it is already canonical; cloud snapshot repairs other cases.
                if (result.DeviceName != null && NormalizeDeviceName(result.DeviceName) != result.DeviceName) result.DeviceName = null;
                // Loading the device key confirms it parses, and its size must be 2048 to 4096
                // bits.
                using (var device = LicenseClient.ReadPrivateKey(Convert.FromBase64String(result.Device)))
                    if (device.KeySize < 2048 || device.KeySize > 4096) throw new InvalidDataException("Invalid device key.");
                return result;
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        /// <summary>
        /// Encrypts state and writes it atomically: a uniquely named temp file in the same
        /// directory is flushed to disk, then swapped in with File.Replace or moved into place when
        /// no file exists yet. Callers assign `saved` only after Write returns, so a failed write
        /// leaves memory and disk in agreement.
        /// </summary>
        void Write(Saved value)
        {
            byte[] plain = Encoding.UTF8.GetBytes(Json().Serialize(value));
            byte[] encrypted;
            try { encrypted = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(hardware), DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            string temp = Path.Combine(directory, ".license-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(encrypted, 0, encrypted.Length);
                    // Flush(true) pushes the bytes to disk before the file is swapped in.
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // Removes the temp file when the replace or move didn't happen, then wipes the
                // ciphertext buffer.
                if (File.Exists(temp)) File.Delete(temp);
                Array.Clear(encrypted, 0, encrypted.Length);
            }
        }
        void EnsureLive()
        {
            if (disposed) throw new ObjectDisposedException("ClientService");
        }
        /// <summary>
        /// Returns a non-empty string field of at most `maximum` characters; null input, a missing
        /// field or any other type or length is a ProtocolError transport failure.
        /// </summary>
        static string Text(Dictionary<string, object> value, string name, int maximum)
        {
            object raw;
            string result;
            if (value == null || !value.TryGetValue(name, out raw) || !(raw is string) ||
                (result = (string)raw).Length == 0 || result.Length > maximum)
                throw new TransportFailure(ContactState.ProtocolError);
            return result;
        }
        /// <summary>
        /// Extracts iat and exp from the payload and returns true only if exp is positive, the
        /// lease verifies against the issuer for this device, and its environment matches. A
        /// hardware claim must equal the current string; without one the lease passes only outside
        /// production. Verification uses expires - 1, a moment inside the lease's own lifetime, and
        /// Snapshot compares exp with the clock separately. Every exception except out-of-memory
        /// and thread abort gives false.
        /// </summary>
        bool LeaseTimes(string token, string device, out long issued, out long expires)
        {
            issued = expires = 0;
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length != 3 || parts[1].Length > 8192) return false;
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
                var values = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                issued = Convert.ToInt64(values["iat"]);
                expires = Convert.ToInt64(values["exp"]);
                object lease;
                bool devicePresent = values.TryGetValue("hardware", out lease) ? lease as string == hardware : expectedEnvironment != "production";
                return devicePresent && expires > 0 &&
                    LicenseClient.VerifyLease(token, issuer, issuerId, device, expires - 1) &&
                    (string)values["environment"] == expectedEnvironment;
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException || ex is ThreadAbortException)) { return false; }
        }
        /// <summary>
        /// Fills seat counts, check time, management flag and device name; a missing, mistyped or
        /// out-of-range seat value, or issued not above 0, returns without setting anything. Seats
        /// must satisfy 1 &lt;= used &lt;= total &lt;= 10, so 3 of 5 is kept and 6 of 5 is ignored.
        /// </summary>
        static void ReadSeatInfo(string token, long issued, ClientStatus result)
        {
            try
            {
                // The signature is already verified before this is called; these fields are only display
                // metadata for seat count, management capability, and the assigned device name.
                string[] parts = token.Split('.');
                if (parts.Length != 3 || parts[1].Length > 8192) return;
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
                var values = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                object used, total;
                if (!values.TryGetValue("seatsUsed", out used) || !values.TryGetValue("seatsTotal", out total) ||
                    (!(used is int) && !(used is long)) || (!(total is int) && !(total is long))) return;
                long seatsUsed = Convert.ToInt64(used), seatsTotal = Convert.ToInt64(total);
                if (seatsTotal < 1 || seatsTotal > 10 || seatsUsed < 1 || seatsUsed > seatsTotal || issued <= 0) return;
                result.SeatsUsed = (int)seatsUsed;
                result.SeatsTotal = (int)seatsTotal;
                result.SeatsCheckedAt = issued;
                object management;
                // Management is on only for a JSON true; any other value turns it off.
                result.DeviceManagement = values.TryGetValue("deviceManagement", out management) && management is bool && (bool)management;
                object name;
                if (result.DeviceManagement && values.TryGetValue("deviceName", out name))
                {
                    string displayName = name as string;
                    // A name is used only when it is already canonical.
                    if (NormalizeDeviceName(displayName) == displayName) result.DeviceName = displayName;
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException || ex is ThreadAbortException)) { }
        }
        /// <summary>
        /// Derives status from current state and must be called under `sync`. Checks run in order:
        /// no state gives NotActivated, a changed hardware string HardwareChanged, a disconnected
        /// device DeviceDisconnected, no lease Pending, and a failed lease check Invalid. A
        /// verified lease is ClockInvalid when now() plus 300 is still below LastGood,
        /// observedTime, the session clock or the lease's issue time; otherwise it is TimeExpired
        /// at or after exp, and Valid before it.
        /// </summary>
        ClientStatus Snapshot()
        {
            var result = new ClientStatus { Contact = contact, Lease = LeaseState.NotActivated };
            if (saved == null) return result;
            if (hardwareId() != hardware) { result.Lease = LeaseState.HardwareChanged; return result; }
            result.NextAttemptAt = saved.NextAttempt;
            if (saved.Disconnected) { result.Lease = LeaseState.DeviceDisconnected; return result; }
            if (string.IsNullOrEmpty(saved.Lease)) { result.Lease = LeaseState.Pending; return result; }
            using (RSA device = LicenseClient.ReadPrivateKey(Convert.FromBase64String(saved.Device)))
            {
                long issued, expires;
                string publicId = LicenseClient.DeviceId(device);
                if (!LeaseTimes(saved.Lease, publicId, out issued, out expires))
                    result.Lease = LeaseState.Invalid;
                else
                {
                    result.ExpiresAt = expires;
                    long actual = now();
                    // Wall time at the anchor plus stopwatch seconds; anchored at 1000 with 600
                    // seconds elapsed gives 1600, so a wall clock below 1300 counts as set back.
                    long sessionTime = clockAnchor + (long)elapsed.Elapsed.TotalSeconds;
                    if (actual + ClockTolerance < Math.Max(Math.Max(saved.LastGood, observedTime), sessionTime) ||
                        actual + ClockTolerance < issued)
                        result.Lease = LeaseState.ClockInvalid;
                    else result.Lease = actual >= expires ? LeaseState.TimeExpired : LeaseState.Valid;
                    if (result.Lease == LeaseState.Valid)
                    {
                        ReadSeatInfo(saved.Lease, issued, result);
                        // The local name is already authenticated and is used only to avoid a blank UI during
                        // a network delay; the cloud refresh is the authoritative update.
                        if (result.DeviceManagement)
                        {
                            // First six characters of the public device id, uppercased, serve as a
                            // short device code.
                            result.DeviceCode = publicId.Substring(0, 6).ToUpperInvariant();
                            // The saved name takes precedence over the one in the lease.
                            result.DeviceName = saved.DeviceName ?? result.DeviceName;
                        }
                    }
                    // Every verified Snapshot advances observedTime, so even reading Status raises
                    // the floor that later checks compare against.
                    observedTime = Math.Max(observedTime, Math.Max(actual, sessionTime));
                }
            }
            return result;
        }
        public ClientStatus Status
        {
            get { lock (sync) { EnsureLive(); return Snapshot(); } }
        }
        internal string SavedLicenseKey
        {
            get
            {
                lock (sync)
                {
                    EnsureLive();
                    // A disconnected installation reports no key.
                    return saved == null || saved.Disconnected ? null : saved.Key;
                }
            }
        }
        internal bool HasSavedLicenseKey
        {
            get
            {
                lock (sync)
                {
                    EnsureLive();
                    return saved != null && !saved.Disconnected && !string.IsNullOrEmpty(saved.Key);
                }
            }
        }
        /// <summary>
        /// Persists the highest observed time as LastGood so a clock set back across a restart is
        /// still caught.
        /// </summary>
        public void CheckpointLocalTime()
        {
            lock (sync) { EnsureLive(); CheckpointCore(); }
        }
        void CheckpointCore()
        {
            // Writes only for a Valid lease and only when observedTime has passed LastGood; the
            // Snapshot call here also advances observedTime first.
            if (saved == null || Snapshot().Lease != LeaseState.Valid || observedTime <= saved.LastGood) return;
            var copy = saved.Copy();
            copy.LastGood = observedTime;
            Write(copy);
            saved = copy;
        }
        void Publish(ClientStatus value)
        {
            // The delegate is read once, so an unsubscribe between the test and the call can't
            // make it null.
            var changed = StatusChanged;
            if (changed != null) changed(value);
        }

        /// <summary>
        /// Activates a key. A pending release is sent first, and if it can't be sent the current
        /// status is returned unchanged; then state is created or rekeyed, and RefreshCore runs as
        /// an explicit activation, which may reactivate a disconnected installation.
        /// </summary>
        public async Task<ClientStatus> ActivateAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || key.Length > 128) throw new ArgumentException("Invalid license key.", "key");
            await serial.WaitAsync().ConfigureAwait(false);
            try
            {
                bool queued;
                Saved handoff;
                // handoff records the state before this call so its release receipt can be
                // consumed after any replacement.
                lock (sync) { EnsureLive(); queued = saved != null && saved.ReleasePending;
                    handoff = saved == null ? null : saved.Copy(); }
                if (queued)
                {
                    // A previously selected key may have a pending local release. Retry the durable request
                    // before allowing a different key to replace the stored device before that request is sent.
                    long available;
                    ContactState queuedState;
                    // If the queued release can't be sent now, nothing is replaced and the current
                    // status is published and returned.
                    if (!await Task.Run(() => LicenseReleaseQueue.TrySend(LicenseReleaseQueue.QueuePath(path), transport,
                        now, true, out available, out queuedState)).ConfigureAwait(false))
                    {
                        ClientStatus pending;
                        lock (sync) pending = Snapshot();
                        Publish(pending);
                        return pending;
                    }
                }
                lock (sync)
                {
                    EnsureLive();
                    // Replacing one license's saved lease with another key would orphan its server seat.
                    if (saved != null && !string.IsNullOrEmpty(saved.Lease) && saved.Key != key)
                        throw new InvalidOperationException("Deactivate the existing license before changing the key.");
                    // No state, or a disconnected one, gets a new 2048-bit device key and a fresh
                    // Saved whose other fields are defaults.
                    if (saved == null || saved.Disconnected)
                    {
                        // A fresh key must have its own local device key and challenge. Reusing a
                        // disconnected installation key makes the server's uniqueness guard reject it.
                        using (var device = new RSACryptoServiceProvider(2048))
                        {
                            // The key isn't kept in the machine's key store; its only copy is the
                            // protected blob in saved state.
                            device.PersistKeyInCsp = false;
                            var fresh = new Saved { Key = key, Hardware = hardware,
                                Device = Convert.ToBase64String(LicenseClient.ProtectPrivateKey(device)) };
                            Write(fresh);
                            saved = fresh;
                        }
                    }
                    else if (saved.Key != key)
                    {
                        // Same device with a different key, reachable only when no lease is held:
                        // the schedule, disconnect flag and stored name are reset. The same key
                        // with a live installation changes nothing before the refresh.
                        var copy = saved.Copy();
                        copy.Key = key;
                        copy.NextAttempt = 0;
                        copy.Disconnected = false;
                        copy.DeviceName = null;
                        Write(copy);
                        saved = copy;
                    }
                }
                if (handoff != null)
                {
                    // Consume only a matching receipt for the previously saved installation.
                    try { LicenseReleaseQueue.ConsumeAcknowledgement(LicenseReleaseQueue.QueuePath(path), handoff.Key,
                        handoff.Device, handoff.Hardware, handoff.ReleaseRequestedAt); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                // Explicit activation lets RefreshCore retry as a reactivation when the server
                // reports the device disconnected.
                var result = await Task.Run(() => RefreshCore(true)).ConfigureAwait(false);
                return result;
            }
            finally { serial.Release(); }
        }
        public Task<ClientStatus> RefreshAsync()
        {
            // The outer Task.Run returns a task immediately, so a caller isn't blocked while
            // `serial` is busy.
            return Task.Run(async delegate
            {
                await serial.WaitAsync().ConfigureAwait(false);
                try { return await Task.Run((Func<ClientStatus>)(() => RefreshCore(false))).ConfigureAwait(false); }
                finally { serial.Release(); }
            });
        }
        internal async Task<bool> NameDeviceAsync(string value)
        {
            // The name is normalized before the semaphore is taken, and the canonical form is what
            // gets sent and stored.
            string name = NormalizeDeviceName(value);
            if (name == null) throw new ArgumentException("Invalid device name.", "value");
            await serial.WaitAsync().ConfigureAwait(false);
            try { return await Task.Run(() => NameDeviceCore(name)).ConfigureAwait(false); }
            finally { serial.Release(); }
        }
        /// <summary>
        /// Renames this device on the license server: requires DeviceManagement in the current
        /// status, posts a "name" challenge, signs the nonce together with the name, and accepts
        /// only when the server echoes the same name. Any TransportFailure returns false and keeps
        /// the old name; on success the name is saved and the new status is published.
        /// </summary>
        bool NameDeviceCore(string name)
        {
            Saved current;
            // Management is reported only for a Valid lease, so `saved` is non-null when the copy
            // is taken.
            lock (sync) { EnsureLive(); if (!Snapshot().DeviceManagement) return false; current = saved.Copy(); }
            try
            {
                using (var device = LicenseClient.ReadPrivateKey(Convert.FromBase64String(current.Device)))
                {
                    var challenge = transport.Post("/v1/license/challenge", new Dictionary<string, object>
                    { { "key", current.Key }, { "publicKey", LicenseClient.PublicPem(device) },
                        { "hardware", hardware }, { "purpose", "name" } });
                    string id = Text(challenge, "id", 64), nonce = Text(challenge, "challenge", 128), proof;
                    try { proof = LicenseClient.DeviceNameProof(device, nonce, name); }
                    catch (FormatException) { throw new TransportFailure(ContactState.ProtocolError); }
                    var activated = transport.Post("/v1/license/activate", new Dictionary<string, object>
                    { { "id", id }, { "proof", proof }, { "deviceName", name } });
                    // A compatible server echoes only its canonical result; any mismatch leaves the old name unchanged.
                    if (Text(activated, "name", 64) != name) throw new TransportFailure(ContactState.ProtocolError);
                }
            }
            catch (TransportFailure) { return false; }
            ClientStatus status;
            lock (sync)
            {
                EnsureLive();
                var updated = saved.Copy();
                updated.DeviceName = name;
                Write(updated);
                saved = updated;
                status = Snapshot();
            }
            Publish(status);
            return true;
        }
        public Task<DeactivationResult> DeactivateAsync()
        {
            // Same pattern as RefreshAsync: the caller gets a task immediately and DeactivateCore
            // runs once `serial` is free.
            return Task.Run(async delegate
            {
                await serial.WaitAsync().ConfigureAwait(false);
                try { return await Task.Run((Func<DeactivationResult>)DeactivateCore).ConfigureAwait(false); }
                finally { serial.Release(); }
            });
        }
        /// <summary>
        /// Releases the seat. For a connected installation the lease is removed and Disconnected
        /// and ReleasePending are set in one write before the queue request is saved; a crash
        /// between the two is repaired by the constructor. Contact then resets to Never, the queue
        /// worker is started when a request file exists, and Queued reports whether that file still
        /// exists afterwards.
        /// </summary>
        DeactivationResult DeactivateCore()
        {
            Saved current;
            lock (sync)
            {
                EnsureLive();
                current = saved == null ? null : saved.Copy();
                if (current == null) return new DeactivationResult { Status = Snapshot() };
            }
            string queuePath = LicenseReleaseQueue.QueuePath(path);
            // An already disconnected installation skips straight to starting any existing queue
            // request.
            if (!current.Disconnected)
            {
                long requestedAt = now();
                lock (sync)
                {
                    EnsureLive();
                    var copy = current.Copy();
                    copy.Lease = null;
                    copy.Disconnected = true;
                    // Remove the local grant before networking starts; the queued release is the durable cleanup intent.
                    copy.ReleasePending = true;
                    copy.ReleaseRequestedAt = requestedAt;
                    Write(copy);
                    saved = copy;
                }
                LicenseReleaseQueue.Save(queuePath, new LicenseReleaseQueue.Request { Key = current.Key,
                    Device = current.Device, Hardware = current.Hardware, CreatedAt = requestedAt });
            }
            ClientStatus status;
            lock (sync) { EnsureLive(); contact = ContactState.Never; status = Snapshot(); }
            // Failures to start the queue worker are ignored; the request stays on disk for later
            // attempts.
            if (File.Exists(queuePath))
                try { LicenseReleaseQueue.StartIfNeeded(); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                catch (System.Security.SecurityException) { } catch (Win32Exception) { }
            Publish(status);
            return new DeactivationResult { Queued = File.Exists(queuePath), Status = status };
        }
        /// <summary>
        /// Runs the challenge and activate exchange and returns the raw lease, at most 12000
        /// characters to match Read's limit; the caller verifies it.
        /// </summary>
        string RequestLease(Saved current, RSA device, bool reactivate)
        {
            string purpose = reactivate ? "reactivate" : "activate";
            var challenge = transport.Post("/v1/license/challenge", new Dictionary<string, object>
            {
                { "key", current.Key }, { "publicKey", LicenseClient.PublicPem(device) }, { "hardware", hardware }, { "purpose", purpose }
            });
            string id = Text(challenge, "id", 64);
            string nonce = Text(challenge, "challenge", 128);
            string proof;
            try { proof = LicenseClient.Proof(device, nonce); }
            catch (FormatException) { throw new TransportFailure(ContactState.ProtocolError); }
            var body = new Dictionary<string, object> { { "id", id }, { "proof", proof } };
            object demoNonce;
            // Demo evidence is attached only when the challenge asks for it.
            if (challenge.TryGetValue("demoChallenge", out demoNonce))
            {
                // Only a new activation may receive demo evidence. A server that tries to obtain
                // it through reactivation or uses another type is rejected.
                if (reactivate || demoActivation == null || !(demoNonce is string)) throw new TransportFailure(ContactState.ProtocolError);
                try
                {
                    string evidence = demoActivation.Sign((string)demoNonce, id,
                        LicenseClient.DeviceId(device), hardware, nonce);
                    // Evidence must be 1 to 2048 base64url characters; anything else is turned
                    // into FormatException and then ProtocolError.
                    if (string.IsNullOrEmpty(evidence) || evidence.Length > 2048 ||
                        !Regex.IsMatch(evidence, @"\A[A-Za-z0-9_-]+\z")) throw new FormatException();
                    body.Add("demoProof", evidence);
                }
                catch (DemoIdentityUnavailableException) { throw new TransportFailure(ContactState.DemoIdentityUnavailable); }
                catch (TransportFailure) { throw; }
                catch (Exception ex) when (!(ex is OutOfMemoryException || ex is ThreadAbortException)) { throw new TransportFailure(ContactState.ProtocolError); }
            }
            // Only reactivation sends a purpose field to the activate endpoint.
            if (reactivate) body.Add("purpose", purpose);
            var activated = transport.Post("/v1/license/activate", body);
            return Text(activated, "lease", 12000);
        }
        /// <summary>
        /// Requests, verifies and stores a new lease. Without explicitActivation, missing or
        /// disconnected state just returns status. On success NextAttempt moves a week ahead and
        /// the clock guard is re-anchored; on TransportFailure the next attempt is an hour later,
        /// contact records the failure, and a disconnected device loses its lease. Other exceptions
        /// propagate with state unchanged.
        /// </summary>
        ClientStatus RefreshCore(bool explicitActivation = false)
        {
            Saved current;
            lock (sync)
            {
                EnsureLive();
                current = saved == null ? null : saved.Copy();
                if (current == null || (current.Disconnected && !explicitActivation)) return Snapshot();
            }
            try
            {
                string lease;
                using (var device = LicenseClient.ReadPrivateKey(Convert.FromBase64String(current.Device)))
                {
                    // A deliberate activation can reclaim a released local installation;
                    // an opportunistic refresh never reactivates a disconnected one.
                    try { lease = RequestLease(current, device, current.Disconnected); }
                    catch (TransportFailure failure)
                    {
                        // Retries once as reactivation, only for an explicit activation that
                        // wasn't already reactivating and only when the server reports the device
                        // disconnected.
                        if (!explicitActivation || current.Disconnected || failure.State != ContactState.DeviceDisconnected) throw;
                        // This edits only the local copy, and it makes the catch below drop the
                        // lease if the reactivation also fails.
                        current.Disconnected = true;
                        lease = RequestLease(current, device, true);
                    }
                    long issued, expires;
                    lock (sync)
                    {
                        EnsureLive();
                        long transportNow = now();
                        string publicId = LicenseClient.DeviceId(device);
                        // Here the lease is verified at the present time, so one that is already
                        // expired is rejected as a protocol error.
                        if (!LicenseClient.VerifyLease(lease, issuer, issuerId, publicId, transportNow) ||
                            !LeaseTimes(lease, publicId, out issued, out expires)) throw new TransportFailure(ContactState.ProtocolError);
                        var copy = current.Copy();
                        copy.Lease = lease;
                        copy.Disconnected = false;
                        copy.LastGood = transportNow;
                        copy.NextAttempt = transportNow + Week;
                        var localStatus = new ClientStatus();
                        ReadSeatInfo(lease, issued, localStatus);
                        // The name carried in the lease replaces the saved one only when
                        // management is enabled.
                        if (localStatus.DeviceManagement) copy.DeviceName = localStatus.DeviceName;
                        Write(copy);
                        saved = copy;
                        contact = ContactState.Online;
                        // Server contact re-anchors the clock guard: LastGood, observedTime and
                        // clockAnchor all become now() and the stopwatch restarts, so times
                        // recorded earlier no longer hold the lease ClockInvalid.
                        observedTime = clockAnchor = transportNow;
                        elapsed.Restart();
                    }
                }
            }
            catch (TransportFailure failure)
            {
                lock (sync)
                {
                    EnsureLive();
                    long transportNow = now();
                    var copy = current.Copy();
                    // LastGood never moves backward; a failure at 5000 schedules the next
                    // background attempt at 8600.
                    copy.LastGood = Math.Max(copy.LastGood, transportNow);
                    copy.NextAttempt = transportNow + Retry;
                    if (current.Disconnected || failure.State == ContactState.DeviceDisconnected)
                    {
                        copy.Disconnected = true;
                        copy.Lease = null;
                        saved = copy;
                    }
                    // contact carries the failure's state into the next Snapshot.
                    contact = failure.State;
                    Write(copy);
                    saved = copy;
                }
            }
            ClientStatus result;
            lock (sync) { EnsureLive(); result = Snapshot(); }
            Publish(result);
            return result;
        }
        /// <summary>
        /// Starts a one-minute timer whose first tick runs immediately; later calls return without
        /// change.
        /// </summary>
        public void StartBackground()
        {
            lock (sync)
            {
                EnsureLive();
                if (timer != null) return;
                timer = new Timer(Background, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            }
        }
        /// <summary>
        /// Each tick checkpoints local time, ignoring storage and crypto errors, and stops once
        /// disposed. A refresh starts only when state exists, isn't disconnected, NextAttempt has
        /// passed and no background refresh is running; the flag is cleared when it finishes.
        /// </summary>
        void Background(object ignored)
        {
            try { CheckpointLocalTime(); }
            catch (ObjectDisposedException) { return; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (CryptographicException) { }
            lock (sync)
            {
                if (disposed || backgroundRunning || saved == null || saved.Disconnected ||
                    now() < saved.NextAttempt) return;
                backgroundRunning = true;
            }
            Task.Run(async () =>
            {
                try { await RefreshAsync().ConfigureAwait(false); }
                // Background recovery swallows ordinary local/cancellation conditions, but not process-level
                // fatal conditions.
                catch (Exception ex) when (!(ex is OutOfMemoryException || ex is ThreadAbortException)) { }
                finally { lock (sync) backgroundRunning = false; }
            });
        }
        /// <summary>
        /// Repeated calls return early. Time is checkpointed once more, ignoring storage errors,
        /// before disposal is marked and the timer, issuer key and lock file are released. `serial`
        /// isn't awaited, so an operation still running throws ObjectDisposedException at its next
        /// EnsureLive.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                try { CheckpointCore(); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (CryptographicException) { }
                disposed = true;
                if (timer != null) timer.Dispose();
                issuer.Dispose();
                storageLock.Dispose();
            }
        }
        /// <summary>
        /// Persisted through its public fields by JavaScriptSerializer. Copy is a shallow clone,
        /// which is enough because every field is a string, long or bool.
        /// </summary>
        sealed class Saved
        {
            /// <summary>
            /// Device holds the base64 private-key blob; Lease is the signed token, null when none
            /// is held.
            /// </summary>
            public string Key, Device, Lease, Hardware, DeviceName;
            /// <summary>
            /// LastGood is the highest trusted time, NextAttempt the earliest background refresh,
            /// and ReleaseRequestedAt ties this state to its queued release request.
            /// </summary>
            public long LastGood, NextAttempt, ReleaseRequestedAt;
            /// <summary>
            /// ReleasePending stays set until an acknowledgement for the matching request is found.
            /// </summary>
            public bool Disconnected, ReleasePending;
            public Saved Copy() { return (Saved)MemberwiseClone(); }
        }
    }
}
