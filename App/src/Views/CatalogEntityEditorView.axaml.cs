/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class CatalogEntityEditorView : UserControl
{
    public CatalogEntityEditorView()
    {
        // Builds the controls declared in the markup before anything uses them.
        InitializeComponent();
    }
}
