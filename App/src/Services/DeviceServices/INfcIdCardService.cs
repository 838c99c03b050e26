namespace App.Services.DeviceServices;

/// <summary>
/// Reads an eMRTD (passport / ID card) chip over NFC. The MRZ key unlocks the chip; without one
/// only the card's presence can be checked.
/// </summary>
public interface INfcIdCardService
{
    bool IsSupported { get; }

    Task<NfcReadOutcome> ReadIdCardAsync(MrzKeyInfo? mrzKey, bool readPhoto = true, CancellationToken ct = default);

    void StopReading();

    /// <summary>A one-line description of the reader for the hardware test page.</summary>
    string GetDiagnosticInfo();
}
