/*
 * Avalonia user control whose constructor builds its UI from the companion XAML markup.
 */
namespace App.Views;

public partial class DocumentEditorView : Avalonia.Controls.UserControl
{
    public DocumentEditorView()
    {
        this.InitializeComponent();
    }
}
