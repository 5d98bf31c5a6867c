using System;
using System.Security.Cryptography;
using System.Text;

namespace Rendano.Licensing
{
    /// <summary>
    /// The private update challenge is answered by signing a digest that binds the environment,
    /// challenge, device and manifest payload, so a proof fits only the release it was asked for.
    /// </summary>
    internal static class PrivateUpdateProof
    {
        internal static byte[] Create(string environment, string id, string nonce, string deviceId, string payloadHash)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("rendano-private-update-proof-v1\n" + environment + "\n" +
                    id + "\n" + nonce + "\n" + deviceId + "\n" + payloadHash));
        }
        internal static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }
}
