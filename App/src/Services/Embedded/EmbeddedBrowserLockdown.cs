using System.Reflection;

namespace App.Services.Embedded;

/// <summary>
/// Switches the browser's own shortcuts off on the one embedded web view, because a page in a host is
/// never a thing the user browses directly through, ADR-041.
///
/// Only by name, only boolean, only where the web view's settings are created (the moment the first
/// page is about to navigate): a version of the runtime that does not know a setting to switch off
/// keeps that setting, and the page still loads. Settings objects are per web view, so the one
/// embedded web view cannot relax the operator's browsing (ADR-041).
///
/// What it deliberately does NOT switch off, refused in ADR-041: the context menu and F12, the dialogs
/// of the hosted settings page and its shortcuts, dev tools, fullscreen, zoom, and anything that would
/// police the page's content. Every name in <see cref="SwitchedOff"/> had to be written down here with
/// the user's sentence for the shortcut it kills; new names follow the same rule, not "whatever the
/// runtime offers". Characters always reach the page: no setting in the set mentions them.
/// </summary>
public static class EmbeddedBrowserLockdown
{
    /// <summary>
    /// The CoreWebView2 settings this lockdown switches off, each with the sentence it would otherwise
    /// answer for (these are a product decision, not a list of possibilities):
    /// <list type="bullet">
    /// <item><description>AreBrowserAcceleratorKeysEnabled: Alt+Left/Right and the other
    /// accelerators are browser navigation.</description></item>
    /// <item><description>IsSwipeNavigationEnabled: a sideways touch is back/forward.</description></item>
    /// </list>
    /// </summary>
    internal static readonly IReadOnlyList<string> SwitchedOff = new[]
    {
        "AreBrowserAcceleratorKeysEnabled",
        "IsSwipeNavigationEnabled"
    };

    /// <summary>
    /// Reaches the web view's settings and switches <see cref="SwitchedOff"/> off by name; returns the
    /// names it managed to. <paramref name="webView"/> is the embedded web view, typed as object because
    /// it is only ever reached by reflection; the one chain it walks is
    /// <c>PlatformWebView.CoreWebView2.Settings</c>. Never throws: whatever cannot be done is
    /// answered through <paramref name="log"/> (the host logs it, the page does not hear about it).
    /// </summary>
    public static IReadOnlyList<string> Apply(object webView, Action<string>? log = null)
    {
        var applied = new List<string>();
        try
        {
            // Member yields null for a missing property or a null value. A broken chain therefore
            // ends in settings being null rather than throwing.
            var settings = Member(Member(Member(webView, "PlatformWebView"), "CoreWebView2"), "Settings");
            if (settings is null)
            {
                Say(log, "The web view has no settings object yet (PlatformWebView.CoreWebView2.Settings): the browser shortcuts stay on.");
                return applied;
            }

            foreach (var name in SwitchedOff)
            {
                try
                {
                    // Looked up on the runtime type, because the settings object is only known as
                    // object.
                    var property = settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    // Skipping non-bool and read-only properties means SetValue(false) is never
                    // tried on a property that could not take it.
                    if (property is null || property.PropertyType != typeof(bool) || !property.CanWrite)
                    {
                        Say(log, "The web view settings have no writable boolean " + name + ": it stays as it is.");
                        continue;
                    }

                    // A name is added only after the set has succeeded. The result is a subset of
                    // SwitchedOff, in the same order.
                    property.SetValue(settings, false);
                    applied.Add(name);
                }
                catch (Exception exception)
                {
                    // Each name has its own try, so one failure does not stop the rest.
                    // GetBaseException reports the setter's own error rather than the reflection
                    // wrapper.
                    Say(log, "Could not switch " + name + " off: " + exception.GetBaseException().Message);
                }
            }
        }
        catch (Exception exception)
        {
            // A getter along the chain can throw through reflection. That ends the lockdown but
            // not the page load.
            Say(log, "Could not reach the web view settings: " + exception.GetBaseException().Message);
        }

        return applied;
    }

    private static void Say(Action<string>? log, string message)
    {
        try
        {
            log?.Invoke(message);
        }
        catch
        {
            // A failing logger must not break the lockdown.
        }
    }

    /// <summary>
    /// A null owner gives null, so calls can be chained without checks in between.
    /// </summary>
    private static object? Member(object? owner, string name)
        => owner?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(owner);
}
