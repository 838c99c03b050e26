/*
 * Backs a form for creating an alarm. LoadAsync fetches stores, a per-store zone map and the full
 * device list. Choosing a store rebuilds Zones and clears the chosen zone and device. Choosing a
 * zone clears the chosen device. Both choices refilter Devices from the cached list, so LoadAsync
 * must finish first or the pickers stay empty. SaveAsync checks the required fields, posts a new
 * Alarm and navigates back, setting Created only when the API call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class AlarmCreateViewModel : ObservableObject, IRoutable
{
    public RouteInfo Route { get; } = new(
        routeKey: "alarmCreate",
        parentRouteKey: "alarms",
        pageType: PageType.EntityDetail,
        headerMode: HeaderMode.InApp,
        title: "Create Alarm");

    // Form
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isLoadingContext;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _errorCode = "";
    [ObservableProperty] private string _priority = "Medium";

    [ObservableProperty] private Store? _selectedStore;
    [ObservableProperty] private ZoneInfo? _selectedZone;
    [ObservableProperty] private DeviceRecord? _selectedDevice;

    public string SaveButtonText => IsSaving ? "Saving…" : "Create";
    public bool Created { get; private set; }

    public ObservableCollection<Store> Stores { get; } = new();
    public ObservableCollection<ZoneInfo> Zones { get; } = new();
    public ObservableCollection<DeviceRecord> Devices { get; } = new();

    /// <summary>
    /// Zones cached per store id by LoadAsync and read on each store selection, so changing stores
    /// makes no further API calls.
    /// </summary>
    private readonly Dictionary<string, List<ZoneInfo>> _zonesByStore = new();
    private List<DeviceRecord> _allDevices = new();

    partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(SaveButtonText));

    public async Task LoadAsync()
    {
        IsLoadingContext = true;
        try
        {
            var stores = await ApiService.Instance.GetStoresAsync();
            Stores.Clear();
            foreach (var s in stores.OrderBy(s => s.Name))
                Stores.Add(s);

            _zonesByStore.Clear();
            var zonesByStore = await ApiService.Instance.GetZonesByStoreAsync();
            foreach (var (storeId, zones) in zonesByStore)
                _zonesByStore[storeId] = zones;

            // A device fetch failure is caught here on its own, so stores and zones still load and
            // the device list is simply empty.
            try { _allDevices = await ApiService.Instance.GetDevicesAsync(); }
            catch { _allDevices = new List<DeviceRecord>(); }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load stores/zones: " + ex.Message;
        }
        finally
        {
            IsLoadingContext = false;
        }
    }

    /// <summary>
    /// Clearing SelectedZone, if it was set, also triggers OnSelectedZoneChanged and its filter.
    /// The FilterDevices call below then filters again by the new store alone.
    /// </summary>
    partial void OnSelectedStoreChanged(Store? value)
    {
        Zones.Clear();
        SelectedZone = null;
        SelectedDevice = null;
        FilterDevices();

        // A store with a null Id, or with no entry in the cache, leaves Zones empty.
        if (value?.Id != null && _zonesByStore.TryGetValue(value.Id, out var sz))
        {
            foreach (var z in sz.OrderBy(z => z.Name))
                Zones.Add(z);
        }
    }

    partial void OnSelectedZoneChanged(ZoneInfo? value)
    {
        SelectedDevice = null;
        FilterDevices();
    }

    /// <summary>
    /// The filters combine. With no store selected, every device is listed. With store S selected,
    /// only devices whose StoreId is S are listed. With zone Z also selected, a device must match
    /// both S and Z.
    /// </summary>
    private void FilterDevices()
    {
        Devices.Clear();
        var filtered = _allDevices.AsEnumerable();
        if (SelectedStore != null)
            filtered = filtered.Where(d => d.StoreId == SelectedStore.Id);
        if (SelectedZone != null)
            filtered = filtered.Where(d => d.ZoneId == SelectedZone.Id);
        foreach (var d in filtered.OrderBy(d => d.DeviceName))
            Devices.Add(d);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation runs before IsSaving is set, so a missing field only shows a message and
        // leaves the button text unchanged.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = "Alarm name is required.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Message))
        {
            ErrorMessage = "Message is required.";
            return;
        }
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // CreatedAt and Timestamp share one round-trip ISO 8601 UTC value.
            var nowIso = DateTime.UtcNow.ToString("O");
            var alarm = new Alarm(
                Id: $"alarm-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid().ToString("N")[..7]}",
                Name: Name.Trim(),
                Message: Message.Trim(),
                Priority: Priority,
                Status: "Active",
                CreatedAt: nowIso,
                ErrorCode: string.IsNullOrWhiteSpace(ErrorCode) ? "" : ErrorCode.Trim(),
                StoreId: SelectedStore?.Id,
                ZoneId: SelectedZone?.Id,
                DeviceId: SelectedDevice?.Id,
                Timestamp: nowIso);
            await ApiService.Instance.CreateAlarmAsync(alarm);
            // Reached only when CreateAlarmAsync returned without throwing. A failure leaves
            // Created false and keeps the form open with the error.
            Created = true;
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to create alarm: " + ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigationService.Instance.GoBack();
}
