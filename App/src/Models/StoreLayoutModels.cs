using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// One floor plan of a store: its 3D model (GlbBase64) and an optional SVG plan. Fields this
/// client does not know travel in Extra, so a save sends them back.
/// </summary>
public sealed class StoreLayoutDocument
{
    public const string DocumentKind = "storeLayout";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = DocumentKind;

    [JsonPropertyName("organizationId")]
    public string OrganizationId { get; init; } = "";

    [JsonPropertyName("partitionKey")]
    public string PartitionKey { get; init; } = "";

    [JsonPropertyName("storeId")]
    public string StoreId { get; init; } = "";

    [JsonPropertyName("storeName")]
    public string? StoreName { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("svgDataBase64")]
    public string? SvgDataBase64 { get; init; }

    [JsonPropertyName("glbBase64")]
    public string? GlbBase64 { get; init; }

    /// <summary>ISO 8601 round-trip text.</summary>
    [JsonPropertyName("createdAt")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; init; }

    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; init; }

    [JsonPropertyName("updatedBy")]
    public string? UpdatedBy { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>A new, not yet saved floor plan without a model, partitioned by organization.</summary>
    public static StoreLayoutDocument CreateNew(string storeId, string storeName, string name,
        string organizationId, string? createdBy, DateTimeOffset now)
    {
        var stamp = now.ToString("O", CultureInfo.InvariantCulture);
        return new StoreLayoutDocument
        {
            Id = Guid.NewGuid().ToString("N"),
            OrganizationId = organizationId,
            PartitionKey = organizationId,
            StoreId = storeId,
            StoreName = storeName,
            Name = name,
            CreatedAt = stamp,
            UpdatedAt = stamp,
            CreatedBy = createdBy,
            UpdatedBy = createdBy,
        };
    }
}

/// <summary>A row of a store's floor-plan list; Problem is set when its record could not be read.</summary>
public sealed class StoreLayoutRow
{
    public string Id { get; init; } = "";
    public string? Name { get; init; }
    public string? StoreId { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public string? UpdatedBy { get; init; }
    public StoreLayoutDocument? Document { get; init; }
    public string? Problem { get; init; }
}

/// <summary>One page of a store's floor plans; MaybeMore when the page was full.</summary>
public sealed record StoreLayoutList(IReadOnlyList<StoreLayoutRow> Rows, bool MaybeMore);

/// <summary>
/// The plan of a whole store (pins and routes over its floor plans), one per store. Plan holds
/// the editor's JSON object as is.
/// </summary>
public sealed record StorePlanDocument
{
    public const string DocumentKind = "storePlan";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = DocumentKind;

    [JsonPropertyName("organizationId")]
    public string OrganizationId { get; init; } = "";

    [JsonPropertyName("partitionKey")]
    public string PartitionKey { get; init; } = "";

    [JsonPropertyName("storeId")]
    public string StoreId { get; init; } = "";

    [JsonPropertyName("storeName")]
    public string? StoreName { get; init; }

    [JsonPropertyName("plan")]
    public JsonElement? Plan { get; init; }

    [JsonPropertyName("createdAt")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; init; }

    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; init; }

    [JsonPropertyName("updatedBy")]
    public string? UpdatedBy { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>An empty plan for a store that has none yet; its id follows from the store.</summary>
    public static StorePlanDocument CreateNew(string storeId, string storeName, string organizationId,
        string? createdBy, DateTimeOffset now)
    {
        var stamp = now.ToString("O", CultureInfo.InvariantCulture);
        return new StorePlanDocument
        {
            Id = $"{DocumentKind}-{storeId}",
            OrganizationId = organizationId,
            PartitionKey = organizationId,
            StoreId = storeId,
            StoreName = storeName,
            CreatedAt = stamp,
            UpdatedAt = stamp,
            CreatedBy = createdBy,
            UpdatedBy = createdBy,
        };
    }

    /// <summary>The plan as JSON text, or null when the document has none.</summary>
    public string? PlanJson() =>
        Plan is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } plan ? plan.GetRawText() : null;

    /// <summary>A copy carrying the given plan. Throws ArgumentException unless it is a JSON object.</summary>
    public StorePlanDocument WithPlan(string planJson)
    {
        JsonElement plan;
        try
        {
            using var parsed = JsonDocument.Parse(planJson);
            plan = parsed.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("The store plan is not valid JSON: " + ex.Message, nameof(planJson), ex);
        }
        if (plan.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"The store plan must be a JSON object, not {plan.ValueKind}.", nameof(planJson));
        return this with { Plan = plan };
    }
}

/// <summary>A store plan read: Document is null when the store has no plan yet.</summary>
public sealed record StorePlanRead(StorePlanDocument? Document);

/// <summary>A floor plan of the store handed to the editor as context: its layout JSON.</summary>
public sealed record StoreContextPlan(string Id, string Name, string LayoutJson);
