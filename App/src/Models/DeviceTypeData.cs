using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// Value-equal record; every text field is nullable because the JSON may omit it, and a missing
/// connectOnCreate keeps the default true.
/// </summary>
public record DeviceTypeData
{
    /// <summary>
    /// When Name is null, DisplayName uses DeviceType instead; with both null and no Model the
    /// label is empty.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("deviceType")]
    public string? DeviceType { get; init; }

    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("vendor")]
    public string? Vendor { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }

    [JsonPropertyName("productLine")]
    public string? ProductLine { get; init; }

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("primaryUse")]
    public string? PrimaryUse { get; init; }

    /// <summary>
    /// Whether to auto-connect when creating a device of this type.
    /// </summary>
    [JsonPropertyName("connectOnCreate")]
    public bool ConnectOnCreate { get; init; } = true;

    /// <summary>
    /// Display name showing the name (or device type) and, if set, the model.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Model)
            ? $"{Name ?? DeviceType}"
            : $"{(Name ?? DeviceType)} ({Model})";
}
