/*
 * Avalonia user control that loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;

namespace App.Views;

public partial class PageEditorView : UserControl
{
    /// <summary>
    /// InitializeComponent must run before any named child control is used.
    /// </summary>
    public PageEditorView() { InitializeComponent(); }
}
