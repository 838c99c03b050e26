using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>How loud a pushed notification is, read from its severity text.</summary>
public enum NotificationSeverity
{
    Info,
    Warning,
    Error,
    Critical,
    Alarm,
}

/// <summary>What opening a notification's target led to.</summary>
public enum NotificationOpenOutcome
{
    NotRoutable,
    Held,
    PageOpened,
    RecordOpened,
    RecordMissing,
}

/// <summary>
/// One message from the notification hub. Request and Response carry the bodies of the call
/// that caused it, so pages can patch their rows without a reload.
/// </summary>
public class NotificationPayload
{
    [JsonPropertyName("tenantId")]
    public string? TenantId { get; init; }

    [JsonPropertyName("method")]
    public string? Method { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }

    [JsonPropertyName("severity")]
    public string? Severity { get; init; }

    [JsonPropertyName("silent")]
    public bool Silent { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("action")]
    public string? Action { get; init; }

    [JsonPropertyName("userId")]
    public string? UserId { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("entityId")]
    public string? EntityId { get; init; }

    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; init; }

    [JsonPropertyName("request")]
    public JsonElement? Request { get; init; }

    [JsonPropertyName("response")]
    public JsonElement? Response { get; init; }

    /// <summary>Set by the client when the message arrives.</summary>
    [JsonPropertyName("receivedAt")]
    public DateTimeOffset ReceivedAt { get; set; }

    /// <summary>Unknown or missing severity text reads as Info.</summary>
    [JsonIgnore]
    public NotificationSeverity SeverityLevel =>
        Enum.TryParse<NotificationSeverity>(Severity?.Trim(), ignoreCase: true, out var level)
        && Enum.IsDefined(level)
            ? level
            : NotificationSeverity.Info;

    public override string ToString() =>
        $"{ReceivedAt:HH:mm:ss} {Category}/{Action} [{Severity}] {Title}: {Message}";
}
