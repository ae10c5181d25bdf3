using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TalleZa.Installer.Core
{
    /// <summary>
    /// This PC's licences for the packs that need one, one file per product: Dir\&lt;slug&gt;.json,
    /// plain JSON {slug, id, license, expires (ISO-8601 UTC), state} that the game helper reads.
    /// Only what the server answers is written; nothing here makes a licence.
    /// </summary>
    public static class GameLicense
    {
        /// <summary>--licenses replaces it.</summary>
        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleZa", "Licenses");

        /// <summary>A licence that ends within 3 days is renewed ahead of time.</summary>
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromDays(3);

        /// <summary>Denied and expired come from the file's state; otherwise a token past its expiry is Expired.</summary>
        public static LicenseState State(string slug) { return StateOf(Read(slug)); }

        /// <summary>True for a licence that is missing, denied, expired or ends within RefreshMargin.</summary>
        public static bool NeedsRefresh(string slug)
        {
            var j = Read(slug);
            return StateOf(j) != LicenseState.Active || Expiry(j["expires"].Str("")).Value < DateTime.UtcNow + RefreshMargin;
        }

        public static void Delete(string slug)
        {
            var file = FileOf(slug);
            if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>The stored licence id, or null.</summary>
        internal static string Id(string slug)
        {
            var id = Read(slug)["id"].Str("");
            return id == "" ? null : id;
        }

        /// <summary>
        /// SHA-256 (hex) of Windows' MachineGuid; where it can't be read, of the machine name and
        /// the user's name.
        /// </summary>
        public static string MachineHash()
        {
            string identity = null;
            try
            {
                // The 64-bit view: a 32-bit process would otherwise read WOW6432Node, which has no MachineGuid.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    identity = key?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is SecurityException || ex is IOException || ex is UnauthorizedAccessException) { }
            if (string.IsNullOrEmpty(identity)) identity = Environment.MachineName + "\\" + Environment.UserName;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Writes the server's licence answer as this PC's active licence.</summary>
        internal static void Save(string slug, string id, string license, DateTime expires)
        {
            Write(slug, id, license, expires.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), "active");
        }

        /// <summary>
        /// Records the state the server gave. Active only confirms a licence already held (without
        /// one the slug stays None); Denied also drops the token, so the game loses access as the
        /// server said.
        /// </summary>
        internal static void Record(string slug, LicenseState state)
        {
            var j = Read(slug);
            string id = j["id"].Str(""), license = j["license"].Str(""), expires = j["expires"].Str("");
            if (state == LicenseState.Active && license == "")
            {
                Delete(slug);
                return;
            }
            if (state == LicenseState.Denied) license = "";
            Write(slug, id, license, expires, state.ToString().ToLowerInvariant());
        }

        /// <summary>ISO-8601 time as UTC, or null.</summary>
        internal static DateTime? Expiry(string iso)
        {
            return DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
                ? t : (DateTime?)null;
        }

        private static LicenseState StateOf(J j)
        {
            var state = j["state"].Str("");
            if (state == "denied") return LicenseState.Denied;
            if (state == "expired") return LicenseState.Expired;
            if (j["license"].Str("") == "") return LicenseState.None;
            var expires = Expiry(j["expires"].Str(""));
            return expires == null || expires.Value <= DateTime.UtcNow ? LicenseState.Expired : LicenseState.Active;
        }

        /// <summary>The slug names the file: only a catalog slug ([a-z0-9-]) is accepted.</summary>
        private static string FileOf(string slug)
        {
            if (string.IsNullOrEmpty(slug) || !slug.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-'))
                throw new ArgumentException("Недопустимое имя пакета: " + slug);
            return Path.Combine(Dir, slug + ".json");
        }

        /// <summary>A missing or unreadable file reads as an empty node (None).</summary>
        private static J Read(string slug)
        {
            string text;
            try { text = File.ReadAllText(FileOf(slug)); }
            catch (FileNotFoundException) { return J.Parse("{}"); }
            catch (DirectoryNotFoundException) { return J.Parse("{}"); }
            try { return J.Parse(text); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { return J.Parse("{}"); }
        }

        private static void Write(string slug, string id, string license, string expires, string state)
        {
            var file = FileOf(slug);
            Directory.CreateDirectory(Dir);
            var text = J.Write(new Dictionary<string, object>
            {
                ["slug"] = slug, ["id"] = id == "" ? null : id, ["license"] = license == "" ? null : license,
                ["expires"] = expires == "" ? null : expires, ["state"] = state
            });
            // A whole file replaces the old one, so the game helper never reads half of it.
            var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, text);
                if (File.Exists(file)) File.Replace(tmp, file, null);
                else File.Move(tmp, file);
            }
            finally
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
