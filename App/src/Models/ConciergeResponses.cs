using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>A concierge content page (menu, markdown, coupons …); Type picks the editor.</summary>
public record ConciergePage
{
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("title")]
    public LocalizedText Title { get; init; } = new();

    /// <summary>Kept as raw JSON; its shape depends on Type.</summary>
    [JsonPropertyName("body")]
    public JsonElement? Body { get; init; }

    /// <summary>The working draft the editor opens; the full page read carries it.</summary>
    [JsonPropertyName("working")]
    public ConciergePageContent? Working { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonIgnore]
    public string DisplayTitle => Title?.Display ?? "";

    [JsonIgnore]
    public bool IsPublished => string.Equals(Status, "published", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A kiosk UI template; IsApplied marks the one the tenant runs.</summary>
public record ConciergeUiTemplate
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("is_applied")]
    public bool IsApplied { get; init; }
}

/// <summary>A starter content pack: layouts and pages applied in one go.</summary>
public record ConciergeContentTemplate
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; init; }
}

/// <summary>A logo of the design library; Svg may use currentColor.</summary>
public record DesignLogo
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("svg")]
    public string Svg { get; init; } = "";
}

public record ConciergeLayoutListResponse
{
    [JsonPropertyName("layouts")]
    public List<ConciergeLayout>? Layouts { get; init; }
}

public record ConciergeLayoutResponse
{
    [JsonPropertyName("layout")]
    public ConciergeLayout? Layout { get; init; }
}

public record ConciergePageListResponse
{
    [JsonPropertyName("pages")]
    public List<ConciergePage>? Pages { get; init; }
}

public record ConciergePageResponse
{
    [JsonPropertyName("page")]
    public ConciergePage? Page { get; init; }
}

public record ConciergeUiTemplateListResponse
{
    [JsonPropertyName("templates")]
    public List<ConciergeUiTemplate>? Templates { get; init; }
}

public record ConciergeUiTemplateApplyResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>The id of the template now applied.</summary>
    [JsonPropertyName("applied")]
    public string? Applied { get; init; }
}

public record ConciergeContentTemplateListResponse
{
    [JsonPropertyName("templates")]
    public List<ConciergeContentTemplate>? Templates { get; init; }
}

public record ConciergeContentTemplateApplyResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("applied")]
    public string? Applied { get; init; }
}

public record UiLogoListResponse
{
    [JsonPropertyName("logos")]
    public List<DesignLogo>? Logos { get; init; }
}
