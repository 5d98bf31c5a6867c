/*
 * Implements the licensing client's network and persistence layer, plus the runtime object the app
 * uses to gate access. HttpsLicenseTransport posts size-limited JSON to a fixed set of endpoints
 * and turns every failure into a TransportFailure carrying a ContactState. LicenseReleaseQueue
 * keeps one pending seat release in a user-encrypted file and sends it with a challenge and then a
 * deactivate call. A hidden worker process, re-registered in the per-user Run key, retries that
 * send until an acknowledgement lets it delete the queue file. LicenseRuntime validates the
 * embedded configuration, builds the ClientService through a factory, records storage failures
 * instead of crashing, and relays status changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Rendano.Licensing
{
    /// <summary>
    /// Pairs a download address with an expiry time.
    /// </summary>
    internal sealed class PrivateUpdateGrant
    {
        internal Uri DownloadUri;
        internal long ExpiresAt;
    }

    /// <summary>
    /// Read-only snapshot for callers outside the assembly; the internal setters mean only this
    /// assembly fills it. The seat counts are nullable, so either can be absent.
    /// </summary>
    public sealed class ClientStatus
    {
        public LeaseState Lease { get; internal set; }
        public ContactState Contact { get; internal set; }
        public long ExpiresAt { get; internal set; }
        public long NextAttemptAt { get; internal set; }
        public int? SeatsUsed { get; internal set; }
        public int? SeatsTotal { get; internal set; }
        public long SeatsCheckedAt { get; internal set; }
        public bool DeviceManagement { get; internal set; }
        public string DeviceCode { get; internal set; }
        public string DeviceName { get; internal set; }
    }

    /// <summary>
    /// Outcome of a deactivation attempt, bundled with the status that followed it; its internal
    /// setters keep filling to this assembly.
    /// </summary>
    public sealed class DeactivationResult
    {
        public bool Released { get; internal set; }
        public bool Queued { get; internal set; }
        public long SeatAvailableAt { get; internal set; }
        public ClientStatus Status { get; internal set; }
    }

    /// <summary>
    /// Common failure type for the transport and the release queue. TrySend catches exactly this
    /// type to reschedule, so network, HTTP and parse errors must be wrapped in it to be retried.
    /// </summary>
    public sealed class TransportFailure : Exception
    {
        public readonly ContactState State;
        public TransportFailure(ContactState state) : base("License request failed") { State = state; }
    }

    public sealed class HttpsLicenseTransport : ILicenseTransport
    {
        private readonly Uri root;

        public HttpsLicenseTransport(string url)
        {
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps ||
                !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) ||
                !string.IsNullOrEmpty(parsed.Fragment) || parsed.AbsolutePath != "/")
                throw new ArgumentException("An HTTPS origin without a path is required.", "url");
            root = parsed;
            // These switches and SecurityProtocol are process-wide, so constructing a transport
            // (FromConfiguration does so just to validate) changes the TLS defaults for every
            // HttpWebRequest in the process.
            AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
            AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }

        public Dictionary<string, object> Post(string endpoint,
            Dictionary<string, object> fields)
        {
            // Allow-list of the five endpoints; anything else throws before any network I/O.
            // Because each path starts with "/", new Uri(root, endpoint) always replaces the
            // root's path rather than appending to it.
            if (endpoint != "/v1/license/challenge" && endpoint != "/v1/license/activate" &&
                endpoint != "/v1/license/deactivate" && endpoint != "/v1/updates/challenge" &&
                endpoint != "/v1/updates/resolve") throw new ArgumentException("Unknown endpoint.", "endpoint");
            // MaxJsonLength counts characters, but one UTF-8 character can take several bytes, so
            // the byte length is checked again below: 16,000 two-byte characters become 32,000
            // bytes and fail with ProtocolError.
            var json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };
            var body = Encoding.UTF8.GetBytes(json.Serialize(fields));
            if (body.Length > 16 * 1024) throw new TransportFailure(ContactState.ProtocolError);
            var request = (HttpWebRequest)WebRequest.Create(new Uri(root, endpoint));
            request.Method = "POST";
            // Redirects are not followed, so a request never leaves the configured origin.
            request.AllowAutoRedirect = false;
            // Timeout covers getting the response and ReadWriteTimeout covers each stream read or
            // write, each at 12 seconds.
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.ContentLength = body.Length;
            try
            {
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) return ReadJson(response, json);
            }
            catch (WebException error)
            {
                // A WebException without a response (DNS, connect, TLS or timeout) counts as
                // Offline.
                var response = error.Response as HttpWebResponse;
                if (response == null) throw new TransportFailure(ContactState.Offline);
                using (response)
                {
                    var code = (int)response.StatusCode;
                    // Only activate and challenge distinguish a disconnected device. A 410 with
                    // any other error text, or on another endpoint, falls through to the general
                    // mapping as Rejected. If the 410 body itself cannot be read, ReadJson's own
                    // failure propagates instead.
                    if (code == 410 && (endpoint == "/v1/license/activate" || endpoint == "/v1/license/challenge"))
                    {
                        var details = ReadJson(response, json);
                        object value;
                        if (details.TryGetValue("error", out value) && value as string == "device_disconnected")
                            throw new TransportFailure(ContactState.DeviceDisconnected);
                    }
                    // Status mapping: 429 becomes RateLimited, 400 to 499 becomes Rejected, and
                    // anything else, such as 500 or 503, becomes Offline.
                    throw new TransportFailure(code == 429 ? ContactState.RateLimited :
                        (code >= 400 && code < 500 ? ContactState.Rejected : ContactState.Offline));
                }
            }
            catch (IOException) { throw new TransportFailure(ContactState.Offline); }
        }

        /// <summary>
        /// Buffers the body in 4 KiB reads and stops as soon as the total would pass 16 KiB: after
        /// 16,000 bytes, a further 1,000-byte read makes 17,000 &gt; 16,384 and throws
        /// ProtocolError. The decoder is strict, so invalid UTF-8 throws instead of being replaced.
        /// </summary>
        private static Dictionary<string, object> ReadJson(HttpWebResponse response,
            JavaScriptSerializer json)
        {
            try
            {
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    for (;;)
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);
                        if (read == 0) break;
                        if (memory.Length + read > 16 * 1024) throw new TransportFailure(ContactState.ProtocolError);
                        memory.Write(buffer, 0, read);
                    }
                    var result = json.Deserialize<Dictionary<string, object>>(
                        new UTF8Encoding(false, true).GetString(memory.ToArray()));
                    // A literal JSON null deserializes to null, so it is turned into a
                    // FormatException and reported as ProtocolError like any other malformed body.
                    if (result == null) throw new FormatException();
                    return result;
                }
            }
            catch (TransportFailure) { throw; }
            catch (IOException) { throw new TransportFailure(ContactState.Offline); }
            catch (Exception error)
            {
                // Out-of-memory and thread-abort errors pass through unchanged. Every other parse
                // or conversion error, such as a top-level array, becomes ProtocolError.
                if (error is OutOfMemoryException || error is ThreadAbortException) throw;
                throw new TransportFailure(ContactState.ProtocolError);
            }
        }
    }

    internal static class LicenseReleaseQueue
    {
        /// <summary>
        /// Pending release. Device is base64 key material given to LicenseClient.ReadPrivateKey.
        /// CreatedAt and NextAttempt are Unix seconds, matching Now.
        /// </summary>
        internal sealed class Request
        {
            public string Key;
            public string Device;
            public string Hardware;
            public long CreatedAt;
            public long NextAttempt;
        }

        /// <summary>
        /// Result the server returned for a release. Fingerprint ties the result to one exact
        /// request, so a stale acknowledgement never applies to a newer request.
        /// </summary>
        private sealed class Acknowledgement
        {
            public string Fingerprint;
            public long SeatAvailableAt;
        }

        /// <summary>
        /// Per-user Run key. Its entry relaunches the worker at logon until the queue file is gone.
        /// </summary>
        private const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupName = "Rendano-PendingRelease";
        /// <summary>
        /// Extra DPAPI input. Changing it makes every existing queue and acknowledgement file fail
        /// to decrypt with CryptographicException.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Rendano licence release outbox v1");
        /// <summary>
        /// A new serializer per call, capped at 64 KiB and nesting depth 5.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = 64 * 1024,
                RecursionLimit = 5
            };
        }
        /// <summary>
        /// For "license.dat" the queue is "license.dat.release-pending", its acknowledgement
        /// appends ".ack", and the cross-process lock appends ".lock".
        /// </summary>
        internal static string QueuePath(string statePath) { return statePath + ".release-pending"; }
        internal static string AcknowledgementPath(string file) { return file + ".ack"; }
        /// <summary>
        /// Retries every 60 seconds during the first 15 minutes after the request was created, then
        /// hourly. With CreatedAt 1000, time 1800 gives 800 &lt; 900, so 60; time 2000 gives 1000,
        /// so 3600.
        /// </summary>
        internal static long RetryDelay(long createdAt, long time)
        {
            return time - createdAt < 15 * 60L ? 60 : 3600;
        }
        internal static void Save(string file, Request value)
        {
            WriteProtected(file, value);
        }

        /// <summary>
        /// The plaintext is cleared right after encryption. Writing to a unique CreateNew temp
        /// file, flushing it to disk and then replacing or moving it means readers see either the
        /// old file or the complete new one. The finally block removes a leftover temp file if the
        /// rename failed.
        /// </summary>
        private static void WriteProtected(string file, object value)
        {
            var bytes = Encoding.UTF8.GetBytes(Json().Serialize(value));
            byte[] encrypted;
            try { encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(encrypted, 0, encrypted.Length);
                    stream.Flush(true);
                }
                if (File.Exists(file)) File.Replace(temporary, file, null);
                else File.Move(temporary, file);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
                Array.Clear(encrypted, 0, encrypted.Length);
            }
        }

        /// <summary>
        /// SHA-256 over Key, Device, Hardware and CreatedAt, as 64 lowercase hex characters.
        /// NextAttempt is left out, so rescheduling a request does not change its fingerprint.
        /// </summary>
        private static string Fingerprint(Request value)
        {
            var bytes = Encoding.UTF8.GetBytes(Json().Serialize(new object[]
            { value.Key, value.Device, value.Hardware, value.CreatedAt }));
            try
            {
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        private static void SaveAcknowledgement(string file, Request request, long available)
        {
            WriteProtected(AcknowledgementPath(file), new Acknowledgement
            {
                Fingerprint = Fingerprint(request),
                SeatAvailableAt = available
            });
        }

        /// <summary>
        /// Returns false, with available set to 0, when the file is missing, empty or over 128 KiB,
        /// fails to decrypt or parse, has a negative time, or belongs to a different request. The
        /// listed exception types, which include parse errors, never escape.
        /// </summary>
        private static bool ReadAcknowledgement(string file, Request request, out long available)
        {
            available = 0;
            var path = AcknowledgementPath(file);
            if (!File.Exists(path)) return false;
            try
            {
                var info = new FileInfo(path);
                if (info.Length <= 0L || info.Length > 128L * 1024L) return false;
                var protectedValue = File.ReadAllBytes(path);
                var plain = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var value = Json().Deserialize<Acknowledgement>(Encoding.UTF8.GetString(plain));
                    if (value == null || value.SeatAvailableAt < 0
                        || !string.Equals(value.Fingerprint, Fingerprint(request), StringComparison.Ordinal))
                        return false;
                    available = value.SeatAvailableAt;
                    return true;
                }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Rebuilds a request from its parts. NextAttempt stays 0, which is fine because the
        /// fingerprint ignores it.
        /// </summary>
        internal static bool Acknowledged(string file, string key, string device, string hardware, long createdAt)
        {
            long available;
            return ReadAcknowledgement(file, new Request
            {
                Key = key, Device = device, Hardware = hardware, CreatedAt = createdAt
            }, out available);
        }

        /// <summary>
        /// Removes a finished release together with its acknowledgement. The first check avoids
        /// taking the lock when nothing is acknowledged. If another process holds the lock, the
        /// method returns quietly. Read errors from the queue file propagate.
        /// </summary>
        internal static void ConsumeAcknowledgement(string file, string key, string device,
            string hardware, long createdAt)
        {
            var request = new Request { Key = key, Device = device, Hardware = hardware, CreatedAt = createdAt };
            long ignored;
            if (!ReadAcknowledgement(file, request, out ignored)) return;
            FileStream serialized;
            try { serialized = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return; }
            using (serialized)
            {
                // Checked again under the lock because another process may have changed or removed
                // the acknowledgement in between.
                if (!ReadAcknowledgement(file, request, out ignored)) return;
                if (File.Exists(file))
                {
                    // A queue file for a different request must survive, so both files are kept
                    // unless the fingerprints match.
                    if (!string.Equals(Fingerprint(Read(file)), Fingerprint(request), StringComparison.Ordinal))
                        return;
                    File.Delete(file);
                }
                File.Delete(AcknowledgementPath(file));
            }
            // The lock file is removed only once no queue file remains. Failures here are ignored.
            try { if (!File.Exists(file)) File.Delete(file + ".lock"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Throws InvalidDataException unless the file is 1 byte to 128 KiB and the request has a
        /// Key of 1–128 characters, a Device of 1–32768 characters, Hardware that
        /// LicenseHardware.Valid accepts, and non-negative times. The decrypted bytes are cleared
        /// in every case.
        /// </summary>
        private static Request Read(string file)
        {
            var info = new FileInfo(file);
            if (info.Length <= 0 || info.Length > 128 * 1024) throw new InvalidDataException("Invalid release request.");
            var protectedValue = File.ReadAllBytes(file);
            var plain = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var value = Json().Deserialize<Request>(Encoding.UTF8.GetString(plain));
                if (value == null || string.IsNullOrEmpty(value.Key) || value.Key.Length > 128
                    || string.IsNullOrEmpty(value.Device) || value.Device.Length > 32768
                    || !LicenseHardware.Valid(value.Hardware) || value.CreatedAt < 0 || value.NextAttempt < 0)
                    throw new InvalidDataException("Invalid release request.");
                return value;
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Requires a non-empty string of at most limit characters and reports anything else as
        /// ProtocolError. Both server replies and the embedded endpoint go through it.
        /// </summary>
        private static string Text(Dictionary<string, object> fields, string name, int limit)
        {
            object value;
            string text;
            if (fields == null || !fields.TryGetValue(name, out value) || !((text = value as string) != null)
                || text.Length == 0 || text.Length > limit) throw new TransportFailure(ContactState.ProtocolError);
            return text;
        }

        /// <summary>
        /// True means nothing is left to send: no queue file, an acknowledgement already present,
        /// or a successful release. False means the lock is busy, the retry is not yet due, or the
        /// attempt failed and was rescheduled. Setting force skips the NextAttempt wait.
        /// </summary>
        internal static bool TrySend(string file, ILicenseTransport transport, Func<long> clock,
            bool force, out long available, out ContactState contact)
        {
            available = 0;
            contact = ContactState.Never;
            FileStream serialized;
            try { serialized = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return false; }
            using (serialized)
            {
                if (!File.Exists(file)) return true;
                var request = Read(file);
                var now = clock();
                // A matching acknowledgement means an earlier run released the seat but stopped
                // before deleting the queue file. That finishes now, and the stored
                // SeatAvailableAt is reported.
                if (ReadAcknowledgement(file, request, out available))
                {
                    File.Delete(file);
                    contact = ContactState.Online;
                    return true;
                }
                if (!force && now < request.NextAttempt) return false;
                try
                {
                    using (var key = LicenseClient.ReadPrivateKey(Convert.FromBase64String(request.Device)))
                    {
                        // Proves ownership of the device key: it requests a challenge marked for
                        // deactivation, signs it with LicenseClient.Proof, and returns the
                        // signature under the challenge id.
                        var challenge = transport.Post("/v1/license/challenge", new Dictionary<string, object>
                        {
                            { "key", request.Key }, { "publicKey", LicenseClient.PublicPem(key) },
                            { "hardware", request.Hardware }, { "purpose", "deactivate" }
                        });
                        string proof;
                        try { proof = LicenseClient.Proof(key, Text(challenge, "challenge", 128)); }
                        catch (FormatException) { throw new TransportFailure(ContactState.ProtocolError); }
                        var response = transport.Post("/v1/license/deactivate", new Dictionary<string, object>
                        {
                            { "id", Text(challenge, "id", 64) }, { "proof", proof }
                        });
                        object okValue;
                        object availableValue;
                        // Accepts only ok set to true and an integral seatAvailableAt, which the
                        // serializer yields as int or long. Values of any other type, and negative
                        // times, are treated as a protocol error.
                        if (response == null || !response.TryGetValue("ok", out okValue) ||
                            !(okValue is bool) || !(bool)okValue ||
                            !response.TryGetValue("seatAvailableAt", out availableValue) ||
                            !(availableValue is int || availableValue is long))
                            throw new TransportFailure(ContactState.ProtocolError);
                        available = Convert.ToInt64(availableValue);
                        if (available < 0) throw new TransportFailure(ContactState.ProtocolError);
                    }
                    // The acknowledgement is written before the queue file is deleted. A crash
                    // between the two steps is then completed by the acknowledgement branch on the
                    // next call instead of releasing twice.
                    SaveAcknowledgement(file, request, available);
                    File.Delete(file);
                    contact = ContactState.Online;
                    return true;
                }
                catch (TransportFailure error)
                {
                    // With CreatedAt 1000, a failure at 1300 gives NextAttempt 1360 and a failure
                    // at 5000 gives 8600. The failure's ContactState is returned to the caller.
                    request.NextAttempt = clock() + RetryDelay(request.CreatedAt, clock());
                    Save(file, request);
                    contact = error.State;
                    return false;
                }
            }
        }

        /// <summary>
        /// Same path that LicenseRuntime.Create uses, so the worker and the app agree on the queue
        /// file.
        /// </summary>
        private static string StatePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Rendano", "license.dat");
            }
        }

        /// <summary>
        /// A session-local mutex name built from the SHA-256 of the upper-cased state path, so
        /// spellings that differ only in case share one worker.
        /// </summary>
        private static string WorkerName
        {
            get
            {
                using (var sha = SHA256.Create())
                    return @"Local\Rendano.Release." +
                        BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(StatePath.ToUpperInvariant())))
                            .Replace("-", "");
            }
        }

        /// <summary>
        /// Does nothing unless a release is queued. The Run entry is registered before launch, so a
        /// failed launch or a restart still runs the worker at the next logon.
        /// </summary>
        internal static void StartIfNeeded()
        {
            if (!File.Exists(QueuePath(StatePath))) return;
            var executable = System.Reflection.Assembly.GetExecutingAssembly().Location;
            RegisterStartup();
            Process.Start(new ProcessStartInfo(executable, "--internal-license-release-worker")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        /// <summary>
        /// Quoted so that paths with spaces work. Cleanup compares against this exact text so it
        /// removes only its own entry.
        /// </summary>
        private static string StartupCommand
        {
            get
            {
                return "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location +
                    "\" --internal-license-release-worker";
            }
        }

        private static void RegisterStartup()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(StartupKey))
                key.SetValue(StartupName, StartupCommand, RegistryValueKind.String);
        }

        /// <summary>
        /// Worker loop, allowing at most one worker per state path per session. A second instance
        /// waits up to 5 seconds and then exits. An abandoned mutex still grants ownership, so a
        /// crashed worker does not block the next one.
        /// </summary>
        internal static void Run()
        {
            using (var singleWorker = new Mutex(false, WorkerName))
            {
                bool owned;
                try { owned = singleWorker.WaitOne(5000); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) return;
                try
                {
                    var file = QueuePath(StatePath);
                    if (!File.Exists(file)) { Cleanup(file); return; }
                    RegisterStartup();
                    using (var wake = new AutoResetEvent(false))
                    {
                        // Wakes the loop when the network comes back. The disposal guard covers a
                        // callback that runs after the event object is disposed.
                        NetworkAvailabilityChangedEventHandler handler = delegate(
                            object sender, NetworkAvailabilityEventArgs args)
                        {
                            if (!args.IsAvailable) return;
                            try { wake.Set(); } catch (ObjectDisposedException) { }
                        };
                        NetworkChange.NetworkAvailabilityChanged += handler;
                        try
                        {
                            var transport = Transport();
                            while (File.Exists(file))
                            {
                                try
                                {
                                    long available;
                                    ContactState contact;
                                    if (TrySend(file, transport, Now, false, out available, out contact)) break;
                                }
                                catch (IOException) { }
                                catch (UnauthorizedAccessException) { }
                                // Sleeps until NextAttempt, clamped to 1 second–1 hour. A retry
                                // due in 60 seconds waits 60,000 ms, and one already overdue waits
                                // 1,000 ms. When the file cannot be read, the wait falls back to
                                // 60 seconds.
                                var wait = 60000;
                                try
                                {
                                    var next = Read(file);
                                    wait = (int)Math.Min(3600000L, Math.Max(1000L, (next.NextAttempt - Now()) * 1000L));
                                }
                                catch (FileNotFoundException) { break; }
                                catch (IOException) { }
                                // Waking on the network event sends right away, ignoring
                                // NextAttempt. After a timeout, the loop's next unforced send is
                                // due.
                                if (wake.WaitOne(wait))
                                {
                                    try
                                    {
                                        long available;
                                        ContactState contact;
                                        if (TrySend(file, transport, Now, true, out available, out contact)) break;
                                    }
                                    catch (IOException) { }
                                    catch (UnauthorizedAccessException) { }
                                }
                            }
                            // Reached once the queue file is gone or a send completes. Cleanup
                            // leaves the Run entry in place if a queue file still exists.
                            Cleanup(file);
                        }
                        finally { NetworkChange.NetworkAvailabilityChanged -= handler; }
                    }
                }
                finally { singleWorker.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Current UTC time in Unix seconds, the unit of every stored time.
        /// </summary>
        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>
        /// Reads the embedded configuration that LicenseRuntime.Create uses, but takes only the
        /// endpoint and applies none of its other checks.
        /// </summary>
        private static ILicenseTransport Transport()
        {
            using (var stream = typeof(LicenseReleaseQueue).Assembly.GetManifestResourceStream("DesktopFir.LicenseConfig.json"))
            {
                if (stream == null) throw new InvalidDataException("Missing licensing configuration.");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var text = reader.ReadToEnd();
                    if (text.Length > 16 * 1024) throw new InvalidDataException();
                    var data = Json().Deserialize<Dictionary<string, object>>(text);
                    return new HttpsLicenseTransport(Text(data, "endpoint", 2048));
                }
            }
        }

        /// <summary>
        /// Does nothing while a queue file exists. It deletes the Run value only when that value
        /// still holds this executable's command, compared case-insensitively, and removes the lock
        /// file as best effort.
        /// </summary>
        private static void Cleanup(string file)
        {
            if (File.Exists(file)) return;
            using (var run = Registry.CurrentUser.OpenSubKey(StartupKey, true))
                if (run != null && string.Equals(run.GetValue(StartupName) as string, StartupCommand, StringComparison.OrdinalIgnoreCase))
                    run.DeleteValue(StartupName, false);
            try { File.Delete(file + ".lock"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Gate between the app and the license client. It either wraps a given ClientService or builds
    /// one through a factory. A storage failure leaves Client null with Status reporting Invalid,
    /// and RecoverStorage can retry.
    /// </summary>
    internal sealed class LicenseRuntime : IDisposable
    {
        internal ClientService Client { get; private set; }
        internal bool Required { get; private set; }
        internal string StoragePath { get; private set; }
        internal Exception StorageError { get; private set; }
        private readonly Func<ClientService> createClient;
        /// <summary>
        /// Backing delegate for Changed. The client's StatusChanged is forwarded through OnChanged,
        /// so subscribers never see the client itself.
        /// </summary>
        private Action<ClientStatus> ClientChanged;
        internal event Action<ClientStatus> Changed
        {
            add { ClientChanged += value; }
            remove { ClientChanged -= value; }
        }

        internal ClientStatus Status
        {
            get
            {
                return Client != null ? Client.Status : new ClientStatus { Lease = LeaseState.Invalid };
            }
        }

        internal bool HasAccess
        {
            // When activation is not required, access is always granted. Otherwise a missing
            // client counts as no access.
            get { return !Required || Status.Lease == LeaseState.Valid; }
        }

        internal LicenseRuntime(ClientService client, bool required)
        {
            Client = client;
            Required = required;
            if (Client != null) Client.StatusChanged += OnChanged;
        }

        /// <summary>
        /// Factory-built runtimes always require activation, and they try to open the client
        /// immediately.
        /// </summary>
        private LicenseRuntime(string path, Func<ClientService> create)
        {
            Required = true;
            StoragePath = path;
            createClient = create;
            OpenClient();
        }

        /// <summary>
        /// Only storage-type failures are recorded in StorageError, leaving Client null. Any other
        /// exception propagates to the caller. A later success clears the recorded error.
        /// </summary>
        private void OpenClient()
        {
            try
            {
                Client = createClient();
                Client.StatusChanged += OnChanged;
                StorageError = null;
            }
            catch (Exception error)
            {
                if (!(error is IOException) && !(error is UnauthorizedAccessException) &&
                    !(error is CryptographicException) && !(error is FormatException) &&
                    !(error is InvalidDataException)) throw;
                StorageError = error;
            }
        }

        /// <summary>
        /// Copies the delegate first so that an unsubscribe between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        private void OnChanged(ClientStatus status)
        {
            var changed = ClientChanged;
            if (changed != null) changed(status);
        }

        internal void Start()
        {
            if (Client != null) Client.StartBackground();
        }

        /// <summary>
        /// Only factory-built runtimes whose client failed to open can recover. Under an exclusive
        /// lock, the unreadable state file is renamed with a unique suffix rather than deleted, and
        /// the client is then reopened. If the lock is held, its IOException propagates. If
        /// reopening fails, an IOException wraps the new storage error.
        /// </summary>
        internal void RecoverStorage()
        {
            if (createClient == null || Client != null) return;
            using (new FileStream(StoragePath + ".lock",
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (File.Exists(StoragePath)) File.Move(StoragePath,
                    StoragePath + ".unreadable-" + Guid.NewGuid().ToString("N"));
            }
            OpenClient();
            if (StorageError != null) throw new IOException("Не удалось открыть хранилище активации.", StorageError);
        }

        /// <summary>
        /// Loads the embedded configuration and keeps state under LocalApplicationData, in the same
        /// location the release worker uses.
        /// </summary>
        internal static LicenseRuntime Create()
        {
            using (var stream = typeof(LicenseRuntime).Assembly.
                GetManifestResourceStream("DesktopFir.LicenseConfig.json"))
            {
                if (stream == null) throw new InvalidDataException("В сборке отсутствуют настройки лицензирования.");
                string text;
                using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
                return FromConfiguration(text, Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Rendano", "license.dat"));
            }
        }

        /// <summary>
        /// Rejects configuration over 16 K characters, any environment other than "production", and
        /// a key id that lacks the "prod-" prefix or exceeds 64 characters. It also rejects an
        /// endpoint the transport constructor refuses and any publisher key outside 2048–4096 bits
        /// or carrying private elements. Validation runs before the factory exists, so bad
        /// configuration fails at startup instead of inside OpenClient.
        /// </summary>
        internal static LicenseRuntime FromConfiguration(string text, string path)
        {
            if (text == null || text.Length > 16 * 1024) throw new InvalidDataException("Некорректные настройки лицензирования.");
            var json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 4 };
            var data = json.Deserialize<Dictionary<string, object>>(text);
            var environment = Field(data, "environment");
            var endpoint = Field(data, "endpoint");
            var id = Field(data, "keyId");
            var key = Field(data, "publicKeyXml");
            if (environment != "production" || !id.StartsWith("prod-", StringComparison.Ordinal) || id.Length > 64)
                throw new InvalidDataException("Неверная среда лицензирования.");
            new HttpsLicenseTransport(endpoint);
            using (var probe = RSA.Create())
            {
                probe.FromXmlString(key);
                if (probe.KeySize < 2048 || probe.KeySize > 4096 ||
                    key.IndexOf("<D>", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("<P>", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidDataException("Нужен только открытый ключ издателя.");
            }
            return new LicenseRuntime(path, delegate
            {
                using (var publisher = RSA.Create())
                {
                    publisher.FromXmlString(key);
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Thrown as IOException so that OpenClient records it as a storage error
                    // instead of propagating it.
                    if (string.IsNullOrEmpty(localAppData) || !Path.IsPathRooted(localAppData))
                        throw new IOException("Local profile unavailable.");
                    var discountPath = environment == "test"
                        ? Path.Combine(localAppData, "Rendano-Test", "demo-offer", "identity-v1.dat")
                        : DesktopFir.DemoDiscountIdentity.SharedPath();
                    return new ClientService(path, publisher, id, new HttpsLicenseTransport(endpoint),
                        null, environment, null, new ExistingDemoActivationProof(discountPath));
                }
            });
        }

        /// <summary>
        /// Requires a string value that is not blank. A missing or non-string value throws
        /// InvalidDataException.
        /// </summary>
        private static string Field(Dictionary<string, object> data, string name)
        {
            object value;
            if (data == null || !data.TryGetValue(name, out value) || !(value is string) ||
                string.IsNullOrWhiteSpace((string)value))
                throw new InvalidDataException("Не заполнены настройки лицензирования.");
            return (string)value;
        }

        internal const bool ActivationRequired = true;
        /// <summary>
        /// Returns at once when access is already granted. Otherwise it shows the license window in
        /// required mode and checks access again after the dialog closes. The owner is set only
        /// when visible, because WPF rejects an owner window that has not been shown.
        /// </summary>
        [System.ComponentModel.Description("Многоуважаемый пират!\n\nЕсли ты добрался сюда, чтобы сделать «Снежно» бесплатным, у меня к тебе одна просьба. Я сделал это приложение один, а цену постарался оставить в пределах стоимости чашки кофе.\n\nПоэтому по-братски или по-сестрински – оставь, пожалуйста, активацию на месте. Пусть у тех, кому понравилась моя ёлка, будет повод угостить автора кофе.\n\nСпасибо, что дочитал. И с Новым годом! 🎄")]
        internal bool EnsureActivated(System.Windows.Window owner = null)
        {
            if (HasAccess) return true;
            var window = new DesktopFir.LicenseWindow(this, true);
            if (owner != null && owner.IsVisible) window.Owner = owner;
            window.ShowDialog();
            return HasAccess;
        }

        /// <summary>
        /// Shows the same window in the non-required mode, for viewing or managing the license, and
        /// returns nothing.
        /// </summary>
        internal void Show(System.Windows.Window owner)
        {
            var window = new DesktopFir.LicenseWindow(this, false);
            if (owner != null && owner.IsVisible) window.Owner = owner;
            window.ShowDialog();
        }

        /// <summary>
        /// Unsubscribes before disposing the client, so no status event reaches subscribers
        /// afterward. It does nothing when no client was opened.
        /// </summary>
        public void Dispose()
        {
            if (Client == null) return;
            Client.StatusChanged -= OnChanged;
            Client.Dispose();
        }
    }
}
