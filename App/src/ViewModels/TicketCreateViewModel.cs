/*
 * Backs a ticket-creation form with dropdowns that narrow each other: choosing a store clears the
 * zone and device, reloads zones, and re-filters the devices. LoadDropdownsAsync fills the stores
 * and the full device list once. FilterDevices rebuilds the Devices collection from that list
 * after each store or zone change. SaveAsync validates the title, builds a TicketItem from the
 * form and the current user, sends it through ApiService, and navigates back only on success,
 * setting Created.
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

public partial class TicketCreateViewModel : ObservableObject, IRoutable
{
    public RouteInfo Route { get; } = new(
        routeKey: "ticketCreate",
        parentRouteKey: "tickets",
        pageType: PageType.EntityDetail,
        headerMode: HeaderMode.InApp,
        title: "Create Ticket");

    // Form fields
    [ObservableProperty] private string _ticketTitle = "";
    [ObservableProperty] private string _ticketDescription = "";
    [ObservableProperty] private string _product = "";
    [ObservableProperty] private string _serialNumber = "";
    [ObservableProperty] private string _mood = "";
    [ObservableProperty] private string _tags = "";
    [ObservableProperty] private string _priority = "Medium";
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private bool _isSaving;

    [ObservableProperty] private bool _isLoadingDropdowns;
    [ObservableProperty] private Store _selectedStore;
    [ObservableProperty] private ZoneInfo _selectedZone;
    [ObservableProperty] private DeviceRecord _selectedDevice;

    public ObservableCollection<Store> Stores { get; } = new();
    public ObservableCollection<ZoneInfo> Zones { get; } = new();
    public ObservableCollection<DeviceRecord> Devices { get; } = new();
    public string SaveButtonText => IsSaving ? "Saving…" : "Create";

    /// <summary>
    /// Unfiltered device cache; Devices only ever holds the subset that matches the current store
    /// and zone.
    /// </summary>
    private List<DeviceRecord> _allDevices = [];

    /// <summary>
    /// Filters by store and then by zone, each only when one is selected; with neither selected,
    /// every cached device is shown.
    /// </summary>
    private void FilterDevices()
    {
        Devices.Clear();
        var filtered = _allDevices.AsEnumerable();
        if (SelectedStore != null)
            filtered = filtered.Where(d => string.Equals(d.StoreId, SelectedStore.Id, StringComparison.OrdinalIgnoreCase));
        if (SelectedZone != null)
            filtered = filtered.Where(d => string.Equals(d.ZoneId, SelectedZone.Id, StringComparison.OrdinalIgnoreCase));
        foreach (var d in filtered) Devices.Add(d);
    }

    /// <summary>
    /// SaveButtonText is computed, so its change has to be raised by hand whenever IsSaving
    /// changes.
    /// </summary>
    partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(SaveButtonText));

    partial void OnSelectedStoreChanged(Store value)
    {
        // The zone and device are reset because they may belong to the previous store.
        Zones.Clear();
        SelectedZone = null;
        SelectedDevice = null;
        FilterDevices();
        // The load is not awaited; LoadZonesAsync catches its own errors, so nothing escapes the
        // unobserved task.
        if (value != null)
            _ = LoadZonesAsync(value.Id);
    }

    partial void OnSelectedZoneChanged(ZoneInfo value)
    {
        SelectedDevice = null;
        FilterDevices();
    }

    /// <summary>
    /// Only set after the API call succeeds.
    /// </summary>
    public bool Created { get; private set; }

    public async Task LoadDropdownsAsync()
    {
        IsLoadingDropdowns = true;
        try
        {
            var stores = await ApiService.Instance.GetStoresAsync();
            Stores.Clear();
            foreach (var s in stores) Stores.Add(s);

            // Devices are fetched after stores, so a failure while loading stores leaves the
            // device list unloaded.
            _allDevices = await ApiService.Instance.GetDevicesAsync();
            FilterDevices();
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the dropdowns keep whatever had already loaded.
            Console.WriteLine($"[TicketCreateVM] Failed to load dropdowns: {ex.Message}");
        }
        finally
        {
            IsLoadingDropdowns = false;
        }
    }

    private async Task LoadZonesAsync(string storeId)
    {
        try
        {
            var zones = await ApiService.Instance.GetZonesAsync(storeId);
            // A reply for a store that is no longer selected is dropped; the newer pick's reload fills the list.
            if (SelectedStore?.Id != storeId)
                return;
            Zones.Clear();
            foreach (var z in zones) Zones.Add(z);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TicketCreateVM] Failed to load zones: {ex.Message}");
        }
        // Also runs after a failed zone load, but an early return for a stale store skips it.
        FilterDevices();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A title that is empty or only whitespace stops the save before any API call.
        if (string.IsNullOrWhiteSpace(TicketTitle))
        {
            ErrorMessage = "Title is required.";
            return;
        }

        IsSaving = true;
        ErrorMessage = null;
        try
        {
            var user = AuthService.Instance.CurrentUser;
            // Optional text fields are trimmed, or sent as null when blank, while OrganizationId
            // and StoreId fall back to "" when they are missing.
            var ticket = new TicketItem(
                Id: null,
                Title: TicketTitle.Trim(),
                Description: string.IsNullOrWhiteSpace(TicketDescription) ? null : TicketDescription.Trim(),
                State: "New",
                OrganizationId: user?.OrganizationId ?? "",
                StoreId: SelectedStore?.Id ?? "",
                ZoneId: SelectedZone?.Id,
                DeviceId: SelectedDevice?.Id,
                CustomerName: user?.DisplayName,
                CustomerMail: user?.Email,
                CustomerCompany: null,
                Product: string.IsNullOrWhiteSpace(Product) ? null : Product.Trim(),
                SerialNumber: string.IsNullOrWhiteSpace(SerialNumber) ? null : SerialNumber.Trim(),
                AssignedTo: user?.Email,
                Tags: string.IsNullOrWhiteSpace(Tags) ? null : Tags.Trim(),
                Mood: string.IsNullOrWhiteSpace(Mood) ? null : Mood.Trim(),
                Priority: string.IsNullOrWhiteSpace(Priority) ? null : Priority.Trim(),
                CreatedDate: null, ChangedDate: null, ResolvedDate: null, ClosedDate: null);

            await ApiService.Instance.CreateTicketAsync(ticket);
            Created = true;
            // Navigation happens only after a successful create; on failure the form stays open
            // and shows ErrorMessage.
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to create ticket: {ex.Message}";
        }
        finally
        {
            // Always reset, which also switches the button text back to "Create".
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        NavigationService.Instance.GoBack();
    }
}
