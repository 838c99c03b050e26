/*
 * Avalonia user control whose content comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class PerimeterProtectionView : UserControl
{
    public PerimeterProtectionView()
    {
        // Controls declared in the markup exist only after this call.
        InitializeComponent();
    }
}
