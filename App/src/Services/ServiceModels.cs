namespace App.Services;

/// <summary>Which way a wearable log entry went.</summary>
public enum WearableDirection
{
    System,
    Sent,
    Received,
    Error,
}

/// <summary>Where a work-status change came from.</summary>
public enum WorkStatusOrigin
{
    Wearable,
    NativeApp,
    Server,
}

/// <summary>A raw GET as the diagnostics pages show it.</summary>
public sealed record RawApiResponse
{
    public string BaseUrl { get; init; } = "";
    public string EndpointPath { get; init; } = "";
    public int HttpStatusCode { get; init; }
    public string? CorrelationId { get; init; }
    public string? RequestId { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public string RawJson { get; init; } = "";
}
