using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalleZa.Installer.Core
{
    /// <summary>The TalleZa server: sign-in, catalog, install grants, licences, vote, Telegram.</summary>
    public sealed class Api
    {
        /// <summary>--api or TALLEZA_API replace it, with a loopback address only.</summary>
        public static string BaseUrl = "https://talleza.com";

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        public Session Session;
        /// <summary>Without a timeout of its own: each call sets its own, downloads run for long.</summary>
        public readonly HttpClient Http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        public Api() { Session = Session.Load(); }

        public sealed class CatalogResult
        {
            public List<Product> Products;
            public Dictionary<string, string> Links;
        }

        public sealed class TelegramState
        {
            public bool Ready, Linked;
            /// <summary>Null when Telegram could not be asked.</summary>
            public bool? Member;
            public string Username;
        }

        public Uri Resolve(string path) { return new Uri(new Uri(BaseUrl), path); }

        /// <summary>
        /// One request. 4xx/5xx become ApiException with the server's code and message; a 401
        /// forgets the session. No connection is "network", a request past its time is "timeout";
        /// the caller's own cancellation stays an OperationCanceledException.
        /// </summary>
        private async Task<J> Send(HttpMethod method, string path, object body, CancellationToken ct)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var request = new HttpRequestMessage(method, Resolve(path)))
            {
                timeout.CancelAfter(RequestTimeout);
                if (body != null) request.Content = new StringContent(J.Write(body), Encoding.UTF8, "application/json");
                if (Session != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
                HttpResponseMessage response;
                try { response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(true); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new ApiException(0, "timeout", "Сервер TalleZa не ответил вовремя. Попробуй ещё раз.");
                }
                catch (HttpRequestException)
                {
                    throw new ApiException(0, "network", "Нет связи с сервером TalleZa. Проверь интернет и попробуй ещё раз.");
                }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    J answer = null;
                    try { answer = J.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(true)); }
                    catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { }
                    if (response.IsSuccessStatusCode && answer != null && !answer.IsNull) return answer;
                    if (status == 401)
                    {
                        Session.Clear();
                        Session = null;
                    }
                    string code = answer == null ? "" : answer["error"].Str(""), message = answer == null ? "" : answer["message"].Str("");
                    throw new ApiException(status, code != "" ? code : "bad_response",
                        message != "" ? message : "Сервер TalleZa ответил ошибкой " + status + ". Попробуй ещё раз чуть позже.", answer);
                }
            }
        }

        private Task<J> Get(string path, CancellationToken ct = default) { return Send(HttpMethod.Get, path, null, ct); }

        private Task<J> Post(string path, object body, CancellationToken ct = default) { return Send(HttpMethod.Post, path, body, ct); }

        /// <summary>Sends the sign-in code to the e-mail. A development server returns the code itself.</summary>
        public async Task<string> AuthStart(string email)
        {
            var j = await Post("/api/v1/auth/start", new { email });
            return j["devCode"].IsNull ? null : j["devCode"].Str();
        }

        public async Task AuthVerify(string email, string code)
        {
            var j = await Post("/api/v1/auth/verify", new { email, code });
            var session = new Session { Email = j["email"].Str(email), Token = j["token"].Str() };
            if (session.Token == "") throw new ApiException(0, "bad_response", "Сервер не выдал вход. Попробуй ещё раз.");
            session.Save();
            Session = session;
        }

        /// <summary>The local session goes even when the server can't be told.</summary>
        public async Task Logout()
        {
            try { await Post("/api/v1/auth/logout", new { }); }
            catch (ApiException) { }
            finally
            {
                Session.Clear();
                Session = null;
            }
        }

        public async Task<CatalogResult> Catalog()
        {
            var j = await Get("/api/v1/catalog");
            var links = new Dictionary<string, string>();
            foreach (var key in new[] { "site", "support", "boosty" })
                if (j["links"][key].Str() != "") links[key] = j["links"][key].Str();
            return new CatalogResult { Products = j["products"].Items.Select(Product.From).ToList(), Links = links };
        }

        /// <summary>
        /// The signed file list of a product and the grant to download it. With check set the
        /// server only confirms access. Both signed manifests (the release's and a paid copy's)
        /// are checked before anything in the answer is read.
        /// </summary>
        public async Task<AccessGrant> Access(Product product, CancellationToken ct = default, bool check = false)
        {
            var j = await Post("/api/v1/access", new { product = product.Slug, check }, ct);
            if (!Signed(j) || !j["copy"].IsNull && !Signed(j["copy"]))
                throw new InstallException("Подпись списка файлов не сошлась. Установка остановлена: сообщи в поддержку TalleZa.");
            return Grant(product, j);
        }

        private static bool Signed(J j)
        {
            byte[] raw;
            try { raw = Convert.FromBase64String(j["manifest"].Str("")); }
            catch (FormatException) { return false; }
            return raw.Length > 0 && ReleaseKey.Verify(raw, j["sig"].Str(""));
        }

        private static Manifest ManifestOf(J signed, out byte[] raw)
        {
            raw = Convert.FromBase64String(signed["manifest"].Str(""));
            return Manifest.From(J.Parse(Encoding.UTF8.GetString(raw)));
        }

        /// <summary>The grant from an access answer whose signatures Access has checked.</summary>
        internal static AccessGrant Grant(Product product, J j)
        {
            var manifest = ManifestOf(j, out var raw);
            PaidCopy copy = null;
            if (!j["copy"].IsNull)
            {
                var c = j["copy"];
                copy = new PaidCopy
                {
                    Mark = c["mark"].Str(), IndependentBits = c["independentBits"].Long(),
                    Files = ManifestOf(c, out _).Files, Manifest = c["manifest"].Str(), Signature = c["sig"].Str()
                };
            }
            return new AccessGrant
            {
                Manifest = manifest, ManifestBytes = raw, ManifestSignature = j["sig"].Str(),
                Grant = j["grant"].Str(), FileBase = j["fileBase"].Str(), Copy = copy,
                CdnFiles = GraphicsCdnFile.Read(j["cdnFiles"], manifest),
                FreeCdnFiles = GraphicsCdnFile.Read(j["freeCdnFiles"], manifest, true),
                FreePolicy = MirrorPolicy.Read(j["freePolicy"]),
                BunnyCopy = SayaCopyDelivery.Read(product, manifest, copy, j),
            };
        }

        public async Task<List<PollGame>> Poll(CancellationToken ct)
        {
            return (await Get("/api/v1/poll", ct))["games"].Items.Select(PollGame.From).ToList();
        }

        public async Task<List<PollGame>> PollVote(string id, bool vote, CancellationToken ct)
        {
            return (await Post("/api/v1/poll/vote", new { id, vote }, ct))["games"].Items.Select(PollGame.From).ToList();
        }

        /// <summary>Whether the account's Telegram is linked and in the subscribers' group; fresh asks Telegram again.</summary>
        public async Task<TelegramState> TelegramStatus(bool fresh, CancellationToken ct)
        {
            var j = await Get("/api/v1/telegram/status" + (fresh ? "?fresh=1" : ""), ct);
            return new TelegramState
            {
                Ready = j["ready"].Bool(), Linked = j["linked"].Bool(),
                Member = j["member"].IsNull ? (bool?)null : j["member"].Bool(),
                Username = j["username"].Str("") == "" ? null : j["username"].Str()
            };
        }

        /// <summary>The Telegram bot link that ties Telegram to this account.</summary>
        public async Task<string> TelegramLinkStart(CancellationToken ct)
        {
            return (await Post("/api/v1/telegram/link", new { }, ct))["url"].Str();
        }

        /// <summary>
        /// A licence for this PC, written through GameLicense; renew asks for a fresh one. A refusal
        /// (403 license_denied) is recorded as Denied and thrown on.
        /// </summary>
        public async Task IssueLicense(string slug, CancellationToken ct = default, bool renew = false)
        {
            J j;
            try { j = await Post("/api/v1/license", new { product = slug, machine = GameLicense.MachineHash(), device = Device.Id, renew }, ct); }
            catch (ApiException ex) when (ex.Status == 403 && ex.Code == "license_denied")
            {
                GameLicense.Record(slug, LicenseState.Denied);
                throw;
            }
            var expires = GameLicense.Expiry(j["expires"].Str(""));
            if (j["id"].Str("") == "" || j["license"].Str("") == "" || expires == null)
                throw new ApiException(0, "bad_response", "Сервер не выдал доступ для этого компьютера. Попробуй ещё раз чуть позже.");
            GameLicense.Save(slug, j["id"].Str(), j["license"].Str(), expires.Value);
        }

        /// <summary>The server's word on this PC's licence, recorded through GameLicense.</summary>
        public async Task CheckLicense(string slug)
        {
            var j = await Post("/api/v1/license/check", new { product = slug, machine = GameLicense.MachineHash() });
            switch (j["state"].Str(""))
            {
                case "active": GameLicense.Record(slug, LicenseState.Active); break;
                case "expired": GameLicense.Record(slug, LicenseState.Expired); break;
                case "denied": GameLicense.Record(slug, LicenseState.Denied); break;
                default: throw new ApiException(0, "bad_response", "Сервер не ответил, действует ли доступ. Попробуй ещё раз чуть позже.");
            }
        }

        /// <summary>The licence server refused this PC or the account (machine_limit and machine_unbound are not refusals).</summary>
        public bool IsDenied(ApiException ex) { return ex.Status == 403 && (ex.Code == "license_denied" || ex.Code == "not_owned"); }

        /// <summary>Frees this account's activations on other computers, so that this PC can take them.</summary>
        public Task MachineReset() { return Post("/api/v1/license/reset", new { machine = GameLicense.MachineHash() }); }

        /// <summary>The game helper's key for a subscription product: one JSON line with the key and the binding.</summary>
        public Task<string> MembershipKey(string product, string group, CancellationToken ct) { return Membership(product, null, group, null, ct); }

        /// <summary>As MembershipKey, for one page of a game version; the reply adds the url the server bound to it.</summary>
        public Task<string> MembershipKeyPage(string product, string version, string group, int page, CancellationToken ct) { return Membership(product, version, group, page, ct); }

        /// <summary>Length of the key inside the server's envelope (AES-256).</summary>
        private const int MembershipKeyLength = 32;

        private async Task<string> Membership(string product, string version, string group, int? page, CancellationToken ct)
        {
            var email = Session?.Email;
            // Without a session Open refuses with 401 no_session.
            using (var recipient = MembershipRecipient.Open(email))
            {
                var license = GameLicense.Id(product);
                var cache = new MembershipBindingCache(email, license, product, version, recipient.KeyId);
                Func<Task<string>> bind = async () => (await Post("/api/v1/membership/bind", new
                {
                    product, version, license, key = recipient.PublicSpki, keyId = recipient.KeyId,
                    device = Device.Id, machine = GameLicense.MachineHash()
                }, ct))["binding"].Str();
                var request = new Dictionary<string, object> { ["product"] = product, ["group"] = group };
                if (page != null)
                {
                    request["version"] = version;
                    request["page"] = page.Value;
                }
                J answer;
                try
                {
                    request["binding"] = await cache.Resolve(bind, false, ct);
                    answer = await Post("/api/v1/membership/key", request, ct);
                }
                catch (ApiException ex) when (ex.Code == "binding_unknown")
                {
                    // The server forgot this device's binding: bind again, once.
                    request["binding"] = await cache.Resolve(bind, true, ct);
                    answer = await Post("/api/v1/membership/key", request, ct);
                }
                var key = recipient.OpenEnvelope(answer["envelope"].Str(""), MembershipKeyLength);
                try
                {
                    var reply = new Dictionary<string, object> { ["key"] = Convert.ToBase64String(key), ["binding"] = request["binding"] };
                    if (page != null) reply["url"] = answer["url"].Str();
                    return J.Write(reply);
                }
                finally { Array.Clear(key, 0, key.Length); }
            }
        }
    }
}
