using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Represents a store node in the device tree hierarchy
/// </summary>
public partial class DeviceTreeStoreNode : ObservableObject
{
    public string StoreId { get; }
    public string StoreName { get; }
    
    /// <summary>
    /// Nodes start expanded.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;
    
    /// <summary>
    /// Not derived from Zones here; whoever fills the tree must set it.
    /// </summary>
    [ObservableProperty]
    private int _deviceCount;
    
    /// <summary>
    /// Child zone nodes in this store
    /// </summary>
    public ObservableCollection<DeviceTreeZoneNode> Zones { get; } = new();
    
    public DeviceTreeStoreNode(string storeId, string storeName)
    {
        StoreId = storeId;
        StoreName = storeName;
    }
    
    /// <summary>
    /// Generates ToggleExpandCommand for the view to bind.
    /// </summary>
    [RelayCommand]
    private void ToggleExpand()
    {
        IsExpanded = !IsExpanded;
    }
}
