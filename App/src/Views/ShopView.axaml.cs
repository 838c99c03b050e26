/*
 * Avalonia user control whose constructor builds its layout from paired XAML markup.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class ShopView : UserControl
{
    public ShopView()
    {
        // Loads the XAML layout, so it must run before the controls are used.
        InitializeComponent();
    }
}
