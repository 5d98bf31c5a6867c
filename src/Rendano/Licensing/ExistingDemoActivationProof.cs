/*
 * Signs a demo activation challenge using an identity file that already exists. The constructor
 * requires a rooted path and normalizes it. Sign accepts the context only if it is a JSON array of
 * exactly six strings with the expected tag, a version-4 UUID, and values equal to the passed
 * challenge arguments. Re-serializing the array must also reproduce the context exactly. The UUID
 * and arguments then go to DemoDiscountIdentity.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Rendano.Licensing {
    public sealed class DemoIdentityUnavailableException : Exception {
        public DemoIdentityUnavailableException() : base("DEMO identity is unavailable") {
        }
    }

    public sealed class ExistingDemoActivationProof : IDemoActivationProof {
        /// <summary>
        /// A lowercase version-4 UUID whose variant digit is 8, 9, a or b; \A and \z anchor the
        /// whole string, so a trailing newline also fails.
        /// </summary>
        private static readonly Regex Uuid = new Regex("\\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z", RegexOptions.CultureInvariant);
        private readonly string identityPath;

        public ExistingDemoActivationProof(string existingIdentityPath) {
            if (string.IsNullOrEmpty(existingIdentityPath) || !Path.IsPathRooted(existingIdentityPath))
                throw new ArgumentException("Absolute existing identity path required");
            identityPath = Path.GetFullPath(existingIdentityPath);
        }

        public string Sign(string context, string challengeId, string deviceId, string hardware, string challenge) {
            if (string.IsNullOrEmpty(context) || context.Length > 1024) throw new FormatException("Invalid demo challenge");
            // The JSON length cap matches the 1024-character check above, and the recursion limit
            // rejects deeply nested input.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024, RecursionLimit = 3 };
            object[] parts = serializer.Deserialize<object[]>(context);
            if (parts == null || parts.Length != 6
                || !(parts[0] is string) || !(parts[1] is string) || !(parts[2] is string)
                || !(parts[3] is string) || !(parts[4] is string) || !(parts[5] is string)
                || (string)parts[0] != "rendano-discount-activation-v2"
                || !Uuid.IsMatch((string)parts[1])
                || (string)parts[2] != challengeId
                || (string)parts[3] != deviceId
                || (string)parts[4] != hardware
                || (string)parts[5] != challenge
                || serializer.Serialize(parts) != context)
                throw new FormatException("Invalid demo challenge context");
            try {
                return new DesktopFir.DemoDiscountIdentity(identityPath).SignActivationExisting((string)parts[1], challengeId, deviceId, hardware, challenge);
            } catch (Exception ex) {
                // Except for out-of-memory and thread abort, every failure becomes the same
                // exception, with no inner exception attached.
                if (ex is OutOfMemoryException || ex is ThreadAbortException) throw;
                throw new DemoIdentityUnavailableException();
            }
        }
    }
}
