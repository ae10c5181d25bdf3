using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TalleZa.Installer.Core
{
    /// <summary>Finds the copies of a game on this PC.</summary>
    public static class GameLocator
    {
        /// <summary>The folders on this PC's fixed drives and Steam libraries that pass LooksLikeGame for the product.</summary>
        public static Task<List<string>> Find(Product product, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                var steam = new List<string>();
                foreach (var key in new[] { new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath" },
                    new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath" } })
                {
                    // A registry that cannot be read counts as no Steam; under Mono the value is null.
                    try { if (Registry.GetValue(key[0], key[1], null) is string s && s != "") steam.Add(s); }
                    catch (Exception ex) when (ex is System.Security.SecurityException || ex is IOException || ex is UnauthorizedAccessException) { }
                }
                var roots = new List<string>();
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                {
                    var r = drive.RootDirectory.FullName;
                    roots.Add(r);
                    roots.AddRange(new[] { "Games", "GOG Games", "Program Files", "Program Files (x86)", Path.Combine("SteamLibrary", "steamapps", "common") }
                        .Select(x => Path.Combine(r, x)));
                }
                return Search(product, steam, roots, ct);
            }, ct);
        }

        /// <summary>
        /// Steam's copy (appmanifest_&lt;SteamAppId&gt;.acf in each library of the given Steam folders)
        /// first, then the product's folder hints under each root; each folder once.
        /// </summary>
        internal static List<string> Search(Product product, IEnumerable<string> steamDirs, IEnumerable<string> roots, CancellationToken ct)
        {
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> consider = dir =>
            {
                ct.ThrowIfCancellationRequested();
                string full;
                try { full = InstallEngine.PlainLocalPath(dir); }
                catch (Exception ex) when (ex is InstallException || ex is ArgumentException || ex is NotSupportedException || ex is IOException) { return; }
                if (seen.Add(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) && InstallEngine.LooksLikeGame(full, product, out _))
                    found.Add(full);
            };
            if (product.SteamAppId > 0)
                foreach (var steam in steamDirs)
                    foreach (var library in new[] { steam }.Concat(VdfValues(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "path")))
                    {
                        var apps = Path.Combine(library, "steamapps");
                        foreach (var installDir in VdfValues(Path.Combine(apps, "appmanifest_" + product.SteamAppId + ".acf"), "installdir"))
                            if (InstallEngine.IsSafeRelative(installDir)) consider(Path.Combine(apps, "common", installDir));
                    }
            foreach (var root in roots)
                foreach (var hint in product.FolderHints)
                    consider(Path.Combine(root, hint));
            return found;
        }

        /// <summary>The values of "key" "value" lines in a Steam .vdf/.acf file; none when it cannot be read.</summary>
        private static List<string> VdfValues(string file, string key)
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) { return new List<string>(); }
            // Steam writes a backslash as \\ and a quote as \".
            return Regex.Matches(text, "(?im)^\\s*\"" + key + "\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>()
                .Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1")).ToList();
        }

        /// <summary>
        /// The version the game in dir reports from its own files, or null. Only the slug is known,
        /// so for other games the main .exe is the one beside its "&lt;name&gt;_Data" folder, or the only .exe.
        /// </summary>
        public static string ReportedVersion(string dir, string slug)
        {
            if (slug == SayaPatch.Slug || slug == SayaPatch.Slug + "-subscription")
                return SayaPatch.SupportedGame(dir) ? SayaPatch.GameVersion : null;
            var root = InstallEngine.PlainLocalPath(dir);
            string exe;
            if (FreakCircusPatch.IsEdition(slug)) exe = Path.Combine(root, "TheFreakCircus.exe");
            else
            {
                var exes = Directory.GetFiles(root, "*.exe");
                exe = exes.FirstOrDefault(e => Directory.Exists(Path.ChangeExtension(e, null) + "_Data")) ?? (exes.Length == 1 ? exes[0] : null);
            }
            if (exe == null || !File.Exists(exe)) return null;
            var info = FileVersionInfo.GetVersionInfo(exe);
            var version = (info.ProductVersion ?? "").Trim();
            if (version == "") version = (info.FileVersion ?? "").Trim();
            return version == "" ? null : version;
        }

        /// <summary>Whether the slug is one of Projekt Passion's: its seasons and their -dlss5 and -subscription forms.</summary>
        public static bool IsPassion(string slug)
        {
            return slug != null && slug.StartsWith("projekt-passion-", StringComparison.Ordinal);
        }
    }
}
