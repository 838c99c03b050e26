/*
 * Avalonia user control whose constructor builds its layout from the matching XAML.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class StoreEditView : UserControl
{
    public StoreEditView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
