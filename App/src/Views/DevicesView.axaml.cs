/*
 * Handles pull-to-refresh by taking a deferral and passing the view model's refresh command and
 * the deferral's completion callback to PullToRefreshBridge.
 */
using System;
using Avalonia.Controls;
using App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace App.Views;

public partial class DevicesView : UserControl
{
    public DevicesView()
    {
        InitializeComponent();
        
    }

    /// <summary>
    /// Yields null when the data context is not a DevicesViewModel.
    /// </summary>
    internal static IAsyncRelayCommand? ResolveRefreshCommand(object? dataContext)
    {
        return (dataContext as DevicesViewModel)?.RefreshCommand;
    }
    private async void OnDevicesRefreshRequested(object? sender, RefreshRequestedEventArgs e)
    {
        // The deferral lets the refresh finish asynchronously.
        var deferral = e.GetDeferral();
        await PullToRefreshBridge.ExecuteAsync(ResolveRefreshCommand(DataContext), deferral.Complete);
    }
}
