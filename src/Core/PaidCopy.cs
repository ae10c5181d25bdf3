using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TalleZa.Installer.Core
{
    /// <summary>A paid, marked copy: its own signed manifest beside the release's.</summary>
    public sealed class PaidCopy
    {
        public string Mark;
        public long IndependentBits;
        public List<ManifestFile> Files = new List<ManifestFile>();
        /// <summary>The copy's signed manifest and signature, base64, kept for the install's receipt.</summary>
        public string Manifest, Signature;

        /// <summary>The footer that the copy's files carry: SHA-256 of the mark.</summary>
        public static byte[] Footer(string mark)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(mark ?? ""));
        }
    }
}
