/*
 * Code-behind that passes dashboard UI events to a DashboardViewModel: it fits columns to the
 * current width, closes the module picker on scrim taps, and runs refresh on pull-to-refresh.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using App.ViewModels;

namespace App.Views;

/// <summary>
/// Dashboard view.
/// Also wires up fit-to-width behavior for the dashboard columns.
/// </summary>
public partial class DashboardView : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is not DashboardViewModel vm)
        {
            return;
        }

        // Width is zero before the first layout pass, so column fitting is skipped until a real
        // width exists.
        if (Bounds.Width > 0d)
        {
            vm.UpdateColumnsForContentWidth(Bounds.Width);
        }
    }

    private void OnPickerScrimTapped(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DashboardViewModel vm)
        {
            return;
        }

        vm.ModulePicker.CloseCommand.Execute(null);
    }

    private async void OnRefreshRequested(object? sender, RefreshRequestedEventArgs e)
    {
        // The deferral keeps the refresh indicator shown until the awaited command finishes, and
        // is completed on both paths.
        var deferral = e.GetDeferral();
        if (DataContext is not DashboardViewModel vm)
        {
            deferral.Complete();
            return;
        }

        await vm.RefreshCommand.ExecuteAsync(null);
        deferral.Complete();
    }
}
