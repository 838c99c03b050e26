/*
 * Hosts an HTML signage editor inside the "EditorHost" panel and gives the view model a delegate
 * that runs script in it. On each attach it loads the editor asset and then tries three web view
 * backends in order: a located factory, then two types found by reflection. It stops at the first
 * backend that succeeds, which adds its control to the panel and stores its script runner in both
 * the field and the view model. Failures are reported through the view model's unavailable message
 * rather than thrown, and detaching clears only the view model's runner.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using Avalonia.Threading;

using App.Services;
using App.ViewModels;

namespace App.Views;

public partial class SignageDesignerView : UserControl
{
    /// <summary>
    /// Holds the runner of whichever backend was created; it survives detach so a later attach can
    /// hand it back without building a second web view.
    /// </summary>
    private Func<string, Task<string>>? _scriptRunner;

    public SignageDesignerView()
    {
        this.InitializeComponent();
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is not SignageDesignerViewModel vm) return;
        var host = this.FindControl<Panel>("EditorHost");
        if (host == null) return;
        // A child here means a backend was built on an earlier attach, so only the stored runner
        // is restored, which is null if a startup failure cleared it.
        if (host.Children.Count > 0)
        {
            vm.ScriptRunner = _scriptRunner;
            return;
        }

        if (OperatingSystem.IsBrowser())
        {
            vm.EditorUnavailableMessage =
                "The designer can't run in the browser edition — open it in the desktop or mobile app.";
            return;
        }

        string html;
        try { html = LoadEditorHtml(); }
        catch (Exception ex)
        {
            vm.EditorUnavailableMessage = $"The designer asset could not be loaded: {ex.Message}";
            return;
        }

        try
        {
            // The && chain short-circuits, so a later backend is tried only when the earlier ones
            // return false; an exception from any of them ends the chain and goes to the catch.
            if (!TryCreatePlatformWebView(host, vm, html) &&
                !TryCreateNativeWebView(host, vm, html) &&
                !TryCreateAvaloniaWebView(host, vm, html))
            {
                vm.EditorUnavailableMessage =
                    "No embedded browser component is available in this build.";
            }
        }
        catch (Exception ex)
        {
            // Reflection Invoke wraps errors in TargetInvocationException, so unwrapping shows the
            // underlying cause in the message.
            var baseEx = ex.GetBaseException();
            vm.EditorUnavailableMessage =
                $"The designer surface could not be created: {baseEx.Message}\n\n{GetWebViewInstallHint()}";
        }
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is SignageDesignerViewModel vm) vm.ScriptRunner = null;
    }

    private static string LoadEditorHtml()
    {
        using var stream = AssetLoader.Open(new Uri("avares://App/Assets/signage-editor.html"));
        using var reader = new StreamReader(stream);
        // The appended script adds the 'embedded' class to the document root, letting the page's
        // styles tell that it is hosted in the app.
        return reader.ReadToEnd() + "\n<script>document.documentElement.classList.add('embedded');</script>\n";
    }

    private bool TryCreatePlatformWebView(Panel host, SignageDesignerViewModel vm, string html)
    {
        var factory = EmbeddedWebViewFactoryLocator.Instance;
        // A null factory means no platform backend is registered, so the next backend is tried.
        if (factory == null) return false;

        var webView = factory.Create();
        webView.NavigateToString(html);
        host.Children.Add(webView.View);
        _scriptRunner = webView.InvokeScriptAsync;
        vm.ScriptRunner = _scriptRunner;
        Console.WriteLine("[SignageDesigner] Platform embedded web view created.");
        return true;
    }

    private bool TryCreateNativeWebView(Panel host, SignageDesignerViewModel vm, string html)
    {
        // Type.GetType returns null when the assembly cannot be loaded, which makes this backend
        // optional at run time.
        var nativeType = Type.GetType("Avalonia.Controls.NativeWebView, Avalonia.Controls.WebView");
        if (nativeType == null) return false;

        var webView = (Control)Activator.CreateInstance(nativeType)!;
        // Unlike the last backend, the control joins the panel before its content is navigated.
        host.Children.Add(webView);
        (nativeType.GetMethod("NavigateToString")
            ?? throw new InvalidOperationException("NativeWebView has no NavigateToString."))
            .Invoke(webView, [html, null]);
        var invokeScript = nativeType.GetMethod("InvokeScript")
            ?? throw new InvalidOperationException("NativeWebView has no InvokeScript.");
        _scriptRunner = script => (Task<string>)invokeScript.Invoke(webView, [script])!;
        vm.ScriptRunner = _scriptRunner;
        Console.WriteLine("[SignageDesigner] NativeWebView created.");
        return true;
    }

    private bool TryCreateAvaloniaWebView(Panel host, SignageDesignerViewModel vm, string html)
    {
        var webViewType = Type.GetType("AvaloniaWebView.WebView, Avalonia.WebView");
        if (webViewType == null) return false;

        var webView = (Control)Activator.CreateInstance(webViewType)!;

        // Without this event, startup failures of this backend go unreported and the runner stays
        // set.
        var createdEvent = webViewType.GetEvent("WebViewCreated");
        if (createdEvent != null)
        {
            EventHandler<EventArgs> handler = (_, args) =>
            {
                // Only an explicit true is ignored; a missing IsSucceed property gives null and
                // counts as a failure.
                var ok = args.GetType().GetProperty("IsSucceed")?.GetValue(args) as bool?;
                var message = args.GetType().GetProperty("Message")?.GetValue(args) as string ?? "";
                if (ok == true) return;

                // The update is posted to the UI thread, and the runner is cleared so the view
                // model stops calling into a browser that never started.
                Dispatcher.UIThread.Post(() =>
                {
                    _scriptRunner = null;
                    vm.ScriptRunner = null;
                    vm.EditorUnavailableMessage =
                        "The embedded browser failed to start.\n\n" + message + "\n\n" + GetWebViewInstallHint();
                });
            };
            // Binds the lambda's Invoke method to the event's own handler type, so it can be
            // attached without a compile-time reference to that type.
            var typedHandler = Delegate.CreateDelegate(
                createdEvent.EventHandlerType!, handler, handler.GetType().GetMethod("Invoke")!);
            createdEvent.AddEventHandler(webView, typedHandler);
        }
        (webViewType.GetProperty("HtmlContent")
            ?? throw new InvalidOperationException("WebView has no HtmlContent property."))
            .SetValue(webView, html);
        var executeScript = webViewType.GetMethod("ExecuteScriptAsync")
            ?? throw new InvalidOperationException("WebView has no ExecuteScriptAsync.");
        _scriptRunner = script => (Task<string>)executeScript.Invoke(webView, [script])!;
        vm.ScriptRunner = _scriptRunner;
        host.Children.Add(webView);
        Console.WriteLine("[SignageDesigner] AvaloniaWebView created.");
        return true;
    }

    /// <summary>
    /// Gives an operating-system-specific hint that both failure paths append to their messages.
    /// </summary>
    private static string GetWebViewInstallHint()
    {
        if (OperatingSystem.IsWindows())
        {
            return "This device may not have the Microsoft Edge WebView2 Runtime installed. " +
                   "Download it from: https://developer.microsoft.com/en-us/microsoft-edge/webview2/";
        }

        if (OperatingSystem.IsLinux())
            return "This device may not have the WebKitGTK runtime installed. " +
                   "Install the WebKitGTK package for this Linux distribution.";

        return "The embedded WebView backend is not available on this platform.";
    }
}
