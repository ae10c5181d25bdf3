/*
 * End-to-end tests of InstallEngine install, verify, uninstall and moving between folders, run
 * against a temp game folder. The constructor points AppPaths.DataDir and the static Api.BaseUrl
 * at per-test locations. It then starts an HttpListener on a free loopback port that serves file
 * contents by SHA-256. Grant registers contents on that server and hands the engine a manifest
 * whose FileBase points there. Range headers are recorded so a resumed download can be asserted,
 * and Dispose closes the server, which ends the Serve loop, before deleting the temp tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    /// <summary>The engine on temporary game folders, its files served by a loopback server.</summary>
    public class InstallEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and the GUID gives every test its own folder
        /// tree.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "tz-engine-" + Guid.NewGuid().ToString("N"));
        private readonly string game, url;
        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Served contents keyed by lowercase SHA-256 hex. Access is locked because Serve reads the
        /// dictionary on another thread while tests add or clear entries.
        /// </summary>
        private readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
        /// <summary>
        /// Raw Range header values seen by Serve, appended under a lock so tests can check that a
        /// request resumed.
        /// </summary>
        private readonly List<string> ranges = new List<string>();
        private readonly Api api;

        public InstallEngineTests()
        {
            game = Path.Combine(temp, "game");
            Directory.CreateDirectory(game);
            AppPaths.DataDir = Path.Combine(temp, "data");
            // Port 0 lets the OS pick a free port. The probe is stopped right away so HttpListener
            // can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Api.BaseUrl = url.TrimEnd('/');
            api = new Api();
            server.Prefixes.Add(url);
            server.Start();
            // Serve runs unawaited on the thread pool for the lifetime of the test instance.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, and Serve then
            // returns.
            server.Close();
            Directory.Delete(temp, true);
        }

        /// <summary>GET /files/{sha256}?grant=g, with "Range: bytes=N-" answered by 206.</summary>
        private async Task Serve()
        {
            // A request is answered only when grant=g and the last URL segment names a known blob;
            // anything else gets 404. With a Range header the body starts at the given offset and
            // the status is 206. For example, bytes=100- on a 1000-byte blob sends Content-Range
            // bytes 100-999/1000 and 900 bytes.
            while (server.IsListening)
            {
                HttpListenerContext c;
                try { c = await server.GetContextAsync(); }
                catch (Exception) { return; }
                try
                {
                    byte[] data;
                    lock (blobs)
                        if (c.Request.QueryString["grant"] != "g" || !blobs.TryGetValue(c.Request.Url.Segments.Last(), out data)) data = null;
                    if (data == null) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                    long from = 0;
                    string range = c.Request.Headers["Range"];
                    if (range != null)
                    {
                        lock (ranges) ranges.Add(range);
                        // Substring(6) strips "bytes=" and TrimEnd drops the open end, so only the
                        // single form "N-" is understood here.
                        from = long.Parse(range.Substring(6).TrimEnd('-'));
                        c.Response.StatusCode = 206;
                        c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
                    }
                    c.Response.ContentLength64 = data.Length - from;
                    c.Response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
                    c.Response.Close();
                }
                catch (Exception) { } // the client went away (a cancel)
            }
        }

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        private static string Sha(byte[] data)
        {
            // Lowercase hex without dashes, the same form used for blob keys and for the
            // manifest's sha256 values.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Output is fixed for a given seed, so repeated calls give byte-identical data.
        /// </summary>
        private static byte[] Random(int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>A grant as Access would hand it out after its signature check, its files put on the server.</summary>
        private AccessGrant Grant(string slug, params (string path, byte[] data)[] files)
        {
            // Puts each file on the server first. It then writes manifest JSON with format version
            // 1 and the summed size, and parses those same bytes into Manifest, so ManifestBytes
            // and Manifest always describe the same content. Grant "g" is the value Serve demands.
            lock (blobs) foreach (var f in files) blobs[Sha(f.data)] = f.data;
            var bytes = Bytes(J.Write(new
            {
                formatVersion = 1, product = slug, version = "1.0", gameVersion = "1", size = files.Sum(f => (long)f.data.Length),
                files = files.Select(f => new { path = f.path, size = f.data.Length, sha256 = Sha(f.data) }),
            }));
            return new AccessGrant { Manifest = Manifest.From(J.Parse(Encoding.UTF8.GetString(bytes))), ManifestBytes = bytes, Grant = "g", FileBase = url + "files" };
        }

        /// <summary>
        /// Report calls the callback inline, unlike Progress&lt;T&gt;, so a cancel requested inside
        /// it takes effect while the download is still running.
        /// </summary>
        private sealed class Watch : IProgress<InstallProgress>
        {
            private readonly Action<InstallProgress> on;
            public Watch(Action<InstallProgress> on) { this.on = on; }
            public void Report(InstallProgress p) { on(p); }
        }

        [Fact]
        public async Task SelfTestSequenceKeepsTheGamesFiles()
        {
            var store = new InstallStore();
            var product = new Product { Slug = "pack", Title = "Pack" };
            var twin = Random(200000, 1);
            // The files cover four cases: one that replaces an existing game file, an empty file,
            // and two paths with identical content that share a single blob on the server.
            var grant = Grant("pack", ("data/voice.bin", Bytes("озвучка")), ("data/empty.txt", new byte[0]), ("twins/a.bin", twin), ("twins/b.bin", twin));
            // victim exists before install and so must be backed up. save is a game file outside
            // the pack that has to survive every step.
            string victim = Path.Combine(game, "data", "voice.bin"), save = Path.Combine(game, "save.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(victim));
            File.WriteAllText(victim, "оригинал");
            File.WriteAllText(save, "сохранение");
            Func<Task<InstallRecord>> install = () => InstallEngine.Install(api, store, product, game, grant, null, default);
            Func<InstallRecord, bool> backedUp = r => r.Files.Single(f => f.Path == "data/voice.bin").HadBackup;

            // After the first install, Verify finds nothing to report, the overwritten file is
            // marked as backed up, and staging is gone. Both twins and the empty file are written,
            // and the store holds the returned record, which carries the SHA-256 of the manifest
            // bytes.
            var rec = await install();
            Assert.Empty(await InstallEngine.Verify(rec));
            Assert.True(backedUp(rec));
            Assert.False(Directory.Exists(Path.Combine(game, ".talleza", "staging")));
            Assert.Equal(twin, File.ReadAllBytes(Path.Combine(game, "twins", "b.bin")));
            Assert.Equal(0, new FileInfo(Path.Combine(game, "data", "empty.txt")).Length);
            Assert.Same(rec, store.Find("pack"));
            Assert.Equal(Sha(grant.ManifestBytes), rec.StandaloneManifestSha256);

            // The journal is lost: the pack's files are adopted, the original moved aside stays the original.
            store = new InstallStore();
            rec = await install();
            Assert.True(backedUp(rec));
            // stale is a deep copy made through JSON. Uninstalling it after the record has already
            // been removed must still leave the original content in place.
            var stale = J.Read<InstallRecord>(J.Write(rec));
            await InstallEngine.Uninstall(store, rec);
            Assert.Equal("оригинал", File.ReadAllText(victim));
            Assert.Null(store.Find("pack"));
            await InstallEngine.Uninstall(store, stale);
            Assert.Equal("оригинал", File.ReadAllText(victim));

            // A game update after install becomes the new original.
            rec = await install();
            // A change made outside the engine makes Verify report that file's manifest path.
            // Reinstalling then backs up the changed file, so uninstall restores the update, not
            // the first original.
            File.WriteAllText(victim, "новая версия игры");
            Assert.Equal(new[] { "data/voice.bin" }, await InstallEngine.Verify(rec));
            rec = await install();
            Assert.Empty(await InstallEngine.Verify(rec));
            await InstallEngine.Uninstall(store, rec);
            Assert.Equal("новая версия игры", File.ReadAllText(victim));
            Assert.Equal("сохранение", File.ReadAllText(save));
            Assert.False(Directory.Exists(Path.Combine(game, ".talleza")));
            // After the final uninstall only save and victim remain in the game folder.
            Assert.Equal(new[] { save, victim }.OrderBy(x => x), Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(x => x));
        }

        [Fact]
        public async Task CancelResumesFromThePartAndAMoveCarriesTheFiles()
        {
            var store = new InstallStore();
            var product = new Product { Slug = "pack", Title = "Pack" };
            // 1 MiB is large enough that progress is reported before the file completes, so the
            // cancel lands mid-file.
            var big = Random(1 << 20, 2);
            var grant = Grant("pack", ("big.bin", big), ("sub/dir/small.txt", Bytes("x")));
            using (var cts = new CancellationTokenSource())
            {
                // Cancels on the first download report that has any bytes done.
                var stop = new Watch(p => { if (p.Stage == "download" && p.Done > 0) cts.Cancel(); });
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => InstallEngine.Install(api, store, product, game, grant, stop, cts.Token));
            }
            // The partial download stays in staging as the blob's SHA-256 plus .part, shorter than
            // the full file, and no record is committed.
            Assert.InRange(new FileInfo(Path.Combine(game, ".talleza", "staging", Sha(big) + ".part")).Length, 1, big.Length - 1);
            Assert.Empty(store.Records);

            var rec = await InstallEngine.Install(api, store, product, game, grant, null, default);
            // The second install sent a Range header, which shows it resumed from the .part file.
            Assert.Contains(ranges, r => r.StartsWith("bytes="));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(game, "big.bin")));
            Assert.False(Directory.Exists(Path.Combine(game, ".talleza")));

            // Moving to another copy of the game: nothing left on the server, the files come from the previous folder.
            lock (blobs) blobs.Clear();
            string other = Path.Combine(temp, "other");
            Directory.CreateDirectory(other);
            var stages = new List<string>();
            var moved = await InstallEngine.Install(api, store, product, other, grant, new Watch(p => stages.Add(p.Stage)), default);
            Assert.Contains("carry", stages);
            // The store keeps exactly one record, and it is the moved one.
            Assert.Same(moved, store.Records.Single());
            Assert.Empty(await InstallEngine.Verify(rec));
            await InstallEngine.Uninstall(store, moved);
            // Uninstalling the moved record empties the other folder and the store.
            Assert.Empty(Directory.GetFileSystemEntries(other));
            Assert.Empty(store.Records);
        }

        [Fact]
        public async Task AnotherEditionAndAWrongDownloadAreRefused()
        {
            var store = new InstallStore();
            // A record for the base product circus already sits on this game folder.
            var installed = new InstallRecord { Slug = "circus", Title = "Circus", Version = "1", GameDir = game };
            store.Records.Add(installed);
            var grant = Grant("circus-subscription", ("a.txt", Bytes("a")));
            var edition = new Product { Slug = "circus-subscription", Title = "Circus", MembershipBaseProduct = "circus" };
            // The subscription edition names circus as its MembershipBaseProduct, so installing it
            // throws with OtherEdition set to the installed record.
            var ex = await Assert.ThrowsAsync<InstallException>(() => InstallEngine.Install(api, store, edition, game, grant, null, default));
            Assert.Same(installed, ex.OtherEdition);

            // Bytes other than the signed ones are never applied.
            File.WriteAllText(Path.Combine(game, "a.txt"), "файл игры");
            // The server now returns different bytes for a's hash, so the install throws without
            // OtherEdition, the game's a.txt keeps its content and the store is unchanged.
            lock (blobs) blobs[Sha(Bytes("a"))] = Bytes("b");
            ex = await Assert.ThrowsAsync<InstallException>(() => InstallEngine.Install(api, store, new Product { Slug = "mod", Title = "Mod" }, game, grant, null, default));
            Assert.Null(ex.OtherEdition);
            Assert.Equal("файл игры", File.ReadAllText(Path.Combine(game, "a.txt")));
            Assert.Same(installed, store.Records.Single());
        }
    }
}
