using Avalonia.Controls;

namespace App.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        // Loads the paired AXAML markup; named controls exist only after this call.
        InitializeComponent();
    }
}
