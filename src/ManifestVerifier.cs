using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Zalroren.Downloader
{
    public static class ManifestVerifier
    {
        private sealed class SignedManifest
        {
            public string manifest { get; set; }
            public string signature { get; set; }
        }
        /// <summary>
        /// Checks the service's signed /manifest reply and returns the validated release. The
        /// signature is RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the manifest string.
        /// </summary>
        public static ReleaseManifest Verify(string text, string publicKeyXml)
        {
            // Room for the 32 MiB reply that BackendClient accepts.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 12 };
            SignedManifest signed; byte[] signature;
            try { signed = serializer.Deserialize<SignedManifest>(text); signature = Convert.FromBase64String(signed.signature); }
            catch (Exception) { throw new InvalidDataException("发布清单格式无效。"); }
            if (signed.manifest == null) throw new InvalidDataException("发布清单格式无效。");
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed.manifest), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("发布清单签名无效。");
            }
            ReleaseManifest manifest;
            try { manifest = serializer.Deserialize<ReleaseManifest>(signed.manifest); }
            catch (Exception) { throw new InvalidDataException("发布清单格式无效。"); }
            ValidateManifest(manifest);
            return manifest;
        }
        /// <summary>
        /// Applies the engine's manifest rules. A package must name a valid file whose hash is
        /// lowercase hex, because ArchiveInstaller compares hashes ordinally, and a valid root.
        /// </summary>
        public static void ValidateManifest(ReleaseManifest manifest)
        {
            DownloadEngine.Freeze(manifest);
            var package = manifest.package;
            if (package == null) return;
            var f = package.file;
            if (f == null || !DownloadEngine.Relative(f.name) || f.size < 0 || f.sha256 == null || !Regex.IsMatch(f.sha256, @"\A[0-9a-f]{64}\z") || !DownloadEngine.Relative(package.root)) throw new DownloadEngineException("invalid_manifest");
        }
        public static void ValidateRelativePath(string path)
        {
            if (!DownloadEngine.Relative(path)) throw new InvalidDataException("Invalid archive path.");
        }
        /// <summary>
        /// Directories follow the same rules as file paths.
        /// </summary>
        public static void ValidateDirectoryPath(string path)
        {
            ValidateRelativePath(path);
        }
    }
}
