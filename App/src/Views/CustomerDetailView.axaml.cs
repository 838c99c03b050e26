/*
 * Code-behind that, once the control is loaded, has its customer detail view model load data
 * asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.ViewModels;

namespace App.Views;

public partial class CustomerDetailView : UserControl
{
    public CustomerDetailView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // With a null or other DataContext, loading does nothing.
        if (DataContext is CustomerDetailViewModel vm)
            await vm.LoadAsync();
    }
}
