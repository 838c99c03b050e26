/*
 * Registers the REST routes on a Router and serves them from Db collections of JSON objects.
 * Create, Get, Update, Touch and Delete are the shared paths. Writes stamp the requested timestamp
 * fields, store the document and call r.Note with a category and action. Get throws HttpError 404
 * on a miss. List routes pass through Filter, which applies field equality, text search and
 * offset/limit paging.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend;

/// <summary>The REST APIs: devices and product catalogue, generic data, organizations and
/// tickets, stores/zones/store groups, access control and customers (this file); visitation,
/// concierge, signage and data manager (Api2.cs); users, memberships, dashboard modules, account
/// deletion and what module-page writes set off (Api3.cs).</summary>
static partial class Api
{
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
        { "tenant_id", "tenantId", "organizationId", "include_photo", "limit", "offset", "device_id", "format", "includeInactive" };

    public static void Map(Router m)
    {
        m.Map("GET", "/", Pages.Kiosk, anon: true);
        m.Map("GET", "/search", Pages.Search, anon: true);
        m.Map("GET", "/files/{id}/{name}", Pages.File, anon: true);
        m.Map("GET", "/files/{id}", Pages.File, anon: true);
        Devices(m); Catalog(m); GenericData(m); Organizations(m); Stores(m); Customers(m);
        Visitation(m); Concierge(m); Signage(m); DataManager(m); Users(m);
    }

    // ---------- shared helpers ----------

    /// <summary>List filters: each query field must equal the document's field (ignoring case),
    /// "search"/"q" matches any text, "offset"/"limit" page.</summary>
    public static IEnumerable<JsonObject> Filter(Req r, IEnumerable<JsonObject> docs, params string[] skip)
    {
        foreach (var (k, v) in r.Ctx.Request.Query)
        {
            var val = v.ToString();
            if (Reserved.Contains(k) || skip.Contains(k, StringComparer.OrdinalIgnoreCase) || val.Length == 0) continue;
            docs = k is "search" or "q"
                ? docs.Where(d => Text(d, val))
                : docs.Where(d => string.Equals(d.S(k), val, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        if (int.TryParse(r.Q("offset"), out var off)) docs = docs.Skip(off);
        if (int.TryParse(r.Q("limit"), out var lim)) docs = docs.Take(lim);
        return docs;
    }

    static bool Text(JsonNode? n, string s) => n switch
    {
        JsonObject o => o.Any(kv => !kv.Key.Contains("base64") && Text(kv.Value, s)),
        JsonArray a => a.Any(x => Text(x, s)),
        JsonValue v => v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.GetValue<string>().Contains(s, StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    static JsonObject Clone(JsonNode? n) => n as JsonObject is { } o ? (JsonObject)o.DeepClone() : throw new HttpError(400, "A JSON object is required");
    static JsonObject CamelBody(Req r) => (JsonObject)J.Camel(r.Obj)!;
    static string Need(JsonObject b, string key) =>
        b.S(key) is { } v && !string.IsNullOrWhiteSpace(v) ? v : throw new HttpError(400, $"{key} is required");

    static JsonObject Create(Req r, string tenant, string coll, JsonObject doc, string cat, string prefix,
        string? created = "createdAt", string? updated = "updatedAt", string? note = null)
    {
        var list = Db.C(tenant, coll);
        var id = doc.S("id");
        if (string.IsNullOrEmpty(id)) doc.Set("id", id = J.NewId(prefix));
        else if (list.Find(id) != null) throw new HttpError(409, $"{cat} {id} already exists");
        var now = J.Now();
        if (created != null && string.IsNullOrEmpty(doc.S(created))) doc.Set(created, now);
        if (updated != null) doc.Set(updated, now);
        list.Put(doc);
        r.Note(note ?? tenant, cat, "created", id, doc);
        return doc;
    }

    static JsonObject Get(string tenant, string coll, string id, string what, string idKey = "id") =>
        Db.C(tenant, coll).Find(id, idKey) ?? throw new HttpError(404, $"{what} {id} not found");

    static JsonObject Update(Req r, string tenant, string coll, string id, JsonObject patch, string cat,
        string? updated = "updatedAt", string idKey = "id", string? note = null)
    {
        var doc = Get(tenant, coll, id, cat, idKey);
        doc.Merge(patch.Without(idKey, "_ts"));
        return Touch(r, tenant, coll, doc, cat, updated, idKey, note);
    }

    static JsonObject Touch(Req r, string tenant, string coll, JsonObject doc, string cat,
        string? updated = "updatedAt", string idKey = "id", string? note = null)
    {
        if (updated != null) doc.Set(updated, J.Now());
        Db.C(tenant, coll).Put(doc);
        r.Note(note ?? tenant, cat, "updated", doc.S(idKey), doc);
        return doc;
    }

    static JsonObject Delete(Req r, string tenant, string coll, string id, string cat, string idKey = "id", string? note = null)
    {
        var doc = Get(tenant, coll, id, cat, idKey);
        Db.C(tenant, coll).Remove(doc);
        r.Note(note ?? tenant, cat, "deleted", id, null);
        return new JsonObject { ["deleted"] = true, ["id"] = id };
    }

    static JsonArray ArrayAt(JsonObject o, string key) =>
        o.G(key) as JsonArray ?? (JsonArray)o.Set(key, new JsonArray())[o.KeyOf(key)!]!;

    static JsonObject ObjAt(JsonObject o, string key) =>
        o.G(key) as JsonObject ?? (JsonObject)o.Set(key, new JsonObject())[o.KeyOf(key)!]!;

    static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp",
        ".svg" => "image/svg+xml", ".pdf" => "application/pdf", ".txt" => "text/plain", ".glb" => "model/gltf-binary",
        _ => "application/octet-stream",
    };

    static string Digits(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));

    // ---------- device management ----------

    /// <summary>The device's address as the list shows it follows the one its network info carries.</summary>
    static JsonObject MirrorIp(JsonObject d) =>
        d.G("networkInfo") is JsonObject ni && ni.KeyOf("ipAddress") != null ? d.Set("ipAddress", ni.S("ipAddress")) : d;

    static void Devices(Router m)
    {
        const string Dev = "/api/organizations/{org}/devices";
        m.Map("GET", Dev, r => J.Arr(Filter(r, Db.C(r.Tenant(), "devices"))));
        m.Map("POST", Dev, r =>
        {
            var t = r.Tenant();
            var d = Clone(r.Body);
            d.Set("organizationId", t);
            foreach (var (k, v) in new (string, JsonNode?)[] { ("status", "Offline"), ("isOnline", false), ("connected", false), ("deviceLinks", new JsonArray()) })
                if (d.KeyOf(k) == null) d[k] = v;
            if (string.IsNullOrWhiteSpace(d.S("deviceName"))) throw new HttpError(400, "deviceName is required");
            // Identity the device takes from its product type when the body leaves it out.
            if (Types.Find(d.S("deviceType"), "deviceType") is { } type)
                foreach (var (k, from) in new[] { ("vendor", "vendor"), ("category", "category"), ("productLine", "productLine"), ("model", "model"), ("product", "name") })
                    if (string.IsNullOrEmpty(d.S(k))) d.Set(k, type.S(from));
            return Create(r, t, "devices", MirrorIp(d), "devices", "dev");
        });
        m.Map("GET", Dev + "/{id}", r => Get(r.Tenant(), "devices", r["id"], "Device"));
        m.Map("PUT", Dev + "/{id}", r => Update(r, r.Tenant(), "devices", r["id"], MirrorIp(r.Obj.Without("organizationId")), "devices"));
        m.Map("DELETE", Dev + "/{id}", r => Delete(r, r.Tenant(), "devices", r["id"], "devices"));
        m.Map("POST", Dev + "/{id}/connect", r =>
        {
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            return Update(r, r.Tenant(), "devices", r["id"], new JsonObject
            {
                ["connected"] = true, ["isOnline"] = true, ["status"] = "Online", ["iotDeviceId"] = r["id"],
                ["iotPrimaryConnectionString"] = $"HostName=iothub.local;DeviceId={r["id"]};SharedAccessKey={key}",
            }, "devices");
        });
        m.Map("GET", Dev + "/{id}/history", r =>
        {
            var t = r.Tenant();
            Get(t, "devices", r["id"], "Device");
            return J.Arr(Db.C(t, "deviceHistory:" + r["id"]).OrderByDescending(h => DateTimeOffset.TryParse(h.S("date"), out var d) ? d : default));
        });
        m.Map("POST", Dev + "/{id}/history", r =>
        {
            var t = r.Tenant();
            var device = Get(t, "devices", r["id"], "Device");
            var b = r.Obj;
            var entry = new JsonObject
            {
                ["historyId"] = J.NewId("hist"), ["date"] = b.S("date") ?? J.Now(), ["performedBy"] = r.UserName,
                ["type"] = Need(b, "type"), ["description"] = b.S("description") ?? "",
                ["affectedModules"] = b.G("affectedModules")?.DeepClone() ?? new JsonArray(),
            };
            Db.C(t, "deviceHistory:" + r["id"]).Put(entry);
            Touch(r, t, "devices", device, "devices");
            return entry;
        });
        m.Map("GET", "/api/organizations/{org}/stores/{storeId}/devices/{deviceId}/access/generate-code", GenerateCode);
    }

    static object? GenerateCode(Req r)
    {
        var t = r.Tenant();
        var store = r["storeId"];
        Get(t, "stores", store, "Store");
        var device = Get(t, "devices", r["deviceId"], "Device");
        if (device.S("storeId") != store) throw new HttpError(404, $"Device {r["deviceId"]} is not in store {store}");
        var minutes = (r.Q("DURATION") ?? "FifteenMinutes") switch
        {
            "FifteenMinutes" => 15, "ThirtyMinutes" => 30, "OneHour" => 60, "TwoHours" => 120,
            "FourHours" => 240, "OneDay" => 1440, "OneWeek" => 10080,
            var d => throw new HttpError(400, $"Unknown DURATION {d}"),
        };
        if (r.Q("USER_ID") is { Length: > 0 } uid)
        {
            var lockUser = Db.C(t, "gd:AccessControlDB/LockUsers").FirstOrDefault(u => u.S("userId") == uid || u.S("id") == uid)
                ?? throw new HttpError(404, $"Lock user {uid} not found");
            if (lockUser.S("pin") is { Length: > 0 } pin && pin != r.Q("USER_PIN")) throw new HttpError(403, "The PIN does not match the lock user");
        }
        var from = DateTimeOffset.TryParse(r.Q("VALID_FROM"), out var f) ? f : DateTimeOffset.UtcNow;
        return new JsonObject
        {
            ["code"] = Digits(6), ["organizationId"] = t, ["storeId"] = store, ["deviceId"] = r["deviceId"],
            ["duration"] = r.Q("DURATION") ?? "FifteenMinutes", ["userId"] = r.Q("USER_ID"),
            ["validFrom"] = from.ToString("o"), ["validUntil"] = from.AddMinutes(minutes).ToString("o"),
        };
    }

    // ---------- product types, catalogue, documents, NFC tags ----------

    static List<JsonObject> Types => Db.Global("productTypes");
    static JsonObject TypeOf(string t) => Types.Find(t, "deviceType") ?? throw new HttpError(404, $"Device type {t} not found");

    static void Catalog(Router m)
    {
        m.Map("GET", "/api/deviceTypes", _ => J.Strings(Types.Select(p => p.S("deviceType")!)));
        m.Map("GET", "/api/device-types", r => J.Arr(Filter(r, Types)));
        m.Map("POST", "/api/deviceTypes", r =>
        {
            var d = Clone(r.Body);
            var key = Need(d, "deviceType");
            if (Types.Find(key, "deviceType") != null) throw new HttpError(409, $"Device type {key} already exists");
            if (string.IsNullOrEmpty(d.S("id"))) d.Set("id", key);
            d.Set("createdAt", J.Now());
            Types.Put(d);
            r.Note(r.Tenant(), "productTypes", "created", key, d);
            return d;
        });
        m.Map("GET", "/api/deviceTypes/{type}", r =>
        {
            var p = TypeOf(r["type"]);
            var light = new JsonObject();
            foreach (var k in new[] { "name", "deviceType", "id", "vendor", "category", "productLine", "model", "primaryUse" }) light[k] = p.G(k)?.DeepClone();
            light["connectOnCreate"] = p.G("connectOnCreate")?.DeepClone() ?? true;
            return light;
        });
        m.Map("GET", "/api/deviceTypes/{type}/full", r => TypeOf(r["type"]));
        m.Map("PUT", "/api/deviceTypes/{type}", r =>
        {
            var d = TypeOf(r["type"]);
            var keep = new JsonObject { ["id"] = d.S("id"), ["createdAt"] = d.S("createdAt") };
            // The floorplan block arrives as a JSON merge patch (RFC 7386) against the stored one.
            var floorplan = d.G("floorplan")?.DeepClone();
            d.Clear();
            d.Merge(r.Obj).Merge(keep).Set("deviceType", r["type"]).Set("updatedAt", J.Now());
            if (r.Obj.KeyOf("floorplan") != null)
                if (MergePatch(floorplan, r.Obj.G("floorplan")) is { } merged) d.Set("floorplan", merged);
                else d.Remove(d.KeyOf("floorplan")!);
            Types.Put(d);
            r.Note(r.Tenant(), "productTypes", "updated", r["type"], d);
            return d;
        });
        m.Map("DELETE", "/api/deviceTypes/{type}", r => Delete(r, "*", "productTypes", r["type"], "productTypes", "deviceType", r.Tenant()));
        m.Map("POST", "/api/deviceTypes/{type}/media", r =>
        {
            TypeOf(r["type"]);
            var file = r.Form?.Files["file"] ?? throw new HttpError(400, "A multipart field 'file' is required");
            using var ms = new MemoryStream();
            file.CopyTo(ms);
            return new JsonObject { ["url"] = Pages.Save(r, ms.ToArray(), file.ContentType ?? Mime(file.FileName), file.FileName) };
        });
        m.Map("PUT", "/api/documents", r => Documents(r, upsert: true));
        m.Map("DELETE", "/api/documents", r => Documents(r, upsert: false));

        Keyed(m, "/api/categories", "categories");
        Keyed(m, "/api/vendors", "vendors");
        Keyed(m, "/api/products", "products", createAndDelete: false);

        m.Map("GET", "/api/virtual-devices", r => J.Arr(Filter(r, Db.Global("tags"))));
        m.Map("POST", "/api/virtual-devices/mint", r =>
        {
            var n = (int)(J.Num(r.Obj.G("count")) ?? 0);
            if (n is < 1 or > 500) throw new HttpError(400, "count must be between 1 and 500");
            var minted = new JsonArray();
            for (var i = 0; i < n; i++)
            {
                var vid = "VD-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(5));
                var code = Tokens.B64(RandomNumberGenerator.GetBytes(5))[..6].ToUpperInvariant();
                var tag = new JsonObject
                {
                    ["virtual_id"] = vid, ["short_code"] = code, ["short_url"] = $"{r.Base}/t/{code}",
                    ["passport_url"] = $"{r.Base}/passport/{vid}", ["status"] = "New", ["tag_state"] = "Blank", ["is_paired"] = false,
                    ["minted_by"] = r.UserEmail, ["created_at"] = J.Now(),
                };
                Db.Global("tags").Put(tag);
                minted.Add(tag.DeepClone());
            }
            r.Note(r.Tenant(), "tags", "created", null, minted);
            return minted;
        });
        // Only tags still New advance to Exported; the answer counts them.
        m.Map("POST", "/api/virtual-devices/mark-exported", r =>
        {
            var tags = J.StrList(r.Obj.G("virtual_ids")).Select(id => Db.Global("tags").Find(id, "virtual_id")).Where(t => t?.S("status") == "New").ToList();
            foreach (var t in tags) Db.Global("tags").Put(t!.Set("status", "Exported").Set("exported_at", J.Now()));
            if (tags.Count > 0) r.Note(r.Tenant(), "tags", "updated", null, null);
            return new JsonObject { ["updated"] = tags.Count };
        });
        m.Map("POST", "/api/virtual-devices/{vid}/written", r => TagUpdate(r, new JsonObject { ["status"] = "Written", ["written_at"] = J.Now() }));
        m.Map("POST", "/api/virtual-devices/{vid}/pair-product", r =>
        {
            var type = Need(r.Obj, "device_type");
            return TagUpdate(r, new JsonObject
            {
                ["tag_state"] = "Paired", ["is_paired"] = true, ["product_device_type"] = type, ["paired_at"] = J.Now(),
                ["serial_number"] = r.Obj.S("serial_number"), ["product_name"] = r.Obj.S("product_name") ?? TypeOf(type).S("name"),
            });
        });
        m.Map("GET", "/api/public/virtual-devices/{vid}", r =>
        {
            var tag = Db.Global("tags").Find(r["vid"], "virtual_id");
            return tag == null ? null : new JsonObject
            {
                ["virtual_id"] = r["vid"], ["tag_state"] = tag.S("tag_state"), ["is_blocked"] = tag.S("status") == "Blocked",
                ["is_linked"] = !string.IsNullOrEmpty(tag.S("device_id")), ["device_id"] = tag.S("device_id"),
            };
        }, anon: true);
    }

    static JsonNode? MergePatch(JsonNode? target, JsonNode? patch)
    {
        if (patch is not JsonObject p) return patch?.DeepClone();
        var result = target is JsonObject t ? (JsonObject)t.DeepClone() : new JsonObject();
        foreach (var (key, value) in p)
            if (value is null) result.Remove(key);
            else result[key] = MergePatch(result[key], value);
        return result;
    }

    static JsonObject TagUpdate(Req r, JsonObject patch)
    {
        var tag = Db.Global("tags").Find(r["vid"], "virtual_id") ?? throw new HttpError(404, $"Tag {r["vid"]} not found");
        if (tag.S("status") == "Blocked") throw new HttpError(409, $"Tag {r["vid"]} is blocked");
        Db.Global("tags").Put(tag.Merge(patch));
        r.Note(r.Tenant(), "tags", "updated", r["vid"], tag);
        return tag;
    }

    static void Keyed(Router m, string path, string coll, bool createAndDelete = true)
    {
        var list = Db.Global(coll);
        m.Map("GET", path, r => J.Arr(Filter(r, list)));
        m.Map("PUT", path + "/{code}", r => Update(r, "*", coll, r["code"], r.Obj, "catalog", "updatedAt", "code", r.Tenant()));
        if (!createAndDelete) return;
        m.Map("POST", path, r =>
        {
            var d = Clone(r.Body);
            var code = Need(d, "code");
            if (list.Find(code, "code") != null) throw new HttpError(409, $"{code} already exists");
            list.Put(d.Set("createdAt", J.Now()));
            r.Note(r.Tenant(), "catalog", "created", code, d);
            return d;
        });
        m.Map("DELETE", path + "/{code}", r => Delete(r, "*", coll, r["code"], "catalog", "code", r.Tenant()));
    }

    /// <summary>A document (title + url) lives in productPassport.productDocumentation of every
    /// product it is linked to; saving it relinks it to exactly the products named.</summary>
    static object? Documents(Req r, bool upsert)
    {
        var b = r.Obj;
        var doc = b.G("document") as JsonObject ?? throw new HttpError(400, "document is required");
        var prev = b.G("previousDocument") as JsonObject;
        var named = b.G("products") is JsonArray ? J.StrList(b.G("products")) : null;
        foreach (var p in named ?? []) TypeOf(p);
        bool Same(JsonObject? x, JsonObject d) => x != null && x.S("title") == d.S("title") && x.S("url") == d.S("url");
        var touched = 0;
        foreach (var pt in Types.ToList())
        {
            var listed = named?.Contains(pt.S("deviceType")!) ?? !upsert;
            var docs = ArrayAt(ObjAt(pt, "productPassport"), "productDocumentation");
            var manuals = pt.G("manuals") as JsonArray ?? [];
            var had = docs.OfType<JsonObject>().Concat(manuals.OfType<JsonObject>()).Where(d => Same(prev, d) || Same(doc, d)).ToList();
            if (had.Count == 0 && !(upsert && listed)) continue;
            if (upsert || listed)
                foreach (var h in had) { docs.Remove(h); manuals.Remove(h); }
            if (upsert && listed) docs.Add(doc.DeepClone());
            Types.Put(pt.Set("updatedAt", J.Now()));
            r.Note(r.Tenant(), "productTypes", "updated", pt.S("deviceType"), pt);
            touched++;
        }
        return new JsonObject { ["updated"] = touched };
    }

    // ---------- generic data (Cosmos-style) ----------

    static string Category(string db, string container) => db switch
    {
        "AlarmsDB" => "alarms", "TasksDB" => "tasks", "ShiftsDB" => "shifts", "DeliveriesDB" => "deliveries", "LocksDB" => "locks",
        "AccessControlDB" => "accessControl", "StoreModesDB" => "storeModes", "SafesDB" => "safes", "FloorplansDB" => "floorplan",
        "PerimeterDB" => "perimeterProtection", "TemperatureDB" => "temperature", "CctvDB" => "cctv", "SuppliersDB" => "suppliers",
        "ShopDB" => "shop", "ExitGatesDB" => "exitGates", "PeopleCountingDB" => "telemetry", "EmployeesDB" => "userProfiles",
        _ => char.ToLowerInvariant(container[0]) + container[1..],
    };

    static (string Db, string Container) Target(JsonObject b) => (
        b.S("databaseName") ?? b.S("databaseId") ?? b.S("database") ?? throw new HttpError(400, "database is required"),
        b.S("containerName") ?? b.S("containerId") ?? b.S("container") ?? throw new HttpError(400, "container is required"));

    /// <summary>The documents of a container in every organization the caller belongs to.</summary>
    static IEnumerable<JsonObject> Visible(Req r, JsonObject b)
    {
        var (db, c) = Target(b);
        return Db.Tenants($"gd:{db}/{c}").Where(r.Member).SelectMany(t => Db.C(t, $"gd:{db}/{c}")).ToList();
    }

    static Sql Query(JsonObject b)
    {
        var ps = new Dictionary<string, JsonNode?>();
        foreach (var p in (b.G("parameters") as JsonArray ?? []).OfType<JsonObject>()) ps[Need(p, "name")] = p.G("value");
        return new Sql(b.S("query") ?? throw new HttpError(400, "query is required"), ps);
    }

    const int MaxDocument = 2 * 1024 * 1024;

    /// <summary>Creates or replaces a document (an upsert), refusing one over 2 MB as Cosmos does.</summary>
    static JsonObject Write(Req r, string t, string db, string container, JsonObject doc)
    {
        var bytes = Encoding.UTF8.GetByteCount(doc.Json());
        if (bytes > MaxDocument)
            throw new HttpError(413, "The document is larger than 2 MB", new JsonObject { ["error"] = "The document is larger than 2 MB", ["bytes"] = bytes, ["limit"] = MaxDocument });
        Effects(r, t, db, container, doc);
        var coll = $"gd:{db}/{container}";
        if (string.IsNullOrEmpty(doc.S("id")) || Db.C(t, coll).Find(doc.S("id")) is not { } old)
            return Create(r, t, coll, doc, Category(db, container), container.ToLowerInvariant(), null, null);
        Db.C(t, coll).Remove(old);
        return Touch(r, t, coll, doc, Category(db, container), null);
    }

    /// <summary>A write that names its container in the body: database/container (any spelling), the
    /// document under document/data/item/body, the partition under partitionKey(Value) or the document's organization.</summary>
    static object? BodyWrite(Req r)
    {
        var b = r.Obj;
        var (db, c) = Target(b);
        var doc = Clone(b.G("document") ?? b.G("data") ?? b.G("item") ?? b.G("body"));
        var t = r.Tenant(b.S("partitionKeyValue") ?? b.S("partitionKey") ?? b.S("organizationId") ?? doc.S("organizationId") ?? doc.S("tenantId"));
        return Write(r, t, db, c, doc);
    }

    static void GenericData(Router m)
    {
        m.Map("POST", "/api/generic-data/query", r => J.Arr(Query(r.Obj).Run(Visible(r, r.Obj))));
        m.Map("POST", "/api/generic-data/query-paged", r =>
        {
            var b = r.Obj;
            var size = Math.Clamp((int)(J.Num(b.G("pageSize")) ?? 50), 1, 1000);
            var offset = b.S("continuationToken") is { Length: > 0 } tok && int.TryParse(Encoding.UTF8.GetString(Tokens.UnB64(tok)), out var o) ? o : 0;
            var all = Query(b).Run(Visible(r, b)).ToList();
            var page = all.Skip(offset).Take(size).ToList();
            var more = offset + page.Count < all.Count;
            return new JsonObject
            {
                ["items"] = J.Arr(page), ["hasMore"] = more,
                ["continuationToken"] = more ? Tokens.B64(Encoding.UTF8.GetBytes((offset + page.Count).ToString())) : null,
            };
        });
        m.Map("POST,PUT", "/api/generic-data", BodyWrite);
        m.Map("POST", "/api/generic-data/upsert", BodyWrite);

        const string Item = "/api/generic-data/{db}/{container}/{pk}/{id}";
        m.Map("GET", Item, r => Db.C(r.Tenant(r["pk"]), $"gd:{r["db"]}/{r["container"]}").Find(r["id"]));
        m.Map("PUT", Item, r => Write(r, r.Tenant(r["pk"]), r["db"], r["container"], Clone(r.Body).Set("id", r["id"])));
        m.Map("DELETE", Item, r => Delete(r, r.Tenant(r["pk"]), $"gd:{r["db"]}/{r["container"]}", r["id"], Category(r["db"], r["container"])));
    }

    // ---------- organizations and tickets ----------

    static void Organizations(Router m)
    {
        var orgs = Db.Global("organizations");
        m.Map("GET", "/api/organizations", r => J.Arr(orgs.Where(o => r.Orgs.Contains(o.S("id")))));
        m.Map("GET", "/api/organizations/{org}", r => Get("*", "organizations", r.Tenant(), "Organization"));
        m.Map("POST", "/api/organizations", r =>
        {
            var d = CamelBody(r);
            Need(d, "name");
            d.Set("createdBy", r.UserId);
            var org = Create(r, "*", "organizations", d, "organizations", "org", note: r.Tenant());
            ArrayAt(r.User!, "organizations").Add(new JsonObject { ["organizationId"] = org.S("id"), ["role"] = "Owner", ["status"] = "active" });
            Db.Global("users").Put(r.User!);
            return org;
        });
        m.Map("PUT", "/api/organizations/{org}", r => Update(r, "*", "organizations", r.Tenant(), CamelBody(r), "organizations", note: r.Tenant()));

        const string Tk = "/api/organizations/{org}/tickets";
        string[] fields = ["title", "description", "storeId", "zoneId", "deviceId", "customerName", "customerMail",
            "customerCompany", "product", "serialNumber", "assignedTo", "tags", "mood", "priority"];
        m.Map("GET", Tk, r => J.Arr(Filter(r, Db.C(r.Tenant(), "tickets"))));
        m.Map("POST", Tk, r =>
        {
            var t = r.Tenant();
            var b = r.Obj;
            Need(b, "title");
            var list = Db.C(t, "tickets");
            var doc = new JsonObject { ["id"] = list.Select(x => (int)(J.Num(x.G("id")) ?? 0)).DefaultIfEmpty(0).Max() + 1 };
            foreach (var f in fields) doc[f] = b.S(f);
            var now = J.Now();
            doc.Merge(new JsonObject
            {
                ["state"] = "New", ["organizationId"] = t, ["createdBy"] = r.UserEmail, ["createdDate"] = now,
                ["changedDate"] = now, ["resolvedDate"] = "", ["closedDate"] = "",
            });
            return Create(r, t, "tickets", doc, "tickets", "t", null, null);
        });
        m.Map("GET", Tk + "/{id}", r => Get(r.Tenant(), "tickets", r["id"], "Ticket"));
        m.Map("PUT", Tk + "/{id}", r =>
        {
            var t = r.Tenant();
            var doc = Get(t, "tickets", r["id"], "Ticket");
            var before = doc.S("state");
            foreach (var f in fields.Append("state")) if (r.Obj.KeyOf(f) != null) doc[f] = r.Obj.S(f);
            var state = doc.S("state");
            if (state != before && state is "Resolved") doc["resolvedDate"] = J.Now();
            if (state != before && state is "Closed") doc["closedDate"] = J.Now();
            if (state is "New" or "Active") { doc["resolvedDate"] = ""; doc["closedDate"] = ""; }
            return Touch(r, t, "tickets", doc, "tickets", "changedDate");
        });
        m.Map("DELETE", Tk + "/{id}", r =>
        {
            var gone = Delete(r, r.Tenant(), "tickets", r["id"], "tickets");
            // Ticket ids are reused (max + 1), so a deleted ticket's comments and files go with it.
            Db.C(r.Tenant(), "ticketComments:" + r["id"]).Clear();
            Db.C(r.Tenant(), "ticketAttachments:" + r["id"]).Clear();
            return gone;
        });
        m.Map("GET", Tk + "/{id}/comments", r => J.Arr(Db.C(Ticket(r), "ticketComments:" + r["id"])));
        m.Map("POST", Tk + "/{id}/comments", r =>
        {
            var t = Ticket(r);
            var list = Db.C(t, "ticketComments:" + r["id"]);
            var now = J.Now();
            var c = new JsonObject
            {
                ["id"] = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), list.Select(x => (long)(J.Num(x.G("id")) ?? 0)).DefaultIfEmpty(0).Max() + 1),
                ["text"] = Need(r.Obj, "text"), ["createdBy"] = r.UserName, ["createdDate"] = now, ["modifiedDate"] = now,
            };
            list.Put(c);
            Touch(r, t, "tickets", Get(t, "tickets", r["id"], "Ticket"), "tickets", "changedDate");
            return c;
        });
        m.Map("GET", Tk + "/{id}/attachments", r => J.Arr(Db.C(Ticket(r), "ticketAttachments:" + r["id"])));
        m.Map("POST", Tk + "/{id}/attachments", r =>
        {
            var t = Ticket(r);
            if (r.Raw.Length == 0) throw new HttpError(400, "The attachment body is empty");
            var name = r.Q("fileName") is { Length: > 0 } n ? n : "attachment";
            var a = new JsonObject
            {
                ["id"] = J.NewId("att"), ["fileName"] = name, ["url"] = Pages.Save(r, r.Raw, Mime(name), name),
                ["length"] = r.Raw.Length, ["createdBy"] = r.UserName, ["createdDate"] = J.Now(),
            };
            Db.C(t, "ticketAttachments:" + r["id"]).Put(a);
            Touch(r, t, "tickets", Get(t, "tickets", r["id"], "Ticket"), "tickets", "changedDate");
            return a;
        });
    }

    static string Ticket(Req r)
    {
        var t = r.Tenant();
        Get(t, "tickets", r["id"], "Ticket");
        return t;
    }

    // ---------- stores, zones, store groups ----------

    static void Stores(Router m)
    {
        const string St = "/api/organizations/{org}/stores", Zn = "/api/organizations/{org}/zones", Sg = "/api/organizations/{org}/storeGroups";
        m.Map("GET", St, r => J.Arr(Filter(r, Db.C(r.Tenant(), "stores"))));
        m.Map("POST", St, r =>
        {
            var d = CamelBody(r);
            Need(d, "name");
            return Create(r, r.Tenant(), "stores", d.Set("organizationId", r.Tenant()), "stores", "store");
        });
        m.Map("GET", St + "/{id}", r => Get(r.Tenant(), "stores", r["id"], "Store"));
        m.Map("PUT", St + "/{id}", r => Update(r, r.Tenant(), "stores", r["id"], CamelBody(r).Without("organizationId"), "stores"));
        m.Map("DELETE", St + "/{id}", r =>
        {
            var t = r.Tenant();
            var result = Delete(r, t, "stores", r["id"], "stores");
            foreach (var z in Db.C(t, "zones").Where(z => z.S("storeId") == r["id"]).ToList()) Delete(r, t, "zones", z.S("id")!, "zones");
            foreach (var e in Db.C(t, "storeGroupStoreEdges").Where(e => e.S("storeId") == r["id"]).ToList()) Db.C(t, "storeGroupStoreEdges").Remove(e);
            return result;
        });
        m.Map("GET", St + "/{storeId}/zones", r =>
        {
            var t = r.Tenant();
            Get(t, "stores", r["storeId"], "Store");
            return J.Arr(Filter(r, Db.C(t, "zones").Where(z => z.S("storeId") == r["storeId"])));
        });

        m.Map("GET", Zn, r => J.Arr(Filter(r, Db.C(r.Tenant(), "zones"))));
        m.Map("POST", Zn, r =>
        {
            var t = r.Tenant();
            var d = CamelBody(r);
            Need(d, "name");
            if (Db.C(t, "stores").Find(Need(d, "storeId")) == null) throw new HttpError(400, $"Store {d.S("storeId")} does not exist");
            return Create(r, t, "zones", d.Set("organizationId", t), "zones", "zone");
        });
        m.Map("PUT", Zn + "/{id}", r => Update(r, r.Tenant(), "zones", r["id"], CamelBody(r).Without("organizationId"), "zones"));
        m.Map("DELETE", Zn + "/{id}", r => Delete(r, r.Tenant(), "zones", r["id"], "zones"));

        m.Map("GET", Sg, r => J.Arr(Filter(r, Db.C(r.Tenant(), "storeGroups"))));
        m.Map("POST", Sg, r =>
        {
            var d = CamelBody(r);
            Need(d, "name");
            return Create(r, r.Tenant(), "storeGroups", d.Set("organizationId", r.Tenant()), "storeGroups", "sg");
        });
        m.Map("PUT", Sg + "/{id}", r => Update(r, r.Tenant(), "storeGroups", r["id"], CamelBody(r).Without("organizationId"), "storeGroups"));
        m.Map("DELETE", Sg + "/{id}", r =>
        {
            var t = r.Tenant();
            var result = Delete(r, t, "storeGroups", r["id"], "storeGroups");
            Db.C(t, "storeGroupStoreEdges").RemoveAll(e => e.S("storeGroupId") == r["id"]);
            return result;
        });
        m.Map("GET", Sg + "/{id}/storeGroupStoreEdges", r =>
        {
            var t = r.Tenant();
            Get(t, "storeGroups", r["id"], "Store group");
            return J.Arr(Db.C(t, "storeGroupStoreEdges").Where(e => e.S("storeGroupId") == r["id"]));
        });
        m.Map("POST", Sg + "/{id}/storeGroupStoreEdges", r =>
        {
            var t = r.Tenant();
            Get(t, "storeGroups", r["id"], "Store group");
            var store = Get(t, "stores", Need(r.Obj, "storeId"), "Store");
            if (Db.C(t, "storeGroupStoreEdges").Any(e => e.S("storeGroupId") == r["id"] && e.S("storeId") == store.S("id")))
                throw new HttpError(409, "The store is already in this group");
            var edge = new JsonObject
            {
                ["organizationId"] = t, ["storeGroupId"] = r["id"], ["storeId"] = store.S("id"), ["storeName"] = store.S("name"),
            };
            return Create(r, t, "storeGroupStoreEdges", edge, "storeGroups", "edge");
        });
        m.Map("DELETE", Sg + "/{id}/storeGroupStoreEdges/{edgeId}", r => Delete(r, r.Tenant(), "storeGroupStoreEdges", r["edgeId"], "storeGroups"));
    }

    // ---------- customers, cards, contracts, units ----------

    static JsonObject Items(IEnumerable<JsonObject> docs)
    {
        var a = J.Arr(docs);
        return new JsonObject { ["items"] = a, ["total"] = a.Count };
    }

    static void Refresh(string t)
    {
        var today = DateTime.UtcNow.Date;
        foreach (var c in Db.C(t, "contracts"))
        {
            if (c.S("status") is not ("active" or "expiring") || !DateTime.TryParse(c.S("endDate"), out var end)) continue;
            c["status"] = end.Date < today ? "expired" : end.Date <= today.AddDays(30) ? "expiring" : "active";
        }
    }

    static string DisplayName(JsonObject c) =>
        c.S("displayName") is { Length: > 0 } d ? d
        : c.S("type") == "company" && c.S("companyName") is { Length: > 0 } co ? co
        : $"{c.S("firstName")} {c.S("lastName")}".Trim() is { Length: > 0 } n ? n
        : c.S("companyName") ?? throw new HttpError(400, "A display name, a name or a company name is required");

    static void Customers(Router m)
    {
        const string Cu = "/api/v1/management/customers";
        m.Map("GET", Cu + "/statistics", r =>
        {
            var t = r.Tenant();
            Refresh(t);
            var cus = Db.C(t, "customers").Where(c => c.S("status") != "archived").ToList();
            var cards = Db.C(t, "cards");
            var ks = Db.C(t, "contracts");
            var units = Db.C(t, "units");
            var occupied = units.Count(u => u.S("rentalStatus") == "rented");
            return new JsonObject
            {
                ["totalCustomers"] = cus.Count, ["activeCustomers"] = cus.Count(c => c.S("status") == "active"),
                ["pendingKycCustomers"] = cus.Count(c => c.S("status") == "pendingKyc"), ["blockedCustomers"] = cus.Count(c => c.S("status") == "blocked"),
                ["totalCards"] = cards.Count, ["activeCards"] = cards.Count(c => c.S("status") == "active"),
                ["blockedOrLostCards"] = cards.Count(c => c.S("status") is "blocked" or "lost"),
                ["totalContracts"] = ks.Count, ["activeContracts"] = ks.Count(c => c.S("status") is "active" or "expiring"),
                ["expiringContracts"] = ks.Count(c => c.S("status") == "expiring"),
                ["totalContainerUnits"] = units.Count, ["occupiedUnits"] = occupied,
                ["unitOccupancyPercent"] = units.Count == 0 ? 0 : Math.Round(100.0 * occupied / units.Count, 1),
            };
        });
        m.Map("GET", Cu, r => Items(Filter(r, Db.C(r.Tenant(), "customers"))));
        m.Map("POST", Cu, r =>
        {
            var t = r.Tenant();
            var d = Clone(r.Body);
            if (string.IsNullOrEmpty(d.S("type"))) d["type"] = "person";
            d.Set("displayName", DisplayName(d));
            d.Merge(new JsonObject { ["status"] = "active", ["customerNumber"] = $"C-{1001 + Db.C(t, "customers").Count}" });
            return Create(r, t, "customers", d, "customers", "cus");
        });
        m.Map("GET", Cu + "/{id}", r => Get(r.Tenant(), "customers", r["id"], "Customer"));
        m.Map("PUT", Cu + "/{id}", r =>
        {
            var t = r.Tenant();
            var doc = Get(t, "customers", r["id"], "Customer").Merge(r.Obj.Without("id", "status", "customerNumber", "blockReason"));
            doc.Set("displayName", DisplayName(doc.Without("displayName").Merge(new JsonObject { ["displayName"] = r.Obj.S("displayName") })));
            return Touch(r, t, "customers", doc, "customers");
        });
        m.Map("DELETE", Cu + "/{id}", r =>
        {
            var t = r.Tenant();
            Touch(r, t, "customers", Get(t, "customers", r["id"], "Customer").Set("status", "archived").Set("archivedAt", J.Now()), "customers");
            r.Note(t, "customers", "deleted", r["id"], null);
            return true;
        });
        m.Map("POST", Cu + "/{id}/block", r => CustomerStatus(r, "blocked", r.Obj.S("reason") ?? ""));
        m.Map("POST", Cu + "/{id}/unblock", r => CustomerStatus(r, "active", null));
        m.Map("POST", Cu + "/{id}/cards", r =>
        {
            var t = r.Tenant();
            var customer = Get(t, "customers", r["id"], "Customer");
            if (customer.S("status") is "blocked" or "archived") throw new HttpError(409, $"The customer is {customer.S("status")}");
            return IssueCard(r, t, customer, r.Obj);
        });
        m.Map("POST", Cu + "/{cid}/cards/{cardId}/{action}", CardAction);
        m.Map("POST", Cu + "/{id}/contracts", r =>
        {
            var t = r.Tenant();
            var customer = Get(t, "customers", r["id"], "Customer");
            if (customer.S("status") is "blocked" or "archived") throw new HttpError(409, $"The customer is {customer.S("status")}");
            var d = Clone(r.Body);
            var start = DateTime.TryParse(d.S("startDate"), out var s) ? s : DateTime.UtcNow;
            if (DateTime.TryParse(d.S("endDate"), out var e) && e < start) throw new HttpError(400, "endDate is before startDate");
            if (string.IsNullOrEmpty(d.S("contractNumber"))) d["contractNumber"] = $"K-{DateTime.UtcNow.Year}-{Db.C(t, "contracts").Count + 1:D4}";
            var containers = J.StrList(d.G("containerDeviceIds"));
            var rack = d.S("rackDeviceId");
            if (containers.Count == 0 && rack != null && Db.C(t, "units").FirstOrDefault(u => u.S("rackDeviceId") == rack && u.S("rentalStatus") == "available") is { } free)
                containers.Add(free.S("deviceId")!);
            d.Merge(new JsonObject
            {
                ["customerId"] = r["id"], ["customerName"] = customer.S("displayName"), ["containerDeviceIds"] = J.Strings(containers),
                ["status"] = start.Date > DateTime.UtcNow.Date ? "draft" : "active",
            });
            var k = Create(r, t, "contracts", d, "customers", "con");
            Occupy(t, containers, k.S("id"));
            Refresh(t);
            return k;
        });
        m.Map("POST", Cu + "/{cid}/contracts/{kid}/{action}", ContractAction);
        m.Map("GET", "/api/v1/management/cards", r => Items(Filter(r, Db.C(r.Tenant(), "cards"))));
        m.Map("GET", "/api/v1/management/contracts", r => { Refresh(r.Tenant()); return Items(Filter(r, Db.C(r.Tenant(), "contracts"))); });
        m.Map("GET", "/api/v1/management/units", r =>
            Items(Filter(r, Db.C(r.Tenant(), "units"), "state").Where(u => r.Q("state") is not { Length: > 0 } s || u.S("rentalStatus") == s)));
    }

    static object CustomerStatus(Req r, string status, string? reason)
    {
        var t = r.Tenant();
        var c = Get(t, "customers", r["id"], "Customer");
        if (c.S("status") == "archived") throw new HttpError(409, "The customer is archived");
        c.Set("status", status).Set("blockReason", reason).Set(status == "blocked" ? "blockedAt" : "unblockedAt", J.Now());
        return Touch(r, t, "customers", c, "customers");
    }

    static JsonObject IssueCard(Req r, string t, JsonObject customer, JsonObject b)
    {
        var number = b.S("cardNumber") is { Length: > 0 } n ? n : $"{Db.C(t, "cards").Count + 1:D4}-{Random.Shared.Next(10000):D4}";
        if (Db.C(t, "cards").Any(c => c.S("cardNumber") == number && c.S("status") is not ("returned" or "replaced")))
            throw new HttpError(409, $"Card number {number} is already in use");
        var type = b.S("type") is { Length: > 0 } ty ? ty : "accessCard";
        var card = new JsonObject
        {
            ["customerId"] = customer.S("id"), ["customerName"] = customer.S("displayName"), ["cardNumber"] = number,
            ["uid"] = b.S("uid"), ["type"] = type, ["cardType"] = type, ["holderName"] = b.S("holderName") ?? customer.S("displayName"),
            ["status"] = "pendingActivation", ["issuedAt"] = J.Now(), ["expiresAt"] = b.S("expiresAt"),
        };
        return Create(r, t, "cards", card, "customers", "card");
    }

    static object? CardAction(Req r)
    {
        var t = r.Tenant();
        var card = Get(t, "cards", r["cardId"], "Card");
        if (card.S("customerId") != r["cid"]) throw new HttpError(404, "The card does not belong to this customer");
        var (from, to) = r["action"] switch
        {
            "activate" => (new[] { "pendingActivation" }, "active"),
            "block" => (["active"], "blocked"),
            "unblock" => (["blocked"], "active"),
            "report-lost" => (["active", "pendingActivation", "blocked"], "lost"),
            "return" => (["active", "blocked", "pendingActivation"], "returned"),
            "replace" => (["lost", "blocked"], "replaced"),
            var a => throw new HttpError(404, $"Unknown card action {a}"),
        };
        if (!from.Contains(card.S("status"))) throw new HttpError(409, $"A {card.S("status")} card cannot be {to}");
        card.Set("status", to).Set(to + "At", J.Now());
        Touch(r, t, "cards", card, "customers");
        if (to != "replaced") return card;
        var next = IssueCard(r, t, Get(t, "customers", r["cid"], "Customer"), r.Obj);
        Touch(r, t, "cards", card.Set("replacedBy", next.S("id")), "customers");
        return next;
    }

    static object? ContractAction(Req r)
    {
        var t = r.Tenant();
        Refresh(t);
        var k = Get(t, "contracts", r["kid"], "Contract");
        if (k.S("customerId") != r["cid"]) throw new HttpError(404, "The contract does not belong to this customer");
        var status = k.S("status");
        switch (r["action"])
        {
            case "renew":
                if (status is not ("active" or "expiring" or "expired" or "draft" or "suspended")) throw new HttpError(409, $"A {status} contract cannot be renewed");
                var end = Need(r.Obj, "newEndDate");
                if (!DateTime.TryParse(end, out var e) || (DateTime.TryParse(k.S("startDate"), out var s) && e < s)) throw new HttpError(400, "newEndDate must be a date after the start date");
                k.Set("endDate", end).Set("status", "active").Set("renewedAt", J.Now());
                break;
            case "suspend":
                if (status is not ("active" or "expiring" or "draft")) throw new HttpError(409, $"A {status} contract cannot be suspended");
                k.Set("status", "suspended").Set("suspendedAt", J.Now());
                break;
            case "terminate":
                if (status is "terminated" or "expired") throw new HttpError(409, $"A {status} contract cannot be terminated");
                k.Set("status", "terminated").Set("terminationReason", r.Obj.S("reason")).Set("terminatedAt", J.Now());
                Occupy(t, J.StrList(k.G("containerDeviceIds")), null);
                break;
            default: throw new HttpError(404, $"Unknown contract action {r["action"]}");
        }
        Touch(r, t, "contracts", k, "customers");
        Refresh(t);
        return k;
    }

    static void Occupy(string t, List<string> deviceIds, string? contractId)
    {
        foreach (var u in Db.C(t, "units").Where(u => deviceIds.Contains(u.S("deviceId")!)).ToList())
            Db.C(t, "units").Put(u.Set("rentalStatus", contractId == null ? "available" : "rented").Set("contractId", contractId));
    }
}
