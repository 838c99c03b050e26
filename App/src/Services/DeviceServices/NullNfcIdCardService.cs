namespace App.Services.DeviceServices;

/// <summary>
/// No-op NFC ID card service for platforms without NFC ID card support.
/// </summary>
public sealed class NullNfcIdCardService : INfcIdCardService
{
    public bool IsSupported => false;

    /// <summary>
    /// Reports failure with code nfc_not_supported instead of throwing, so callers take their
    /// normal failure path.
    /// </summary>
    public Task<NfcReadOutcome> ReadIdCardAsync(MrzKeyInfo mrzKey, bool readPhoto = true, CancellationToken ct = default)
        => Task.FromResult(NfcReadOutcome.Fail(
            "nfc_not_supported",
            "NFC ID card reading is not available on this platform.",
            "init"));

    public void StopReading() { }

    public string GetDiagnosticInfo() => "Platform: not supported (Null implementation)";
}
