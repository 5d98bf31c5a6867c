/*
 * Tests the licensing runtime against an in-memory server that records each endpoint posted to it
 * and answers with leases signed by a key made at run time. Each test builds a ClientService over
 * a license file in its own temporary folder. The client reads its clock from the mutable time
 * field, so a test moves the clock by changing that field after activation. Grant is the default
 * reply. Tests replace server.Reply to refuse activation, or to add a demo challenge and check the
 * proof sent back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Rendano.Licensing;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace DesktopFir.Tests {
public class LicensingTests : IDisposable {
    // The issuer's key is made here at run time; the shipped config names a key whose private half exists nowhere.
    static readonly RSA Issuer = new RSACryptoServiceProvider(2048);
    /// <summary>
    /// Hw is returned by the client's hardware callback and also written into each lease's hardware
    /// claim, so the two agree. Nonce is the challenge that every challenge reply hands out.
    /// </summary>
    static readonly string Hw = new string('a', 64), Nonce = PrivateUpdateProof.Base64Url(new byte[32]);
    readonly string dir = Path.Combine(Path.GetTempPath(), "fir-licensing-" + Guid.NewGuid().ToString("N"));
    readonly Server server = new Server();
    /// <summary>
    /// Seconds on the client's clock, read through a lambda on every call, so a later change takes
    /// effect at once. Each lease runs from time to time + 3600.
    /// </summary>
    long time = 1800000000;
    string Store { get { return Path.Combine(dir, "license.dat"); } }

    /// <summary>
    /// Posts keeps every endpoint in call order, so a test can assert whether a request was sent at
    /// all.
    /// </summary>
    sealed class Server : ILicenseTransport {
        internal Func<string, D, D> Reply;
        internal readonly List<string> Posts = new List<string>();
        public D Post(string endpoint, D fields) { Posts.Add(endpoint); return Reply(endpoint, fields); }
    }

    public LicensingTests() { Directory.CreateDirectory(dir); server.Reply = Grant; }
    public void Dispose() { Directory.Delete(dir, true); }

    static byte[] Sha(string text) { using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(text)); }
    static string Sign(RSA key, string text) { var f = new RSAPKCS1SignatureFormatter(key); f.SetHashAlgorithm("SHA256"); return PrivateUpdateProof.Base64Url(f.CreateSignature(Sha(text))); }
    static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }
    /// <summary>
    /// Lowercase hex of the SHA-256 of the posted public key, 64 characters, which Grant writes
    /// into the lease's device claim.
    /// </summary>
    static string DeviceOf(D fields) { return BitConverter.ToString(Sha((string)fields["publicKey"])).Replace("-", "").ToLowerInvariant(); }

    string device;
    /// <summary>
    /// On challenge, Grant remembers the device so the later lease can carry it. Deactivate answers
    /// ok, with the seat available at the current time. Any other endpoint gets a compact JWT:
    /// base64url header, base64url claims and an RS256 signature by Issuer over "header.body". Its
    /// kid prod-test matches the key id given to ClientService.
    /// </summary>
    D Grant(string endpoint, D fields) {
        if (endpoint == "/v1/license/challenge") { device = DeviceOf(fields); return new D { { "id", "c1" }, { "challenge", Nonce } }; }
        if (endpoint == "/v1/license/deactivate") return new D { { "ok", true }, { "seatAvailableAt", time } };
        string head = PrivateUpdateProof.Base64Url(Encoding.UTF8.GetBytes(Json(new D { { "alg", "RS256" }, { "typ", "JWT" }, { "kid", "prod-test" } })));
        string body = PrivateUpdateProof.Base64Url(Encoding.UTF8.GetBytes(Json(new D { { "product", "TreeWidget" }, { "device", device },
            { "license", "l-1" }, { "iat", time }, { "exp", time + 3600 }, { "environment", "production" }, { "hardware", Hw } })));
        return new D { { "lease", head + "." + body + "." + Sign(Issuer, head + "." + body) } };
    }

    ClientService Client(IDemoActivationProof demo = null) {
        return new ClientService(Store, Issuer, "prod-test", server, () => time, "production", () => Hw, demo);
    }

    [Fact]
    public async Task RefusedActivationLeavesNoAccess() {
        // Only activate fails and the challenge still succeeds, so the test sees the state left by
        // a rejection partway through.
        server.Reply = (endpoint, fields) => {
            if (endpoint == "/v1/license/activate") throw new TransportFailure(ContactState.Rejected);
            return Grant(endpoint, fields);
        };
        using (var runtime = new LicenseRuntime(Client(), true)) {
            await runtime.Client.ActivateAsync("KEY-1");
            Assert.False(runtime.HasAccess);
            Assert.Equal(LeaseState.Pending, runtime.Status.Lease);
            Assert.Equal(ContactState.Rejected, runtime.Status.Contact);
        }
    }

    [Theory]
    [InlineData(7200, LeaseState.TimeExpired)]
    [InlineData(-3600, LeaseState.ClockInvalid)]
    public async Task ActivationGrantsAccessUntilExpiryOrClockRollback(long shift, LeaseState state) {
        using (var runtime = new LicenseRuntime(Client(), true)) {
            await runtime.Client.ActivateAsync("KEY-1");
            Assert.True(runtime.HasAccess);
            time += shift;
            Assert.Equal(state, runtime.Status.Lease);
            Assert.False(runtime.HasAccess);
        }
    }

    [Fact]
    public async Task DeactivationDropsLeaseAndQueuesReleaseForWorker() {
        using (var runtime = new LicenseRuntime(Client(), true)) {
            await runtime.Client.ActivateAsync("KEY-1");
            var result = await runtime.Client.DeactivateAsync();
            Assert.Equal(LeaseState.DeviceDisconnected, result.Status.Lease);
            Assert.False(runtime.HasAccess);
            Assert.True(result.Queued);
            string queue = LicenseReleaseQueue.QueuePath(Store);
            // Deactivation posts nothing itself. The release waits in a queue file beside the
            // store until TrySend delivers it, and the file is then gone.
            Assert.DoesNotContain("/v1/license/deactivate", server.Posts);
            long available; ContactState contact;
            Assert.True(LicenseReleaseQueue.TrySend(queue, server, () => time, false, out available, out contact));
            Assert.Contains("/v1/license/deactivate", server.Posts);
            Assert.False(File.Exists(queue));
        }
    }

    [Fact]
    public void RecoverStorageMovesDamagedStateAside() {
        // These bytes cannot be read as a license store, so the runtime opens with a storage error
        // and no client.
        File.WriteAllBytes(Store, Encoding.UTF8.GetBytes("damaged licence state"));
        // The configured runtime's constructor is private; its factory here only swaps the hardware and clock.
        var runtime = (LicenseRuntime)typeof(LicenseRuntime).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null,
            new[] { typeof(string), typeof(Func<ClientService>) }, null).Invoke(new object[] { Store, (Func<ClientService>)(() => Client()) });
        using (runtime) {
            Assert.Null(runtime.Client);
            Assert.NotNull(runtime.StorageError);
            Assert.False(runtime.HasAccess);
            runtime.RecoverStorage();
            Assert.Equal(LeaseState.NotActivated, runtime.Status.Lease);
            // Recovery keeps the damaged file under exactly one renamed unreadable-suffixed name
            // rather than deleting it.
            Assert.Single(Directory.GetFiles(dir, "license.dat.unreadable-*"));
        }
    }

    // A demo identity signs the server's discount context; an identity of another demo yields no evidence.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DemoIdentitySignsOnlyItsOwnDiscountChallenge(bool own) {
        // When own is false, the identity file carries an id other than the uuid the server puts
        // in its challenge context.
        string uuid = "0f8fad5b-d9cb-469f-a165-70867728950e", context = null, identity = Path.Combine(dir, "identity-v1.dat");
        using (var demo = new RSACryptoServiceProvider(1024)) {
            File.WriteAllText(identity, Json(new D { { "Id", own ? uuid : "7c9e6679-7425-40de-944b-e07fc1f90ae7" },
                { "Key", Convert.ToBase64String(LicenseClient.ProtectPrivateKey(demo)) } }));
            server.Reply = (endpoint, fields) => {
                var reply = Grant(endpoint, fields);
                // The context is a JSON array that binds a label, the demo uuid, challenge id c1,
                // the device, the hardware id and the nonce. Activate must carry the demo key's
                // SHA-256 RSA signature of exactly that text.
                if (endpoint == "/v1/license/challenge") reply["demoChallenge"] = context = Json(new[] { "rendano-discount-activation-v2", uuid, "c1", device, Hw, Nonce });
                else if (endpoint == "/v1/license/activate") Assert.Equal(Sign(demo, context), fields["demoProof"]);
                return reply;
            };
            using (var runtime = new LicenseRuntime(Client(new ExistingDemoActivationProof(identity)), true)) {
                await runtime.Client.ActivateAsync("KEY-1");
                Assert.Equal(own, runtime.HasAccess);
                Assert.Equal(own ? ContactState.Online : ContactState.DemoIdentityUnavailable, runtime.Status.Contact);
            }
        }
    }
}
}
