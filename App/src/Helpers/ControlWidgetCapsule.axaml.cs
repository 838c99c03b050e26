using Avalonia.Controls;

namespace App.Helpers;

/// <summary>
/// A dashboard card; its DataContext is the card's model.
/// </summary>
public partial class ControlWidgetCapsule : UserControl
{
    public ControlWidgetCapsule()
    {
        InitializeComponent();
    }
}
