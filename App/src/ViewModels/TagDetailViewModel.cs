/*
 * Backs the detail page for one tag item. The constructor prepares the item's QR and builds a
 * route keyed by the tag's virtual id. Only when the tag can be paired does it start loading
 * catalog device types in the background to fill the dropdown. PairProduct checks the chosen type,
 * sends the pairing request, then updates the shared tag item and re-raises CanPair so bound views
 * refresh. IsPairing and PairError carry the request's progress and failure to the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Navigation;
using App.Services;
using App.Services.DeviceServices;

namespace App.ViewModels;

/// <summary>
/// Detail view for one NFC label tag — its QR code, lifecycle status, and pairing it with a product.
/// </summary>
public partial class TagDetailViewModel : ObservableObject, IRoutable
{
    public RouteInfo Route { get; }
    public TagItemViewModel Tag { get; }
    /// <summary>
    /// Read from the locator on every access; no change notification is raised for it.
    /// </summary>
    public bool IsNfcSupported => DeviceServiceLocator.Nfc.IsSupported;

    // ── Pairing form ───────────────────────────────────────────────────────────────
    public bool CanPair => Tag.CanPair;

    /// <summary>Catalog device types, shown as a dropdown.</summary>
    public ObservableCollection<string> DeviceTypeOptions { get; } = new();
    [ObservableProperty] private string? _selectedDeviceType;
    [ObservableProperty] private string _pairName = "";
    [ObservableProperty] private string _pairSerial = "";
    [ObservableProperty] private bool _isPairing;
    [ObservableProperty] private string? _pairError;

    public TagDetailViewModel(TagItemViewModel tag)
    {
        Tag = tag;
        Tag.EnsureQr();
        Route = new RouteInfo($"tagDetail:{tag.VirtualId}", "productManager",
            PageType.EntityDetail, HeaderMode.InApp, tag.ShortId);
        // Fire-and-forget: LoadDeviceTypesAsync catches its own exceptions, so the discarded task
        // does not fault unobserved.
        if (Tag.CanPair)
            _ = LoadDeviceTypesAsync();
    }

    private async Task LoadDeviceTypesAsync()
    {
        try
        {
            var types = await ApiService.Instance.GetDeviceTypesAsync();
            // Sorted case-insensitively before adding, e.g. "beta", "Alpha" appear as "Alpha",
            // "beta".
            foreach (var type in types.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                DeviceTypeOptions.Add(type);
        }
        catch (Exception ex)
        {
            // The dropdown stays empty — pairing is unavailable until the catalog loads again.
            AppLog.Instance.Error("Tags", "Failed to load device types for pairing", ex);
        }
    }

    /// <summary>Binds the tag to a product (slot type + optional identity).</summary>
    [RelayCommand]
    private async Task PairProduct()
    {
        // Trimmed first so a whitespace-only selection is treated as no selection.
        var deviceType = SelectedDeviceType?.Trim();
        if (string.IsNullOrWhiteSpace(deviceType))
        {
            PairError = "Choose a product from the catalog first.";
            return;
        }

        IsPairing = true;
        PairError = null;
        try
        {
            // Blank serial and name are sent as null; other values are trimmed before sending.
            await ApiService.Instance.PairTagProductAsync(
                Tag.VirtualId,
                deviceType,
                string.IsNullOrWhiteSpace(PairSerial) ? null : PairSerial.Trim(),
                string.IsNullOrWhiteSpace(PairName) ? null : PairName.Trim());

            Tag.MarkPaired(deviceType, PairName, PairSerial);
            // CanPair only forwards to Tag.CanPair, so it must be raised by hand after MarkPaired
            // for bindings to notice.
            OnPropertyChanged(nameof(CanPair));
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Tags", $"Pair-product failed for {Tag.VirtualId}", ex);
            PairError = "Couldn't pair the product. Check the product is in the catalog and that you have access.";
        }
        finally
        {
            // Reset in finally so the form is re-enabled whether pairing succeeded or threw.
            IsPairing = false;
        }
    }
}
