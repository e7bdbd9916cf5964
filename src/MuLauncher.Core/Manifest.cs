/*
 * Describes the signed update manifest and turns its downloaded bytes into a Manifest only after
 * the RSA signature checks out. Failures become a ManifestException whose Reason tells a bad
 * signature from unreadable JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MuLauncher.Core
{
    public class ManifestFile
    {
        public string Path, Sha256;
        public long Size;
        public bool Protected;
    }

    public class BlacklistEntry
    {
        public string Name;
        public bool Block;
    }

    /// <summary>manifest.json at PatchUrl, signed by manifest.json.sig (base64 RSA/SHA-256) against PatchKey.</summary>
    public class Manifest
    {
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<ManifestFile> Verify = new List<ManifestFile>();
        public List<BlacklistEntry> Blacklist = new List<BlacklistEntry>();
        public string LauncherVersion, LauncherUrl, LauncherSha256;
        /// <summary>
        /// Nullable, so an absent key stays null instead of reading as false or 0.
        /// </summary>
        public bool? ForceAntiCheat, ForceVerifyBeforeLaunch, ForceWatch, ForceMemoryScan;
        public int? ForceWatchInterval, ForceStrikesToBan;
        public string ForceWatchAction, ForceReportUrl, ForceAliveUrl;

        /// <summary>
        /// Web defaults match camelCase JSON names case-insensitively; IncludeFields is needed
        /// because these classes use public fields, which System.Text.Json skips otherwise.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true };

        public static Manifest Parse(byte[] body, string signature, string publicKey)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                    // The signature covers the raw bytes, so it is checked before any parsing, and
                    // any changed byte fails it.
                    if (!rsa.VerifyData(body, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new ManifestException(ManifestFailure.Signature, "the manifest's signature does not match");
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                // Reached for bad base64 or an unreadable key; the mismatch thrown above is
                // neither type, so it passes through unchanged.
                throw new ManifestException(ManifestFailure.Signature, "the manifest's signature could not be checked: " + e.Message);
            }
            try
            {
                // A body of JSON null deserializes to null and is reported as a Parse failure too.
                return JsonSerializer.Deserialize<Manifest>(body, Json) ?? throw new JsonException("empty manifest");
            }
            catch (JsonException e)
            {
                throw new ManifestException(ManifestFailure.Parse, "the manifest could not be read: " + e.Message);
            }
        }
    }

    public enum ManifestFailure
    {
        Download,
        Signature,
        Parse
    }

    public class ManifestException : Exception
    {
        public readonly ManifestFailure Reason;

        public ManifestException(ManifestFailure reason, string message) : base(message)
        {
            Reason = reason;
        }
    }
}
