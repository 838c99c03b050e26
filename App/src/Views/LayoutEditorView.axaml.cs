/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class LayoutEditorView : UserControl
{
    public LayoutEditorView()
    {
        InitializeComponent();
    }
}
