/*
 * Avalonia user control whose constructor builds its XAML-declared content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class PageEditorView : UserControl
{
    public PageEditorView()
    {
        // Loads the paired XAML; named child controls exist only after this.
        InitializeComponent();
    }
}
