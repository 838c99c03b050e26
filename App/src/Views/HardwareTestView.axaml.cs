/*
 * Backs a user control whose content is defined in AXAML markup.
 */
using Avalonia.Controls;

namespace App.Views
{
    public partial class HardwareTestView : UserControl
    {
        public HardwareTestView()
        {
            // Loads the AXAML layout, so code using child controls must come after this call.
            InitializeComponent();
        }
    }
}
