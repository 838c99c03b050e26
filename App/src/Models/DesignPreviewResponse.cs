/*
 * Maps a JSON design preview with snake_case keys into a record: status, seed color, a
 * string-to-string palette and CSS text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models;

public record DesignPreviewResponse {
    [JsonPropertyName("status")]
    public string Status { get; init; }
    [JsonPropertyName("seed_color")]
    public string SeedColor { get; init; }
    /// <summary>
    /// If the JSON has no "palette" key, this stays null rather than empty.
    /// </summary>
    [JsonPropertyName("palette")]
    public Dictionary<string, string> Palette { get; init; }
    [JsonPropertyName("css")]
    public string Css { get; init; }
}
