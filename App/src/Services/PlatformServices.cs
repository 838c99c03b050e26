using Avalonia.Controls;

namespace App.Services;

/// <summary>Registers the app to start at login (desktop heads).</summary>
public interface IAutoStartService
{
    void Enable();
}

/// <summary>
/// A native full-screen kiosk view the host platform shows instead of the in-app web view.
/// </summary>
public interface IKioskPlatformService
{
    /// <param name="onExit">Called when the native view's own exit gesture completes.</param>
    void ShowKiosk(Uri url, Action onExit);

    void DismissKiosk();
}

/// <summary>
/// The native tap surface over the kiosk on heads without a desktop window, through which the
/// exit gesture is counted.
/// </summary>
public interface IKioskExitOverlayService
{
    /// <param name="onTap">Called for every tap on the overlay.</param>
    void ShowOverlay(Action onTap);

    void HideOverlay();

    /// <summary>Shows the gesture's progress (e.g. "2 / 5"); null clears it.</summary>
    void SetFeedback(string? text);
}

/// <summary>Creates the platform's embedded web view.</summary>
public interface IEmbeddedWebViewFactory
{
    IEmbeddedWebView Create();
}

/// <summary>A platform web view the app hosts as a control.</summary>
public interface IEmbeddedWebView
{
    /// <summary>The control to put into the visual tree.</summary>
    Control View { get; }

    void NavigateToString(string html);

    /// <summary>Runs a script in the page and returns its result as a string.</summary>
    Task<string> InvokeScriptAsync(string script);
}

/// <summary>Reports the web view runtime installed on this machine (e.g. WebView2 on Windows).</summary>
public interface IWebViewRuntimeProbe
{
    /// <summary>The installed runtime version, or null when there is none.</summary>
    string? InstalledVersion { get; }

    /// <summary>A one-line description for the log.</summary>
    string Describe();
}
