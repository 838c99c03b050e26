using Avalonia.Controls;

namespace App.Views;

public partial class SafesView : UserControl
{
    public SafesView()
    {
        // InitializeComponent loads the markup, so named controls exist only after this call.
        InitializeComponent();
    }
}
