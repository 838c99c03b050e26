/*
 * Registers HTTP handlers for visitor management, concierge layouts and pages, digital signage and
 * a typed data manager, which read and write JSON documents in per-tenant collections through Db
 * and the shared Create, Touch, Update and Delete helpers. Visitor routes take the tenant from a
 * tenant_id query value or body field, move visitors between pre_registered, checked_in and
 * checked_out, and keep their documents and events as arrays on the visitor record. Concierge and
 * signage edits raise version or config_version counters, and changing a playlist, or changing or
 * deleting a page it plays, raises config_version on the screens assigned to that playlist. Data
 * manager routes check entries against their type's fields and parent relations before saving, and
 * answer 409 instead of deleting a type or entry that is still referenced. Fallback serves any
 * other /api path as a plain document collection named by its path segments.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Backend;

static partial class Api
{
    // ---------- visitation (snake_case documents) ----------

    static string VisitTenant(Req r) => r.Tenant(r.Q("tenant_id") ?? (r.Body as JsonObject)?.S("tenant_id"));

    static JsonObject Visitor(string t, string id) => Get(t, "visitors", id, "Visitor");

    static JsonObject? DocOf(JsonObject visitor, string docId) =>
        (visitor.G("documents") as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(d => d.S("id") == docId);

    static JsonObject Scan(byte[] data, string? contentType) => new()
    {
        ["content_type"] = contentType, ["size_bytes"] = data.Length, ["scanned_at"] = J.Now(),
        ["document_type"] = contentType == "application/pdf" ? "pdf" : "image", ["fields"] = new JsonObject(),
    };

    static byte[] Base64(JsonObject b, string key)
    {
        try { return Convert.FromBase64String(Need(b, key)); }
        catch (FormatException) { throw new HttpError(400, $"{key} is not valid base64"); }
    }

    static void Visitation(Router m)
    {
        const string Vi = "/api/v1/management/visitors";
        m.Map("GET", Vi, r =>
        {
            var photos = r.Q("include_photo") == "true";
            var list = Filter(r, Db.C(VisitTenant(r), "visitors")).Select(v => photos ? v : v.Without("photo_base64")).ToList();
            return new JsonObject { ["visitors"] = J.Arr(list), ["total"] = list.Count };
        });
        m.Map("GET", Vi + "/statistics", r =>
        {
            var all = Db.C(VisitTenant(r), "visitors");
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            return new JsonObject
            {
                ["total"] = all.Count, ["pre_registered"] = all.Count(v => v.S("status") == "pre_registered"),
                ["checked_in"] = all.Count(v => v.S("status") == "checked_in"), ["checked_out"] = all.Count(v => v.S("status") == "checked_out"),
                ["today"] = all.Count(v => (v.S("visit_date") ?? v.S("check_in_time") ?? "").StartsWith(today)),
            };
        });
        m.Map("POST", Vi + "/documents/scan", r => Scan(Base64(r.Obj, "image_base64"), r.Obj.S("content_type")));
        m.Map("GET", Vi + "/{id}", r => Visitor(VisitTenant(r), r["id"]));
        m.Map("POST", Vi, r =>
        {
            var t = VisitTenant(r);
            var d = Clone(r.Body).Set("tenant_id", t);
            if (string.IsNullOrEmpty(d.S("status"))) d.Set("status", "pre_registered");
            if (string.IsNullOrEmpty(d.S("check_in_code"))) d.Set("check_in_code", Digits(6));
            d.Set("events", new JsonArray()).Set("documents", new JsonArray());
            return Create(r, t, "visitors", d, "visitors", "vis", "created_at", "updated_at");
        });
        m.Map("PATCH", Vi + "/{id}", r =>
        {
            var t = VisitTenant(r);
            var v = Visitor(t, r["id"]).Merge(r.Obj.Without("id", "tenant_id", "status", "documents", "events", "check_in_time", "check_out_time"));
            foreach (var who in new[] { "visitor", "host" })
                if (r.Obj.KeyOf(who + "_first_name") != null || r.Obj.KeyOf(who + "_last_name") != null)
                    v.Set(who + "_name", $"{v.S(who + "_first_name")} {v.S(who + "_last_name")}".Trim());
            return Touch(r, t, "visitors", v, "visitors", "updated_at");
        });
        m.Map("DELETE", Vi + "/{id}", r => Delete(r, VisitTenant(r), "visitors", r["id"], "visitors"));
        m.Map("PATCH", "/api/v1/visitors/{id}/check-in", r => Check(r, "pre_registered", "checked_in"));
        m.Map("PATCH", "/api/v1/visitors/{id}/check-out", r => Check(r, "checked_in", "checked_out"));
        m.Map("POST", Vi + "/{id}/documents", r =>
        {
            var t = VisitTenant(r);
            var v = Visitor(t, r["id"]);
            var b = r.Obj;
            var data = Base64(b, "image_base64");
            var name = Need(b, "file_name");
            var type = b.S("content_type") ?? Mime(name);
            var url = Pages.Save(r, data, type, name);
            var item = new JsonObject
            {
                ["id"] = J.NewId("doc"), ["file_name"] = name, ["content_type"] = type, ["url"] = url,
                ["file_id"] = url.Split('/')[^2], ["size_bytes"] = data.Length, ["uploaded_at"] = J.Now(),
                ["metadata"] = b.G("scan") is JsonValue s && !J.Bool(s) ? new JsonObject() : Scan(data, type),
            };
            ArrayAt(v, "documents").Add(item);
            Touch(r, t, "visitors", v, "visitors", "updated_at");
            return item;
        });
        m.Map("GET", Vi + "/{id}/documents/{docId}", r =>
        {
            var item = DocOf(Visitor(VisitTenant(r), r["id"]), r["docId"]) ?? throw new HttpError(404, "Document not found");
            var copy = (JsonObject)item.DeepClone();
            if (Db.Global("files").Find(item.S("file_id")) is { } f) copy["image_base64"] = f.S("data");
            return copy;
        });
        m.Map("PATCH", Vi + "/{id}/documents/{docId}", r =>
        {
            var t = VisitTenant(r);
            var v = Visitor(t, r["id"]);
            var item = DocOf(v, r["docId"]) ?? throw new HttpError(404, "Document not found");
            if (r.Obj.S("file_name") is { Length: > 0 } n) item["file_name"] = n;
            if (r.Obj.G("metadata") is JsonObject meta) ObjAt(item, "metadata").Merge(meta);
            item["updated_at"] = J.Now();
            Touch(r, t, "visitors", v, "visitors", "updated_at");
            return item;
        });
        m.Map("DELETE", Vi + "/{id}/documents/{docId}", r =>
        {
            var t = VisitTenant(r);
            var v = Visitor(t, r["id"]);
            var item = DocOf(v, r["docId"]) ?? throw new HttpError(404, "Document not found");
            ArrayAt(v, "documents").Remove(item);
            Touch(r, t, "visitors", v, "visitors", "updated_at");
            return true;
        });

        m.Map("GET", "/api/v1/management/policies", r => new JsonObject { ["policies"] = J.Arr(Db.C(r.Tenant(), "visitationPolicies")) });
        m.Map("POST", "/api/v1/management/policies", r =>
        {
            var t = r.Tenant();
            var text = r.Obj.S("policy_markdown") ?? throw new HttpError(400, "policy_markdown is required");
            var policy = Db.C(t, "visitationPolicies").FirstOrDefault() is { } p
                ? Touch(r, t, "visitationPolicies", p.Set("policy_markdown", text), "visitation", "updated_at")
                : Create(r, t, "visitationPolicies", new JsonObject { ["policy_markdown"] = text }, "visitation", "pol", "created_at", "updated_at");
            return new JsonObject { ["status"] = "saved", ["message"] = "Policy saved", ["policy"] = policy.DeepClone() };
        });
        m.Map("GET", "/api/v1/management/branding/{tenant}", r => Db.C(r.Tenant(r["tenant"]), "visitationBranding").FirstOrDefault());
        m.Map("POST", "/api/v1/management/branding", r =>
        {
            var t = r.Tenant();
            Base64(r.Obj, "logo_base64");
            var list = Db.C(t, "visitationBranding");
            list.Clear();
            var doc = Create(r, t, "visitationBranding", new JsonObject { ["tenant_id"] = t, ["logo_base64"] = r.Obj.S("logo_base64"), ["css"] = r.Obj.S("css") ?? "" }, "visitation", "brand", "created_at", "updated_at");
            return new JsonObject { ["status"] = "saved", ["message"] = "Branding saved", ["branding"] = doc.DeepClone() };
        });

        foreach (var (app, logos, design) in new[]
        {
            ("visitation", "/api/v1/management/ui-logos", "/api/v1/management/design"),
            ("concierge", "/api/v1/management/concierge/ui-logos", "/api/v1/management/concierge/branding"),
            ("signage", "/api/v1/management/signage/ui-logos", "/api/v1/management/signage/branding"),
        })
        {
            m.Map("GET", logos, _ => new JsonObject { ["logos"] = J.Arr(Db.Global("logos")) });
            m.Map("GET", design, r => Design(r, app).Find(r.Q("device_id") ?? throw new HttpError(400, "device_id is required"), "device_id"));
            m.Map("POST", design, r =>
            {
                var device = r.Q("device_id") ?? throw new HttpError(400, "device_id is required");
                var (logo, seed) = (r.Obj.S("logo_id"), r.Obj.S("seed_color"));
                if (logo != null && Db.Global("logos").Find(logo) == null) throw new HttpError(400, $"Unknown logo {logo}");
                if (seed != null && Rgb(seed) == null) throw new HttpError(400, "seed_color must be #RRGGBB");
                var list = Design(r, app);
                var doc = list.Find(device, "device_id") ?? new JsonObject { ["device_id"] = device };
                list.Put(doc.Set("logo_id", logo).Set("seed_color", seed).Set("status", "applied").Set("updated_at", J.Now()));
                r.Note(r.Tenant(), app, "updated", device, doc);
                return new JsonObject
                {
                    ["status"] = "applied", ["message"] = $"Design applied to {device}",
                    ["applied"] = new JsonObject { ["logo_id"] = logo, ["seed_color"] = seed },
                };
            });
            m.Map("DELETE", design, r =>
            {
                var list = Design(r, app);
                var doc = list.Find(r.Q("device_id"), "device_id") ?? throw new HttpError(404, "No design applied");
                list.Remove(doc);
                r.Note(r.Tenant(), app, "deleted", r.Q("device_id"), null);
                return true;
            });
            m.Map("POST", design + "/preview", r => Preview(r.Obj.S("seed_color")));
        }
    }

    static object? Check(Req r, string from, string to)
    {
        var t = VisitTenant(r);
        var v = Visitor(t, r["id"]);
        var b = r.Obj;
        if (v.S("check_in_code") is { Length: > 0 } code && b.S("uid") is { Length: > 0 } uid && uid != code)
            throw new HttpError(403, "The check-in code does not match");
        if (v.S("status") != from && !(to == "checked_in" && v.S("status") == "checked_out"))
            throw new HttpError(409, $"The visitor is {v.S("status")}");
        var now = J.Now();
        v.Set("status", to).Set(to == "checked_in" ? "check_in_time" : "check_out_time", now);
        ArrayAt(v, "events").Add(new JsonObject { ["type"] = to == "checked_in" ? "check_in" : "check_out", ["timestamp"] = now, ["device_id"] = b.S("store_id") ?? "" });
        return Touch(r, t, "visitors", v, "visitors", "updated_at");
    }

    /// <summary>The applied designs of one kiosk product, in the tenant of the device they name.</summary>
    static List<JsonObject> Design(Req r, string app)
    {
        var device = r.Q("device_id");
        var owner = r.Orgs.FirstOrDefault(o => Db.C(o, "devices").Find(device) != null) ?? r.Tenant();
        return Db.C(owner, "design:" + app);
    }

    static (double R, double G, double B)? Rgb(string? hex) =>
        hex != null && Regex.IsMatch(hex.Trim(), "^#?[0-9a-fA-F]{6}$")
            ? (Convert.ToInt32(hex.Trim().TrimStart('#')[..2], 16) / 255.0, Convert.ToInt32(hex.Trim().TrimStart('#')[2..4], 16) / 255.0, Convert.ToInt32(hex.Trim().TrimStart('#')[4..], 16) / 255.0)
            : null;

    /// <summary>A palette around the seed colour: the same hue at fixed lightness steps.</summary>
    static JsonObject Preview(string? seed)
    {
        var (r, g, b) = Rgb(seed) ?? throw new HttpError(400, "seed_color must be #RRGGBB");
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), l = (max + min) / 2, d = max - min;
        var s = d == 0 ? 0 : d / (1 - Math.Abs(2 * l - 1));
        var h = d == 0 ? 0 : max == r ? 60 * (((g - b) / d + 6) % 6) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        string Hsl(double hh, double ll)
        {
            var c = (1 - Math.Abs(2 * ll - 1)) * s; var x = c * (1 - Math.Abs(hh / 60 % 2 - 1)); var mm = ll - c / 2;
            var (rr, gg, bb) = hh < 60 ? (c, x, 0.0) : hh < 120 ? (x, c, 0.0) : hh < 180 ? (0.0, c, x) : hh < 240 ? (0.0, x, c) : hh < 300 ? (x, 0.0, c) : (c, 0.0, x);
            return $"#{(int)Math.Round((rr + mm) * 255):X2}{(int)Math.Round((gg + mm) * 255):X2}{(int)Math.Round((bb + mm) * 255):X2}";
        }
        // Named as the kiosk stylesheets' custom properties.
        var palette = new JsonObject
        {
            ["--accent"] = "#" + seed!.Trim().TrimStart('#').ToUpperInvariant(), ["--accent-strong"] = Hsl(h, Math.Max(0, l - 0.15)),
            ["--accent-soft"] = Hsl(h, Math.Min(1, l + 0.2)), ["--bg"] = Hsl(h, 0.97), ["--ink"] = Hsl(h, 0.12), ["--border"] = Hsl(h, 0.85),
        };
        var css = ":root{" + string.Concat(palette.Select(kv => $"{kv.Key}:{J.Str(kv.Value)};")) + "}";
        return new JsonObject { ["status"] = "ok", ["seed_color"] = palette["--accent"]!.DeepClone(), ["palette"] = palette, ["css"] = css };
    }

    // ---------- concierge ----------

    static readonly string[] ResetIds = ["", "none", "reset", "default", "platform-default", "__reset__"];

    /// <summary>The layout a device shows: published, by device, then zone, then store (lowest id).</summary>
    public static JsonObject? ServedLayout(string t, JsonObject device)
    {
        var id = device.S("id");
        var screen = Db.C(t, "signageScreens").FirstOrDefault(s => s.S("device_id") == id);
        var (zone, store) = (screen?.S("zone_id") ?? device.S("zoneId"), screen?.S("store_id") ?? device.S("storeId"));
        var live = Db.C(t, "conciergeLayouts").Where(l => l.S("status") == "published").ToList();
        return live.FirstOrDefault(l => l.S("device_id") == id)
            ?? live.Where(l => zone != null && J.StrList(l.G("zone_ids")).Contains(zone)).MinBy(l => l.S("id"), StringComparer.Ordinal)
            ?? live.Where(l => store != null && J.StrList(l.G("store_ids")).Contains(store)).MinBy(l => l.S("id"), StringComparer.Ordinal);
    }

    static JsonObject CheckLayout(JsonObject l)
    {
        var grid = l.G("grid") as JsonObject ?? throw new HttpError(400, "grid is required");
        var (cols, rows) = ((int)(J.Num(grid.G("cols")) ?? 0), (int)(J.Num(grid.G("rows")) ?? 0));
        if (cols < 1 || rows < 1) throw new HttpError(400, "grid needs at least one column and one row");
        foreach (var tile in (l.G("tiles") as JsonArray ?? []).OfType<JsonObject>())
        {
            var pos = tile.G("position") as JsonObject;
            var (row, col) = ((int)(J.Num(pos?.G("row")) ?? -1), (int)(J.Num(pos?.G("col")) ?? -1));
            if (row < 0 || col < 0 || row >= rows || col >= cols) throw new HttpError(400, $"Tile at row {row}, col {col} is outside the {cols}×{rows} grid");
            if (string.IsNullOrEmpty(tile.S("id"))) tile["id"] = J.NewId("tile");
        }
        return l;
    }

    static JsonObject Wrap(string key, JsonNode? doc) => new() { [key] = doc?.DeepClone() };

    static void Concierge(Router m)
    {
        const string Co = "/api/v1/management/concierge";
        m.Map("GET", Co + "/layouts", r =>
        {
            var t = r.Tenant();
            var all = Db.C(t, "conciergeLayouts");
            if (r.Q("device_id") is { Length: > 0 } dev && Db.C(t, "devices").Find(dev) is { } device)
                all = all.Where(l => l.S("device_id") == dev || J.StrList(l.G("zone_ids")).Contains(device.S("zoneId")!)
                    || J.StrList(l.G("store_ids")).Contains(device.S("storeId")!)).ToList();
            return new JsonObject { ["layouts"] = J.Arr(all) };
        });
        m.Map("POST", Co + "/layouts", r =>
        {
            var b = r.Obj;
            var l = CheckLayout(new JsonObject
            {
                ["title"] = b.G("title")?.DeepClone() ?? new JsonObject { ["nb"] = "" }, ["grid"] = b.G("grid")?.DeepClone(),
                ["tiles"] = b.G("tiles")?.DeepClone() ?? new JsonArray(), ["status"] = "draft", ["version"] = 0, ["config_version"] = 1,
                ["device_id"] = null, ["zone_ids"] = new JsonArray(), ["store_ids"] = new JsonArray(), ["etag"] = J.NewId("e"),
            });
            return Wrap("layout", Create(r, r.Tenant(), "conciergeLayouts", l, "concierge", "lay", "created_at", "updated_at"));
        });
        m.Map("PATCH", Co + "/layouts/{id}", r =>
        {
            var t = r.Tenant();
            var l = Get(t, "conciergeLayouts", r["id"], "Layout");
            var patch = r.Obj.Without("id", "status", "version", "published_snapshot", "published_at", "device_id");
            foreach (var k in new[] { "zone_ids", "store_ids" })
                foreach (var id in J.StrList(patch.G(k)))
                    if (Db.C(t, k == "zone_ids" ? "zones" : "stores").Find(id) == null) throw new HttpError(400, $"Unknown {k[..^4]} {id}");
            CheckLayout(((JsonObject)l.DeepClone()).Merge(patch));
            l.Merge(patch).Set("config_version", (J.Num(l.G("config_version")) ?? 0) + 1).Set("etag", J.NewId("e"));
            CheckLayout(l);
            return Wrap("layout", Touch(r, t, "conciergeLayouts", l, "concierge", "updated_at"));
        });
        m.Map("DELETE", Co + "/layouts/{id}", r => Delete(r, r.Tenant(), "conciergeLayouts", r["id"], "concierge"));
        m.Map("POST", Co + "/layouts/{id}/publish", r =>
        {
            var t = r.Tenant();
            var l = Get(t, "conciergeLayouts", r["id"], "Layout");
            l.Set("status", "published").Set("version", (J.Num(l.G("version")) ?? 0) + 1).Set("published_at", J.Now())
             .Set("published_snapshot", new JsonObject { ["title"] = l.G("title")?.DeepClone(), ["grid"] = l.G("grid")?.DeepClone(), ["tiles"] = l.G("tiles")?.DeepClone() });
            return Wrap("layout", Touch(r, t, "conciergeLayouts", l, "concierge", "updated_at"));
        });
        m.Map("POST", Co + "/layouts/{id}/assign", r =>
        {
            var t = r.Tenant();
            var l = Get(t, "conciergeLayouts", r["id"], "Layout");
            var dev = Get(t, "devices", Need(r.Obj, "device_id"), "Device").S("id");
            foreach (var other in Db.C(t, "conciergeLayouts").Where(o => o != l && o.S("device_id") == dev).ToList())
                Touch(r, t, "conciergeLayouts", other.Set("device_id", null), "concierge", "updated_at");
            return Wrap("layout", Touch(r, t, "conciergeLayouts", l.Set("device_id", dev), "concierge", "updated_at"));
        });
        m.Map("GET", Co + "/pages", r => new JsonObject { ["pages"] = J.Arr(Db.C(r.Tenant(), "conciergePages").Select(p => p.Without("body"))) });
        m.Map("POST", Co + "/pages", r =>
        {
            var b = r.Obj;
            var p = new JsonObject
            {
                ["type"] = Need(b, "type"), ["title"] = b.G("title")?.DeepClone() ?? new JsonObject { ["nb"] = "" },
                ["body"] = b.G("body")?.DeepClone() ?? new JsonObject(), ["status"] = "draft", ["version"] = 0,
            };
            return Wrap("page", Create(r, r.Tenant(), "conciergePages", p, "concierge", "page", "created_at", "updated_at"));
        });
        // The full read carries the working draft the editor opens: the page's current title and body.
        m.Map("GET", Co + "/pages/{id}", r =>
        {
            var p = Get(r.Tenant(), "conciergePages", r["id"], "Page");
            return Wrap("page", ((JsonObject)p.DeepClone()).Set("working", new JsonObject { ["title"] = p.G("title")?.DeepClone(), ["body"] = p.G("body")?.DeepClone() }));
        });
        m.Map("PATCH", Co + "/pages/{id}", r => Wrap("page", Update(r, r.Tenant(), "conciergePages", r["id"],
            r.Obj.Without("status", "version", "type", "published_at"), "concierge", "updated_at")));
        m.Map("DELETE", Co + "/pages/{id}", r =>
        {
            var t = r.Tenant();
            if (Db.C(t, "conciergeLayouts").FirstOrDefault(l => l.S("status") == "published"
                    && (l.G("tiles") as JsonArray ?? []).OfType<JsonObject>().Any(x => x.S("page_id") == r["id"])) is { } used)
                throw new HttpError(409, $"The page is on a tile of the published layout {used.S("id")}");
            var result = Delete(r, t, "conciergePages", r["id"], "concierge");
            foreach (var l in Db.C(t, "conciergeLayouts").ToList())
            {
                var tiles = (l.G("tiles") as JsonArray ?? []).OfType<JsonObject>().Where(x => x.S("page_id") == r["id"]).ToList();
                foreach (var tile in tiles) tile.Remove(tile.KeyOf("page_id")!);
                if (tiles.Count > 0) Touch(r, t, "conciergeLayouts", l, "concierge", "updated_at");
            }
            return result;
        });
        m.Map("POST", Co + "/pages/{id}/publish", r =>
        {
            var t = r.Tenant();
            var p = Get(t, "conciergePages", r["id"], "Page");
            p.Set("status", "published").Set("version", (J.Num(p.G("version")) ?? 0) + 1).Set("published_at", J.Now());
            return Wrap("page", Touch(r, t, "conciergePages", p, "concierge", "updated_at"));
        });
        m.Map("GET", Co + "/ui-templates", r =>
        {
            var applied = Settings(r.Tenant()).S("applied_ui_template");
            return new JsonObject { ["templates"] = J.Arr(Db.Global("conciergeUiTemplates").Select(x => x.Without("theme").Set("is_applied", x.S("id") == applied))) };
        });
        m.Map("POST", Co + "/ui-templates/{id}/apply", r =>
        {
            var t = r.Tenant();
            var reset = ResetIds.Contains(r["id"].ToLowerInvariant());
            if (!reset) Get("*", "conciergeUiTemplates", r["id"], "UI template");
            var s = Settings(t).Set("applied_ui_template", reset ? null : r["id"]);
            Touch(r, t, "conciergeSettings", s, "concierge", "updated_at");
            return new JsonObject { ["status"] = "applied", ["message"] = reset ? "Platform default restored" : $"UI template {r["id"]} applied", ["applied"] = reset ? null : r["id"] };
        });
        m.Map("GET", Co + "/content-templates", _ => new JsonObject
        {
            ["templates"] = J.Arr(Db.Global("conciergeContentTemplates").Select(x => x.Without("layouts", "pages"))),
        });
        m.Map("POST", Co + "/content-templates/{id}/apply", ApplyContentPack);
        m.Map("GET", Co + "/ui-designs", _ => new JsonObject { ["status"] = "ok", ["message"] = "", ["designs"] = J.Arr(Db.Global("conciergeUiDesigns")) });
        m.Map("POST", Co + "/ui-designs/{id}/apply", r =>
        {
            var t = r.Tenant();
            var d = Get("*", "conciergeUiDesigns", r["id"], "UI design");
            if (!J.Bool(d.G("available"))) throw new HttpError(409, $"UI design {r["id"]} is not available");
            Touch(r, t, "conciergeSettings", Settings(t).Set("applied_ui_design", r["id"]), "concierge", "updated_at");
            return new JsonObject { ["status"] = "applied", ["message"] = $"UI design {d.S("name")} applied", ["applied"] = r["id"] };
        });
    }

    static JsonObject Settings(string t)
    {
        var list = Db.C(t, "conciergeSettings");
        return list.Find("settings") ?? list.Put(new JsonObject { ["id"] = "settings" });
    }

    /// <summary>A content pack replaces the tenant's authored layouts and pages (page ids in tiles
    /// are remapped); its first layout is published and assigned to the device, when one is named.</summary>
    static object? ApplyContentPack(Req r)
    {
        var t = r.Tenant();
        var reset = ResetIds.Contains(r["id"].ToLowerInvariant());
        var pack = reset ? new JsonObject() : Get("*", "conciergeContentTemplates", r["id"], "Content template");
        var dev = r.Q("device_id") is { Length: > 0 } d ? Get(t, "devices", d, "Device").S("id") : null;
        foreach (var old in Db.C(t, "conciergeLayouts").ToList()) Delete(r, t, "conciergeLayouts", old.S("id")!, "concierge");
        foreach (var old in Db.C(t, "conciergePages").ToList()) Delete(r, t, "conciergePages", old.S("id")!, "concierge");
        var ids = new Dictionary<string, string>();
        foreach (var p in (pack.G("pages") as JsonArray ?? []).OfType<JsonObject>())
        {
            var copy = p.Without("id").Set("status", "published").Set("version", 1).Set("published_at", J.Now());
            ids[p.S("id") ?? ""] = Create(r, t, "conciergePages", copy, "concierge", "page", "created_at", "updated_at").S("id")!;
        }
        var first = true;
        foreach (var l in (pack.G("layouts") as JsonArray ?? []).OfType<JsonObject>())
        {
            var copy = l.Without("id");
            foreach (var tile in (copy.G("tiles") as JsonArray ?? []).OfType<JsonObject>())
                if (tile.S("page_id") is { } pid && ids.TryGetValue(pid, out var mapped)) tile["page_id"] = mapped;
            copy.Merge(new JsonObject
            {
                ["status"] = "published", ["version"] = 1, ["config_version"] = 1, ["published_at"] = J.Now(),
                ["device_id"] = first ? dev : null, ["zone_ids"] = new JsonArray(), ["store_ids"] = new JsonArray(), ["etag"] = J.NewId("e"),
            });
            Create(r, t, "conciergeLayouts", CheckLayout(copy), "concierge", "lay", "created_at", "updated_at");
            first = false;
        }
        return new JsonObject
        {
            ["status"] = "applied", ["message"] = reset ? "Authored content removed" : $"Content pack {pack.S("name")} applied",
            ["applied"] = reset ? null : r["id"], ["layouts"] = (pack.G("layouts") as JsonArray)?.Count ?? 0, ["pages"] = ids.Count,
        };
    }

    // ---------- signage ----------

    static readonly string[] Commands = ["identify", "refresh", "reload_config", "clear_cache", "reboot"];

    static JsonObject Slide(JsonObject s)
    {
        var slide = (JsonObject)s.DeepClone();
        if (string.IsNullOrEmpty(slide.S("id"))) slide["id"] = J.NewId("slide");
        if (slide.KeyOf("duration_seconds") is { } k) { slide["duration_s"] = slide[k]?.DeepClone(); slide.Remove(k); }
        if (slide.G("duration_s") == null) slide["duration_s"] = 10;
        return slide;
    }

    static JsonObject Placeholders(string? html)
    {
        var names = Regex.Matches(html ?? "", @"\{\{\s*([\w.:-]+)\s*\}\}").Select(x => x.Groups[1].Value).Distinct().ToList();
        return new JsonObject
        {
            ["static"] = J.Strings(names.Where(n => !n.StartsWith("live"))),
            ["live"] = J.Strings(names.Where(n => n.StartsWith("live")).Select(n => n[5..])),
        };
    }

    static void Bump(Req r, string t, string playlistId)
    {
        foreach (var s in Db.C(t, "signageScreens").Where(s => s.S("playlist_id") == playlistId).ToList())
            Touch(r, t, "signageScreens", s.Set("config_version", (J.Num(s.G("config_version")) ?? 0) + 1), "signage", "updated_at");
    }

    static void Signage(Router m)
    {
        const string Sn = "/api/v1/management/signage";
        m.Map("GET", Sn + "/screens", r => new JsonObject { ["screens"] = J.Arr(Filter(r, Db.C(r.Tenant(), "signageScreens"))) });
        m.Map("PATCH", Sn + "/screens/{id}", r =>
        {
            var t = r.Tenant();
            var patch = r.Obj.Without("id", "tenant_id", "device_id", "config_version", "telemetry", "online", "last_seen_at");
            if (patch.S("playlist_id") is { } pl) Get(t, "signagePlaylists", pl, "Playlist");
            var s = Get(t, "signageScreens", r["id"], "Screen").Merge(patch);
            s.Set("config_version", (J.Num(s.G("config_version")) ?? 0) + 1);
            Touch(r, t, "signageScreens", s, "signage", "updated_at");
            return new JsonObject { ["status"] = "ok", ["screen_id"] = r["id"], ["config_version"] = s.G("config_version")!.DeepClone(), ["screen"] = s.DeepClone() };
        });
        m.Map("DELETE", Sn + "/screens/{id}", r => Delete(r, r.Tenant(), "signageScreens", r["id"], "signage"));
        m.Map("POST", Sn + "/screens/{id}/commands", r =>
        {
            var t = r.Tenant();
            var s = Get(t, "signageScreens", r["id"], "Screen");
            var command = r.Obj.S("command");
            if (!Commands.Contains(command)) return new Status(422, new JsonObject { ["error"] = $"Unknown command {command}", ["allowed"] = J.Strings(Commands) });
            if (!J.StrList(s.G("capabilities")).Contains(command)) return new Status(422, new JsonObject { ["error"] = $"The screen has not advertised {command}" });
            var queued = new JsonObject { ["id"] = J.NewId("cmd"), ["command"] = command, ["params"] = r.Obj.G("params")?.DeepClone(), ["queued_at"] = J.Now(), ["queued_by"] = r.UserEmail };
            ArrayAt(s, "pending_commands").Add(queued);
            Touch(r, t, "signageScreens", s, "signage", "updated_at");
            return new JsonObject { ["status"] = "queued", ["command_id"] = queued["id"]!.DeepClone(), ["command"] = command };
        });

        m.Map("GET", Sn + "/playlists", r => new JsonObject { ["playlists"] = J.Arr(Db.C(r.Tenant(), "signagePlaylists")) });
        m.Map("POST", Sn + "/playlists", r => Wrap("playlist", Create(r, r.Tenant(), "signagePlaylists", new JsonObject
        {
            ["tenant_id"] = r.Tenant(), ["name"] = Need(r.Obj, "name"), ["status"] = "draft", ["items"] = new JsonArray(), ["config_version"] = 1,
        }, "signage", "pl", "created_at", "updated_at")));
        m.Map("PATCH", Sn + "/playlists/{id}", r =>
        {
            var t = r.Tenant();
            var p = Get(t, "signagePlaylists", r["id"], "Playlist");
            var b = r.Obj;
            var items = ArrayAt(p, "items");
            switch (b.S("action"))
            {
                case "add_slide":
                    var slide = Slide(b.G("slide") as JsonObject ?? throw new HttpError(400, "slide is required"));
                    if (slide.S("type") == "page") Get(t, "signagePages", slide.S("page_id") ?? "", "Page");
                    var pos = (int?)J.Num(b.G("position"));
                    items.Insert(Math.Clamp(pos ?? items.Count, 0, items.Count), slide);
                    break;
                case "remove_slide":
                    var hit = items.OfType<JsonObject>().FirstOrDefault(x => x.S("id") == b.S("slide_id")) ?? throw new HttpError(404, $"Slide {b.S("slide_id")} not found");
                    items.Remove(hit);
                    break;
                case null:
                    if (b.G("items") is JsonArray replaced) p.Set("items", new JsonArray(replaced.OfType<JsonObject>().Select(x => (JsonNode)Slide(x)).ToArray()));
                    if (b.S("name") is { Length: > 0 } name) p.Set("name", name);
                    if (b.S("status") is { Length: > 0 } status)
                    {
                        if (status is not ("draft" or "published")) throw new HttpError(400, "status must be draft or published");
                        p.Set("status", status);
                        if (status == "published") p.Set("published_at", J.Now());
                    }
                    break;
                default: throw new HttpError(400, $"Unknown action {b.S("action")}");
            }
            p.Set("config_version", (J.Num(p.G("config_version")) ?? 0) + 1);
            Touch(r, t, "signagePlaylists", p, "signage", "updated_at");
            Bump(r, t, r["id"]);
            return Wrap("playlist", p);
        });
        m.Map("DELETE", Sn + "/playlists/{id}", r =>
        {
            var t = r.Tenant();
            foreach (var s in Db.C(t, "signageScreens").Where(s => s.S("playlist_id") == r["id"]).ToList())
                Touch(r, t, "signageScreens", s.Set("playlist_id", null), "signage", "updated_at");
            return Delete(r, t, "signagePlaylists", r["id"], "signage");
        });
        m.Map("GET", Sn + "/page-templates", _ => new JsonObject { ["templates"] = J.Arr(Db.Global("signagePageTemplates").Select(x => x.Without("html"))) });
        m.Map("GET", Sn + "/pages", r => new JsonObject { ["pages"] = J.Arr(Db.C(r.Tenant(), "signagePages").Select(p => p.Without("html"))) });
        m.Map("POST", Sn + "/pages", r =>
        {
            var b = r.Obj;
            var page = new JsonObject { ["tenant_id"] = r.Tenant(), ["name"] = Need(b, "name") };
            if (b.S("template_key") is { } key)
            {
                var tpl = Get("*", "signagePageTemplates", key, "Template", "key");
                page.Merge(new JsonObject { ["template_key"] = key, ["html"] = tpl.S("html"), ["defaults"] = tpl.G("defaults")?.DeepClone() ?? new JsonObject() });
            }
            else page.Merge(new JsonObject { ["html"] = b.S("html"), ["defaults"] = b.G("defaults")?.DeepClone() ?? new JsonObject(), ["template_key"] = null });
            page["placeholders"] = Placeholders(page.S("html"));
            return Wrap("page", Create(r, r.Tenant(), "signagePages", page, "signage", "sp", "created_at", "updated_at"));
        });
        m.Map("GET", Sn + "/pages/{id}", r => Wrap("page", Get(r.Tenant(), "signagePages", r["id"], "Page")));
        m.Map("PATCH", Sn + "/pages/{id}", r =>
        {
            var t = r.Tenant();
            var p = Get(t, "signagePages", r["id"], "Page").Merge(r.Obj.Without("id", "tenant_id", "template_key", "placeholders"));
            p["placeholders"] = Placeholders(p.S("html"));
            Touch(r, t, "signagePages", p, "signage", "updated_at");
            foreach (var pl in Db.C(t, "signagePlaylists").Where(pl => (pl.G("items") as JsonArray ?? []).OfType<JsonObject>().Any(x => x.S("page_id") == r["id"])).ToList())
                Bump(r, t, pl.S("id")!);
            return Wrap("page", p);
        });
        m.Map("DELETE", Sn + "/pages/{id}", r =>
        {
            var t = r.Tenant();
            var result = Delete(r, t, "signagePages", r["id"], "signage");
            foreach (var pl in Db.C(t, "signagePlaylists").ToList())
            {
                var items = ArrayAt(pl, "items");
                var used = items.OfType<JsonObject>().Where(x => x.S("page_id") == r["id"]).ToList();
                if (used.Count == 0) continue;
                foreach (var u in used) items.Remove(u);
                Touch(r, t, "signagePlaylists", pl.Set("config_version", (J.Num(pl.G("config_version")) ?? 0) + 1), "signage", "updated_at");
                Bump(r, t, pl.S("id")!);
            }
            return result;
        });
    }

    // ---------- data manager ----------

    static string Label(JsonNode? name) => name is JsonObject o ? J.Str(o.G("nb")) ?? J.Str(o.G("en")) ?? "" : J.Str(name) ?? "";

    static List<string> Validate(string t, JsonObject type, JsonObject obj)
    {
        var errors = new List<string>();
        var fields = (type.G("fields") as JsonArray ?? []).OfType<JsonObject>().ToList();
        var values = obj.G("fields") as JsonObject ?? new JsonObject();
        foreach (var f in fields)
        {
            var name = f.S("name")!;
            var v = J.Str(values.G(name));
            if (J.Bool(f.G("required")) && string.IsNullOrWhiteSpace(v)) errors.Add($"{f.S("label") ?? name} is required");
            if (v == null) continue;
            if (f.G("enum") is JsonArray e && e.Count > 0 && !J.StrList(e).Contains(v)) errors.Add($"{name} must be one of {string.Join(", ", J.StrList(e))}");
            if (f.S("format") is "integer" or "decimal" && J.Num(values.G(name)) == null) errors.Add($"{name} must be a number");
        }
        foreach (var (k, _) in values)
            if (!fields.Any(f => f.S("name") == k)) errors.Add($"Unknown field {k}");
        var parents = J.StrList((type.G("relations") as JsonObject)?.G("parent"));
        var parent = obj.S("parentId") is { Length: > 0 } pid ? Db.C(t, "dataObjects").Find(pid) : null;
        if (obj.S("parentId") is { Length: > 0 } && parent == null) errors.Add($"Parent {obj.S("parentId")} does not exist");
        if (parents.Count > 0 && parent == null) errors.Add($"A parent ({string.Join(" or ", parents)}) is required");
        if (parent != null && parents.Count > 0 && !parents.Contains(parent.S("typeId")!)) errors.Add($"A {parent.S("typeId")} cannot be the parent");
        foreach (var rel in J.StrList(obj.G("relatedIds")))
            if (Db.C(t, "dataObjects").Find(rel) == null) errors.Add($"Related entry {rel} does not exist");
        return errors;
    }

    static JsonObject Titled(JsonObject type, JsonObject obj)
    {
        var values = obj.G("fields") as JsonObject ?? new JsonObject();
        var display = type.G("display") as JsonObject;
        var titleField = display?.S("titleField") ?? "title";
        var title = J.Str(values.G(titleField)) ?? J.Str(values.G("name")) ?? obj.S("slug");
        var sub = display?.S("subtitleTemplate") is { } tpl
            ? Regex.Replace(tpl, @"\{(\w+)\}", x => J.Str(values.G(x.Groups[1].Value)) ?? "").Trim() : null;
        return obj.Set("title", title).Set("subtitle", string.IsNullOrEmpty(sub) ? null : sub)
                  .Set("kind", type.S("kind")).Set("emoji", type.S("emoji"));
    }

    static void DataManager(Router m)
    {
        const string Da = "/api/data";
        m.Map("GET", Da + "/types", r => new JsonObject { ["tenantId"] = r.Tenant(), ["types"] = J.Arr(Db.C(r.Tenant(), "dataTypes")) });
        m.Map("POST", Da + "/types", r => SaveType(r, Clone(r.Body)));
        m.Map("PUT", Da + "/types/{typeId}", r => SaveType(r, Clone(r.Body).Set("typeId", r["typeId"])));
        m.Map("DELETE", Da + "/types/{typeId}", r =>
        {
            var t = r.Tenant();
            var n = Db.C(t, "dataObjects").Count(o => o.S("typeId") == r["typeId"]);
            if (n > 0) return new Status(409, new JsonObject { ["error"] = "The type is still in use", ["code"] = "referenced_by", ["objects"] = n });
            return Delete(r, t, "dataTypes", r["typeId"], "data", "typeId");
        });
        m.Map("GET", Da + "/objects", r =>
        {
            var objs = Db.C(r.Tenant(), "dataObjects").Where(o => r.Q("type") is not { Length: > 0 } ty || o.S("typeId") == ty)
                .Where(o => r.Q("q") is not { Length: > 0 } q || Text(o, q)).ToList();
            return new JsonObject { ["count"] = objs.Count, ["objects"] = J.Arr(objs) };
        });
        m.Map("GET", Da + "/objects/{id}", r =>
        {
            var t = r.Tenant();
            var all = Db.C(t, "dataObjects");
            var o = (JsonObject)Get(t, "dataObjects", r["id"], "Entry").DeepClone();
            o["parent"] = all.Find(o.S("parentId"))?.DeepClone();
            o["children"] = J.Arr(all.Where(c => c.S("parentId") == r["id"]));
            o["related"] = J.Arr(J.StrList(o.G("relatedIds")).Select(id => all.Find(id)).Where(x => x != null));
            return o;
        });
        m.Map("POST", Da + "/objects", r => SaveObject(r, null));
        m.Map("PUT", Da + "/objects/{id}", r => SaveObject(r, r["id"]));
        m.Map("DELETE", Da + "/objects/{id}", r =>
        {
            var t = r.Tenant();
            var all = Db.C(t, "dataObjects");
            var children = all.Where(c => c.S("parentId") == r["id"]).Select(c => c.S("id")!).ToList();
            var related = all.Where(c => J.StrList(c.G("relatedIds")).Contains(r["id"])).Select(c => c.S("id")!).ToList();
            if (children.Count + related.Count > 0)
                return new Status(409, new JsonObject { ["error"] = "Still referenced", ["code"] = "referenced_by", ["children"] = J.Strings(children), ["related"] = J.Strings(related) });
            return Delete(r, t, "dataObjects", r["id"], "data");
        });
        m.Map("GET", Da + "/control/vocabulary", _ => Db.Seed["dataVocabulary"]!.DeepClone());
        m.Map("GET", Da + "/control/types/sets", r =>
        {
            var have = Db.C(r.Tenant(), "dataTypes");
            return new JsonObject
            {
                ["sets"] = new JsonArray(Db.Global("dataTypeSets").Select(s => (JsonNode)new JsonObject
                {
                    ["setId"] = s.S("setId"), ["label"] = s.S("label"), ["requires"] = s.G("requires")?.DeepClone() ?? new JsonArray(),
                    ["types"] = new JsonArray((s.G("types") as JsonArray ?? []).OfType<JsonObject>().Select(ty => (JsonNode)new JsonObject
                    {
                        ["id"] = ty.S("typeId"), ["label"] = Label(ty.G("name")), ["description"] = ty.S("description") ?? "",
                        ["installed"] = have.Find(ty.S("typeId"), "typeId") != null,
                    }).ToArray()),
                }).ToArray()),
            };
        });
        m.Map("POST", Da + "/control/types/sets/{setId}/install", r => Install(r, r["setId"]));
        m.Map("POST", Da + "/control/types/install", r => Install(r, Need(r.Obj, "setId")));
    }

    static object? SaveType(Req r, JsonObject type)
    {
        var t = r.Tenant();
        var id = Need(type, "typeId");
        var errors = new List<string>();
        if (!Regex.IsMatch(id, "^[a-z0-9][a-z0-9_-]*$")) errors.Add("typeId may only hold lower-case letters, digits, - and _");
        var vocab = Db.Seed["dataVocabulary"] as JsonObject;
        var kinds = (vocab?.G("kinds") as JsonArray ?? []).OfType<JsonObject>().ToList();
        var kind = kinds.FirstOrDefault(k => k.S("kind") == type.S("kind"));
        if (kind == null) errors.Add($"Unknown kind {type.S("kind")}");
        var formats = (vocab?.G("formats") as JsonArray ?? []).OfType<JsonObject>().Select(f => f.S("format")).ToList();
        var fields = ArrayAt(type, "fields");
        foreach (var core in (kind?.G("core") as JsonArray ?? []).OfType<JsonObject>().Reverse())
            if (!fields.OfType<JsonObject>().Any(f => f.S("name") == core.S("name")))
                fields.Insert(0, ((JsonObject)core.DeepClone()).Set("core", true));
        var names = fields.OfType<JsonObject>().Select(f => f.S("name") ?? "").ToList();
        if (names.Any(string.IsNullOrWhiteSpace)) errors.Add("Every field needs a name");
        errors.AddRange(names.GroupBy(n => n).Where(g => g.Count() > 1 && g.Key != "").Select(g => $"Field {g.Key} appears twice"));
        errors.AddRange(fields.OfType<JsonObject>().Where(f => formats.Count > 0 && !formats.Contains(f.S("format") ?? "text")).Select(f => $"Field {f.S("name")} has unknown format {f.S("format")}"));
        if (errors.Count > 0) return new Status(400, new JsonObject { ["error"] = "The type is not valid", ["errors"] = J.Strings(errors) });
        var list = Db.C(t, "dataTypes");
        var existing = list.Find(id, "typeId");
        if (existing != null) list.Remove(existing);
        type.Set("originHash", existing?.S("originHash") ?? type.S("originHash") ?? "tenant").Set("updatedAt", J.Now());
        list.Put(type);
        r.Note(t, "data", existing == null ? "created" : "updated", id, type);
        var invalid = Db.C(t, "dataObjects").Where(o => o.S("typeId") == id)
            .Select(o => (o, e: Validate(t, type, o))).Where(x => x.e.Count > 0)
            .Select(x => (JsonNode)new JsonObject { ["id"] = x.o.S("id"), ["errors"] = J.Strings(x.e) });
        return new JsonObject { ["type"] = type.DeepClone(), ["invalidObjects"] = new JsonArray(invalid.ToArray()) };
    }

    static object? SaveObject(Req r, string? id)
    {
        var t = r.Tenant();
        var b = r.Obj;
        var all = Db.C(t, "dataObjects");
        var current = id == null ? null : Get(t, "dataObjects", id, "Entry");
        var typeId = current?.S("typeId") ?? Need(b, "typeId");
        var type = Get(t, "dataTypes", typeId, "Type", "typeId");
        var slug = b.S("slug") ?? current?.S("slug") ?? throw new HttpError(400, "slug is required");
        if (all.Any(o => o != current && o.S("typeId") == typeId && o.S("slug") == slug))
            return new Status(409, new JsonObject { ["error"] = $"There is already a {Label(type.G("name"))} with the short id {slug}" });
        var obj = new JsonObject
        {
            ["typeId"] = typeId, ["slug"] = slug, ["parentId"] = b.S("parentId"),
            ["relatedIds"] = b.G("relatedIds")?.DeepClone() ?? new JsonArray(), ["fields"] = b.G("fields")?.DeepClone() ?? new JsonObject(),
        };
        var errors = Validate(t, type, obj);
        if (id != null && (J.StrList(obj.G("relatedIds")).Contains(id) || obj.S("parentId") == id)) errors.Add("An entry cannot link to itself");
        if (errors.Count > 0) return new Status(400, new JsonObject { ["error"] = "The entry is not valid", ["errors"] = J.Strings(errors) });
        Titled(type, obj);
        if (current == null) return Create(r, t, "dataObjects", obj, "data", "obj");
        return Touch(r, t, "dataObjects", current.Merge(obj), "data");
    }

    static object? Install(Req r, string setId)
    {
        var t = r.Tenant();
        var sets = Db.Global("dataTypeSets");
        var order = new List<JsonObject>();
        void Visit(string sid, HashSet<string> seen)
        {
            if (!seen.Add(sid)) return;
            var set = sets.Find(sid, "setId") ?? throw new HttpError(404, $"Template set {sid} not found");
            foreach (var req in J.StrList(set.G("requires"))) Visit(req, seen);
            order.Add(set);
        }
        Visit(setId, []);
        var (installed, skipped) = (new List<string>(), new List<string>());
        foreach (var ty in order.SelectMany(s => (s.G("types") as JsonArray ?? []).OfType<JsonObject>().Select(x => (s, x))))
        {
            var id = ty.x.S("typeId")!;
            if (Db.C(t, "dataTypes").Find(id, "typeId") != null) { skipped.Add(id); continue; }
            var copy = ((JsonObject)ty.x.DeepClone()).Set("originHash", ty.s.S("setId")).Set("updatedAt", J.Now());
            Db.C(t, "dataTypes").Put(copy);
            r.Note(t, "data", "created", id, copy);
            installed.Add(id);
        }
        return new JsonObject { ["setId"] = setId, ["installed"] = J.Strings(installed), ["skipped"] = J.Strings(skipped) };
    }

    // ---------- anything else under /api: a plain document collection per path ----------

    public static object? Fallback(Req r)
    {
        var segs = r.Segs;
        if (segs.Length < 2 || segs[0] != "api") return null;
        var t = r.Tenant(segs.Length > 2 && segs[1] == "organizations" ? segs[2] : null);
        var path = string.Join('/', segs);
        var parent = string.Join('/', segs[..^1]);
        var cat = segs.Reverse().Skip(1).FirstOrDefault(s => !s.Any(char.IsDigit)) ?? segs[^1];
        var item = Db.Exists(t, parent) ? Db.C(t, parent).Find(segs[^1]) : null;
        switch (r.Ctx.Request.Method)
        {
            case "GET":
                return Db.Exists(t, path) ? J.Arr(Filter(r, Db.C(t, path))) : item;
            case "POST":
                return Create(r, t, path, Clone(r.Body), segs[^1], "item");
            case "PUT" or "PATCH":
                return item != null ? Update(r, t, parent, segs[^1], r.Obj, cat)
                    : Create(r, t, parent, Clone(r.Body).Set("id", segs[^1]), cat, "item");
            case "DELETE":
                return item != null ? Delete(r, t, parent, segs[^1], cat) : null;
        }
        return null;
    }
}
