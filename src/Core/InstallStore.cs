using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace TalleZa.Installer.Core {
    // ------------------------------------------------------------------------
    // InstallStore — installs.json
    // ------------------------------------------------------------------------
    public sealed class InstallStore {
        static string FilePath { get { return Path.Combine(AppPaths.Ensure(), "installs.json"); } }
        public List<InstallRecord> Records = new List<InstallRecord>();
        public static InstallStore Load() {
            var s = new InstallStore();
            if (!File.Exists(FilePath)) {
                return s; // no installs.json yet — a clean first run
            }
            try {
                // A null result counts as an empty list; any read or parse failure leaves the
                // initial empty list.
                s.Records = J.Read<List<InstallRecord>>(File.ReadAllText(FilePath)) ?? new List<InstallRecord>();
            } catch {
                // A torn or corrupt file. Keep a copy of the damaged file for inspection and start
                // from an empty store in memory.
                try {
                    // Overwrite is allowed, so two failures in the same second keep only the later
                    // copy. The damaged file stays in place until the next save replaces it.
                    File.Copy(FilePath, FilePath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                } catch {
                }
            }
            foreach (var r in s.Records) {
                // Only loaded records pass through here; records handed to Commit are not
                // normalized.
                Normalize(r);
            }
            return s;
        }
        public static void Normalize(InstallRecord r) {
            if (r.Files == null) {
                r.Files = new List<InstalledFile>();
            }
            if (r.CreatedDirs == null) {
                r.CreatedDirs = new List<string>();
            }
            if (r.PreviousCopies == null) {
                r.PreviousCopies = new List<PaidCopyReceipt>();
            }
        }
        // Writes the given record list to installs.json.
        void SaveRecords(List<InstallRecord> records) {
            string p = FilePath;
            // Write a uniquely named temp file and RENAME it over installs.json, so the file is never
            // left half written.
            string tmp = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(tmp, J.Write(records));
                if (File.Exists(p)) {
                    // File.Replace needs an existing destination, hence the Move branch on the
                    // first save.
                    File.Replace(tmp, p, null);
                } else {
                    File.Move(tmp, p);
                }
            } finally {
                try {
                    if (File.Exists(tmp)) File.Delete(tmp); // a failed Replace/Move leaves this behind
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
        }
        /// <summary>Flushes the whole working copy. Prefer Commit() when one record changed.</summary>
        public void Save() {
            SaveRecords(Records);
        }
        /// <summary>
        /// Applies ONE record change (replace `previous`, add `record`) to a copy of the working
        /// list, writes that copy and only then makes it the working list.
        /// </summary>
        internal void Commit(InstallRecord previous, InstallRecord record) {
            var latest = new List<InstallRecord>(Records);
            if (previous != null) {
                // Remove drops only the first equal entry and does nothing when previous is
                // absent; the new record is still added.
                latest.Remove(previous);
            }
            if (record != null) {
                latest.Add(record);
            }
            SaveRecords(latest);
            // Assigned only after SaveRecords returns, so a failed write throws with the working
            // list unchanged and still matching the file on disk.
            Records = latest;
        }
        public InstallRecord Find(string slug) {
            // Exact, case-sensitive match; returns the first record with that slug, or null.
            return Records.FirstOrDefault(r => r.Slug == slug);
        }
    }
}
