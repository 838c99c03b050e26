/*
 * Records for signage pages, page templates and playlists, mapped by System.Text.Json to
 * snake_case JSON fields; most properties are nullable, so missing fields arrive as null.
 * Properties marked JsonIgnore are computed on each read for display and never go to or from JSON.
 */
namespace App.Models;

using System.Text.Json.Serialization;

public record SignageSlideWeather
{
    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("comparison")]
    public string? Comparison { get; init; }

    [JsonPropertyName("threshold_c")]
    public double? ThresholdC { get; init; }
}

public record SignagePlaceholders
{
    [JsonPropertyName("static")]
    public List<string>? Static { get; init; }

    [JsonPropertyName("live")]
    public List<string>? Live { get; init; }
}

public record SignagePage
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("tenant_id")]
    public string? TenantId { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("html")]
    public string? Html { get; init; }

    [JsonPropertyName("defaults")]
    public Dictionary<string, string>? Defaults { get; init; }

    [JsonPropertyName("template_key")]
    public string? TemplateKey { get; init; }

    [JsonPropertyName("placeholders")]
    public SignagePlaceholders? Placeholders { get; init; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// Counts only the static placeholders and ignores live ones; it is 0 when Placeholders or its
    /// Static list is null.
    /// </summary>
    [JsonIgnore]
    public int FieldCount => Placeholders?.Static?.Count ?? 0;

    /// <summary>
    /// Only an exact count of 1 takes the singular, so 0 reads "0 fields".
    /// </summary>
    [JsonIgnore]
    public string FieldCountLabel => FieldCount == 1 ? "1 field" : $"{FieldCount} fields";

    /// <summary>
    /// A whitespace-only key counts as no template.
    /// </summary>
    [JsonIgnore]
    public bool FromTemplate => !string.IsNullOrWhiteSpace(TemplateKey);
}

/// <summary>One language pair <c>{nb, en}</c>; <see cref="Display"/> prefers nb when
/// non-blank, else en, else "".</summary>
public record SignageText
{
    [JsonPropertyName("nb")]
    public string? Nb { get; init; }

    [JsonPropertyName("en")]
    public string? En { get; init; }

    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(Nb) ? En ?? "" : Nb;
}

public record SignagePageTemplate
{
    [JsonPropertyName("key")]
    public string? Key { get; init; }

    [JsonPropertyName("name")]
    public SignageText? Name { get; init; }

    [JsonPropertyName("description")]
    public SignageText? Description { get; init; }

    [JsonPropertyName("placeholders")]
    public SignagePlaceholders? Placeholders { get; init; }

    /// <summary>
    /// Falls back to Key only when Name itself is null; a Name whose nb and en are both null gives
    /// "" through Display, so Key is not used.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Name?.Display ?? Key ?? "";

    [JsonIgnore]
    public string DisplayDescription => Description?.Display ?? "";
}

public record SignagePlaylist
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("tenant_id")]
    public string? TenantId { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("items")]
    public List<SignageSlide>? Items { get; init; }

    /// <summary>
    /// Non-nullable, so a missing field deserializes as 0.
    /// </summary>
    [JsonPropertyName("config_version")]
    public int ConfigVersion { get; init; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// Anything but "published" in any letter case counts as draft, including null or an unknown
    /// status: "Published" gives false, null gives true.
    /// </summary>
    [JsonIgnore]
    public bool Draft => !string.Equals(Status, "published", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public int ItemCount => Items?.Count ?? 0;

    /// <summary>
    /// As with pages, 0 items reads "0 slides".
    /// </summary>
    [JsonIgnore]
    public string ItemCountLabel => ItemCount == 1 ? "1 slide" : $"{ItemCount} slides";
}
