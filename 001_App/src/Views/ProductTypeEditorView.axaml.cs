using Avalonia.Controls;
using Avalonia.Interactivity;

namespace App.Views
{
    public partial class ProductTypeEditorView : UserControl
    {
        public ProductTypeEditorView()
        {
            // Loads the paired AXAML layout; without it the view stays empty.
            InitializeComponent();
        }
    }
}
