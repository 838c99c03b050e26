using System.Text.Json;
using System.Text.Json.Serialization;
using App.Models;
using App.Services.Cache;

namespace App.Services;

public partial class ApiService
{
    public static ApiService Instance { get; } = new();

    private ApiService() { }

    // One client for every call; SetAuthHeaderAsync puts the bearer token on its default headers.
    private readonly HttpClient _httpClient = new(new BackendRedirectHandler());

    private readonly ResponseCache _cache = new();

    /// <summary>camelCase out, case-insensitive in; enums as their names.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A product type that could not be read is asked for again after this long.</summary>
    private static readonly TimeSpan ProductTypeFailureTtl = TimeSpan.FromMinutes(1);

    private const string DevicesApiBase = "https://devicemanagement-api.vendor.example";
    private const string GenericDataApiBase = "https://generic-data-api.example";
    private const string OrganizationApiBase = "https://organization.api.example";
    private const string StoresApiBase = OrganizationApiBase;
    private const string ZonesApiBase = OrganizationApiBase;
    private const string StoreGroupApiBase = OrganizationApiBase;
    private const string AccessControlApiBase = DevicesApiBase;
    private const string CustomersApiBase = "https://customer.api.vendor.example";
    private const string VisitationApiBase = "https://visitor.api.vendor.example";
    private const string SignageApiBase = "https://signage.api.vendor.example";

    /// <summary>Drops every cached read (sign-out, organization switch).</summary>
    public void ClearCache() => _cache.Clear();

    private Task<RawApiResponse> GetRawAsync(string url, string baseUrl, string path) =>
        FetchSignalRDiagnosticsAsync(url, baseUrl, path);

    /// <summary>A server's error body cut to one short line: its error/message field when it is JSON.</summary>
    private static string Summarize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "(no details)";
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var name in new[] { "error", "message", "title", "detail" })
                    if (doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(v.GetString()))
                        return v.GetString()!;
        }
        catch (JsonException) { }
        var line = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length > 200 ? line[..200] + "…" : line;
    }

    /// <summary>Escapes a value for a single-quoted query literal: o'x becomes o\'x.</summary>
    private static string EscapeSqlLiteral(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>An id made only of letters, digits, '-' and '_' (at most 128), safe in a path and a query.</summary>
    public static bool IsSafeId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 128 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>A generic-data query with its @-named values.</summary>
    private sealed record GenericQuery(string Text, params (string Name, object? Value)[] Parameters);

    private Task<List<T>> QueryGenericDataAsync<T>(string databaseName, string containerName, GenericQuery query) =>
        QueryGenericDataAsync<T>(databaseName, containerName, query.Text, query.Parameters);

    /// <summary>Every document of the organization in a container.</summary>
    private Task<List<T>> QueryOrganizationAsync<T>(string databaseName, string containerName) =>
        QueryGenericDataAsync<T>(databaseName, containerName,
            new GenericQuery("SELECT * FROM c WHERE c.organizationId = @org", ("@org", GetOrganizationId())));

    // ---- Safes (generic data, partitioned by organization) ----

    private const string SafeDb = "SafesDB";

    private static GenericQuery SafeScopedQuery(string orgId, string safeId) =>
        new("SELECT * FROM c WHERE c.organizationId = @org AND c.safeId = @safeId", ("@org", orgId), ("@safeId", safeId));

    private Task<T> CreateSafeItemAsync<T>(string container, string orgId, T item) =>
        PostAsync<T>($"{GenericDataApiBase}/api/generic-data",
            new { databaseId = SafeDb, containerId = container, partitionKeyValue = orgId, document = item! });

    private Task UpdateSafeItemAsync<T>(string container, string orgId, string id, T item) =>
        PutAsync($"{GenericDataApiBase}/api/generic-data/{SafeDb}/{container}/{orgId}/{id}", item!);
}
