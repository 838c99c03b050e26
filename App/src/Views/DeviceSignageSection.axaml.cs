/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class DeviceSignageSection : UserControl
{
    public DeviceSignageSection()
    {
        InitializeComponent();
    }
}
