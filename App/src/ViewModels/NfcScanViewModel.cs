/*
 * Runs an NFC tag scan behind a modal overlay and turns the result into either navigation to the
 * matched device's detail view or a title and message explaining the failure. ScanAsync opens the
 * overlay, calls the shared scan service with a 30-second cancellation token, and turns any thrown
 * exception into an Error outcome. It then applies the outcome on the UI thread. Close cancels
 * that token if it still exists, stops the NFC reader, and hides the overlay. OpenDeviceAsync
 * checks IsOpen after loading, so a Close during loading stops the navigation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Services;
using App.Services.DeviceServices;

namespace App.ViewModels
{
    /// <summary>
    /// Modal overlay driving a scan of a device's NFC tag so its device page/dashboard can be opened.
    /// One flow with a few outcomes: found → open the matching device; otherwise show a clear reason
    /// (no tag, unrecognised tag, tag not registered, no access, …) with Try again / Close.
    /// </summary>
    public partial class NfcScanViewModel : ObservableObject
    {
        /// <summary>
        /// Set true only at the start of ScanAsync and false only in Close, so every outcome except
        /// Cancelled and Found leaves the overlay showing its message.
        /// </summary>
        [ObservableProperty] private bool _isOpen;

        /// <summary>True while the scan is waiting for a tag or resolving one — drives the spinner.</summary>
        [ObservableProperty] private bool _isBusy;

        /// <summary>
        /// Reset to this text by every scan, so a previous failure title never lingers while a new
        /// scan waits.
        /// </summary>
        [ObservableProperty] private string _title = "Scan NFC tag";
        [ObservableProperty] private string _statusMessage = "";

        /// <summary>
        /// Exists only while the scan service call is in flight; Close cancels it if present, and
        /// the finally block in ScanAsync disposes and clears it.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// A computed property with no backing field, so the two change hooks below raise its
        /// notification whenever IsOpen or IsBusy changes.
        /// </summary>
        public bool CanRetry => IsOpen && !IsBusy;

        partial void OnIsOpenChanged(bool value) => OnPropertyChanged(nameof(CanRetry));

        partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanRetry));

        [RelayCommand]
        private async Task ScanAsync()
        {
            // Ignores a second invocation while a scan or a device hand-off is still running.
            if (IsBusy) return;
            IsOpen = true;
            IsBusy = true;
            Title = "Scan NFC tag";
            StatusMessage = "Hold your device near the tag…";

            NfcScanOutcome outcome;
            // The token cancels itself after 30 seconds, and Close can cancel it sooner.
            _cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var token = _cts.Token;
            try
            {
                outcome = await NfcDeviceScanService.Instance.ScanAndResolveAsync(token);
            }
            catch (Exception ex)
            {
                // Turns a thrown exception into an ordinary outcome, so the Error branch below
                // shows the message instead of the command faulting.
                outcome = new NfcScanOutcome(NfcScanStatus.Error, null, null, null, ex.Message, null);
            }
            finally
            {
                // Runs after success, failure or cancellation, so once the service returns, Close
                // has no token left to cancel.
                _cts?.Dispose();
                _cts = null;
            }

            // All later property changes drive bindings, so they are made on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                switch (outcome.Status)
                {
                    case NfcScanStatus.Found:
                        Title = "Device found";
                        StatusMessage = $"Opening {outcome.Device.DeviceName ?? "device"}…";
                        // Stay busy until the dashboard has actually opened, so the spinner keeps
                        // spinning across the hand-off (and can't be re-triggered mid-switch).
                        try { await OpenDeviceAsync(outcome.Device); } finally { IsBusy = false; }
                        // Runs after navigation finishes or fails, because the finally only clears
                        // IsBusy and does not stop the exception; Close also stops the reader and
                        // hides the overlay.
                        Close();
                        break;

                    default:
                        // Clearing busy first makes CanRetry true, so every failure branch below
                        // can offer Try again.
                        IsBusy = false;
                        switch (outcome.Status)
                        {
                            case NfcScanStatus.Cancelled:
                                // A cancelled scan shows no message and just closes.
                                Close();
                                break;
                            case NfcScanStatus.NotSupported:
                                Title = "NFC unavailable";
                                StatusMessage = "NFC is not available on this device.";
                                break;
                            case NfcScanStatus.Disabled:
                                Title = "NFC is off";
                                StatusMessage = "NFC is turned off — enable it in your device settings, then try again.";
                                break;
                            case NfcScanStatus.NoTag:
                                Title = "No tag detected";
                                StatusMessage = "No tag was read. Tap Try again and hold the tag steady against the device.";
                                break;
                            case NfcScanStatus.Unrecognized:
                                Title = "Unrecognized tag";
                                StatusMessage = "This tag isn't a recognized device tag.";
                                break;
                            case NfcScanStatus.AccessDenied:
                                Title = "No access";
                                StatusMessage = "This device isn't in your organization, so it can't be opened here.";
                                break;
                            case NfcScanStatus.TagNotManaged:
                                // Not on your device list because the tag is blank, set up but unregistered,
                                // or private-owned — say which plainly.
                                Title = TagStateTitle(outcome.Tag);
                                // Uses the same null-tolerant mapping as the title, so the title
                                // and message always describe the same state.
                                StatusMessage = TagStateMessage(outcome.Tag);
                                break;
                            case NfcScanStatus.TagBlocked:
                                Title = "Tag is blocked";
                                StatusMessage = "This tag used up its setup attempts and can no longer be linked. " +
                                                "Replace it with a new tag, or ask an administrator to look into it.";
                                break;
                            case NfcScanStatus.Error:
                            default:
                                Title = "Couldn't read the tag";
                                // A blank or whitespace-only detail falls back to the generic
                                // wording rather than ending with "Something went wrong: ".
                                StatusMessage = string.IsNullOrWhiteSpace(outcome.ErrorDetail)
                                    ? "Something went wrong reading the tag. Please try again."
                                    : "Something went wrong: " + outcome.ErrorDetail;
                                break;
                        }
                        break;
                }
            });
        }

        // Friendly wording for what state a recognized-but-unmanaged tag is actually in,
        // per its TagState ("Blank" / "Paired" / "Linked").
        private static string TagStateTitle(VirtualDeviceResolution tag) => tag?.TagState switch
        {
            "Paired" => "Product not registered",
            "Linked" => "Privately owned product",
            _ => "Blank tag",
        };

        /// <summary>
        /// A null tag or any unlisted state goes to the default arm; for example a TagState of
        /// "Unknown" gives the blank-tag wording.
        /// </summary>
        private static string TagStateMessage(VirtualDeviceResolution tag) => tag?.TagState switch
        {
            "Paired" => "This tag is set up as a product but hasn't been registered to an organization yet, so there's no device to open. Register it from the passport link on the tag.",
            "Linked" => "This tag belongs to a private owner, not to an organization, so there's no device to open here.",
            _ => "This tag is blank — no product has been paired to it yet. Pair it from Product Manager › Tags.",
        };

        [RelayCommand]
        private void Close()
        {
            // Cancel is wrapped so that an exception there cannot stop the reader from being
            // stopped and the overlay from closing.
            try { _cts?.Cancel(); } catch { }
            // Called even when no scan is running, for example when closing a failure message.
            DeviceServiceLocator.Nfc.StopScan();
            IsBusy = false;
            IsOpen = false;
        }

        /// <summary>
        /// Loads just enough context to open the device's dashboard — its organization (store) and zone —
        /// then hands off to <see cref="App.ViewModels.DeviceDetailViewModel"/>, which drives the actual
        /// dashboard view.
        /// </summary>
        private async Task OpenDeviceAsync(DeviceRecord device)
        {
            // These empty defaults let the detail view still open when some or all of the context
            // calls below fail.
            var stores = new System.Collections.Generic.List<Models.Store>();
            var zonesByStore = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Models.ZoneInfo>>();
            var allDevices = new System.Collections.Generic.List<Models.DeviceRecord>();

            try
            {
                // Stores and devices load concurrently; zones load only after both have finished.
                var storesTask = ApiService.Instance.GetStoresAsync();
                var devicesTask = ApiService.Instance.GetDevicesAsync();
                await Task.WhenAll(storesTask, devicesTask);
                stores = await storesTask;
                allDevices = await devicesTask;
                zonesByStore = await ApiService.Instance.GetZonesByStoreAsync();
            }
            catch (Exception ex)
            {
                // Keeps whatever loaded before the failure; for example, if the zones call throws,
                // the stores and devices already assigned are still used.
                AppLog.Instance.Error("NfcOpen", "Device-detail context load failed; opening with minimal context", ex);
            }

            // Ids are compared ignoring case, and the scanned device is appended if absent, so the
            // detail view always has it in its list.
            if (!allDevices.Any(d => string.Equals(d.Id, device.Id, StringComparison.OrdinalIgnoreCase)))
                allDevices.Add(device);

            // Close sets IsOpen to false, so closing during the loads skips navigation;
            // ScanAsync's finally and its Close call still run afterwards.
            if (!IsOpen) return;   // user cancelled while loading

            var detailVm = new DeviceDetailViewModel(device, stores, zonesByStore, allDevices);
            NavigationService.Instance.NavigateTo(detailVm, "");
        }
    }
}
