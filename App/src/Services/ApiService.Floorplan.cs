using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Models;
using App.Services.Floorplan;
using App.ViewModels;

namespace App.Services;

public partial class ApiService
{
    // ========== FLOORPLAN: catalog, devices, zones ==========

    /// <summary>The device catalog read for the floorplan, cached until a type changes.</summary>
    public Task<FloorplanCatalogRead> GetFloorplanDeviceTypesAsync(CancellationToken ct) =>
        _cache.GetOrAddAsync(CacheKeys.FloorplanDeviceTypes, async () =>
        {
            var raw = await SendForBodyAsync(HttpMethod.Get, "https://assets.devicecatalog.example/api/device-types",
                null, null, CancellationToken.None);
            return FloorplanCatalogReader.Parse(Encoding.UTF8.GetBytes(raw));
        }).WaitAsync(ct);

    public void InvalidateFloorplanDeviceTypes() => _cache.Invalidate(CacheKeys.FloorplanDeviceTypes);

    /// <summary>The organization's devices, read fresh for the editor's link list.</summary>
    public async Task<List<DeviceRecord>> GetFloorplanDevicesAsync(CancellationToken ct)
    {
        var url = $"{DevicesApiBase}/api/organizations/{GetOrganizationId()}/devices";
        return await SendAndReadAsync<List<DeviceRecord>>(HttpMethod.Get, url, null, null, ct) ?? new List<DeviceRecord>();
    }

    public async Task<DeviceRecord> CreateFloorplanDeviceAsync(string organizationId, object device, CancellationToken ct) =>
        await SendAndReadAsync<DeviceRecord>(HttpMethod.Post, $"{DevicesApiBase}/api/organizations/{organizationId}/devices", device, null, ct)
        ?? throw new InvalidOperationException("The device create response was empty.");

    public async Task<IReadOnlyList<ZoneInfo>> GetFloorplanZonesAsync(string organizationId, string storeId, CancellationToken ct) =>
        await GetZonesForOrgAsync(organizationId, storeId).WaitAsync(ct);

    public async Task<ZoneInfo> CreateFloorplanZoneAsync(string organizationId, ZoneInfo zone, CancellationToken ct)
    {
        var created = await SendAndReadAsync<ZoneInfo>(HttpMethod.Post, $"{ZonesApiBase}/api/organizations/{organizationId}/zones", zone, null, ct)
                      ?? throw new InvalidOperationException("The zone create response was empty.");
        _cache.InvalidatePrefix(CacheKeys.ZonesPrefix);
        return created;
    }

    // ========== FLOORPLAN: layouts and store plans (generic data, partitioned by organization) ==========

    private const string FloorplanDb = "FloorplansDB";

    /// <summary>The store's newest 20 layouts; MaybeMore when there are others.</summary>
    public Task<StoreLayoutList> GetStoreLayoutsAsync(string storeId, CancellationToken ct) =>
        ReadStoreLayoutsAsync(GetOrganizationId(), storeId, 20, ct);

    /// <summary>The store's newest 100 layouts, for the store view.</summary>
    public Task<StoreLayoutList> GetStoreLayoutsForStoreViewAsync(string organizationId, string storeId, CancellationToken ct) =>
        ReadStoreLayoutsAsync(organizationId, storeId, 100, ct);

    private async Task<StoreLayoutList> ReadStoreLayoutsAsync(string organizationId, string storeId, int limit, CancellationToken ct)
    {
        // One more than shown, to know whether more exist.
        var found = await QueryGenericDataAsync<JsonElement>(FloorplanDb, "StoreLayouts",
            new GenericQuery($"SELECT TOP {limit + 1} * FROM c WHERE c.organizationId = @org AND c.storeId = @storeId ORDER BY c._ts DESC",
                ("@org", organizationId), ("@storeId", storeId))).WaitAsync(ct);
        return new StoreLayoutList(found.Take(limit).Select(LayoutRow).ToList(), found.Count > limit);
    }

    /// <summary>A record that does not read as a layout still gets a row, carrying the reason.</summary>
    private static StoreLayoutRow LayoutRow(JsonElement json)
    {
        try
        {
            return FloorplanViewModel.RowFor(json.Deserialize<StoreLayoutDocument>(JsonOptions)
                                             ?? throw new JsonException("the record is empty"));
        }
        catch (JsonException ex)
        {
            string? Text(string name) => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v)
                                         && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var id = Text("id") ?? "";
            return new StoreLayoutRow { Id = id, Name = Text("name") ?? id, StoreId = Text("storeId"), Problem = ex.Message };
        }
    }

    /// <summary>Stores the layout (created or replaced) and answers with the stored copy.</summary>
    public async Task<StoreLayoutDocument> SaveStoreLayoutAsync(StoreLayoutDocument document, CancellationToken ct)
    {
        var url = $"{GenericDataApiBase}/api/generic-data/{FloorplanDb}/StoreLayouts/{GetOrganizationId()}/{Uri.EscapeDataString(document.Id)}";
        try
        {
            return await PutFloorplanDocumentAsync<StoreLayoutDocument>(url, document, ct);
        }
        catch (InvalidOperationException ex) when (ex.Data["HttpStatus"] is 413)
        {
            var (bytes, limit) = TooLargeFigures(ex);
            throw new LayoutTooLargeException(bytes, limit);
        }
    }

    /// <summary>A layout already gone answers 404, as an exception carrying HttpStatus.</summary>
    public Task DeleteStoreLayoutAsync(string id, CancellationToken ct) =>
        SendForBodyAsync(HttpMethod.Delete,
            $"{GenericDataApiBase}/api/generic-data/{FloorplanDb}/StoreLayouts/{GetOrganizationId()}/{Uri.EscapeDataString(id)}",
            null, null, ct);

    /// <summary>The store's plan; a store without one reads as no document.</summary>
    public async Task<StorePlanRead> GetStorePlanAsync(string organizationId, string storeId, CancellationToken ct)
    {
        var found = await QueryGenericDataAsync<JsonElement>(FloorplanDb, "StorePlans",
            new GenericQuery("SELECT * FROM c WHERE c.organizationId = @org AND c.storeId = @storeId",
                ("@org", organizationId), ("@storeId", storeId))).WaitAsync(ct);
        return new StorePlanRead(found.Count == 0 ? null : found[0].Deserialize<StorePlanDocument>(JsonOptions));
    }

    public async Task<StorePlanDocument> SaveStorePlanAsync(StorePlanDocument document, CancellationToken ct)
    {
        var url = $"{GenericDataApiBase}/api/generic-data/{FloorplanDb}/StorePlans/{GetOrganizationId()}/{Uri.EscapeDataString(document.Id)}";
        try
        {
            return await PutFloorplanDocumentAsync<StorePlanDocument>(url, document, ct);
        }
        catch (InvalidOperationException ex) when (ex.Data["HttpStatus"] is 413)
        {
            var (bytes, limit) = TooLargeFigures(ex);
            throw new StorePlanTooLargeException(bytes, limit);
        }
    }

    /// <summary>
    /// PUTs the whole document stamped with updatedAt/updatedBy; the answer is the stored copy,
    /// or the stamped one when the server sends no body.
    /// </summary>
    private async Task<T> PutFloorplanDocumentAsync<T>(string url, T document, CancellationToken ct)
    {
        var stamped = JsonSerializer.SerializeToNode(document, JsonOptions)!.AsObject();
        stamped["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
        stamped["updatedBy"] = AuthService.Instance.CurrentUser?.Email;
        var raw = await SendForBodyAsync(HttpMethod.Put, url, stamped, null, ct);
        return JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(raw) ? stamped.ToJsonString() : raw, JsonOptions)!;
    }

    /// <summary>A 413 body names the document's size and the limit: {"bytes": n, "limit": n}.</summary>
    private static (long Bytes, long Limit) TooLargeFigures(Exception ex)
    {
        try
        {
            using var body = JsonDocument.Parse(ex.Data["HttpBody"] as string ?? "");
            long Figure(string name) => body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;
            return (Figure("bytes"), Figure("limit"));
        }
        catch (JsonException)
        {
            return (0, 0);
        }
    }
}
