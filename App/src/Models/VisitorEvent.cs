/*
 * A mutable visitor event whose properties map to snake_case JSON keys; a missing key leaves an
 * empty string.
 */
using System.Text.Json.Serialization;

namespace App.Models;

public class VisitorEvent
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";
}
