/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace App.Views;

public partial class DeviceSignageContentSection : UserControl
{
    public DeviceSignageContentSection()
    {
        // Builds the child controls from the paired markup file.
        InitializeComponent();
    }
}
