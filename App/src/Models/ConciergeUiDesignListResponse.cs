/*
 * Maps a JSON reply holding status and message strings and a designs array of ConciergeUiDesign
 * entries; Designs stays null when the array is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models;

public record ConciergeUiDesignListResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }

    [JsonPropertyName("designs")]
    public List<ConciergeUiDesign> Designs { get; init; }
}
