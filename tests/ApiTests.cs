using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    /// <summary>The server stand-in (stubs/ApiServer) run from its build output on a free loopback port.</summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Url;
        private readonly Process _server;

        public StandIn()
        {
            // tests/bin/<Configuration>/net48 → stubs/ApiServer/bin/<Configuration>/net10.0
            var here = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath));
            var dll = Path.Combine(here.Parent.Parent.Parent.Parent.FullName, "stubs", "ApiServer", "bin", here.Parent.Name, "net10.0", "ApiServer.dll");
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            _server.OutputDataReceived += delegate { };
            _server.ErrorDataReceived += delegate { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            var until = DateTime.UtcNow.AddSeconds(30);
            using (var http = new HttpClient())
                while (true)
                {
                    try { http.GetStringAsync(Url + "/api/v1/client/release").Wait(); return; }
                    catch (AggregateException) when (!_server.HasExited && DateTime.UtcNow < until) { Thread.Sleep(200); }
                    catch (AggregateException) { Dispose(); throw new InvalidOperationException("The stand-in did not start: " + dll); }
                }
        }

        public void Dispose()
        {
            if (!_server.HasExited) _server.Kill();
            _server.WaitForExit(5000);
            _server.Dispose();
        }
    }

    public class ApiTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly string _data = Path.Combine(Path.GetTempPath(), "talleza-api-" + Guid.NewGuid().ToString("N"));

        public ApiTests(StandIn server)
        {
            Api.BaseUrl = server.Url;
            AppPaths.DataDir = _data;
            GameLicense.Dir = Path.Combine(_data, "licenses");
        }

        public void Dispose() { if (Directory.Exists(_data)) Directory.Delete(_data, true); }

        private static async Task<Api> SignedIn(string email)
        {
            var api = new Api();
            await api.AuthVerify(email, await api.AuthStart(email));
            return api;
        }

        [Fact]
        public async Task SignInTakesTheCodeRefusesAWrongOneAndKeepsTheSession()
        {
            var api = new Api();
            var code = await api.AuthStart("reader@example.com");
            Assert.Matches(@"^\d{6}$", code);
            var wrong = await Assert.ThrowsAsync<ApiException>(() => api.AuthVerify("reader@example.com", code == "000000" ? "111111" : "000000"));
            Assert.Equal("code_wrong", wrong.Code);
            Assert.Null(api.Session);
            await api.AuthVerify("reader@example.com", code);
            Assert.Equal("reader@example.com", api.Session.Email);
            Assert.Equal(api.Session.Token, new Api().Session.Token);
        }

        [Fact]
        public async Task LogoutAndA401ForgetTheSession()
        {
            var api = await SignedIn("leaver@example.com");
            var token = api.Session.Token;
            await api.Logout();
            Assert.Null(api.Session);
            Assert.Null(new Api().Session);

            // The token the server has ended: the next request is a 401 and the saved session goes.
            new Session { Email = "leaver@example.com", Token = token }.Save();
            var stale = new Api();
            Assert.NotNull(stale.Session);
            var gone = await Assert.ThrowsAsync<ApiException>(() => stale.Catalog());
            Assert.True(gone.IsAuth);
            Assert.Null(stale.Session);
            Assert.Null(new Api().Session);
        }

        [Fact]
        public async Task CatalogIsReadAndLockedAccessRefused()
        {
            var api = await SignedIn("buyer@example.com");
            var catalog = await api.Catalog();
            var first = catalog.Products[0];
            Assert.Equal("desert-stalker-subscription", first.Slug);
            Assert.True(first.InSubscriptionCatalog && first.HasPrice);
            Assert.All(catalog.Products, p => Assert.Equal("locked", p.Access));
            Assert.Equal(new[] { "site", "support", "boosty" }, catalog.Links.Keys);

            var refused = await Assert.ThrowsAsync<ApiException>(() => api.Access(first));
            Assert.Equal("not_owned", refused.Code);
            Assert.NotNull(api.Session);
        }

        [Fact]
        public async Task VotesAreCountedPerAccountAndNeedASignIn()
        {
            var guest = await Assert.ThrowsAsync<ApiException>(() => new Api().PollVote("gta-5", true, default));
            Assert.Equal("login_required", guest.Code);

            var api = await SignedIn("voter@example.com");
            var before = (await api.Poll(default)).Single(g => g.Id == "gta-5");
            Assert.False(before.Voted);
            var voted = (await api.PollVote("gta-5", true, default)).Single(g => g.Id == "gta-5");
            Assert.True(voted.Voted);
            Assert.Equal(before.Votes + 1, voted.Votes);
            Assert.True((await api.Poll(default)).Single(g => g.Id == "gta-5").Voted);
            var undone = (await api.PollVote("gta-5", false, default)).Single(g => g.Id == "gta-5");
            Assert.False(undone.Voted);
            Assert.Equal(before.Votes, undone.Votes);
        }

        [Fact]
        public async Task TheLicenceServerRefusesAndTheStateFollows()
        {
            var api = await SignedIn("player@example.com");
            var refused = await Assert.ThrowsAsync<ApiException>(() => api.IssueLicense("desert-stalker-subscription"));
            Assert.True(api.IsDenied(refused));
            Assert.Equal(LicenseState.Denied, GameLicense.State("desert-stalker-subscription"));
            Assert.True(GameLicense.NeedsRefresh("desert-stalker-subscription"));

            Assert.Equal(LicenseState.None, GameLicense.State("the-freak-circus-subscription"));
            await api.CheckLicense("the-freak-circus-subscription");
            Assert.Equal(LicenseState.Denied, GameLicense.State("the-freak-circus-subscription"));

            Assert.Equal("license_denied", (await Assert.ThrowsAsync<ApiException>(() => api.MachineReset())).Code);
        }

        private static readonly string Sha = new string('a', 64);

        /// <summary>An access answer around a one-file manifest, as Access hands it on once the signature is checked.</summary>
        private static J Answer(string product, string version, Dictionary<string, object> answer)
        {
            var manifest = J.Write(new
            {
                formatVersion = 1, product, version, gameVersion = "1.0.7", size = 10,
                files = new[] { new { path = "Data/a.pak", size = 10, sha256 = Sha } }
            });
            answer["manifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest));
            answer["sig"] = "";
            answer["grant"] = "g1";
            answer["fileBase"] = "/files";
            return J.Parse(J.Write(answer));
        }

        [Fact]
        public void GrantReadsCdnLinksMirrorsAndPolicy()
        {
            var grant = Api.Grant(new Product { Slug = GraphicsCdnFile.Product }, Answer(GraphicsCdnFile.Product, "2.1", new Dictionary<string, object>
            {
                ["cdnFiles"] = new[] { new { sha256 = Sha, size = 10, expires = 1900000000, url = "https://" + GraphicsCdnFile.Host + "/objects/" + Sha + "?token=t&expires=1900000000" } },
                ["freeCdnFiles"] = new[] { new { sha256 = Sha, size = 10, expires = 1900000000, url = "https://" + GraphicsCdnFile.FreeHost + "/objects/" + Sha + "?md5=m&expires=1900000000" } },
                ["freePolicy"] = new { minBytesPerSecond = 2048, windowSeconds = 30 }
            }));
            var file = grant.Manifest.Files.Single();
            Assert.Equal("g1", grant.Grant);
            Assert.Equal(GraphicsCdnFile.Host, grant.CdnFor(file).Url.Host);
            Assert.Equal(GraphicsCdnFile.FreeHost, grant.FreeCdnFor(file).Url.Host);
            Assert.Equal(2048, grant.FreePolicy.MinBytesPerSecond);
            Assert.Equal(TimeSpan.FromSeconds(30), grant.FreePolicy.Window);

            // A Saya release other than the marked-copy one, yet the server sends a copy delivery.
            var saya = new Product { Slug = SayaCopyDelivery.ProductSlug, Version = "1.2" };
            Assert.Throws<InstallException>(() => Api.Grant(saya, Answer(SayaCopyDelivery.ProductSlug, "1.2",
                new Dictionary<string, object> { ["copyDelivery"] = new { mode = SayaCopyDelivery.Capability } })));
        }
    }
}
