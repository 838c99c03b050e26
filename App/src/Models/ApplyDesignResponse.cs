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
    public AppliedDesignResponse Applied { get; init; }
}

/// <summary>
/// The design a device runs: what GET branding answers, and the "applied" part of an apply.
/// </summary>
public record AppliedDesignResponse {
    [JsonPropertyName("logo_id")]
    public string LogoId { get; init; }
    [JsonPropertyName("seed_color")]
    public string SeedColor { get; init; }
}
