using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Rendano.Licensing;

namespace DesktopFir
{
    /// <summary>
    /// The identity an earlier demo left behind: its UUID and a DPAPI-protected RSA key. It only
    /// reads an existing identity and signs the demo-discount challenge with it; it never makes one.
    /// </summary>
    internal sealed class DemoDiscountIdentity
    {
        private readonly string path;

        internal DemoDiscountIdentity(string path) { this.path = path; }

        internal static string SharedPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rendano", "demo-offer", "identity-v1.dat");
        }

        /// <summary>
        /// Signs the same six-string statement the server sent as the challenge context, with
        /// PKCS#1 v1.5 and SHA-256. A missing, damaged or foreign identity throws.
        /// </summary>
        internal string SignActivationExisting(string uuid, string challengeId, string deviceId, string hardware, string challenge)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= 0 || info.Length > 64 * 1024) throw new InvalidDataException("Invalid demo identity.");
            var json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 3 };
            var values = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            object id, key;
            if (values == null || !values.TryGetValue("Id", out id) || id as string != uuid ||
                !values.TryGetValue("Key", out key) || !(key is string)) throw new InvalidDataException("Invalid demo identity.");
            string statement = json.Serialize(new[] { "rendano-discount-activation-v2", uuid, challengeId, deviceId, hardware, challenge });
            using (var rsa = LicenseClient.ReadPrivateKey(Convert.FromBase64String((string)key)))
            using (var sha = SHA256.Create())
            {
                var signer = new RSAPKCS1SignatureFormatter(rsa);
                signer.SetHashAlgorithm("SHA256");
                return Convert.ToBase64String(signer.CreateSignature(sha.ComputeHash(Encoding.UTF8.GetBytes(statement))))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
