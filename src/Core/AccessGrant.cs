/*
 * Holds what a started install received: the signed manifest and its bytes, the grant, an optional
 * paid copy and the per-file download links. It also picks the primary or free link for a manifest
 * file.
 */
using System.Collections.Generic;

namespace TalleZa.Installer.Core
{
    /// Result of a successful install start.
    public sealed class AccessGrant
    {
        public Manifest Manifest; public byte[] ManifestBytes; public string ManifestSignature, Grant, FileBase;
        public PaidCopy Copy;
        internal SayaCopyDelivery BunnyCopy;
        internal Dictionary<string, GraphicsCdnFile> CdnFiles;
        internal Dictionary<string, GraphicsCdnFile> FreeCdnFiles;
        /// <summary>
        /// If a SayaCopyDelivery is present, it alone decides. Otherwise a CdnFiles link is
        /// returned only when there is no paid copy and the link's SHA and size match the file.
        /// </summary>
        internal GraphicsCdnFile CdnFor(ManifestFile file) {
            if (BunnyCopy != null) return BunnyCopy.For(file);
            GraphicsCdnFile link;
            return Copy == null && CdnFiles != null && CdnFiles.TryGetValue(file.Sha256, out link) && link.Matches(file) ? link : null;
        }
        /// <summary>
        /// A free link is offered only alongside a primary CdnFiles link, never when BunnyCopy is
        /// set, and it must also match SHA and size.
        /// </summary>
        internal GraphicsCdnFile FreeCdnFor(ManifestFile file) { GraphicsCdnFile link; return BunnyCopy == null && CdnFor(file) != null && FreeCdnFiles != null && FreeCdnFiles.TryGetValue(file.Sha256, out link) && link.Matches(file) ? link : null; }
        internal MirrorPolicy FreePolicy = MirrorPolicy.Default;
    }
}
