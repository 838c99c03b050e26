/*
 * Declares a user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    public DataManagerView()
    {
        InitializeComponent();
    }
}
