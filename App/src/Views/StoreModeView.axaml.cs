/*
 * Code-behind for an Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using App.ViewModels;

namespace App.Views;

public partial class StoreModeView : UserControl
{
    public StoreModeView()
    {
        // Loads the markup; controls declared there exist only after this call.
        InitializeComponent();
    }
}
