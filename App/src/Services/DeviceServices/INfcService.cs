namespace App.Services.DeviceServices;

/// <summary>
/// NDEF tag reading and writing. Callers check <see cref="IsSupported"/> and
/// <see cref="IsEnabled"/> before scanning or writing.
/// </summary>
public interface INfcService
{
    bool IsSupported { get; }

    /// <summary>Whether the NFC adapter is switched on.</summary>
    bool IsEnabled { get; }

    /// <summary>Raised for tags discovered outside an explicit scan.</summary>
    event EventHandler<NfcTag>? TagDiscovered;

    /// <summary>Waits for one tag; null when none was read.</summary>
    Task<NfcTag?> ScanAsync(CancellationToken ct = default);

    Task<bool> WriteTextAsync(string text, CancellationToken ct = default);

    /// <summary>
    /// Writes a URI record. A non-null <paramref name="protectOrganizationId"/> also protects the
    /// tag with that organization's password (<see cref="NfcTagProtection"/>).
    /// </summary>
    Task<bool> WriteUriAsync(string uri, string? protectOrganizationId, CancellationToken ct = default);

    /// <summary>Empties the tag, removing the organization's protection when one is given.</summary>
    Task<bool> ClearTagAsync(string? organizationId = null, CancellationToken ct = default);

    void StopScan();
}
