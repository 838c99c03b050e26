/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class PolicyEditorView : UserControl
{
    public PolicyEditorView()
    {
        InitializeComponent();
    }
}
