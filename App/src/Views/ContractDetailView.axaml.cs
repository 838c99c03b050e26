/*
 * Avalonia user control whose visual content is defined in its paired XAML markup.
 */
namespace App.Views {
    using Avalonia.Controls;


    /// <summary>
    /// ContractDetailView
    /// </summary>
    public partial class ContractDetailView : Avalonia.Controls.UserControl {
        public ContractDetailView() {
            // Builds the markup-defined content; without this call the control has no children.
            InitializeComponent();
        }
    }
}
