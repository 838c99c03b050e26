/*
 * Code-behind for a user control that, once loaded, asks its view model to fill the dropdowns
 * asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.ViewModels;

namespace App.Views;

public partial class TicketCreateView : Avalonia.Controls.UserControl
{
    public TicketCreateView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // If DataContext is unset or another type when Loaded fires, no dropdowns are loaded.
            if (DataContext is TicketCreateViewModel vm)
            {
                await vm.LoadDropdownsAsync();
            }
        };
    }
}
