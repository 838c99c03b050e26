/*
 * Lets pull-to-refresh containers run an async command found in their data context, and releases
 * the pull when that command ends. TryRefreshFromDataContextAsync takes a deferral on the request
 * and resolves the command from the raising element's DataContext. It hands both to ExecuteAsync,
 * which completes the deferral in a finally block. The three container classes forward to it
 * unchanged.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace App.Views
{
    internal static class PullToRefreshBridge
    {
        internal static async Task ExecuteAsync(IAsyncRelayCommand? command, Action complete)
        {
            try
            {
                // A null command, or CanExecute returning false, skips execution; the command
                // parameter is null in both calls.
                if (command?.CanExecute(null) is true)
                    await command.ExecuteAsync(null);
            }
            finally
            {
                // This runs whether the command is missing, refuses to run, finishes or throws, so
                // the deferral is always completed; an exception still propagates afterwards.
                complete();
            }
        }

        /// <summary>
        /// Runs the command resolved from the DataContext of the container that raised the pull,
        /// holding its indicator until the command ends.
        /// </summary>
        internal static Task TryRefreshFromDataContextAsync(RefreshRequestedEventArgs e, Func<object?, IAsyncRelayCommand?> resolve)
        {
            // The deferral keeps the refresh open until its Complete is called.
            var deferral = e.GetDeferral();
            // When the event source is not a StyledElement, resolve receives null.
            return ExecuteAsync(resolve((e.Source as StyledElement)?.DataContext), deferral.Complete);
        }
    }

    /// <summary>
    /// Each of these containers forwards unchanged to PullToRefreshBridge.
    /// </summary>
    internal static class StoresRefreshContainer
    {
        internal static Task TryRefreshFromDataContextAsync(RefreshRequestedEventArgs e, Func<object?, IAsyncRelayCommand?> resolve)
            => PullToRefreshBridge.TryRefreshFromDataContextAsync(e, resolve);
    }

    internal static class StoreGroupsRefreshContainer
    {
        internal static Task TryRefreshFromDataContextAsync(RefreshRequestedEventArgs e, Func<object?, IAsyncRelayCommand?> resolve)
            => PullToRefreshBridge.TryRefreshFromDataContextAsync(e, resolve);
    }

    internal static class ZonesRefreshContainer
    {
        internal static Task TryRefreshFromDataContextAsync(RefreshRequestedEventArgs e, Func<object?, IAsyncRelayCommand?> resolve)
            => PullToRefreshBridge.TryRefreshFromDataContextAsync(e, resolve);
    }
}
