/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace App.Views;

/// <summary>
/// HardwareTestView
/// </summary>
public partial class HardwareTestView : UserControl
{
    public HardwareTestView()
    {
        // Named child controls from the markup exist only after this call.
        InitializeComponent();
    }
}
