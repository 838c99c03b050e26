/*
 * Avalonia user control that loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class AlarmDetailView : UserControl
{
    public AlarmDetailView()
    {
        InitializeComponent();
    }
}
