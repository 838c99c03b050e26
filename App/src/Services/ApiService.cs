/*
 * Serves the app's organization data over HTTP: safe settings, deliveries, locks and shifts
 * through the generic data store, plus devices, product types, catalog documents, categories,
 * vendors and products through the devices API. Most calls are scoped by GetOrganizationId, either
 * as a query filter, a partition key or a URL segment. Many reads go through _cache under string
 * keys. Writes that change product-type data call InvalidateDeviceTypeCache once the write
 * returns, so cached lists are fetched again on next read. Device writes are GET-modify-PUT calls
 * made directly on _httpClient after SetAuthHeaderAsync. The custom request paths log status,
 * timing and bodies to AppLog and ApiConsole.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using App.Helpers;
using App.Models;

namespace App.Services;

public partial class ApiService : IAccountDeletionService
{
    // ========== SAFE SETTINGS ==========

    public async Task<SafeSettingsRecord> GetSafeSettingsAsync(string safeId)
    {
        var orgId = GetOrganizationId();
        var results = await QueryGenericDataAsync<SafeSettingsRecord>(SafeDb, "SafeSettings",
            SafeScopedQuery(orgId, safeId));
        // FirstOrDefault takes the first match if the query returns several. When there is none, a
        // default record is built in memory and nothing is stored. Its Id equals safeId, the same
        // id SaveSafeSettingsAsync assigns, so saving this object later lines up with the create
        // path.
        return results.FirstOrDefault() ?? new SafeSettingsRecord
        {
            Id = safeId,
            OrganizationId = orgId,
            SafeId = safeId
        };
    }

    public async Task<SafeSettingsRecord> SaveSafeSettingsAsync(SafeSettingsRecord s)
    {
        var orgId = GetOrganizationId();
        // Forcing Id to SafeId gives one settings item per safe. That same id is used as the item
        // id when updating.
        s.Id = s.SafeId;
        s.OrganizationId = orgId;

        // This existence check decides between update and create. It uses the same safe-scoped
        // query as the read.
        var existing = await QueryGenericDataAsync<SafeSettingsRecord>(SafeDb, "SafeSettings",
            SafeScopedQuery(orgId, s.SafeId));

        if (existing.Count > 0)
        {
            // The update's result is not used, so the caller gets back its own object, now stamped
            // with Id and OrganizationId.
            await UpdateSafeItemAsync("SafeSettings", orgId, s.Id, s);
            return s;
        }
        else
        {
            return await CreateSafeItemAsync("SafeSettings", orgId, s);
        }
    }

    // ========== DELIVERIES ==========

    public async Task<DeliveriesData> GetDeliveriesAsync()
    {
        // Doubling single quotes keeps the id inside the SQL string literal, so O'Brien becomes
        // O''Brien. With ?., a null org id becomes null and interpolates as an empty string.
        var orgId = GetOrganizationId()?.Replace("'", "''");
        var query = $"SELECT * FROM c WHERE c.organizationId = '{orgId}'";
        var deliveries = await QueryGenericDataAsync<Delivery>("DeliveriesDB", "Deliveries", query);
        return new DeliveriesData(deliveries);
    }

    // ========== LOCKS ==========

    public async Task<LocksData> GetLocksAsync()
    {
        // Same quoting and null handling as the deliveries query, run against the locks container.
        var orgId = GetOrganizationId()?.Replace("'", "''");
        var query = $"SELECT * FROM c WHERE c.organizationId = '{orgId}'";
        var locks = await QueryGenericDataAsync<SmartLock>("LocksDB", "Locks", query);
        return new LocksData(locks);
    }

    // ========== SHIFTS ==========

    /// <summary>
    /// Returns all shifts for the current organization sorted by date desc.
    /// </summary>
    public async Task<List<ShiftRecord>> GetShiftsAsync()
    {
        // There is no null-conditional here, so a null organization id throws
        // NullReferenceException before any query is sent.
        var orgId = GetOrganizationId().Replace("'", "''");
        var query = $"SELECT * FROM c WHERE c.organizationId = '{orgId}'";
        var shifts = await QueryGenericDataAsync<ShiftRecord>("ShiftsDB", "Shifts", query);
        // Newest Date comes first. Within one date, the earlier StartTime comes first, using the
        // properties' own ordering.
        return shifts.OrderByDescending(x => x.Date).ThenBy(x => x.StartTime).ToList();
    }

    /// <summary>
    /// Creates a new shift via the generic data API. Stamps organizationId, id, createdAt,
    /// updatedAt, and createdBy before posting.
    /// </summary>
    public async Task<ShiftRecord> CreateShiftAsync(ShiftRecord shift)
    {
        var orgId = GetOrganizationId();
        shift.OrganizationId = orgId;
        // The id is "shift-", then Unix milliseconds, then the first seven hex digits of a GUID.
        // The "N" format gives 32 hex digits with no dashes, and [..7] keeps the first seven.
        shift.Id = $"shift-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid().ToString("N")[..7]}";
        // The "O" format is the ISO 8601 round-trip form. UpdatedAt copies the same string, so a
        // new shift has equal created and updated stamps.
        shift.CreatedAt = DateTime.UtcNow.ToString("O");
        shift.UpdatedAt = shift.CreatedAt;
        // When no user is signed in, CreatedBy is the empty string rather than null.
        shift.CreatedBy = AuthService.Instance.CurrentUser?.Email ?? "";

        var apiUrl = $"{GenericDataApiBase}/api/generic-data";
        // The partition key is the org id, the same value update and delete put in their URL's
        // partition segment.
        var payload = new { Database = "ShiftsDB", Container = "Shifts", PartitionKey = orgId, Data = shift };
        return await PostAsync<ShiftRecord>(apiUrl, payload);
    }

    public async Task UpdateShiftAsync(string shiftId, ShiftRecord shift)
    {
        var orgId = GetOrganizationId();
        shift.UpdatedAt = DateTime.UtcNow.ToString("O");
        // Route segments are database, container, partition key and item id. The item is addressed
        // by shiftId, not by shift.Id.
        var url = $"{GenericDataApiBase}/api/generic-data/ShiftsDB/Shifts/{orgId}/{shiftId}";
        await PutAsync(url, shift);
    }

    public async Task<bool> DeleteShiftAsync(string shiftId)
    {
        var orgId = GetOrganizationId();
        var url = $"{GenericDataApiBase}/api/generic-data/ShiftsDB/Shifts/{orgId}/{shiftId}";
        return await DeleteAsync(url);
    }

    // ========== DEVICES ==========

    public async Task<List<DeviceRecord>> GetDevicesAsync()
    {
        var orgId = GetOrganizationId();
        var url = $"{DevicesApiBase}/api/organizations/{orgId}/devices";
        // A null result becomes an empty list, so this method does not return null; exceptions
        // from the helper still propagate.
        return await GetOrDefaultAsync<List<DeviceRecord>>(url) ?? new List<DeviceRecord>();
    }

    public async Task<(List<DeviceRecord> Devices, RawApiResponse Raw)> GetDevicesWithRawAsync()
    {
        var orgId = GetOrganizationId();
        var path = $"/api/organizations/{orgId}/devices";
        var url = DevicesApiBase + path;
        // GetRawAsync gets the base and path separately as well as the full URL. The raw response
        // is returned next to the parsed list for callers that need it.
        var raw = await GetRawAsync(url, DevicesApiBase, path);

        // An empty or whitespace body gives an empty list, and a JSON null body also gives an
        // empty list through ??. Malformed JSON throws JsonException.
        var devices = string.IsNullOrWhiteSpace(raw.RawJson)
            ? new List<DeviceRecord>()
            : JsonSerializer.Deserialize<List<DeviceRecord>>(raw.RawJson, JsonOptions) ?? new List<DeviceRecord>();

        return (devices, raw);
    }

    public async Task<DeviceRecord?> GetDeviceAsync(string deviceId)
    {
        var orgId = GetOrganizationId();
        var url = $"{DevicesApiBase}/api/organizations/{orgId}/devices/{deviceId}";
        return await GetOrDefaultAsync<DeviceRecord>(url);
    }

    public async Task<(DeviceRecord? Device, RawApiResponse Raw)> GetDeviceWithRawAsync(string deviceId)
    {
        var orgId = GetOrganizationId();
        var path = $"/api/organizations/{orgId}/devices/{deviceId}";
        var url = DevicesApiBase + path;
        var raw = await GetRawAsync(url, DevicesApiBase, path);

        // An empty body gives a null device instead of throwing, and the raw response is still
        // returned.
        var device = string.IsNullOrWhiteSpace(raw.RawJson)
            ? null
            : JsonSerializer.Deserialize<DeviceRecord>(raw.RawJson, JsonOptions);

        return (device, raw);
    }

    /// <summary>
    /// No maintenance check is requested here, so this path writes the given state even over a
    /// device pinned to Maintenance.
    /// </summary>
    public Task UpdateDeviceStateAsync(string deviceId, string state) =>
        WriteDeviceStatusAsync(deviceId, state);

    /// <summary>
    /// Kiosk startup / watchdog presence write. If the device is pinned to
    /// Maintenance, the write is skipped and the pinned status stays on the
    /// backend — the kiosk never overwrites it. Returns true if a write happened.
    /// </summary>
    public async Task<bool> ReportKioskPresenceAsync(string deviceId, bool kioskActive)
    {
        // KioskDeviceStatus maps the active flag to the status string. The pin check is switched
        // on so a pinned device is left alone.
        var status = KioskDeviceStatus.ReportedStatus(kioskActive);
        return await WriteDeviceStatusAsync(deviceId, status, skipWhenPinnedForMaintenance: true);
    }

    // GET-modify-PUT the device: sending only deviceStatus would strip every other
    // property, so the body must be the COMPLETE device object.
    private async Task<bool> WriteDeviceStatusAsync(string deviceId, string state,
                                                     bool skipWhenPinnedForMaintenance = false)
    {
        // This sets the header for the raw GET and PUT below, which go straight through
        // _httpClient. It comes first because its silent refresh restores the cached sign-in that
        // a kiosk started at launch reports under.
        await SetAuthHeaderAsync();
        var orgId = GetOrganizationId();
        var url = $"{DevicesApiBase}/api/organizations/{orgId}/devices/{deviceId}";

        var getResponse = await _httpClient.GetAsync(url);
        // A failed GET throws HttpRequestException before anything is written.
        getResponse.EnsureSuccessStatusCode();
        var rawJson = await getResponse.Content.ReadAsStringAsync();
        // A body of JSON null deserializes to null and hits the throw. A body that is not an
        // object throws JsonException instead.
        var props = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(rawJson, JsonOptions)
                    ?? throw new InvalidOperationException("Failed to parse device JSON");

        if (skipWhenPinnedForMaintenance)
        {
            // Dictionary keys from the deserializer compare case-sensitively, so the lookup is
            // done by hand, ignoring case. When the key is absent, the default pair carries an
            // Undefined JsonElement, which yields null here.
            var statusProp = props.FirstOrDefault(kvp =>
                kvp.Key.Equals("deviceStatus", StringComparison.OrdinalIgnoreCase));
            var current = statusProp.Value.ValueKind == JsonValueKind.String
                ? statusProp.Value.GetString() : null;
            // When pinned, the method returns false without a PUT, and the backend value stays as
            // it is.
            if (KioskDeviceStatus.IsPinnedForMaintenance(current))
            {
                Console.WriteLine($"[API] Skipping deviceStatus={state} for {deviceId} — pinned to Maintenance");
                return false;
            }
        }

        // Merge ONTO the fetched object: only deviceStatus changes.
        var merged = new Dictionary<string, object?>();
        // Keys keep the backend's own casing. Values stay as JsonElement, so they serialize back
        // unchanged.
        foreach (var kvp in props)
        {
            if (kvp.Key.Equals("deviceStatus", StringComparison.OrdinalIgnoreCase))
            {
                merged[kvp.Key] = state;
            }
            else
            {
                merged[kvp.Key] = kvp.Value;
            }
        }
        // A device with no status field gets one. For example, {"id","name"} becomes a three-field
        // body with deviceStatus added.
        if (!merged.Keys.Any(k => k.Equals("deviceStatus", StringComparison.OrdinalIgnoreCase)))
        {
            merged["deviceStatus"] = state;
        }

        Console.WriteLine($"[API] PUT {url} — deviceStatus={state} (full object, {merged.Count} fields)");
        var content = new StringContent(
            JsonSerializer.Serialize(merged, JsonOptions),
            Encoding.UTF8,
            "application/json");
        var putResponse = await _httpClient.PutAsync(url, content);
        // A failed PUT throws. True is returned only after a successful write.
        putResponse.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<DeviceRecord?> CreateDeviceAsync(object device)
    {
        var orgId = GetOrganizationId();
        var url = $"{DevicesApiBase}/api/organizations/{orgId}/devices";
        return await PostAsync<DeviceRecord>(url, device);
    }

    /// <summary>
    /// Update only the changed fields of a device using GET-modify-PUT
    /// Centralized device update method that all callers should use
    /// </summary>
    /// <param name="deviceId">Device ID to update</param>
    /// <param name="changedFields">Dictionary of fields to update with new values</param>
    public async Task UpdateDeviceAsync(string deviceId, IDictionary<string, object?> changedFields)
    {
        var orgId = GetOrganizationId();
        var url = $"{DevicesApiBase}/api/organizations/{orgId}/devices/{deviceId}";

        // Ensure valid JWT token is set before custom HTTP request
        await SetAuthHeaderAsync();

        // First, GET the current device
        var getResponse = await _httpClient.GetAsync(url);
        getResponse.EnsureSuccessStatusCode();

        var json = await getResponse.Content.ReadAsStringAsync();
        // This is the same parse as in WriteDeviceStatusAsync, but the null check is written out.
        // A non-object body still throws JsonException.
        var existingDevice = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, JsonOptions);

        if (existingDevice == null)
        {
            throw new InvalidOperationException("Failed to parse device JSON");
        }

        // The case-insensitive comparer makes a change keyed "DeviceStatus" replace an existing
        // "deviceStatus" instead of adding a second field. The indexer keeps the first key's
        // casing, so the body still says "deviceStatus".
        var updatedDevice = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // First, copy ALL existing fields exactly as they are
        foreach (var kvp in existingDevice)
        {
            updatedDevice[kvp.Key] = kvp.Value;
        }

        // Then, selectively overwrite only the fields we're changing
        foreach (var kvp in changedFields)
        {
            // Changed fields win over fetched ones. Keys the device lacks are added, and a null
            // value is sent as null rather than removing the field.
            updatedDevice[kvp.Key] = kvp.Value;
        }

        // Serialize and send back the complete device object
        var content = new StringContent(
            JsonSerializer.Serialize(updatedDevice, JsonOptions),
            Encoding.UTF8,
            "application/json");

        var putResponse = await _httpClient.PutAsync(url, content);
        // Failure throws HttpRequestException. There is no return value, so success is signalled
        // only by completing.
        putResponse.EnsureSuccessStatusCode();
    }

    public async Task<DeviceRecord?> ConnectDeviceAsync(string deviceId)
    {
        var orgId = GetOrganizationId();
        var url = $"{DevicesApiBase}/api/organizations/{orgId}/devices/{deviceId}/connect";
        // Connect takes no input, so an empty JSON object is posted as the body.
        return await PostAsync<DeviceRecord>(url, new { });
    }

    public async Task<bool> DeleteDeviceAsync(string deviceId)
    {
        var orgId = GetOrganizationId();
        var url = $"{DevicesApiBase}/api/organizations/{orgId}/devices/{deviceId}";
        return await DeleteAsync(url);
    }

    public async Task<List<string>> GetDeviceTypesAsync()
    {
        // The list is cached under "deviceTypes" until InvalidateDeviceTypeCache clears it. A null
        // response is cached as an empty list.
        return await _cache.GetOrAddAsync("deviceTypes", async () =>
        {
            var url = $"{DevicesApiBase}/api/deviceTypes";
            return await GetOrDefaultAsync<List<string>>(url) ?? new List<string>();
        });
    }

    public async Task<DeviceTypeData?> GetDeviceTypeDataAsync(string deviceType)
    {
        // There is one entry per type, for example "deviceType:lock". The "deviceType:" prefix
        // invalidation drops them all at once.
        return await _cache.GetOrAddAsync($"deviceType:{deviceType}", async () =>
        {
            var url = $"{DevicesApiBase}/api/deviceTypes/{deviceType}";
            return await GetOrDefaultAsync<DeviceTypeData>(url);
        });
    }

    public Task<List<DeviceTypeData>> GetDeviceTypeConfigurationsAsync()
    {
        return _cache.GetOrAddAsync("deviceTypeConfigs", async () =>
        {
            // This call uses a fixed external catalog host rather than DevicesApiBase.
            var url = "https://assets.devicecatalog.example/api/device-types";
            return await GetOrDefaultAsync<List<DeviceTypeData>>(url) ?? new List<DeviceTypeData>();
        });
    }

    /// <summary>
    /// Clears every product-catalog key. The two prefix calls remove one entry per device type that
    /// was ever read. Category, vendor and product keys are not touched here; their own writers
    /// clear them.
    /// </summary>
    private void InvalidateDeviceTypeCache()
    {
        _cache.Invalidate("deviceTypes");
        _cache.Invalidate("deviceTypeConfigs");
        _cache.Invalidate("floorplanDeviceTypes");
        _cache.Invalidate("productTypeConfigs");
        _cache.InvalidatePrefix("deviceType:");
        _cache.InvalidatePrefix("productType:");
        _cache.Invalidate("assetsProductTypes");
    }

    public void RefreshProductCatalogCache()
    {
        InvalidateDeviceTypeCache();
    }

    public Task<ProductType?> GetProductTypeAsync(string deviceType, bool forceRefresh = false)
    {
        var key = $"productType:{deviceType}";
        if (forceRefresh)
        {
            // Both keys are dropped so that the fallback below also refetches, instead of reusing
            // a stale basic record.
            _cache.Invalidate(key);
            _cache.Invalidate($"deviceType:{deviceType}");
        }
        return _cache.GetOrAddAsync(key, async () =>
        {
            // Primary: the full product config endpoint.
            var url = $"{DevicesApiBase}/api/deviceTypes/{deviceType}/full";
            // The full endpoint is tried first. A null from it, whatever the cause inside
            // GetOrDefaultAsync, falls through to the basic record.
            var result = await GetOrDefaultAsync<ProductType>(url);
            if (result != null) return result;

            // Fallback: the lightweight deviceTypes/{type} record — id/name/vendor/category only.
            var basicProduct = await GetDeviceTypeDataAsync(deviceType);
            // A null result here is handed back to the cache along with failureTtl set to
            // ProductTypeFailureTtl.
            if (basicProduct == null) return null;

            // DeviceType falls back to the requested key when the basic record has none. Fields
            // the basic record lacks keep the ProductType defaults.
            return new ProductType
            {
                DeviceType = basicProduct.DeviceType ?? deviceType,
                Id = basicProduct.Id,
                Name = basicProduct.Name,
                Vendor = basicProduct.Vendor,
                Category = basicProduct.Category,
                ProductLine = basicProduct.ProductLine,
                Model = basicProduct.Model,
            };
        }, failureTtl: ProductTypeFailureTtl);
    }

    public Task<List<ProductType>> GetProductTypeConfigurationsAsync()
    {
        return _cache.GetOrAddAsync("productTypeConfigs", async () =>
        {
            // This read shares the cached "deviceTypes" list, so it costs no extra call when that
            // entry is present.
            var deviceTypes = await GetDeviceTypesAsync();
            // Bounded by 8 to avoid slamming the API on a large product type catalog;
            // GetProductTypeAsync itself can run two round trips per uncached item.
            var throttle = new SemaphoreSlim(8);
            try
            {
                // Task.WhenAll returns results in the same order as deviceTypes, whatever order
                // the calls finish in.
                var results = await Task.WhenAll(deviceTypes.Select(async t =>
                {
                    await throttle.WaitAsync();
                    try { return await GetProductTypeAsync(t); }
                    catch (Exception ex)
                    {
                        // One failing type is logged and turned into null, so it does not fail the
                        // whole list.
                        AppLog.Instance.Error("Api", $"GetProductType '{t}' failed; skipping", ex);
                        return null;
                    }
                    finally { throttle.Release(); }
                }));
                // This drops both failed types and types for which GetProductTypeAsync returned
                // null.
                return results.Where(c => c != null).Select(c => c!).ToList();
            }
            finally { throttle.Dispose(); }
        });
    }

    public async Task<ProductType?> CreateProductTypeAsync(ProductType productType)
    {
        // POST /api/deviceTypes
        var url = $"{DevicesApiBase}/api/deviceTypes";
        var result = await PostAsync<ProductType>(url, productType);
        // The cache is cleared only if PostAsync returns rather than throws.
        InvalidateDeviceTypeCache();
        return result;
    }

    public async Task UpdateProductTypeAsync(string deviceType, ProductType productType)
    {
        // PUT /api/deviceTypes/{deviceType}
        var url = $"{DevicesApiBase}/api/deviceTypes/{deviceType}";
        await PutAsync(url, productType);
        InvalidateDeviceTypeCache();
    }

    public async Task<bool> DeleteProductTypeAsync(string deviceType)
    {
        // DELETE /api/deviceTypes/{deviceType}
        var url = $"{DevicesApiBase}/api/deviceTypes/{deviceType}";
        // The cache is cleared whenever DeleteAsync returns, whether its result is true or false.
        var result = await DeleteAsync(url);
        InvalidateDeviceTypeCache();
        return result;
    }

    /// <summary>
    /// Upload a product-type media asset. POST /api/deviceTypes/{deviceType}/media returns the
    /// URL of the uploaded file.
    /// </summary>
    public async Task<string?> UploadProductTypeMediaAsync(string deviceType, string fileName, Stream content, string contentType)
    {
        await SetAuthHeaderAsync();
        var url = $"{DevicesApiBase}/api/deviceTypes/{deviceType}/media";

        // Disposing the form also disposes fileContent and, through StreamContent, the caller's
        // stream when this method exits.
        using var form = new MultipartFormDataContent();
        var fileContent = new StreamContent(content);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(fileContent, "file", fileName);

        var sw = Stopwatch.StartNew();
        // The response is declared outside the try so the exception filter below can see whether a
        // reply arrived.
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.PostAsync(url, form);
            sw.Stop();

            // Capture the response body BEFORE the EnsureSuccessStatusCode throw —
            // the body is what explains a 4xx, so it is logged with the status.
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, fileName, errBody);
                // This throws HttpRequestException after logging. The catch filter below rejects
                // it because the response is not successful, so it is not logged twice.
                response.EnsureSuccessStatusCode();
            }

            AppLog.Instance.Http("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds);

            var json = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, fileName, json);
            // The cache is cleared before the body is parsed, so a parse failure still leaves the
            // cache cleared after a successful upload.
            InvalidateDeviceTypeCache();
            using var doc = JsonDocument.Parse(json);
            // A root without "url" gives null. A root that is not an object makes TryGetProperty
            // throw InvalidOperationException.
            return doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"POST {url} (media upload) failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>
    /// List ProductType docs from the Assets API.
    /// </summary>
    public Task<List<ProductType>> GetAssetsProductTypesAsync()
    {
        // Same URL as GetDeviceTypeConfigurationsAsync, but read as ProductType and cached under
        // its own key.
        return _cache.GetOrAddAsync("assetsProductTypes", async () =>
        {
            var url = "https://assets.devicecatalog.example/api/device-types";
            return await GetOrDefaultAsync<List<ProductType>>(url) ?? new List<ProductType>();
        });
    }

    // ========== Per-document catalog ==========

    /// <summary>
    /// Upsert a single document's metadata on every linked product in one call.
    ///
    /// Backend: <c>PUT /api/documents</c> with body
    /// <c>{ "document": { type, title, url, language? }, "products": [ ... ] }</c>.
    ///
    /// If <paramref name="previous"/> is supplied, its title and url are sent along
    /// so the backend can replace the old entry.
    /// </summary>
    public async Task SaveCatalogDocumentAsync(DppDocument document, IEnumerable<string> products, (string Title, string Url)? previous = default)
    {
        // The lowercase anonymous property names set the JSON field names; Language is passed
        // through even when null.
        var docBody = new { type = document.Type, title = document.Title, url = document.Url, language = document.Language };
        // The product list is materialized once, so a lazy sequence is not enumerated during
        // serialization.
        var productList = products.ToList();
        // Without previous, previousDocument is null, so the backend receives no old entry to
        // replace.
        var previousDocument = previous is { } prev
            ? new { title = prev.Title, url = prev.Url }
            : null;
        var body = new { document = docBody, products = productList, previousDocument };

        await PutAsync($"{DevicesApiBase}/api/documents", body);
        InvalidateDeviceTypeCache();
    }

    /// <summary>
    /// Remove a single document from one or more products' metadata lists.
    /// Backend: <c>DELETE /api/documents</c> with body
    /// <c>{ "document": { title, url }, "products": [ ... ] }</c>.
    /// Document identity is the (title, url) pair.
    ///
    /// When <paramref name="products"/> is <c>null</c> (the default), the product
    /// list is left out of the request.
    /// </summary>
    public async Task DeleteCatalogDocumentAsync(string title, string url, IEnumerable<string>? products = null)
    {
        var body = new
        {
            document = new { title, url },
            products = products?.ToList(),
        };
        // HttpClient has no DELETE-with-body helper, so the generic sender builds the request.
        await SendJsonAsync(HttpMethod.Delete, $"{DevicesApiBase}/api/documents", body);
        InvalidateDeviceTypeCache();
    }

    /// <summary>
    /// Issues a custom HTTP request with a JSON body (used for routes that need a
    /// payload HttpClient's helpers don't cover, such as DELETE with body).
    /// Surfaces non-success status codes as exceptions consistent with the other
    /// helpers in this file.
    /// </summary>
    private async Task SendJsonAsync(HttpMethod method, string url, object body)
    {
        await SetAuthHeaderAsync();
        var reqJson = JsonSerializer.Serialize(body, JsonOptions);
        using var req = new HttpRequestMessage(method, url)
        {
            Content = new StringContent(reqJson, Encoding.UTF8, "application/json")
        };
        var sw = Stopwatch.StartNew();
        var response = await _httpClient.SendAsync(req);
        sw.Stop();

        // The body is read before the status check so error responses can be logged together with
        // it.
        var respJson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            AppLog.Instance.HttpError(method.Method, url, (int)response.StatusCode, sw.ElapsedMilliseconds, respJson);
            ApiConsole.Instance.Log(method.Method, url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respJson);
            // This throws only after both logs are written. On success, both the request and
            // response bodies go to ApiConsole.
            response.EnsureSuccessStatusCode();
        }
        AppLog.Instance.Http(method.Method, url, (int)response.StatusCode, sw.ElapsedMilliseconds);
        ApiConsole.Instance.Log(method.Method, url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respJson);
    }

    // ===== Catalog Management CRUD =====

    public Task<List<CatalogCategory>> GetCatalogCategoriesAsync() =>
        _cache.GetOrAddAsync("catalogCategories", async () =>
            await GetOrDefaultAsync<List<CatalogCategory>>($"{DevicesApiBase}/api/categories") ?? new List<CatalogCategory>());

    public async Task<CatalogCategory?> CreateCatalogCategoryAsync(CatalogCategory category)
    {
        var result = await PostAsync<CatalogCategory>($"{DevicesApiBase}/api/categories", category);
        _cache.Invalidate("catalogCategories");
        return result;
    }

    public async Task UpdateCatalogCategoryAsync(string code, CatalogCategory category)
    {
        // Escaping keeps the code a single path segment, so "a/b" becomes "a%2Fb".
        await PutAsync($"{DevicesApiBase}/api/categories/{Uri.EscapeDataString(code)}", category);
        _cache.Invalidate("catalogCategories");
    }

    public async Task<bool> DeleteCatalogCategoryAsync(string code)
    {
        var ok = await DeleteAsync($"{DevicesApiBase}/api/categories/{Uri.EscapeDataString(code)}");
        // The category list is invalidated even when the delete reports false.
        _cache.Invalidate("catalogCategories");
        return ok;
    }

    public Task<List<CatalogVendor>> GetCatalogVendorsAsync() =>
        _cache.GetOrAddAsync("catalogVendors", async () =>
            await GetOrDefaultAsync<List<CatalogVendor>>($"{DevicesApiBase}/api/vendors") ?? new List<CatalogVendor>());

    public async Task<CatalogVendor?> CreateCatalogVendorAsync(CatalogVendor vendor)
    {
        var result = await PostAsync<CatalogVendor>($"{DevicesApiBase}/api/vendors", vendor);
        _cache.Invalidate("catalogVendors");
        return result;
    }

    public async Task UpdateCatalogVendorAsync(string code, CatalogVendor vendor)
    {
        // Same escaping as for categories. Only the vendor key is invalidated.
        await PutAsync($"{DevicesApiBase}/api/vendors/{Uri.EscapeDataString(code)}", vendor);
        _cache.Invalidate("catalogVendors");
    }

    public async Task<bool> DeleteCatalogVendorAsync(string code)
    {
        var ok = await DeleteAsync($"{DevicesApiBase}/api/vendors/{Uri.EscapeDataString(code)}");
        _cache.Invalidate("catalogVendors");
        return ok;
    }

    /// <summary>
    /// Cached under "catalogProducts", a key that InvalidateDeviceTypeCache does not clear.
    /// </summary>
    public Task<List<CatalogProduct>> GetCatalogProductsAsync() =>
        _cache.GetOrAddAsync("catalogProducts", async () =>
            await GetOrDefaultAsync<List<CatalogProduct>>($"{DevicesApiBase}/api/products") ?? new List<CatalogProduct>());
}
