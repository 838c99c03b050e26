using App.Converters;
using App.ViewModels;
using Avalonia.Controls;

namespace App.Views;

/// <summary>
/// Logo, colour scheme, and swatch preview for the active device.
/// </summary>
public partial class DeviceDesignControls : UserControl
{
    public DeviceDesignControls()
    {
        // Bindings compile against DeviceDesignViewModel; the DataContext must be that type.
        InitializeComponent();
    }
}
