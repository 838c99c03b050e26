using Avalonia.Controls;

namespace App.Views;

public partial class ProductManagerView : UserControl
{
    public ProductManagerView()
    {
        // Loads the markup layout; named controls stay null until this runs.
        this.InitializeComponent();
    }
}
