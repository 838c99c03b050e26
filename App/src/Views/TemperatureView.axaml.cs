using Avalonia.Controls;

namespace App.Views;

public partial class TemperatureView : UserControl
{
    public TemperatureView()
    {
        // Loads the paired AXAML markup; named controls exist only after this call.
        InitializeComponent();
    }
}
