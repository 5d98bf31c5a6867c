/*
 * Covers the update client from configuration to installer: reading the channel configuration,
 * parsing a release manifest, verifying a downloaded file, refusing downloads that are not
 * allowed, choosing release notes by interface language, the automatic-update setting and version
 * display. The second class drives the private channel through a real licence ClientService whose
 * transport answers in-process through Reply, and checks that even with a valid lease the granted
 * download address must be a presigned storage link.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Rendano.Licensing;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace DesktopFir.Tests {
[Collection("AppLanguage")]
public class UpdateTests {
    const string Sha = "5891b5b522d5df086d0ff0b110fbd9d21bb4fc7163af34d08286a2e846f6be03";
    const string Manifest = "{\"version\":\"1.34.0.0\",\"size\":6,\"sha256\":\"" + Sha + "\",\"url\":\"https://updates.snowfall-app.example/Rendano-1.34.exe\",\"notes\":\"Снег\\n\\n Гирлянды \",\"notesEn\":\"Snow\"}";
    /// <summary>
    /// isPrivate selects the private channel's rules, under which url may be missing.
    /// </summary>
    static UpdateClient.Release Read(string json, bool isPrivate = false) { return UpdateClient.ReadManifest(Encoding.UTF8.GetBytes(json), false, isPrivate); }
    static UpdateClient Client(string json) { return UpdateClient.FromConfiguration(Encoding.UTF8.GetBytes(json)); }

    [Fact]
    public void EmbeddedConfigurationGivesPublicChannel() {
        UpdateClient client = UpdateClient.FromEmbedded();
        Assert.NotNull(client); Assert.False(client.IsPrivate);
        // A configuration that names a bucket makes the client private.
        Assert.True(Client("{\"manifest\":\"https://u.example/m.json\",\"previousManifest\":\"https://u.example/p.json\",\"bucket\":\"rendano-updates\"}").IsPrivate);
    }

    /// <summary>
    /// Rows: no manifest, an http manifest, a relative previousManifest and a non-string manifest
    /// are all refused.
    /// </summary>
    [Theory]
    [InlineData("{}")] [InlineData("{\"manifest\":\"http://u.example/m.json\"}")] [InlineData("{\"manifest\":\"https://u.example/m.json\",\"previousManifest\":\"m.json\"}")] [InlineData("{\"manifest\":1}")]
    public void ConfigurationNeedsHttpsManifests(string json) { Assert.Throws<InvalidDataException>(() => Client(json)); }

    [Fact]
    public void ManifestGivesReleaseWithDigestsOfInstallerAndManifest() {
        UpdateClient.Release release = Read(Manifest);
        Assert.Equal(new Version(1, 34, 0, 0), release.Version); Assert.Equal(6, release.Size); Assert.False(release.Rollback);
        Assert.Equal(Sha, BitConverter.ToString(release.Sha256).Replace("-", "").ToLowerInvariant());
        // ManifestSha256 is the digest of the exact manifest bytes, so any change in spacing or
        // order would alter it.
        using (SHA256 sha = SHA256.Create()) Assert.Equal(sha.ComputeHash(Encoding.UTF8.GetBytes(Manifest)), release.ManifestSha256);
        Assert.Equal("https://updates.snowfall-app.example/Rendano-1.34.exe", release.Url.AbsoluteUri);
        // On the private channel a manifest without url is accepted and Url stays null.
        Assert.Null(Read(Manifest.Replace("\"url\":\"https", "\"link\":\"https"), true).Url);
    }

    /// <summary>
    /// Rows break one field each: an unparseable or renamed version, a zero or quoted size, an
    /// upper-case or short hex digest, and an http or missing url on the public channel.
    /// </summary>
    [Theory]
    [InlineData("\"version\":\"1.34.0.0\"", "\"version\":\"next\"")] [InlineData("\"version\":\"1.34.0.0\"", "\"build\":\"1.34.0.0\"")]
    [InlineData("\"size\":6", "\"size\":0")] [InlineData("\"size\":6", "\"size\":\"6\"")]
    [InlineData("\"sha256\":\"5891", "\"sha256\":\"5891B")] [InlineData("\"sha256\":\"5891", "\"sha256\":\"891")]
    [InlineData("\"url\":\"https", "\"url\":\"http")] [InlineData("\"url\":\"https", "\"link\":\"https")]
    public void ManifestRefusesMissingOrMalformedFields(string from, string to) { Assert.Throws<InvalidDataException>(() => Read(Manifest.Replace(from, to))); }

    [Theory]
    [InlineData("hello\n", true)] [InlineData("hello", false)] [InlineData("hellO\n", false)]
    public void DownloadIsCheckedAgainstSizeAndSha256(string content, bool matches) {
        string path = Path.GetTempFileName();
        try {
            File.WriteAllText(path, content);
            if (matches) UpdateClient.Verify(path, Read(Manifest));
            else Assert.Throws<InvalidDataException>(() => UpdateClient.Verify(path, Read(Manifest)));
        } finally { File.Delete(path); }
    }

    [Fact]
    public void DownloadNeedsInstalledCopyAndPrivateChannelNeedsLicence() {
        UpdateClient.Release release = Read(Manifest);
        Assert.Throws<InvalidOperationException>(() => UpdateClient.FromEmbedded().Download(release, false, null));
        // A private client with no LicenseService set refuses with its own exception type.
        Assert.Throws<UpdateClient.PrivateDownloadForbidden>(() => Client("{\"manifest\":\"https://u.example/m.json\",\"bucket\":\"rendano-updates\"}").Download(release, true, null));
        // A missing installer file makes InstallAndClose return false.
        Assert.False(UpdateClient.FromEmbedded().InstallAndClose(Path.Combine(Path.GetTempPath(), "rendano-update-none.exe"), true));
    }

    [Fact]
    public void NotesFollowInterfaceLanguage() {
        UpdateClient client = UpdateClient.FromEmbedded();
        string dir = Path.Combine(Path.GetTempPath(), "fir-notes-" + Guid.NewGuid().ToString("N")), path = Path.Combine(dir, "language.txt");
        try {
            // Russian notes are split on the blank line and each part trimmed.
            Assert.Equal(new[] { "Снег", "Гирлянды" }, client.GetNotes(Read(Manifest)));
            Assert.Empty(client.GetNotes(Read(Manifest.Replace("\"notes\"", "\"n\""))));
            // After switching to English, notesEn is used instead.
            AppLanguage.SavePreference(path, "en"); AppLanguage.Initialize(path, "ru");
            Assert.Equal(new[] { "Snow" }, client.GetNotes(Read(Manifest)));
        } finally { AppLanguage.Initialize(Path.Combine(dir, "none.txt"), "ru"); if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void AutomaticUpdatesTurnOffOnlyWithSavedOff() {
        string dir = Path.Combine(Path.GetTempPath(), "fir-upd-" + Guid.NewGuid().ToString("N")), path = Path.Combine(dir, "automatic-updates.txt");
        try {
            // A missing file means automatic updates are on.
            Assert.True(UpdatePreferences.Read(path));
            UpdatePreferences.Save(path, false); Assert.False(UpdatePreferences.Read(path));
            UpdatePreferences.Save(path, true); Assert.Equal("on", File.ReadAllText(path));
            // Only the word "off", after trimming, turns updates off; "OFF" leaves them on.
            File.WriteAllText(path, " off\r\n"); Assert.False(UpdatePreferences.Read(path));
            File.WriteAllText(path, "OFF"); Assert.True(UpdatePreferences.Read(path));
            // Repeated saves leave no temporary file behind.
            Assert.Single(Directory.GetFiles(dir));
        } finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Rows: a zero fourth component is dropped, a non-zero one kept, and a two-part version is
    /// shown as it is.
    /// </summary>
    [Theory]
    [InlineData("1.33.18.0", "1.33.18")] [InlineData("1.33.18.2", "1.33.18.2")] [InlineData("2.0", "2.0")]
    public void VersionShowsWithoutZeroRevision(string version, string shown) { Assert.Equal(shown, VersionText.Display(Version.Parse(version))); }
}

// The private channel through the real licence client, on a test server with an issuer key made at run time.
public class PrivateUpdateChannelTests : IDisposable {
    /// <summary>
    /// Created once and shared by every instance; the ClientService is built to trust leases signed
    /// with it.
    /// </summary>
    static readonly RSA Issuer = new RSACryptoServiceProvider(2048);
    readonly string dir = Path.Combine(Path.GetTempPath(), "fir-private-" + Guid.NewGuid().ToString("N"));
    readonly long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string device, downloadUrl;
    /// <summary>
    /// Read from a private manifest with no url; the resolve reply repeats its digests and size so
    /// they agree.
    /// </summary>
    UpdateClient.Release release = UpdateClient.ReadManifest(Encoding.UTF8.GetBytes("{\"version\":\"1.34.0.0\",\"size\":6,\"sha256\":\"" + new string('a', 64) + "\"}"), false, true);
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    sealed class Server : ILicenseTransport { internal Func<string, D, D> Reply; public D Post(string endpoint, D fields) { return Reply(endpoint, fields); } }
    static string B64(string text) { return PrivateUpdateProof.Base64Url(Encoding.UTF8.GetBytes(text)); }
    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    D Reply(string endpoint, D fields) {
        // Records the device id as the hex SHA-256 of the client's public key, so the lease issued
        // later names this device.
        if (endpoint == "/v1/license/challenge") { using (SHA256 sha = SHA256.Create()) device = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes((string)fields["publicKey"]))); return new D { { "id", "c1" }, { "challenge", PrivateUpdateProof.Base64Url(new byte[32]) } }; }
        if (endpoint == "/v1/updates/challenge") return new D { { "protocol", 1 }, { "id", "u1" }, { "nonce", PrivateUpdateProof.Base64Url(new byte[32]) }, { "expiresAt", now + 60 } };
        // downloadUrl is read when the reply is built, so the test can set it after activation.
        if (endpoint == "/v1/updates/resolve") return new D { { "protocol", 1 }, { "version", "1.34.0.0" }, { "manifestPayloadSha256", Hex(release.ManifestSha256) }, { "sha256", Hex(release.Sha256) }, { "size", 6 }, { "downloadUrl", downloadUrl }, { "expiresAt", now + 300 } };
        // Every other endpoint gets a lease: an RS256 token with kid "prod-test", the recorded
        // device, a one-hour lifetime, the production environment and the same hardware value the
        // ClientService's callback returns, signed over header.payload with Issuer.
        var json = new JavaScriptSerializer();
        string body = B64(json.Serialize(new D { { "alg", "RS256" }, { "typ", "JWT" }, { "kid", "prod-test" } })) + "." + B64(json.Serialize(new D { { "product", "TreeWidget" }, { "device", device },
            { "license", "l-1" }, { "iat", now }, { "exp", now + 3600 }, { "environment", "production" }, { "hardware", new string('a', 64) } }));
        var signer = new RSAPKCS1SignatureFormatter(Issuer); signer.SetHashAlgorithm("SHA256");
        using (SHA256 sha = SHA256.Create()) return new D { { "lease", body + "." + PrivateUpdateProof.Base64Url(signer.CreateSignature(sha.ComputeHash(Encoding.ASCII.GetBytes(body)))) } };
    }

    [Fact]
    public async System.Threading.Tasks.Task GrantedAddressMustBeThePresignedStorageLink() {
        Directory.CreateDirectory(dir);
        UpdateClient client = UpdateClient.FromConfiguration(Encoding.UTF8.GetBytes("{\"manifest\":\"https://u.example/m.json\",\"bucket\":\"rendano-updates\"}"));
        // The clock is fixed at now so challenge and lease times line up with the replies.
        using (var service = new ClientService(Path.Combine(dir, "license.dat"), Issuer, "prod-test", new Server { Reply = Reply }, () => now, "production", () => new string('a', 64))) {
            client.LicenseService = service;
            // Before ActivateAsync the download fails with a TransportFailure in the Rejected
            // state.
            Assert.Equal(ContactState.Rejected, Assert.Throws<TransportFailure>(() => client.Download(release, true, null)).State);
            await service.ActivateAsync("KEY-1");
            // A link on another host carrying only a signature parameter must be refused even with
            // a valid lease.
            downloadUrl = "https://downloads.snowfall-app.example/releases/Rendano.exe?X-Amz-Signature=" + new string('0', 64);
            Assert.Equal("Invalid private update download address.", Assert.Throws<InvalidDataException>(() => client.Download(release, true, null)).Message);
        }
    }
}
}
