/*
 * Handles a voice-over patch that ships inside the installer as embedded resources: a catalog
 * entry, a file manifest and its signature. SupportedGame checks that a game folder holds the
 * exact supported build. LocalManifest verifies and validates the embedded manifest. Stage then
 * reads the user's chosen ZIP or patch folder through Source, checks every file against that
 * manifest by size and SHA-256, and writes the files named in the needed set into staging as
 * "<sha256>.part". Source checks the whole layout in its constructor, so CheckSource can fail fast
 * by building and disposing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace TalleZa.Installer.Core
{
    // Обязательный комплект озвучки здесь зашит частью установщика.
    internal static class SayaPatch
    {
        /// <summary>
        /// Validate checks GameVersion against the manifest, and LocalManifest checks Version the
        /// same way.
        /// </summary>
        internal const string Slug = "the-song-of-saya", Version = "1.0", GameVersion = "1.0.1";
        internal const string Cover = "/assets/releases/the-song-of-saya/saya-stage-v1.jpg";
        internal const string GogId = "1541066319";
        /// <summary>
        /// These paths must stay in ordinal sorted order, because Validate compares the sorted
        /// manifest paths to this array with SequenceEqual.
        /// </summary>
        private static readonly string[] Expected = { "patch/ru_saya_script.npk", "patch/ru_saya_ui.npk", "patch/ru_saya_voice.npk" };
        private const string OriginalScript = "8744f597f12379d3b9bf45d85f0fbe1f390a1fb87bdf133b2a4892ff3014c2a6";
        private const string OriginalExeMd5 = "025f59173f877e59c0637377b89349a8";

        /// <summary>
        /// The cheap checks run first: both files must exist with exact lengths, and the two other
        /// archives must be present. Only then is script.npk hashed with SHA-256 and the executable
        /// with MD5. Any mismatch returns false instead of throwing.
        /// </summary>
        internal static bool SupportedGame(string dir)
        {
            var script = new FileInfo(InstallEngine.PlainLocalPath(Path.Combine(dir, "script.npk")));
            var exe = new FileInfo(InstallEngine.PlainLocalPath(Path.Combine(dir, "Saya_en.exe")));
            if (!script.Exists || script.Length != 911040 || !exe.Exists || exe.Length != 2380288) return false;
            if (!File.Exists(InstallEngine.PlainLocalPath(Path.Combine(dir, "voice.npk"))) || !File.Exists(InstallEngine.PlainLocalPath(Path.Combine(dir, "system.npk")))) return false;
            if (InstallEngine.HashFile(script.FullName, CancellationToken.None) != OriginalScript) return false;
            using (var file = exe.OpenRead()) using (var md5 = MD5.Create()) return Hex(md5.ComputeHash(file)) == OriginalExeMd5;
        }

        /// <summary>
        /// Resource names carry the "TalleZa.Saya." prefix; a missing resource throws
        /// InstallException rather than returning null.
        /// </summary>
        internal static Stream Resource(string name) =>
            typeof(SayaPatch).Assembly.GetManifestResourceStream("TalleZa.Saya." + name)
            ?? throw new InstallException("В этом установщике отсутствуют данные релиза «Песни Саи». Скачай установщик заново.");

        private static byte[] Bytes(string resource)
        {
            using (var input = Resource(resource)) using (var memory = new MemoryStream())
            {
                input.CopyTo(memory);
                return memory.ToArray();
            }
        }

        internal static Product OfflineProduct()
        {
            // Single throws unless exactly one catalog product has the slug.
            var product = Product.From(J.Parse(System.Text.Encoding.UTF8.GetString(Bytes("catalog")))["products"].Items
                .Single(x => x["slug"].Str("") == Slug));
            product.Access = "locked";
            product.Available = false;
            product.LocalArchiveOnly = true;
            return product;
        }

        internal static Manifest LocalManifest()
        {
            // The signature resource is ASCII text trimmed of surrounding whitespace, and it is
            // verified against the raw manifest bytes before they are parsed.
            var raw = Bytes("manifest"); var signature = System.Text.Encoding.ASCII.GetString(Bytes("signature")).Trim();
            if (!ReleaseKey.VerifyProduction(raw, signature))
                throw new InstallException("Подпись встроенного списка файлов «Песни Саи» недействительна. Скачай установщик заново.");
            var manifest = Manifest.From(J.Parse(System.Text.Encoding.UTF8.GetString(raw))); Validate(manifest);
            if (manifest.Version != Version) throw new InstallException("Версия встроенного патча «Песни Саи» не совпала.");
            return manifest;
        }

        internal static void Validate(Manifest manifest, string product = Slug)
        {
            // The manifest may name either accepted slug, but it must list exactly the three
            // expected paths. Each file must be larger than 0 and at most 2 GiB with a valid
            // SHA-256, and the file sizes must add up to manifest.Size.
            if ((manifest.Product != Slug && manifest.Product != SayaCopyDelivery.ProductSlug)
                || manifest.GameVersion != GameVersion || manifest.Files.Count != Expected.Length
                || !manifest.Files.Select(f => f.Path).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(Expected)
                || manifest.Files.Any(f => f.Size <= 0 || f.Size > 2147483648L || !Manifest.IsSha256(f.Sha256))
                || manifest.Files.Sum(f => f.Size) != manifest.Size)
                throw new InstallException("Для «Песни Саи» нужен подписанный комплект из трёх архивов NPK для GOG 1.0.1.");
        }

        // Быстрая проверка источника: тяжёлое копирование
        // происходит позже, но долго ждать, чтобы узнать о пустой папке, нет смысла.
        internal static void CheckSource(string path)
        {
            // The Source constructor does all the folder or ZIP checks, so an empty or wrong
            // selection fails here before any copying.
            using (new Source(path, LocalManifest())) { }
        }

        // Все файлы проверяются по хешу; в staging пишутся только недостающие.
        internal static void Stage(string path, Manifest manifest, ISet<ManifestFile> needed,
            string staging, IProgress<InstallProgress> progress, CancellationToken ct)
        {
            using (var source = new Source(path, manifest))
            {
                long total = needed.Sum(x => x.Size);
                // Free space is checked on the staging drive's root only when something must be
                // written, and it must exceed the needed bytes by 4 MiB; needing 1 GiB therefore
                // requires 1 GiB plus 4 MiB free.
                if (total > 0 && new DriveInfo(Path.GetPathRoot(staging)).AvailableFreeSpace < total + 4 * 1024 * 1024)
                    throw new InstallException("В папке игры недостаточно места для файлов озвучки.");
                var buffer = new byte[1 << 18]; long verified = 0;
                foreach (var file in manifest.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    // Files outside the needed set still get read and hashed but have no output
                    // stream. CreateNew throws if a .part file with that hash name already exists.
                    using (var input = source.Open(file.Path))
                    using (var output = needed.Contains(file) ? new FileStream(Path.Combine(staging, file.Sha256 + ".part"), FileMode.CreateNew, FileAccess.Write, FileShare.None) : null)
                    using (var sha = SHA256.Create())
                    {
                        long countedBytes = 0, lastProgressBytes = 0; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested(); countedBytes += read;
                            // Stops as soon as a stream passes its declared size, so an oversized
                            // file is never copied in full.
                            if (countedBytes > file.Size) throw Damaged(file.Path);
                            sha.TransformBlock(buffer, 0, read, null, 0); if (output != null) output.Write(buffer, 0, read);
                            // Progress reports on the first chunk, then only once 4 MiB more has
                            // been read, plus always at the exact file end. With a 256 KiB buffer,
                            // reports come at 262,144 bytes and next at 4,456,448 bytes, after 17
                            // chunks. Done adds earlier files' bytes so the bar spans the whole
                            // manifest.
                            if (countedBytes >= lastProgressBytes || countedBytes == file.Size)
                            {
                                if (progress != null) progress.Report(new InstallProgress { Stage = "local", File = file.Path, Done = verified + countedBytes, Total = manifest.Size });
                                lastProgressBytes = countedBytes + (4L << 20);
                            }
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        // Catches both short files and files whose content differs.
                        if (countedBytes != file.Size || Hex(sha.Hash) != file.Sha256) throw Damaged(file.Path);
                        // Flush(true) asks for the part file to reach the disk before the next
                        // file starts.
                        if (output != null) output.Flush(true);
                        verified += countedBytes;
                    }
                }
            }
        }

        /// <summary>
        /// Produces lowercase hex with no dashes, the same form as the stored hash constants.
        /// </summary>
        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        private static InstallException Damaged(string name) => new InstallException("Файл «" + Path.GetFileName(name) + "» отличается от релиза TalleZa. Выбери исходный архив с Boosty или распакуй его заново.");

        /// <summary>
        /// Works in one of two modes: folder mode fills files with manifest path to full disk path,
        /// and ZIP mode fills entries with manifest path to archive entry. Open picks the mode by
        /// whether archive is null.
        /// </summary>
        private sealed class Source : IDisposable
        {
            private FileStream zipFile;
            private ZipArchive archive;
            private readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.Ordinal);
            private readonly Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
            internal Source(string path, Manifest manifest)
            {
                if (string.IsNullOrWhiteSpace(path)) throw new InstallException("Выбери ZIP с Boosty или папку patch из распакованного архива.");
                path = InstallEngine.PlainLocalPath(path);
                try
                {
                    if (Directory.Exists(path))
                    {
                        // If none of the expected file names sit directly in the chosen folder,
                        // the "patch" subfolder is used instead, so both the extracted root and
                        // the patch folder are accepted.
                        if (!manifest.Files.Any(f => File.Exists(Path.Combine(path, Path.GetFileName(f.Path))))) path = InstallEngine.PlainLocalPath(Path.Combine(path, "patch"));
                        foreach (var file in manifest.Files)
                        {
                            var info = new FileInfo(InstallEngine.PlainLocalPath(Path.Combine(path, Path.GetFileName(file.Path))));
                            if (!info.Exists) throw new InstallException("В выбранной папке нет «" + info.Name + "».");
                            if (info.Length != file.Size) throw Damaged(file.Path);
                            files.Add(file.Path, info.FullName);
                        }
                    }
                    else
                    {
                        if (!File.Exists(path) || !string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                            throw new InstallException("Выбери файл ZIP с Boosty или папку с тремя файлами ru_saya_*.npk.");
                        zipFile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // A ZIP larger than the patch plus 8 MiB, or one whose directory fails
                        // NormalDirectory, is rejected before ZipArchive reads it.
                        if (zipFile.Length > manifest.Size + (8L << 20) || !NormalDirectory(zipFile)) throw new InstallException("Это другой или повреждённый ZIP. Выбери исходный архив «Песни Саи» с Boosty.");
                        // leaveOpen is true, so Dispose closes zipFile separately.
                        archive = new ZipArchive(zipFile, ZipArchiveMode.Read, true);
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var entry in archive.Entries)
                        {
                            var name = entry.FullName;
                            // Rejects duplicate names (compared ignoring case), entries with the
                            // Unix symlink mode 0xA000 in the upper 16 bits, and entries with the
                            // reparse-point attribute.
                            if (!seen.Add(name) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0) throw Damaged(name);
                            // The only entries allowed outside the manifest are a "patch/"
                            // directory entry and a README of at most 64 KiB.
                            if (name == "patch/" && entry.Length == 0) continue;
                            if (name == "README-RU.txt" && entry.Length <= 65536) continue;
                            var file = manifest.Files.FirstOrDefault(item => item.Path == name);
                            if (file == null || entry.Length != file.Size) throw new InstallException("Состав ZIP отличается от опубликованного комплекта «Песни Саи».");
                            entries.Add(name, entry);
                        }
                        // Because duplicates are refused and each added entry matches a manifest
                        // path, a count of three means every file is present.
                        if (entries.Count != Expected.Length) throw new InstallException("В ZIP не хватает файлов патча «Песни Саи».");
                    }
                }
                catch { Dispose(); throw; }
            }

            /// <summary>
            /// Searches backwards through the last 22 + 65535 bytes for the ZIP
            /// end-of-central-directory signature whose comment length reaches exactly the end of
            /// the file. That record must state disk 0, equal entry counts of 3 to 5, and a
            /// directory of at most 32 KiB ending right where the record begins.
            /// </summary>
            private static bool NormalDirectory(FileStream file)
            {
                if (file.Length < 22) return false;
                // For a 1 MiB file, this reads the final 65,557 bytes.
                int search = (int)Math.Min(file.Length, 22 + 65535);
                file.Position = file.Length - search;
                byte[] tail; using (var reader = new BinaryReader(file, System.Text.Encoding.ASCII, true)) tail = reader.ReadBytes(search);
                for (int i = tail.Length - 22; i >= 0; i--)
                {
                    if (BitConverter.ToUInt32(tail, i) != 0x06054b50) continue;
                    if (i + 22 + BitConverter.ToUInt16(tail, i + 20) != tail.Length) continue;
                    // Fields at offsets 10, 12 and 16 of the record give the total entry count,
                    // the directory size and the directory offset.
                    int total = BitConverter.ToUInt16(tail, i + 10); uint size = BitConverter.ToUInt32(tail, i + 12); long offset = BitConverter.ToUInt32(tail, i + 16);
                    file.Position = 0;
                    // The record's absolute position is file.Length - search + i, so any bytes
                    // between the directory and the record make this false.
                    return BitConverter.ToUInt32(tail, i + 4) == 0 && BitConverter.ToUInt16(tail, i + 8) == total && total >= 3 && total <= 5 && size <= 32768 && offset + size == file.Length - search + i;
                }
                return false;
            }

            /// <summary>
            /// Folder mode opens the file read-only while still letting others read it; ZIP mode
            /// opens the entry's stream.
            /// </summary>
            internal Stream Open(string name) { return archive == null ? new FileStream(InstallEngine.PlainLocalPath(files[name]), FileMode.Open, FileAccess.Read, FileShare.Read) : entries[name].Open(); }
            public void Dispose()
            {
                if (archive != null) archive.Dispose();
                if (zipFile != null) zipFile.Dispose();
            }
        }
    }
}
