using System;
using System.Net.Http;

namespace App.ViewModels;

/// <summary>
/// Shared helpers for the create / actions forms.
/// </summary>
internal static class CreateFormHelpers
{
    /// <summary>
    /// Friendly, display-safe message from an API exception. Strips exception
    /// type prefixes and stack traces so the UI never shows raw .NET stack strings.
    /// </summary>
    public static string ToUserMessage(Exception ex, string action)
    {
        if (ex is HttpRequestException httpEx)
        {
            // These are substring checks on the message text. Any message containing "400" matches
            // this branch before 401/403 are tested.
            if (httpEx.Message.Contains("400")) return "The server rejected the request. Please check the fields and try again.";
            if (httpEx.Message.Contains("401") || httpEx.Message.Contains("403"))
                return "You are not authorised to " + action + ". Please check your permissions.";
        }
        return "Failed to " + action + ": " + Sanitise(ex.Message);
    }

    private static string Sanitise(string raw)
    {
        string s = raw;
        // Prefixes are removed wherever they appear, not only at the start.
        foreach (string prefix in new[] { "System.InvalidOperationException:", "System.Net.Http.HttpRequestException:", "System.Exception:" })
            s = s.Replace(prefix, "").Trim();
        int stackIdx = s.IndexOf("   at ", StringComparison.Ordinal);
        if (stackIdx > 0) s = s[..stackIdx].Trim();
        // If stripping leaves nothing, a generic message is shown instead of an empty string.
        return string.IsNullOrWhiteSpace(s) ? "An unexpected error occurred. Please try again." : s;
    }
}
