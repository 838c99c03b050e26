using App.ViewModels;
using App.Models;
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.Services;

namespace App.Views;

public partial class VisitorManagerView : UserControl
{
    public VisitorManagerView()
    {
        // Loads the paired AXAML markup; named controls exist only after this call.
        InitializeComponent();
    }
}
