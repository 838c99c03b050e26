using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// Reply to applying a design. The JSON keys are snake_case, so each property names its key
/// explicitly.
/// </summary>
public record ApplyDesignResponse {
    [JsonPropertyName("status")]
    public string Status { get; init; }
    [JsonPropertyName("message")]
    public string Message { get; init; }
    /// <summary>
    /// Stays null when the reply carries no "applied" object.
    /// </summary>
    [JsonPropertyName("applied")]
    public AppliedDesign Applied { get; init; }
}

public record AppliedDesign {
    [JsonPropertyName("logo_id")]
    public string LogoId { get; init; }
    [JsonPropertyName("seed_color")]
    public string SeedColor { get; init; }
}
