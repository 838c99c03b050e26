/*
 * Wraps the management app's REST calls for visitors, visitor documents, organizations, stores,
 * zones, store groups and per-store operating modes, as one part of the ApiService partial class.
 * Most methods take the organization id from the signed-in user through GetOrganizationId, build a
 * URL on one of several API base addresses, and pass it to shared GET/POST/PUT/PATCH/DELETE
 * helpers that set the bearer header and log status and timing. List reads go through _cache under
 * keys built from entity and organization, such as stores:{orgId} or
 * zones:store:{orgId}:{storeId}. Each write invalidates the keys whose lists it changes, but only
 * once the request has returned without throwing. Operating modes are documents in a generic data
 * store: one document per store holds its current mode, and mode configurations are queried per
 * organization.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using App.Models;
using App.Services.DeviceServices;

namespace App.Services;

public partial class ApiService : IAccountDeletionService
{
    public async Task CreateVisitorAsync(VisitorProfile visitor)
    {
        // GetOrganizationId throws before any request goes out when no user or organization is
        // present. The tenant is then written into the body here, while the update and delete
        // calls send it as a tenant_id query parameter instead.
        var orgId = GetOrganizationId();
        visitor.TenantId = orgId;
        // The passed-in visitor is changed in place. Trim removes the joining space when either
        // part is missing, so first "Ana" with an empty last name gives "Ana", and two empty parts
        // give "".
        visitor.VisitorName = $"{visitor.VisitorFirstName} {visitor.VisitorLastName}".Trim();
        visitor.HostName = $"{visitor.HostFirstName} {visitor.HostLastName}".Trim();

        var url = $"{VisitationApiBase}/api/v1/management/visitors";
        await SetAuthHeaderAsync();
        var reqJson = JsonSerializer.Serialize(visitor, JsonOptions);
        var content = new StringContent(reqJson, Encoding.UTF8, "application/json");
        
        // The POST is done inline rather than through a helper, so the body is read and logged but
        // never deserialized, and nothing is returned to the caller.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var response = await _httpClient.PostAsync(url, content);
        sw.Stop();

        var respJson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            AppLog.Instance.HttpError("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, respJson);
            ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respJson);
            // Only reached on a non-success status. It throws HttpRequestException after both logs
            // have recorded the request and response bodies.
            response.EnsureSuccessStatusCode();
        }
        AppLog.Instance.Http("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
        ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respJson);
    }

    public async Task UpdateVisitorAsync(string visitorId, VisitorProfile visitor)
    {
        var orgId = GetOrganizationId();
        // Keep composite names in sync from separate first/last fields
        visitor.VisitorName = $"{visitor.VisitorFirstName} {visitor.VisitorLastName}".Trim();
        visitor.HostName = $"{visitor.HostFirstName} {visitor.HostLastName}".Trim();
        // The visitor id is inserted into the path without escaping, so callers must pass an id
        // that is safe in a URL segment.
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}?tenant_id={orgId}";
        await PatchAsync(url, visitor);
    }

    public async Task DeleteVisitorAsync(string visitorId)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}?tenant_id={orgId}";
        await DeleteAsync(url);
    }

    public async Task<VisitorProfile> CheckInVisitorAsync(string visitorId, string checkInCode)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/visitors/{visitorId}/check-in";
        // The check-in code goes out as uid. store_id is the fixed literal "management-app" rather
        // than a real store id, and the same body shape is used by check-out.
        var body = new { tenant_id = orgId, store_id = "management-app", uid = checkInCode };
        return await PatchAsync<VisitorProfile>(url, body);
    }

    public async Task<VisitorProfile> CheckOutVisitorAsync(string visitorId, string checkInCode)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/visitors/{visitorId}/check-out";
        var body = new { tenant_id = orgId, store_id = "management-app", uid = checkInCode };
        return await PatchAsync<VisitorProfile>(url, body);
    }

    public async Task UpdateVisitorIdCardAsync(string visitorId, global::App.Services.DeviceServices.IdCardResult idCardData)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}?tenant_id={orgId}";

        // All seven id_card_* keys are always present, even when the scan left a field null.
        // Whether null values end up in the JSON depends on JsonOptions.
        var patchBody = new Dictionary<string, object?>
        {
            ["id_card_number"] = idCardData.DocumentNumber,
            ["id_card_nationality"] = idCardData.Nationality,
            ["id_card_date_of_birth"] = idCardData.DateOfBirth,
            ["id_card_gender"] = idCardData.Gender,
            ["id_card_expiry_date"] = idCardData.ExpiryDate,
            ["id_card_first_name"] = idCardData.FirstName,
            ["id_card_last_name"] = idCardData.LastName,
        };

        // The visitor's own name fields are overwritten only when the card gave a non-blank value,
        // so a blank read keeps the stored name.
        if (!string.IsNullOrWhiteSpace(idCardData.FirstName))
            patchBody["visitor_first_name"] = idCardData.FirstName;
        if (!string.IsNullOrWhiteSpace(idCardData.LastName))
            patchBody["visitor_last_name"] = idCardData.LastName;
        // This is a null check rather than a blank check, so an empty photo string is still sent
        // and can replace the stored photo.
        if (idCardData.PhotoBase64 is not null)
            patchBody["photo_base64"] = idCardData.PhotoBase64;

        await PatchAsync(url, patchBody);
    }

    /// <summary>
    /// By default the server is asked to scan the uploaded image (scan = true) as part of the same
    /// request that stores it.
    /// </summary>
    public async Task<VisitorDocumentItem> AddVisitorDocumentAsync(string visitorId, string imageBase64, string fileName, string contentType = "image/png", bool scan = true)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}/documents?tenant_id={orgId}";
        
        var body = new Dictionary<string, object?>
        {
            ["file_name"] = fileName,
            ["content_type"] = contentType,
            ["image_base64"] = imageBase64,
            ["scan"] = scan
        };

        return await PostAsync<VisitorDocumentItem>(url, body);
    }

    public async Task<VisitorDocumentMetadata> ScanVisitorDocumentAsync(string imageBase64, string contentType = "image/png")
    {
        // No tenant id is sent and GetOrganizationId is not called. The image is only posted for
        // scanning, and the extracted metadata comes back without anything being stored against a
        // visitor.
        var url = $"{VisitationApiBase}/api/v1/management/visitors/documents/scan";
        var body = new Dictionary<string, object?>
        {
            ["content_type"] = contentType,
            ["image_base64"] = imageBase64
        };

        return await PostAsync<VisitorDocumentMetadata>(url, body);
    }

    public async Task<VisitorDocumentItem> GetVisitorDocumentAsync(string visitorId, string documentId)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}/documents/{documentId}?tenant_id={orgId}";
        return await GetAsync<VisitorDocumentItem>(url);
    }

    public async Task<VisitorDocumentItem> UpdateVisitorDocumentMetadataAsync(string visitorId, string documentId, string fileName, VisitorDocumentMetadata metadata)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}/documents/{documentId}?tenant_id={orgId}";
        
        var body = new Dictionary<string, object?>
        {
            ["file_name"] = fileName,
            ["metadata"] = metadata
        };

        // file_name and the full metadata object are both sent on every call, so callers must pass
        // the current file name even when only the metadata changes.
        return await PatchAsync<VisitorDocumentItem>(url, body);
    }

    public async Task<bool> DeleteVisitorDocumentAsync(string visitorId, string documentId)
    {
        var orgId = GetOrganizationId();
        var url = $"{VisitationApiBase}/api/v1/management/visitors/{visitorId}/documents/{documentId}?tenant_id={orgId}";
        return await DeleteAsync(url);
    }

    // --- Organizations ---

    public Task<List<Organization>> GetOrganizationsAsync()
    {
        // The "orgs" key has no organization or user part, so one cached list serves every caller
        // until a create or update invalidates it. The null-forgiving operator hides the nullable
        // result of GetOrAddAsync.
        return _cache.GetOrAddAsync("orgs", () =>
        {
            var url = "https://organization.api.example/api/organizations";
            return GetAsync<List<Organization>>(url);
        })!;
    }

    public async Task<Organization> CreateOrganizationAsync(Organization org)
    {
        var url = "https://organization.api.example/api/organizations";
        // The payload maps the model to snake_case names explicitly instead of serializing
        // Organization itself.
        var payload = new { id = org.Id, name = org.Name, address = org.Address, contact = org.Contact, legal_id = org.LegalId };

        await SetAuthHeaderAsync();
        var reqJson = JsonSerializer.Serialize(payload, JsonOptions);
        var content = new StringContent(reqJson, Encoding.UTF8, "application/json");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var response = await _httpClient.PostAsync(url, content);
        sw.Stop();

        var respJson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            AppLog.Instance.HttpError("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, respJson);
            ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respJson);
            response.EnsureSuccessStatusCode();
        }
        AppLog.Instance.Http("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
        ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, reqJson, respJson);

        // The cache is cleared only after a successful status, because EnsureSuccessStatusCode
        // above throws first on failure.
        _cache.Invalidate("orgs");
        // A response body that is the JSON literal null falls back to the organization that was
        // passed in. A body that is not JSON throws JsonException from here.
        return JsonSerializer.Deserialize<Organization>(respJson, JsonOptions) ?? org;
    }

    public async Task UpdateOrganizationAsync(Organization org)
    {
        var url = $"https://organization.api.example/api/organizations/{org.Id}";
        await PutAsync(url, new { id = org.Id, name = org.Name, address = org.Address, contact = org.Contact, legal_id = org.LegalId });
        _cache.Invalidate("orgs");
    }

    // --- Stores ---

    public Task<List<Store>> GetStoresAsync()
    {
        // This wrapper resolves the current user's organization. GetStoresForOrgAsync takes an
        // explicit orgId and never calls GetOrganizationId.
        return GetStoresForOrgAsync(GetOrganizationId());
    }

    public Task<List<Store>> GetStoresForOrgAsync(string orgId)
    {
        return _cache.GetOrAddAsync($"stores:{orgId}", () =>
        {
            var url = $"{StoresApiBase}/api/organizations/{orgId}/stores";
            return GetAsync<List<Store>>(url);
        })!;
    }

    /// <summary>
    /// Creating a store clears only that organization's store list. The zones: keys are left as
    /// they are, since a new store has no cached zones yet.
    /// </summary>
    public async Task<Store> CreateStoreAsync(string orgId, Store store)
    {
        var url = $"{StoresApiBase}/api/organizations/{orgId}/stores";
        var payload = new
        {
            id = store.Id,
            organization_id = orgId,
            name = store.Name,
            address = store.Address,
            is_automatic_store = store.IsAutomaticStore,
            is_open = store.IsOpen,
            working_hours = store.WorkingHours,
            postal_code = store.PostalCode,
            city = store.City,
            country = store.Country
        };
        var result = await PostAsync<Store>(url, payload);
        _cache.Invalidate($"stores:{orgId}");
        return result;
    }

    public async Task UpdateStoreAsync(string orgId, Store store)
    {
        // The store id in the route comes from store.Id, and the same payload shape as in
        // CreateStoreAsync is sent with PUT.
        var url = $"{StoresApiBase}/api/organizations/{orgId}/stores/{store.Id}";
        var payload = new
        {
            id = store.Id,
            organization_id = orgId,
            name = store.Name,
            address = store.Address,
            is_automatic_store = store.IsAutomaticStore,
            is_open = store.IsOpen,
            working_hours = store.WorkingHours,
            postal_code = store.PostalCode,
            city = store.City,
            country = store.Country
        };
        await PutAsync(url, payload);
        _cache.Invalidate($"stores:{orgId}");
        // Zone lists are cached per store as well as per organization, so every zones: key is
        // dropped, including keys for other organizations.
        _cache.InvalidatePrefix("zones:");
    }

    public async Task<bool> DeleteStoreAsync(string orgId, string storeId)
    {
        var url = $"{StoresApiBase}/api/organizations/{orgId}/stores/{storeId}";
        var result = await DeleteAsync(url);
        _cache.Invalidate($"stores:{orgId}");
        // The DELETE result is returned only after both invalidations. A thrown DELETE skips them.
        _cache.InvalidatePrefix("zones:");
        return result;
    }

    // --- Zones ---

    public Task<List<ZoneInfo>> GetZonesForOrganizationAsync(bool forceRefresh = false)
    {
        var orgId = GetOrganizationId();
        var key = $"zones:org:{orgId}";
        // forceRefresh clears only the organization-wide key. Per-store zones:store:... entries
        // keep whatever they already hold.
        if (forceRefresh)
        {
            _cache.Invalidate(key);
        }
        return _cache.GetOrAddAsync(key, () =>
        {
            var url = $"{ZonesApiBase}/api/organizations/{orgId}/zones";
            return GetAsync<List<ZoneInfo>>(url);
        })!;
    }

    /// <summary>
    /// Returns zones grouped by store ID, with cached data.
    /// Each store's zone list is indexed by the store ID extracted from zone data.
    /// </summary>
    public async Task<Dictionary<string, List<ZoneInfo>>> GetZonesByStoreAsync()
    {
        // Built from the cached organization-wide list, so no per-store requests are made.
        var all = await GetZonesForOrganizationAsync();
        var grouped = new Dictionary<string, List<ZoneInfo>>();
        // Zones with a null or empty StoreId are left out. For zones A(s1), B(s2), C(s1), D(no
        // store), the result is s1→[A, C] and s2→[B], keeping the organization list's order within
        // each store.
        foreach (var zone in all.Where(z => !string.IsNullOrEmpty(z.StoreId)))
        {
            if (!grouped.ContainsKey(zone.StoreId!))
                grouped[zone.StoreId!] = new List<ZoneInfo>();
            grouped[zone.StoreId!].Add(zone);
        }
        return grouped;
    }

    public Task<List<ZoneInfo>> GetZonesAsync(string storeId)
    {
        return GetZonesForOrgAsync(GetOrganizationId(), storeId);
    }

    public Task<List<ZoneInfo>> GetZonesForOrgAsync(string orgId, string storeId)
    {
        // The key holds both org and store, e.g. zones:store:o1:s9, so it also falls under the
        // zones: prefix cleared by zone and store writes.
        return _cache.GetOrAddAsync($"zones:store:{orgId}:{storeId}", () =>
        {
            var url = $"{ZonesApiBase}/api/organizations/{orgId}/stores/{storeId}/zones";
            return GetAsync<List<ZoneInfo>>(url);
        })!;
    }

    public async Task<ZoneInfo> CreateZoneAsync(ZoneInfo zone)
    {
        var orgId = GetOrganizationId();
        var url = $"{ZonesApiBase}/api/organizations/{orgId}/zones";
        // The new zone is posted under the organization route, not a store route. The store link
        // therefore has to be inside the ZoneInfo body.
        var result = await PostAsync<ZoneInfo>(url, zone);
        // Both the organization-wide zone list and every per-store list may now be stale, so the
        // whole zones: prefix is invalidated.
        _cache.InvalidatePrefix("zones:");
        return result;
    }

    public async Task UpdateZoneAsync(ZoneInfo zone)
    {
        var orgId = GetOrganizationId();
        var url = $"{ZonesApiBase}/api/organizations/{orgId}/zones/{zone.Id}";
        await PutAsync(url, zone);
        _cache.InvalidatePrefix("zones:");
    }

    public async Task<bool> DeleteZoneAsync(string zoneId)
    {
        var orgId = GetOrganizationId();
        var url = $"{ZonesApiBase}/api/organizations/{orgId}/zones/{zoneId}";
        var result = await DeleteAsync(url);
        _cache.InvalidatePrefix("zones:");
        return result;
    }

    // --- Store Groups ---

    public Task<List<StoreGroup>> GetStoreGroupsAsync()
    {
        var orgId = GetOrganizationId();
        return _cache.GetOrAddAsync($"storeGroups:{orgId}", () =>
        {
            var url = $"{StoreGroupApiBase}/api/organizations/{orgId}/storeGroups";
            return GetAsync<List<StoreGroup>>(url);
        })!;
    }

    public async Task<StoreGroup> CreateStoreGroupAsync(StoreGroup group)
    {
        var orgId = GetOrganizationId();
        var url = $"{StoreGroupApiBase}/api/organizations/{orgId}/storeGroups";
        var result = await PostAsync<StoreGroup>(url, group);
        // Only the group list is cleared here. The group's edge list is keyed separately and stays
        // cached.
        _cache.Invalidate($"storeGroups:{orgId}");
        return result;
    }

    public async Task UpdateStoreGroupAsync(StoreGroup group)
    {
        var orgId = GetOrganizationId();
        var url = $"{StoreGroupApiBase}/api/organizations/{orgId}/storeGroups/{group.Id}";
        await PutAsync(url, group);
        _cache.Invalidate($"storeGroups:{orgId}");
    }

    public async Task<bool> DeleteStoreGroupAsync(string storeGroupId)
    {
        var orgId = GetOrganizationId();
        var url = $"{StoreGroupApiBase}/api/organizations/{orgId}/storeGroups/{storeGroupId}";
        var result = await DeleteAsync(url);
        _cache.Invalidate($"storeGroups:{orgId}");
        // The deleted group's cached store edges are dropped too, so a later read under the same
        // id cannot return them.
        _cache.Invalidate($"storeGroupEdges:{orgId}:{storeGroupId}");
        return result;
    }

    public Task<List<StoreGroupStoreEdge>> GetStoreGroupEdgesAsync(string storeGroupId)
    {
        var orgId = GetOrganizationId();
        // Edges are cached per group under storeGroupEdges:{orgId}:{storeGroupId}. Adding or
        // removing a store clears only that one key.
        return _cache.GetOrAddAsync($"storeGroupEdges:{orgId}:{storeGroupId}", () =>
        {
            var url = $"{StoreGroupApiBase}/api/organizations/{orgId}/storeGroups/{storeGroupId}/storeGroupStoreEdges";
            return GetAsync<List<StoreGroupStoreEdge>>(url);
        })!;
    }

    public async Task<StoreGroupStoreEdge> AddStoreToGroupAsync(string storeGroupId, StoreGroupStoreEdge edge)
    {
        var orgId = GetOrganizationId();
        var url = $"{StoreGroupApiBase}/api/organizations/{orgId}/storeGroups/{storeGroupId}/storeGroupStoreEdges";
        var result = await PostAsync<StoreGroupStoreEdge>(url, edge);
        _cache.Invalidate($"storeGroupEdges:{orgId}:{storeGroupId}");
        return result;
    }

    public async Task<bool> RemoveStoreFromGroupAsync(string storeGroupId, string edgeId)
    {
        var orgId = GetOrganizationId();
        var url = $"{StoreGroupApiBase}/api/organizations/{orgId}/storeGroups/{storeGroupId}/storeGroupStoreEdges/{edgeId}";
        var result = await DeleteAsync(url);
        _cache.Invalidate($"storeGroupEdges:{orgId}:{storeGroupId}");
        return result;
    }

    // --- Operational Modes (generic_data) ---

    public async Task<(string currentMode, List<OperationalMode> modes)> GetStoreModeForScopeAsync(string storeId)
    {
        var orgId = GetOrganizationId();
        // The mode document id is built from org and store, e.g. org "o1" and store "s9" give
        // "mode-o1-s9". ChangeModeAsync builds the same id, so reads and writes hit one document.
        var modeDocId = $"mode-{orgId}-{storeId}";
        var currentMode = "Unknown";

        // Read current mode state
        var url = $"{GenericDataApiBase}/api/generic-data/StoreModesDB/StoreModes/{orgId}/{modeDocId}";
        // A 404 yields null and leaves currentMode as "Unknown", so a store that has never had a
        // mode set reads without error.
        var modeDoc = await GetOrDefaultAsync<StoreModeDocument>(url);

        if (modeDoc != null)
            currentMode = modeDoc.CurrentMode;

        // Fetch mode configurations
        var configs = await QueryGenericDataAsync<ModeConfigurationDocument>(
            "StoreModesDB", "ModeConfigurations",
            $"SELECT * FROM c WHERE c.organizationId = '{orgId}'");

        var modes = configs.Select(c => new OperationalMode(
            c.Id, c.ModeName, c.Description,
            c.DeviceTypeStates?.Select(d => new DeviceAction(d.DeviceType, d.DeviceType, d.DeviceType, d.State)).ToList()
        )).ToList();

        return (currentMode, modes);
    }

    public Task<ModeValidation> ValidateModeTransitionAsync(string storeId, string fromMode, string toMode)
    {
        return Task.FromResult(new ModeValidation(true, null));
    }

    public async Task<ModeTransitionResult> ChangeModeAsync(string storeId, string newModeId)
    {
        var orgId = GetOrganizationId();
        var modeDocId = $"mode-{orgId}-{storeId}";

        var url = $"{GenericDataApiBase}/api/generic-data/StoreModesDB/StoreModes/{orgId}/{modeDocId}";
        // Reading first decides between replacing an existing document and creating a new one. The
        // two branches use different endpoints and body shapes.
        var current = await GetOrDefaultAsync<StoreModeDocument>(url);

        if (current != null)
        {
            // The with expression copies the fetched record, changing only the mode and the
            // transition time (ISO 8601 round-trip format). Every other stored field is written
            // back unchanged by the PUT.
            var updated = current with { CurrentMode = newModeId, LastTransition = DateTime.UtcNow.ToString("O") };
            var putUrl = $"{GenericDataApiBase}/api/generic-data/StoreModesDB/StoreModes/{orgId}/{modeDocId}";
            await PutAsync(putUrl, updated);
        }
        else
        {
            // Create the store mode doc
            var createUrl = $"{GenericDataApiBase}/api/generic-data";
            // The create endpoint is generic, so the body names the target database and container.
            // The item repeats organizationId and carries the same id the read used.
            var payload = new
            {
                database_id = "StoreModesDB",
                container_id = "StoreModes",
                organizationId = orgId,
                item = new
                {
                    id = modeDocId,
                    organizationId = orgId,
                    storeId = storeId,
                    currentMode = newModeId,
                    lastTransition = DateTime.UtcNow.ToString("O")
                }
            };
            await PostAsync<object>(createUrl, payload);
        }

        // Success is reported once the write returns. The third value counts device states from
        // the document as it was before the change, and is 0 when the document was just created.
        return new ModeTransitionResult(true, null, current?.DeviceStates?.Count ?? 0, 0);
    }

    // --- Auth and request helpers ---

    private static string OrganizationStamp()
    {
        // Builds a short text such as "org=o1 gen=3", with "(none)" when the user has no
        // organization id, from the auth service's current user and organization generation.
        var auth = AuthService.Instance;
        var org = auth.CurrentUser?.OrganizationId;
        return $"org={(string.IsNullOrEmpty(org) ? "(none)" : org)} gen={auth.OrganizationGeneration}";
    }

    public string GetOrganizationId()
    {
        // Every organization-scoped call goes through here, so a missing user and an empty
        // organization id both fail in the same way before any request is built.
        var orgId = AuthService.Instance.CurrentUser?.OrganizationId;
        if (string.IsNullOrEmpty(orgId))
            throw new InvalidOperationException("User is not authenticated or has no organization.");
        return orgId;
    }

    private async Task SetAuthHeaderAsync()
    {
        // When not authenticated, a silent refresh is tried. Its failure is logged and swallowed,
        // so the request still goes ahead with whatever token is present.
        if (!AuthService.Instance.IsAuthenticated)
        {
            AppLog.Instance.Warn("Auth", "Token expired/missing — attempting silent refresh");
            try
            {
                await AuthService.Instance.AcquireTokenSilentAsync();
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Auth", "Silent token refresh failed", ex);
            }
        }

        // The header is set on the shared client's defaults, so it applies to every later request
        // on _httpClient. The else branch only logs and does not remove a header set by an earlier
        // call.
        var token = AuthService.Instance.IdToken;
        if (!string.IsNullOrEmpty(token))
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        else
            AppLog.Instance.Warn("Auth", "No auth token available — API call will be unauthenticated");
    }

    private async Task<T> GetAsync<T>(string url)
    {
        await SetAuthHeaderAsync();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Kept outside the try so the catch filter can tell whether a response arrived and with
        // which status.
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.GetAsync(url);
            sw.Stop();

            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, errBody);
                // Throws HttpRequestException for the non-success status. The filter below lets it
                // pass without a second log, because the body was already logged above.
                response.EnsureSuccessStatusCode();
            }
            AppLog.Instance.Http("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
            
            var json = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, json);
            
            try
            {
                // A body of the JSON literal null deserializes to null, which is turned into an
                // InvalidOperationException that names the URL.
                return JsonSerializer.Deserialize<T>(json, JsonOptions)
                       ?? throw new InvalidOperationException($"Failed to deserialize response from {url}");
            }
            catch (JsonException jex)
            {
                AppLog.Instance.Error("Api",
                    $"JSON deserialization failed for GET {url}\n" +
                    $"  Target type: {typeof(T).Name}\n" +
                    $"  Raw JSON (first 3000 chars): {(json.Length > 3000 ? json.Substring(0, 3000) + "…" : json)}", jex);
                throw;
            }
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            // Stopping again is harmless when the watch was already stopped. It matters when
            // GetAsync itself threw, because the watch is still running then.
            sw.Stop();
            AppLog.Instance.Error("Api", $"GET {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }

    /// <summary>
    /// Same flow as GetAsync, except that 404 returns null instead of throwing. A JSON null body
    /// also returns null here rather than raising an error.
    /// </summary>
    private async Task<T?> GetOrDefaultAsync<T>(string url) where T : class
    {
        await SetAuthHeaderAsync();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _httpClient.GetAsync(url);
            sw.Stop();

            // The 404 check comes before the success check, so this one status is treated as
            // "absent" and never reaches EnsureSuccessStatusCode.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                AppLog.Instance.Http("GET", url, 404, sw.ElapsedMilliseconds);
                ApiConsole.Instance.Log("GET", url, 404, sw.ElapsedMilliseconds, null, null);
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync();
                AppLog.Instance.HttpError("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, errBody);
                ApiConsole.Instance.Log("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, errBody);
                response.EnsureSuccessStatusCode();
            }
            AppLog.Instance.Http("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
            
            var json = await response.Content.ReadAsStringAsync();
            ApiConsole.Instance.Log("GET", url, (int)response.StatusCode, sw.ElapsedMilliseconds, null, json);
            
            try
            {
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch (JsonException jex)
            {
                AppLog.Instance.Error("Api",
                    $"JSON deserialization failed for GET {url}\n" +
                    $"  Target type: {typeof(T).Name}\n" +
                    $"  Raw JSON (first 3000 chars): {(json.Length > 3000 ? json.Substring(0, 3000) + "…" : json)}", jex);
                throw;
            }
        }
        catch (Exception ex) when (response == null || response.IsSuccessStatusCode)
        {
            sw.Stop();
            AppLog.Instance.Error("Api", $"GET {url} failed after {sw.ElapsedMilliseconds}ms", ex);
            throw;
        }
    }
}
