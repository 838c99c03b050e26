/*
 * Loads the stores the ApiService returns and, once a store is selected, fetches its zones and
 * then its operational modes into observable collections for binding. Setting SelectedStore, from
 * LoadAsync or the UI, runs OnSelectedStoreChanged, which starts the zone-then-mode load without
 * awaiting it. The mode whose Id matches the server's current mode id is applied to CurrentMode,
 * CurrentModeName and ActiveActions; otherwise a "No Mode" state is shown.
 * RequestModeChangeCommand validates a transition, asks the service to change mode, and applies
 * the mode locally only when the result reports success. Each step reports failures through
 * ErrorMessage instead of throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Services;

namespace App.ViewModels;

public partial class StoreModeViewModel : ObservableObject
{
    public ObservableCollection<Store> Stores { get; } = new();
    public ObservableCollection<ZoneInfo> Zones { get; } = new();
    public ObservableCollection<OperationalMode> AvailableModes { get; } = new();
    public ObservableCollection<DeviceAction> ActiveActions { get; } = new();
    
    /// <summary>
    /// The generated setter calls OnSelectedStoreChanged, so every new selection triggers a zone
    /// and mode reload.
    /// </summary>
    [ObservableProperty] private Store? _selectedStore;
    [ObservableProperty] private bool _hasMultipleStores;
    [ObservableProperty] private bool _isStoreSelected;
    [ObservableProperty] private ZoneInfo? _selectedZone;
    [ObservableProperty] private bool _hasZones;
    [ObservableProperty] private OperationalMode? _currentMode;
    [ObservableProperty] private string _currentModeName = "";
    [ObservableProperty] private string _scopeLabel = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isTransitioning;
    [ObservableProperty] private string? _errorMessage;
    
    public async Task LoadAsync()
    {
        // IsLoading covers only the store fetch; the zone and mode load started by the selection
        // keeps running after the finally block clears it.
        IsLoading = true;
        ErrorMessage = null;
        
        try
        {
            // Load stores user has access to
            var stores = await ApiService.Instance.GetStoresAsync();
            
            Stores.Clear();
            foreach (var store in stores)
                Stores.Add(store);
            
            HasMultipleStores = Stores.Count > 1;
            
            // Both branches pick Stores[0]; with an empty list SelectedStore keeps whatever value
            // it had before.
            if (Stores.Count == 1)
            {
                // Auto-select single store
                SelectedStore = Stores[0];
            }
            else if (Stores.Count > 0)
            {
                // Default to first store
                SelectedStore = Stores[0];
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load stores: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    partial void OnSelectedStoreChanged(Store? value)
    {
        IsStoreSelected = value != null;
        // The discarded task catches its own exceptions into ErrorMessage, so none surface from
        // this handler.
        _ = LoadZonesAndModesAsync();
    }
    
    private async Task LoadZonesAndModesAsync()
    {
        if (SelectedStore == null) return;
        
        ErrorMessage = null;
        
        try
        {
            // Load zones for dropdown
            var storeId = SelectedStore.Id;
            // storeId is captured before the await so the reply can be matched against the
            // selection as it stands afterwards.
            var zones = await ApiService.Instance.GetZonesAsync(storeId);
            // A reply for a store that is no longer selected is dropped; the newer pick's load fills the list.
            if (SelectedStore?.Id != storeId) return;
            
            Zones.Clear();
            // HasZones is set from the reply count before the items are added.
            HasZones = zones.Count > 0;
            foreach (var zone in zones)
                Zones.Add(zone);
            
            UpdateScopeLabel();
            // Modes load only after the zone reply is accepted; if the zone call throws, the mode
            // call is skipped.
            await LoadModesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load data: {ex.Message}";
        }
    }
    
    private async Task LoadModesAsync()
    {
        if (SelectedStore == null) return;
        
        ErrorMessage = null;
        
        try
        {
            // Get modes and current mode for this store
            var (currentModeId, modes) = await ApiService.Instance.GetStoreModeForScopeAsync(
                SelectedStore.Id
            );
            
            AvailableModes.Clear();
            foreach (var mode in modes)
                AvailableModes.Add(mode);
            
            // Find and select current mode
            var current = AvailableModes.FirstOrDefault(m => m.Id == currentModeId);
            if (current != null)
            {
                ApplyMode(current);
            }
            else
            {
                ClearMode();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load modes: {ex.Message}";
        }
    }
    
    private void UpdateScopeLabel()
    {
        if (SelectedStore == null)
        {
            ScopeLabel = "";
            return;
        }
        
        // The label shows only the store name; SelectedZone plays no part in it.
        ScopeLabel = SelectedStore.Name;
    }
    
    [RelayCommand]
    private async Task RequestModeChangeAsync(OperationalMode mode)
    {
        // Picking the mode that is already current returns without any service call.
        if (SelectedStore == null || mode.Id == CurrentMode?.Id) return;
        
        ErrorMessage = null;
        
        // Validate the transition first
        try
        {
            var validation = await ApiService.Instance.ValidateModeTransitionAsync(
                SelectedStore.Id, 
                CurrentMode?.Id ?? "", 
                mode.Id
            );
            
            // Only an explicit Valid of false blocks the change; its Reason is shown and
            // ChangeModeAsync is never called.
            if (!validation.Valid)
            {
                ErrorMessage = $"Cannot switch: {validation.Reason}";
                return;
            }
        }
        catch { } // Continue anyway
        
        // Exceptions from validation were swallowed above, so the change still proceeds when the
        // validation call fails.
        IsTransitioning = true;
        
        try
        {
            var result = await ApiService.Instance.ChangeModeAsync(
                SelectedStore.Id, 
                mode.Id
            );
            
            if (result.Success)
            {
                // The requested mode object is applied directly rather than re-read from the
                // server.
                ApplyMode(mode);
            }
            else
            {
                ErrorMessage = $"Mode change failed: {result.Reason}";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Mode change failed: {ex.Message}";
        }
        finally
        {
            IsTransitioning = false;
        }
    }
    
    private void ApplyMode(OperationalMode mode)
    {
        CurrentMode = mode;
        CurrentModeName = mode.Name;
        
        ActiveActions.Clear();
        // A mode with null Actions leaves ActiveActions empty.
        if (mode.Actions != null)
        {
            foreach (var action in mode.Actions)
                ActiveActions.Add(action);
        }
    }
    
    private void ClearMode()
    {
        CurrentMode = null;
        // The display text reads "No Mode" while CurrentMode is null, which makes a later request
        // send "" as its source id.
        CurrentModeName = "No Mode";
        ActiveActions.Clear();
    }
}
