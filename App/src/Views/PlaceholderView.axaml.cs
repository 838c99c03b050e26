/*
 * Avalonia user control whose constructor loads the layout declared in its paired markup file.
 */
using Avalonia.Controls;
namespace App.Views;
public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
