/*
 * Plain data records that System.Text.Json maps to and from snake_case JSON describing signage
 * screens, their telemetry and slides. A screen nests its telemetry as an object, and every
 * property is init-only, so values are set at construction or deserialization and changed through
 * record copies.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// Nullable members stay null when the JSON omits them, while the non-nullable bool and int members
/// fall back to false and 0, so a missing key cannot be told apart from an explicit false or 0.
/// </summary>
public record SignageScreen
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("tenant_id")]
    public string? TenantId { get; init; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("location")]
    public string? Location { get; init; }

    [JsonPropertyName("resolution")]
    public string? Resolution { get; init; }

    [JsonPropertyName("place")]
    public string? Place { get; init; }

    [JsonPropertyName("latitude")]
    public double? Latitude { get; init; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; init; }

    [JsonPropertyName("orientation")]
    public string? Orientation { get; init; }

    [JsonPropertyName("transition")]
    public string? Transition { get; init; }

    [JsonPropertyName("video_profile")]
    public string? VideoProfile { get; init; }

    [JsonPropertyName("capabilities")]
    public string[]? Capabilities { get; init; }

    [JsonPropertyName("telemetry")]
    public SignageTelemetry? Telemetry { get; init; }

    [JsonPropertyName("reported_resolution")]
    public string? ReportedResolution { get; init; }

    /// <summary>
    /// Read as a stored flag from the JSON; nothing here compares Resolution with
    /// ReportedResolution to derive it.
    /// </summary>
    [JsonPropertyName("resolution_drift")]
    public bool ResolutionDrift { get; init; }

    [JsonPropertyName("interactive")]
    public bool Interactive { get; init; }

    [JsonPropertyName("playlist_id")]
    public string? PlaylistId { get; init; }

    [JsonPropertyName("store_id")]
    public string? StoreId { get; init; }

    [JsonPropertyName("zone_id")]
    public string? ZoneId { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("config_version")]
    public int ConfigVersion { get; init; }

    [JsonPropertyName("last_seen_at")]
    public string? LastSeenAt { get; init; }

    [JsonPropertyName("online")]
    public bool Online { get; init; }
}

/// <summary>
/// Also carries a reported_resolution key, so the same value can arrive both here and on the screen
/// itself.
/// </summary>
public record SignageTelemetry
{
    [JsonPropertyName("reported_resolution")]
    public string? ReportedResolution { get; init; }

    [JsonPropertyName("player_version")]
    public string? PlayerVersion { get; init; }

    /// <summary>
    /// Nullable long, so an absent uptime stays null rather than reading as 0 seconds.
    /// </summary>
    [JsonPropertyName("uptime_seconds")]
    public long? UptimeSeconds { get; init; }

    [JsonPropertyName("current_item")]
    public string? CurrentItem { get; init; }

    [JsonPropertyName("last_error")]
    public string? LastError { get; init; }
}

public record SignageSlide
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }

    [JsonPropertyName("media_url")]
    public string? MediaUrl { get; init; }

    /// <summary>
    /// Defaults to 0 when the key is missing.
    /// </summary>
    [JsonPropertyName("duration_s")]
    public int DurationS { get; init; }

    [JsonPropertyName("page_id")]
    public string? PageId { get; init; }

    [JsonPropertyName("values")]
    public Dictionary<string, string>? Values { get; init; }

    [JsonPropertyName("weather")]
    public SignageSlideWeather? Weather { get; init; }

    /// <summary>
    /// Case-insensitive, so "page" or "PAGE" both match; a null Type gives false. JsonIgnore keeps
    /// this computed value out of serialized output.
    /// </summary>
    [JsonIgnore]
    public bool IsPage => string.Equals(Type, "page", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any non-page Type, including null or unknown values, is labelled "Media".
    /// </summary>
    [JsonIgnore]
    public string KindLabel => IsPage ? "Page" : "Media";
}
