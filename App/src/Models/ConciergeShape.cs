/*
 * JSON-mapped records describing concierge content: text in two keyed variants, a grid size in
 * columns and rows, and a row and column position.
 */
using System.Text.Json.Serialization;

namespace App.Models;

public record LocalizedText
{
    [JsonPropertyName("nb")]
    public string Nb { get; init; } = "";
    [JsonPropertyName("en")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? En { get; init; }

    /// <summary>
    /// Uses Nb unless it is null, empty or whitespace, otherwise En, or an empty string if En is
    /// also null.
    /// </summary>
    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(Nb) ? En ?? "" : Nb;
}

public record ConciergeGrid
{
    [JsonPropertyName("cols")]
    public int Cols { get; init; }
    [JsonPropertyName("rows")]
    public int Rows { get; init; }
}

public record ConciergePosition
{
    [JsonPropertyName("row")]
    public int Row { get; init; }
    [JsonPropertyName("col")]
    public int Col { get; init; }
}
