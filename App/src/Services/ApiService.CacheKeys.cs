/*
 * These records model the mode configuration and store mode documents returned by the API. A
 * nested static class keeps the cache key strings for ApiService in one place.
 * FetchSignalRDiagnosticsAsync sets the auth header, performs one timed GET and reads the body as
 * a string. It takes correlation and request ids from the response headers and reformats the body
 * as indented JSON when it parses. It logs the call and returns everything in a RawApiResponse. On
 * an exception it logs the error and returns an error body instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using App.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Services;

/// <summary>
/// Represents a mode configuration document from the API.
/// </summary>
public record ModeConfigurationDocument
{
    /// <summary>
    /// Non-nullable strings default to empty, so an instance built without them holds "" rather
    /// than null.
    /// </summary>
    public string Id { get; init; } = "";
    public string OrganizationId { get; init; } = "";
    public string ModeName { get; init; } = "";
    public string? Color { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// DeviceTypeStates defaults to an empty list, while StoreModeDocument.DeviceStates has no
    /// default and may be null.
    /// </summary>
    public List<DeviceTypeState> DeviceTypeStates { get; init; } = [];
    public bool IsDefault { get; init; }
    public string PartitionKey { get; init; } = "";
}

/// <summary>
/// Device type and its state for a mode.
/// </summary>
public record DeviceTypeState(string DeviceType, string State);

/// <summary>
/// Represents a store mode document from the API.
/// </summary>
public record StoreModeDocument
{
    public string Id { get; init; } = "";
    public string OrganizationId { get; init; } = "";
    public string StoreId { get; init; } = "";
    public string ZoneId { get; init; } = "";
    public string CurrentMode { get; init; } = "";
    public string? CurrentSubMode { get; init; }
    public string? NextMode { get; init; }
    public string? NextModeTime { get; init; }
    public string? TimeRemaining { get; init; }
    public List<DeviceStatusEntry>? DeviceStates { get; init; }
    public string? LastTransition { get; init; }
    public bool IsAutomatic { get; init; }
    public bool CanManualOverride { get; init; }
    public string PartitionKey { get; init; } = "";
}

/// <summary>
/// Device status within a mode transition.
/// </summary>
public record DeviceStatusEntry(string DeviceId, string? DeviceName, string Status, string? Error);

public partial class ApiService
{
    /// <summary>
    /// Centralized cache key constants. All cache key strings should use these constants
    /// to ensure consistency between cache population and invalidation.
    /// </summary>
    private static class CacheKeys
    {
        // Configuration
        public const string DeviceTypes = "deviceTypes";
        public const string DeviceTypeConfigs = "deviceTypeConfigs";
        public const string ProductTypeConfigs = "productTypeConfigs";
        public const string DeviceTypePrefix = "deviceType:";
        public const string ProductTypePrefix = "productType:";

        // Catalog
        public const string CatalogCategories = "catalogCategories";
        public const string CatalogVendors = "catalogVendors";
        public const string CatalogProducts = "catalogProducts";

        // Assets
        public const string AssetsProductTypes = "assetsProductTypes";

        // Floorplan
        public const string FloorplanDeviceTypes = "floorplanDeviceTypes";

        // Organizations
        public const string Orgs = "orgs";
        public const string StoresPrefix = "stores:";
        public const string StoreGroupsPrefix = "storeGroups:";
        public const string StoreGroupEdgesPrefix = "storeGroupEdges:";

        // Zones
        public const string ZonesPrefix = "zones:";
        /// <summary>
        /// Both of these keys begin with the text of ZonesPrefix, so any key starting with either
        /// of them also starts with "zones:".
        /// </summary>
        public const string ZonesOrgPrefix = "zones:org:";
        public const string ZonesStorePrefix = "zones:store:";
    }
    /// <summary>
    /// Performs an authenticated GET and returns the raw response together with its diagnostic headers.
    /// </summary>
    public async Task<RawApiResponse> FetchSignalRDiagnosticsAsync(string url, string baseUrl, string path)
    {
        // The header is set before the stopwatch starts, so obtaining it does not count toward the
        // logged duration.
        await SetAuthHeaderAsync();

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The response is declared outside the try so the catch block can still report its status
        // code. If no response was received, that code is 0.
        HttpResponseMessage? response = null;

        try
        {
            response = await _httpClient.GetAsync(url);
            // Timing stops when GetAsync returns, so reading the body string and reformatting it
            // are not counted.
            stopwatch.Stop();

            var rawJson = await response.Content.ReadAsStringAsync();

            // Extract headers
            string? correlationId = null;
            string? requestId = null;

            // The correlation id prefers x-correlation-id and the request id prefers
            // x-ms-request-id, so the two lookups check their headers in opposite order. Only the
            // first value of a header is kept.
            if (response.Headers.TryGetValues("x-correlation-id", out var corrValues))
                correlationId = corrValues.FirstOrDefault();
            else if (response.Headers.TryGetValues("x-ms-correlation-request-id", out var msCorrValues))
                correlationId = msCorrValues.FirstOrDefault();

            if (response.Headers.TryGetValues("x-ms-request-id", out var reqValues))
                requestId = reqValues.FirstOrDefault();
            else if (response.Headers.TryGetValues("x-request-id", out var xReqValues))
                requestId = xReqValues.FirstOrDefault();

            // Try to pretty-print the JSON
            try
            {
                // Parsing and reserializing re-indents valid JSON. For a body that is not JSON,
                // such as an empty string or an HTML page, the exception is swallowed and the
                // original text is returned.
                using var doc = JsonDocument.Parse(rawJson);
                rawJson = JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
            }
            catch { /* Keep raw if not valid JSON */ }

            // GetAsync does not throw on error status codes, so a 404 or 500 is logged and
            // returned here like a success.
            AppLog.Instance.Http("GET", url, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);

            return new RawApiResponse
            {
                BaseUrl = baseUrl,
                EndpointPath = path,
                HttpStatusCode = (int)response.StatusCode,
                CorrelationId = correlationId,
                RequestId = requestId,
                Timestamp = DateTimeOffset.UtcNow,
                RawJson = rawJson
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // This path catches failures from sending the request and from reading the body.
            AppLog.Instance.Error("Api", $"GET (raw) {url} failed after {stopwatch.ElapsedMilliseconds}ms", ex);
            // CorrelationId and RequestId are left unset here. The body is a one-field JSON object
            // holding the exception message, with its double quotes escaped.
            return new RawApiResponse
            {
                BaseUrl = baseUrl,
                EndpointPath = path,
                HttpStatusCode = (int)(response?.StatusCode ?? 0),
                Timestamp = DateTimeOffset.UtcNow,
                RawJson = $"{{\"error\": \"{ex.Message.Replace("\"", "\\\"")}\"}}",
            };
        }
    }
}
