using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using App.ViewModels;

namespace App.Views
{
    public partial class MyProfileView : UserControl
    {
        public MyProfileView()
        {
            // Loads the XAML that creates the named refresh containers the handlers use.
            InitializeComponent();
        }

        /// <summary>
        /// Returns null when the data context is unset or is not a MyProfileViewModel. Static, so
        /// it can be passed as a method group without capturing the view.
        /// </summary>
        internal static IAsyncRelayCommand? ResolveStoresRefreshCommand(object? dataContext)
        {
            return (dataContext as App.ViewModels.MyProfileViewModel)?.RefreshStoresCommand;
        }

        internal static IAsyncRelayCommand? ResolveStoreGroupsRefreshCommand(object? dataContext)
        {
            return (dataContext as App.ViewModels.MyProfileViewModel)?.RefreshStoreGroupsCommand;
        }

        internal static IAsyncRelayCommand? ResolveZonesRefreshCommand(object? dataContext)
        {
            return (dataContext as App.ViewModels.MyProfileViewModel)?.RefreshZonesCommand;
        }

        /// <summary>
        /// Async void because the event handler signature must return void.
        /// </summary>
        private async void OnStoresRefreshRequested(object? sender, RefreshRequestedEventArgs e)
        {
            await StoresRefreshContainer.TryRefreshFromDataContextAsync(
                    e,
                    ResolveStoresRefreshCommand);
        }
        
        private async void OnStoreGroupsRefreshRequested(object? sender, RefreshRequestedEventArgs e)
        {
            await StoreGroupsRefreshContainer.TryRefreshFromDataContextAsync(
                    e,
                    ResolveStoreGroupsRefreshCommand);
        }
        
        private async void OnZonesRefreshRequested(object? sender, RefreshRequestedEventArgs e)
        {
            await ZonesRefreshContainer.TryRefreshFromDataContextAsync(
                    e,
                    ResolveZonesRefreshCommand);
        }
    }
}
