using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Represents a zone node in the device tree hierarchy
/// </summary>
public partial class DeviceTreeZoneNode : ObservableObject
{
    public string ZoneId { get; }
    public string ZoneName { get; }
    
    /// <summary>
    /// New zones start expanded.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;
    
    /// <summary>
    /// Set by the caller; changes to RootDevices do not update it.
    /// </summary>
    [ObservableProperty]
    private int _deviceCount;
    
    /// <summary>
    /// Root-level device nodes in this zone (devices without a parent)
    /// </summary>
    public ObservableCollection<DeviceNode> RootDevices { get; } = new();
    
    public DeviceTreeZoneNode(string zoneId, string zoneName)
    {
        ZoneId = zoneId;
        ZoneName = zoneName;
    }
    
    [RelayCommand]
    private void ToggleExpand()
    {
        // Goes through the generated IsExpanded setter, so bound views receive PropertyChanged.
        IsExpanded = !IsExpanded;
    }
}
