using Avalonia.Controls;

namespace App.Views;

public partial class TaskDetailView : UserControl
{
    public TaskDetailView()
    {
        // Loads the paired AXAML markup; named controls exist only after this call.
        InitializeComponent();
    }
}
