using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// A minted NFC tag (virtual device). Status is New, Exported, Written or Blocked; TagState is
/// Blank, Paired or Linked. Pairing is patched into the loaded tag on the client.
/// </summary>
public class Tag
{
    [JsonPropertyName("virtual_id")]
    public string VirtualId { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "New";

    [JsonPropertyName("short_code")]
    public string ShortCode { get; set; } = "";

    [JsonPropertyName("short_url")]
    public string ShortUrl { get; set; } = "";

    [JsonPropertyName("passport_url")]
    public string PassportUrl { get; set; } = "";

    [JsonPropertyName("tag_state")]
    public string TagState { get; set; } = "Blank";

    [JsonPropertyName("is_paired")]
    public bool IsPaired { get; set; }

    [JsonPropertyName("product_device_type")]
    public string? ProductDeviceType { get; set; }

    [JsonPropertyName("product_name")]
    public string? ProductName { get; set; }

    [JsonPropertyName("serial_number")]
    public string? SerialNumber { get; set; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; set; }

    [JsonPropertyName("device_type")]
    public string? DeviceType { get; set; }

    [JsonPropertyName("is_person_linked")]
    public bool IsPersonLinked { get; set; }

    [JsonPropertyName("person_name")]
    public string? PersonName { get; set; }

    [JsonPropertyName("person_phone_masked")]
    public string? PersonPhoneMasked { get; set; }

    [JsonPropertyName("latitude")]
    public double? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; set; }

    [JsonPropertyName("linked_at")]
    public DateTimeOffset? LinkedAt { get; set; }
}

/// <summary>What the public lookup of a scanned tag says about it.</summary>
public record VirtualDeviceResolution
{
    [JsonPropertyName("virtual_id")]
    public string? VirtualId { get; init; }

    /// <summary>Blank, Paired or Linked.</summary>
    [JsonPropertyName("tag_state")]
    public string? TagState { get; init; }

    [JsonPropertyName("is_blocked")]
    public bool IsBlocked { get; init; }

    /// <summary>True when the tag belongs to a device of an organization.</summary>
    [JsonPropertyName("is_linked")]
    public bool IsLinked { get; init; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }
}

/// <summary>The answer to marking tags exported.</summary>
public record MarkExportedResult
{
    [JsonPropertyName("updated")]
    public int Updated { get; init; }
}

/// <summary>A link from a device to another; LinkType is parent, child or related.</summary>
public record DeviceLinkRecord
{
    [JsonPropertyName("linkType")]
    public string? LinkType { get; init; }

    [JsonPropertyName("linkedDeviceId")]
    public string? LinkedDeviceId { get; init; }
}
