// Stands in for the vendor's web API and sign-in server. It signs the accounts of accounts.json in
// with the OAuth code flow (authorize page, grant code, token and refresh token) and answers the API
// calls the app makes (profile, VPN key, force update, tickets, devices, dedicated IP, remote content,
// dashboard notifications) from that file and the request. Billing is not rebuilt: nothing is sold.
// Start: dotnet run --project stubs/TalveTro.Api.Stub -- --urls http://127.0.0.1:PORT [--data FILE]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var dataPath = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(dataPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
foreach (var name in new[] { "HardMedication", "StrongMedication1", "StrongMedication2" })
    Codec.Keys[name] = app.Configuration[name] ?? data.Keys[name];
var grants = new ConcurrentDictionary<string, Grant>();      // grant code -> pending grant
var linkCodes = new ConcurrentDictionary<string, string>();  // code handed to the app -> grant code
var accessTokens = new ConcurrentDictionary<string, Issued>();
var refreshTokens = new ConcurrentDictionary<string, Issued>();
var selected = new ConcurrentDictionary<string, string>();   // account id -> selected VPN username
var tickets = new ConcurrentQueue<(string Account, string Subject, string Comment)>();

static string NewToken(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static IResult Reply(int code, string message, object? body) =>
    Results.Json(new { header = new { response_code = code, message }, body }, statusCode: code);

Account? Caller(HttpContext ctx)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    return accessTokens.TryGetValue(auth[7..].Trim(), out var issued) && issued.Expires > DateTime.UtcNow
        ? data.Accounts.First(a => a.Id == issued.AccountId) : null;
}

VpnUser? SelectedUser(Account a) =>
    a.VpnUsers.FirstOrDefault(u => selected.TryGetValue(a.Id, out var name) && u.Username == name) ?? a.VpnUsers.FirstOrDefault();

// The status the app reads: Disabled/InActive as the data says; past the expiry date an account
// keeps working for GraceDays (grace period), then it is Expired.
(string Status, bool Grace, int Days) State(VpnUser u)
{
    if (u.Status != "Active") return (u.Status, false, 0);
    var left = (int)Math.Ceiling((DateTime.Parse(u.Expiry).AddDays(1) - DateTime.UtcNow).TotalDays);
    if (left > 0) return ("Active", false, left);
    return left + data.GraceDays > 0 ? ("Active", true, left + data.GraceDays) : ("Expired", false, 0);
}

string Page(string title, string inner) =>
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body style=\"font-family:sans-serif;max-width:24em;margin:3em auto\"><h2>{title}</h2>{inner}</body></html>";

IResult SignInForm(Dictionary<string, string> q, string? error)
{
    var hidden = string.Concat(new[] { "client_id", "redirect_uri", "state", "code_challenge", "code_challenge_method" }
        .Select(k => $"<input type=\"hidden\" name=\"{k}\" value=\"{WebUtility.HtmlEncode(q.TryGetValue(k, out var v) ? v : "")}\">"));
    var err = error is null ? "" : $"<p style=\"color:#b00\">{WebUtility.HtmlEncode(error)}</p>";
    return Results.Content(Page("Sign in", $"{err}<form method=\"post\" action=\"/oauth/authorize\">{hidden}" +
        "<p><input name=\"email\" type=\"email\" placeholder=\"Email\" required></p><p><input name=\"password\" type=\"password\" placeholder=\"Password\" required></p>" +
        "<p><button type=\"submit\">Sign in</button></p></form>"), "text/html", statusCode: error is null ? 200 : 401);
}

string? BadClient(Dictionary<string, string> q) =>
    q.GetValueOrDefault("client_id") != data.ClientId ? "Unknown client."
    : !data.RedirectUris.Contains(q.GetValueOrDefault("redirect_uri") ?? "") ? "This redirect address is not registered."
    : null;

// ---- Sign-in server ----
app.MapGet("/oauth/authorize", (HttpRequest req) =>
{
    var query = req.Query.ToDictionary(k => k.Key, k => k.Value.ToString());
    var bad = BadClient(query) ?? (query.GetValueOrDefault("response_type") != "code" ? "Only the code flow is offered." : null);
    return bad is null ? SignInForm(query, null) : Results.Content(Page("Sign-in error", WebUtility.HtmlEncode(bad)), "text/html", statusCode: 400);
});

app.MapPost("/oauth/authorize", async (HttpRequest req) =>
{
    var form = (await req.ReadFormAsync()).ToDictionary(k => k.Key, k => k.Value.ToString());
    var bad = BadClient(form);
    if (bad is not null) return Results.Content(Page("Sign-in error", WebUtility.HtmlEncode(bad)), "text/html", statusCode: 400);
    var account = data.Accounts.FirstOrDefault(a => string.Equals(a.Email, form.GetValueOrDefault("email")?.Trim(), StringComparison.OrdinalIgnoreCase)
                                                    && a.Password == form.GetValueOrDefault("password"));
    if (account is null) return SignInForm(form, "The email or password is wrong.");
    var grant = NewToken(32);
    grants[grant] = new Grant(account.Id, form["redirect_uri"], form.GetValueOrDefault("code_challenge") ?? "", DateTime.UtcNow.AddSeconds(data.GrantSeconds));
    // The code handed to the app is short enough to be typed in when the redirect can't reach it.
    var link = Convert.ToHexString(RandomNumberGenerator.GetBytes(5));
    linkCodes[link] = grant;
    var state = form.GetValueOrDefault("state");
    return Results.Redirect($"/oauth/complete?code={link}" + (string.IsNullOrEmpty(state) ? "" : $"&state={Uri.EscapeDataString(state)}"));
});

// The signed-in page on the sign-in server's own origin: the app's in-app browser takes the code
// from this page's address; a system browser is sent on to the app's redirect, and the code is
// shown for typing in.
app.MapGet("/oauth/complete", (string code, string? state) =>
{
    if (!linkCodes.TryGetValue(code, out var grant) || !grants.TryGetValue(grant, out var grantInfo))
        return Results.Content(Page("Sign-in error", "This sign-in has expired."), "text/html", statusCode: 400);
    var target = WebUtility.HtmlEncode($"{grantInfo.RedirectUri}?code={code}" + (string.IsNullOrEmpty(state) ? "" : $"&state={Uri.EscapeDataString(state)}"));
    return Results.Content(Page("Signed in", $"<p>Your code: <b>{code}</b></p><p><a id=\"open\" href=\"{target}\">Open TALVETRO</a></p>" +
        "<script>if (!(window.chrome && window.chrome.webview)) document.getElementById('open').click();</script>"), "text/html");
});

// The app trades the code it was handed for the grant code, which travels encoded.
app.MapPost("/oauth/code", async (HttpRequest req) =>
{
    var code = (await req.ReadFormAsync())["code"].ToString().Trim().ToUpperInvariant();
    if (!linkCodes.TryRemove(code, out var grant) || !grants.TryGetValue(grant, out var grantInfo) || grantInfo.Expires < DateTime.UtcNow)
        return Results.Json(new { error = "invalid_code" }, statusCode: 400);
    return Results.Json(new { AuthCode = new { Code = Codec.EncodeGrantCode(grant), ExpiresIn = (int)(grantInfo.Expires - DateTime.UtcNow).TotalSeconds } });
});

app.MapPost("/oauth/token", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string accountId;
    if (form["grant_type"] == "authorization_code")
    {
        if (!grants.TryRemove(form["code"].ToString(), out var grantInfo) || grantInfo.Expires < DateTime.UtcNow || grantInfo.RedirectUri != form["redirect_uri"])
            return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        var verifier = form["code_verifier"].ToString();
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (grantInfo.Challenge.Length > 0 && challenge != grantInfo.Challenge)
            return Results.Json(new { error = "invalid_grant", error_description = "code_verifier does not match" }, statusCode: 400);
        accountId = grantInfo.AccountId;
    }
    else if (form["grant_type"] == "refresh_token")
    {
        // A refresh token is good once: it is replaced by the new one.
        if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var issued) || issued.Expires < DateTime.UtcNow)
            return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        accountId = issued.AccountId;
    }
    else return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);

    var (access, refresh) = (NewToken(32), NewToken(32));
    accessTokens[access] = new Issued(accountId, DateTime.UtcNow.AddSeconds(data.AccessTokenSeconds));
    refreshTokens[refresh] = new Issued(accountId, DateTime.UtcNow.AddSeconds(data.RefreshTokenSeconds));
    return Results.Json(new
    {
        access_token = access, token_type = "Bearer", expires_in = data.AccessTokenSeconds,
        refresh_token = refresh, refresh_token_expires_in = data.RefreshTokenSeconds, user_id = accountId
    });
});

// ---- Web API (bearer token) ----
var api = app.MapGroup("/api/v1").AddEndpointFilter(async (ctx, next) =>
    Caller(ctx.HttpContext) is null ? Reply(401, "The access token is missing, unknown or expired.", null) : await next(ctx));

api.MapGet("/user/profile", (HttpContext ctx) =>
{
    var a = Caller(ctx)!;
    var sel = SelectedUser(a);
    var st = sel is null ? ("", false, 0) : State(sel);
    return Reply(200, "OK", new
    {
        a.Email, a.Name, Username = a.Email, ClientId = a.ClientId.ToString(), ClientName = a.Name,
        ClientType = sel?.Plan ?? "unpaid", a.BillingCycle, a.Method, a.DesiredOutcome,
        VPNUsername = sel?.Username, Status = st.Item1, ExpiryDate = sel?.Expiry, GracePeriod = st.Item2, DaysRemaining = st.Item3,
        VPNUsers = a.VpnUsers.Select(u => new { username = u.Username, status = State(u).Status, expiry_reason = u.ExpiryReason, is_selected = selected.GetValueOrDefault(a.Id) == u.Username }),
        ActiveAddons = (sel?.Addons ?? []).Select(s => data.Addons.First(d => d.Slug == s)).Select(d => new { d.Slug, Title = d.Name, Expiry = sel!.Expiry }),
        DedicatedIpDetail = new { ip = sel?.DedicatedIp?.Ip, iso = sel?.DedicatedIp?.Iso, hosts = sel?.DedicatedIp?.Hosts }
    });
});

api.MapPost("/user/accountinfo", async (HttpContext ctx) =>
{
    var a = Caller(ctx)!;
    var form = await ctx.Request.ReadFormAsync();
    // A restored session asks without the id (the app keeps it only from a fresh sign-in).
    if (!string.IsNullOrEmpty(form["uuid"]) && form["uuid"] != a.Id) return Reply(403, "This device is not signed in to the account.", null);
    var user = a.VpnUsers.FirstOrDefault(u => string.Equals(u.Username, form["username"], StringComparison.OrdinalIgnoreCase));
    if (user is null) return Reply(404, "No such VPN username on this account.", null);
    selected[a.Id] = user.Username;
    return Reply(200, "OK", new { password = Codec.EncodeVpnPassword(user.Password) });
});

// Asked before sign-in: no token needed.
app.MapGet("/api/v1/app/force-update", (string? version) =>
{
    var forceUpdate = data.ForceUpdate;
    var forced = Version.TryParse(version, out var appVersion) && appVersion < Version.Parse(forceUpdate.MinimumVersion);
    return Reply(200, "OK", new
    {
        version = forceUpdate.LatestVersion, forcedVersion = forced ? 1 : 0,
        release_note_url = forceUpdate.ReleaseNoteUrl, app_binary_url = forceUpdate.BinaryUrl, application_hash = forceUpdate.BinarySha256
    });
});

api.MapPost("/support/tickets", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    var comment = form["comment"].ToString().Trim();
    if (comment.Length == 0) return Reply(422, "The ticket has no text.", new { status = "failed", ticket_id = "" });
    tickets.Enqueue((Caller(ctx)!.Email, form["subject"].ToString(), comment));
    return Reply(200, "OK", new { status = "success", ticket_id = (40000 + tickets.Count).ToString() });
});

app.MapGet("/api/v1/app/setup-devices", () => Reply(200, "OK", DevicesBody()));

object DevicesBody() => new
{
    setup_devices = data.Devices.Select(d => new
    {
        d.title, d.url, light_x1 = d.image
    })
};

// The dedicated IP must belong to the caller's selected VPN user.
DedicatedIp? OwnIp(HttpContext ctx, string? ip) =>
    SelectedUser(Caller(ctx)!)?.DedicatedIp is { } dedicatedIp && dedicatedIp.Ip == ip ? dedicatedIp : null;

api.MapGet("/dedicated-ip/connection", (HttpContext ctx, string? ip) =>
    OwnIp(ctx, ip) is { } dedicatedIp ? Reply(200, "OK", new { connected = dedicatedIp.InUse }) : Reply(404, "Unknown dedicated IP.", null));

api.MapPost("/dedicated-ip/kill", async (HttpContext ctx) =>
{
    var dedicatedIp = OwnIp(ctx, (await ctx.Request.ReadFormAsync())["ip"]);
    if (dedicatedIp is null) return Reply(404, "Unknown dedicated IP.", null);
    var wasInUse = dedicatedIp.InUse;
    dedicatedIp.InUse = false;
    return Reply(200, wasInUse ? "Session ended." : "No session was open.", null);
});

api.MapGet("/dashboard/notifications", (HttpContext ctx) =>
{
    var a = Caller(ctx)!;
    var sel = SelectedUser(a);
    var st = sel is null ? default : State(sel);
    var audience = sel is null ? "unpaid" : st.Grace ? "grace" : st.Status.ToLowerInvariant();
    var n = data.Notifications.FirstOrDefault(x => x.Audience == audience && DateTime.Parse(x.From) <= DateTime.UtcNow && DateTime.UtcNow < DateTime.Parse(x.To).AddDays(1));
    return Reply(200, "OK", n is null ? null : new { n.Title, Message = n.Message.Replace("{days}", st.Days.ToString()), n.Url });
});

// ---- Remote content (no sign-in needed): "<slug>-<locale>" or "<slug>" ----
app.MapGet("/content/{name}", (string name) =>
{
    string Locale(string slug) => name.Length > slug.Length + 1 ? name[(slug.Length + 1)..] : "en-US";
    if (name.StartsWith("remoteconfig"))
    {
        var cfg = data.RemoteConfig.GetValueOrDefault(Locale("remoteconfig")) ?? data.RemoteConfig["en-US"];
        return Results.Json(cfg);
    }
    if (name.StartsWith("dedicated-ip-addon-details"))
    {
        var addon = data.Addons.First(x => x.Slug == "dedicated_ip");
        return Results.Content(Page(addon.Name, $"<p>{addon.Description}</p><p>{addon.Price}</p><p lang=\"{Locale("dedicated-ip-addon-details")}\">Purchases are not available in this build.</p>"), "text/html");
    }
    if (name == "setup-other-devices") return Results.Json(DevicesBody());
    return Results.NotFound();
});

app.Run();

record StubData(Dictionary<string, string> Keys, string ClientId, string[] RedirectUris, int AccessTokenSeconds, int RefreshTokenSeconds, int GrantSeconds, int GraceDays,
    Account[] Accounts, Addon[] Addons, ForceUpdateInfo ForceUpdate, Device[] Devices, Dictionary<string, JsonObject> RemoteConfig, Notice[] Notifications);
record Account(string Id, string Email, string Password, string Name, int ClientId, string? BillingCycle, string Method, int DesiredOutcome, VpnUser[] VpnUsers);
record VpnUser(string Username, string Password, string Status, string Plan, string Expiry, string? ExpiryReason, string[]? Addons, DedicatedIp? DedicatedIp);
class DedicatedIp { public string Ip { get; set; } = ""; public string Iso { get; set; } = ""; public bool InUse { get; set; } public JsonArray? Hosts { get; set; } }
record Addon(string Slug, string Name, string Price, string Description);
record ForceUpdateInfo(string LatestVersion, string MinimumVersion, string ReleaseNoteUrl, string BinaryUrl, string BinarySha256);
record Device(string title, string image, string url);
record Notice(string Id, string Audience, string Title, string Message, string Url, string From, string To);
record Grant(string AccountId, string RedirectUri, string Challenge, DateTime Expires);
record Issued(string AccountId, DateTime Expires);
