/*
 * Turns server-supplied download hints into a map from SHA-256 to a checked HTTPS link for a file
 * listed in the manifest. Read walks the rows and keeps the URL and expiry of each row that passes
 * every check. It drops a row that fails any check, and drops all rows whose SHA appears more than
 * once. With free set, the host is taken from the URL and must pass IsFreeHost; otherwise it is
 * fixed to Host. AccessGrant and SayaCopyDelivery look links up by SHA and recheck with Matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalleZa.Installer.Core
{
    /// Temporary object-store target for one exact release file.
    internal sealed class GraphicsCdnFile
    {
        internal const string Capability = "cdn-files-v2", LegacyCapability = "cdn-files-v1", MirrorsCapability = "cdn-mirrors-v1", Product = "desert-stalker-dlss5-subscription";

        /// Primary technical host.
        internal const string Host = "talleza-ds-gfx.b-cdn.net";
        /// Independent free object-store target.
        internal const string FreeHost = "dl.talleza.com";
        internal const int MaxLinks = 4096;
        private static readonly string[] FreeTechnicalSuffixes = { ".gcorecdn.com", ".gcdn.co" };
        internal readonly Uri Url;
        internal readonly long Expires;
        private readonly string sha;
        private readonly long size;
        private GraphicsCdnFile(ManifestFile file, Uri url, long expires) { sha = file.Sha256; size = file.Size; Url = url; Expires = expires; }

        internal bool Matches(ManifestFile file) { return file.Sha256 == sha && file.Size == size; }
        /// <summary>
        /// Accepts FreeHost exactly, or one label followed by one of the FreeTechnicalSuffixes. The
        /// label must be 1–63 lowercase letters, digits or hyphens and must not start or end with a
        /// hyphen. A dotted prefix such as "a.b" before a suffix fails because '.' is not allowed.
        /// </summary>
        internal static bool IsFreeHost(string host) {
            if (host == FreeHost) return true;
            if (host == null) return false;
            string suffix = FreeTechnicalSuffixes.FirstOrDefault(x => host.EndsWith(x, StringComparison.Ordinal));
            if (suffix == null) return false;
            string label = host.Substring(0, host.Length - suffix.Length);
            return label.Length >= 1 && label.Length <= 63 && label[0] != '-' && label[label.Length - 1] != '-' &&
                label.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-');
        }
        private static string FreeHostOf(string raw) {
            if (!raw.StartsWith("https://", StringComparison.Ordinal)) return null;
            int end = raw.IndexOf('/', 8);
            string host = end < 0 ? null : raw.Substring(8, end - 8);
            return IsFreeHost(host) ? host : null;
        }
        /// Unknown, duplicated or malformed rows are skipped. Exact SHA, size, expiry and HTTPS host/path are required before an item may be selected.
        internal static Dictionary<string, GraphicsCdnFile> Read(J hints, Manifest manifest) {
            return Read(hints, manifest, false);
        }
        internal static Dictionary<string, GraphicsCdnFile> Read(J hints, Manifest manifest, bool free) {
            return Read(hints, manifest.Files, free);
        }
        internal static Dictionary<string, GraphicsCdnFile> Read(J hints, IReadOnlyList<ManifestFile> files, bool free) {
            var result = new Dictionary<string, GraphicsCdnFile>(StringComparer.Ordinal);
            if (hints.IsNull) return result;
            // Taking one more item than MaxLinks detects an oversized list without enumerating all
            // of it. An oversized list yields an empty map rather than a partial one.
            var raw = hints.Items.Take(MaxLinks + 1).ToList();
            if (raw.Count > MaxLinks) return result;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in raw)
            {
                string sha = row["sha256"].Str("");
                if (!Manifest.IsSha256(sha)) continue;
                // A repeated SHA makes the selected host/expiry set ambiguous. Remove any earlier candidate and skip the duplicate.
                if (!seen.Add(sha)) { result.Remove(sha); continue; }
                // The size is compared as exact decimal text, so "0100" or "100.0" for a 100-byte
                // file finds no file and the row is skipped.
                ManifestFile file = files.FirstOrDefault(f => f.Sha256 == sha && f.Size > 0 && f.Size.ToString(CultureInfo.InvariantCulture) == row["size"].Str(""));
                if (file == null) continue;
                // NumberStyles.None rejects signs and whitespace, and the round-trip comparison
                // rejects leading zeros. This keeps rawExpiry in a form that can be matched
                // literally against the query below.
                string rawExpiry = row["expires"].Str(""); long expiry; if (!long.TryParse(rawExpiry, NumberStyles.None, CultureInfo.InvariantCulture, out expiry) || expiry <= 0 || expiry.ToString(CultureInfo.InvariantCulture) != rawExpiry) continue;
                // Free links must carry an md5= component and primary links a token= component.
                string rawUrl = row["url"].Str(""), host = free ? FreeHostOf(rawUrl) : Host; string secretParameter = free ? "md5=" : "token=";
                // This raw-text check pins scheme, host and /objects/<sha> before any parsing and
                // requires '?' right after, so a query always exists. Spaces, control characters,
                // non-ASCII characters, backslashes and fragments are rejected.
                if (host == null || rawUrl.Length > 2048 || !rawUrl.StartsWith("https://" + host + "/objects/" + sha + "?", StringComparison.Ordinal) || rawUrl.Any(c => c <= 32 || c >= 127 || c == '\\' || c == '#')) continue;
                // Re-checks the same facts on the parsed Uri, so no parser normalisation can move
                // the request to another host, port, user or path.
                Uri direct; if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out direct) || direct.Scheme != Uri.UriSchemeHttps || direct.IdnHost != host || !direct.IsDefaultPort || direct.UserInfo.Length != 0 || direct.AbsolutePath != "/objects/" + sha) continue;
				// Substring(1) drops the leading '?', which the prefix check guarantees.
				string[] parameters = direct.Query.Substring(1).Split('&');
				// Exactly one non-empty signature component and one matching expiry component are required.
				if (parameters.Count(p => p.StartsWith(secretParameter, StringComparison.Ordinal)) != 1 ||
					!parameters.Any(p => p.StartsWith(secretParameter, StringComparison.Ordinal) && p.Length > secretParameter.Length) ||
					parameters.Count(p => p.StartsWith("expires=", StringComparison.Ordinal)) != 1 ||
                	!parameters.Contains("expires=" + rawExpiry, StringComparer.Ordinal)) continue;
                // Add cannot throw, because a SHA reaches this line only when seen had not held it
                // before.
                result.Add(sha, new GraphicsCdnFile(file, direct, expiry));
            }
            return result;
        }
    }
}
