/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class DeviceProductServiceSection : UserControl
{
    public DeviceProductServiceSection()
    {
        // Builds the XAML-defined children; without it the control stays empty.
        InitializeComponent();
    }
}
