using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using App.Services;

namespace App.Helpers;

/// <summary>Puts text on the clipboard of the app's window or single view.</summary>
public static class ClipboardShareHelper
{
    /// <summary>True when the text reached the clipboard; false when there is none or it failed.</summary>
    public static async Task<bool> CopyToClipboardAsync(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var clipboard = CurrentTopLevel()?.Clipboard;
        if (clipboard is null) return false;
        try
        {
            await clipboard.SetTextAsync(text);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Instance.Warn("Clipboard", $"Copy failed: {ex.Message}");
            return false;
        }
    }

    private static TopLevel? CurrentTopLevel() => Application.Current?.ApplicationLifetime switch
    {
        IClassicDesktopStyleApplicationLifetime desktop => desktop.MainWindow,
        ISingleViewApplicationLifetime single => TopLevel.GetTopLevel(single.MainView),
        _ => null,
    };
}
