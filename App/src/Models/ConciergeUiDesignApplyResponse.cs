/*
 * Maps a JSON reply's status, message and applied fields onto read-only string properties.
 */
using System.Text.Json.Serialization;

namespace App.Models;

public record ConciergeUiDesignApplyResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }

    [JsonPropertyName("applied")]
    public string Applied { get; init; }
}
