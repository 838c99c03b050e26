/*
 * Avalonia user control whose constructor only loads the layout defined in its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace App.Views;

public partial class FloorplanView : UserControl
{
    public FloorplanView() => InitializeComponent();
}
