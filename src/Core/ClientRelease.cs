/*
 * Parses and checks a signed description of a client update, and tells whether that update is
 * mandatory. Parse passes the raw bytes and their signature to the caller's verify callback before
 * anything is decoded. Only then is the JSON read and its format, version numbers, hash, size and
 * download path checked.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TalleZa.Installer.Core
{
    public sealed class ClientRelease
    {
        public const string Kind = "talleza-client-release";
        private const long MaxSize = 64L << 20;
        /// <summary>
        /// Allows exactly three dot-separated parts of one to four digits each, so a parsed Version
        /// always has three components.
        /// </summary>
        private static readonly Regex VersionText = new Regex(@"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z", RegexOptions.CultureInvariant);
        private static readonly Regex FileText = new Regex(@"\A/downloads/[A-Za-z0-9_-]+(?:/[A-Za-z0-9_-]+)*/DorsaVex-[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\.exe\z", RegexOptions.CultureInvariant);
        public Version Version, MinVersion;
        public string Sha256, FilePath;
        public long Size;

        /// <summary>
        /// An update is mandatory only when the running version is below MinVersion; for example,
        /// current 1.2.0 against minimum 1.3.0 returns true.
        /// </summary>
        public bool Mandatory(Version current) { return current < MinVersion; }

        public static ClientRelease Parse(byte[] raw, string signature, Func<byte[], string, bool> verify)
        {
            // Rejects empty input or input over 64 KiB, and checks the signature on the raw bytes,
            // so unsigned text never reaches the JSON parser.
            if (raw == null || raw.Length == 0 || raw.Length > 65536 || !verify(raw, signature)) throw new InvalidDataException("Подпись обновления не сошлась.");
            var j = J.Parse(Encoding.UTF8.GetString(raw));
            if (j["formatVersion"].Long(0) != 1 || j["kind"].Str("") != Kind) throw new InvalidDataException("Неизвестный формат обновления.");
            // A missing minVersion becomes 0.0.0, which no parsed version is below, so such a
            // release is never mandatory.
            var r = new ClientRelease { Version = ParseVersion(j["version"].Str("")), MinVersion = ParseVersion(j["minVersion"].Str("0.0.0")), Sha256 = j["sha256"].Str(""), FilePath = j["file"].Str(""), Size = j["size"].Long(0) };
            // The file name must carry the same version, so version 1.2.3 requires a path ending
            // in "/DorsaVex-1.2.3.exe". Files are limited to 64 MiB.
            if (!Manifest.IsSha256(r.Sha256) || r.Size <= 0 || r.Size > MaxSize || !FileText.IsMatch(r.FilePath)
                || !r.FilePath.EndsWith("/DorsaVex-" + r.Version + ".exe", StringComparison.Ordinal)
                || r.MinVersion > r.Version) throw new InvalidDataException("В описании обновления неверные данные.");
            return r;
        }

        private static Version ParseVersion(string text)
        {
            if (!VersionText.IsMatch(text ?? "")) throw new InvalidDataException("Неверный номер версии.");
            return new Version(text);
        }
    }
}
