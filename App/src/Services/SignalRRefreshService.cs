using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Models;
using App.ViewModels;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Services;

/// <summary>
/// Keeps the page a user is currently looking at live. NotificationService delivers every
/// notification app-wide, so a feature page that only loads on navigation would otherwise show
/// stale data until the user navigates away and back.
///
/// Live refresh uses two strategies:
///
/// 1. Pages implementing ISignalRPatchable get the chance to patch their list in place. When the
///    patch succeeds nothing else happens, so the page does not flash back to its loading state.
///
/// 2. Otherwise the page reloads, debounced: half a second of silence collapses a burst of
///    notifications into one reload.
///
/// Either way the call is the page's own LoadAsync. A page with unsaved edits is never reloaded
/// mid-edit, and a category whose page is not showing is not dropped: it is parked in
/// _staleCategories and the page reloads when the user navigates to it.
/// </summary>
public sealed class SignalRRefreshService
{
    private static SignalRRefreshService? _instance;
    private readonly HashSet<string> _staleCategories = new(StringComparer.OrdinalIgnoreCase);
    private Timer? _debounce;
    private string? _pendingCategory;
    private bool _subscribed;

    /// <summary>
    /// The page a notification category opens: the module it belongs to, its title, the view
    /// model to create, and whether the notification's entity id names a record on that page.
    /// </summary>
    private sealed record HomePage(
        string ModuleId,
        string Title,
        Type ViewModel,
        bool EntityIsRecord);

    /// <summary>
    /// The one page each notification category should open. Categories not listed here have no
    /// page to open.
    /// </summary>
    private static readonly Dictionary<string, HomePage> CategoryHomePages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["devices"] = new HomePage("deviceManager", "Device Manager", typeof(DevicesViewModel), true),
        ["userProfiles"] = new HomePage("userManagement", "User Management", typeof(UserManagementViewModel), true),
        ["visitors"] = new HomePage("personManager", "Visitor Manager", typeof(VisitorManagerViewModel), true),
        ["tickets"] = new HomePage("tickets", "Tickets", typeof(TicketsViewModel), true),
        ["tasks"] = new HomePage("taskManager", "Tasks", typeof(TasksViewModel), false),
        ["alarms"] = new HomePage("alarms", "Alarms", typeof(AlarmsViewModel), false),
        ["temperature"] = new HomePage("temperature", "Temperature", typeof(TemperatureViewModel), false),
        ["exitGates"] = new HomePage("exitGates", "Exit Gates", typeof(ExitGatesViewModel), false),
        ["perimeterProtection"] = new HomePage("perimeterProtection", "Perimeter Protection", typeof(PerimeterProtectionViewModel), false),
        ["customers"] = new HomePage("customerManager", "Customer Manager", typeof(CustomerManagerViewModel), false),
    };

    public static SignalRRefreshService Instance => _instance ??= new SignalRRefreshService();

    /// <summary>Which modules the signed-in user can open. Decides whether a notification row
    /// offers "Open".</summary>
    private static IReadOnlyList<ModuleTile> _availableModules = Array.Empty<ModuleTile>();

    /// <summary>
    /// The modules are copied so later changes to the caller's sequence do not change what is
    /// routable.
    /// </summary>
    public static void SetAvailableModules(IEnumerable<ModuleTile> modules) =>
        _availableModules = modules.ToArray();

    /// <summary>The home page for a category, if it has one and its module is enabled among the
    /// user's available modules.</summary>
    private static bool TryHomePage(string? category, out HomePage? home)
    {
        home = null;
        if (category == null || !CategoryHomePages.TryGetValue(category, out var candidate))
            return false;
        // The module must be enabled and its Id must match case-insensitively. Until
        // SetAvailableModules is called the list is empty, so no category routes.
        if (!_availableModules.Any(module => module.Enabled
                && string.Equals(module.Id, candidate.ModuleId, StringComparison.OrdinalIgnoreCase)))
            return false;
        home = candidate;
        return true;
    }

    public static bool HasPageFor(string? category) => TryHomePage(category, out _);

    public static string OpenLabelFor(string? category, string? entityId)
    {
        if (!TryHomePage(category, out var home))
            return "Open";
        // When the entity id names a record, the button stays "Open" because the record itself
        // opens. Otherwise it names the page, e.g. "Open Alarms".
        return !home!.EntityIsRecord || string.IsNullOrWhiteSpace(entityId)
            ? "Open " + home.Title
            : "Open";
    }

    /// <summary>
    /// Returns NotRoutable for an unknown category and for one whose module is not enabled. Nothing
    /// is created or navigated in that case.
    /// </summary>
    public static async Task<NotificationOpenOutcome> OpenNotificationAsync(string? category, string? entityId)
    {
        if (!TryHomePage(category, out var home))
            return NotificationOpenOutcome.NotRoutable;

        // While leaving the current page is held, a rerun of this same call is handed over and
        // Held is returned. No page has been created yet at that point.
        if (NavigationService.Instance.IsLeaveHeld(() => _ = OpenNotificationAsync(category, entityId)))
            return NotificationOpenOutcome.Held;

        // Every view model listed in CategoryHomePages needs a public parameterless constructor
        // and must derive from ObservableObject, or this line throws.
        var page = (ObservableObject)Activator.CreateInstance(home!.ViewModel)!;

        // The fresh page loads below, so any stale mark for its categories is cleared here or
        // the next navigation to it would reload it a second time.
        Instance.DropStaleCategoriesFor(page.GetType());

        NavigationService.Instance.NavigateTo(page, home.Title);

        // OpenRecordAsync needs the list populated first.
        await LoadPageAsync(page);

        if (!home.EntityIsRecord || string.IsNullOrWhiteSpace(entityId))
            return NotificationOpenOutcome.PageOpened;

        // A page that does not implement IOpensRecord reports RecordMissing, because the && stops
        // before OpenRecordAsync is called.
        var opened = page is IOpensRecord opensRecord && await opensRecord.OpenRecordAsync(entityId);
        return opened ? NotificationOpenOutcome.RecordOpened : NotificationOpenOutcome.RecordMissing;
    }

    private void DropStaleCategoriesFor(Type pageType)
    {
        // The snapshot lets categories be removed from the set while looping over it.
        foreach (var category in _staleCategories.ToArray())
        {
            // Indexing cannot miss, because only categories that passed the ContainsKey check in
            // OnNotification ever enter _staleCategories.
            foreach (var vmType in CategoryToVmTypes[category])
            {
                if (!vmType.IsAssignableFrom(pageType))
                    continue;
                _staleCategories.Remove(category);
                break;
            }
        }
    }

    // Category → view-model type. Kept next to the service so adding a module's category is a
    // one-line change here. Order is irrelevant; matching is by IsAssignableFrom().
    private static readonly Dictionary<string, Type[]> CategoryToVmTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["devices"] = new[] { typeof(DevicesViewModel), typeof(DeviceDetailViewModel) },
        ["visitors"] = new[] { typeof(VisitorManagerViewModel), typeof(VisitorDetailViewModel) },
        ["userProfiles"] = new[] { typeof(PersonsViewModel), typeof(MyProfileViewModel), typeof(UserManagementViewModel), typeof(UserDetailViewModel) },
        ["tasks"] = new[] { typeof(TasksViewModel), typeof(TaskDetailViewModel) },
        ["tickets"] = new[] { typeof(TicketsViewModel), typeof(TicketDetailViewModel) },
        ["exitGates"] = new[] { typeof(ExitGatesViewModel) },
        ["accessControl"] = new[] { typeof(ExitGatesViewModel) },
        ["perimeterProtection"] = new[] { typeof(PerimeterProtectionViewModel) },
        ["temperature"] = new[] { typeof(TemperatureViewModel) },
        ["cctv"] = new[] { typeof(CctvViewModel) },
        ["suppliers"] = new[] { typeof(SuppliersViewModel) },
        ["shop"] = new[] { typeof(ShopViewModel) },
        ["safes"] = new[] { typeof(SafesViewModel) },
        ["deliveries"] = new[] { typeof(DeliveriesViewModel) },
        ["locks"] = new[] { typeof(LocksViewModel) },
        ["floorplan"] = new[] { typeof(FloorplanViewModel) },
        ["customers"] = new[] { typeof(CustomerManagerViewModel) },
        ["telemetry"] = new[] { typeof(ClientsViewModel) },
        ["alarms"] = new[] { typeof(AlarmsViewModel), typeof(AlarmDetailViewModel) },
    };

    private const int DebounceMilliseconds = 500;

    public void Start()
    {
        // Calling Start again does not subscribe twice. Stop clears the flag, so Start can
        // subscribe once more.
        if (_subscribed) return;
        NotificationService.Instance.NotificationReceived += OnNotification;
        NavigationService.Instance.PropertyChanged += OnNavigated;
        _subscribed = true;
    }

    public void Stop()
    {
        NotificationService.Instance.NotificationReceived -= OnNotification;
        NavigationService.Instance.PropertyChanged -= OnNavigated;
        _debounce?.Dispose();
        // Parked categories are cleared so nothing reloads on navigation after Stop.
        _staleCategories.Clear();
        _subscribed = false;
    }

    private void OnNotification(global::App.Models.NotificationPayload payload)
    {
        var category = payload.Category;
        if (string.IsNullOrEmpty(category))
            return;

        if (!CategoryToVmTypes.ContainsKey(category))
            return;

        if (NavigationService.Instance.CurrentPage is not { } currentPage)
        {
            // No page is showing — park the category; OnNavigated reloads it once its page is
            // navigated to.
            _staleCategories.Add(category);
            return;
        }

        var pageType = currentPage.GetType();
        var observed = false;
        foreach (var vmType in CategoryToVmTypes[category])
        {
            // IsAssignableFrom also matches subclasses of a listed view model.
            if (!vmType.IsAssignableFrom(pageType)) continue;
            observed = true;
            break;
        }

        if (!observed)
        {
            _staleCategories.Add(category);
            return;
        }

        // Patching is tried before the unsaved-edits check, so a patchable page still takes
        // in-place updates while it is being edited.
        if (currentPage is ISignalRPatchable patchable && patchable.ApplyNotification(payload))
            return; // Patched in place — the page stays on its current screen, no flash.

        // The edit check runs here and again in RefreshCurrentPageAsync, since editing can start
        // during the debounce window.
        if (currentPage is IHasUnsavedEdits dirty && dirty.HasUnsavedEdits)
        {
            _staleCategories.Add(category);
            AppLog.Instance.Info("SignalRRefresh", $"Skipped '{category}' refresh — {pageType.Name} has unsaved edits");
            return;
        }

        // Only the last category of a burst is remembered. If the page turns dirty before the
        // timer fires, only that category is parked.
        _pendingCategory = category;

        // Restart the quiet-period timer on every notification so a burst triggers exactly one reload.
        _debounce?.Dispose();
        // The one-shot timer fires on a thread-pool thread, so the reload is posted to the UI
        // thread. Example: notifications at 0, 200 and 400 ms give one reload at 900 ms.
        _debounce = new Timer(_ => Dispatcher.UIThread.Post(() => _ = RefreshCurrentPageAsync()),
            null, TimeSpan.FromMilliseconds(DebounceMilliseconds), Timeout.InfiniteTimeSpan);
    }

    private void OnNavigated(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NavigationService.CurrentPage)) return;
        // Returns early so that PropertyChanged events for other properties cost nothing when
        // nothing is parked.
        if (_staleCategories.Count == 0) return;

        var page = NavigationService.Instance.CurrentPage;
        if (page == null) return;

        var pageType = page.GetType();
        // Taken as a snapshot because matching categories are removed inside the loop.
        foreach (var category in _staleCategories.ToArray())
        {
            foreach (var vmType in CategoryToVmTypes[category])
            {
                if (!vmType.IsAssignableFrom(pageType)) continue;

                _staleCategories.Remove(category);
                _pendingCategory = category;
                AppLog.Instance.Info("SignalRRefresh",
                    $"Reloading {pageType.Name} — '{category}' events were dropped while it was not showing");

                Dispatcher.UIThread.Post(() => _ = RefreshCurrentPageAsync());
                // A single reload refreshes the whole page, so the search stops at the first
                // category that matches.
                return;
            }
        }
    }

    private async Task RefreshCurrentPageAsync()
    {
        try
        {
            // Re-read on the dispatcher — the page may have changed since this task was queued.
            if (NavigationService.Instance.CurrentPage is not { } page) return;

            if (page is IHasUnsavedEdits dirty && dirty.HasUnsavedEdits)
            {
                // Don't stomp the user's mid-edit state — leave the category stale so the
                // page reloads once it is navigated to again.
                if (_pendingCategory is { } category)
                    _staleCategories.Add(category);
                return;
            }

            await LoadPageAsync(page);
        }
        catch (Exception ex)
        {
            // The refresh task is discarded by its callers, so its failures are logged here rather
            // than left unobserved.
            AppLog.Instance.Error("SignalRRefresh", "Failed to refresh active page", ex);
        }
    }

    private static async Task LoadPageAsync(ObservableObject page)
    {
        // Only a public instance LoadAsync with no parameters that returns exactly Task is used. A
        // page without one, or whose LoadAsync returns Task<T> or ValueTask, is silently not
        // loaded.
        var method = page.GetType().GetMethod("LoadAsync",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
            binder: null, Type.EmptyTypes, null);
        if (method?.ReturnType == typeof(Task) &&
            method.Invoke(page, null) is Task task)
            await task;
    }
}
