/*
 * Holds one UI design entry read from JSON and derives a label that flags designs whose available
 * flag is false.
 */
using System.Text.Json.Serialization;

namespace App.Models;

public record ConciergeUiDesign
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string Description { get; init; }

    [JsonPropertyName("accent")]
    public string Accent { get; init; }

    [JsonPropertyName("available")]
    public bool Available { get; init; }

    /// <summary>
    /// Left out of serialization; for example Name "Dark" with Available false displays as "Dark
    /// (not seeded)".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Available ? Name : $"{Name} (not seeded)";
}
