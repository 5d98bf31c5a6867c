/*
 * Builds a device identity from an RSA key pair and verifies signed license leases for that
 * device. PublicPem assembles a DER encoding of the public key by hand through Integer, Tlv and
 * Join. DeviceId hashes that PEM text, so the device id depends on the exact bytes PublicPem
 * emits. Proof and DeviceNameProof sign server challenges with the device key, and they decode
 * those challenges with the same strict Unbase64/Base64 pair that VerifyLease uses for token
 * segments. ProtectPrivateKey and ReadPrivateKey round-trip the private key through per-user data
 * protection, while LicenseHardware separately derives a 64-character hex machine fingerprint from
 * firmware data or the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Rendano.Licensing
{
    public static class LicenseClient
    {
        /// <summary>
        /// Returns the SHA-256 digest of data; it is used both for device ids and for the digests
        /// that are signed and verified.
        /// </summary>
        private static byte[] Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Concatenates the arrays in argument order into one new array; the first loop sizes the
        /// result so that each part is copied once at its running offset.
        /// </summary>
        private static byte[] Join(params byte[][] parts)
        {
            int total = 0;
            foreach (byte[] part in parts)
            {
                total += part.Length;
            }
            byte[] result = new byte[total];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                Buffer.BlockCopy(part, 0, result, offset, part.Length);
                offset += part.Length;
            }

            return result;
        }

        /// <summary>
        /// Encodes one DER tag-length-value element. Lengths below 128 take a single byte. Longer
        /// ones use 0x80 plus the count of length bytes, followed by those bytes with the most
        /// significant first. Example: a 270-byte value gets the header 0x82 0x01 0x0E.
        /// </summary>
        private static byte[] Tlv(byte tag, byte[] value)
        {
            int length = value.Length;
            List<byte> header = new List<byte>();
            if (length < 128)
            {
                header.Add((byte)length);
            }
            else
            {
                List<byte> encoded = new List<byte>();
                // Inserting at index 0 while shifting right puts the most significant length byte
                // first.
                while (length > 0)
                {
                    encoded.Insert(0, (byte)length);
                    length >>= 8;
                }
                header.Add((byte)(0x80 | encoded.Count));
                header.AddRange(encoded);
            }

            return Join(new byte[] {tag}, header.ToArray(), value);
        }

        /// <summary>
        /// Encodes an unsigned big-endian number as a DER INTEGER element with tag 0x02.
        /// </summary>
        private static byte[] Integer(byte[] value)
        {
            int start = 0;
            // Leading zero bytes are dropped, but the loop stops at the last byte, so an all-zero
            // value keeps one zero byte.
            while (start < value.Length - 1 && value[start] == 0)
            {
                start++;
            }
            byte[] stripped = new byte[value.Length - start];
            Buffer.BlockCopy(value, start, stripped, 0, stripped.Length);
            // A set top bit would read as a negative number in DER, so a zero byte is prepended;
            // for example, a modulus starting 0xC3 becomes 0x00 0xC3 and so on.
            if ((stripped[0] & 0x80) != 0)
            {
                stripped = Join(new byte[] {0}, stripped);
            }

            return Tlv(0x02, stripped);
        }

        /// <summary>
        /// Produces the PEM text of the public key: modulus and exponent go into a sequence, that
        /// sequence is wrapped in a bit string, and the bit string follows a fixed algorithm prefix
        /// inside an outer sequence.
        /// </summary>
        public static string PublicPem(RSA rsa)
        {
            RSAParameters p = rsa.ExportParameters(false);
            byte[] key = Tlv(0x30, Join(Integer(p.Modulus), Integer(p.Exponent)));
            byte[] algorithm = new byte[] {0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00};
            // The 0 byte placed before the key inside the 0x03 element is the bit string's count
            // of unused bits.
            byte[] spki = Tlv(0x30, Join(algorithm, Tlv(0x03, Join(new byte[] {0}, key))));
            string base64 = Convert.ToBase64String(spki);
            StringBuilder pem = new StringBuilder("-----BEGIN PUBLIC KEY-----\n");
            // The base64 body is cut into lines of at most 64 characters, each ending in a
            // newline; these line breaks and the final newline are part of the text that DeviceId
            // hashes.
            for (int i = 0; i < base64.Length; i += 64)
            {
                pem.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append('\n');
            }

            return pem.Append("-----END PUBLIC KEY-----\n").ToString();
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 PEM text as 64 lowercase hex characters, so any change
        /// to PublicPem's output, even its line breaks, changes every device id.
        /// </summary>
        public static string DeviceId(RSA rsa)
        {
            byte[] hash = Hash(Encoding.UTF8.GetBytes(PublicPem(rsa)));
            StringBuilder builder = new StringBuilder();
            foreach (byte value in hash)
            {
                builder.Append(value.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Decodes unpadded URL-safe base64 under strict rules: the text must be non-empty, at most
        /// 8192 characters long and use only the URL-safe alphabet with no padding. Its length mod
        /// 4 must not be 1, since no valid encoding has that remainder. Anything else throws
        /// FormatException.
        /// </summary>
        private static byte[] Unbase64(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 8192 || s.Length % 4 == 1) { throw new FormatException(); }
            foreach (char value in s) { if (!((value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9') || value == '-' || value == '_')) { throw new FormatException(); } }
            // Mapping back to the standard alphabet and padding to a multiple of four lets
            // Convert.FromBase64String accept the text; for example, 43 characters get one '='.
            string padded = s.Replace('-', '+').Replace('_', '/'); padded = padded.PadRight((padded.Length + 3) / 4 * 4, '=');
            byte[] bytes = Convert.FromBase64String(padded);
            // Re-encoding must reproduce the input exactly, which rejects text whose unused
            // trailing bits are nonzero, so each byte string has only one accepted form.
            if (Base64(bytes) != s) { throw new FormatException(); }
            return bytes;
        }
        /// <summary>
        /// Standard base64 with the padding removed and '+' and '/' replaced by '-' and '_'.
        /// </summary>
        private static string Base64(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// Signs a server challenge that must decode to exactly 32 bytes; the signature covers the
        /// decoded bytes, not the challenge text.
        /// </summary>
        public static string Proof(RSA device, string challenge)
        {
            byte[] nonce = Unbase64(challenge);
            if (nonce.Length != 32) { throw new FormatException(); }
            return SignProof(device, nonce);
        }
        /// <summary>
        /// Checks the challenge the same way, but signs a UTF-8 message made of a fixed prefix, the
        /// challenge text as received and the name, separated by newlines, so the signed bytes
        /// differ from what Proof signs.
        /// </summary>
        internal static string DeviceNameProof(RSA device, string challenge, string name)
        {
            if (Unbase64(challenge).Length != 32) { throw new FormatException(); }
            return SignProof(device, Encoding.UTF8.GetBytes("rendano-device-name-v1\n" + challenge + "\n" + name));
        }
        /// <summary>
        /// Creates a PKCS#1 v1.5 signature over the SHA-256 digest of message and returns it in the
        /// URL-safe form.
        /// </summary>
        private static string SignProof(RSA device, byte[] message)
        {
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(device);
            formatter.SetHashAlgorithm("SHA256");
            return Base64(formatter.CreateSignature(Hash(message)));
        }
        /// <summary>
        /// Accepts a three-segment lease only if every check passes, and returns false rather than
        /// throwing on malformed input. The RS256 signature over the first two segments is checked
        /// before any JSON is parsed. After that, the header must name RS256, JWT and issuerKeyId,
        /// and the claims must match the product, deviceId and a non-empty license.
        /// </summary>
        public static bool VerifyLease(string token, RSA issuer, string issuerKeyId, string deviceId, long now)
        {
            try
            {
                // Tokens over 12000 characters are refused; each segment also faces Unbase64's
                // 8192-character limit.
                if (token == null || token.Length > 12000) return false;
                string[] parts = token.Split('.');
                if (parts.Length != 3) return false;
                byte[] signature = Unbase64(parts[2]);
                // The signed bytes are the two encoded segments joined by a dot, taken as ASCII
                // exactly as received.
                string signingInput = parts[0] + "." + parts[1];
                byte[] digest = Hash(Encoding.ASCII.GetBytes(signingInput));
                RSAPKCS1SignatureDeformatter verifier = new RSAPKCS1SignatureDeformatter(issuer);
                verifier.SetHashAlgorithm("SHA256");
                if (!verifier.VerifySignature(digest, signature)) return false;
                // The size and nesting limits bound the work of deserializing the decoded
                // segments.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 };
                Dictionary<string, object> header = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Unbase64(parts[0])));
                Dictionary<string, object> claims = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Unbase64(parts[1])));
                // A missing key throws KeyNotFoundException and a non-string value throws
                // InvalidCastException; both reach the catch below and give false.
                if ((string)header["alg"] != "RS256" || (string)header["typ"] != "JWT" || (string)header["kid"] != issuerKeyId || (string)claims["product"] != "TreeWidget" || (string)claims["device"] != deviceId || string.IsNullOrEmpty((string)claims["license"])) return false;
                long notBefore = Convert.ToInt64(claims["iat"]), notAfter = Convert.ToInt64(claims["exp"]);
                // iat may be up to 300 ahead of now, exp must be later than both now and iat, and
                // the span must not exceed 2,592,000. Example: now=1000, iat=1200, exp=87400
                // passes, with a span of 86200.
                return notBefore <= now + 300 && notAfter > now && notAfter > notBefore && notAfter - notBefore <= 30L * 24 * 60 * 60;
            }
            catch (Exception exception) { if (exception is OutOfMemoryException || exception is System.Threading.ThreadAbortException) { throw; } return false; }
        }

        /// <summary>
        /// Serializes the full key, private parts included, as XML and encrypts it with DPAPI for
        /// the current Windows user, so ReadPrivateKey must run under that same user.
        /// </summary>
        public static byte[] ProtectPrivateKey(RSA rsa)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)), null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Reverses ProtectPrivateKey; if Unprotect throws, no key object is created.
        /// </summary>
        public static RSA ReadPrivateKey(byte[] protectedBytes)
        {
            byte[] clear = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            // The decrypted XML is zeroed in the finally block whether the import succeeds or
            // throws.
            try
            {
                RSA rsa = RSA.Create();
                RSACryptoServiceProvider provider = rsa as RSACryptoServiceProvider;
                // For a CSP-backed key, persistence is turned off so that the imported key is not
                // kept in a persistent key container.
                if (provider != null) { provider.PersistKeyInCsp = false; }
                rsa.FromXmlString(Encoding.UTF8.GetString(clear));
                return rsa;
            }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

    }

    /// <summary>
    /// Derives a 64-character lowercase hex fingerprint of the machine, computed once per process.
    /// </summary>
    internal static class LicenseHardware
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint table, [Out] byte[] data, uint size);

        /// <summary>
        /// Lazy runs Read on first use and caches its result; in this default mode, an exception
        /// from Read is also cached and rethrown on later calls.
        /// </summary>
        private static readonly Lazy<string> current = new Lazy<string>(Read);
        internal static string Current() { return current.Value; }

        /// <summary>
        /// Accepts only the format Read produces: exactly 64 characters from 0-9 and a-f, so
        /// uppercase hex is rejected.
        /// </summary>
        internal static bool Valid(string value)
        {
            if (value == null || value.Length != 64) { return false; }
            foreach (char character in value) { if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'))) { return false; } }
            return true;
        }

        /// <summary>
        /// Prefers a UUID from the firmware table and falls back to the registry MachineGuid, then
        /// hashes the chosen source with a versioned prefix. The first call, with a null buffer,
        /// only asks for the size.
        /// </summary>
        private static string Read()
        {
            string source = null;
            try
            {
                uint size = GetSystemFirmwareTable(0x52534D42, 0, null, 0);
                // Sizes outside 8 bytes to 1 MiB are ignored, and a second read that returns a
                // different size leaves source null.
                if (size >= 8 && size <= 1048576)
                {
                    byte[] table = new byte[size];
                    uint read = GetSystemFirmwareTable(0x52534D42, 0, table, size);
                    if (read == size) { source = SystemUuid(table); }
                    Array.Clear(table, 0, table.Length);
                }
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            // Reached when the firmware call is missing, fails or yields no usable UUID; the
            // 64-bit registry view makes a 32-bit process read the same value.
            if (source == null)
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    source = key == null ? null : key.GetValue("MachineGuid") as string;
                }
                // With neither source available the device cannot be identified, so this throws
                // rather than hashing an empty value.
                if (string.IsNullOrWhiteSpace(source)) { throw new InvalidOperationException("Не удалось определить устройство для активации."); }
                // The prefix keeps a registry source distinct from a firmware one, and trimming
                // and lowercasing make case variants of the same GUID hash alike.
                source = "windows:" + source.Trim().ToLowerInvariant();
            }
            using (SHA256 sha = SHA256.Create())
            {
                // The same source always yields the same 64 hex characters, which Valid accepts.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("Rendano-device-v1:" + source));
                StringBuilder value = new StringBuilder(64);
                foreach (byte item in bytes) { value.Append(item.ToString("x2")); }
                return value.ToString();
            }
        }

        /// <summary>
        /// Walks the raw table for the first type 1 record whose 16 bytes at record offset 8 are
        /// neither all 0x00 nor all 0xFF, and returns "smbios:" plus 32 hex digits, or null. Bytes
        /// 4-7 of the 8-byte header give the length of the record data that follows.
        /// </summary>
        internal static string SystemUuid(byte[] data)
        {
            if (data == null || data.Length < 8) { return null; }
            uint tableLength = BitConverter.ToUInt32(data, 4);
            // Rejects a declared length larger than the bytes actually present.
            if (tableLength > data.Length - 8) { return null; }
            int end = 8 + (int)tableLength;
            int offset = 8;
            while (offset + 4 <= end)
            {
                // Byte 1 of each record is its formatted length; a value below 4, or one that runs
                // past the end, stops the scan with null.
                int length = data[offset + 1];
                if (length < 4 || offset + length > end) { return null; }
                // A length of at least 24 keeps the 16 bytes at offset 8 inside the record.
                if (data[offset] == 1 && length >= 24)
                {
                    bool allZero = true, allOnes = true;
                    StringBuilder id = new StringBuilder("smbios:");
                    for (int index = 0; index < 16; index++)
                    {
                        byte value = data[offset + 8 + index];
                        allZero &= value == 0;
                        allOnes &= value == 255;
                        id.Append(value.ToString("x2"));
                    }
                    // All-zero or all-0xFF values are skipped, and the scan moves on to later
                    // records.
                    if (!allZero && !allOnes) { return id.ToString(); }
                }
                // Strings follow the formatted area and end with two zero bytes; the next record
                // starts just past that pair. Example: a record at 8 with length 27 whose strings
                // end at bytes 40-41 moves offset to 42.
                int next = offset + length;
                while (next + 1 < end && (data[next] != 0 || data[next + 1] != 0)) { next++; }
                if (next + 1 >= end) { return null; }
                offset = next + 2;
            }
            return null;
        }
    }
}
