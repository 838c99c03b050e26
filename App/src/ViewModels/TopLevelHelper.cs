/*
 * Reaches the clipboard through the current application's desktop lifetime and its main window.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

namespace App.ViewModels;

internal static class TopLevelHelper
{
    public static IClipboard? GetClipboard()
    {
        // Yields null when no application is running, the lifetime isn't classic desktop, or no
        // main window exists.
        return (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.Clipboard;
    }
}
