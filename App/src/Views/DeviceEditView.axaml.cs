/*
 * Avalonia user control whose content is defined by its paired markup.
 */
using Avalonia.Controls;

namespace App.Views
{
    public partial class DeviceEditView : UserControl
    {
        public DeviceEditView()
        {
            // Builds the child controls from the markup.
            InitializeComponent();
        }
    }
}
