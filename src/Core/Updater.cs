/*
 * Replaces the installer's own executable with a downloaded release, and puts the previous file
 * back if the new copy never reports ready. Check fetches and verifies a signed release record.
 * Download then fetches the file through the same size-capped, same-origin Fetch and checks its
 * size and SHA-256. Apply swaps the files under a per-path named mutex, launches the new copy and
 * waits for SignalReady over a named event. The previous executable is kept under the .nyx-old
 * name; if the launch fails, the release hash is recorded as failed and the old file is moved
 * back, with Stuck and FinishRestore retrying in the background while files stay locked. Cleanup
 * later removes leftover .nyx-old and .nyx-new files once the expected version runs and no restore
 * is pending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TalleZa.Installer.Core
{
    /// <summary>
    /// Проверяет, скачивает и ставит новую версию установщика. Если новая
    /// версия не запустилась, прежний файл возвращается на место.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// Expected assembly simple name; ReadVersion treats a file with any other name as not one
        /// of this installer's versions.
        /// </summary>
        private const string AssemblyTitle = "DorsaVex";

        /// <summary>
        /// Set while a restore of the old file is still owed; it keeps the background loop from
        /// Stuck running, silences repeated restore logs and blocks Cleanup.
        /// </summary>
        private static volatile bool _restorePending;
        /// <summary>
        /// In-memory fallback for the failed release hash, used when the failed-mark file cannot be
        /// written or read.
        /// </summary>
        private static volatile string _failedSha;

        private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Longest gap allowed between received chunks; Fetch re-arms it after each read, on top of
        /// the overall Check and Download limits.
        /// </summary>
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// How long StartAndWait waits for the new copy's ready signal.
        /// </summary>
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// How long Restore keeps retrying a locked file before giving up.
        /// </summary>
        private static readonly TimeSpan RestoreTimeout = TimeSpan.FromSeconds(30);

        public static Version Current => new Version(AppPaths.Version);

        /// <summary>
        /// Resolved once from the entry assembly; every temporary and backup name below is derived
        /// from it.
        /// </summary>
        private static readonly string ExePath = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// The downloaded file is staged under the .nyx-new name, and the replaced one is kept
        /// under the .nyx-old name.
        /// </summary>
        private static string NewPath => ExePath + ".nyx-new";
        private static string OldPath => ExePath + ".nyx-old";
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the session, and PathTag makes it distinct per
        /// install path, so copies in different folders do not block each other.
        /// </summary>
        private static string MutexName => "Local\\TalleZa.Installer.Update." + PathTag();

        public static string FileName => Path.GetFileName(ExePath);
        public static string OldFileName => Path.GetFileName(OldPath);

        /// <summary>
        /// Запрашивает подписанный паспорт выпуска. null — обновления нет, либо
        /// сервер не прислал годный подписанный паспорт (что для клиента равно отсутствию).
        /// </summary>
        public static async Task<ClientRelease> Check(Api api, CancellationToken ct = default)
        {
            try
            {
                // The linked source ends on either the caller's token or the five-second limit,
                // whichever comes first.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(CheckTimeout);
                // Caps the release record response at 256 KiB.
                byte[] body = await Fetch(api, "/api/v1/client/release", 256 * 1024,
                    progress: null, cts.Token).ConfigureAwait(false);
                var doc = J.Parse(System.Text.Encoding.UTF8.GetString(body));
                // A null release field means the server has nothing to offer.
                if (doc["release"].IsNull) return null;
                // The verifier is handed to ClientRelease.Parse, so a rejected signature surfaces
                // as an exception and ends up as a null result below.
                var r = ClientRelease.Parse(Convert.FromBase64String(doc["release"].Str()),
                    doc["sig"].Str(), ReleaseKey.VerifyClient);
                // Only a strictly newer release counts; an equal version returns null.
                return r.Version > Current ? r : null;
            }
            catch (Exception ex)
            {
                // Timeouts and HTTP failures are not logged; every failure still yields null.
                if (!(ex is OperationCanceledException) && !(ex is HttpRequestException))
                    Log("проверка: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lets the caller skip a release whose hash failed to start before.
        /// </summary>
        public static bool FailedBefore(ClientRelease r) => FailedSha() == r.Sha256;

        /// <summary>
        /// Хэш провалившегося обновления: из файла, а если он не читается — из памяти.
        /// </summary>
        private static string FailedSha()
        {
            // Trimmed so a trailing newline does not break the comparison; a missing or unreadable
            // file falls back to the memory copy.
            try { return File.ReadAllText(FailedFile).Trim(); }
            catch { return _failedSha; }
        }

        /// <summary>
        /// Грузит файл с того же хоста, и проверяет длину и SHA-256 по тому,
        /// что приехало.
        /// </summary>
        public static async Task<byte[]> Download(Api api, ClientRelease r,
            IProgress<double> progress, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Overall limit for the whole download; Fetch adds its own idle limit on top.
            cts.CancelAfter(DownloadTimeout);
            // r.Size doubles as the byte cap, so an oversized body is rejected while it streams
            // rather than after.
            byte[] body = await Fetch(api, r.FilePath, r.Size, progress, cts.Token)
                .ConfigureAwait(false);
            using (var sha = System.Security.Cryptography.SHA256.Create())
                if (body.Length != r.Size || Hex(sha.ComputeHash(body)) != r.Sha256)
                    throw new InvalidDataException("Файл обновления повреждён.");
            return body;
        }

        /// <summary>
        /// Проверяет, принимает ли папка установщика новые файлы.
        /// </summary>
        public static bool CanWrite()
        {
            try
            {
                // The random suffix keeps parallel probes apart and away from the .nyx-old and
                // .nyx-new names.
                var probe = ExePath + ".nyx-" + Tag();
                // CreateNew fails if the name already exists, and DeleteOnClose removes the probe
                // when the stream is disposed, so a success leaves nothing behind.
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Подменяет файл, запускает новую версию с переданными аргументами и ждёт,
        /// что она доберётся до окна. Возвращает UpdateOutcome.RolledBack, если новая версия отказала
        /// при запуске: тогда прежний файл на месте, и вызывающему остаётся
        /// идти в прежний установщик.
        /// </summary>
        public static UpdateOutcome Apply(ClientRelease r, byte[] body,
            System.Collections.Generic.IEnumerable<string> passArgs, Action onRestore)
        {
            // The same mutex is used by FinishRestore and Cleanup, so swap, restore and cleanup
            // for one executable path do not run at the same time.
            using (var mutex = new Mutex(false, MutexName, out _))
            {
                bool acquired;
                try { acquired = mutex.WaitOne(3000); }
                catch (AbandonedMutexException) { acquired = true; }
                // Another process held the lock for longer than three seconds.
                if (!acquired) return UpdateOutcome.Busy;
                try
                {
                    // A leftover backup from an earlier failed update is put back first; if that
                    // cannot finish, nothing else is touched.
                    if (Unfinished() && !Restore(RestoreTimeout)) return Stuck();

                    // When the file on disk already is this release (same version and hash), no
                    // swap happens and the launch simply retries it.
                    bool swapped = NeedsSwap(r);
                    if (swapped) Swap(r, body);

                    bool ok;
                    try { ok = StartAndWait(passArgs); }
                    catch (Exception ex) { Log("запуск новой версии: " + ex.Message); ok = false; }
                    if (ok)
                    {
                        // Clears any failed mark for this release once it has signalled ready.
                        ClearFailed(r);
                        return UpdateOutcome.Started;
                    }
                    // Без подмены возвращать на место нечего.
                    if (!swapped) return UpdateOutcome.RolledBack;
                    // Recorded before restoring, so FailedBefore reports this release even if the
                    // restore gets stuck.
                    MarkFailed(r);
                    // Lets the caller act before the old file is moved back.
                    onRestore?.Invoke();
                    return Restore(RestoreTimeout) ? UpdateOutcome.RolledBack : Stuck();
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        private static bool NeedsSwap(ClientRelease r)
        {
            var version = VersionOf(ExePath);
            // Swap when the current file is unreadable or not this assembly, is older, or has the
            // same version with different content.
            return version is null || version < r.Version
                || (version == r.Version && HashOf(ExePath) != r.Sha256);
        }

        /// <summary>
        /// Готовит файл полностью, проверяет его, и только потом подменяет
        /// рабочий. Ошибка проверки не трогает программу, что уже работает.
        /// </summary>
        private static void Swap(ClientRelease r, byte[] body)
        {
            // Without the current file there would be no backup to restore.
            if (!File.Exists(ExePath)) throw new IOException("Файла установщика нет на месте.");
            // Both names are cleared first, so CreateNew below and the later move to OldPath do
            // not hit an existing file.
            Retry(() => Discard(NewPath));
            Retry(() => Discard(OldPath));
            try
            {
                using (var f = new FileStream(NewPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
                {
                    f.Write(body, 0, body.Length);
                    // Flush(true) pushes the data through to disk before the file is hashed and
                    // moved.
                    f.Flush(true);
                }
                // Re-reads the written file from disk rather than trusting the buffer.
                if (HashOf(NewPath) != r.Sha256)
                    throw new InvalidDataException("Файл обновления записался с ошибкой.");
                // Rejects a body whose embedded assembly version differs from the signed record.
                if (VersionOf(NewPath) != r.Version)
                    throw new InvalidDataException(
                        "Номер версии внутри файла обновления не совпал с заявленным.");
                // The current file is moved aside first; if this move fails, it stays in place and
                // only the new file is discarded.
                Retry(() => File.Move(ExePath, OldPath));
                try { Retry(() => File.Move(NewPath, ExePath)); }
                catch
                {
                    // ExePath is now missing, so Restore just moves the backup back; the exception
                    // rethrown below reaches Apply's caller either way.
                    if (!Restore(RestoreTimeout)) Stuck();
                    throw;
                }
            }
            catch
            {
                // Best effort; the caller sees the original exception.
                try { DeleteFile(NewPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Остался ли от прежнего обновления прежний файл, который надо вернуть на место.
        /// </summary>
        private static bool Unfinished()
        {
            // No backup means no unfinished swap.
            if (!File.Exists(OldPath)) return false;
            // Чужой файл с таким именем не тронут, но и откатом считаться не должен.
            try { if (ReadVersion(OldPath) is null) return false; } catch { }
            // The backup exists but the executable is gone: a swap stopped between its two moves.
            if (!File.Exists(ExePath)) return true;
            // The backup should return if the executable is broken or is exactly the release that
            // failed; if the executable cannot be read, the pending flag decides.
            try
            {
                return ReadVersion(ExePath) is null || HashOf(ExePath) == FailedSha();
            }
            catch { return _restorePending; }
        }

        /// <summary>
        /// Возвращает прежний файл на место, повторяя попытки, пока не выйдет срок limit.
        /// </summary>
        private static bool Restore(TimeSpan limit)
        {
            // Measures the limit; with a zero limit only a single attempt is made.
            var deadline = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Nothing left to restore: this succeeds only if an executable is in place.
                    if (!File.Exists(OldPath)) { _restorePending = false; return File.Exists(ExePath); }
                    // After clearing the .nyx-new name, the current executable is moved there so
                    // the backup can take its place.
                    if (File.Exists(ExePath)) { Discard(NewPath); File.Move(ExePath, NewPath); }
                    File.Move(OldPath, ExePath);
                    _restorePending = false;
                    // If the moved-aside file cannot be deleted, Cleanup's .nyx-new* mask picks it
                    // up later.
                    try { DeleteFile(NewPath); } catch { }
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (deadline.Elapsed >= limit)
                    {
                        // Logs only the first failure; once a restore is pending, the repeated
                        // background attempts stay silent.
                        if (!_restorePending) Log("прежний файл не вернулся на место: " + ex.Message);
                        return false;
                    }
                    // Waits a quarter second between attempts.
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Помечает возврат незаконченным и повторяет его в фоне.
        /// </summary>
        private static UpdateOutcome Stuck()
        {
            _restorePending = true;
            // Every three seconds makes one more single attempt (limit zero), until a restore
            // succeeds or Unfinished finds nothing left to do.
            _ = Task.Run(() =>
            {
                while (_restorePending)
                {
                    Thread.Sleep(3000);
                    FinishRestore(0);
                }
            });
            return UpdateOutcome.Stuck;
        }

        /// <summary>
        /// Доводит незаконченный возврат прежнего файла до конца.
        /// </summary>
        public static void FinishRestore(int seconds)
        {
            // Returns at once when no restore is owed.
            if (!_restorePending) return;
            try
            {
                using (var mutex = new Mutex(false, MutexName, out _))
                {
                    bool acquired;
                    // Waits less than Apply does; if the lock is busy, this round is skipped and
                    // the flag stays set.
                    try { acquired = mutex.WaitOne(1000); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) return;
                    try
                    {
                        // Rechecked under the lock, since another process may already have
                        // finished the restore.
                        if (Unfinished()) Restore(TimeSpan.FromSeconds(seconds));
                        else _restorePending = false;
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            catch (Exception ex)
            {
                Log("возврат прежнего файла: " + ex.Message);
            }
        }

        /// <summary>
        /// Новая версия сама знает, когда она готова: открыла окно и
        /// подала знак. Старой программе остаётся ждать этого знака или
        /// выхода процесса.
        /// </summary>
        private static bool StartAndWait(System.Collections.Generic.IEnumerable<string> passArgs)
        {
            // A fresh id per launch gives each attempt its own event, so a signal from an earlier
            // launch does not count.
            string id = Guid.NewGuid().ToString("N");
            // Created before the process starts so that SignalReady in the child can open it;
            // manual reset keeps it set once signalled.
            var handle = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(id));
            try
            {
                Process proc;
                try
                {
                    // Arguments are --after-update, the id, then the caller's arguments, each
                    // quoted for the Windows command line; the child starts in the installer's
                    // folder.
                    var info = new ProcessStartInfo(ExePath,
                        string.Join(" ", new[] { "--after-update", id }.Concat(passArgs).Select(Quote))) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(ExePath) };
                    proc = Process.Start(info);
                }
                catch (Exception ex) { Log("запуск новой версии: " + ex.Message); return false; }
                using (proc)
                {
                    var started = Stopwatch.StartNew();
                    // Polls in 100 ms steps for up to 60 s, and leaves early if the child exits.
                    while (started.Elapsed < StartTimeout)
                    {
                        if (handle.WaitOne(100)) return true;
                        if (proc.HasExited) break;
                    }
                    // The signal might arrive just before the process exits; check once more.
                    if (handle.WaitOne(0)) return true;
                    Log(proc.HasExited
                        ? "новая версия закрылась при запуске, код " + proc.ExitCode
                        : "новая версия не открыла окно");
                    // Kills a child that never signalled and waits up to ten seconds, so its
                    // process has ended before the restore moves the file.
                    try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(10000); } catch { }
                    return false;
                }
            }
            finally { handle.Dispose(); }
        }

        /// <summary>
        /// Новая версия вызывает это, когда открыла окно. Номер события
        /// другой формы, чем 32 шестнадцатеричных знака, отбрасывается.
        /// </summary>
        public static void SignalReady(string id)
        {
            // Guid "N" format gives 32 lowercase hex digits; anything else, uppercase included, is
            // ignored, which also keeps arbitrary text out of the event name.
            if (id == null || !Regex.IsMatch(id, "\\A[0-9a-f]{32}\\z")) return;
            try
            {
                // Fails quietly if no event with that name exists, for example after the parent
                // stopped waiting and disposed it.
                using var handle = EventWaitHandle.OpenExisting(EventName(id));
                handle.Set();
            }
            catch { }
        }

        /// <summary>
        /// Убирает остатки прежнего обновления рядом с установщиком, когда
        /// обмен не идёт и запущена ожидаемая версия.
        /// </summary>
        public static async Task Cleanup()
        {
            // Up to 30 rounds, one second apart, while the lock is busy or files stay locked.
            for (int i = 0; i < 30; i++)
            {
                try
                {
                    using (var mutex = new Mutex(false, MutexName, out _))
                    {
                        bool acquired;
                        // Zero wait: a busy lock means a swap or restore is under way, so this
                        // round is skipped.
                        try { acquired = mutex.WaitOne(0); }
                        catch (AbandonedMutexException) { acquired = true; }
                        if (acquired)
                        {
                            try
                            {
                                // Stops without deleting while a restore is owed, or when the file
                                // on disk is not the running version.
                                if (_restorePending || VersionOf(ExePath) != Current) break;
                                // The trailing wildcard also covers the renamed leftovers that
                                // Discard creates.
                                foreach (var mask in new[] { ".nyx-old*", ".nyx-new*" })
                                    foreach (var f in Directory.GetFiles(Path.GetDirectoryName(ExePath), FileName + mask))
                                        DeleteFile(f);
                                break;
                            }
                            finally { mutex.ReleaseMutex(); }
                        }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch { break; }
                // Reached after a busy lock or a file-level error; any other error has already
                // ended the loop.
                await Task.Delay(1000).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Грузит ответ только с того же сервера, что и API, и не больше limit байт.
        /// </summary>
        private static async Task<byte[]> Fetch(Api api, string path, long limit,
            IProgress<double> progress, CancellationToken ct)
        {
            // Only a resolved address with the same scheme and host:port as Api.BaseUrl is
            // fetched.
            var uri = api.Resolve(path);
            var server = new Uri(Api.BaseUrl);
            if (uri.Scheme != server.Scheme || uri.Authority != server.Authority)
                throw new InvalidDataException("Недопустимый адрес обновления.");
            // Срок простоя продлевается с каждым прочитанным куском.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(IdleTimeout);
            return await Fetch(api, uri, limit, progress, idle).ConfigureAwait(false);
        }

        private static async Task<byte[]> Fetch(Api api, Uri uri, long limit,
            IProgress<double> progress, CancellationTokenSource idle)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed and
            // capped.
            using var res = await api.Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead,
                idle.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException("Сервер ответил ошибкой " +
                    ((int)res.StatusCode) + ".");
            // When the idle token fires, the registration disposes the stream, so a read that
            // ignores cancellation still breaks off.
            using (var net = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (idle.Token.Register(() => { try { net.Dispose(); } catch { } }))
            using (var ms = new MemoryStream())
            {
                var buf = new byte[64 * 1024];
                int n;
                try
                {
                    while ((n = await net.ReadAsync(buf, 0, buf.Length, idle.Token).ConfigureAwait(false)) > 0)
                    {
                        // Each chunk resets the idle timer to a full 20 s.
                        idle.CancelAfter(IdleTimeout);
                        // Checked before writing: with limit 262144 and 229376 bytes held, a
                        // 65536-byte chunk gives 294912 and throws.
                        if (ms.Length + n > limit)
                            throw new InvalidDataException("Ответ сервера больше ожидаемого.");
                        ms.Write(buf, 0, n);
                        // Progress is the fraction of limit; for downloads the limit equals the
                        // expected size, so a complete file reports 1.0.
                        progress?.Report(ms.Length / (double)limit);
                    }
                }
                catch (Exception ex) when (idle.IsCancellationRequested && !(ex is OperationCanceledException))
                {
                    // Errors caused by the disposed stream after a timeout are reported as
                    // cancellation instead.
                    throw new OperationCanceledException(idle.Token);
                }
                // Catches a timeout that fired without an exception, so a partial body is not
                // returned.
                idle.Token.ThrowIfCancellationRequested();
                return ms.ToArray();
            }
        }

        private static Version ReadVersion(string path)
        {
            try
            {
                // Reads assembly metadata from the file without loading the assembly into the
                // process.
                var name = AssemblyName.GetAssemblyName(path);
                return name.Name == AssemblyTitle ? new Version(name.Version.ToString(3)) : null;
            }
            catch (BadImageFormatException)
            {
                // Not a .NET file, so not one of our versions.
                return null;
            }
        }

        private static Version VersionOf(string path)
        {
            // Any failure, including a missing or locked file, counts as no version.
            try { return ReadVersion(path); } catch { return null; }
        }

        private static string HashOf(string path)
        {
            // The sharing flags allow hashing a file that another process holds open for writing
            // or deletion.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return Hex(sha.ComputeHash(f));
        }

        /// <summary>
        /// Короткий случайный хвост для временных имён.
        /// </summary>
        private static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Holds a single hash, so marking a new release replaces any earlier mark.
        /// </summary>
        private static string FailedFile => Path.Combine(AppPaths.Ensure(), "update-failed.txt");

        private static void ClearFailed(ClientRelease r)
        {
            _failedSha = null;
            // Deletes the file only if it records this release; a mark for another release stays.
            try { if (FailedSha() == r.Sha256) File.Delete(FailedFile); } catch { }
        }

        // Если записать файл не удалось, провал помнится в памяти.
        private static void MarkFailed(ClientRelease r)
        {
            // A successful write makes the file the source of truth, so the memory copy is
            // cleared.
            try { File.WriteAllText(FailedFile, r.Sha256); _failedSha = null; }
            catch { _failedSha = r.Sha256; }
        }

        private static void Log(string text)
        {
            try
            {
                var dir = AppPaths.Ensure();
                // Each line holds the local time in sortable form, the running version and the
                // message.
                File.AppendAllText(Path.Combine(dir, "update.log"),
                    DateTime.Now.ToString("s") + " v" + AppPaths.Version + " " + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Удаляет файл; ссылку вместо файла не трогает.
        /// </summary>
        private static void DeleteFile(string path)
        {
            var f = new FileInfo(path);
            if (!f.Exists) return;
            // A reparse point under these names is refused with an exception rather than deleted.
            if ((f.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Рядом с установщиком лежит ссылка вместо файла.");
            // «Только чтение» снимается, иначе такой файл не удалить.
            if (f.IsReadOnly) f.IsReadOnly = false;
            f.Delete();
        }

        /// <summary>
        /// Удаляет файл, а если удалить нельзя — уводит его под случайное имя,
        /// чтобы освободить само имя.
        /// </summary>
        private static void Discard(string path)
        {
            // If deletion fails, the file is renamed, e.g. X.nyx-old becomes X.nyx-old-1a2b3c4d,
            // which frees the original name; a failed rename propagates.
            try { DeleteFile(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { File.Move(path, path + "-" + Tag()); }
        }

        /// <summary>
        /// Повторяет действие до десяти раз при отказах файлового уровня.
        /// </summary>
        private static void Retry(Action action)
        {
            // Attempts 0 to 9 sleep 200 ms and retry on file errors; the eleventh failure, or any
            // other exception type, propagates.
            for (int n = 0;; n++)
            {
                try { action(); return; }
                catch (Exception ex) when (n < 10 && (ex is IOException || ex is UnauthorizedAccessException))
                { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Session-local event name joined with the per-launch id.
        /// </summary>
        private static string EventName(string id) => "Local\\TalleZa.Installer.Ready." + id;

        private static string PathTag()
        {
            // Upper-casing maps paths that differ only in letter case to one mutex; 24 hex digits
            // keep 96 bits of the hash.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Hex(sha.ComputeHash(System.Text.Encoding.UTF8
                    .GetBytes(ExePath.ToUpperInvariant()))).Substring(0, 24);
        }

        /// <summary>
        /// Lowercase hex without dashes, e.g. bytes 0xAB 0x01 give "ab01".
        /// </summary>
        private static string Hex(byte[] data) => BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();

        /// <summary>
        /// Заключает аргумент в кавычки по правилам командной строки Windows.
        /// </summary>
        private static string Quote(string value)
        {
            // An argument with no space, tab or quote passes unchanged; an empty string falls
            // through and becomes "".
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            var sb = new System.Text.StringBuilder("\"");
            // Counts backslashes not yet written, since their meaning depends on what follows
            // them.
            int pending = 0;
            foreach (var ch in value)
            {
                if (ch == '\\') { pending++; continue; }
                // Backslashes before a quote are doubled, plus one to escape the quote, so a\"
                // becomes a\\\"; elsewhere they stay literal.
                if (ch == '"') sb.Append('\\', pending * 2 + 1); else sb.Append('\\', pending);
                pending = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir x\
            // becomes "C:\dir x\\".
            return sb.Append('\\', pending * 2).Append('"').ToString();
        }
    }
}
