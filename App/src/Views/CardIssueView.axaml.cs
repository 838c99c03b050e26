using Avalonia.Controls;
using Avalonia.Interactivity;
using App.ViewModels;

namespace App.Views;

public partial class CardIssueView : UserControl
{
    public CardIssueView()
    {
        InitializeComponent();

        // Load data once the view attaches to the visual tree.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Nothing loads, and nothing retries, if DataContext isn't yet a CardIssueViewModel when
        // Loaded fires.
        if (DataContext is CardIssueViewModel vm)
        {
            await vm.LoadAsync();
        }
    }
}
