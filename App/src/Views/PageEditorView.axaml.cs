/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using App.ViewModels;
using CommunityToolkit.Mvvm.Input;
namespace App.Views
{
    public partial class PageEditorView : UserControl
    {
        public PageEditorView()
        {
            // Loads the markup's controls; named elements are unavailable before this call.
            InitializeComponent();
        }
    }
}
