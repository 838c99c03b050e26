/*
 * Reports NFC as unsupported and disabled. Scans complete with null, writes and clears complete
 * with false, and stopping a scan does nothing.
 */
namespace App.Services.DeviceServices;

/// <summary>
/// No-op NFC service for platforms without NFC hardware.
/// </summary>
public sealed class NullNfcService : INfcService
{
    public bool IsSupported => false;
    public bool IsEnabled => false;
    /// <summary>
    /// The interface requires this event, but nothing here raises it, so subscribers never receive
    /// a tag.
    /// </summary>
    public event EventHandler<NfcTag>? TagDiscovered;

    public Task<NfcTag?> ScanAsync(CancellationToken ct = default) => Task.FromResult<NfcTag?>(null);
    public Task<bool> WriteTextAsync(string text, CancellationToken ct = default) => Task.FromResult(false);
    public Task<bool> WriteUriAsync(string uri, string? protectOrganizationId, CancellationToken ct = default) => Task.FromResult(false);

	public Task<bool> ClearTagAsync(string? organizationId = null, CancellationToken ct = default)
		=> Task.FromResult(false);

    public void StopScan() { }
}
