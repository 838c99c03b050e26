/*
 * Reads and writes the data behind the module pages: the dashboard, today's people counts, one
 * generic-data container per module, the perimeter stores, zones, devices, activity and commands,
 * and each safe's users, fingerprints, activity and settings. Each call takes the organization id
 * from GetOrganizationId when it runs, and each generic-data query passes its values as
 * @-parameters. Writes stamp new ids, the organization, the signed-in user's e-mail and UTC times
 * before the document is handed on. A safe's firmware, vibration and Wi-Fi settings use the safe's
 * id as the document id, so a read finds one document and a save can choose between creating it
 * and replacing it.
 */
using App.Models;

namespace App.Services;

public partial class ApiService
{
    // ========== DASHBOARD ==========

    /// <summary>The signed-in user (/user/info) and the organization's module tiles, in display order.</summary>
    public async Task<DashboardData> GetDashboardAsync()
    {
        // Read before the first await, so both parts belong to the organization current at the
        // start.
        var orgId = GetOrganizationId();
        // The two requests run one after the other, not in parallel.
        var user = await GetAsync<UserInfo>($"{OrganizationApiBase}/user/info");
        // Module order is kept as the server returns it.
        var modules = await GetAsync<List<ModuleTile>>($"{OrganizationApiBase}/api/organizations/{orgId}/modules");
        return new DashboardData(user, modules);
    }

    /// <summary>Today's people counts, summed over the organization's stores.</summary>
    public async Task<ClientsData> GetClientsAsync()
    {
        var orgId = GetOrganizationId();
        // Uses the device's local date, so near midnight "today" follows its time zone; formatted
        // with the invariant culture so the digits do not change with the UI culture.
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // One count document per store for that date.
        var stores = await QueryGenericDataAsync<DailyStoreCountDoc>("PeopleCountingDB", "DailyStoreCounts",
            new GenericQuery("SELECT * FROM c WHERE c.organizationId = @org AND c.date = @date",
                ("@org", orgId), ("@date", today)));

        // Adds up the visitors per hour over all stores: store A with hour 9 = 5 and hour 10 = 3,
        // plus store B with hour 9 = 2, gives [(9, 7), (10, 3)]. A store with null HourlyTraffic
        // adds nothing.
        var hourly = stores.SelectMany(s => s.HourlyTraffic ?? [])
            .GroupBy(b => b.Hour)
            .Select(g => new HourlyCount(g.Key, g.Sum(b => b.Visitors)))
            .OrderBy(h => h.Hour)
            .ToList();
        // The peak is the busiest hour over all stores; without hourly data, the busiest store's own.
        var peak = hourly.Count > 0
            ? hourly.MaxBy(h => h.Count)!
            : stores.OrderByDescending(s => s.TodayPeakHourCustomers)
                .Select(s => new HourlyCount(s.TodayPeakHour, s.TodayPeakHourCustomers))
                .FirstOrDefault() ?? new HourlyCount(0, 0);

        // Totals are sums over the stores found; with none, every total is 0, the hourly list is
        // empty and the peak is hour 0 with 0 visitors.
        return new ClientsData(
            stores.Sum(s => s.CurrentCustomers),
            stores.Sum(s => s.TodayTotalVisitors),
            stores.Sum(s => s.TodayTotalEntered),
            stores.Sum(s => s.TodayTotalExited),
            peak.Hour,
            peak.Count,
            hourly);
    }

    // ========== MODULE PAGES (generic data, one document per item) ==========

    public async Task<CctvData> GetCctvAsync() =>
        new(await QueryOrganizationAsync<Camera>("CctvDB", "Cameras"));

    /// <summary>
    /// Each module read wraps one organization-wide query in its page's data record.
    /// </summary>
    public async Task<ExitGatesData> GetExitGatesAsync() =>
        new(await QueryOrganizationAsync<ExitGate>("ExitGatesDB", "ExitGates"));

    /// <summary>The cart is local to the page, so it starts empty.</summary>
    public async Task<ShopData> GetShopAsync() =>
        new(await QueryOrganizationAsync<Product>("ShopDB", "Products"), new List<CartItem>());

    /// <summary>
    /// Uses the same SafeDb as the safe section below.
    /// </summary>
    public async Task<SafesData> GetSafesAsync() =>
        new(await QueryOrganizationAsync<Safe>(SafeDb, "Safes"));

    public async Task<SuppliersData> GetSuppliersAsync() =>
        new(await QueryOrganizationAsync<Supplier>("SuppliersDB", "Suppliers"));

    public async Task<TemperatureData> GetTemperatureAsync() =>
        new(await QueryOrganizationAsync<TemperatureSensor>("TemperatureDB", "Sensors"));

    /// <summary>The signed-in user's employee card: one document keyed by the user id.</summary>
    public Task<EmployeeData> GetEmployeeAsync()
    {
        // Partition key of the employee document.
        var orgId = GetOrganizationId();
        // Falls back to "" when no user is signed in; the id is escaped, so "a b" is sent as
        // "a%20b".
        var userId = AuthService.Instance.CurrentUser?.UserId ?? "";
        return GetAsync<EmployeeData>(
            $"{GenericDataApiBase}/api/generic-data/EmployeesDB/Employees/{orgId}/{Uri.EscapeDataString(userId)}");
    }

    // ========== PERIMETER PROTECTION (generic data) ==========

    private const string PerimeterDb = "PerimeterDB";

    /// <summary>
    /// Every perimeter store document of the organization.
    /// </summary>
    public Task<List<PerimeterStore>> GetPerimeterStoresAsync() =>
        QueryOrganizationAsync<PerimeterStore>(PerimeterDb, "Stores");

    /// <summary>
    /// Zones of one store, still limited to the current organization.
    /// </summary>
    public Task<List<PerimeterZone>> GetPerimeterZonesAsync(string storeId) =>
        QueryGenericDataAsync<PerimeterZone>(PerimeterDb, "Zones",
            new GenericQuery("SELECT * FROM c WHERE c.organizationId = @org AND c.storeId = @storeId",
                ("@org", GetOrganizationId()), ("@storeId", storeId)));

    /// <summary>
    /// Devices are filtered by zone and organization, not by store.
    /// </summary>
    public Task<List<PerimeterDevice>> GetPerimeterDevicesAsync(string zoneId) =>
        QueryGenericDataAsync<PerimeterDevice>(PerimeterDb, "Devices",
            new GenericQuery("SELECT * FROM c WHERE c.organizationId = @org AND c.zoneId = @zoneId",
                ("@org", GetOrganizationId()), ("@zoneId", zoneId)));

    /// <summary>
    /// The newest 100 events by the server's _ts timestamp.
    /// </summary>
    public Task<List<PerimeterActivityEvent>> GetPerimeterActivityAsync() =>
        QueryGenericDataAsync<PerimeterActivityEvent>(PerimeterDb, "Activity",
            new GenericQuery("SELECT TOP 100 * FROM c WHERE c.organizationId = @org ORDER BY c._ts DESC",
                ("@org", GetOrganizationId())));

    /// <summary>
    /// The target type "zone" tells the controllers which kind of id targetId holds.
    /// </summary>
    public Task SendPerimeterZoneCommandAsync(string zoneId, string command) =>
        SendPerimeterCommandAsync("zone", zoneId, command);

    /// <summary>
    /// The same command document as for zones, with target type "device".
    /// </summary>
    public Task SendPerimeterDeviceCommandAsync(string deviceId, string command) =>
        SendPerimeterCommandAsync("device", deviceId, command);

    /// <summary>A command is a document the perimeter controllers pick up.</summary>
    private Task SendPerimeterCommandAsync(string targetType, string targetId, string command)
    {
        // Read once so the organizationId in the document matches the caller's scope.
        var orgId = GetOrganizationId();
        // Every call gets a fresh Guid id, so the same command sent twice makes two documents;
        // requestedBy is "" without a signed-in user, and requestedAt is UTC in round-trip "O"
        // form.
        return PostGenericCommandAsync(PerimeterDb, "Commands", new
        {
            id = Guid.NewGuid().ToString(),
            organizationId = orgId,
            targetType,
            targetId,
            command,
            requestedBy = AuthService.Instance.CurrentUser?.Email ?? "",
            requestedAt = DateTime.UtcNow.ToString("O"),
        });
    }

    // ========== SAFE SECTION (generic data, SafeDb) ==========

    public Task<List<EverydaySafeUser>> GetSafeUsersAsync(string safeId) =>
        QueryGenericDataAsync<EverydaySafeUser>(SafeDb, "SafeUsers", SafeScopedQuery(GetOrganizationId(), safeId));

    /// <summary>
    /// Changes the passed object: it may get a new Id and always gets the current organization.
    /// </summary>
    public Task<EverydaySafeUser> SaveSafeUserAsync(EverydaySafeUser user)
    {
        var orgId = GetOrganizationId();
        // Only an empty id is replaced, so a user that already has an id keeps it.
        if (string.IsNullOrEmpty(user.Id)) user.Id = Guid.NewGuid().ToString();
        user.OrganizationId = orgId;
        // Always sent through CreateSafeItemAsync, a POST, whether the id is new or not.
        return CreateSafeItemAsync("SafeUsers", orgId, user);
    }

    /// <summary>
    /// Deletes by organization partition and document id; the bool comes from DeleteAsync.
    /// </summary>
    public Task<bool> DeleteSafeUserAsync(string userId) =>
        DeleteAsync($"{GenericDataApiBase}/api/generic-data/{SafeDb}/SafeUsers/{GetOrganizationId()}/{userId}");

    public Task<List<SafeFingerprint>> GetFingerprintsAsync(string safeId) =>
        QueryGenericDataAsync<SafeFingerprint>(SafeDb, "SafeFingerprints", SafeScopedQuery(GetOrganizationId(), safeId));

    /// <summary>
    /// Each enrolment makes a new fingerprint document with a fresh Guid id.
    /// </summary>
    public Task<SafeFingerprint> EnrollFingerprintAsync(string safeId, string name)
    {
        var orgId = GetOrganizationId();
        return CreateSafeItemAsync("SafeFingerprints", orgId,
            new SafeFingerprint { Id = Guid.NewGuid().ToString(), OrganizationId = orgId, SafeId = safeId, Name = name });
    }

    /// <summary>
    /// Same partition-and-id delete as DeleteSafeUserAsync.
    /// </summary>
    public Task<bool> DeleteFingerprintAsync(string fingerprintId) =>
        DeleteAsync($"{GenericDataApiBase}/api/generic-data/{SafeDb}/SafeFingerprints/{GetOrganizationId()}/{fingerprintId}");

    /// <summary>Newest first (timestamps are ISO 8601, so they order as text).</summary>
    public async Task<List<SafeActivity>> GetSafeActivityAsync(string safeId)
    {
        // The query sets no order, so sorting happens here.
        var activity = await QueryGenericDataAsync<SafeActivity>(SafeDb, "SafeActivity", SafeScopedQuery(GetOrganizationId(), safeId));
        // Ordinal descending on the text; a null timestamp sorts lowest and so comes last.
        return activity.OrderByDescending(a => a.Timestamp, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Appends a new activity entry; earlier entries are never changed here.
    /// </summary>
    public Task<SafeActivity> LogSafeActivityAsync(string safeId, string description)
    {
        var orgId = GetOrganizationId();
        // The "O" UTC form always has the same width and ends in Z, which keeps the text order
        // that GetSafeActivityAsync relies on.
        return CreateSafeItemAsync("SafeActivity", orgId, new SafeActivity
        {
            Id = Guid.NewGuid().ToString(),
            OrganizationId = orgId,
            SafeId = safeId,
            Timestamp = DateTime.UtcNow.ToString("O"),
            Description = description,
        });
    }

    // Firmware, vibration and Wi-Fi are one document per safe, with the safe's id as its id
    // (as SafeSettings): a safe without one reads as the model's defaults, not yet saved.

    public async Task<SafeFirmware> GetFirmwareAsync(string safeId)
    {
        // Scoped to the organization as well as the safe.
        var orgId = GetOrganizationId();
        var found = await QueryGenericDataAsync<SafeFirmware>(SafeDb, "SafeFirmware", SafeScopedQuery(orgId, safeId));
        // No document yet gives the model's defaults keyed to the safe; nothing is saved until
        // SaveFirmwareAsync runs.
        return found.FirstOrDefault() ?? new SafeFirmware { Id = safeId, OrganizationId = orgId, SafeId = safeId };
    }

    /// <summary>
    /// Changes the passed object before saving it.
    /// </summary>
    public Task<SafeFirmware> SaveFirmwareAsync(SafeFirmware firmware)
    {
        var orgId = GetOrganizationId();
        // Forcing Id to SafeId makes the document id the same as the safe id that
        // SaveSafeDocumentAsync puts in the PUT path.
        firmware.Id = firmware.SafeId;
        firmware.OrganizationId = orgId;
        return SaveSafeDocumentAsync("SafeFirmware", orgId, firmware.SafeId, firmware);
    }

    /// <summary>
    /// Same pattern as GetFirmwareAsync, for the vibration container.
    /// </summary>
    public async Task<SafeVibration> GetVibrationAsync(string safeId)
    {
        var orgId = GetOrganizationId();
        var found = await QueryGenericDataAsync<SafeVibration>(SafeDb, "SafeVibration", SafeScopedQuery(orgId, safeId));
        return found.FirstOrDefault() ?? new SafeVibration { Id = safeId, OrganizationId = orgId, SafeId = safeId };
    }

    /// <summary>
    /// Same id and organization stamping as SaveFirmwareAsync.
    /// </summary>
    public Task<SafeVibration> SaveVibrationAsync(SafeVibration vibration)
    {
        var orgId = GetOrganizationId();
        vibration.Id = vibration.SafeId;
        vibration.OrganizationId = orgId;
        return SaveSafeDocumentAsync("SafeVibration", orgId, vibration.SafeId, vibration);
    }

    /// <summary>
    /// Same pattern as GetFirmwareAsync, for the Wi-Fi container.
    /// </summary>
    public async Task<SafeWifi> GetWifiAsync(string safeId)
    {
        var orgId = GetOrganizationId();
        var found = await QueryGenericDataAsync<SafeWifi>(SafeDb, "SafeWifi", SafeScopedQuery(orgId, safeId));
        return found.FirstOrDefault() ?? new SafeWifi { Id = safeId, OrganizationId = orgId, SafeId = safeId };
    }

    /// <summary>
    /// Builds a fresh document instead of taking one from the caller.
    /// </summary>
    public Task<SafeWifi> SaveWifiAsync(string safeId, string ssid)
    {
        var orgId = GetOrganizationId();
        // Only these four values are set here; any other SafeWifi field takes its default and
        // replaces what was stored.
        var wifi = new SafeWifi { Id = safeId, OrganizationId = orgId, SafeId = safeId, ConnectedSsid = ssid };
        // Creates or replaces the safe's Wi-Fi document through the shared save.
        return SaveSafeDocumentAsync("SafeWifi", orgId, safeId, wifi);
    }

    /// <summary>Replaces the safe's document when it exists, else creates it.</summary>
    private async Task<T> SaveSafeDocumentAsync<T>(string container, string orgId, string safeId, T document)
    {
        // Checks whether the safe already has a document in this container before choosing how to
        // write.
        var existing = await QueryGenericDataAsync<System.Text.Json.JsonElement>(SafeDb, container, SafeScopedQuery(orgId, safeId));
        // No match gives a create; the answer is then the server's copy.
        if (existing.Count == 0)
            return await CreateSafeItemAsync(container, orgId, document);
        // With a match, the PUT goes to {orgId}/{safeId}, so the document's own id has to equal
        // the safe id, which every caller sets.
        await UpdateSafeItemAsync(container, orgId, safeId, document);
        // After a replace the caller's own object is returned, not a copy read back from the
        // server.
        return document;
    }
}
