/*
 * Avalonia user control whose constructor builds its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class EmployeeView : UserControl
{
    public EmployeeView()
    {
        InitializeComponent();
    }
}
