using Avalonia.Controls;

namespace App.Views
{
    public partial class UserProfileFormView : UserControl
    {
        
        public UserProfileFormView()
        {
            // Loads the layout from markup; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
