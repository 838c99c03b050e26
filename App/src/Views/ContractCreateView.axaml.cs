/*
 * Avalonia view that starts its ContractCreateViewModel's asynchronous load once the control has
 * loaded.
 */
using Avalonia.Controls;
using App.ViewModels;

namespace App.Views;

public partial class ContractCreateView : UserControl
{
    public ContractCreateView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Nothing loads if the data context is unset or of another type.
        if (DataContext is ContractCreateViewModel vm)
            await vm.LoadAsync();
    }
}
