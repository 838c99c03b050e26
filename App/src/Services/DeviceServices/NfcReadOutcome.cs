namespace App.Services.DeviceServices;

/// <summary>
/// Outcome of a single NFC passport/ID read. On success <see cref="Card"/>
/// carries the read document. On failure <see cref="ErrorCode"/> is a stable
/// machine code the JS layer maps to copy; <see cref="ErrorMessage"/> is a
/// developer-facing detail.
/// </summary>
public sealed class NfcReadOutcome
{
    public bool Success { get; init; }

    /// <summary>
    /// Ok sets this; Fail leaves it null, so check Success before reading it.
    /// </summary>
    public IdCardResult? Card { get; init; }

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Ok always sets "complete"; Fail leaves this null unless a phase is passed.
    /// </summary>
    public string? Phase { get; init; }

    public static NfcReadOutcome Ok(IdCardResult card) =>
        new() { Success = true, Card = card, Phase = "complete" };

    /// <summary>
    /// Pass one of the Err constants below as errorCode so the JS side can match it literally.
    /// </summary>
    public static NfcReadOutcome Fail(string errorCode, string errorMessage, string? phase = null) =>
        new()
        {
            Success = false,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
            Phase = phase,
        };

    // Stable machine codes — these strings ride the JS bridge and are
    // compared literally there. Don't rename without updating that map.
    public const string ErrNotSupported = "nfc_not_supported";
    public const string ErrSessionInvalidated = "session_invalidated";
    public const string ErrTagNotDetected = "tag_not_detected";
    public const string ErrTagNotIso7816 = "tag_not_iso7816";
    public const string ErrConnectFailed = "connect_failed";
    public const string ErrMrzMissing = "mrz_missing";
    public const string ErrApduTransportFailed = "apdu_transport_failed";
    public const string ErrMrtdProtocolFailed = "mrtd_protocol_failed";
    public const string ErrTimeout = "timeout";
    public const string ErrCancelled = "cancelled";
    public const string ErrAdapterDisabled = "adapter_disabled";
}
