/*
 * Avalonia user control whose constructor builds its layout from the paired markup file via
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace App.Views;

public partial class ProductLinkEditorView : UserControl
{
    public ProductLinkEditorView()
    {
        InitializeComponent();
    }
}
