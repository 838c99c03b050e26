/*
 * Code-behind whose constructor only loads the view's XAML through InitializeComponent.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class PersonsView : UserControl
{
    public PersonsView()
    {
        InitializeComponent();
    }
}
