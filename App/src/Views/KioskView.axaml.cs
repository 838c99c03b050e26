/*
 * Hosts an embedded web page for a kiosk session and provides a way out of fullscreen. When the
 * view is attached, or its data context is replaced, it builds a web view into the WebViewHost
 * panel and switches the loading and error panels to report progress or failure. It first tries a
 * NativeWebView type and then an AvaloniaWebView type, both found by reflection. Classic desktop
 * lifetimes get a small topmost corner window for exit taps; other lifetimes get a host-provided
 * overlay bound to the current view model. Detaching closes the window and unwires the overlay.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using App.Services;
using App.ViewModels;

namespace App.Views;

public partial class KioskView : UserControl
{
    /// <summary>
    /// Holds the corner window opened on desktop attach. It is null when no window is open, and
    /// CloseExitWindow resets it so a later attach can open a new one.
    /// </summary>
    private Avalonia.Controls.Window? _exitWindow;
    /// <summary>
    /// Keeping this reference lets HideNativeExitOverlay remove the handler from the same instance
    /// it was added to, even after DataContext has moved on.
    /// </summary>
    private KioskViewModel? _overlayVm; // VM the native overlay is wired to (null = no overlay)

    public KioskView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
        // A product switch recycles this view for the replacement session (same DataTemplate), so
        // the webview and the exit overlay are rebuilt for it instead of staying on the old one.
        DataContextChanged += (_, _) =>
        {
            // Before attachment there is no top level, so nothing is built here; OnAttached does
            // the building once the view joins the tree.
            if (TopLevel.GetTopLevel(this) is null) return;
            // Hiding first removes the handler from the previous view model before the new one is
            // wired.
            HideNativeExitOverlay();
            // Emptying the host gets past the Children.Count guard in TryCreateWebView, so the new
            // session gets a fresh webview at its own URL.
            this.FindControl<Panel>("WebViewHost")?.Children.Clear();
            TryCreateWebView();
            // Only the overlay is rebuilt here. The desktop corner window stays open, and its tap
            // handlers read DataContext, so those taps reach the new view model.
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime)
                ShowNativeExitOverlay();
        };
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // TryCreateWebView returns early by itself when the view model uses the native kiosk, so
        // calling it before ShowNativeKioskIfNeeded adds no webview in that case.
        TryCreateWebView();

        if (DataContext is KioskViewModel vm)
        {
            vm.ShowNativeKioskIfNeeded();
            vm.EnterFullScreen();
        }

        // The early return means a desktop session never also gets the native overlay.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
        {
            CreateExitWindow();
            return;
        }
        ShowNativeExitOverlay();
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Both calls tolerate having nothing to tear down: the window field may be null and the
        // overlay may never have been shown.
        CloseExitWindow();
        HideNativeExitOverlay();
    }

    // ── Fullscreen exit surface ──
    // Desktop: the escape surface is a tiny separate always-on-top window in
    // the corner. Other platforms: a native overlay from the host app.

    /// <summary>
    /// Non-desktop only: native overlay provided by the host app and bound to
    /// THIS view's VM. Skipped when there is no overlay service or when the
    /// native kiosk is in use.
    /// </summary>
    private void ShowNativeExitOverlay()
    {
        // With no registered overlay service, non-desktop platforms have no exit surface from this
        // view.
        var overlay = KioskExitOverlayLocator.Instance;
        if (overlay is null) return;
        if (DataContext is not KioskViewModel vm || vm.UsesNativeKiosk) return;
        // RegisterExitTap is passed as the callback, so taps in the native overlay go straight to
        // this view model.
        _overlayVm = vm;
        vm.PropertyChanged += OnKioskPropertyChanged;
        overlay.ShowOverlay(vm.RegisterExitTap);
    }

    private void HideNativeExitOverlay()
    {
        if (_overlayVm is not null)
        {
            _overlayVm.PropertyChanged -= OnKioskPropertyChanged;
            _overlayVm = null;
        }
        // HideOverlay runs even when no view model was wired, for example after
        // ShowNativeExitOverlay returned early.
        KioskExitOverlayLocator.Instance?.HideOverlay();
    }

    private void OnKioskPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only TapFeedback changes are forwarded. The sender is used rather than _overlayVm, so
        // the value comes from whichever model raised the event.
        if (args.PropertyName != nameof(KioskViewModel.TapFeedback)) return;
        if (sender is KioskViewModel vm)
            KioskExitOverlayLocator.Instance?.SetFeedback(vm.TapFeedback);
    }

    private void TryCreateWebView()
    {
        // On iOS and in the browser this method builds nothing and leaves the panels untouched.
        if (!(OperatingSystem.IsIOS() || OperatingSystem.IsBrowser()))
        {
            if (DataContext is not KioskViewModel vm || vm.UsesNativeKiosk) return;

            var host = this.FindControl<Panel>("WebViewHost");
            if (host is null) return;
            // Idempotent guard: repeated attach events must not create a second webview.
            if (host.Children.Count > 0) return;

            var loadingPanel = this.FindControl<StackPanel>("LoadingPanel");
            var loadingDetail = this.FindControl<TextBlock>("LoadingDetail");
            var errorPanel = this.FindControl<StackPanel>("ErrorPanel");
            var errorDetail = this.FindControl<TextBlock>("ErrorDetail");
            // The loading panel shows the URL until a backend reports success or ShowError
            // replaces it with the error panel.
            if (loadingPanel is not null) loadingPanel.IsVisible = true;
            if (loadingDetail is not null) loadingDetail.Text = vm.KioskUrl.ToString();
            AppLog.Instance.Info("Kiosk", $"Kiosk view attached — {vm.Kind} at {vm.KioskUrl}");

            // Preflight: without the WebView2 Runtime the kiosk would render black,
            // so report it here instead of letting it look like a silent hang.
            var probe = WebViewRuntimeLocator.Instance;
            // When no runtime probe is registered, the check is skipped and creation goes ahead; a
            // probe whose InstalledVersion is null stops creation before any control is made.
            if (probe is not null)
            {
                AppLog.Instance.Info("Kiosk", probe.Describe());
                if (probe.InstalledVersion is null)
                {
                    ShowError(loadingPanel, errorPanel, errorDetail,
                        "The Microsoft Edge WebView2 Runtime is not installed on this device, so the kiosk cannot render — it would show a black screen.\n\n" +
                        "Install the Evergreen Standalone Installer from\nhttps://developer.microsoft.com/microsoft-edge/webview2/\n\n" +
                        "Windows IoT images usually ship without it.");
                    return;
                }
            }

            try
            {
                // NativeWebView is preferred; once its type resolves, the AvaloniaWebView path is
                // never tried. The loading panel is hidden at Background priority, behind
                // higher-priority dispatcher work.
                if (TryCreateNativeWebView(host, vm.KioskUrl))
                {
                    if (loadingPanel is not null)
                        Dispatcher.UIThread.Post(() => loadingPanel.IsVisible = false,
                            Avalonia.Threading.DispatcherPriority.Background);
                    return;
                }

                // Type.GetType with an assembly-qualified name returns null when the assembly or
                // type cannot be found, which leads to the not-found error below instead of an
                // exception.
                var dynamicType = Type.GetType("AvaloniaWebView.WebView, Avalonia.WebView");
                if (dynamicType is null)
                {
                    AppLog.Instance.Error("Kiosk", "AvaloniaWebView.WebView type not found — no WebView backend on this platform.");
                    ShowError(loadingPanel, errorPanel, errorDetail,
                        "WebView component not found.\n\nThe Avalonia.WebView assembly could not be loaded. This may indicate a missing dependency or a platform that doesn't support embedded web views.");
                    return;
                }

                // A constructor failure here is caught below, where the message is taken from the
                // unwrapped base exception.
                var webView = (Control)Activator.CreateInstance(dynamicType)!;

                var webViewCreatedEvent = dynamicType.GetEvent("WebViewCreated");
                if (webViewCreatedEvent is not null)
                {
                    // The argument type is unknown at compile time, so IsSucceed and Message are
                    // read by reflection. An argument without IsSucceed reads as false and is
                    // reported as a failure with an empty message.
                    EventHandler<EventArgs> handler = (s, e) =>
                    {
                        var isSucceedProp = e.GetType().GetProperty("IsSucceed");
                        var messageProp = e.GetType().GetProperty("Message");
                        bool isSucceed = isSucceedProp?.GetValue(e) as bool? ?? false;
                        string message = messageProp?.GetValue(e) as string ?? "";

                        if (isSucceed)
                        {
                            AppLog.Instance.Info("Kiosk", "WebView initialized successfully.");
                            // Posting keeps the panel changes on the UI thread, whatever thread
                            // raises the event.
                            Dispatcher.UIThread.Post(() =>
                            {
                                if (loadingPanel is not null)
                                    loadingPanel.IsVisible = false;
                            });
                        }
                        else
                        {
                            AppLog.Instance.Error("Kiosk", $"WebView initialization FAILED: {message}");
                            Dispatcher.UIThread.Post(() =>
                            {
                                // Removing the failed control also empties the host, so a later
                                // attach or data context change can try again.
                                host.Children.Clear();
                                ShowError(loadingPanel, errorPanel, errorDetail,
                                    $"WebView2 failed to initialize.\n\n{message}\n\n" + (WebViewRuntimeLocator.Instance?.InstalledVersion is null
                                        ? "This device may not have the Microsoft Edge WebView2 Runtime installed. Download it from: https://developer.microsoft.com/en-us/microsoft-edge/webview2/"
                                        : "The WebView2 Runtime IS installed, so this is not a missing-runtime problem — see the Debug Log for the full error."));
                            });
                        }
                    };

                    var eventHandlerType = webViewCreatedEvent.EventHandlerType!;
                    var invokeMethod = handler.GetType().GetMethod("Invoke")!;
                    // The handler is an EventHandler<EventArgs>, so CreateDelegate rebinds its
                    // Invoke method to the event's own delegate type. This works when the event's
                    // argument type is a reference type deriving from EventArgs.
                    var typedDelegate = Delegate.CreateDelegate(eventHandlerType, handler, invokeMethod);
                    webViewCreatedEvent.AddEventHandler(webView, typedDelegate);
                }

                // The URL is set after the event handler is attached and before the control enters
                // the tree. If the type has no Url property, the control is added without a page.
                dynamicType.GetProperty("Url")?.SetValue(webView, vm.KioskUrl);

                host.Children.Add(webView);
                AppLog.Instance.Info("Kiosk", $"WebView created for {vm.KioskUrl}");

                // Fallback for backends that don't fire WebViewCreated.
                if (webViewCreatedEvent is null && loadingPanel is not null)
                {
                    // Without the event there is no success signal, so the loading panel is simply
                    // hidden once queued work drains.
                    Dispatcher.UIThread.Post(() => loadingPanel.IsVisible = false,
                        Avalonia.Threading.DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                // Unwrapping matters because reflective construction wraps the real error, for
                // example in a TargetInvocationException; the innermost message is what the user
                // sees.
                var inner = ex.GetBaseException()!;
                AppLog.Instance.Error("Kiosk", "Dynamic WebView creation failed", inner);
                ShowError(loadingPanel, errorPanel, errorDetail,
                    "Failed to create WebView control.\n\n" + inner.Message + "\n\n" + GetWebViewInstallHint());
            }
        }
    }

    /// <summary>
    /// Returns false only when the type cannot be resolved. Otherwise the control is added and true
    /// is returned without waiting for the page, and exceptions reach the caller's catch.
    /// </summary>
    private static bool TryCreateNativeWebView(Panel host, Uri url)
    {
        var nativeWebViewType = Type.GetType("Avalonia.Controls.NativeWebView, Avalonia.Controls.WebView");
        if (nativeWebViewType is null) return false;

        var nativeWebView = (Control)Activator.CreateInstance(nativeWebViewType)!;
        nativeWebViewType.GetProperty("Source")?.SetValue(nativeWebView, url);

        host.Children.Add(nativeWebView);
        AppLog.Instance.Info("Kiosk", $"NativeWebView created for {url}");
        return true;
    }

    /// <summary>
    /// Appended after the exception message in the catch path, chosen by the running operating
    /// system.
    /// </summary>
    private static string GetWebViewInstallHint()
    {
        if (OperatingSystem.IsWindows())
        {
            return "This device may not have the Microsoft Edge WebView2 Runtime installed. Download it from: https://developer.microsoft.com/en-us/microsoft-edge/webview2/";
        }
        if (OperatingSystem.IsLinux())
        {
            return "This device may not have the WebKitGTK runtime installed. Install the WebKitGTK package for this Linux distribution.";
        }
        if (OperatingSystem.IsMacOS())
        {
            return "macOS uses the system WebKit runtime. Check that the macOS WebView backend is included in the app bundle.";
        }
        return "The embedded WebView backend is not available on this platform.";
    }

    /// <summary>
    /// Each control may be null if the markup lacks it; missing controls are skipped, not reported.
    /// </summary>
    private static void ShowError(StackPanel? loadingPanel, StackPanel? errorPanel, TextBlock? errorDetail, string message)
    {
        if (loadingPanel is not null) loadingPanel.IsVisible = false;
        if (errorPanel is not null) errorPanel.IsVisible = true;
        if (errorDetail is not null) errorDetail.Text = message;
    }

    /// <summary>
    /// Builds a 48 by 56 window at pixel position 6,6, holding a 36-pixel circle made round by an
    /// 18 radius, with a feedback line beneath it.
    /// </summary>
    private void CreateExitWindow()
    {
        // Small transparent window in the top-left corner
        var circle = new Border
        {
            Width = 36, Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Colors.White, 0.08),
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        var xLabel = new TextBlock
        {
            Text = "\u2715", // ✕
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.Parse("#555555"), 1.0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        circle.Child = xLabel;

        // Tap feedback shown under the ✕.
        var feedback = new TextBlock
        {
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.Parse("#777777"), 1.0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (DataContext is KioskViewModel vm)
        {
            // Captures the view model current at creation, so feedback text follows that model.
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(KioskViewModel.TapFeedback))
                    feedback.Text = vm.TapFeedback ?? "";
            };
        }

        var stack = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                circle,
                feedback,
            }
        };

        // The transparent brush, unlike a null background, makes the whole window area
        // hit-testable, so taps between the circle and its edges still register.
        var content = new Border
        {
            Background = Brushes.Transparent,
            Child = stack,
        };
        content.Tapped += ExitWindow_Tapped;
        // KeyDown reaches this border only when it has keyboard focus.
        content.KeyDown += ExitWindow_KeyDown;

        _exitWindow = new Avalonia.Controls.Window
        {
            Width = 48, Height = 56,
            SystemDecorations = Avalonia.Controls.WindowDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { Avalonia.Controls.WindowTransparencyLevel.Transparent },
            Topmost = true,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(6, 6),
            Content = content,
        };

        // Shown with no owner, the window is its own top level, which is why OnDetached must close
        // it explicitly.
        _exitWindow.Show();
    }

    private void CloseExitWindow()
    {
        _exitWindow?.Close();
        _exitWindow = null;
    }

    private void ExitWindow_Tapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is KioskViewModel vm)
            vm.RegisterTapCommand.Execute(null);
    }

    private void ExitWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Escape counts. The event is marked handled only when a view model received it;
        // otherwise it keeps routing.
        if (e.Key != Key.Escape) return;
        if (DataContext is KioskViewModel vm)
        {
            vm.RegisterTapCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Sends a tap on the exit zone to the same RegisterTapCommand that the corner window uses, so
    /// both surfaces reach one command.
    /// </summary>
    private void ExitZone_Tapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is KioskViewModel vm)
            vm.RegisterTapCommand.Execute(null);
    }
}
