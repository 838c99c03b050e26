using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using App.ViewModels;

namespace App.Views;

public partial class Device3DSection : UserControl
{
    public Device3DSection()
    {
        InitializeComponent();

        // Re-evaluate the section's lazy load when the section is mounted into a
        // visual tree or when its DataContext changes while it is mounted.
        AttachedToVisualTree += (_, _) => TriggerLazyLoad();
        DataContextChanged += (_, _) =>
        {
            // Skip loading until the control is mounted; the AttachedToVisualTree handler triggers
            // it on attach.
            if (this.IsAttachedToVisualTree()) TriggerLazyLoad();
        };
    }

    /// <summary>
    /// Does nothing unless DataContext is a DeviceDetailViewModel.
    /// </summary>
    private void TriggerLazyLoad()
    {
        (DataContext as DeviceDetailViewModel)?.EnsureDesign3DLoaded();
    }

    private void ResetView_Click(object? sender, RoutedEventArgs e)
    {
        Viewport.ResetView();
    }
}
