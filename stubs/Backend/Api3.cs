using System.Text.Json.Nodes;

namespace Backend;

static partial class Api
{
    // ---------- users, memberships, profiles, roles, dashboard, account deletion ----------

    static List<JsonObject> AllUsers => Db.Global("users");

    static IEnumerable<JsonObject> Memberships(JsonObject user) => (user.G("organizations") as JsonArray ?? []).OfType<JsonObject>();

    static JsonObject? Membership(JsonObject user, string org) => Memberships(user).FirstOrDefault(m => m.S("organizationId") == org);

    static bool Active(JsonObject user, string org) => Membership(user, org)?.S("status") is null or "active";

    static bool CanManage(Req r, string org) =>
        r.Super || (r.Member(org) && J.StrList(r.User!.G("scopes")).Contains("user-management.write"));

    /// <summary>The profile as the app reads it: each membership says whether it is accepted.</summary>
    static JsonObject Profile(JsonObject u)
    {
        var p = u.Without("scopes");
        p["userId"] = u.S("id");
        p[p.KeyOf("organizations") ?? "organizations"] = new JsonArray(Memberships(u).Select(m => (JsonNode)new JsonObject
        {
            ["organizationId"] = m.S("organizationId"), ["organizationName"] = Db.Global("organizations").Find(m.S("organizationId"))?.S("name"),
            ["accepted"] = m.S("status") is null or "active", ["joinedAt"] = m.S("answeredAt") ?? m.S("invitedAt"), ["role"] = m.S("role"),
        }).ToArray());
        return p;
    }

    static JsonObject Short(JsonObject u, string org)
    {
        var pi = u.G("personalInformation") as JsonObject ?? new JsonObject();
        var job = u.G("jobInformation") as JsonObject ?? new JsonObject();
        var m = Membership(u, org);
        return new JsonObject
        {
            ["userId"] = u.S("id"), ["organizationId"] = org, ["fullName"] = $"{u.S("firstName")} {u.S("lastName")}".Trim(),
            ["firstName"] = u.S("firstName"), ["lastName"] = u.S("lastName"), ["userName"] = u.S("email"),
            ["department"] = job.S("companyDepartment"), ["email"] = u.S("email"), ["personalPhoneNumber"] = pi.S("phoneNumber"),
            ["companyPhoneNumber"] = job.S("companyPhone"), ["profilePictureUrl"] = u.S("profilePictureUrl"),
            ["isActive"] = pi.G("active") is not JsonValue a || J.Bool(a), ["workStatus"] = u.S("workStatus"),
            ["currentStoreName"] = u.S("currentStoreName"), ["currentZoneName"] = u.S("currentZoneName"),
            ["currentScopeOrganizationId"] = u.S("currentScopeOrganizationId"),
            ["membershipStatus"] = m?.S("status") ?? "active", ["membershipRole"] = m?.S("role"),
        };
    }

    static JsonObject UserFor(Req r, string userId, bool write)
    {
        var u = AllUsers.Find(userId) ?? throw new HttpError(404, $"User {userId} not found");
        var shared = Memberships(u).Select(m => m.S("organizationId")!);
        if (userId == r.UserId || (write ? shared.Any(o => CanManage(r, o)) : shared.Any(r.Member))) return u;
        throw new HttpError(403, "Not allowed for this user");
    }

    static JsonObject SaveUser(Req r, JsonObject u, params string[] alsoTell)
    {
        AllUsers.Put(u.Set("updatedAt", J.Now()));
        foreach (var org in Memberships(u).Select(m => m.S("organizationId")!).Union(alsoTell))
            r.Note(org, "userProfiles", "updated", u.S("id"), Short(u, org));
        return Profile(u);
    }

    static void Users(Router m)
    {
        const string Up = "/api/organizations/{org}/userProfiles";
        m.Map("GET", Up, r =>
        {
            var t = r.Tenant();
            var all = r.Q("includeInactive") == "true";
            return J.Arr(Filter(r, AllUsers.Where(u => Membership(u, t) != null).Select(u => Short(u, t)).Where(s => all || J.Bool(s["isActive"]))));
        });
        m.Map("POST", Up, r =>
        {
            var t = r.Tenant();
            if (!CanManage(r, t)) throw new HttpError(403, "Inviting needs user-management.write");
            var email = Need(r.Obj, "email").Trim();
            var role = Need(r.Obj, "role");
            if (!Db.Seed["roles"]!.AsArray().OfType<JsonObject>().Any(x => x.S("roleName") == role)) throw new HttpError(400, $"Unknown role {role}");
            var u = AllUsers.FirstOrDefault(x => string.Equals(x.S("email"), email, StringComparison.OrdinalIgnoreCase));
            if (u == null)
            {
                u = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["email"] = email, ["firstName"] = email.Split('@')[0], ["lastName"] = "",
                    ["organizationId"] = t, ["scopes"] = new JsonArray(), ["organizations"] = new JsonArray(), ["createdAt"] = J.Now(),
                    ["personalInformation"] = new JsonObject { ["email"] = email, ["active"] = true },
                };
                AllUsers.Put(u);
            }
            if (Membership(u, t) is { } existing) throw new HttpError(409, $"{email} is already {existing.S("status") ?? "active"} in this organization");
            ArrayAt(u, "organizations").Add(new JsonObject { ["organizationId"] = t, ["role"] = role, ["status"] = "pending", ["invitedBy"] = r.UserEmail, ["invitedAt"] = J.Now() });
            SaveUser(r, u);
            return Short(u, t);
        });
        m.Map("DELETE", Up + "/{userId}", r =>
        {
            var t = r.Tenant();
            if (r["userId"] != r.UserId && !CanManage(r, t)) throw new HttpError(403, "Removing users needs user-management.write");
            var u = AllUsers.Find(r["userId"]) ?? throw new HttpError(404, "User not found");
            ArrayAt(u, "organizations").Remove(Membership(u, t) ?? throw new HttpError(404, "The user is not in this organization"));
            AllUsers.Put(u);
            r.Note(t, "userProfiles", "deleted", u.S("id"), null);
            return true;
        });
        m.Map("PUT", Up + "/{userId}/currentScope", r =>
        {
            var org = r.Tenant();
            var u = UserFor(r, r["userId"], true);
            var store = r.Obj.S("storeId") is { Length: > 0 } sid ? Get(org, "stores", sid, "Store") : null;
            var zone = r.Obj.S("zoneId") is { Length: > 0 } zid ? Get(org, "zones", zid, "Zone") : null;
            if (zone != null && zone.S("storeId") != store?.S("id")) throw new HttpError(400, "The zone is not in the chosen store");
            u.Merge(new JsonObject
            {
                ["currentScopeOrganizationId"] = org, ["currentStoreId"] = store?.S("id"), ["currentStoreName"] = store?.S("name"),
                ["currentZoneId"] = zone?.S("id"), ["currentZoneName"] = zone?.S("name"), ["currentScopeUpdatedAt"] = J.Now(),
            });
            return SaveUser(r, u);
        });
        m.Map("GET", "/api/userProfiles/{userId}", r => Profile(UserFor(r, r["userId"], false)));
        m.Map("PUT", "/api/userProfiles/{userId}", r =>
        {
            var u = UserFor(r, r["userId"], true);
            u.Merge(r.Obj.Without("id", "userId", "email", "organizations", "scopes", "organizationId"));
            if ((u.G("personalInformation") as JsonObject)?.S("firstName") is { Length: > 0 } fn) u["firstName"] = fn;
            if ((u.G("personalInformation") as JsonObject)?.S("lastName") is { Length: > 0 } ln) u["lastName"] = ln;
            return SaveUser(r, u);
        });
        m.Map("POST", "/api/userProfiles/{userId}/profilePicture", r =>
        {
            var u = UserFor(r, r["userId"], true);
            if (r.Raw.Length == 0) throw new HttpError(400, "The picture is empty");
            var type = r.Ctx.Request.ContentType is { Length: > 0 } ct ? ct : "image/jpeg";
            u["profilePictureUrl"] = Pages.Save(r, r.Raw, type, r["userId"] + (type.Contains("png") ? ".png" : ".jpg"));
            return SaveUser(r, u);
        });
        m.Map("DELETE", "/api/userProfiles/{userId}/profilePicture", r =>
        {
            var u = UserFor(r, r["userId"], true);
            u["profilePictureUrl"] = null;
            return SaveUser(r, u);
        });
        // Accepting makes the membership active; declining removes the invitation.
        foreach (var verb in new[] { "accept", "decline" })
            m.Map("POST", "/api/userProfiles/{userId}/organizations/{orgId}/" + verb, r =>
            {
                if (r["userId"] != r.UserId) throw new HttpError(403, "Only the invited user can answer an invitation");
                var mem = Membership(r.User!, r["orgId"]) ?? throw new HttpError(404, "No invitation to this organization");
                if (mem.S("status") != "pending") throw new HttpError(409, $"The invitation is already {mem.S("status") ?? "accepted"}");
                if (verb == "accept") mem.Set("status", "active").Set("answeredAt", J.Now());
                else ArrayAt(r.User!, "organizations").Remove(mem);
                return SaveUser(r, r.User!, r["orgId"]);
            });
        m.Map("GET", "/api/organizations/{org}/roles", r => { r.Tenant(); return new JsonObject { ["roles"] = Db.Seed["roles"]!.DeepClone() }; });

        m.Map("GET", "/api/dashboard-modules", r =>
        {
            var t = r.Tenant();
            var user = r.Q("userId") is { Length: > 0 } uid ? uid : r.UserId;
            if (user != r.UserId) UserFor(r, user, false);
            return Db.C(t, "dashboardModules").Find(user) is { } saved
                ? saved.Without("id")
                : new JsonObject
                {
                    ["modules"] = Db.Seed["defaultModules"]!.DeepClone(), ["navModules"] = null,
                    ["userId"] = user, ["organizationId"] = t, ["updatedAt"] = null,
                };
        });
        m.Map("PUT", "/api/dashboard-modules", r =>
        {
            var t = r.Tenant(r.Obj.S("organizationId"));
            var user = r.Obj.S("userId") ?? r.UserId;
            if (user != r.UserId) UserFor(r, user, true);
            var known = Db.Seed["modules"]!.AsArray().OfType<JsonObject>().Select(x => x.S("id")).ToHashSet();
            var mods = J.StrList(r.Obj.G("modules"));
            if (mods.FirstOrDefault(x => !known.Contains(x)) is { } bad) throw new HttpError(400, $"Unknown module {bad}");
            var list = Db.C(t, "dashboardModules");
            var old = list.Find(user);
            if (old != null) list.Remove(old);
            // A request without nav modules leaves the stored nav selection as it is.
            var doc = new JsonObject
            {
                ["id"] = user, ["modules"] = J.Strings(mods), ["navModules"] = (r.Obj.G("navModules") ?? old?["navModules"])?.DeepClone(),
                ["userId"] = user, ["organizationId"] = t, ["updatedAt"] = J.Now(),
            };
            list.Put(doc);
            r.Note(t, "dashboardModules", "updated", user, doc);
            return doc.Without("id");
        });
        m.Map("GET", "/user/info", r => new JsonObject
        {
            ["id"] = r.UserId, ["displayName"] = r.UserName, ["email"] = r.UserEmail,
            ["role"] = Membership(r.User!, r.Tenant())?.S("role") ?? (r.Super ? "Administrator" : "User"),
            ["avatarUrl"] = r.User!.S("profilePictureUrl"),
        });
        m.Map("GET", "/api/organizations/{org}/modules", r => Modules(r.Tenant()));

        const string Ad = "/api/account/deletion-request";
        m.Map("GET", "/api/account/deletion-preflight", r => Preflight(r));
        m.Map("GET", Ad, r => Deletions(r).LastOrDefault());
        m.Map("POST", Ad, r =>
        {
            if (Deletions(r).Any(d => d.S("status") is "Requested" or "Processing")) throw new HttpError(409, "A deletion request is already open");
            var pre = Preflight(r);
            var chosen = (r.Obj.G("organizationResolutions") as JsonArray ?? []).OfType<JsonObject>().ToList();
            foreach (var b in (pre["blockers"] as JsonArray)!.OfType<JsonObject>())
            {
                var pick = chosen.FirstOrDefault(c => c.S("organizationId") == b.S("organizationId"))
                    ?? throw new HttpError(400, $"Say what happens to {b.S("organizationName")}");
                if (!J.StrList(b["allowedActions"]).Contains(pick.S("action") ?? "")) throw new HttpError(400, $"{pick.S("action")} is not allowed for {b.S("organizationName")}");
                if (pick.S("action") == "TransferOwnership" && !(b["eligibleSuccessors"] as JsonArray)!.OfType<JsonObject>().Any(s => s.S("userId") == pick.S("successorUserId")))
                    throw new HttpError(400, $"Choose a successor among the members of {b.S("organizationName")}");
            }
            var req = new JsonObject
            {
                ["requestId"] = J.NewId("del"), ["userId"] = r.UserId, ["status"] = "Requested", ["requestedAt"] = J.Now(),
                ["completeBy"] = DateTime.UtcNow.AddDays(30).ToString("O"), ["canCancel"] = true, ["failureReference"] = null,
                ["organizationResolutions"] = new JsonArray(chosen.Select(c => c.DeepClone()).ToArray()),
                ["automaticallyDeletedOrganizationIds"] = pre["automaticallyDeletedOrganizationIds"]!.DeepClone(),
            };
            Db.Global("accountDeletions").Put(req);
            r.Note(r.Tenant(), "userProfiles", "updated", r.UserId, req, "Account deletion requested");
            return req;
        });
        m.Map("POST", Ad + "/cancel", r =>
        {
            var req = Deletions(r).LastOrDefault(d => J.Bool(d.G("canCancel"))) ?? throw new HttpError(409, "There is no deletion request to cancel");
            Db.Global("accountDeletions").Put(req.Set("status", "Cancelled").Set("canCancel", false).Set("cancelledAt", J.Now()));
            r.Note(r.Tenant(), "userProfiles", "updated", r.UserId, req, "Account deletion cancelled");
            return req;
        });
    }

    static List<JsonObject> Deletions(Req r) =>
        Db.Global("accountDeletions").Where(d => d.S("userId") == r.UserId).OrderBy(d => d.S("requestedAt"), StringComparer.Ordinal).ToList();

    /// <summary>Organizations the caller alone administers: with other members they block the deletion
    /// until handed over or deleted; with none they go with the account.</summary>
    static JsonObject Preflight(Req r)
    {
        var (blockers, auto) = (new JsonArray(), new List<string>());
        foreach (var org in r.Orgs.ToList())
        {
            if (Membership(r.User!, org)?.S("role") is not ("Owner" or "Administrator")) continue;
            var others = AllUsers.Where(u => u.S("id") != r.UserId && Membership(u, org) != null && Active(u, org)).ToList();
            if (others.Any(u => Membership(u, org)!.S("role") is "Owner" or "Administrator")) continue;
            if (others.Count == 0) { auto.Add(org); continue; }
            blockers.Add(new JsonObject
            {
                ["organizationId"] = org, ["organizationName"] = Db.Global("organizations").Find(org)?.S("name") ?? org,
                ["acceptedMemberCount"] = others.Count + 1, ["isPersonalOrganization"] = false,
                ["eligibleSuccessors"] = new JsonArray(others.Select(u => (JsonNode)new JsonObject
                    { ["userId"] = u.S("id"), ["displayName"] = $"{u.S("firstName")} {u.S("lastName")}".Trim() }).ToArray()),
                ["allowedActions"] = J.Strings(["TransferOwnership", "DeleteOrganization"]),
            });
        }
        return new JsonObject { ["blockers"] = blockers, ["automaticallyDeletedOrganizationIds"] = J.Strings(auto), ["evaluatedAt"] = J.Now() };
    }

    /// <summary>The module tiles, with counts taken from the organization's data.</summary>
    static JsonArray Modules(string t)
    {
        int Count(string coll, Func<JsonObject, bool> f) => Db.C(t, coll).Count(f);
        int Sum(string coll, string field, Func<JsonObject, bool>? f = null) => (int)Db.C(t, coll).Where(f ?? (_ => true)).Sum(d => J.Num(d.G(field)) ?? 0);
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        bool OutOfRange(JsonObject s) => J.Num(s.G("currentTemp")) is { } c && (c < J.Num(s.G("minThreshold")) || c > J.Num(s.G("maxThreshold")));
        var counts = new Dictionary<string, (int? Value, int Badge, string? Label)>
        {
            ["alarms"] = (Count("gd:AlarmsDB/Alarms", a => a.S("status") == "Active"), Count("gd:AlarmsDB/Alarms", a => a.S("status") == "Active" && a.S("priority") is "High" or "Critical"), "active"),
            ["tickets"] = (Count("tickets", x => x.S("state") is "New" or "Active"), Count("tickets", x => x.S("state") == "New"), "open"),
            ["taskManager"] = (Count("gd:TasksDB/Tasks", x => x.S("status") is not ("done" or "completed" or "closed")), 0, "open"),
            ["personManager"] = (Count("visitors", v => v.S("status") == "checked_in"), 0, "checked in"),
            ["deviceManager"] = (Count("devices", _ => true), Count("devices", d => d.S("deviceStatus") is "Error" or "Offline"), "devices"),
            ["customerManager"] = (Count("customers", c => c.S("status") == "active"), 0, "active"),
            ["accessRights"] = (Count("gd:AccessControlDB/AccessPoints", _ => true), Count("gd:AccessControlDB/AccessPoints", a => J.Bool(a.G("isLowBattery"))), "doors"),
            ["clients"] = (Sum("gd:PeopleCountingDB/DailyStoreCounts", "currentCustomers", d => d.S("date") == today), 0, "in store"),
            ["temperature"] = (Count("gd:TemperatureDB/Sensors", _ => true), Count("gd:TemperatureDB/Sensors", OutOfRange), "sensors"),
            ["exitGates"] = (Sum("gd:ExitGatesDB/ExitGates", "customersToday"), Sum("gd:ExitGatesDB/ExitGates", "declinedToday"), "today"),
            ["perimeterProtection"] = (Count("gd:PerimeterDB/Zones", _ => true), Sum("gd:PerimeterDB/Zones", "alerts"), "zones"),
        };
        return new JsonArray(Db.Seed["modules"]!.AsArray().OfType<JsonObject>().Select(mod =>
        {
            var tile = (JsonObject)mod.DeepClone();
            if (counts.TryGetValue(mod.S("id")!, out var c))
                tile.Merge(new JsonObject { ["value"] = c.Value, ["badge"] = c.Badge, ["valueLabel"] = c.Label });
            // The health strip's modules carry a status: anything flagged (badge) is a warning.
            if (mod.S("id") is "temperature" or "perimeterProtection" or "accessRights")
                tile["currentStatus"] = c.Badge > 0 ? "warning" : "healthy";
            return (JsonNode)tile;
        }).ToArray());
    }

    // ---------- what the module pages' generic-data writes set off ----------

    /// <summary>Runs before a generic-data document is stored: a perimeter command moves the devices it
    /// targets and is logged as activity, as the controllers would; safe settings and activity show on the safe.</summary>
    static void Effects(Req r, string t, string db, string container, JsonObject doc)
    {
        var safe = db == "SafesDB" ? Db.C(t, "gd:SafesDB/Safes").Find(doc.S("safeId")) : null;
        if (safe != null && container == "SafeSettings")
            Touch(r, t, "gd:SafesDB/Safes", safe.Set("cashLevel", doc.G("cashLevel")?.DeepClone()).Set("currency", doc.S("currency")), "safes", null);
        if (safe != null && container == "SafeActivity")
            Touch(r, t, "gd:SafesDB/Safes", safe.Set("lastActivity", doc.S("timestamp")), "safes", null);
        if (db == "PerimeterDB" && container == "Commands") PerimeterCommand(r, t, doc);
    }

    static void PerimeterCommand(Req r, string t, JsonObject cmd)
    {
        var word = (cmd.S("command") ?? "").ToLowerInvariant();
        var state = new[] { "unlock", "open", "allow", "free" }.Any(word.Contains) ? "allowed"
            : new[] { "lock", "block", "close" }.Any(word.Contains) ? "blocked" : word.Contains("manual") ? "manual" : null;
        var reset = word.Contains("reset") || word.Contains("clear") || word.Contains("ack");
        if (state == null && !reset) throw new HttpError(400, $"Unknown perimeter command {cmd.S("command")}");
        const string Dv = "gd:PerimeterDB/Devices", Zn = "gd:PerimeterDB/Zones";
        var zoneWide = cmd.S("targetType") == "zone";
        var hit = Db.C(t, Dv).Where(d => (zoneWide ? d.S("zoneId") : d.S("id")) == cmd.S("targetId")).ToList();
        if (hit.Count == 0) throw new HttpError(404, $"No perimeter {cmd.S("targetType")} {cmd.S("targetId")}");
        foreach (var d in hit)
        {
            if (state != null) d.Set("sideAState", state).Set("sideBState", state);
            if (reset) d.Set("alerts", 0);
            Touch(r, t, Dv, d, "perimeterProtection", null);
        }
        var zone = Db.C(t, Zn).Find(hit[0].S("zoneId"));
        if (zone != null)
        {
            var inZone = Db.C(t, Dv).Where(d => d.S("zoneId") == zone.S("id")).ToList();
            string Flow(string side) => inZone.Select(d => d.S(side)).Distinct().Count() == 1 ? inZone[0].S(side)! : "manual";
            zone.Set("alerts", (int)inZone.Sum(d => J.Num(d.G("alerts")) ?? 0)).Set("deviceCount", inZone.Count)
                .Set("sideAFlow", Flow("sideAState")).Set("sideBFlow", Flow("sideBState"));
            if (reset) zone.Set("sideAAlarm", false).Set("sideBAlarm", false);
            if (zoneWide && state != null) zone.Set("mode", state switch { "allowed" => "Free Flow", "blocked" => "Locked", _ => "Manual" });
            zone.Set("healthStatus", J.Num(zone.G("alerts")) > 0 ? "Warning" : "Healthy");
            Touch(r, t, Zn, zone, "perimeterProtection", null);
        }
        Create(r, t, "gd:PerimeterDB/Activity", new JsonObject
        {
            ["organizationId"] = t, ["time"] = DateTime.UtcNow.ToString("HH:mm:ss"),
            ["store"] = Db.C(t, "gd:PerimeterDB/Stores").Find(hit[0].S("storeId"))?.S("name") ?? hit[0].S("storeId"),
            ["zone"] = zone?.S("name") ?? hit[0].S("zoneId"), ["device"] = zoneWide ? $"All devices ({hit.Count})" : hit[0].S("name"),
            ["direction"] = "Both", ["eventType"] = $"Remote {cmd.S("command")}", ["result"] = "Success", ["actor"] = cmd.S("requestedBy") ?? r.UserEmail,
        }, "perimeterProtection", "pev", null, null);
    }
}
