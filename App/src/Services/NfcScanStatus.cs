namespace App.Services;

/// <summary>What an NFC scan turned into (<see cref="NfcScanOutcome.Status"/>).</summary>
public enum NfcScanStatus
{
    Found,
    NotSupported,
    Disabled,
    Cancelled,
    NoTag,
    Unrecognized,
    AccessDenied,
    TagBlocked,
    TagNotManaged,
    Error
}
