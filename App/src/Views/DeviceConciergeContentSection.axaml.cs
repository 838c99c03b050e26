/*
 * Avalonia user control code-behind whose constructor just loads the control's XAML-defined
 * layout.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class DeviceConciergeContentSection : UserControl
{
    public DeviceConciergeContentSection()
    {
        // Builds the XAML-declared child controls, which must exist before anything uses them.
        InitializeComponent();
    }
}
