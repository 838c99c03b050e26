using App.Helpers;
using App.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.Services
{
    /// <summary>
    /// The single place the app turns a phone held to an NFC tag into a device.
    /// Scanning an open-device tag resolves straight to its device; scanning a
    /// virtual tag resolves to the device it's linked to, when the caller may
    /// see that device.
    ///
    /// <para>This service reports what the tag means, and each caller decides
    /// what a tap is worth to it. A phone that can't read tags answers
    /// <c>Disabled</c>/<c>NotSupported</c> up front.</para>
    /// </summary>
    public sealed class NfcDeviceScanService
    {
        public static NfcDeviceScanService Instance { get; } = new();
        private NfcDeviceScanService() { }

        /// <summary>
        /// Prompts for an NFC tag and resolves it to a device. The returned
        /// outcome always names the status, so callers branch on a switch over
        /// <see cref="NfcScanOutcome.Status"/>.
        /// </summary>
        public async Task<NfcScanOutcome> ScanAndResolveAsync(CancellationToken ct = default)
        {
            // Support is checked before enablement, so an unsupported phone never reports
            // Disabled.
            var nfc = DeviceServices.DeviceServiceLocator.Nfc;
            if (!nfc.IsSupported)
                return new NfcScanOutcome(NfcScanStatus.NotSupported);
            if (!nfc.IsEnabled)
                return new NfcScanOutcome(NfcScanStatus.Disabled);

            DeviceServices.NfcTag? tag;
            try
            {
                tag = await nfc.ScanAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return new NfcScanOutcome(NfcScanStatus.Cancelled);
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("NfcOpen", "NFC scan failed", ex);
                return new NfcScanOutcome(NfcScanStatus.Error, ErrorDetail: ex.Message);
            }

            // A scan that returns instead of throwing once cancellation is requested is still
            // reported as Cancelled, never as NoTag.
            if (ct.IsCancellationRequested)
                return new NfcScanOutcome(NfcScanStatus.Cancelled);
            if (tag is not { } t)
                return new NfcScanOutcome(NfcScanStatus.NoTag);

            // 1. Open tag carrying a device link.
            if (!DppLink.TryExtractDeviceId(t.Message, out var deviceId))
                return new NfcScanOutcome(NfcScanStatus.Unrecognized, RawMessage: t.Message);

            // A null device falls through to tag resolution with the same id, but a failed lookup
            // stops here with Error and never tries the tag path. From here on the token is not
            // passed along, so cancelling no longer changes the outcome.
            try
            {
                var device = await ApiService.Instance.GetDeviceAsync(deviceId);
                if (device != null)
                    return new NfcScanOutcome(NfcScanStatus.Found, Device: device, DeviceId: deviceId, RawMessage: t.Message);
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("NfcOpen", $"Device lookup failed for {deviceId}", ex);
                return new NfcScanOutcome(NfcScanStatus.Error, DeviceId: deviceId, RawMessage: t.Message, ErrorDetail: ex.Message);
            }

            // 2. Not an open tag — maybe a virtual tag. Ask the server.
            return await ResolveAsTagAsync(deviceId, t.Message);
        }

        /// <summary>
        /// Resolves the scanned id as a virtual tag. A tag marked linked but with a blank device id
        /// ends as TagNotManaged, and every outcome keeps the raw message.
        /// </summary>
        private static async Task<NfcScanOutcome> ResolveAsTagAsync(string scannedId, string rawMessage)
        {
            VirtualDeviceResolution? tag;
            try
            {
                tag = await ApiService.Instance.ResolveVirtualDeviceAsync(scannedId);
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("NfcOpen", $"Tag resolution failed for {scannedId}", ex);
                return new NfcScanOutcome(NfcScanStatus.Error, DeviceId: scannedId, RawMessage: rawMessage, ErrorDetail: ex.Message);
            }

            // When the server returns no resolution, the outcome is AccessDenied, not Error; only
            // a thrown call reports Error.
            if (tag == null)
                return new NfcScanOutcome(NfcScanStatus.AccessDenied, DeviceId: scannedId, RawMessage: rawMessage);
            // Blocked is checked before linked, so a blocked tag never opens its device, even when
            // the server also reports a link.
            if (tag.IsBlocked)
                return new NfcScanOutcome(NfcScanStatus.TagBlocked, DeviceId: scannedId, RawMessage: rawMessage, Tag: tag);
            if (tag.IsLinked && !string.IsNullOrWhiteSpace(tag.DeviceId))
            {
                try
                {
                    var device = await ApiService.Instance.GetDeviceAsync(tag.DeviceId);
                    // A linked device the caller can't fetch is reported as AccessDenied. It
                    // carries the linked device's id rather than the scanned one.
                    return device != null
                        ? new NfcScanOutcome(NfcScanStatus.Found, Device: device, DeviceId: tag.DeviceId, RawMessage: rawMessage, Tag: tag)
                        : new NfcScanOutcome(NfcScanStatus.AccessDenied, DeviceId: tag.DeviceId, RawMessage: rawMessage, Tag: tag);
                }
                catch (Exception ex)
                {
                    AppLog.Instance.Error("NfcOpen", $"Device lookup failed for {tag.DeviceId}", ex);
                    return new NfcScanOutcome(NfcScanStatus.Error, DeviceId: tag.DeviceId, RawMessage: rawMessage, ErrorDetail: ex.Message);
                }
            }

            // Valid tag but nothing to go to. The tag is still known.
            return new NfcScanOutcome(NfcScanStatus.TagNotManaged, DeviceId: scannedId, RawMessage: rawMessage, Tag: tag);
        }
    }

    /// <summary>
    /// What an NFC scan turned into. Callers match on <see cref="Status"/>
    /// and read only the members that status promises.
    /// </summary>
    public sealed record NfcScanOutcome(
        NfcScanStatus Status,
        DeviceRecord? Device = null,
        string? DeviceId = null,
        string? RawMessage = null,
        string? ErrorDetail = null,
        VirtualDeviceResolution? Tag = null);
}
