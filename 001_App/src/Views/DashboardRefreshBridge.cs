using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace App.Views
{
    internal static class DashboardRefreshBridge
    {
        internal static async Task ExecuteAsync(IAsyncRelayCommand command, Action complete)
        {
            try
            {
                // A null command counts as not executable.
                if (command?.CanExecute(null) is true)
                    await command.ExecuteAsync(null);
            }
            finally
            {
                // Runs on every path, including when the command throws.
                complete();
            }
        }
    }
}
