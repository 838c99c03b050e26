// Stand-in for the outside services UniversalApp talks to, which cannot be had here: the Azure AD
// B2C sign-in (authorize + token), device management and the product/asset catalogue, the
// generic-data (Cosmos) API behind the module pages (alarms, tasks, shifts, access control, store
// modes, safes, perimeter, floor plans, people counting …), organizations, user profiles,
// memberships, dashboard modules and account deletion, tickets, stores, zones and store groups,
// customers, visitation, concierge, signage, the data manager, nominatim geocoding, the SignalR
// negotiate + notification hub, and the kiosk pages. One process on 127.0.0.1, data in memory,
// seeded from seed.json. The app sends every host's request here with the same path.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Backend;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;

// Answers every request from one in-memory store. Each HTTP request goes to Dispatch.Run, which
// reads the body and picks a handler: first the sign-in endpoints Auth.Match knows by their path
// ending, then the Router table filled by Api.Map, and otherwise Api.Fallback. Unless the route is
// anonymous, Dispatch.Run checks the bearer token, then runs the handler and renders its result
// while holding Db.Gate. Notifications a handler records on its Req are pushed once the lock is
// released, to the SignalR group of their tenant. Hub connections join that group through the
// "hub" token that Negotiate issues.
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
var app = builder.Build();

Db.Load(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
Auth.DefaultUser = builder.Configuration["default-user"];
Hub.Context = app.Services.GetRequiredService<IHubContext<NotifyHub>>();
var router = new Router();
Api.Map(router);

app.UseWebSockets();
app.MapHub<NotifyHub>("/client");
app.Map("/{**any}", ctx => Dispatch.Run(ctx, router));
app.Run();

/// <summary>Routes by path pattern; "{name}" binds one segment. The first match wins.</summary>
sealed class Router
{
    readonly List<(string[] Methods, string[] Segs, Func<Req, object?> H, bool Anon)> _routes = [];

    public void Map(string methods, string pattern, Func<Req, object?> h, bool anon = false) =>
        _routes.Add((methods.Split(','), pattern.Split('/', StringSplitOptions.RemoveEmptyEntries), h, anon));

    public (Func<Req, object?> H, bool Anon, Dictionary<string, string> P)? Match(string method, string[] segs)
    {
        foreach (var (methods, pat, h, anon) in _routes)
        {
            if (pat.Length != segs.Length || !methods.Contains(method)) continue;
            var p = new Dictionary<string, string>();
            var ok = true;
            for (var i = 0; i < pat.Length && ok; i++)
                if (pat[i].StartsWith('{')) p[pat[i][1..^1]] = segs[i];
                else ok = string.Equals(pat[i], segs[i], StringComparison.OrdinalIgnoreCase);
            if (ok) return (h, anon, p);
        }
        return null;
    }
}

record Blob(byte[] Data, string Type);
record Html(string Text);
record Redirect(string Url);
record Status(int Code, JsonNode? Body);

/// <summary>One request: its route values, query, body, caller and the notifications it raises.</summary>
sealed class Req(HttpContext ctx)
{
    public HttpContext Ctx { get; } = ctx;
    public Dictionary<string, string> P = new();
    public JsonNode? Body;
    public byte[] Raw = [];
    public IFormCollection? Form;
    public JsonObject? User;
    public JsonObject? Claims;
    public readonly List<(string Tenant, JsonObject Payload)> Notes = [];
    public string[] Segs = [];

    public string this[string k] => P[k];
    public string? Q(string k) => Ctx.Request.Query.TryGetValue(k, out var v) ? v.ToString() : null;
    public string Base => $"{Ctx.Request.Scheme}://{Ctx.Request.Host}";
    public JsonObject Obj => Body as JsonObject ?? throw new HttpError(400, "A JSON object body is required");
    public string UserId => User?.S("id") ?? "";
    public string UserName => User == null ? "system" : $"{User.S("firstName")} {User.S("lastName")}".Trim();
    public string UserEmail => User?.S("email") ?? "";
    public bool Super => J.StrList(User?.G("scopes")).Contains("super.admin");

    public IEnumerable<string> Orgs => (User?.G("organizations") as JsonArray ?? [])
        .OfType<JsonObject>().Where(m => m.S("status") is null or "active").Select(m => m.S("organizationId")!);

    public bool Member(string org) => Super || Orgs.Contains(org);

    /// <summary>The tenant the request works in: the one it names (route, tenant_id, organizationId)
    /// when the caller belongs to it, else the caller's token organization.</summary>
    public string Tenant(string? named = null)
    {
        named ??= P.GetValueOrDefault("org") ?? Q("tenant_id") ?? Q("tenantId") ?? Q("organizationId");
        if (string.IsNullOrEmpty(named))
            return J.Str(Claims?["extension_organizationId"]) is { Length: > 0 } own && Member(own) ? own
                : Orgs.FirstOrDefault() ?? throw new HttpError(403, "The caller belongs to no organization");
        return Member(named) ? named : throw new HttpError(403, $"Not a member of organization {named}");
    }

    public void Note(string tenant, string category, string action, string? id, JsonNode? response, string? title = null)
    {
        Notes.Add((tenant, new JsonObject
        {
            ["tenantId"] = tenant, ["category"] = category, ["action"] = action,
            ["title"] = title ?? $"{char.ToUpperInvariant(category[0])}{category[1..]} {action}", ["message"] = id == null ? null : $"{category} {id} {action}",
            ["silent"] = false, ["userId"] = UserId, ["severity"] = "Info",
            ["url"] = Ctx.Request.Path.Value, ["method"] = Ctx.Request.Method,
            ["request"] = Body?.DeepClone(), ["response"] = response?.DeepClone(),
            ["entityId"] = id, ["timestamp"] = J.Now(),
        }));
    }
}

static class Dispatch
{
    public static async Task Run(HttpContext ctx, Router router)
    {
        var raw = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
        var segs = raw.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var r = new Req(ctx) { Segs = segs };
        int status;
        object? result;
        try
        {
            if (ctx.Request.HasFormContentType) r.Form = await ctx.Request.ReadFormAsync();
            else
            {
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                r.Raw = ms.ToArray();
                var text = Encoding.UTF8.GetString(r.Raw);
                if (ctx.Request.ContentType?.Contains("json") == true && !string.IsNullOrWhiteSpace(text))
                    try { r.Body = JsonNode.Parse(text); } catch (Exception) { throw new HttpError(400, "Malformed JSON body"); }
            }

            var route = Auth.Match(r) ?? router.Match(ctx.Request.Method, segs);
            var (h, anon, p) = route ?? (Api.Fallback, false, new Dictionary<string, string>());
            r.P = p;
            lock (Db.Gate)
            {
                if (!anon) Auth.Authenticate(r);
                result = Render(h(r));
            }
            status = result switch { Status s => s.Code, Redirect => 302, null => 404, _ => 200 };
        }
        catch (HttpError e) { status = e.Status; result = new Status(e.Status, e.Body); }
        catch (Exception e) { status = 500; result = new Status(500, new JsonObject { ["error"] = e.Message }); Console.Error.WriteLine(e); }

        Console.WriteLine($"{ctx.Request.Method} {raw}{ctx.Request.QueryString} -> {status}");
        foreach (var (tenant, payload) in r.Notes) await Hub.Send(tenant, payload);
        ctx.Response.StatusCode = status;
        switch (result)
        {
            case null: await ctx.Response.WriteAsJsonAsync(new { error = "Not found" }); break;
            case Blob b: ctx.Response.ContentType = b.Type; await ctx.Response.Body.WriteAsync(b.Data); break;
            case Html h: ctx.Response.ContentType = "text/html; charset=utf-8"; await ctx.Response.WriteAsync(h.Text); break;
            case Redirect d: ctx.Response.StatusCode = 302; ctx.Response.Headers.Location = d.Url; break;
            case Status s: ctx.Response.ContentType = "application/json"; await ctx.Response.WriteAsync(s.Body?.Json() ?? "null"); break;
            case string json: ctx.Response.ContentType = "application/json"; await ctx.Response.WriteAsync(json); break;
        }
    }

    /// <summary>JSON is written out while the data lock is held, so later writes cannot tear it.</summary>
    static object? Render(object? o) => o switch
    {
        null or Blob or Html or Redirect => o,
        Status s => new Status(s.Code, s.Body?.DeepClone()),
        JsonNode n => n.Json(),
        bool b => b ? new JsonObject { ["ok"] = true }.ToJsonString() : null,
        _ => System.Text.Json.JsonSerializer.Serialize(o),
    };
}

/// <summary>The SignalR hub the negotiate call hands out; each connection joins its organization's group.</summary>
sealed class NotifyHub : Microsoft.AspNetCore.SignalR.Hub
{
    public override async Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext();
        var token = http?.Request.Query["access_token"].ToString();
        if (string.IsNullOrEmpty(token)) token = http?.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        var claims = Tokens.Read(token);
        if (claims == null || J.Str(claims["typ"]) != "hub") { Context.Abort(); return; }
        await Groups.AddToGroupAsync(Context.ConnectionId, J.Str(claims["tenant"])!);
        await base.OnConnectedAsync();
    }
}

static class Hub
{
    public static IHubContext<NotifyHub> Context = null!;
    public static Task Send(string tenant, JsonObject payload) =>
        Context.Clients.Group(tenant).SendAsync("ReceiveNotification", payload.Json());
}

/// <summary>The B2C sign-in stand-in (authorize, token, metadata), bearer checks and SignalR negotiate.</summary>
static class Auth
{
    public const string TenantGuid = "00000000-0000-0000-0000-000000000000";
    public static string? DefaultUser;
    static readonly Dictionary<string, JsonObject> Codes = new();

    public static (Func<Req, object?>, bool, Dictionary<string, string>)? Match(Req r)
    {
        var path = "/" + string.Join('/', r.Segs);
        var policy = r.Segs.Length >= 4 && r.Segs[^3] == "oauth2" ? r.Segs[^4] : "";
        if (path.EndsWith("/oauth2/v2.0/authorize", StringComparison.OrdinalIgnoreCase)) return (q => Authorize(q, policy), true, new());
        if (path.EndsWith("/oauth2/v2.0/token", StringComparison.OrdinalIgnoreCase)) return (q => Token(q, policy), true, new());
        if (path.EndsWith("/.well-known/openid-configuration", StringComparison.OrdinalIgnoreCase)) return (Metadata, true, new());
        // The key set here is always empty, while Azure AD B2C publishes the public RSA keys that
        // verify its tokens. A client that looks for signing keys at this endpoint finds none.
        if (path.EndsWith("/discovery/v2.0/keys", StringComparison.OrdinalIgnoreCase)) return (_ => new JsonObject { ["keys"] = new JsonArray() }, true, new());
        if (path.EndsWith("/discovery/instance", StringComparison.OrdinalIgnoreCase)) return (Instance, true, new());
        if (path.Equals("/api/signalr/negotiate", StringComparison.OrdinalIgnoreCase)) return (Negotiate, false, new());
        return null;
    }

    public static void Authenticate(Req r)
    {
        var header = r.Ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : r.Ctx.Request.Headers["x-b2c-token"].ToString();
        var claims = Tokens.Read(token);
        if (claims == null || J.Str(claims["typ"]) is "refresh" or "hub") throw new HttpError(401, "Missing, invalid or expired bearer token");
        r.Claims = claims;
        r.User = Db.Global("users").Find(J.Str(claims["oid"])) ?? throw new HttpError(401, "Unknown user");
    }

    static object? Authorize(Req r, string policy)
    {
        var redirect = r.Q("redirect_uri") ?? throw new HttpError(400, "redirect_uri is required");
        // Unlike Azure AD B2C, this shows no sign-in page and asks for no password. The user comes
        // from login_hint, else from the default-user setting, else from the first seed user, and
        // a code is handed back at once.
        var hint = r.Q("login_hint") ?? DefaultUser;
        var users = Db.Global("users");
        // Without a hint the first seed user signs in, wherever saves have moved it in the list.
        var user = string.IsNullOrEmpty(hint) ? users.Find(J.Str(Db.Seed["users"]!.AsArray()[0]!["id"])) ?? users.FirstOrDefault()
            : users.FirstOrDefault(u => string.Equals(u.S("email"), hint, StringComparison.OrdinalIgnoreCase));
        if (user == null)
            return Answer(r, redirect, ("error", "access_denied"), ("error_description", "AADB2C90225: unknown user " + hint), ("state", r.Q("state") ?? ""));
        var code = Tokens.B64(RandomNumberGenerator.GetBytes(24));
        Codes[code] = new JsonObject
        {
            ["user"] = user.S("id"), ["client_id"] = r.Q("client_id"), ["redirect_uri"] = redirect, ["policy"] = policy,
            ["challenge"] = r.Q("code_challenge"), ["scope"] = r.Q("scope"), ["nonce"] = r.Q("nonce"),
            ["exp"] = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(),
        };
        return Answer(r, redirect, ("code", code), ("state", r.Q("state") ?? ""));
    }

    /// <summary>Hands the result to the redirect URI: as a self-posting form when the client asks
    /// for response_mode=form_post (MSAL does), else as a 302 with the values in the query.</summary>
    static object Answer(Req r, string redirect, params (string Key, string Value)[] values)
    {
        if (r.Q("response_mode") != "form_post")
            return new Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + string.Join('&', values.Select(v => $"{v.Key}={Uri.EscapeDataString(v.Value)}")));
        var inputs = string.Concat(values.Select(v => $"<input type=\"hidden\" name=\"{v.Key}\" value=\"{WebUtility.HtmlEncode(v.Value)}\"/>\n"));
        return new Html($"<!doctype html><html><body onload=\"document.forms[0].submit()\">\n<form method=\"post\" action=\"{WebUtility.HtmlEncode(redirect)}\">\n{inputs}</form></body></html>");
    }

    static object? Token(Req r, string policy)
    {
        string F(string k) => r.Form?[k].ToString() ?? "";
        JsonObject? user; string scope = F("scope"), clientId = F("client_id"); string? nonce = null;
        switch (F("grant_type"))
        {
            case "authorization_code":
                if (!Codes.Remove(F("code"), out var c) || J.Num(c["exp"]) < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    return Fail("invalid_grant", "AADB2C90080: the authorization code is invalid or has expired");
                if (J.Str(c["redirect_uri"]) != F("redirect_uri")) return Fail("invalid_grant", "redirect_uri does not match");
                if (J.Str(c["challenge"]) is { Length: > 0 } ch && Tokens.B64(SHA256.HashData(Encoding.ASCII.GetBytes(F("code_verifier")))) != ch)
                    return Fail("invalid_grant", "AADB2C90183: the code_verifier does not match");
                user = Db.Global("users").Find(J.Str(c["user"]));
                nonce = J.Str(c["nonce"]);
                if (string.IsNullOrEmpty(scope)) scope = J.Str(c["scope"]) ?? "";
                break;
            case "refresh_token":
                var rt = Tokens.Read(F("refresh_token"));
                if (rt == null || J.Str(rt["typ"]) != "refresh") return Fail("invalid_grant", "AADB2C90129: the refresh token is invalid or has expired");
                user = Db.Global("users").Find(J.Str(rt["sub"]));
                break;
            default: return Fail("unsupported_grant_type", "grant_type must be authorization_code or refresh_token");
        }
        if (user == null) return Fail("invalid_grant", "The user no longer exists");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var oid = user.S("id")!;
        var pol = string.IsNullOrEmpty(policy) ? "B2C_1_SignIn" : policy;
        JsonObject Claims(string typ, string aud) => new()
        {
            ["typ"] = typ, ["iss"] = $"https://zenderia.b2clogin.com/{TenantGuid}/v2.0/", ["sub"] = oid, ["aud"] = aud,
            ["exp"] = now + 3600, ["nbf"] = now, ["iat"] = now, ["auth_time"] = now, ["ver"] = "1.0", ["tfp"] = pol,
            ["oid"] = oid, ["emails"] = new JsonArray(user.S("email")), ["name"] = $"{user.S("firstName")} {user.S("lastName")}".Trim(),
            ["given_name"] = user.S("firstName"), ["family_name"] = user.S("lastName"),
            ["extension_organizationId"] = user.S("organizationId"),
            ["extension_customClaims"] = string.Join(' ', J.StrList(user.G("scopes"))),
        };
        var id = Claims("id", clientId);
        if (nonce != null) id["nonce"] = nonce;
        var access = Claims("access", "11111111-1111-1111-1111-111111111111");
        access["scp"] = scope;
        var refresh = new JsonObject { ["typ"] = "refresh", ["sub"] = oid, ["tfp"] = pol, ["exp"] = now + 14 * 86400 };
        var info = new JsonObject { ["uid"] = $"{oid}-{pol.ToLowerInvariant()}", ["utid"] = TenantGuid };
        return new JsonObject
        {
            ["token_type"] = "Bearer", ["scope"] = scope, ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
            ["id_token_expires_in"] = 3600, ["not_before"] = now, ["refresh_token_expires_in"] = 14 * 86400,
            ["access_token"] = Tokens.Make(access), ["refresh_token"] = Tokens.Make(refresh), ["id_token"] = Tokens.Make(id),
            ["client_info"] = Tokens.B64(Encoding.UTF8.GetBytes(info.ToJsonString())),
        };
    }

    static Status Fail(string error, string description) =>
        new(400, new JsonObject { ["error"] = error, ["error_description"] = description });

    static object? Metadata(Req r)
    {
        var b = r.Base + "/" + string.Join('/', r.Segs.TakeWhile(s => s != ".well-known" && s != "v2.0"));
        // The base is the request's own URL up to ".well-known" or "v2.0", so a request to
        // /tfp/x/B2C_1_SignIn/v2.0/.well-known/openid-configuration points every endpoint under
        // /tfp/x/B2C_1_SignIn on this host. This document advertises HS256, where Azure AD B2C
        // advertises RS256 and its own b2clogin.com endpoints.
        return new JsonObject
        {
            ["issuer"] = $"https://zenderia.b2clogin.com/{TenantGuid}/v2.0/",
            ["authorization_endpoint"] = b + "/oauth2/v2.0/authorize", ["token_endpoint"] = b + "/oauth2/v2.0/token",
            ["end_session_endpoint"] = b + "/oauth2/v2.0/logout", ["jwks_uri"] = b + "/discovery/v2.0/keys",
            ["response_types_supported"] = J.Strings(["code", "id_token", "code id_token"]),
            ["scopes_supported"] = J.Strings(["openid", "offline_access"]),
            ["id_token_signing_alg_values_supported"] = J.Strings(["HS256"]),
        };
    }

    static object? Instance(Req r) => new JsonObject
    {
        ["tenant_discovery_endpoint"] = r.Base + "/tfp/zenderia.onmicrosoft.com/v2.0/.well-known/openid-configuration",
        ["api-version"] = "1.1",
        ["metadata"] = new JsonArray(new JsonObject
        {
            ["preferred_network"] = "zenderia.b2clogin.com", ["preferred_cache"] = "zenderia.b2clogin.com",
            ["aliases"] = J.Strings(["zenderia.b2clogin.com"]),
        }),
    };

    static object? Negotiate(Req r)
    {
        var tenant = r.Tenant();
        var token = Tokens.Make(new JsonObject
        {
            ["typ"] = "hub", ["sub"] = r.UserId, ["tenant"] = tenant,
            ["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
        });
        return new JsonObject { ["url"] = $"{r.Base}/client?hub=notifications", ["accessToken"] = token };
    }
}

/// <summary>Plain pages outside the APIs: the kiosk page, nominatim search and stored files.</summary>
static class Pages
{
    public static object? Kiosk(Req r)
    {
        var (tenant, deviceId) = (r.Q("tenant_id"), r.Q("device_id"));
        if (tenant == null || deviceId == null) return new Html("<h1>UniversalApp backend stand-in</h1>");
        var device = Db.C(tenant, "devices").Find(deviceId);
        if (device == null) return new Status(404, new JsonObject { ["error"] = $"No device {deviceId} in {tenant}" });
        var e = (string? s) => WebUtility.HtmlEncode(s ?? "");
        var body = new StringBuilder($"<h1>{e(device.S("deviceName"))}</h1><p>{e(device.S("deviceType"))} · {e(tenant)}</p>");
        var screen = Db.C(tenant, "signageScreens").FirstOrDefault(s => s.S("device_id") == deviceId);
        var kind = (device.S("deviceType") + " " + device.S("category")).ToLowerInvariant();
        if (screen != null && !J.Bool(screen.G("interactive")))
        {
            var playlist = Db.C(tenant, "signagePlaylists").Find(screen.S("playlist_id"));
            body.Append($"<h2>Playlist: {e(playlist?.S("name") ?? "none")}</h2><ol>");
            foreach (var slide in (playlist?.G("items") as JsonArray ?? []).OfType<JsonObject>())
                body.Append($"<li>{e(Db.C(tenant, "signagePages").Find(slide.S("page_id"))?.S("name") ?? slide.S("media_url"))} ({e(slide.S("duration_s"))} s)</li>");
            body.Append("</ol>");
        }
        else if (screen != null || kind.Contains("concierge"))
        {
            var layout = Api.ServedLayout(tenant, device);
            body.Append($"<h2>Layout: {e(J.Str((layout?.G("title") as JsonObject)?.G("nb")) ?? "default")}</h2><ul>");
            foreach (var tile in (layout?.G("tiles") as JsonArray ?? []).OfType<JsonObject>())
                body.Append($"<li>{e(J.Str((tile.G("label") as JsonObject)?.G("nb")))}</li>");
            body.Append("</ul>");
        }
        else
        {
            var policy = Db.C(tenant, "visitationPolicies").FirstOrDefault();
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var expected = Db.C(tenant, "visitors").Count(v => (v.S("visit_date") ?? "").StartsWith(today));
            body.Append($"<h2>Visitor check-in</h2><p>{expected} visitor(s) expected today.</p><pre>{e(policy?.S("policy_markdown"))}</pre>");
        }
        return new Html($"<!doctype html><html><head><meta charset=\"utf-8\"><title>Kiosk</title></head><body>{body}</body></html>");
    }

    public static object? Search(Req r)
    {
        string? P(string k) => r.Q(k) is { Length: > 0 } v ? v : null;
        bool Has(JsonObject place, string field, string? want) =>
            want == null || (place.S(field) ?? "").Contains(want, StringComparison.OrdinalIgnoreCase)
                         || want.Contains(place.S(field) ?? "\0", StringComparison.OrdinalIgnoreCase);
        var q = P("q");
        var hits = Db.Seed["gazetteer"]!.AsArray().OfType<JsonObject>().Where(p =>
            Has(p, "street", P("street")) && Has(p, "postalcode", P("postalcode")) && Has(p, "city", P("city"))
            && Has(p, "country", P("country"))
            && (q == null || q.Split(',', ' ').Where(w => w.Length > 2).All(w => p.Json().Contains(w, StringComparison.OrdinalIgnoreCase))));
        // A place that names fewer fields than were not asked for is the better (coarser) match.
        hits = hits.OrderBy(p => new[] { "street", "postalcode" }.Count(f => P(f) == null && p.S(f) != null));
        if (int.TryParse(P("limit"), out var limit)) hits = hits.Take(limit);
        // Each hit carries only lat, lon and display_name, while Nominatim's search results also
        // hold fields such as place_id, osm_type and boundingbox. The places come from the seed's
        // gazetteer, not from OpenStreetMap data.
        return new JsonArray(hits.Select(p => (JsonNode)new JsonObject
        {
            ["lat"] = J.Num(p["lat"])?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["lon"] = J.Num(p["lon"])?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["display_name"] = string.Join(", ", new[] { "street", "postalcode", "city", "country" }.Select(p.S).Where(s => s != null)),
        }).ToArray());
    }

    public static string Save(Req r, byte[] data, string type, string name)
    {
        var id = J.NewId("file");
        Db.Global("files").Put(new JsonObject { ["id"] = id, ["type"] = type, ["name"] = name, ["data"] = Convert.ToBase64String(data) });
        return $"{r.Base}/files/{id}/{Uri.EscapeDataString(name)}";
    }

    public static object? File(Req r) =>
        Db.Global("files").Find(r["id"]) is { } f ? new Blob(Convert.FromBase64String(f.S("data")!), f.S("type")!) : null;
}
