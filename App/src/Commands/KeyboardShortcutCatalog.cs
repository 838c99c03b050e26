using System;
using System.Windows.Input;
using Avalonia.Input;
using App.ViewModels;
using App.Views;
using CommunityToolkit.Mvvm.Input;

namespace App.Commands;

/// <summary>
/// The keyboard shortcuts of each page, in one place. Each one runs the named command of the
/// page's current DataContext, so a swapped view model is picked up.
/// </summary>
public static class KeyboardShortcutCatalog
{
    /// <summary>The platform's command key: Cmd on macOS, Ctrl elsewhere.</summary>
    private static KeyModifiers CommandKey => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    private static readonly (Key Key, bool WithCommandKey, Func<DashboardViewModel, ICommand> Command)[] Dashboard =
    [
        (Key.F5, false, vm => vm.RefreshCommand),
        (Key.R, true, vm => vm.RefreshCommand),
    ];

    public static void Register(DashboardView view)
    {
        foreach (var (key, withCommandKey, command) in Dashboard)
        {
            view.KeyBindings.Add(new KeyBinding
            {
                Gesture = new KeyGesture(key, withCommandKey ? CommandKey : KeyModifiers.None),
                Command = new RelayCommand(() =>
                {
                    if (view.DataContext is DashboardViewModel vm && command(vm) is { } c && c.CanExecute(null))
                        c.Execute(null);
                }),
            });
        }
    }
}
