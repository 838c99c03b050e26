/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace App.Views
{
    public partial class AccessControlView : UserControl
    {
        public AccessControlView()
        {
            InitializeComponent();
        }
    }
}
