/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class DeviceConciergeSection : UserControl
{
    public DeviceConciergeSection()
    {
        InitializeComponent();
    }
}
