/*
 * Code-behind for an Avalonia user control whose constructor loads its markup.
 */
using Avalonia.Controls;

namespace App.Views
{
    public partial class UserDetailView : UserControl
    {
        public UserDetailView()
        {
            // Builds the controls declared in the paired AXAML file.
            InitializeComponent();
        }
    }
}
