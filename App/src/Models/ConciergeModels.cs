/*
 * Records that map concierge layout JSON to objects and back, with the wire names set on each
 * property. A layout holds a grid, a title and a list of tiles, each tile with a label and a
 * position. Properties marked JsonIgnore are computed or set by the app and never travel in JSON.
 * Optional ids, icons and styles are dropped from output when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Models
{
    public record ConciergeTile
    {
        [JsonPropertyName("id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Id { get; init; }

        [JsonPropertyName("label")]
        public LocalizedText Label { get; init; } = new();

        [JsonPropertyName("icon")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Icon { get; init; }

        [JsonPropertyName("position")]
        public ConciergePosition Position { get; init; } = new();

        [JsonPropertyName("page_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PageId { get; init; }

        /// <summary>
        /// Values typed as object come back from System.Text.Json as JsonElement instances, so
        /// readers must unwrap them.
        /// </summary>
        [JsonPropertyName("style")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, object>? Style { get; init; }
    }

    public record ConciergeLayout
    {
        [JsonPropertyName("id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Id { get; init; }

        [JsonPropertyName("title")]
        public LocalizedText Title { get; init; } = new();

        [JsonPropertyName("grid")]
        public ConciergeGrid Grid { get; init; } = new();

        [JsonPropertyName("tiles")]
        public List<ConciergeTile> Tiles { get; init; } = [];

        /// <summary>
        /// Only IsPublished reads this, comparing it to "published" without regard to case.
        /// </summary>
        [JsonPropertyName("status")]
        public string? Status { get; init; }

        [JsonPropertyName("version")]
        public int Version { get; init; }

        /// <summary>
        /// Has no ignore condition, so a null value is still written as "config_version": null.
        /// </summary>
        [JsonPropertyName("config_version")]
        public int? ConfigVersion { get; init; }

        [JsonPropertyName("device_id")]
        public string? DeviceId { get; init; }

        [JsonPropertyName("zone_ids")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? ZoneIds { get; init; }

        [JsonPropertyName("store_ids")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? StoreIds { get; init; }

        /// <summary>
        /// These three are settable, not init-only, so they can be filled in after loading; a
        /// `with` copy carries them along.
        /// </summary>
        [JsonIgnore]
        public bool IsActiveOnThisDevice { get; set; }

        [JsonIgnore]
        public bool IsRunningHere { get; set; }

        [JsonIgnore]
        public string? AssignmentSummary { get; set; }

        /// <summary>
        /// Kept as raw JSON rather than parsed into a layout.
        /// </summary>
        [JsonPropertyName("published_snapshot")]
        public JsonElement? PublishedSnapshot { get; init; }

        [JsonPropertyName("etag")]
        public string? Etag { get; init; }

        [JsonPropertyName("created_at")]
        public string? CreatedAt { get; init; }

        [JsonPropertyName("updated_at")]
        public string? UpdatedAt { get; init; }

        [JsonPropertyName("published_at")]
        public string? PublishedAt { get; init; }

        [JsonIgnore]
        public string DisplayTitle => Title?.Display ?? "";

        /// <summary>
        /// Cols 4 and Rows 3 give "4 × 3"; a null Grid gives "0 × 0".
        /// </summary>
        [JsonIgnore]
        public string GridLabel => $"{Grid?.Cols ?? 0} × {Grid?.Rows ?? 0}";

        [JsonIgnore]
        public int TileCount => Tiles?.Count ?? 0;

        [JsonIgnore]
        public string TileCountLabel => TileCount == 1 ? "1 tile" : $"{TileCount} tiles";

        [JsonIgnore]
        public bool IsPublished => string.Equals(Status, "published", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Status "Published" with Version 3 gives "Published v3"; any other status, null included,
        /// gives "Draft".
        /// </summary>
        [JsonIgnore]
        public string StatusLabel => IsPublished ? $"Published v{Version}" : "Draft";
    }

    public record ConciergePageContent
    {
        /// <summary>
        /// Has no default, unlike the layout's Title, so it stays null when the JSON lacks "title".
        /// </summary>
        [JsonPropertyName("title")]
        public LocalizedText Title { get; init; }

        [JsonPropertyName("body")]
        public JsonElement? Body { get; init; }
    }
}
