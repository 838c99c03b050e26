using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// A type's views (surfaces). Shown read-only; unknown members round-trip
/// through <c>Extra</c>.
/// </summary>
public record DataView
{
    [JsonPropertyName("viewId")] public string ViewId { get; init; } = "";
    [JsonPropertyName("typeId")] public string TypeId { get; init; } = "";
    [JsonPropertyName("published")] public bool Published { get; init; }
    [JsonPropertyName("rowTemplate")] public string? RowTemplate { get; init; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// A type's typed links to other types. Parent and related are flat typeId
/// lists; any richer metadata round-trips through <c>Extra</c>.
/// </summary>
public record DataRelations
{
    [JsonPropertyName("parent")] public List<string>? Parent { get; init; }
    [JsonPropertyName("related")] public List<string>? Related { get; init; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// A data type's display hints: which field supplies its title and how its
/// records render.
/// </summary>
public record DataDisplay
{
    [JsonPropertyName("titleField")] public string? TitleField { get; init; }
    [JsonPropertyName("subtitleTemplate")] public string? SubtitleTemplate { get; init; }
    [JsonPropertyName("fieldOrder")] public List<string>? FieldOrder { get; init; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// One type from a tenant's data surface: every known member plus a catch-all
/// that round-trips whatever else the tenant carries.
/// </summary>
public record DataType
{
    [JsonPropertyName("typeId")] public string TypeId { get; init; } = "";
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    /// <summary>
    /// Declared as object so a name given either as a plain string or as an object of per-language
    /// strings deserializes. After deserialization it holds a JsonElement, not a string.
    /// </summary>
    [JsonPropertyName("name")] public object? Name { get; init; }
    [JsonPropertyName("emoji")] public string? Emoji { get; init; }
    [JsonPropertyName("authoring")] public string? Authoring { get; init; }
    [JsonPropertyName("published")] public bool Published { get; init; }
    [JsonPropertyName("fields")] public List<DataField>? Fields { get; init; }
    [JsonPropertyName("display")] public DataDisplay? Display { get; init; }
    [JsonPropertyName("relations")] public DataRelations? Relations { get; init; }
    [JsonPropertyName("views")] public List<DataView>? Views { get; init; }
    /// <summary>
    /// Collects every member not declared above, so saving sends them back unchanged. IsFromLibrary
    /// reads originHash from here.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>
    /// The string arm covers names assigned in code. For an object, only the "nb" entry is read:
    /// {"nb":"Hus"} gives "Hus", while {"en":"House"} falls back to TypeId. Any other shape also
    /// yields TypeId.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Name switch
    {
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } el => el.GetString() ?? TypeId,
        JsonElement { ValueKind: JsonValueKind.Object } el =>
            el.TryGetProperty("nb", out var nb) ? nb.GetString() ?? TypeId : TypeId,
        _ => TypeId
    };

    /// <summary>
    /// Two spaces separate emoji and name. A null or empty emoji leaves just the display name.
    /// </summary>
    [JsonIgnore]
    public string Heading =>
        !string.IsNullOrEmpty(Emoji) ? $"{Emoji}  {DisplayName}" : DisplayName;

    /// <summary>
    /// True when the type's authoring mode is "advanced".
    /// </summary>
    [JsonIgnore]
    public bool IsAdvanced => Authoring == "advanced";

    /// <summary>
    /// True when the record carries an `originHash` other than the
    /// tenant-authored sentinel, i.e. the type came from a library.
    /// </summary>
    [JsonIgnore]
    public bool IsFromLibrary =>
        Extra is { } extra
        && extra.TryGetValue("originHash", out var h)
        && h.ValueKind == JsonValueKind.String
        && h.GetString() != "tenant";

    [JsonIgnore] public string KindLabel => DataVocabulary.KindLabel(Kind);

    /// <summary>
    /// Uses DisplayName, so a type with no usable name passes its TypeId.
    /// </summary>
    [JsonIgnore] public string Glyph => DataGlyph.For(Emoji, DisplayName);

    /// <summary>
    /// Plain-language status for the detail header.
    /// </summary>
    [JsonIgnore] public string PublishedLabel => Published ? "Published to screens" : "Not published";
    /// <summary>
    /// Names the action that flips the current state, so it is the opposite of PublishedLabel.
    /// </summary>
    [JsonIgnore] public string PublishActionLabel => Published ? "Unpublish" : "Publish";
}

/// <summary>
/// Save response: the accepted type plus any existing records its new schema
/// would strand.
/// </summary>
public record DataTypeSaveResponse
{
    [JsonPropertyName("type")] public DataType? Type { get; init; }
    /// <summary>
    /// Null when the response omits the member.
    /// </summary>
    [JsonPropertyName("invalidObjects")] public List<InvalidDataObject>? InvalidObjects { get; init; }
}
