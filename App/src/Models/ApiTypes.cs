/*
 * Records that map JSON response bodies onto C# types through System.Text.Json property names.
 * DataObject is the shared object shape: the list response wraps objects with a count, and
 * DataObjectDetail extends DataObject with its parent, children and related objects.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models;

// Additional types for data browser API responses

public record InvalidDataObject
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";
    [JsonPropertyName("errors")]
    public List<string> Errors { get; init; } = [];
}

public record DataTypeListResponse
{
    [JsonPropertyName("tenantId")]
    public string? TenantId { get; init; }

    /// <summary>
    /// Unlike the lists that start empty, this one has no initializer, so it stays null when
    /// "types" is missing from the JSON; Objects, Children and Related behave the same.
    /// </summary>
    [JsonPropertyName("types")]
    public List<DataType> Types { get; init; }
}

public record DataObject
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("typeId")]
    public string TypeId { get; init; } = "";

    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("slug")]
    public string? Slug { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; init; }

    [JsonPropertyName("emoji")]
    public string? Emoji { get; init; }

    [JsonPropertyName("parentId")]
    public string? ParentId { get; init; }

    [JsonPropertyName("relatedIds")]
    public List<string> RelatedIds { get; init; } = [];

    /// <summary>
    /// Values are typed as object, so System.Text.Json fills them with JsonElement instances.
    /// </summary>
    [JsonPropertyName("fields")]
    public Dictionary<string, object>? Fields { get; init; }

    [JsonPropertyName("orphanedType")]
    public bool OrphanedType { get; init; }

    /// <summary>
    /// Computed and kept out of serialization; for example, Emoji "*" and Title "Notes" give "*
    /// Notes" with two spaces, while no emoji and a null Title give just the Id.
    /// </summary>
    [JsonIgnore]
    public string Heading => string.IsNullOrEmpty(Emoji) ? (Title ?? Id) : Emoji + "  " + (Title ?? Id);
}

public record DataObjectListResponse
{
    [JsonPropertyName("count")]
    public int Count { get; init; }

    [JsonPropertyName("objects")]
    public List<DataObject> Objects { get; init; }
}

public record DataObjectDetail : DataObject
{
    [JsonPropertyName("parent")]
    public DataObject? Parent { get; init; }

    [JsonPropertyName("children")]
    public List<DataObject> Children { get; init; }

    [JsonPropertyName("related")]
    public List<DataObject> Related { get; init; }
}
