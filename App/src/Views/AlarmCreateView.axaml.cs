/*
 * Avalonia user control whose content comes from its markup file.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class AlarmCreateView : UserControl
{
    public AlarmCreateView()
    {
        // Loads the declared markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
