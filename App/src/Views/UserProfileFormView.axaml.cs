using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace App.Views
{
    public partial class UserProfileFormView : UserControl
    {
        
        public UserProfileFormView()
        {
            // Loads the layout from markup; named controls stay null until this runs.
            InitializeComponent();
            // The language rows show each choice's Label, which follows the UI language.
            LanguageBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ViewContentBuilder.BuildLabelTextBlock(null!));
        }
    }
}
