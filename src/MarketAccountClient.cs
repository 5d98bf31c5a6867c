/*
 * Keeps a signed-in account session for a remote market web service and sends that service's JSON
 * requests over HTTPS. Every public operation checks its input locally, then calls Request,
 * usually on a thread-pool thread via Task.Run. Request sends calls that
 * MarketConnectionPolicy.GuestCatalog accepts through a retry path and all others straight to
 * RequestCore, which checks paths and body sizes, adds the bearer token and turns HTTP errors into
 * MarketServiceException. The token, account fields and registration email and ticket are shared
 * mutable state, kept in a per-user DPAPI-protected file by SaveSession. Registration must run in
 * order: request code, verify code, then complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Rendano.Licensing;

namespace DesktopFir {
  internal sealed class MarketAccountClient
  {
    /// <summary>
    /// Setting these two switches to false turns strong cryptography and system-default TLS
    /// versions on for every request this type makes; it runs once, before the type is first used.
    /// </summary>
    static MarketAccountClient()
    {
      AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
      AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
      ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
    }
    /// <summary>
    /// Backing delegate for SessionChanged. Notify reads it, and the event accessors swap it with
    /// compare-exchange loops so that concurrent subscribe and unsubscribe calls never lose a
    /// handler.
    /// </summary>
    private Action sessionChanged;
    private readonly Uri origin;
    private readonly string sessionPath;
    /// <summary>
    /// Bearer token of the current session; a non-empty value is what LoggedIn reports. Logout,
    /// DeleteAccount and a 401 on an authorized call clear it.
    /// </summary>
    private string token;
    /// <summary>
    /// Ticket from VerifyRegistrationCode that CompleteRegistration needs; cleared when a new code
    /// is requested or a session is adopted.
    /// </summary>
    private string registrationTicket;
    /// <summary>
    /// Lower-cased email from the last accepted code request; VerifyRegistrationCode compares
    /// against it ignoring case.
    /// </summary>
    private string registrationEmail;
    /// <summary>
    /// Optional license service. While it is null, RegistrationProblem blocks registration and
    /// LinkCurrentLicense does nothing.
    /// </summary>
    internal ClientService LicenseService;
    internal event Action SessionChanged {
        // If another thread changed the field between the read and the swap, CompareExchange
        // returns that newer value and the loop combines again.
        add { var handler = sessionChanged; Action seen, next; do { seen = handler; next = (Action)Delegate.Combine(seen, value); handler = Interlocked.CompareExchange<Action>(ref sessionChanged, next, seen); } while (handler != seen); }
        remove { var handler = sessionChanged; Action seen, next; do { seen = handler; next = (Action)Delegate.Remove(seen, value); handler = Interlocked.CompareExchange<Action>(ref sessionChanged, next, seen); } while (handler != seen); }
    }
    internal string CatalogOrigin { get { return origin == null ? "" : origin.AbsoluteUri; } }
    internal bool IsConfigured { get { return origin != null; } }
    internal string AccountId { get; private set; }
    internal string Nickname { get; private set; }
    internal string Email { get; private set; }
    internal string RegistrationEmail { get { return registrationEmail; } }
    internal bool LoggedIn { get { return !string.IsNullOrEmpty(token); } }
    /// <summary>
    /// Reads the origin from the embedded config and keeps the session file under the user's local
    /// application data folder.
    /// </summary>
    internal MarketAccountClient() : this(
      ReadOrigin(),
      Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Rendano",
        "market-session.bin")) {}
    /// <summary>
    /// A null endpoint gives an unconfigured client: no session is loaded, and every request fails
    /// with not_configured. A non-null endpoint must be a bare HTTPS origin on port 443 with a DNS
    /// host name. An IP-literal host, a path other than "/" or any query fails with
    /// ArgumentException.
    /// </summary>
    internal MarketAccountClient(Uri endpoint, string storagePath)
    {
      if (endpoint != null && (endpoint.Scheme != Uri.UriSchemeHttps ||
        endpoint.IsLoopback || endpoint.Port != 443 ||
        endpoint.HostNameType != UriHostNameType.Dns || endpoint.AbsolutePath != "/" ||
        endpoint.Query != "" || endpoint.Fragment != "" || endpoint.UserInfo != ""))
        throw new ArgumentException("A market HTTPS origin is required.");
      origin = endpoint;
      sessionPath = storagePath;
      // ReadSession compares the stored origin with this one, so it only runs once an origin
      // exists.
      if (origin != null) ReadSession();
    }
    /// <summary>
    /// Returns null when the resource is absent, which leaves the client unconfigured. Text over
    /// 4096 characters, or a missing or non-string "endpoint", throws InvalidDataException; the
    /// constructor then checks the resulting Uri.
    /// </summary>
    private static Uri ReadOrigin()
    {
      using (var stream = typeof(MarketAccountClient).Assembly
        .GetManifestResourceStream("DesktopFir.MarketConfig.json")) {
        if (stream == null) return null;
        string json;
        using (var reader = new StreamReader(stream, Encoding.UTF8)) {
          json = reader.ReadToEnd();
          if (json.Length > 4096) throw new InvalidDataException();
        }
        var data = new JavaScriptSerializer()
          .Deserialize<Dictionary<string, object>>(json);
        object value;
        if (data == null || !data.TryGetValue("endpoint", out value) || !(value is string))
          throw new InvalidDataException();
        return new Uri((string)value, UriKind.Absolute);
      }
    }
    /// <summary>
    /// Whitespace and angle brackets are rejected before parsing, so MailAddress never sees a
    /// display-name form. The parsed address must equal the input exactly, have a dot in the host
    /// and have a local part of at most 64 characters. For example "a@b" fails because its host has
    /// no dot.
    /// </summary>
    internal static bool ValidEmail(string value)
    {
      if (string.IsNullOrWhiteSpace(value) || value.Length > 100 ||
        value.IndexOfAny(new[] { '\r', '\n', ' ', '\t', '<', '>' }) >= 0) return false;
      try {
        var address = new MailAddress(value);
        return address.Address == value && address.Host.Contains(".") &&
          address.User.Length <= 64;
      } catch (FormatException) { return false; }
    }
    private static void CheckEmail(string value)
    { if (!ValidEmail(value)) throw new ArgumentException("A valid email is required."); }
    /// <summary>
    /// Requires at least 12 UTF-16 characters and at most 1024 UTF-8 bytes, although the message
    /// names only the minimum.
    /// </summary>
    private static void CheckPassword(string value)
    { if (value == null || value.Length < 12 ||
        Encoding.UTF8.GetByteCount(value) > 1024) throw new ArgumentException("Password must have at least twelve characters."); }
    /// <summary>
    /// Control, format and surrogate characters are rejected before NFKC, then the text is trimmed
    /// and runs of spaces are collapsed. The result must be 3 to 24 Latin or Cyrillic letters,
    /// digits, underscores, spaces or hyphens, with at least one letter or digit. "  Ann   Lee "
    /// becomes "Ann Lee"; "___" is rejected.
    /// </summary>
    internal static string NormalizeNickname(string value)
    {
      if (value == null || Regex.IsMatch(value, @"[\p{Cc}\p{Cf}\p{Cs}]")) throw new ArgumentException("Invalid nickname.");
      value = Regex.Replace(value.Normalize(NormalizationForm.FormKC).Trim(), @" +", " ");
      if (value.Length < 3 || value.Length > 24 || !Regex.IsMatch(
        value, @"\A[A-Za-zА-Яа-яЁё0-9_ -]+\z", RegexOptions.CultureInvariant) ||
        !Regex.IsMatch(value, "[A-Za-zА-Яа-яЁё0-9]")) throw new ArgumentException("Invalid nickname.");
      return value;
    }
    internal static bool ValidNickname(string value)
    { try { NormalizeNickname(value); return true; } catch (ArgumentException) { return false; } }
    /// <summary>
    /// Returns a new serializer per call; its maximum length equals the batch upload body cap used
    /// in RequestCore.
    /// </summary>
    private static JavaScriptSerializer Json()
    { return new JavaScriptSerializer { MaxJsonLength = 1310720, RecursionLimit = 16 }; }
    /// <summary>
    /// Returns the value only if the key is present, holds a string and has at most max characters.
    /// Null data, a missing key or a too-long value throws InvalidDataException, and every field
    /// read from a server reply goes through here.
    /// </summary>
    private static string Text(Dictionary<string, object> data, string key, int max)
    {
      object value;
      string text;
      if (data != null && data.TryGetValue(key, out value) &&
        (text = value as string) != null && text.Length <= max) return text;
      throw new InvalidDataException();
    }
    /// <summary>
    /// The key must hold the boolean true; false, a missing key or any other type throws.
    /// </summary>
    private static void Expect(Dictionary<string, object> data, string key)
    {
      object value;
      if (data == null || !data.TryGetValue(key, out value) || !(value is bool) || !(bool)value)
        throw new InvalidDataException();
    }
    /// <summary>
    /// Accepts only a non-negative int; a value of any other type, or a negative one, throws. Data
    /// must not be null.
    /// </summary>
    private static int Count(Dictionary<string, object> data, string key)
    {
      object value;
      if (!data.TryGetValue(key, out value) || !(value is int) || (int)value < 0)
        throw new InvalidDataException();
      return (int)value;
    }
    /// <summary>
    /// The delegate is copied first, so an unsubscribe between the check and the call cannot null
    /// it. Handlers run on the calling thread, which may be a thread-pool thread.
    /// </summary>
    private void Notify() { var action = sessionChanged; if (action != null) action(); }
    /// <summary>
    /// Calls that GuestCatalog does not accept go straight to RequestCore with no cancellation.
    /// Accepted calls are sent without authorization under one 25-second deadline. After a first
    /// failure that MarketConnectionPolicy.Temporary accepts, they wait 300 ms and retry once;
    /// every failure is passed to MarketConnectionPolicy.Record with the elapsed time.
    /// </summary>
    private Dictionary<string, object> Request(string path, Dictionary<string, object> body, bool authorized)
    {
      if (!MarketConnectionPolicy.GuestCatalog(path, body != null, authorized))
        return RequestCore(path, body, authorized, null, default(CancellationToken));
      var total = Stopwatch.StartNew();
      using (var deadline = new CancellationTokenSource(25000)) {
        for (int attempt = 0; ; attempt++) {
          try {
            return RequestCore(path, body, false, null, deadline.Token);
          } catch (Exception ex) when (ex is IOException || ex is WebException || ex is OperationCanceledException) {
            // Cancellation from the deadline is reported as a timeout WebException, so callers
            // handle one exception type.
            if (ex is OperationCanceledException) ex = new WebException("Market request timed out.", WebExceptionStatus.Timeout);
            MarketConnectionPolicy.Record(sessionPath, ex, total.ElapsedMilliseconds);
            if (attempt == 0 && !deadline.IsCancellationRequested && MarketConnectionPolicy.Temporary(ex)) {
              // WaitOne returns true if the deadline fires during the pause, and then no retry is
              // made.
              if (deadline.Token.WaitHandle.WaitOne(300)) throw new WebException("Market request timed out.", WebExceptionStatus.Timeout);
            } else throw ex;
          }
        }
      }
    }
    /// <summary>
    /// Adds the palette header only to catalog paths (exact, subpath or query) and to the favorites
    /// list (exact or query).
    /// </summary>
    internal static void AddPaletteHeader(HttpWebRequest request, string path)
    {
      if (path == "/v1/catalog" || path.StartsWith("/v1/catalog/", StringComparison.Ordinal) ||
        path.StartsWith("/v1/catalog?", StringComparison.Ordinal) ||
        path == "/v1/me/favorites" || path.StartsWith("/v1/me/favorites?", StringComparison.Ordinal))
        request.Headers["X-Rendano-Palette"] = "2";
    }
    /// <summary>
    /// Builds one HTTP request: it checks the path, sets timeouts and headers, writes a capped JSON
    /// body, then reads the reply or maps the failure. The optional token aborts the request while
    /// it is in flight.
    /// </summary>
    private Dictionary<string, object> RequestCore(
      string path, Dictionary<string, object> body, bool authorized, string idempotencyKey,
      CancellationToken cancel = default(CancellationToken))
    {
      if (!IsConfigured) throw new MarketServiceException("not_configured", 0);
      // Only the listed endpoints pass, with ids limited to 36 hex-or-hyphen characters and
      // queries to set character classes. Anything else throws before any network I/O;
      // "/v1/catalog/abc" fails because the id is too short.
      if (!Regex.IsMatch(path ?? "", @"\A/v1/(register/(request|verify|complete)|login|logout|profile|password/(reset|confirm)|catalog(?:/batch|/[a-f0-9-]{36}(?:/thumbnail|/report|/withdraw)?|\?[A-Za-z0-9%=,&_.-]{1,768})?|me/(?:(?:favorites|blacklist)(?:\?after=[a-f0-9-]{36})?|inbox(?:\?after=[A-Za-z0-9_%:-]{1,540}|/read)?|deletion)|license-proof/(?:challenge|resolve)|heart|blacklist)\z"))
        throw new ArgumentException("Invalid market path.");
      cancel.ThrowIfCancellationRequested();
      var request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
      request.AllowAutoRedirect = false;
      // GET thumbnail requests get 30 seconds; all others get 12 seconds, for both the connection
      // and stream reads.
      request.Timeout = request.ReadWriteTimeout = body != null || !path.EndsWith("/thumbnail", StringComparison.Ordinal) ? 12000 : 30000;
      // Decompression is off, so ReadResponse's 640 KiB limit counts bytes exactly as received.
      request.Accept = "application/json"; request.AutomaticDecompression = DecompressionMethods.None;
      request.Method = body == null ? "GET" : "POST";
      AddPaletteHeader(request, path);
      Guid key;
      // An idempotency key is allowed only on an authorized POST to the batch path, and only as a
      // canonical lower-case "D" GUID. The round trip through ToString rejects upper-case forms.
      if (idempotencyKey != null) {
        if (path != "/v1/catalog/batch" || body == null || !authorized ||
          !Guid.TryParseExact(idempotencyKey, "D", out key) || key.ToString("D") != idempotencyKey)
          throw new ArgumentException("Invalid publication key.");
        request.Headers["Idempotency-Key"] = idempotencyKey;
      }
      // The token is read once, so a 401 clears the session only if that same token is still
      // current; a login made meanwhile survives.
      string sessionToken = token;
      if (authorized) {
        if (string.IsNullOrEmpty(sessionToken)) throw new MarketServiceException("sign_in", 0);
        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + sessionToken;
      }
      if (body != null) {
        var bytes = Encoding.UTF8.GetBytes(Json().Serialize(body));
        // Body caps: 1310720 bytes for batch, 262144 for catalog, 16384 for license-proof paths
        // and 4096 for the rest. The check runs before any connection is opened.
        if (bytes.Length > (path == "/v1/catalog/batch" ? 1310720 :
          path == "/v1/catalog" ? 262144 :
          path.StartsWith("/v1/license-proof/", StringComparison.Ordinal) ? 16384 : 4096))
          throw new InvalidDataException();
        request.ContentType = "application/json";
        request.ContentLength = bytes.Length;
        using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
      }
      HttpWebResponse response;
      // A cancellation aborts the pending request; the registration is disposed when the try block
      // ends.
      using (cancel.Register(request.Abort))
      try {
        using (response = (HttpWebResponse)request.GetResponse())
          return ReadResponse(response);
      } catch (WebException ex) {
        var failed = ex.Response as HttpWebResponse;
        try {
          // An abort caused by cancellation surfaces as OperationCanceledException instead of the
          // WebException.
          cancel.ThrowIfCancellationRequested();
          // With no HTTP response (DNS, TLS or timeout failures), the original WebException is
          // rethrown unchanged.
          if (failed == null) throw;
          string error = "request_failed";
          // Uses the reply's "error" code of up to 40 characters, or keeps "request_failed" when
          // the body is not valid JSON of that shape.
          try { error = Text(ReadResponse(failed), "error", 40); } catch (InvalidDataException) {}
          // A 401 on an authorized call signs out locally: fields cleared, file removed,
          // subscribers told.
          if (authorized && failed.StatusCode == HttpStatusCode.Unauthorized && token == sessionToken) {
            AccountId = Nickname = Email = token = null; SaveSession(); Notify();
          }
          throw new MarketServiceException(error, (int)failed.StatusCode);
        } finally { if (failed != null) failed.Dispose(); }
      }
    }
    /// <summary>
    /// Requires a JSON content type and a declared length of at most 640 KiB. It also counts bytes
    /// while reading, because ContentLength can be -1 when unknown. The strict UTF-8 decoder throws
    /// on malformed bytes.
    /// </summary>
    private static Dictionary<string, object> ReadResponse(HttpWebResponse response)
    {
      if (response.ContentLength > 640 * 1024 || response.ContentType == null ||
        !response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException();
      using (var stream = response.GetResponseStream())
      using (var body = new MemoryStream()) {
        var buffer = new byte[4096]; int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
          if (body.Length + count > 640 * 1024) throw new InvalidDataException();
          body.Write(buffer, 0, count);
        }
        return Json().Deserialize<Dictionary<string, object>>(
          new UTF8Encoding(false, true).GetString(body.ToArray()));
      }
    }
    /// <summary>
    /// The token must be 43 URL-safe characters and the id a canonical GUID. All checks run before
    /// any field is assigned, so bad data leaves the previous session intact. On success the
    /// registration state is cleared, then the session is saved and announced.
    /// </summary>
    private void AdoptSession(Dictionary<string, object> data, string email)
    {
      string tok = Text(data, "token", 43), nick = Text(data, "nickname", 24), id = Text(data, "id", 36);
      Guid parsed;
      if (!Regex.IsMatch(tok, @"\A[A-Za-z0-9_-]{43}\z") ||
        !Guid.TryParseExact(id, "D", out parsed) || parsed.ToString("D") != id)
        throw new InvalidDataException();
      token = tok; Nickname = nick; AccountId = id; Email = email;
      registrationEmail = registrationTicket = null;
      SaveSession(); Notify();
    }
    /// <summary>
    /// Deletes the file when signed out. Otherwise it encrypts the session for the current Windows
    /// user with a fixed entropy string. IO, access and cryptographic errors are swallowed, so the
    /// session then lives only in memory.
    /// </summary>
    private void SaveSession()
    {
      if (string.IsNullOrEmpty(sessionPath)) return;
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath));
        if (!LoggedIn) { if (File.Exists(sessionPath)) File.Delete(sessionPath); return; }
        var data = new Dictionary<string, object> {
          { "origin", origin.AbsoluteUri }, { "token", token }, { "id", AccountId },
          { "nickname", Nickname }, { "email", Email } };
        var protectedBytes = ProtectedData.Protect(
          Encoding.UTF8.GetBytes(Json().Serialize(data)),
          Encoding.UTF8.GetBytes("Rendano market 1"), DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then replacing means an interrupted write leaves the
        // previous file whole.
        string temp = sessionPath + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        if (File.Exists(sessionPath)) File.Replace(temp, sessionPath, null);
        else File.Move(temp, sessionPath);
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      } catch (CryptographicException) {
      }
    }
    /// <summary>
    /// Files over 16 KiB, data that fails to decrypt, parse or validate, and sessions saved for
    /// another origin are all ignored, so the client starts signed out. A valid file goes through
    /// AdoptSession, which writes it again.
    /// </summary>
    private void ReadSession()
    {
      if (string.IsNullOrEmpty(sessionPath) || !File.Exists(sessionPath)) return;
      try {
        if (new FileInfo(sessionPath).Length > 16384) return;
        var decoded = ProtectedData.Unprotect(
          File.ReadAllBytes(sessionPath), Encoding.UTF8.GetBytes("Rendano market 1"),
          DataProtectionScope.CurrentUser);
        var data = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(decoded));
        if (Text(data, "origin", 2048) != origin.AbsoluteUri) return;
        AdoptSession(data, Text(data, "email", 100));
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      } catch (CryptographicException) {
      } catch (ArgumentException) {
      } catch (InvalidOperationException) {
      } catch (InvalidDataException) {
      }
    }
    /// <summary>
    /// Step one of registration. It remembers the lower-cased email and drops any earlier ticket,
    /// so verification must be repeated.
    /// </summary>
    internal async Task RequestRegistrationCode(string email)
    {
      EnsureRegistrationReady();
      CheckEmail(email);
      var result = await Task.Run(() => Request("/v1/register/request",
        new Dictionary<string, object> { { "email", email } }, false));
      Expect(result, "accepted");
      registrationEmail = email.ToLowerInvariant(); registrationTicket = null;
    }
    /// <summary>
    /// Step two. The code must be exactly six ASCII digits, and the email must match the one from
    /// step one. The returned ticket must be 43 URL-safe characters.
    /// </summary>
    internal async Task VerifyRegistrationCode(string email, string code)
    {
      EnsureRegistrationReady();
      CheckEmail(email);
      if (!Regex.IsMatch(code ?? "", @"\A[0-9]{6}\z") || !String.Equals(
        email, registrationEmail, StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException();
      var result = await Task.Run(() => Request("/v1/register/verify",
        new Dictionary<string, object> { { "email", email }, { "code", code } }, false));
      string ticket = Text(result, "ticket", 43);
      if (!Regex.IsMatch(ticket, @"\A[A-Za-z0-9_-]{43}\z")) throw new InvalidDataException();
      registrationTicket = ticket;
    }
    /// <summary>
    /// Step three. Password and nickname are checked before the license proof is fetched. Email and
    /// ticket are captured before awaiting, and the proof ticket is sent only when one exists. The
    /// session is adopted under the remembered lower-cased email.
    /// </summary>
    internal async Task CompleteRegistration(string nickname, string password)
    {
      EnsureRegistrationReady();
      CheckPassword(password);
      nickname = NormalizeNickname(nickname);
      if (string.IsNullOrEmpty(registrationTicket)) throw new ArgumentException();
      string registeredEmail = registrationEmail, ticket = registrationTicket;
      string licenseProofTicket = await RegistrationLicenseProof(ticket);
      var fields = new Dictionary<string, object> { { "ticket", ticket }, { "nickname", nickname },
        { "password", password }, { "marketRulesVersion", "market-rules-2026-11-28-v1" } };
      if (licenseProofTicket != null) fields.Add("licenseProofTicket", licenseProofTicket);
      var result = await Task.Run(() => Request("/v1/register/complete", fields, false));
      AdoptSession(result, registeredEmail);
    }
    /// <summary>
    /// The email is sent as typed but kept lower-cased in the session.
    /// </summary>
    internal async Task Login(string email, string password)
    {
      CheckEmail(email); CheckPassword(password);
      var result = await Task.Run(() => Request("/v1/login",
        new Dictionary<string, object> { { "email", email }, { "password", password } }, false));
      AdoptSession(result, email.ToLowerInvariant());
    }
    /// <summary>
    /// Fails if the server's id differs from the cached AccountId. CanChangeNickname is false
    /// unless the server sends boolean true, and Email comes from the local session, not the reply.
    /// </summary>
    internal async Task<MarketAccountProfile> Profile()
    {
      var data = await Task.Run(() => Request("/v1/profile", null, true));
      if (Text(data, "id", 36) != AccountId) throw new InvalidDataException();
      object changing; bool canChange =
        data.TryGetValue("canChangeNickname", out changing) && changing is bool && (bool)changing;
      return new MarketAccountProfile {
        Id = AccountId, Nickname = Text(data, "nickname", 24), Email = Email,
        TreesPublished = Count(data, "treesPublished"),
        HeartsReceived = Count(data, "heartsReceived"), CanChangeNickname = canChange };
    }
    /// <summary>
    /// Not async: an invalid email throws at once instead of returning a faulted task.
    /// </summary>
    internal Task ResetRequest(string email)
    {
      CheckEmail(email);
      return Task.Run(() => Expect(Request("/v1/password/reset",
        new Dictionary<string, object> { { "email", email } }, false), "accepted"));
    }
    /// <summary>
    /// Email, password and the six-digit code are checked synchronously; the server must answer
    /// with "changed" set to true.
    /// </summary>
    internal Task ResetConfirm(string email, string code, string password)
    {
      CheckEmail(email); CheckPassword(password);
      if (!Regex.IsMatch(code ?? "", @"\A[0-9]{6}\z")) throw new ArgumentException();
      return Task.Run(() => Expect(Request("/v1/password/confirm",
        new Dictionary<string, object> { { "email", email }, { "code", code }, { "password", password } },
        false), "changed"));
    }
    /// <summary>
    /// Stores the nickname the server returns, not the locally normalized one.
    /// </summary>
    internal async Task SaveNickname(string name)
    {
      name = NormalizeNickname(name);
      var result = await Task.Run(() => Request("/v1/profile",
        new Dictionary<string, object> { { "nickname", name } }, true));
      Nickname = Text(result, "nickname", 24); SaveSession(); Notify();
    }
    /// <summary>
    /// Accepts only a canonical lower-case "D" GUID, or "" when empty is true. Bad caller input
    /// also raises InvalidDataException here.
    /// </summary>
    private static string BlacklistId(string value, bool empty = false)
    {
      Guid id;
      if (empty && value == "") return value;
      if (value == null || !Guid.TryParseExact(value, "D", out id) || id.ToString("D") != value)
        throw new InvalidDataException();
      return value;
    }
    /// <summary>
    /// Pass "" for the first page, then each page's Next value.
    /// </summary>
    internal async Task<MarketBlacklistPage> Blacklist(string after = "")
    {
      after = BlacklistId(after, true);
      var result = await Task.Run(() => Request(
        "/v1/me/blacklist" + (after == "" ? "" : "?after=" + after), null, true));
      return ReadBlacklistPage(result);
    }
    /// <summary>
    /// Requires an item list of at most 20 and a "next" field, which may be "". Each item needs a
    /// canonical, unique id and title and author of at most 100 characters. A non-object item fails
    /// inside Text.
    /// </summary>
    internal static MarketBlacklistPage ReadBlacklistPage(
      Dictionary<string, object> result)
    {
      object value;
      IList list;
      if (result == null || !result.TryGetValue("items", out value) ||
        (list = value as IList) == null || list.Count > 20) throw new InvalidDataException();
      var page = new MarketBlacklistPage { Next = BlacklistId(Text(result, "next", 36), true) };
      var seen = new HashSet<string>();
      foreach (var item in list) {
        var row = item as Dictionary<string, object>;
        string id = BlacklistId(Text(row, "id", 36));
        if (!seen.Add(id)) throw new InvalidDataException();
        page.Items.Add(new MarketBlacklistEntry { Id = id,
          Title = Text(row, "title", 100), Author = Text(row, "author", 100) });
      }
      return page;
    }
    /// <summary>
    /// The server must echo "blocked" equal to the requested state before subscribers are told.
    /// </summary>
    internal async Task SetBlacklist(string id, bool on)
    {
      id = BlacklistId(id);
      var result = await Task.Run(() => Request("/v1/blacklist",
        new Dictionary<string, object> { { "id", id }, { "on", on } }, true));
      ValidateBlacklistResult(result, on); Notify();
    }
    internal static void ValidateBlacklistResult(Dictionary<string, object> result, bool on)
    {
      object value;
      if (result == null || !result.TryGetValue("blocked", out value) ||
        !(value is bool) || (bool)value != on) throw new InvalidDataException();
    }
    /// <summary>
    /// The server logout runs only while signed in. Local state is cleared in finally, so the local
    /// sign-out happens even if the call fails.
    /// </summary>
    internal async Task Logout()
    {
      try { if (LoggedIn) await Task.Run(() => Request("/v1/logout", new Dictionary<string, object>(), true)); }
      finally { AccountId = Nickname = Email = token = registrationEmail = registrationTicket = null; SaveSession(); Notify(); }
    }
    /// <summary>
    /// Unlike Logout, local state is cleared only after the server accepts; if the call fails, the
    /// session stays.
    /// </summary>
    internal async Task DeleteAccount()
    {
      await Task.Run(() => Expect(Request("/v1/me/deletion",
        new Dictionary<string, object>(), true), "accepted"));
      AccountId = Nickname = Email = token = registrationEmail = registrationTicket = null;
      SaveSession(); Notify();
    }
    /// <summary>
    /// Lets other code send market requests through the same path whitelist and guest retry.
    /// </summary>
    internal Dictionary<string, object> MarketRequest(string path, Dictionary<string, object> body, bool authorized)
    { return Request(path, body, authorized); }
    /// <summary>
    /// Skips the guest retry, sends the token when signed in and honors the caller's cancellation.
    /// The id must make the path match the whitelist.
    /// </summary>
    internal Dictionary<string, object> ReadMarketThumbnail(string id, CancellationToken cancel)
    { return RequestCore("/v1/catalog/" + id + "/thumbnail", null, LoggedIn, null, cancel); }
    /// <summary>
    /// Has no cancellation; RequestCore enforces the key, path and authorization rules.
    /// </summary>
    internal Dictionary<string, object> MarketRequestWithIdempotency(
      string path, Dictionary<string, object> body, bool authorized, string key)
    { return RequestCore(path, body, authorized, key); }
    /// <summary>
    /// A missing key always throws. JSON null gives 0 only when nullable is true. Otherwise the
    /// value must be an int or long from 0 to 253402300799999.
    /// </summary>
    private static long InboxTime(Dictionary<string, object> value, string name, bool nullable = false)
    {
      object raw;
      if (!value.TryGetValue(name, out raw)) throw new InvalidDataException("Missing inbox timestamp.");
      if (raw == null && nullable) return 0;
      if (!(raw is long) && !(raw is int)) throw new InvalidDataException("Invalid inbox timestamp.");
      long result = Convert.ToInt64(raw);
      if (result < 0 || result > 253402300799999)
        throw new InvalidDataException("Invalid inbox timestamp.");
      return result;
    }
    /// <summary>
    /// Null becomes "". Up to 180 characters are allowed, each a letter, digit, '-', '_' or ':'.
    /// Inbox escapes the cursor before adding it to the query.
    /// </summary>
    private static string InboxCursor(string value)
    {
      value = value ?? "";
      if (value.Length > 180 || value.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != ':'))
        throw new InvalidDataException("Invalid inbox cursor.");
      return value;
    }
    /// <summary>
    /// Requires "next", a non-negative "unread" and at most 20 letters. Letter ids must parse as
    /// "D" GUIDs and be unique on the page. Subject is capped at 120 characters and text at 2000; a
    /// null readAt becomes 0.
    /// </summary>
    internal static AccountInboxPage ReadInbox(Dictionary<string, object> result)
    {
      var page = new AccountInboxPage {
        Next = InboxCursor(Text(result, "next", 180)), Unread = Count(result, "unread") };
      object raw;
      IList items = result.TryGetValue("items", out raw) ? raw as IList : null;
      if (items == null || items.Count > 20) throw new InvalidDataException("Invalid inbox list.");
      var ids = new HashSet<string>();
      foreach (object entryValue in items) {
        var entry = entryValue as Dictionary<string, object>;
        if (entry == null) throw new InvalidDataException("Invalid letter.");
        string id = Text(entry, "id", 36); Guid parsed;
        if (!Guid.TryParseExact(id, "D", out parsed) || !ids.Add(id))
          throw new InvalidDataException("Invalid letter ID.");
        page.Items.Add(new AccountLetter {
          Id = id, Subject = Text(entry, "subject", 120),
          Text = Text(entry, "text", 2000), Created = InboxTime(entry, "created"),
          ReadAt = InboxTime(entry, "readAt", true) });
      }
      return page;
    }
    internal Task<AccountInboxPage> Inbox(string after = "")
    {
      after = InboxCursor(after);
      string path = "/v1/me/inbox" + (after == "" ? "" : "?after=" + Uri.EscapeDataString(after));
      return Task.Run(() => ReadInbox(Request(path, null, true)));
    }
    /// <summary>
    /// The id is checked synchronously. The reply must echo the same id and carry a non-null
    /// readAt. It yields a page with the unread count and one letter holding only Id and ReadAt.
    /// </summary>
    internal Task<AccountInboxPage> ReadLetter(string id)
    {
      Guid parsed; if (!Guid.TryParseExact(id, "D", out parsed))
        throw new ArgumentException("Invalid letter ID.");
      return Task.Run(delegate() {
        var value = Request("/v1/me/inbox/read",
          new Dictionary<string, object> { { "id", id } }, true);
        var result = new AccountInboxPage { Unread = Count(value, "unread") };
        if (Text(value, "id", 36) != id) throw new InvalidDataException("Unexpected letter.");
        result.Items.Add(new AccountLetter { Id = id, ReadAt = InboxTime(value, "readAt") });
        return result;
      });
    }
    /// <summary>
    /// Proof callbacks used before an account exists, so their requests carry no token.
    /// </summary>
    private Task<Dictionary<string, object>> GuestProofChallenge(Dictionary<string, object> body)
    {
      return Task.Run(delegate() { return Request("/v1/license-proof/challenge", body, false); });
    }
    private Task<Dictionary<string, object>> GuestProofResolve(Dictionary<string, object> body)
    {
      return Task.Run(delegate() { return Request("/v1/license-proof/resolve", body, false); });
    }
    /// <summary>
    /// Returns null when no license service is set, and then the proof is left out of registration.
    /// Transport, cryptographic and format failures become license_proof_invalid; other exceptions
    /// pass through.
    /// </summary>
    internal async Task<string> RegistrationLicenseProof(string ticket)
    {
      var clientService = LicenseService;
      if (clientService == null) return null;
      try {
        var proof = await clientService.AuthorizeMarketAsync("register", ticket,
          this.GuestProofChallenge, this.GuestProofResolve);
        return Text(proof, "proofTicket", 43);
      } catch (TransportFailure) {
        throw new MarketServiceException("license_proof_invalid", 0);
      } catch (CryptographicException) {
        throw new MarketServiceException("license_proof_invalid", 0);
      } catch (FormatException) {
        throw new MarketServiceException("license_proof_invalid", 0);
      }
    }
    /// <summary>
    /// Quietly does nothing when no license service is set or no one is signed in, and uses the
    /// token-bearing proof callbacks.
    /// </summary>
    internal async Task LinkCurrentLicense()
    {
      var clientService = LicenseService; string account = AccountId;
      if (clientService == null || !LoggedIn) return;
      await clientService.AuthorizeMarketAsync("link", account,
        this.AccountProofChallenge, this.AccountProofResolve);
    }
    private Task<Dictionary<string, object>> AccountProofChallenge(Dictionary<string, object> body)
    {
      return Task.Run(delegate() { return Request("/v1/license-proof/challenge", body, true); });
    }
    private Task<Dictionary<string, object>> AccountProofResolve(Dictionary<string, object> body)
    {
      return Task.Run(delegate() { return Request("/v1/license-proof/resolve", body, true); });
    }
    /// <summary>
    /// Null means registration may proceed. Otherwise it gives the first problem found: no origin,
    /// no license service, or a lease that is not valid, including when the service is disposed.
    /// </summary>
    internal string RegistrationProblem {
      get {
        if (!IsConfigured) return "market_not_configured";
        ClientService clientService = LicenseService;
        if (clientService == null) return "registration_activation_required";
        try {
          return clientService.Status.Lease == LeaseState.Valid ? null : "registration_lease_required";
        } catch (ObjectDisposedException) { return "registration_lease_required"; }
      }
    }
    /// <summary>
    /// Called first by all three registration steps.
    /// </summary>
    private void EnsureRegistrationReady()
    {
      var problem = RegistrationProblem;
      if (problem != null) throw new MarketServiceException(problem, 0);
    }
  }
}
