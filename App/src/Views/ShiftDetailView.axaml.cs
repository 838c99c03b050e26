/*
 * Code-behind for an Avalonia user control; constructing it builds its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace App.Views
{
    public partial class ShiftDetailView : UserControl
    {
        public ShiftDetailView()
        {
            InitializeComponent();
        }
    }
}
