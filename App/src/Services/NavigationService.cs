using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Navigation;

namespace App.Services;

public partial class NavigationService : ObservableObject
{
    private static NavigationService? _instance;
    private readonly Stack<(ObservableObject VM, string Title, RouteInfo? Route)> _backStack = new();

    [ObservableProperty]
    private ObservableObject? _currentPage;

    [ObservableProperty]
    private string _currentTitle = "";

    /// <summary>Route of the page currently on screen — drives the header mode and navigation rail.</summary>
    [ObservableProperty]
    private RouteInfo? _currentRoute;

    [ObservableProperty]
    private bool _canGoBack;

    [ObservableProperty]
    private bool _isDrawerOpen;

    [ObservableProperty]
    private NavDisplayMode _displayMode = NavDisplayMode.Expanded;

    // ---- Derived presentation state (drives AppShell.axaml) ----

    /// <summary>The active page's header mode. Pages without a Route get <see cref="HeaderMode.InApp"/>.</summary>
    public HeaderMode ActiveHeaderMode => CurrentRoute?.HeaderMode ?? HeaderMode.InApp;

    /// <summary>The active page's page type. Pages without a Route get <see cref="PageType.Dashboard"/>.</summary>
    public PageType ActivePageType => CurrentRoute?.PageType ?? PageType.Dashboard;

    public bool IsPaneVisible => DisplayMode == NavDisplayMode.Expanded;
    public bool IsRailVisible => DisplayMode == NavDisplayMode.Compact;

    /// <summary>Labels show in the expanded pane, and in the rail only when it is pushed open.</summary>
    public bool ShowLabels => DisplayMode == NavDisplayMode.Expanded || IsDrawerOpen;

    /// <summary>
    /// Lazily created. The private constructor makes every caller share one back stack.
    /// </summary>
    public static NavigationService Instance => _instance ??= new NavigationService();

    private NavigationService()
    {
    }

    /// <summary>
    /// Re-derives the navigation layout mode from the host width (design breakpoints:
    /// 840 / 1008). Called from AppShell's LayoutUpdated. Switching to expanded mode
    /// closes the drawer.
    /// </summary>
    public void UpdateDisplayMode(double width)
    {
        // For example, a width of 1200 is Expanded, 900 is Compact and 839 is Minimal.
        var mode = width >= 1008 ? NavDisplayMode.Expanded
                 : width >= 840 ? NavDisplayMode.Compact
                 : NavDisplayMode.Minimal;
        // Layout passes that stay within one breakpoint band raise no notifications.
        if (mode == DisplayMode) return;
        DisplayMode = mode;
        // These are computed properties, so each change of DisplayMode must raise them by hand.
        OnPropertyChanged(nameof(IsPaneVisible));
        OnPropertyChanged(nameof(IsRailVisible));
        OnPropertyChanged(nameof(ShowLabels));
        if (mode == NavDisplayMode.Expanded)
            IsDrawerOpen = false;
    }

    /// <summary>
    /// A page is leaving: flush its dirty per-field autosave immediately so no pending
    /// change lost the debounce race. Fire-and-forget, reporting errors through the applog.
    /// </summary>
    private void FlushOutgoingPage()
    {
        // Reads CurrentPage, so callers must run it before replacing the page.
        if (CurrentPage is not IAutoSaveHost host)
            return;
        var pageName = CurrentPage.GetType().Name;
        // Not awaited, so navigation proceeds at once. FlushAndReportAsync catches every
        // exception, so the discarded task never faults.
        _ = FlushAndReportAsync(host, pageName);
    }

    private static async Task FlushAndReportAsync(IAutoSaveHost host, string pageName)
    {
        try
        {
            await host.AutoSave.FlushAsync();
            // A failed save is only logged and does not stop the navigation.
            if (host.AutoSave.Status.State == AutoSaveState.Failed)
                AppLog.Instance.Error("AutoSave", $"Leaving {pageName} with unsaved changes: {host.AutoSave.Status.Message}");
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("AutoSave", $"Flush on leaving {pageName} threw", ex);
        }
    }

    /// <summary>
    /// Flushes the current page's pending autosave and reports the outcome. Used by renderer
    /// suspension hooks where the page itself is not leaving — field focus can linger.
    /// </summary>
    public async Task FlushCurrentPageAsync()
    {
        if (CurrentPage is not IAutoSaveHost host)
            return;
        await FlushAndReportAsync(host, CurrentPage.GetType().Name);
    }

    /// <summary>
    /// Gives the current page a chance to hold a navigation away (sidebar or back) until it
    /// resolves a pending unsaved-changes prompt. Returns true when the page is holding.
    /// </summary>
    public bool IsLeaveHeld(Action leave)
    {
        // Pages that don't implement IGuardsLeave never hold. A holding page keeps the callback so
        // it can repeat the navigation later.
        return CurrentPage is IGuardsLeave guard && guard.HoldLeave(leave);
    }

    /// <summary>
    /// Invoked when a sidebar entry is chosen. Runs through the current page's leave guard,
    /// then pushes the new page onto the back stack.
    /// </summary>
    public void NavigateTo(ObservableObject viewModel, string title = "")
    {
        // The callback repeats this same navigation, so it passes through the guard again when it
        // runs.
        if (IsLeaveHeld(() => NavigateTo(viewModel, title)))
            return;
        FlushOutgoingPage();
        // The route is stored with the page so GoBack can restore the header mode and rail.
        if (CurrentPage != null)
            _backStack.Push((CurrentPage, CurrentTitle, CurrentRoute));

        IsDrawerOpen = false;
        CurrentPage = viewModel;

        var route = (viewModel as IRoutable)?.Route;
        CurrentRoute = route;
        CurrentTitle = route?.Title ?? title;
        CanGoBack = _backStack.Count > 0;
        // Raised by hand because both are derived from CurrentRoute.
        OnPropertyChanged(nameof(ActiveHeaderMode));
        OnPropertyChanged(nameof(ActivePageType));
    }

    /// <summary>
    /// Single place that returns from sub-page/in-app-header navigation back to the previous
    /// page on the stack. The sub-page's own "‹ Back" button and the global header back arrow
    /// both route through here, so they behave identically. Runs through the current page's
    /// leave guard before popping. Restores the route alongside the page so the
    /// header and rail stay correct on return.
    /// </summary>
    [RelayCommand]
    public void GoBack()
    {
        // Checked before the guard, so an empty stack never triggers an unsaved-changes prompt.
        if (_backStack.Count == 0) return;
        if (IsLeaveHeld(GoBack)) return;
        FlushOutgoingPage();
        IsDrawerOpen = false;

        var (vm, title, route) = _backStack.Pop();
        CurrentPage = vm;
        CurrentRoute = route;
        // As in NavigateTo, a route's title wins over the stored title.
        CurrentTitle = route?.Title ?? title;
        CanGoBack = _backStack.Count > 0;
        OnPropertyChanged(nameof(ActiveHeaderMode));
        OnPropertyChanged(nameof(ActivePageType));

        // Pages that mutate server-owned state implement IRefreshable so a back-navigation
        // reloads state the user may have changed outside this page (e.g. country rules edited
        // in the sidebar Localization page). Caches freshly-loaded state need no refresh.
        if (vm is IRefreshable refreshable)
            _ = refreshable.RefreshAsync();
    }

    /// <summary>
    /// Sets the root page without pushing the current one. Used when routing into the app
    /// (Dashboard after sign-in, Landing after sign-out) so back doesn't return to a
    /// login/auth-callback page.
    /// </summary>
    public void NavigateToRoot(ObservableObject viewModel, string title = "")
    {
        // No leave guard runs here, but pending autosave is still flushed before the stack is
        // discarded.
        FlushOutgoingPage();
        _backStack.Clear();
        CurrentPage = viewModel;

        var route = (viewModel as IRoutable)?.Route;
        CurrentRoute = route;
        CurrentTitle = route?.Title ?? title;
        CanGoBack = false;
        OnPropertyChanged(nameof(ActiveHeaderMode));
        OnPropertyChanged(nameof(ActivePageType));
    }

    [RelayCommand]
    public void ToggleDrawer()
    {
        IsDrawerOpen = !IsDrawerOpen;
    }

    /// <summary>
    /// ShowLabels is computed from IsDrawerOpen, so it needs its own notification.
    /// </summary>
    partial void OnIsDrawerOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLabels));
    }
}
