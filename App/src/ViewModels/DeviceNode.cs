/*
 * Wraps one device record as a node in a bindable tree, holding its child nodes, a depth fixed at
 * construction, and an expanded state, and passes the record's fields through as read-only
 * properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class DeviceNode : ObservableObject
{
    public DeviceNode(Models.DeviceRecord device, int depth = 0)
    {
        Device = device;
        Depth = depth;
    }

    public Models.DeviceRecord Device { get; }
    public ObservableCollection<DeviceNode> Children { get; } = new();
    /// <summary>
    /// Both counts are read from Children on each access and raise no change notification when
    /// children are added later.
    /// </summary>
    public bool HasChildren => Children.Count > 0;
    public int ChildCount => Children.Count;
    public int Depth { get; }

    // Expose device properties for XAML binding convenience
    public string Id => Device.Id;
    public string DeviceName => Device.DeviceName;
    public string DeviceType => Device.DeviceType;
    public string DisplayDeviceType => Device.DisplayDeviceType;
    public string Product => Device.Product;
    public string Vendor => Device.Vendor;
    public string Initials => Device.Initials;
    public bool IsDeviceOnline => Device.IsDeviceOnline;
    public bool IsDeviceOffline => Device.IsDeviceOffline;
    public bool IsDeviceError => Device.IsDeviceError;
    public bool IsDeviceMaintenance => Device.IsDeviceMaintenance;
    public bool IsNotConnected => Device.IsNotConnected;
    public string DisplayStatus => Device.DisplayStatus;
    public bool HasLinks => Device.HasLinks;
    public int LinkCount => Device.LinkCount;

    /// <summary>
    /// Nodes start expanded; the toolkit generates an IsExpanded property from this field that
    /// raises change notifications.
    /// </summary>
    [ObservableProperty] bool _isExpanded = true;

    /// <summary>
    /// Generates ToggleExpandCommand, which flips IsExpanded.
    /// </summary>
    [RelayCommand]
    void ToggleExpand() => IsExpanded = !IsExpanded;
}
