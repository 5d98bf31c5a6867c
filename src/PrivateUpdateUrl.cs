/*
 * Accepts a presigned download address for an update only in one narrow shape, and otherwise
 * throws InvalidDataException. Validate first checks the bucket name, the fixed prefix, the single
 * query string and the object key. It then reparses the whole address with Uri and demands an
 * identical AbsoluteUri. Finally it percent-decodes every query parameter through Decode and
 * checks the signing fields, the credential scope and the expiry. Rule failures go through
 * Invalid, so callers see one exception type and message whichever rule failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DesktopFir
{
    internal static class PrivateUpdateUrl
    {
        private static InvalidDataException Invalid()
        {
            return new InvalidDataException("Invalid private update download address.");
        }
        private static bool Token(string s, string pattern)
        {
            return s != null && Regex.IsMatch(s, pattern, RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Bucket names must be 3 to 63 lowercase letters, digits, dots or hyphens, start and end
        /// with a letter or digit, hold no "..", and not parse as an IP address. The loop also
        /// rejects a label that begins or ends with '-', such as "ab-.cd".
        /// </summary>
        private static void Bucket(string value)
        {
            if (value == null || value.Length < 3 || value.Length > 63 ||
                !Token(value, @"\A[a-z0-9][a-z0-9.-]*[a-z0-9]\z") || value.Contains("..") ||
                IPAddress.TryParse(value, out IPAddress ignored))
                throw Invalid();
            foreach (string label in value.Split('.'))
                if (label.Length == 0 || label[0] == '-' || label[label.Length - 1] == '-')
                    throw Invalid();
        }
        /// <summary>
        /// The object key must start with "releases/", use only unreserved characters and '/', stay
        /// within 1024 characters and not end with '/'. The split then rejects keys such as
        /// "releases//a" and "releases/../a".
        /// </summary>
        private static void ObjectKey(string value)
        {
            if (value == null || value.Length > 1024 || !value.StartsWith("releases/", StringComparison.Ordinal) ||
                !Token(value, @"\A[A-Za-z0-9._~/-]+\z") || value.EndsWith("/", StringComparison.Ordinal))
                throw Invalid();
            foreach (string part in value.Split('/'))
                if (part.Length == 0 || part == "." || part == "..") throw Invalid();
        }
        /// <summary>
        /// Decodes strictly. Raw characters must be unreserved, so '+', '/' or '=' must arrive
        /// encoded. Each result must be printable ASCII other than '%', which rules out double
        /// encoding. "a%2Fb" gives "a/b" (2 &lt;&lt; 4 | 15 = 47), while "%25", "%0A" and a
        /// trailing "%4" all throw.
        /// </summary>
        private static string Decode(string value)
        {
            var decoded = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '%')
                {
                    if (i + 2 >= value.Length) throw Invalid();
                    int high = Hex(value[++i]), low = Hex(value[++i]);
                    if (high < 0 || low < 0) throw Invalid();
                    c = (char)((high << 4) | low);
                }
                else if (!IsUnreserved(c)) throw Invalid();
                if (c < 0x20 || c > 0x7E || c == '%') throw Invalid();
                decoded.Append(c);
            }
            return decoded.ToString();
        }
        private static bool IsUnreserved(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~';
        }
        private static int Hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }
        private static string Field(Dictionary<string, string> values, string name)
        {
            string value;
            if (!values.TryGetValue(name, out value) || String.IsNullOrEmpty(value)) throw Invalid();
            return value;
        }
        internal static string Validate(string original, string bucket, long expiresAt, long now)
        {
            Bucket(bucket);
            if (original == null || original.Length > 8192 ||
                !original.StartsWith("https://storage.yandexcloud.net/", StringComparison.Ordinal) ||
                original.IndexOf('#') >= 0 || original.IndexOf('\\') >= 0)
                throw Invalid();
            // Exactly one '?' is allowed, and it may not be the last character, so the query is
            // never empty.
            int question = original.IndexOf('?');
            if (question < 0 || question == original.Length - 1 || original.IndexOf('?', question + 1) >= 0)
                throw Invalid();
            string path = original.Substring(
                "https://storage.yandexcloud.net/".Length,
                question - "https://storage.yandexcloud.net/".Length);
            string pathPrefix = bucket + "/";
            if (!path.StartsWith(pathPrefix, StringComparison.Ordinal)) throw Invalid();
            ObjectKey(path.Substring(pathPrefix.Length));
            Uri uri;
            // Comparing AbsoluteUri with the input rejects any address that Uri would rewrite
            // while parsing, so the text checked by hand above is exactly what Uri represents.
            if (!Uri.TryCreate(original, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps || uri.Host != "storage.yandexcloud.net" ||
                uri.Port != 443 || !String.IsNullOrEmpty(uri.UserInfo) ||
                !String.IsNullOrEmpty(uri.Fragment) || uri.AbsoluteUri != original)
                throw Invalid();

            var known = new HashSet<string>(StringComparer.Ordinal)
            {
                "X-Amz-Algorithm", "X-Amz-Credential", "X-Amz-Date", "X-Amz-Expires",
                "X-Amz-Signature", "X-Amz-SignedHeaders", "X-Amz-Content-Sha256",
                "X-Amz-Security-Token", "response-content-disposition",
                "x-amz-checksum-mode", "x-id"
            };
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each parameter must be name=value with a single '=', a non-empty name from the known
            // set, and a name not seen before. A trailing '&' yields an empty parameter and fails.
            foreach (string parameter in original.Substring(question + 1).Split('&'))
            {
                int equals = parameter.IndexOf('=');
                if (equals <= 0 || equals != parameter.LastIndexOf('=')) throw Invalid();
                string name = parameter.Substring(0, equals);
                if (!known.Contains(name) || !names.Add(name)) throw Invalid();
                string value = Decode(parameter.Substring(equals + 1));
                if (value.Length == 0 || value.Length > 4096) throw Invalid();
                values.Add(name, value);
            }
            if (Field(values, "X-Amz-Algorithm") != "AWS4-HMAC-SHA256" ||
                Field(values, "X-Amz-SignedHeaders") != "host" ||
                !Token(Field(values, "X-Amz-Signature"), @"\A[0-9a-f]{64}\z")) throw Invalid();
            string date = Field(values, "X-Amz-Date"), expires = Field(values, "X-Amz-Expires");
            int expiresSeconds;
            // X-Amz-Expires must be 1 to 300 and written without a leading zero, so "060" fails
            // the pattern even though int.TryParse would accept it. The date is read as UTC.
            if (!Token(date, @"\A[0-9]{8}T[0-9]{6}Z\z") ||
                !DateTimeOffset.TryParseExact(date, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset issuedAt) ||
                !Token(expires, @"\A[1-9][0-9]{0,2}\z") ||
                !int.TryParse(expires, NumberStyles.None, CultureInfo.InvariantCulture, out expiresSeconds) ||
                expiresSeconds > 300) throw Invalid();
            string credential = Field(values, "X-Amz-Credential");
            // The decoded credential needs five '/'-separated parts: a key id of 1 to 128
            // characters, the same eight-digit day as X-Amz-Date, then the fixed region, service
            // and terminator.
            string[] scope = credential.Split('/');
            if (scope.Length != 5 || !Token(scope[0], @"\A[A-Za-z0-9_-]{1,128}\z") ||
                scope[1] != date.Substring(0, 8) || scope[2] != "ru-central1" ||
                scope[3] != "s3" || scope[4] != "aws4_request") throw Invalid();
            // Optional parameters may be absent, but when present each must hold its one accepted
            // value.
            if ((values.TryGetValue("X-Amz-Content-Sha256", out string payload) &&
                    payload != "UNSIGNED-PAYLOAD") ||
                (values.TryGetValue("response-content-disposition", out string disposition) &&
                    disposition != "attachment") ||
                (values.TryGetValue("x-amz-checksum-mode", out string checksum) &&
                    checksum != "ENABLED") ||
                (values.TryGetValue("x-id", out string operation) &&
                    operation != "GetObject") ||
                (values.TryGetValue("X-Amz-Security-Token", out string token) &&
                    !Token(token, @"\A[A-Za-z0-9_+\-/=]{1,4096}\z"))) throw Invalid();
            long expected;
            // X-Amz-Date at Unix second 1000 with X-Amz-Expires 300 gives 1300, so expiresAt must
            // be exactly 1300 and now must be below it. checked makes an overflow throw
            // OverflowException rather than wrap.
            checked { expected = issuedAt.ToUnixTimeSeconds() + expiresSeconds; }
            if (expiresAt != expected || expiresAt <= now) throw Invalid();
            return original;
        }
    }
}
