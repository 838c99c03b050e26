namespace App.Services.Embedded;

/// <summary>
/// Where the embedded web view stands, why it cannot be used when it is unavailable, and any message
/// or detail that goes with that state.
/// </summary>
public sealed record EmbeddedHostStatus(
    EmbeddedHostState State,
    EmbeddedUnavailableReason Reason = EmbeddedUnavailableReason.None,
    string? Message = null,
    string? Detail = null);
