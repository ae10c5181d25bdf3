using System;
using System.Collections.Generic;

namespace TalleZa.Installer.Core
{
    // Everything the installer records about one game on disk.
    public sealed class InstalledFile
    {
        /// Exact target-relative path.
        public string Path        { get; set; }
        /// Manifest SHA-256 of the installed content.
        public string Sha256      { get; set; }
        public long   Size        { get; set; }
        /// True when the install had to move an existing file aside first.
        public bool   HadBackup   { get; set; }
        public bool   PreserveOnRemove { get; set; }
    }

    public sealed class InstallRecord
    {
        public string       Slug        { get; set; }
        public string       Title       { get; set; }
        public string       Version     { get; set; }
        public string       GameDir     { get; set; }
        public string       InstalledAt { get; set; }   // ISO-8601 UTC
        /// <summary>
        /// Files, PreviousCopies and CreatedDirs start as empty lists, not null.
        /// </summary>
        public List<InstalledFile> Files { get; set; } = new List<InstalledFile>();
        /// Whole-manifest fingerprint of the signed manifest used for the installation.
        public string StandaloneManifestSha256 { get; set; }
        /// Paid copy receipt; null for public releases.
        public PaidCopyReceipt Copy { get; set; }
        // Earlier paid-copy receipts.
        public List<PaidCopyReceipt> PreviousCopies { get; set; } = new List<PaidCopyReceipt>();

        // Directories created during the install.
        public List<string> CreatedDirs { get; set; } = new List<string>();
    }
}
