using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class VisitorDocumentDetailView : UserControl
{
    public VisitorDocumentDetailView()
    {
        // Loads the AXAML layout; named controls stay null until this runs.
        InitializeComponent();
    }
}
