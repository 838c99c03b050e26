using Avalonia.Controls;

namespace App.Views;

/// <summary>
/// Code-behind for <see cref="DeviceModelEditorView"/>.
/// </summary>
public partial class DeviceModelEditorView : UserControl
{
    public DeviceModelEditorView()
    {
        // Loads the paired .axaml layout; named controls exist only after this call.
        this.InitializeComponent();
    }
}
