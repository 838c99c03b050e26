/*
 * Avalonia user control code-behind that only loads its markup layout.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class DeviceMeshEditorView : UserControl
{
    public DeviceMeshEditorView()
    {
        // Builds the control tree from the paired .axaml markup.
        InitializeComponent();
    }
}
