// A development stand-in for the TalleZa server (api-protocol.md), for loopback only: it listens
// where --urls says, http://127.0.0.1:5080 by default, and the installer is pointed at it with
// --api. It does the real work for what it serves: sign-in codes made and checked per e-mail
// (given back as devCode), bearer tokens and sessions in memory, the catalog from catalog.json and
// the vote from poll.json with votes counted per account, and the art the catalog names from assets/
// (blank placeholders: one flat colour per image). Everything else says no: billing answers
// unpaid (every product "locked", /access 403 not_owned), the licence server always refuses,
// membership answers not_subscribed and Telegram is not linked.
using Microsoft.Extensions.FileProviders;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All));
var app = builder.Build();

var web = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };
var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!;
var slugs = catalog["products"]!.AsArray().Select(p => (string)p!["slug"]!).ToHashSet();
foreach (var p in catalog["products"]!.AsArray()) p!["access"] = "locked"; // billing answers unpaid
var catalogJson = catalog.ToJsonString(web);
var poll = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "poll.json")))!["games"].Deserialize<List<Game>>(web)!;
var voters = poll.ToDictionary(g => g.Id, _ => new HashSet<string>()); // game id → e-mails that voted for it
var codes = new ConcurrentDictionary<string, string>();    // e-mail → its last sign-in code
var sessions = new ConcurrentDictionary<string, string>(); // token → e-mail

IResult Fail(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);
IResult LoginRequired() => Fail(401, "login_required", "Сначала войди в аккаунт TalleZa.");
string? Token(HttpContext ctx)
{
    var h = ctx.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..].Trim() : null;
}
string? Account(HttpContext ctx) => Token(ctx) is string t && sessions.TryGetValue(t, out var email) ? email : null;
async Task<JsonObject> Body(HttpContext ctx)
{
    try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}
string Str(JsonObject body, string key) => body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
object Games(string? email)
{
    lock (voters)
        return new
        {
            games = poll.Select(g => new
            {
                id = g.Id, title = g.Title, votes = g.Votes + voters[g.Id].Count,
                voted = email != null && voters[g.Id].Contains(email), cover = g.Cover, find = g.Find
            }).ToList()
        };
}

// The catalog's art; a path that is not there falls through to 404. It needs no session.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "assets")),
    RequestPath = "/assets"
});

// A token this server did not give, or has ended, is a session gone; signing in needs none.
app.Use(async (ctx, next) =>
{
    if (Token(ctx) is string t && !sessions.ContainsKey(t)
        && !ctx.Request.Path.StartsWithSegments("/api/v1/auth/start") && !ctx.Request.Path.StartsWithSegments("/api/v1/auth/verify"))
    {
        await Fail(401, "session_expired", "Вход устарел. Войди в аккаунт заново.").ExecuteAsync(ctx);
        return;
    }
    await next();
});

var api = app.MapGroup("/api/v1");

api.MapPost("/auth/start", async (HttpContext ctx) =>
{
    var email = Str(await Body(ctx), "email").Trim().ToLowerInvariant();
    if (email.Length > 190 || !Regex.IsMatch(email, @"\A[^@\s]+@[^@\s]+\.[^@\s]+\z"))
        return Fail(400, "email_invalid", "Проверь адрес почты: в нём ошибка.");
    var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
    codes[email] = code;
    return Results.Json(new { devCode = code });
});

api.MapPost("/auth/verify", async (HttpContext ctx) =>
{
    var body = await Body(ctx);
    var email = Str(body, "email").Trim().ToLowerInvariant();
    // A code signs in once; a wrong one leaves it standing.
    if (!codes.TryGetValue(email, out var code) || Str(body, "code").Trim() != code || !codes.TryRemove(new(email, code)))
        return Fail(400, "code_wrong", "Код не подошёл. Проверь его или запроси новый.");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    sessions[token] = email;
    return Results.Json(new { email, token });
});

api.MapPost("/auth/logout", (HttpContext ctx) =>
{
    if (Token(ctx) is string t) sessions.TryRemove(t, out _);
    return Results.Json(new { });
});

api.MapGet("/catalog", () => Results.Text(catalogJson, "application/json; charset=utf-8"));

api.MapPost("/access", async (HttpContext ctx) =>
{
    if (Account(ctx) == null) return LoginRequired();
    if (!slugs.Contains(Str(await Body(ctx), "product"))) return Fail(404, "product_unknown", "Такого пакета нет в каталоге.");
    return Fail(403, "not_owned", "Этот пакет не куплен: оформи подписку, и он откроется.");
});

IResult LicenseDenied(HttpContext ctx) => Account(ctx) == null ? LoginRequired()
    : Fail(403, "license_denied", "Сервер лицензий отказал: лицензия на этот ПК не выдана.");
api.MapPost("/license", LicenseDenied);
api.MapPost("/license/reset", LicenseDenied);
api.MapPost("/license/check", (HttpContext ctx) => Account(ctx) == null ? LoginRequired() : Results.Json(new { state = "denied" }));

IResult NotSubscribed(HttpContext ctx) => Account(ctx) == null ? LoginRequired()
    : Fail(403, "not_subscribed", "Подписка не найдена: оформи её на Boosty или Patreon.");
api.MapPost("/membership/bind", NotSubscribed);
api.MapPost("/membership/key", NotSubscribed);

api.MapGet("/telegram/status", (HttpContext ctx) => Account(ctx) == null ? LoginRequired()
    : Results.Json(new { ready = true, linked = false, member = (bool?)null, username = (string?)null }));
api.MapPost("/telegram/link", (HttpContext ctx) => Account(ctx) == null ? LoginRequired()
    : Fail(503, "telegram_unavailable", "Telegram на тестовом сервере не подключён."));

api.MapGet("/poll", (HttpContext ctx) => Results.Json(Games(Account(ctx))));

api.MapPost("/poll/vote", async (HttpContext ctx) =>
{
    var email = Account(ctx);
    if (email == null) return LoginRequired();
    var body = await Body(ctx);
    if (!voters.TryGetValue(Str(body, "id"), out var set)) return Fail(404, "poll_unknown", "Этой игры нет в голосовании.");
    lock (voters)
        if (body["vote"] is JsonValue v && v.TryGetValue<bool>(out var vote) && vote) set.Add(email);
        else set.Remove(email);
    return Results.Json(Games(email));
});

api.MapGet("/client/release", () => Results.Json(new { release = (string?)null }));

app.Run();

record Game(string Id, string Title, int Votes, string Cover, string Find);
