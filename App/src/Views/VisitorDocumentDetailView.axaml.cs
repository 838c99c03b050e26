/*
 * Avalonia user control whose constructor just loads the layout defined in its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class VisitorDocumentDetailView : UserControl
{
    public VisitorDocumentDetailView()
    {
        InitializeComponent();
    }
}
