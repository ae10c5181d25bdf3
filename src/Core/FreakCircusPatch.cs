/*
 * Checks and runs a signed two-file patch package against a local copy of the game. RunAsync
 * validates the action and manifest. Run then resolves both folders through PinnedPaths, which
 * keeps handles on the folders and files it opens until the run ends, hashes the package against
 * the manifest, and fingerprints the game's bundled runtime in CheckRuntime. It then launches the
 * package's setup program with a temporary log file. The last log line becomes either the result
 * text or the exception message, and a failed verify that lists files raises
 * FreakCircusFilesDamagedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalleZa.Installer.Core {
  /// <summary>
  /// ReportedFiles wraps the given array read-only and holds the file names the setup program
  /// listed as failing verification.
  /// </summary>
  public sealed class FreakCircusFilesDamagedException : Exception {
    public IReadOnlyList<string> ReportedFiles { get; }

    internal FreakCircusFilesDamagedException(string message, string[] files) : base(message) {
      ReportedFiles = Array.AsReadOnly(files);
    }
  }

  public static class FreakCircusPatch {
    public const string ProductSlug = "the-freak-circus";
    public const string SetupName = "TalleZa-Setup.exe";
    public const string DataName = "TalleZa.data";
    /// <summary>
    /// Lowercase hex SHA-256 that CheckRuntime expects for its sorted listing of runtime file names
    /// and their hashes.
    /// </summary>
    private const string OriginalRuntime =
        "110a9ed104c27ffe3f51c16705a5cd9a47c775c71f56b9eb61d76a4b71588ef7";
    /// <summary>
    /// Exact number of files expected under the two runtime folders, and CheckRuntime stops as soon
    /// as one more would be hashed.
    /// </summary>
    private const int RuntimeFileCount = 898;

    public static bool IsEdition(string slug) =>
        slug == ProductSlug || slug == "the-freak-circus-subscription";

    /// <summary>
    /// Requires exactly two files with positive sizes and 64-digit hex digests, and a total equal
    /// to their sum: with Size 100 and Files[0].Size 60, Files[1].Size must be 40. Names are
    /// compared after an ordinal sort, where '-' sorts before '.', so the setup name precedes the
    /// data name whatever order the manifest uses.
    /// </summary>
    public static void ValidateManifest(Manifest manifest) {
      if (manifest == null || !IsEdition(manifest.Product) || manifest.GameVersion != "0.2" ||
          string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files == null ||
          manifest.Files.Count != 2 ||
          manifest.Files.Any(f => f == null || f.Size <= 0 || f.Sha256 == null || f.Sha256.Length != 64 ||
                                  !f.Sha256.All(Uri.IsHexDigit)) ||
          !manifest.Files.Select(f => f.Path).OrderBy(n => n, StringComparer.Ordinal)
                   .SequenceEqual(new[] { SetupName, DataName }) ||
          manifest.Size <= 0 || (manifest.Files[0].Size > manifest.Size) ||
          manifest.Size - manifest.Files[0].Size != manifest.Files[1].Size) {
        throw new InstallException("Для The Freak Circus 0.2 нужен подписанный комплект из TalleZa-Setup.exe и TalleZa.data.");
      }
    }

    /// <summary>
    /// Unknown actions and bad manifests are rejected before any disk access. The listed IO and
    /// platform exceptions are rewrapped as InstallException with their message appended, while
    /// InstallException and cancellation pass through unchanged.
    /// </summary>
    public static Task<string> RunAsync(string action, string packageDir, string gameDir,
        Manifest trustedManifest, CancellationToken ct = default) =>
        Task.Run(() => {
          if (action != "install" && action != "verify" && action != "uninstall") {
            throw new InstallException("Неизвестное действие с патчем The Freak Circus.");
          }
          ValidateManifest(trustedManifest);
          try {
            return Run(action, packageDir, gameDir, trustedManifest, ct);
          } catch (Exception ex) when (ex is IOException || ex is Win32Exception ||
              ex is UnauthorizedAccessException || ex is SecurityException || ex is NotSupportedException ||
              ex is ArgumentException) {
            throw new InstallException("Не удалось выполнить действие с патчем The Freak Circus. " + ex.Message, ex);
          }
        }, ct);

    /// <summary>
    /// Accepts only absolute drive-letter paths such as "C:\Games\TFC". It refuses UNC or relative
    /// forms, any colon after the drive, control characters, and segments that are "." or "..", end
    /// in a dot or space, or hold invalid name characters. The result loses its trailing backslash
    /// except for a bare root, so "D:\Games\" becomes "D:\Games" while "D:\" stays as is.
    /// </summary>
    private static string LocalPath(string path) {
      if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !IsLetter(path[0]) || path[1] != ':' ||
          (path[2] != '\\' && path[2] != '/') || path.IndexOf(':', 2) >= 0 || path.Any(char.IsControl) ||
          path.Substring(3).Split('/', '\\').Any(p => p == "." || p == ".." || p.EndsWith(".", StringComparison.Ordinal) ||
              p.EndsWith(" ", StringComparison.Ordinal) || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) {
        throw new InstallException("Укажи полный путь к обычной папке на локальном диске.");
      }
      string full = Path.GetFullPath(path);
      return full.Length == 3 ? full : full.TrimEnd('\\');
    }

    private static bool IsLetter(char c) =>
        c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z';

    /// <summary>
    /// Case-insensitive containment on normalized paths: "C:\Games\TFC" is within "C:\Games" but
    /// "C:\GamesX" is not, because a backslash is appended before the prefix match.
    /// </summary>
    private static bool Within(string path, string dir) =>
        string.Equals(path, dir, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps every opened handle until Dispose. None of them share delete access, so the checked
    /// entries cannot be deleted or renamed by others meanwhile. Reparse points are opened as
    /// themselves and then refused.
    /// </summary>
    private sealed class PinnedPaths : IDisposable {
      [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
      private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
          string path, uint access, FileShare share, IntPtr security, uint creation, uint flags, IntPtr template);
      [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool GetFileInformationByHandle(
          Microsoft.Win32.SafeHandles.SafeFileHandle file, out FileInfo info);
      [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
      private static extern uint GetFinalPathNameByHandle(
          Microsoft.Win32.SafeHandles.SafeFileHandle file, System.Text.StringBuilder path, uint size, uint flags);
      private const uint OpenExisting = 3;
      private const uint ReadAttributes = 0x80;
      private const uint GenericRead = 0x80000000;
      private const uint OpenReparsePoint = 0x00200000;
      private const uint BackupSemantics = 0x02000000;
      /// <summary>
      /// Mirrors the native BY_HANDLE_FILE_INFORMATION layout, so the field order must not change,
      /// and only Attributes is read.
      /// </summary>
      [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
      private struct FileInfo {
        public FileAttributes Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
      }
      /// <summary>
      /// Caches directory handles by case-insensitive path so each folder is opened once, while the
      /// list below holds every handle for disposal.
      /// </summary>
      private readonly Dictionary<string, Microsoft.Win32.SafeHandles.SafeFileHandle> directories =
          new Dictionary<string, Microsoft.Win32.SafeHandles.SafeFileHandle>(StringComparer.OrdinalIgnoreCase);
      private readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles =
          new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();

      /// <summary>
      /// Directories need the backup-semantics flag to be opened at all and are opened for
      /// attributes only, while files are opened for reading. The handle joins the list before the
      /// checks, so it is still closed if they throw.
      /// </summary>
      private Microsoft.Win32.SafeHandles.SafeFileHandle Open(string path, bool directory) {
        var h = CreateFile(path, directory ? ReadAttributes : GenericRead,
            directory ? FileShare.Read | FileShare.Write : FileShare.Read, IntPtr.Zero, OpenExisting,
            OpenReparsePoint | (directory ? BackupSemantics : 0), IntPtr.Zero);
        if (h.IsInvalid) {
          var e = new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
          h.Dispose();
          throw new IOException("Не удалось открыть «" + path + "». " + e.Message, e);
        }
        handles.Add(h);
        FileInfo info;
        if (!GetFileInformationByHandle(h, out info)) {
          throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
            (info.Attributes & FileAttributes.Directory) != 0 != directory) {
          throw new InstallException("Установщик обнаружил ссылку или неподходящий тип файла по пути «" + path + "».");
        }
        return h;
      }

      /// <summary>
      /// Opens and caches every ancestor first, recursing up to the drive root, so the whole chain
      /// stays pinned. The final path Windows reports starts with \\?\, and running LocalPath again
      /// after stripping it refuses results such as \\?\UNC\ shares.
      /// </summary>
      public string DirectoryPath(string path) {
        Microsoft.Win32.SafeHandles.SafeFileHandle h;
        if (!directories.TryGetValue(path, out h)) {
          string parent = Path.GetDirectoryName(path);
          if (!string.IsNullOrEmpty(parent)) DirectoryPath(parent);
          h = Open(path, true);
          directories.Add(path, h);
        }
        var sb = new StringBuilder(512);
        uint n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
        // A return not smaller than the capacity is the needed size, so the buffer grows and the
        // call repeats, and zero or a second overflow is an error.
        if (n >= sb.Capacity) { sb.EnsureCapacity(checked((int)n + 1)); n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0); }
        if (n == 0 || n >= sb.Capacity) throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        string final = sb.ToString();
        if (!final.StartsWith(@"\\?\", StringComparison.Ordinal)) throw new InstallException("Не удалось подтвердить локальный путь к папке.");
        return LocalPath(final.Substring(4));
      }

      /// <summary>
      /// The stream gets a non-owning wrapper, so disposing it leaves the handle pinned until
      /// PinnedPaths is disposed, and an immediate Dispose just checks and pins the file.
      /// </summary>
      public FileStream ReadFile(string path) =>
          new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(
              Open(path, false).DangerousGetHandle(), false), FileAccess.Read, 4096, false);

      /// <summary>
      /// Closes in reverse order of opening, so children are closed before their parent folders.
      /// </summary>
      public void Dispose() {
        for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
      }
    }

    private static string Run(string action, string packageDir, string gameDir, Manifest manifest, CancellationToken ct) {
      using (var locked = new PinnedPaths()) {
      string package = locked.DirectoryPath(LocalPath(packageDir));
      string game = locked.DirectoryPath(LocalPath(gameDir));
      // A game folder given as its "game" subfolder, e.g. "D:\TFC\game" beside
      // "D:\TFC\TheFreakCircus.exe", is replaced by its parent.
      if (Path.GetFileName(game).Equals("game", StringComparison.OrdinalIgnoreCase)) {
        string parent = Path.GetDirectoryName(game);
        if (parent != null && File.Exists(Path.Combine(parent, "TheFreakCircus.exe"))) {
          game = locked.DirectoryPath(parent);
        }
      }
      // A length of 3 or less is a drive root such as "C:\", and folders nested in each other are
      // refused too.
      if (package.Length <= 3 || game.Length <= 3 || Within(package, game) || Within(game, package))
        throw new InstallException("Комплект патча должен находиться в отдельной папке вне игры.");
      CheckContents(package);
      // One 128 KiB buffer is shared by every hash in this run.
      byte[] buffer = new byte[128 * 1024];
      foreach (ManifestFile f in manifest.Files) {
        using (FileStream file = locked.ReadFile(Path.Combine(package, f.Path))) {
        // The size is compared first, so a mismatch skips hashing, and the digest comparison
        // ignores case.
        if (file.Length != f.Size || !string.Equals(Hash(file, buffer, ct), f.Sha256,
            StringComparison.OrdinalIgnoreCase)) {
          throw new InstallException("Файл комплекта «" + f.Path + "» отличается от подписанного манифеста. Скачай пакет заново.");
        }
        }
      }
      locked.ReadFile(Path.Combine(game, "TheFreakCircus.exe")).Dispose();
      locked.DirectoryPath(Path.Combine(game, "game"));
      locked.ReadFile(Path.Combine(game, "game", "archive.rpa")).Dispose();
      CheckRuntime(locked, game, buffer, ct);
      // The log must go in a temp folder outside both the game and the package.
      string tempRoot = locked.DirectoryPath(LocalPath(Path.GetTempPath()));
      if (Within(tempRoot, game) || Within(tempRoot, package))
        throw new InstallException("Для журнала патча нужна временная папка Windows вне игры и комплекта.");
      string log = Path.Combine(tempRoot,
          "TalleZa-FreakCircus-" + Guid.NewGuid().ToString("N") + ".log");
      bool created = false;
      try {
        FileStream logFile;
        // The read handle opens while the creating write handle is still open and shares write
        // access, so after the writer closes, the setup program can write the log. created lets
        // finally delete only a file made here.
        using (new FileStream(log, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
          created = true;
          logFile = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        using (logFile)
        using (var process = new Process()) {
          var startInfo = new ProcessStartInfo {
            FileName = Path.Combine(package, SetupName),
            WorkingDirectory = package,
            Arguments = action + " \"" + game + "\" --log \"" + log + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            ErrorDialog = false,
          };
          // Keys are copied because the collection changes inside the loop, and variables with
          // these prefixes are not passed on.
          foreach (string key in startInfo.EnvironmentVariables.Keys.Cast<string>().ToArray()) {
            if (key.StartsWith("PYTHON", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("RENPY_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("COR_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("COMPLUS_", StringComparison.OrdinalIgnoreCase)) {
              startInfo.EnvironmentVariables.Remove(key);
            }
          }
          startInfo.EnvironmentVariables["PATH"] = Environment.SystemDirectory;
          startInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
          process.StartInfo = startInfo;
          // Rechecks the package folder right before launch to catch entries added after hashing,
          // and cancellation only counts up to here since WaitForExit takes no token.
          CheckContents(package);
          ct.ThrowIfCancellationRequested();
          if (!process.Start()) throw new InstallException("Windows не запустила проверенный установщик TalleZa.");
          process.WaitForExit();
          string message = LastMessage(logFile);
          if (process.ExitCode == 0) return message.Length > 0 ? message : "Действие с патчем выполнено.";
          // Strips the 8-character "Ошибка: " prefix, and the two not-installed messages count as
          // success for uninstall.
          string detail = message.StartsWith("Ошибка: ", StringComparison.Ordinal) ? message.Substring(8) : message;
          if (action == "uninstall" && (detail == "В этой папке патч TalleZa не установлен." ||
              detail == "Патч не установлен.")) return "Патч TalleZa уже удалён.";
          if (action == "verify" && detail.StartsWith("Проверку не прошли: ", StringComparison.Ordinal)) {
            // For example, "Проверку не прошли: a, b" yields the two names a and b.
            string[] files = detail.Substring("Проверку не прошли: ".Length).Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            if (files.Length > 0) throw new FreakCircusFilesDamagedException(detail, files);
          }
          throw new InstallException(detail.Length > 0 ? detail : "Установщик завершился с кодом " + process.ExitCode + ".");
        }
      } finally {
        if (created) {
          // Deletion errors are ignored so they cannot replace the result or the exception already
          // in flight.
          try { File.Delete(log); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
      }
      }
    }

    /// <summary>
    /// Reads only the last 16 KiB of the log, so a 40000-byte log is read from position 23616. It
    /// returns the last trimmed non-empty line, or "" if there is none, and leaves the stream open.
    /// </summary>
    private static string LastMessage(Stream stream) {
      stream.Position = Math.Max(0, stream.Length - 16 * 1024);
      using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true)) {
        return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).LastOrDefault(s => s.Length > 0) ?? "";
      }
    }

    /// <summary>
    /// Lists subfolders as well as files, so any extra entry fails, and the sorted names must equal
    /// exactly the two expected ones.
    /// </summary>
    private static void CheckContents(string dir) {
      if (!Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName)
          .OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(new[] { SetupName, DataName })) {
        throw new InstallException("В папке запуска должны находиться только TalleZa-Setup.exe и TalleZa.data.");
      }
    }

    /// <summary>
    /// Checks cancellation before each block, and the empty final block completes the digest as 64
    /// lowercase hex digits.
    /// </summary>
    private static string Hash(Stream file, byte[] buffer, CancellationToken ct) {
      ct.ThrowIfCancellationRequested();
      using (SHA256 sha = SHA256.Create()) {
        int n;
        while ((n = file.Read(buffer, 0, buffer.Length)) > 0) {
          ct.ThrowIfCancellationRequested();
          sha.TransformBlock(buffer, 0, n, null, 0);
        }
        sha.TransformFinalBlock(buffer, 0, 0);
        return Hex(sha.Hash);
      }
    }

    private static string Hex(byte[] bytes) =>
        BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

    private static void CheckRuntime(PinnedPaths locked, string game, byte[] buffer, CancellationToken ct) {
      string lib = locked.DirectoryPath(Path.Combine(game, "lib"));
      // Only the top level of the game and lib folders is scanned for these loader-related names.
      foreach (string current in new[] { game, lib })
      foreach (string path in Directory.EnumerateFileSystemEntries(current)) {
        string name = Path.GetFileName(path);
        string ext = Path.GetExtension(name);
        if (new[] { ".dll", ".pyd", "._pth", ".pth", ".local" }.Contains(ext, StringComparer.OrdinalIgnoreCase) ||
            name.Equals("pyvenv.cfg", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("python39.zip", StringComparison.OrdinalIgnoreCase))
          throw new InstallException("В папке игры найден посторонний компонент среды запуска «" + name + "».");
      }
      // Keys are forward-slash paths relative to the game, e.g. "lib/python3.9/os.py", and sorting
      // makes the listing independent of traversal order.
      var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
      var pending = new Stack<string>(new[] { "lib/py3-windows-x86_64", "lib/python3.9" });
      while (pending.Count > 0) {
        ct.ThrowIfCancellationRequested();
        string current = pending.Pop();
        // Each visited folder goes through DirectoryPath, so it is pinned and refused if it is a
        // link.
        foreach (string path in Directory.EnumerateFileSystemEntries(locked.DirectoryPath(Path.Combine(game, current.Replace('/', '\\'))))) {
          string name = current + "/" + Path.GetFileName(path);
          FileAttributes attributes = File.GetAttributes(path);
          if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new InstallException("В среде запуска игры найдена ссылка «" + name + "».");
          if ((attributes & FileAttributes.Directory) != 0) pending.Push(name);
          else {
            if (hashes.Count >= RuntimeFileCount) throw RuntimeChanged();
            using (FileStream file = locked.ReadFile(path)) hashes.Add(name, Hash(file, buffer, ct));
          }
        }
      }
      // The listing is built as name, NUL, hash, newline per file, and its UTF-8 SHA-256 must
      // equal OriginalRuntime.
      StringBuilder all = new StringBuilder();
      foreach (var pair in hashes) all.Append(pair.Key).Append('\0').Append(pair.Value).Append('\n');
      using (SHA256 sha = SHA256.Create())
        if (hashes.Count != RuntimeFileCount ||
            Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(all.ToString()))) != OriginalRuntime) throw RuntimeChanged();
    }

    private static InstallException RuntimeChanged() =>
        new InstallException("Среда запуска The Freak Circus отличается от оригинальной версии 0.2. Распакуй чистую Windows-версию игры и повтори действие.");
  }
}
