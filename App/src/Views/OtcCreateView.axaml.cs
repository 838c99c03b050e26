/*
 * User control that, once loaded, asks its OtcCreateViewModel data context to load its data
 * asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.ViewModels;

namespace App.Views;

public partial class OtcCreateView : UserControl
{
    public OtcCreateView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // A null data context, or one of any other type, skips loading.
        if (DataContext is OtcCreateViewModel vm)
            await vm.LoadAsync();
    }
}
