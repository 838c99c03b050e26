/*
 * Drives the dashboard home screen. It reads the stored module selection and the dashboard
 * modules, builds operational tiles, health control widgets and quick actions from them, then
 * fills in tile values and the Recent Activity lists from separate data requests. Every load and
 * refresh runs under a lease from the refresh lifecycle and through one hydration coordinator, and
 * it re-checks that lease after each await so superseded work stops before touching the view.
 * After a load, a 30-second timer and filtered notifications feed a single background refresh loop
 * per lifecycle, which merges pending requests by strength. Selection edits are saved first and
 * committed to the model only once the save succeeds, and shared sets of verified and failed tile
 * ids decide whether a tile keeps its last value or is blanked.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;
using App.Helpers;

namespace App.ViewModels;

public partial class DashboardViewModel : ObservableObject, IRoutable, IDisposable,
                                          IReorderableSurface
{
    /// <summary>
    /// Fixed route data that identifies this page to the navigation layer through IRoutable; every
    /// instance exposes the same values.
    /// </summary>
    public RouteInfo Route { get; } = new RouteInfo(
        "dashboard", null, PageType.Dashboard, HeaderMode.Dashboard, "Dashboard");

    /// <summary>
    /// Empty until LoadNavigationLayoutCoreAsync runs, which fills it from the signed-in user or
    /// from the dashboard response.
    /// </summary>
    [ObservableProperty]
    private string _greeting = "";

    // Loading state
    [ObservableProperty] private bool _isLoading = true;
    /// <summary>
    /// Set only by RefreshAsync around a full LoadAsync. Changing it re-evaluates RefreshCommand's
    /// CanExecute, so a second manual refresh cannot start while one runs, and it raises
    /// IsNotRefreshing as well.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotRefreshing))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isRefreshing;

    // Responsive layout
    [ObservableProperty] private int _metricColumns = 1;
    /// <summary>
    /// Health-widget column count, taken from the resolver's HealthColumns; it stays 1 until a
    /// positive content width has been reported.
    /// </summary>
    [ObservableProperty] private int _controlColumns = 1;
    /// <summary>
    /// Recent Activity column count, taken from the resolver's ActivityColumns.
    /// </summary>
    [ObservableProperty] private int _listColumns = 1;
    /// <summary>
    /// The four layout flags below are computed properties with no backing field, so each must be
    /// notified here whenever the mode changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPhone), nameof(IsTablet),
                                                  nameof(IsDesktop), nameof(IsNotPhone))]
    private DashboardLayoutMode _layoutMode = DashboardLayoutMode.Desktop;

    /// <summary>
    /// Recomputed by UpdateEmptyDashboardPresentation; true when Tiles holds nothing but the add
    /// card and there are no control or list widgets.
    /// </summary>
    [ObservableProperty] private bool _isDashboardEmpty;
    /// <summary>
    /// The initial text matches the authoritative branch of UpdateEmptyDashboardPresentation, so
    /// the first frame reads as a setup prompt rather than an error.
    /// </summary>
    [ObservableProperty]
    private string _emptyDashboardTitle = "Your dashboard is ready to set up";
    /// <summary>
    /// Swapped for a connectivity message when the selection could not be confirmed by the server.
    /// </summary>
    [ObservableProperty]
    private string _emptyDashboardMessage =
        "Nothing has been lost. Dashboard modules are now yours to choose — pick the ones you " +
        "actually use.";
    /// <summary>
    /// True only when the selection is authoritative and at least one starter module is available;
    /// it gates the starter-set offer on the empty dashboard.
    /// </summary>
    [ObservableProperty] private bool _canOfferStarterSet;

    // Layout
    public bool IsPhone => LayoutMode == DashboardLayoutMode.Phone;
    /// <summary>
    /// Each of these layout flags compares against LayoutMode, so exactly one of phone, tablet or
    /// desktop is true at a time.
    /// </summary>
    public bool IsTablet => LayoutMode == DashboardLayoutMode.Tablet;
    public bool IsDesktop => LayoutMode == DashboardLayoutMode.Desktop;
    public bool IsNotPhone => !IsPhone;
    /// <summary>
    /// Depends on the platform and not on LayoutMode, so a narrow desktop window still shows the
    /// header refresh action.
    /// </summary>
    public bool IsHeaderRefreshActionVisible => PlatformHelper.IsDesktop;
    /// <summary>
    /// Inverse of IsRefreshing, refreshed through the notification declared on that field.
    /// </summary>
    public bool IsNotRefreshing => !IsRefreshing;

    // All modules from the API (for the dialog)
    public List<ModuleTile> AllModules { get; private set; } = new();

    // Tiles for the operational row, plus the "+ Add" card
    public ObservableCollection<ModuleTile> Tiles { get; } = new();

    // Health control widgets per stored selection
    public ObservableCollection<ControlWidgetModel> ControlWidgets { get; } = new();

    // List widgets (recent data lists) — full-width, only shows widgets that have data
    public ObservableCollection<ListWidgetModel> ListWidgets { get; } = new();

    // Cross-surface hydration is observed independently; it never toggles the page loading state.
    [ObservableProperty] private bool _isOperationalLoading;
    /// <summary>
    /// Written only through ApplyOperationalPresentation, so it always moves together with the
    /// loading flag and the freshness state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOperationalError))]
    private string? _operationalErrorMessage;
    /// <summary>
    /// Drives both the fresh and the stale flags; any other freshness value leaves both of them
    /// false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOperationalDataFresh), nameof(IsOperationalDataStale))]
    private OperationalDataFreshness _operationalFreshness;
    /// <summary>
    /// Starts with the message from the initial presentation, so the text is consistent before the
    /// first hydration runs.
    /// </summary>
    [ObservableProperty]
    private string _operationalFreshnessMessage = OperationalHydrationPresentation.Initial.FreshnessMessage;

    // QUICK ACTIONS: chosen by the module classifier from all modules, for the Home quick-actions grid.
    public ObservableCollection<ModuleTile> QuickActions { get; } = new();

    // RECENT ACTIVITY
    [ObservableProperty] private ListWidgetModel? _selectedActivityWidget;
    /// <summary>
    /// Each of these points at the staged list widget with a fixed id, or holds null when that list
    /// had no entries or its request failed; all three are reassigned together at the end of
    /// LoadListWidgetsCoreAsync.
    /// </summary>
    [ObservableProperty] private ListWidgetModel? _recentAlarmsWidget;
    [ObservableProperty] private ListWidgetModel? _recentTicketsWidget;
    [ObservableProperty] private ListWidgetModel? _recentTasksWidget;

    /// <summary>
    /// Any non-blank message turns on HasDashboardError; it is cleared at the start of each full or
    /// navigation load.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDashboardError))]
    private string? _dashboardErrorMessage;
    /// <summary>
    /// A non-blank message both shows the activity error and suppresses the empty state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActivityError), nameof(IsActivityEmpty))]
    private string? _activityErrorMessage;
    /// <summary>
    /// True while LoadListWidgetsCoreAsync runs, so the empty state never flashes during a load.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActivityEmpty))]
    private bool _isActivityLoading;
    /// <summary>
    /// Set from whether any list widget was committed in the last activity load.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActivityEmpty))]
    private bool _hasActivityItems;

    /// <summary>
    /// Whitespace-only messages count as no error.
    /// </summary>
    public bool HasDashboardError
    {
        get { return !string.IsNullOrWhiteSpace(DashboardErrorMessage); }
    }
    /// <summary>
    /// Whitespace-only messages count as no error, matching HasDashboardError.
    /// </summary>
    public bool HasActivityError
    {
        get { return !string.IsNullOrWhiteSpace(ActivityErrorMessage); }
    }
    /// <summary>
    /// The empty state needs all three conditions, so it stays hidden while loading and whenever an
    /// error is on screen.
    /// </summary>
    public bool IsActivityEmpty
    {
        get { return !IsActivityLoading && !HasActivityError && !HasActivityItems; }
    }
    /// <summary>
    /// Whitespace-only messages count as no error, like the other error flags.
    /// </summary>
    public bool HasOperationalError
    {
        get { return !string.IsNullOrWhiteSpace(OperationalErrorMessage); }
    }
    /// <summary>
    /// Any freshness value other than Fresh makes this false.
    /// </summary>
    public bool IsOperationalDataFresh
    {
        get { return OperationalFreshness == OperationalDataFreshness.Fresh; }
    }
    /// <summary>
    /// Stale is set by the hydration transitions, not directly by this class.
    /// </summary>
    public bool IsOperationalDataStale
    {
        get { return OperationalFreshness == OperationalDataFreshness.Stale; }
    }

    // SEARCH
    [ObservableProperty]
    private string _searchText = "";

    // Polling (30s = "live" indicator updates)
    private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// All server access goes through these delegates; the parameterless constructor binds them to
    /// ApiService and the module selection store, while the second constructor accepts any set.
    /// </summary>
    private readonly DashboardDataRequests _requests;
    /// <summary>
    /// Guards the polling timer, the debounce timer, the notification subscription and
    /// _isPollingActive.
    /// </summary>
    private readonly object _pollingSync = new();
    /// <summary>
    /// Guards the pending refresh kind, the owned background task and its generation, which
    /// QueueBackgroundRefresh and the refresh loop read and write together.
    /// </summary>
    private readonly object _backgroundRefreshSync = new();
    /// <summary>
    /// One-permit gate that lets only one row reorder run at a time.
    /// </summary>
    private readonly SemaphoreSlim _reorderGate = new(1, 1);
    /// <summary>
    /// Ids of tiles whose value came from a successful observation. Locking on this set also guards
    /// the failed set below.
    /// </summary>
    private readonly HashSet<string> _verifiedOperationalTileIds =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Ids whose latest observation failed. An id can be in both sets, meaning it keeps its last
    /// verified value but that value is now stale.
    /// </summary>
    private readonly HashSet<string> _failedOperationalTileIds =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Issues the leases that scope every load; operations check IsCurrent against the lease they
    /// started with.
    /// </summary>
    private readonly DashboardRefreshLifecycle _refreshLifecycle = new();
    /// <summary>
    /// Repeating timer created by StartPolling and disposed by StopPollingInfrastructure.
    /// </summary>
    private Timer? _pollingTimer;
    /// <summary>
    /// One-shot 500 ms timer that is replaced on every qualifying notification, so a burst
    /// collapses into one refresh.
    /// </summary>
    private Timer? _signalRDebounce;
    /// <summary>
    /// Remembered so collection changes can recompute columns without a new measure; zero means no
    /// width has been seen yet.
    /// </summary>
    private double _latestPositiveContentWidth;
    /// <summary>
    /// The single running background refresh for the lifecycle generation stored below, or null
    /// when none is running.
    /// </summary>
    private Task? _backgroundRefreshTask;
    private long _backgroundRefreshGeneration;
    /// <summary>
    /// Strongest refresh requested but not yet started; kinds are compared as numbers, so Combined
    /// outranks Operational.
    /// </summary>
    private BackgroundRefreshKind _pendingBackgroundRefresh;
    /// <summary>
    /// Replaced with a new coordinator on every LoadAsync; LoadNavigationAsync keeps the existing
    /// one.
    /// </summary>
    private OperationalHydrationCoordinator _dashboardRefreshCoordinator = new();
    /// <summary>
    /// Read only by the test hook, under _pollingSync.
    /// </summary>
    private bool _isPollingActive;
    private bool _isDisposed;

    // The module selection the dashboard is built from.
    private List<string> _selectedModuleIds = new();

    // False when there is no confirmed selection to work from, so reorder paths
    // must refuse to operate rather than invent one.
    private bool _isSelectionAuthoritative = true;

    // Non-zero while one of our own saves is in flight, so ReloadSelectionAsync
    // doesn't reload the same selection back.
    private int _applyingSelection;
    /// <summary>
    /// Count of reorder drags in progress; while it is above zero, background refreshes are skipped
    /// so tiles are not rebuilt under the user's finger.
    /// </summary>
    private int _activeReorderGestures;
    /// <summary>
    /// Prevents double subscription, since LoadAsync and LoadNavigationAsync call
    /// SubscribeToOrganizationChanges on every run.
    /// </summary>
    private bool _isOrganizationChangeSubscribed;

    // The navigation module selection, when one is stored.
    private List<string>? _navSelectedModuleIds;
    /// <summary>
    /// Its save callback is ApplyBothSelectionsAsync, so choices confirmed in the picker take the
    /// same save-then-commit path as every other selection change.
    /// </summary>
    public ModulePickerViewModel ModulePicker { get; }

    /// <summary>
    /// Exposed as a plain command so the view can bind row drops to it.
    /// </summary>
    public IAsyncRelayCommand<string> ReorderRowCommand { get; }

    // Fires after a save reloads the model, so views that cache whatever
    // they last rendered (the shell floating dock) can re-render against
    // the current instance instead of keeping a stale one.
    public event EventHandler? ModuleSelectionChanged;

    /// <summary>
    /// The confirmed module selection, for callers that need the id list rather than the
    /// picker's membership query. An empty result is a real selection, never a signal to
    /// fall back to something else.
    /// </summary>
    public IReadOnlyList<string> SelectedModuleIds => _selectedModuleIds.ToList();

    /// <summary>
    /// False until the server's selection has been read.
    /// </summary>
    public bool CanChangeSelection => _isSelectionAuthoritative;

    /// <summary>
    /// Null when no navigation selection is stored; otherwise the caller gets a copy, not the live
    /// list.
    /// </summary>
    public IReadOnlyCollection<string>? NavSelectedModuleIds => _navSelectedModuleIds?.ToList();

    /// <summary>
    /// Toggles one module: adds it at the end of the selection, or removes it.
    /// Returns null on success, or the persistence error to surface.
    /// </summary>
    public Task<string?> ToggleModuleAsync(string? moduleId)
    {
        // A blank id is ignored and reported as success, and nothing is saved.
        if (string.IsNullOrWhiteSpace(moduleId))
        {
            return Task.FromResult<string?>(null);
        }

        // A present id is removed with ordinal matching, and an absent one is appended at the end.
        // For example, with [a, b], toggling a gives [b] and toggling c gives [a, b, c].
        var proposed = _selectedModuleIds.Contains(moduleId)
            ? _selectedModuleIds.Where(id => !string.Equals(id, moduleId, StringComparison.Ordinal)).ToList()
            : [.. _selectedModuleIds, moduleId];

        // The in-memory selection changes only if this save succeeds.
        return ApplySelectionAsync(proposed);
    }

    /// <summary>
    /// Unlike calling ApplySelectionAsync with one list, this path passes a navigation list, which
    /// then replaces the stored navigation selection.
    /// </summary>
    public Task<string?> ApplyBothSelectionsAsync(IEnumerable<string> moduleIds,
        IEnumerable<string> navModuleIds) => ApplySelectionAsync(moduleIds, navModuleIds);

    /// <summary>
    /// Appends the starter modules that are not already on the dashboard.
    /// </summary>
    [RelayCommand]
    private async Task AddStarterSetAsync()
    {
        // Built from AllModules, so the list is empty until the first layout load has run.
        var starter = StarterModuleIds();
        // When there are no starter modules there is nothing to add, so no save is attempted.
        if (starter.Count == 0)
        {
            return;
        }

        // Concat followed by Distinct keeps the current order and appends only the missing
        // starters in classifier order. For example, current [b] with starters [a, b, c] gives [b,
        // a, c].
        var error = await ApplySelectionAsync(
            _selectedModuleIds.Concat(starter).Distinct(StringComparer.Ordinal));
        // A failed save leaves the selection unchanged and shows the returned error on the
        // dashboard.
        if (error is not null)
        {
            DashboardErrorMessage = error;
        }
    }

    /// <summary>
    /// Opens the picker with the current lists; any save from the picker comes back through
    /// ApplyBothSelectionsAsync.
    /// </summary>
    [RelayCommand]
    private Task ChooseModulesAsync() =>
        ModulePicker.OpenAsync(AllModules, _selectedModuleIds, _navSelectedModuleIds);

    /// <summary>
    /// Binds each data request to the shared ApiService; the alarm request always passes false.
    /// </summary>
    public DashboardViewModel() : this(new DashboardDataRequests(
        getDashboardAsync: () => ApiService.Instance.GetDashboardAsync(),
        getVisitorsAsync: () => ApiService.Instance.GetVisitorsAsync(),
        getClientsAsync: () => ApiService.Instance.GetClientsAsync(),
        getTaskItemsAsync: () => ApiService.Instance.GetTaskItemsAsync(),
        getTicketsAsync: () => ApiService.Instance.GetTicketsAsync(),
        getCustomerStatisticsAsync: () => ApiService.Instance.GetCustomerStatisticsAsync(),
        getAlarmItemsAsync: () => ApiService.Instance.GetAlarmItemsAsync(false),
        async () =>
        {
            // The selection is reported as chosen only when the store is server-backed; otherwise
            // the locally known lists come back unconfirmed, and the rest of this class reads that
            // through IsAuthoritative.
            var selection = DashboardModuleSelection.Instance;
            await selection.LoadAsync();
            return selection.IsServerBacked
                ? DashboardModuleSelectionResult.Chosen(selection.Selected, selection.NavSelected)
                : DashboardModuleSelectionResult.Unconfirmed(
                    selection.Selected, selection.NavSelected);
        },
        (moduleIds, navModuleIds) =>
            DashboardModuleSelection.Instance.SetAsync(moduleIds, navModuleIds)))
    {
    }

    /// <summary>
    /// A null request set throws at once, because every load depends on it.
    /// </summary>
    public DashboardViewModel(DashboardDataRequests requests)
    {
        _requests = requests ?? throw new ArgumentNullException(nameof(requests));
        // The picker is created here, not in a field initializer, because it needs an instance
        // method as its save callback.
        ModulePicker = new ModulePickerViewModel(ApplyBothSelectionsAsync);
        // Null or empty row keys are ignored. Concurrent command executions are allowed because
        // ReorderRowAsync serializes through _reorderGate itself.
        ReorderRowCommand = new AsyncRelayCommand<string>(async rowKey =>
        {
            if (!string.IsNullOrEmpty(rowKey))
            {
                await ReorderRowAsync(rowKey);
            }
        }, AsyncRelayCommandOptions.AllowConcurrentExecutions);
        // Subscribes at construction; StopPolling unsubscribes, and the next LoadAsync or
        // LoadNavigationAsync subscribes again.
        SubscribeToOrganizationChanges();

        // Recalculate columns when Tiles or ControlWidgets are populated async (e.g. after API load)
        Tiles.CollectionChanged += (_, _) => RecomputeColumnsForLatestWidth();
        // Counts feed the layout resolver, so any widget collection change recomputes columns;
        // this does nothing until a positive width is known.
        ControlWidgets.CollectionChanged += (_, _) => RecomputeColumnsForLatestWidth();
        // Same recompute for list widgets, whose count affects the activity column count.
        ListWidgets.CollectionChanged += (_, _) => RecomputeColumnsForLatestWidth();
    }

    /// <summary>
    /// Idempotent through the flag, and it never subscribes again after disposal.
    /// </summary>
    private void SubscribeToOrganizationChanges()
    {
        if (_isDisposed || _isOrganizationChangeSubscribed)
        {
            return;
        }

        // OrganizationChanged lives on the AuthService instance, while SessionEnded is a static
        // event.
        AuthService.Instance.OrganizationChanged += OnOrganizationChanged;
        AuthService.SessionEnded += OnSessionEnded;
        _isOrganizationChangeSubscribed = true;
    }

    /// <summary>
    /// Safe to call more than once; without an active subscription it does nothing.
    /// </summary>
    private void UnsubscribeFromOrganizationChanges()
    {
        if (!_isOrganizationChangeSubscribed)
        {
            return;
        }

        // The flag is cleared before detaching, so a handler already running sees the view model
        // as unsubscribed and skips its reload.
        _isOrganizationChangeSubscribed = false;
        AuthService.Instance.OrganizationChanged -= OnOrganizationChanged;
        AuthService.SessionEnded -= OnSessionEnded;
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, and LoadAsync reports its own failures
    /// through logging and DashboardErrorMessage.
    /// </summary>
    private void OnOrganizationChanged(object? sender, OrganizationChangedEventArgs args)
    {
        _ = HandleOrganizationChangedAsync();
    }

    /// <summary>
    /// Ending the session stops polling, ends the lifecycle and detaches from auth events, so no
    /// timer or notification work continues afterwards.
    /// </summary>
    private void OnSessionEnded(bool revokeWatch)
    {
        StopPolling();
    }

    /// <summary>
    /// Does nothing after disposal or after StopPolling has unsubscribed, so a stopped dashboard
    /// does not reload itself.
    /// </summary>
    private Task HandleOrganizationChangedAsync()
    {
        if (_isDisposed || !_isOrganizationChangeSubscribed)
        {
            return Task.CompletedTask;
        }

        // The old organization's data is cleared before reloading. Because the verified set is
        // empty, CaptureVerifiedOperationalTiles keeps no old values, and every tile starts reset.
        ClearOrganizationScopedPresentation();
        return LoadAsync();
    }

    private void ClearOrganizationScopedPresentation()
    {
        // The lock is taken on the verified set because it guards both sets.
        lock (_verifiedOperationalTileIds)
        {
            _verifiedOperationalTileIds.Clear();
            _failedOperationalTileIds.Clear();
        }

        // The picker is closed because its module list belonged to the previous organization.
        ModulePicker.IsOpen = false;
        Tiles.Clear();
        ControlWidgets.Clear();
        ListWidgets.Clear();
        QuickActions.Clear();
        SelectedActivityWidget = null;
        RecentAlarmsWidget = null;
        RecentTicketsWidget = null;
        RecentTasksWidget = null;
    }

    /// <summary>
    /// Test hook that reads the polling flag under the same lock that writes it.
    /// </summary>
    internal bool IsPollingActiveForTesting
    {
        get { lock (_pollingSync) { return _isPollingActive; } }
    }

    public void UpdateColumnsForContentWidth(double contentWidth)
    {
        // Non-positive widths are ignored, so a width of 0 keeps the last computed layout.
        if (contentWidth <= 0)
        {
            return;
        }

        // The width is stored so later collection changes can recompute without a new measure.
        _latestPositiveContentWidth = contentWidth;
        RecomputeColumnsForLatestWidth();
    }

    private void RecomputeColumnsForLatestWidth()
    {
        // Before any positive width has arrived, collection changes leave the default
        // single-column layout in place.
        if (_latestPositiveContentWidth <= 0)
        {
            return;
        }

        // The tile count includes the add card, so the resolver sees one more tile than the number
        // of selected modules.
        var layout = DashboardLayoutResolver.Resolve(
            _latestPositiveContentWidth,
            Tiles.Count,
            ControlWidgets.Count,
            ListWidgets.Count);

        // Each assignment raises its own change notification; setting LayoutMode also raises the
        // four derived layout flags.
        LayoutMode = layout.Mode;
        MetricColumns = layout.MetricColumns;
        ControlColumns = layout.HealthColumns;
        ListColumns = layout.ActivityColumns;
    }

    #region Lifecycle

    /// <summary>
    /// Full reload: make sure auth events are subscribed, stop timers, drop any pending refresh,
    /// start a new lease and coordinator, then run the layout and live data under that lease.
    /// </summary>
    public Task LoadAsync()
    {
        // Throws once disposed, so a late navigation cannot restart a disposed dashboard.
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        SubscribeToOrganizationChanges();
        // Timers are stopped before the restart, so no tick from the previous generation can queue
        // work while the new lease is being created.
        StopPollingInfrastructure();
        lock (_backgroundRefreshSync)
        {
            // Clears any merged request left over from the previous generation.
            _pendingBackgroundRefresh = BackgroundRefreshKind.None;
        }

        // Every operation below carries this lease and re-checks it after each await.
        var lease = _refreshLifecycle.Restart();
        // Operations started from here on go through the new coordinator, so this load is not
        // queued behind work still held by the previous one.
        _dashboardRefreshCoordinator = new OperationalHydrationCoordinator();
        return RunLifecycleOperationAsync(lease, LoadCoreAsync);
    }

    /// <summary>
    /// Order matters: the layout creates the tiles that live data fills in, and IsLoading is
    /// cleared and polling started only after both succeed.
    /// </summary>
    private async Task LoadCoreAsync(DashboardRefreshLease lease)
    {
        // Returns through the cancellation filter below if another load has already replaced this
        // one.
        ThrowIfLifecycleEnded(lease);
        IsLoading = true;
        DashboardErrorMessage = null;

        try
        {
            // Loads the selection and rebuilds tiles and widgets before any live values are
            // fetched.
            await LoadNavigationLayoutCoreAsync(lease);
            await RefreshLiveDashboardCoreAsync(lease);
            ThrowIfLifecycleEnded(lease);
            IsLoading = false;
            // Polling starts only after a successful full load and only for this lease.
            StartPolling(lease);
        }
        catch (OperationCanceledException)
            when (lease.CancellationToken.IsCancellationRequested
                  || !_refreshLifecycle.IsCurrent(lease))
        {
            // Navigation or shutdown superseded this generation; suppress its stale fault.
        }
        catch (Exception ex)
        {
            // Other failures are logged, but the error message and loading flag change only if
            // this lease still owns the screen.
            AppLog.Instance.Error("Dashboard", "LoadAsync failed", ex);
            if (_refreshLifecycle.IsCurrent(lease))
            {
                DashboardErrorMessage = "Dashboard data could not be loaded.";
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Arrival fast path for Dashboard home: loads only the layout (greeting, quick actions,
    /// tiles and control widgets). Live data is loaded later via
    /// <see cref="LoadWidgetDataAsync"/>. The refresh command uses full <see cref="LoadAsync"/>.
    /// </summary>
    public Task LoadNavigationAsync()
    {
        // Same preparation as LoadAsync, except that the coordinator is kept and polling is not
        // started; LoadWidgetDataAsync does that later.
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        SubscribeToOrganizationChanges();
        StopPollingInfrastructure();
        lock (_backgroundRefreshSync)
        {
            _pendingBackgroundRefresh = BackgroundRefreshKind.None;
        }

        // A new lease is taken here, so anything still running from the previous generation stops
        // at its next lease check.
        var lease = _refreshLifecycle.Restart();
        return RunLifecycleOperationAsync(lease, LoadNavigationCoreAsync);
    }

    /// <summary>
    /// Leaves IsLoading true on success; LoadWidgetDataCoreAsync clears it once live data has been
    /// attempted.
    /// </summary>
    private async Task LoadNavigationCoreAsync(DashboardRefreshLease lease)
    {
        ThrowIfLifecycleEnded(lease);
        // Loading is shown from the start of the layout load and is not cleared on success here.
        IsLoading = true;
        DashboardErrorMessage = null;

        try
        {
            // Layout only: no live values are fetched on this path.
            await LoadNavigationLayoutCoreAsync(lease);
        }
        catch (OperationCanceledException)
            when (lease.CancellationToken.IsCancellationRequested ||
                  !_refreshLifecycle.IsCurrent(lease))
        {
            // Navigation superseded this generation; suppress its stale fault.
        }
        catch (Exception ex)
        {
            // As in LoadCoreAsync, the failure is logged and surfaced only if this lease is still
            // current.
            AppLog.Instance.Error("Dashboard", "Navigation load failed", ex);
            if (_refreshLifecycle.IsCurrent(lease))
            {
                DashboardErrorMessage = "Dashboard data could not be loaded.";
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Builds quick actions, tiles and control widgets from the selection and the dashboard
    /// modules. Passing reloadSelection as false keeps the in-memory selection, which
    /// RebuildForSelectionAsync relies on after a save.
    /// </summary>
    private async Task LoadNavigationLayoutCoreAsync(
        DashboardRefreshLease lease,
        bool reloadSelection = true)
    {
        // Keep the values of already verified tiles while the layout is rebuilt;
        // the rest are reset until live hydration proves them again.
        var previouslyVerifiedOperationalTiles = CaptureVerifiedOperationalTiles();

        // When this is skipped, the selection set by a successful save stays in force instead of
        // being re-read.
        if (reloadSelection)
        {
            // The selection and its authority flag are replaced together, so a later reorder sees
            // a consistent pair.
            var selection = await _requests.GetSelectedModulesAsync();
            _selectedModuleIds = selection.Modules.ToList();
            _navSelectedModuleIds = selection.NavModules?.ToList();
            _isSelectionAuthoritative = selection.IsAuthoritative;
        }

        // The lease is checked only after both awaits, so a superseded load never writes the
        // greeting or the lists.
        var dashboard = await _requests.GetDashboardAsync();
        ThrowIfLifecycleEnded(lease);

        // Greeting uses the signed-in identity when there is one, otherwise the
        // user from the dashboard response.
        var b2cUser = AuthService.Instance.CurrentUser;
        // The signed-in identity takes priority over the user returned in the dashboard response.
        Greeting = b2cUser != null
            ? "Welcome, " + b2cUser.FriendlyName
            : "Welcome, " + dashboard.User.DisplayName;
        // The same role rules as IsPlaceable apply here: productManager needs a supervisor and
        // customerManager needs customer rights, so the picker and quick actions never offer them
        // otherwise.
        AllModules = dashboard.Modules
            .Where(m => m.Id != "productManager" || AuthService.Instance.IsSupervisor)
            .Where(m => m.Id != "customerManager" || AuthService.Instance.CanManageCustomers)
            .ToList();

        // QUICK ACTIONS: chosen by the classifier from AllModules — never Tiles (operational),
        // so tile removal doesn't remove quick actions.
        QuickActions.Clear();
        // Quick actions come from AllModules, not Tiles, so removing a tile does not remove its
        // quick action.
        foreach (var module in DashboardModuleClassifier.SelectQuickActions(AllModules))
        {
            QuickActions.Add(module);
        }

        // TILES: Build from saved selection
        var allById = new Dictionary<string, ModuleTile>(StringComparer.Ordinal);
        // Built from the unfiltered module list; for a duplicate id, TryAdd keeps the first
        // module.
        foreach (var module in dashboard.Modules)
        {
            allById.TryAdd(module.Id, module);
        }

        // Tiles follow selection order. Unknown, disabled, add, role-blocked and health ids are
        // skipped. A verified tile keeps its previous record and value, while any other tile is
        // reset, so values appear only once proved.
        Tiles.Clear();
        foreach (var id in _selectedModuleIds)
        {
            if (allById.TryGetValue(id, out var module) &&
                IsPlaceable(module) &&
                !DashboardModuleClassifier.IsHealth(module.Id))
            {
                Tiles.Add(
                    previouslyVerifiedOperationalTiles.TryGetValue(module.Id, out var verifiedTile)
                        ? verifiedTile
                        : ResetUnverifiedOperationalValue(module));
            }
        }

        // The add card is appended last, after every selected tile, when the dashboard supplies
        // one.
        var addModule = dashboard.Modules.FirstOrDefault(m => m.IsAdd);
        if (addModule != null)
        {
            Tiles.Add(addModule);
        }

        // CONTROL WIDGETS: Rebuild from health/environment selections.
        ControlWidgets.Clear();
        foreach (var id in _selectedModuleIds)
        {
            if (allById.TryGetValue(id, out var module) &&
                IsPlaceable(module) &&
                DashboardModuleClassifier.IsHealth(module.Id))
            {
                ControlWidgets.Add(CreateControlWidget(module));
            }
        }

        // Runs after Tiles is rebuilt, so ids no longer on the dashboard leave both the verified
        // and the failed sets.
        PruneOperationalBookkeepingToSelection();
        // The empty state and starter offer must follow the rebuilt collections and the new
        // authority flag.
        UpdateEmptyDashboardPresentation();
    }

    /// <summary>
    /// A module is placed only when it is enabled, is not the add card, and passes the same role
    /// checks used for AllModules.
    /// </summary>
    private static bool IsPlaceable(ModuleTile module)
    {
        return module.Enabled &&
               !module.IsAdd &&
               (module.Id != "customerManager" || AuthService.Instance.CanManageCustomers) &&
               (module.Id != "productManager" || AuthService.Instance.IsSupervisor);
    }

    /// <summary>
    /// Exact id match; it reads the current Tiles, so a module the layout skipped is treated as
    /// absent.
    /// </summary>
    private bool HasTile(string moduleId) => Tiles.Any(tile => tile.Id == moduleId);

    /// <summary>
    /// Also runs after every activity load, because list widgets count toward the empty state.
    /// </summary>
    private void UpdateEmptyDashboardPresentation()
    {
        // All returns true for an empty Tiles collection, so a dashboard without even an add card
        // still counts as empty.
        IsDashboardEmpty = Tiles.All(tile => tile.IsAdd) &&
                           ControlWidgets.Count == 0 &&
                           ListWidgets.Count == 0;

        // An unconfirmed selection shows a connection problem instead of a setup prompt.
        EmptyDashboardTitle = _isSelectionAuthoritative
            ? "Your dashboard is ready to set up"
            : "Your dashboard could not be loaded";
        EmptyDashboardMessage = _isSelectionAuthoritative
            ? "Nothing has been lost. Dashboard modules are now yours to choose — pick the ones you " +
              "actually use."
            : "We could not reach the server to find out which modules you use. Check your connection " +
              "and pull down to retry — the dashboard cannot be changed until it has loaded.";
        // The starter set is never offered on an unconfirmed selection, because saving it would
        // replace a selection the server never confirmed.
        CanOfferStarterSet = _isSelectionAuthoritative && StarterModuleIds().Count > 0;
    }

    /// <summary>
    /// The starter set in the classifier's operational order, narrowed to enabled,
    /// non-nav-only modules the dashboard can host.
    /// </summary>
    private List<string> StarterModuleIds() =>
        DashboardModuleClassifier.OrderOperational(
                AllModules.Where(module =>
                    module.Enabled && !module.IsNavOnly && !module.IsAdd))
            .Select(module => module.Id)
            .ToList();

    #endregion

    #region Live Refresh

    /// <summary>
    /// Refreshes the live tile values and list-widget (Recent Activity) data off the
    /// show path, then starts polling.
    /// The home refresh command uses <see cref="RefreshLiveDashboardAsync"/>.
    /// </summary>
    public Task LoadWidgetDataAsync()
    {
        // Runs only while the lifecycle has a current lease; after StopPolling or disposal the
        // call completes without doing anything.
        return _refreshLifecycle.TryCapture(out var lease)
            ? RunLifecycleOperationAsync(lease, LoadWidgetDataCoreAsync)
            : Task.CompletedTask;
    }

    /// <summary>
    /// The finally block clears loading and starts polling even when hydration threw, as long as
    /// this lease is still current.
    /// </summary>
    private async Task LoadWidgetDataCoreAsync(DashboardRefreshLease lease)
    {
        try
        {
            await RefreshLiveDashboardCoreAsync(lease);
            ThrowIfLifecycleEnded(lease);
        }
        finally
        {
            if (_refreshLifecycle.IsCurrent(lease))
            {
                IsLoading = false;
                StartPolling(lease);
            }
        }
    }

    /// <summary>
    /// The lease is checked outside and again inside the lock, so a StopPolling that slips in
    /// between cannot be followed by a new timer.
    /// </summary>
    private void StartPolling(DashboardRefreshLease lease)
    {
        if (!_refreshLifecycle.IsCurrent(lease))
        {
            return;
        }

        lock (_pollingSync)
        {
            if (!_refreshLifecycle.IsCurrent(lease))
            {
                return;
            }

            // 30-second timer to refresh live data
            _pollingTimer?.Dispose();
            // The callback runs on a pool thread and posts to the UI thread. Each tick queues an
            // Operational refresh tied to the lease captured here, which QueueBackgroundRefresh
            // drops once that lease is no longer current.
            _pollingTimer = new Timer(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                    _ = QueueBackgroundRefresh(BackgroundRefreshKind.Operational, lease));
            }, null, PollingInterval, PollingInterval);

            // Subscribe to SignalR notifications for real-time refresh
            NotificationService.Instance.NotificationReceived -= OnSignalRNotification;
            // Removing the handler before adding it keeps repeated StartPolling calls to a single
            // subscription.
            NotificationService.Instance.NotificationReceived += OnSignalRNotification;
            // Read only by the test hook, under this lock.
            _isPollingActive = true;
        }
    }

    /// <summary>
    /// Besides stopping timers, this ends the lifecycle and detaches from auth events; nothing runs
    /// again until LoadAsync or LoadNavigationAsync.
    /// </summary>
    public void StopPolling()
    {
        UnsubscribeFromOrganizationChanges();
        _refreshLifecycle.Stop();
        lock (_backgroundRefreshSync)
        {
            _pendingBackgroundRefresh = BackgroundRefreshKind.None;
        }

        StopPollingInfrastructure();
    }

    /// <summary>
    /// Repeat calls return at once because of the disposed flag.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // Detaching comes first, so an organization change cannot start a load during teardown.
        UnsubscribeFromOrganizationChanges();
        _isDisposed = true;
        // CanRefresh now returns false, and this makes bound refresh buttons re-query it.
        RefreshCommand.NotifyCanExecuteChanged();
        _refreshLifecycle.Dispose();
        lock (_backgroundRefreshSync)
        {
            _pendingBackgroundRefresh = BackgroundRefreshKind.None;
        }

        // Timers and the notification subscription go away after the lifecycle is disposed.
        StopPollingInfrastructure();
        // A later ReorderRowAsync fails on its disposed check before it could touch the disposed
        // gate. A reorder still awaiting its save holds the gate and releases it when done, so
        // only a free gate is disposed.
        if (_reorderGate.Wait(0))
            _reorderGate.Dispose();
        // Nothing in the class needs finalization afterwards; this only skips any finalizer.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Stops timers and notifications without touching the lifecycle, so the load methods can use
    /// it before taking a new lease.
    /// </summary>
    private void StopPollingInfrastructure()
    {
        lock (_pollingSync)
        {
            _pollingTimer?.Dispose();
            _pollingTimer = null;
            _signalRDebounce?.Dispose();
            _signalRDebounce = null;
            NotificationService.Instance.NotificationReceived -= OnSignalRNotification;
            _isPollingActive = false;
        }
    }

    // Notification categories that trigger a dashboard refresh.
    private static readonly HashSet<string> DashboardCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "devices", "stores", "zones", "organizations", "userProfiles", "alarms",
        "tasks", "visitors", "accessControl", "temperature", "invoices",
        "mediaFiles", "storeGroups", "telemetry", "tickets", "customers"
    };

    // Signal-R Notification: For People_Count live updates
    private void OnSignalRNotification(NotificationPayload payload)
    {
        // Fire-and-forget; the people-count path logs its own failures.
        _ = HandleSignalRNotificationAsync(payload);
    }

    /// <summary>
    /// Test hook that runs the same handling and returns its task.
    /// </summary>
    internal Task ProcessSignalRNotificationForTestingAsync(NotificationPayload payload) =>
        HandleSignalRNotificationAsync(payload);

    /// <summary>
    /// Category matching ignores case; a missing or unlisted category is ignored.
    /// </summary>
    private Task HandleSignalRNotificationAsync(NotificationPayload payload)
    {
        if (payload.Category is null || !DashboardCategories.Contains(payload.Category))
        {
            return Task.CompletedTask;
        }

        // Without a current lease the notification is dropped rather than starting a lifecycle.
        if (!_refreshLifecycle.TryCapture(out var lease))
        {
            return Task.CompletedTask;
        }

        // People-count deltas are applied in place inside the current lifecycle
        // instead of triggering the debounced full refresh.
        if (string.Equals(payload.Category, "telemetry", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(payload.Action, "peopleCount", StringComparison.OrdinalIgnoreCase))
        {
            // Telemetry people counts are applied directly and skip the debounce, so the counter
            // updates without a full refresh.
            return ApplyPeopleCountDeltaAsync(payload, lease);
        }

        // Every other category restarts a 500 ms one-shot timer. For example, five notifications
        // 100 ms apart produce one Combined refresh 500 ms after the last one.
        lock (_pollingSync)
        {
            // Re-checked under the lock, so no debounce timer is created after
            // StopPollingInfrastructure has cleared the fields.
            if (!_refreshLifecycle.IsCurrent(lease))
            {
                return Task.CompletedTask;
            }

            _signalRDebounce?.Dispose();
            // The timer fires once, because its period is infinite; the refresh is queued on the
            // UI thread with this lease.
            _signalRDebounce = new Timer(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                    _ = QueueBackgroundRefresh(BackgroundRefreshKind.Combined, lease));
            }, null, TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies a pushed people-count delta in place without waiting for visitor or customer queries.
    /// </summary>
    private async Task ApplyPeopleCountDeltaAsync(NotificationPayload payload,
        DashboardRefreshLease lease)
    {
        // Any failure, including a GetInt32 on a number that does not fit an int, is logged here
        // and not rethrown.
        try
        {
            // A payload without a response body carries no count.
            if (payload.Response is not { } resp)
            {
                return;
            }
            // Only JSON numbers are read; a string such as "12" counts as missing.
            int? inStore = resp.TryGetProperty("todayCurrentInStore", out var inStoreProp) && inStoreProp.ValueKind == System.Text.Json.JsonValueKind.Number
                ? inStoreProp.GetInt32() : null;
            int? delta = resp.TryGetProperty("peopleCountChange", out var deltaProp) && deltaProp.ValueKind == System.Text.Json.JsonValueKind.Number
                ? deltaProp.GetInt32() : null;

            // With neither field present there is nothing to apply.
            if (!inStore.HasValue && !delta.HasValue)
            {
                return;
            }

            // Runs through the coordinator, so the update cannot interleave with a running
            // hydration.
            await RunLifecycleOperationAsync(
                lease,
                currentLease => ApplyPeopleCountUpdateCoreAsync(currentLease, inStore, delta));
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Dashboard", "People count delta failed", ex);
        }
    }
    #endregion

    #region Refresh Actions

    /// <summary>
    /// Background entry point for the Recent Activity card, owning its own loading and
    /// empty states so the card stays live after the page-blocking initial load.
    /// </summary>
    public Task RefreshActivityAsync()
    {
        // Runs only the list widgets, which own the operational presentation themselves on this
        // path.
        return RunActiveLifecycleOperationAsync(
            lease => LoadListWidgetsCoreAsync(lease));
    }

    /// <summary>
    /// Background entry point for every operational tile except alarms, which are
    /// refreshed with the activity list.
    /// </summary>
    public Task RefreshOperationalAsync()
    {
        // Runs only the tile hydration, which owns its own begin and reconcile of the operational
        // presentation.
        return RunActiveLifecycleOperationAsync(
            lease => HydrateLiveDataCoreAsync(lease));
    }

    /// <summary>
    /// Refresh every server-backed Home surface in one ordered background operation.
    /// </summary>
    public Task RefreshLiveDashboardAsync()
    {
        // Runs only while a lease is current; tiles and lists are refreshed in one coordinated
        // pass.
        return RunActiveLifecycleOperationAsync(RefreshLiveDashboardCoreAsync);
    }

    /// <summary>
    /// Updates only the people counter tile from an in-store count or delta,
    /// within the current dashboard lifecycle and without showing a loading state.
    /// </summary>
    public Task ApplyPeopleCountUpdateAsync(int? absoluteValue, int? delta)
    {
        // Same path as a pushed people-count update, but available to callers that already have
        // the numbers.
        return RunActiveLifecycleOperationAsync(
            lease => ApplyPeopleCountUpdateCoreAsync(lease, absoluteValue, delta));
    }

    /// <summary>
    /// Test hook that maps the flag to Combined or Operational and queues it under the current
    /// lease.
    /// </summary>
    internal Task QueueBackgroundRefreshForTestingAsync(bool includeActivity)
    {
        return _refreshLifecycle.TryCapture(out var lease)
            ? QueueBackgroundRefresh(
                includeActivity ? BackgroundRefreshKind.Combined : BackgroundRefreshKind.Operational,
                lease)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Shared by the public refresh methods: without a current lease they complete without doing
    /// anything.
    /// </summary>
    private Task RunActiveLifecycleOperationAsync(
        Func<DashboardRefreshLease, Task> operation)
    {
        return _refreshLifecycle.TryCapture(out var lease)
            ? RunLifecycleOperationAsync(lease, operation)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Runs the operation through the coordinator with the lease's token. Cancellation caused by a
    /// superseded lease is swallowed here, while every other exception propagates to the caller.
    /// </summary>
    private async Task RunLifecycleOperationAsync(
        DashboardRefreshLease lease,
        Func<DashboardRefreshLease, Task> operation)
    {
        try
        {
            // The shared coordinator serializes every hydration surface.
            await _dashboardRefreshCoordinator.RunAsync(
                _ => operation(lease),
                lease.CancellationToken);
        }
        catch (OperationCanceledException)
            when (lease.CancellationToken.IsCancellationRequested ||
                  !_refreshLifecycle.IsCurrent(lease))
        {
            // Navigation or shutdown superseded this request and owns the screen now.
        }
    }

    /// <summary>
    /// Turns a stale lease into an OperationCanceledException carrying the lease's token, which the
    /// catch filters throughout this class recognise and swallow.
    /// </summary>
    private void ThrowIfLifecycleEnded(DashboardRefreshLease lease)
    {
        if (!_refreshLifecycle.IsCurrent(lease))
        {
            throw new OperationCanceledException(lease.CancellationToken);
        }
    }

    /// <summary>
    /// Records the strongest requested catch-up and returns the one owned task for this
    /// lifecycle. New signals raise a combined request instead of launching independent
    /// refreshes, while a loading operation can finish before its successor starts.
    /// </summary>
    private Task QueueBackgroundRefresh(BackgroundRefreshKind kind, DashboardRefreshLease lease)
    {
        // Skip background refreshes while a reorder gesture is in progress.
        if (Interlocked.CompareExchange(ref _activeReorderGestures, 0, 0) > 0)
        {
            // Skipped during a drag; the request is dropped, not deferred, and the next timer tick
            // or notification asks again.
            return Task.CompletedTask;
        }

        // Stays null when an existing loop for this generation absorbs the request.
        TaskCompletionSource? ownedCompletion = null;
        Task task;
        lock (_backgroundRefreshSync)
        {
            // A request from an old generation is dropped.
            if (!_refreshLifecycle.IsCurrent(lease))
            {
                return Task.CompletedTask;
            }

            // Merge by strength: a pending Operational plus a new Combined becomes Combined, while
            // a pending Combined absorbs a new Operational.
            _pendingBackgroundRefresh = (BackgroundRefreshKind)Math.Max(
                (int)_pendingBackgroundRefresh,
                (int)kind);
            // The running loop for this generation will pick up the raised kind, so the caller
            // gets that loop's task instead of a second loop.
            if (_backgroundRefreshTask is not null &&
                _backgroundRefreshGeneration == lease.Generation)
            {
                return _backgroundRefreshTask;
            }

            // Continuations run asynchronously, so code awaiting this task does not run inline
            // inside TrySetResult in the loop's finally block.
            ownedCompletion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            task = ownedCompletion.Task;
            _backgroundRefreshTask = task;
            _backgroundRefreshGeneration = lease.Generation;
        }

        // The loop is started outside the lock and its task discarded; callers await the
        // completion task returned below.
        _ = RunBackgroundRefreshLoopAsync(lease, task, ownedCompletion);
        return task;
    }

    /// <summary>
    /// Drains pending requests one after another until none remain, the loop stops owning the slot,
    /// or the lease ends.
    /// </summary>
    private async Task RunBackgroundRefreshLoopAsync(
        DashboardRefreshLease lease,
        Task ownedTask,
        TaskCompletionSource completion)
    {
        try
        {
            while (_refreshLifecycle.IsCurrent(lease))
            {
                BackgroundRefreshKind kind;
                lock (_backgroundRefreshSync)
                {
                    // Stops if a newer loop has taken the slot or the generation has changed.
                    if (!ReferenceEquals(_backgroundRefreshTask, ownedTask) ||
                        _backgroundRefreshGeneration != lease.Generation)
                    {
                        return;
                    }

                    // Takes and clears the pending kind in one step, so a request arriving during
                    // the run is kept for the next pass.
                    kind = _pendingBackgroundRefresh;
                    _pendingBackgroundRefresh = BackgroundRefreshKind.None;
                }

                // Nothing pending, so the loop exits and the finally block releases the slot.
                if (kind == BackgroundRefreshKind.None)
                {
                    break;
                }

                // Combined refreshes tiles and lists; Operational refreshes tiles only.
                if (kind == BackgroundRefreshKind.Combined)
                {
                    await RunLifecycleOperationAsync(
                        lease,
                        RefreshLiveDashboardCoreAsync);
                }
                else
                {
                    await RunLifecycleOperationAsync(
                        lease,
                        currentLease => HydrateLiveDataCoreAsync(currentLease));
                }

                // Loops again only if a request arrived during the run. For example, a timer tick
                // during a Combined pass leaves Operational pending, and one more tile-only pass
                // follows.
                lock (_backgroundRefreshSync)
                {
                    if (!_refreshLifecycle.IsCurrent(lease) ||
                        _pendingBackgroundRefresh == BackgroundRefreshKind.None)
                    {
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so callers awaiting the task still see it
            // complete.
            AppLog.Instance.Error("Dashboard", "Background refresh failed", ex);
        }
        finally
        {
            // The slot is cleared only if this loop still owns it, so a newer loop's state is left
            // alone.
            lock (_backgroundRefreshSync)
            {
                if (ReferenceEquals(_backgroundRefreshTask, ownedTask))
                {
                    _backgroundRefreshTask = null;
                    _pendingBackgroundRefresh = BackgroundRefreshKind.None;
                }
            }

            // Always signalled, even after a failure or an early return.
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Begins the operational presentation once, runs tiles and then lists against shared requests,
    /// and reconciles once at the end.
    /// </summary>
    private async Task RefreshLiveDashboardCoreAsync(DashboardRefreshLease lease)
    {
        ThrowIfLifecycleEnded(lease);
        ApplyOperationalPresentation(
            OperationalHydrationTransitions.Begin(CurrentOperationalPresentation()));
        try
        {
            // Recent Activity and the task/ticket operational tiles all read these exact endpoints.
            // Start the single owned requests together instead of issuing duplicate requests.
            var sharedTaskItemsRequest = HasTile("taskManager")
                ? StartRequest(_requests.GetTaskItemsAsync)
                : null;
            // Each shared request starts only when its tile exists; with a tickets tile, both the
            // tile count and Recent Tickets read this one response.
            var sharedTicketsRequest = HasTile("tickets")
                ? StartRequest(_requests.GetTicketsAsync)
                : null;

            // Passing false stops the inner calls from beginning and reconciling the presentation
            // separately; this method does both around them.
            await HydrateLiveDataCoreAsync(
                lease,
                sharedTaskItemsRequest,
                sharedTicketsRequest,
                ownsOperationalPresentation: false);
            // The list load runs after the tiles, reusing the same task and ticket responses.
            await LoadListWidgetsCoreAsync(
                lease,
                sharedTaskItemsRequest,
                sharedTicketsRequest,
                ownsOperationalPresentation: false);
        }
        finally
        {
            // Reconciles even after a failure, as long as this lease still owns the screen.
            if (_refreshLifecycle.IsCurrent(lease))
            {
                ReconcileOperationalPresentation();
            }
        }
    }

    // Starts the task and turns synchronous factory failures into a faulted task,
    // observing the fault so an unawaited shared request doesn't go unobserved.
    private static Task<T> StartRequest<T>(Func<Task<T>> request)
    {
        // Runs the factory now; a factory that throws synchronously becomes a faulted task, so
        // awaiting code handles both cases the same way.
        Task<T> task;
        try
        {
            task = request();
        }
        catch (Exception ex)
        {
            task = Task.FromException<T>(ex);
        }

        // Reading Exception marks a fault as observed. The continuation runs only when the task
        // faults, so a shared request that is never awaited does not leave an unobserved
        // exception.
        task.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously |
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled,
            TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Synchronous work wrapped in a completed task, so it can run through the coordinator like the
    /// other operations.
    /// </summary>
    private Task ApplyPeopleCountUpdateCoreAsync(
        DashboardRefreshLease lease,
        int? absoluteValue,
        int? delta)
    {
        ThrowIfLifecycleEnded(lease);
        try
        {
            var applied = false;
            // An absolute count takes priority over a delta and is applied even to an unverified
            // tile, since it is a complete value.
            if (absoluteValue.HasValue)
            {
                // applied becomes true only if the transform runs, which happens only when the
                // clients tile is on the dashboard.
                ReplaceTile("clients", tile =>
                {
                    applied = true;
                    return tile with { Value = absoluteValue.Value, ValueLabel = "in store" };
                });
            }
            else if (delta.HasValue && IsOperationalTileVerified("clients"))
            {
                // A delta is applied only to a verified value; a reset tile has no base to add to.
                ReplaceTile("clients", tile =>
                {
                    // When the projection returns null, the tile is left unchanged and nothing is
                    // marked.
                    var projected = OperationalTileValueProjection.ApplyPeopleCountDelta(
                        tile.Value,
                        delta.Value);
                    if (projected is null)
                    {
                        return tile;
                    }

                    applied = true;
                    return tile with { Value = projected.Value, ValueLabel = "in store" };
                });
            }

            if (applied)
            {
                // The lease is checked again before marking, so a superseded update does not
                // change the bookkeeping.
                ThrowIfLifecycleEnded(lease);
                // Marking the tile verified also clears any earlier failure, and the reconcile
                // then updates the freshness message.
                MarkOperationalTileVerified("clients");
                ReconcileOperationalPresentation();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a bad update does not fault the coordinator
            // run.
            AppLog.Instance.Error("Dashboard", "People count delta failed", ex);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles each present tile in turn. A failure marks only that tile failed and moves on, while
    /// a superseded lease rethrows and stops the remaining tiles.
    /// </summary>
    private async Task HydrateLiveDataCoreAsync(
        DashboardRefreshLease lease,
        Task<List<TaskItem>>? sharedTaskItemsRequest = null,
        Task<List<TicketItem>>? sharedTicketsRequest = null,
        bool ownsOperationalPresentation = true)
    {
        ThrowIfLifecycleEnded(lease);
        if (ownsOperationalPresentation)
        {
            ApplyOperationalPresentation(
                OperationalHydrationTransitions.Begin(CurrentOperationalPresentation()));
        }
        // Visitors
        if (HasTile("personManager"))
        {
            try
            {
                // Only requested when the visitor tile is on the dashboard.
                var visitors = await _requests.GetVisitorsAsync();
                ThrowIfLifecycleEnded(lease);
                // Statuses are compared ignoring case; for example, [checked_in, CHECKED_IN,
                // pre_registered] gives 2 checked in and 1 expected.
                var checkedIn = visitors.Count(v =>
                    string.Equals(v.Status, "checked_in", StringComparison.OrdinalIgnoreCase));
                var preRegistered = visitors.Count(v =>
                    string.Equals(v.Status, "pre_registered", StringComparison.OrdinalIgnoreCase));

                ReplaceTile("personManager", t => t with { 
                    Value = checkedIn,
                    ValueLabel = "Checked In",
                    Value2 = preRegistered,
                    Value2Label = "Expected"
                });
                // Marking the tile verified lets it keep this value through a later layout rebuild
                // or failure.
                MarkOperationalTileVerified("personManager");
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                // Superseded while this observation was in flight; never mark its tile Failed.
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Visitor list fetch failed", ex);
                // An unverified tile is blanked here, while a verified one keeps its last value
                // and is reported as stale.
                MarkOperationalTileFailed("personManager");
            }
        }

        // People counting (in-store)
        if (HasTile("clients"))
        {
            try
            {
                // The in-store figure replaces the tile value, after which pushed deltas can apply
                // to it.
                var clientsData = await _requests.GetClientsAsync();
                ThrowIfLifecycleEnded(lease);
                ReplaceTile("clients", t => t with 
                { 
                    Value = clientsData.InStoreNow,
                    ValueLabel = "in store"
                });
                // Verification here is what allows later pushed deltas to be applied to the
                // counter.
                MarkOperationalTileVerified("clients");
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "People counting hydration failed", ex);
                MarkOperationalTileFailed("clients");
            }
        }

        // Tasks
        if (HasTile("taskManager"))
        {
            try
            {
                // Uses the shared request when one was started; otherwise this call starts its
                // own.
                var tasks = await (sharedTaskItemsRequest ?? StartRequest(_requests.GetTaskItemsAsync));
                ThrowIfLifecycleEnded(lease);
                // new, active and open count as pending, ignoring case; the same number fills the
                // badge and the value.
                var pending = tasks.Count(t =>
                    t.Status.Equals("new", StringComparison.OrdinalIgnoreCase) ||
                    t.Status.Equals("active", StringComparison.OrdinalIgnoreCase) ||
                    t.Status.Equals("open", StringComparison.OrdinalIgnoreCase));
                ReplaceTile("taskManager", t => t with 
                { 
                    Badge = pending,
                    Value = pending,
                    ValueLabel = "pending"
                });
                // A verified count is kept through layout rebuilds and later failures.
                MarkOperationalTileVerified("taskManager");
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Task count hydration failed", ex);
                MarkOperationalTileFailed("taskManager");
            }
        }

        // Tickets
        if (HasTile("tickets"))
        {
            try
            {
                // Uses the shared ticket request when one was started; otherwise this call starts
                // its own.
                var tickets = await (sharedTicketsRequest ?? StartRequest(_requests.GetTicketsAsync));
                ThrowIfLifecycleEnded(lease);
                // Only New and Active tickets are counted, ignoring case.
                var openCount = tickets.Count(t =>
                    string.Equals(t.State, "New", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.State, "Active", StringComparison.OrdinalIgnoreCase));
                ReplaceTile("tickets", t => t with 
                { 
                    Badge = openCount,
                    Value = openCount,
                    ValueLabel = "open"
                });
                MarkOperationalTileVerified("tickets");
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Ticket count hydration failed", ex);
                MarkOperationalTileFailed("tickets");
            }
        }

        // Customers
        if (HasTile("customerManager"))
        {
            try
            {
                // Null statistics are treated as a failed observation rather than as zeros.
                var customerStats = await _requests.GetCustomerStatisticsAsync();
                ThrowIfLifecycleEnded(lease);
                if (customerStats == null)
                {
                    MarkOperationalTileFailed("customerManager");
                }
                else
                {
                    // Expiring contracts go to the badge, while active customers and contracts
                    // become the two values.
                    ReplaceTile("customerManager", t => t with 
                    { 
                        Value = customerStats.ActiveCustomers,
                        ValueLabel = "Customers",
                        Value2 = customerStats.ActiveContracts,
                        Value2Label = "Contracts",
                        Badge = customerStats.ExpiringContracts
                    });
                    MarkOperationalTileVerified("customerManager");
                }
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Customer stats hydration failed", ex);
                MarkOperationalTileFailed("customerManager");
            }
        }

        // A final lease check makes sure a superseded run never reconciles.
        ThrowIfLifecycleEnded(lease);
        if (ownsOperationalPresentation)
        {
            ReconcileOperationalPresentation();
        }
    }

    /// <summary>
    /// Snapshot of the four operational properties, used as the input for the Begin transition.
    /// </summary>
    private OperationalHydrationPresentation CurrentOperationalPresentation()
    {
        return new OperationalHydrationPresentation(
            IsOperationalLoading,
            OperationalErrorMessage,
            OperationalFreshness,
            OperationalFreshnessMessage);
    }

    /// <summary>
    /// Every write to the operational properties goes through here, so the four always change
    /// together.
    /// </summary>
    private void ApplyOperationalPresentation(
        OperationalHydrationPresentation presentation)
    {
        IsOperationalLoading = presentation.IsLoading;
        OperationalErrorMessage = presentation.ErrorMessage;
        OperationalFreshness = presentation.Freshness;
        OperationalFreshnessMessage = presentation.FreshnessMessage;
    }

    private HashSet<string> SnapshotVerifiedOperationalTileIds()
    {
        lock (_verifiedOperationalTileIds)
        {
            // Returns a copy, so callers can read it outside the lock.
            return new HashSet<string>(_verifiedOperationalTileIds, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Verification removes any earlier failure for the same tile.
    /// </summary>
    private void MarkOperationalTileVerified(string tileId)
    {
        lock (_verifiedOperationalTileIds)
        {
            _verifiedOperationalTileIds.Add(tileId);
            _failedOperationalTileIds.Remove(tileId);
        }
    }

    private void MarkOperationalTileFailed(string tileId)
    {
        // A tile that is not on the dashboard has no state to mark.
        if (!HasTile(tileId))
        {
            return;
        }

        var hadVerifiedValue = false;
        lock (_verifiedOperationalTileIds)
        {
            hadVerifiedValue = _verifiedOperationalTileIds.Contains(tileId);
            _failedOperationalTileIds.Add(tileId);
        }

        // A tile that was never verified is reset to blank; a verified one keeps its shown value,
        // now counted as a failed but verified tile.
        if (!hadVerifiedValue)
        {
            ReplaceTile(tileId, ResetUnverifiedOperationalValue);
        }
    }

    private bool IsOperationalTileVerified(string tileId)
    {
        lock (_verifiedOperationalTileIds)
        {
            return _verifiedOperationalTileIds.Contains(tileId);
        }
    }

    /// <summary>
    /// Counts failed tiles and how many of them still show a verified value. For example, failed
    /// {tickets, clients} with clients verified gives Complete(2, 1).
    /// </summary>
    private void ReconcileOperationalPresentation()
    {
        int failedCount;
        int failedVerifiedCount;
        lock (_verifiedOperationalTileIds)
        {
            failedCount = _failedOperationalTileIds.Count;
            failedVerifiedCount = _failedOperationalTileIds.Count(
                _verifiedOperationalTileIds.Contains);
        }

        ApplyOperationalPresentation(
            OperationalHydrationTransitions.Complete(failedCount, failedVerifiedCount));
    }

    /// <summary>
    /// GroupBy guards against duplicate ids in Tiles; the first record for each id wins.
    /// </summary>
    private Dictionary<string, ModuleTile> CaptureVerifiedOperationalTiles()
    {
        var verifiedIds = SnapshotVerifiedOperationalTileIds();
        return Tiles
            .Where(tile => verifiedIds.Contains(tile.Id))
            .GroupBy(tile => tile.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Only live-hydrated tiles are blanked, with badge 0 and both values null; any other tile
    /// comes back unchanged.
    /// </summary>
    private static ModuleTile ResetUnverifiedOperationalValue(ModuleTile tile)
    {
        return LiveHydratedTileIds.Contains(tile.Id)
            ? tile with { Badge = 0, Value = null, Value2 = null }
            : tile;
    }

    // Only these stat tiles are owned by the live hydration observations.
    private static readonly HashSet<string> LiveHydratedTileIds = new(StringComparer.Ordinal)
    {
        "personManager", "clients", "taskManager", "tickets", "customerManager", "alarms"
    };

    // Helper to replace a ModuleTile by id via record 'with'
    private void ReplaceTile(string tileId, Func<ModuleTile, ModuleTile> transform)
    {
        // Only the first match is replaced, and a missing id does nothing. The indexed set raises
        // a Replace change, which the column recompute also observes.
        for (int i = 0; i < Tiles.Count; i++)
        {
            if (Tiles[i].Id == tileId)
            {
                Tiles[i] = transform(Tiles[i]);
                return;
            }
        }
    }

    /// <summary>
    /// False after disposal or while a manual refresh is running.
    /// </summary>
    private bool CanRefresh() => !_isDisposed && !IsRefreshing;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        // Checked again inside the method, because callers can invoke it directly and bypass the
        // command's CanExecute.
        if (!CanRefresh())
        {
            return;
        }

        // A manual refresh is a full LoadAsync, with the refreshing flag covering the whole run.
        IsRefreshing = true;
        try { await LoadAsync(); }
        finally { IsRefreshing = false; }
    }

    /// <summary>
    /// Retry after a dashboard error performs a full reload.
    /// </summary>
    [RelayCommand]
    private Task RetryDashboardAsync() => LoadAsync();

    /// <summary>
    /// Retries only the activity lists.
    /// </summary>
    [RelayCommand]
    private Task RetryActivityAsync() => RefreshActivityAsync();

    /// <summary>
    /// Retries tiles and lists together, not the layout.
    /// </summary>
    [RelayCommand]
    private Task RetryOperationalAsync() => RefreshLiveDashboardAsync();

    [RelayCommand]
    private void SelectActivityWidget(ListWidgetModel? widget)
    {
        // A widget that is no longer in ListWidgets is ignored, so a stale reference cannot become
        // the selection.
        if (widget != null && ListWidgets.Contains(widget))
        {
            SelectedActivityWidget = widget;
        }
    }

    #endregion

    [RelayCommand]
    private Task RemoveTileAsync(ModuleTile? tile)
    {
        // The add card cannot be removed.
        return tile is null || tile.IsAdd ? Task.CompletedTask : RemoveModuleAsync(tile.Id);
    }

    [RelayCommand]
    private Task RemoveControlWidgetAsync(ControlWidgetModel? widget)
    {
        // Removes the widget's module from the selection, the same way a tile is removed.
        return widget != null ? RemoveModuleAsync(widget.Id) : Task.CompletedTask;
    }

    /// <summary>
    /// Removes one card outright — the card's own menu action — rather than deselecting
    /// it through the picker.
    /// </summary>
    private async Task RemoveModuleAsync(string moduleId)
    {
        // Removes every occurrence of the id from the selection.
        var proposed = _selectedModuleIds
            .Where(id => !string.Equals(id, moduleId, StringComparison.Ordinal))
            .ToList();

        // The card stays in place unless the save succeeds.
        var error = await ApplySelectionAsync(proposed);
        if (error is not null)
        {
            DashboardErrorMessage = error;
        }
    }

    #region Navigation

    [RelayCommand]
    private async Task OpenTileAsync(ModuleTile tile)
    {
        var nav = NavigationService.Instance;

        // The add card opens the module picker instead of navigating anywhere.
        if (tile.IsAdd)
        {
            await ModulePicker.OpenAsync(AllModules, _selectedModuleIds, _navSelectedModuleIds);
            return;
        }

        // Known ids navigate to a new view model before loading it, so the page appears while its
        // data loads.
        switch (tile.Id)
        {
            case "myProfile":
                var profile = new MyProfileViewModel();
                nav.NavigateTo(profile, "My Profile");
                await profile.LoadAsync();
                break;
            case "userManagement":
                var userMgmt = new UserManagementViewModel();
                nav.NavigateTo(userMgmt, "User Management");
                await userMgmt.LoadAsync();
                break;
            case "storeMode":
                var storeMode = new StoreModeViewModel();
                nav.NavigateTo(storeMode, "Store Mode");
                await storeMode.LoadAsync();
                break;
            case "personManager":
                var vm = new VisitorManagerViewModel();
                nav.NavigateTo(vm, "Visitor Manager");
                await vm.LoadAsync();
                break;
            case "taskManager":
                var taskVm = new TasksViewModel();
                nav.NavigateTo(taskVm, "Task Manager");
                await taskVm.LoadAsync();
                break;
            case "tickets":
                var ticketsVm = new TicketsViewModel();
                nav.NavigateTo(ticketsVm, "Tickets");
                await ticketsVm.LoadAsync();
                break;
            case "alarms":
                var alarmsVm = new AlarmsViewModel();
                nav.NavigateTo(alarmsVm, "Alarms");
                await alarmsVm.LoadAsync();
                break;
            case "clients":
                var clientsVm = new ClientsViewModel();
                nav.NavigateTo(clientsVm, "People Counting");
                await clientsVm.LoadAsync();
                break;
            case "temperature":
                var tempVm = new TemperatureViewModel();
                nav.NavigateTo(tempVm, "Temperature");
                await tempVm.LoadAsync();
                break;
            case "exitGates":
                var exitVm = new ExitGatesViewModel();
                nav.NavigateTo(exitVm, "Exit Gates");
                await exitVm.LoadAsync();
                break;
            case "perimeterProtection":
                var perimVm = new PerimeterProtectionViewModel();
                nav.NavigateTo(perimVm, "Perimeter Protection");
                await perimVm.LoadAsync();
                break;
            case "deviceManager":
                var devVm = new DevicesViewModel();
                nav.NavigateTo(devVm, "Device Manager");
                await devVm.LoadAsync();
                break;
            case "accessRights":
                var acVm = new AccessControlViewModel();
                nav.NavigateTo(acVm, "Access Control");
                await acVm.LoadAsync();
                break;
            case "customerManager":
                var custVm = new CustomerManagerViewModel();
                nav.NavigateTo(custVm, "Customer Manager");
                await custVm.LoadAsync();
                break;
            case "productManager":
                var prodVm = new ProductManagerViewModel();
                nav.NavigateTo(prodVm, "Product Manager");
                await prodVm.LoadAsync();
                break;
            case "dataManager":
                var dataMgrVm = new DataManagerViewModel();
                nav.NavigateTo(dataMgrVm, "Data Manager");
                await dataMgrVm.LoadAsync();
                break;
            case "floorplan":
                var fpVm = new FloorplanViewModel();
                nav.NavigateTo(fpVm, "Floorplan");
                await fpVm.LoadAsync();
                break;
            // Any id without a built-in screen above goes to the drawer when the main view model
            // is available.
            default:
                // The drawer opens every other module's screen (and a placeholder where none exists).
                if (global::App.App.MainVm is { } main)
                {
                    await main.DrawerNavigateCommand.ExecuteAsync(tile.Id);
                    break;
                }
                // Placeholder for modules without a built-in screen
                var placeholder = new PlaceholderViewModel(tile.Title);
                // Without a main view model, a placeholder page titled after the tile is shown
                // instead.
                nav.NavigateTo(placeholder, tile.Title);
                break;
        }
    }

    /// <summary>
    /// Control widgets are projected from the module tile by the health projection.
    /// </summary>
    private static ControlWidgetModel CreateControlWidget(ModuleTile tile) =>
        DashboardHealthProjection.Create(tile);

    [RelayCommand]
    private async Task OpenControlWidgetAsync(ControlWidgetModel widget)
    {
        // Looked up in AllModules, so a module filtered out by role has no entry and nothing
        // opens.
        var tile = AllModules.FirstOrDefault(m => m.Id == widget.Id);
        if (tile != null)
            await OpenTileAsync(tile);
    }

    #endregion

    #region List Widgets (Recent Activity)

    /// <summary>
    /// Builds every list into a staging list and commits it only in the finally block under a
    /// current lease, so a superseded or failed run never half-replaces what is on screen.
    /// </summary>
    private async Task LoadListWidgetsCoreAsync(
        DashboardRefreshLease lease,
        Task<List<TaskItem>>? sharedTaskItemsRequest = null,
        Task<List<TicketItem>>? sharedTicketsRequest = null,
        bool ownsOperationalPresentation = true)
    {
        ThrowIfLifecycleEnded(lease);
        if (ownsOperationalPresentation)
        {
            ApplyOperationalPresentation(
                OperationalHydrationTransitions.Begin(CurrentOperationalPresentation()));
        }
        // The loading state is shown and any earlier activity error cleared before the requests
        // start.
        IsActivityLoading = true;
        ActivityErrorMessage = null;
        // The selected list id is remembered so the same list can be reselected after the rebuild.
        var selectedWidgetId = SelectedActivityWidget?.Id;
        var stagedWidgets = new List<ListWidgetModel>();
        string? activityErrorMessage = null;
        var alarmRequestSucceeded = false;
        var alarmRequestFailed = false;
        var activeAlarmCount = 0;

        try
        {
        // Alarms
        if (HasTile("alarms"))
        {
            try
            {
                // Alarms are not shared with the tile hydration; this list also supplies the
                // alarms tile count.
                var alarmsList = await _requests.GetAlarmItemsAsync();
                ThrowIfLifecycleEnded(lease);
                // Any status other than resolved, closed or done counts as active, ignoring case.
                // For example, [open, resolved, Done] gives 1.
                activeAlarmCount = alarmsList.Count(alarm =>
                    !string.Equals(alarm.Status, "resolved", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(alarm.Status, "closed", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(alarm.Status, "done", StringComparison.OrdinalIgnoreCase));
                // Only the first five alarms, in the order returned, are listed.
                var widget = new ListWidgetModel { Id = "recentAlarms", Title = "Recent Alarms" };
                foreach (var alarm in alarmsList.Take(5))
                {
                    // Only these four exact spellings pick the error icon, while the badge style
                    // below compares after lowercasing.
                    var severityLower = alarm.Priority is not null
                        && (alarm.Priority == "High" || alarm.Priority == "Critical"
                            || alarm.Priority == "critical" || alarm.Priority == "high");
                    widget.Items.Add(new ListWidgetEntry(
                        severityLower ? Material.Icons.MaterialIconKind.AlertCircle : Material.Icons.MaterialIconKind.AlertOutline, severityLower ? "error" : "warning",
                        $"{alarm.Name}: {alarm.Message}",
                        FormatTimestamp(alarm.Timestamp),
                        alarm.Priority,
                        (alarm.Priority ?? "").ToLowerInvariant() switch
                        {
                            "critical" => "error",
                            "high" => "error",
                            "medium" => "warning",
                            "low" => "outline",
                            _ => "outline"
                        }));
                }
                // A list with no entries is not staged, so it has no card.
                if (widget.Items.Count > 0)
                    stagedWidgets.Add(widget);
                // The alarms tile is updated in the finally block, only once the lease is
                // confirmed current.
                alarmRequestSucceeded = true;
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Alarms widget load failed", ex);
                // Each failed list sets the same message; the lists that did succeed are still
                // committed.
                activityErrorMessage = "Some recent activity could not be loaded.";
                alarmRequestFailed = true;
            }
        }

        // Tickets
        if (HasTile("tickets"))
        {
            try
            {
                // Uses the shared ticket request when one was started; otherwise this call starts
                // its own.
                var allTickets = await (sharedTicketsRequest ?? StartRequest(_requests.GetTicketsAsync));
                ThrowIfLifecycleEnded(lease);
                var widget = new ListWidgetModel { Id = "recentTickets", Title = "Recent Tickets" };
                // Matches New and Active with exact case, unlike the case-insensitive tile count.
                foreach (var t in allTickets.Where(t => t.State is "New" or "Active").Take(5))
                {
                    widget.Items.Add(new ListWidgetEntry(
                        Material.Icons.MaterialIconKind.HelpCircle, t.State == "New" ? "primary" : "warning",
                        t.Title,
                        t.CreatedDate != null ? FormatTimestamp(t.CreatedDate) : "",
                        t.State ?? "New",
                        (t.State ?? "").ToLowerInvariant() switch
                        {
                            "new" => "outline",
                            "active" => "primary",
                            "resolved" => "warning",
                            "closed" => "success",
                            _ => "outline"
                        }));
                }
                if (widget.Items.Count > 0)
                    stagedWidgets.Add(widget);
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Tickets widget load failed", ex);
                activityErrorMessage = "Some recent activity could not be loaded.";
            }
        }

        // Tasks
        if (HasTile("taskManager"))
        {
            try
            {
                // Uses the shared task request when one was started; otherwise this call starts
                // its own.
                var tasksList = await (sharedTaskItemsRequest ?? StartRequest(_requests.GetTaskItemsAsync));
                ThrowIfLifecycleEnded(lease);
                var widget = new ListWidgetModel { Id = "recentTasks", Title = "Recent Tasks" };
                // Takes the first five tasks in returned order, whatever their status.
                foreach (var task in tasksList.Take(5))
                {
                    widget.Items.Add(new ListWidgetEntry(
                        Material.Icons.MaterialIconKind.ClockOutline, "text",
                        task.Title,
                        $"Due: {task.DueDate}",
                        task.Status,
                        task.Status.ToLowerInvariant() switch
                        {
                            "new" or "open" => "outline",
                            "active" or "in progress" or "in_progress" => "primary",
                            "resolved" => "warning",
                            "done" or "closed" or "completed" => "success",
                            "overdue" => "error",
                            _ => "outline"
                        }));
                }
                if (widget.Items.Count > 0)
                    stagedWidgets.Add(widget);
            }
            catch (OperationCanceledException)
                when (lease.CancellationToken.IsCancellationRequested ||
                      !_refreshLifecycle.IsCurrent(lease))
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Tasks widget load failed", ex);
                activityErrorMessage = "Some recent activity could not be loaded.";
            }
        }
        }
        finally
        {
            // Nothing is committed for a stale lease, so the previous lists and flags stay as they
            // were.
            if (_refreshLifecycle.IsCurrent(lease))
            {
                ListWidgets.Clear();
                foreach (var widget in stagedWidgets)
                {
                    ListWidgets.Add(widget);
                }

                // The alarms tile is updated only after the lease check, so its value and
                // verification stay in step with the committed lists.
                if (alarmRequestSucceeded)
                {
                    ReplaceTile("alarms", tile => tile with
                    {
                        Value = activeAlarmCount,
                        ValueLabel = "active"
                    });
                    MarkOperationalTileVerified("alarms");
                }
                else if (alarmRequestFailed)
                {
                    MarkOperationalTileFailed("alarms");
                }

                // Reconciled only when this call owns the presentation and an alarm observation
                // took place.
                if (ownsOperationalPresentation && (alarmRequestSucceeded || alarmRequestFailed))
                {
                    ReconcileOperationalPresentation();
                }

                ActivityErrorMessage = activityErrorMessage;
                // The previous selection is kept by id when that list survived; otherwise the
                // first list is selected, or null when there are none.
                SelectedActivityWidget = ListWidgets.FirstOrDefault(widget => widget.Id == selectedWidgetId) ??
                                        ListWidgets.FirstOrDefault();
                RecentAlarmsWidget = ListWidgets.FirstOrDefault(widget => widget.Id == "recentAlarms");
                RecentTicketsWidget = ListWidgets.FirstOrDefault(widget => widget.Id == "recentTickets");
                RecentTasksWidget = ListWidgets.FirstOrDefault(widget => widget.Id == "recentTasks");
                // Together with IsActivityLoading and ActivityErrorMessage, this decides
                // IsActivityEmpty.
                HasActivityItems = ListWidgets.Count > 0;
                IsActivityLoading = false;

                // List widgets count toward the empty dashboard state, so it is recomputed after
                // each commit.
                UpdateEmptyDashboardPresentation();
            }
        }
    }

    [RelayCommand]
    private async Task ViewAllListAsync(ListWidgetModel widget)
    {
        // Navigate to the full module — alarms, tasks, tickets all have their own management screens
        var tileId = widget.Id switch
        {
            "recentAlarms" => "alarms",
            "recentTasks" => "taskManager",
            "recentTickets" => "tickets",
            _ => null
        };
        // Unknown widget ids do nothing.
        if (tileId != null)
        {
            // Only opens when the module is present in AllModules for this user.
            var tile = AllModules.FirstOrDefault(m => m.Id == tileId);
            if (tile != null)
                await OpenTileAsync(tile);
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Persists a new module selection and only commits the model and re-renders once
    /// the server confirms it. Returns null on success, or the error to surface to the user.
    /// </summary>
    public async Task<string?> ApplySelectionAsync(
        IEnumerable<string> moduleIds,
        IEnumerable<string>? navModuleIds = null)
    {
        // Dedupes the module ids with ordinal matching, keeping the first occurrence, while the
        // navigation list is kept as given. The model is committed only after the save returns no
        // error.
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        var applied = moduleIds.Distinct(StringComparer.Ordinal).ToList();
        var appliedNav = navModuleIds?.ToList();
        // Raised before the save, so a ReloadSelectionAsync triggered by this save's own change
        // notice is skipped.
        Interlocked.Increment(ref _applyingSelection);
        try
        {
            var error = await _requests.SetSelectedModulesAsync(applied, appliedNav);
            if (error is not null)
            {
                // On failure nothing in memory changes and the error is shown and returned.
                DashboardErrorMessage = error;
                return error;
            }

            _selectedModuleIds = applied;
            // A null navigation list leaves the current navigation selection untouched.
            if (appliedNav is not null)
            {
                _navSelectedModuleIds = appliedNav;
            }

            // A successful save confirms the selection, which unlocks reordering and the starter
            // offer.
            _isSelectionAuthoritative = true;
            // Rebuilds the layout and live data from the saved lists without re-reading them from
            // the server.
            await RebuildForSelectionAsync();
        }
        finally
        {
            // The counter is decremented even if the rebuild throws.
            Interlocked.Decrement(ref _applyingSelection);
        }

        // Raised only after a successful save and rebuild, never on failure.
        ModuleSelectionChanged?.Invoke(this, EventArgs.Empty);
        return null;
    }

    /// <summary>
    /// Each drag start must be matched by ReorderGestureEnded, because while the count is above
    /// zero background refreshes are skipped.
    /// </summary>
    public void ReorderGestureStarted() => Interlocked.Increment(ref _activeReorderGestures);

    public void ReorderGestureEnded()
    {
        // An unmatched end is clamped back to zero, so a stray call cannot leave the count
        // negative.
        if (Interlocked.Decrement(ref _activeReorderGestures) < 0)
        {
            Interlocked.Exchange(ref _activeReorderGestures, 0);
        }
    }

    public async Task<string?> ReorderRowAsync(string rowKey)
    {
        // After disposal this throws before touching the gate, which Dispose may already have
        // disposed.
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        // Serializes reorders so one gesture's model changes can't interleave with another's.
        await _reorderGate.WaitAsync();
        try
        {
            return await ReorderRowCoreAsync(rowKey);
        }
        finally
        {
            // Released even when the reorder throws, so later reorders are not blocked.
            _reorderGate.Release();
        }
    }

    private async Task<string?> ReorderRowCoreAsync(string rowKey)
    {
        // An unconfirmed selection is never saved over. The rebuild restores the on-screen order
        // before the error is reported.
        if (!_isSelectionAuthoritative)
        {
            await RebuildForSelectionAsync();
            DashboardErrorMessage =
                "Your dashboard cannot be changed until it has loaded. Check your connection and pull " +
                "down to retry.";
            return DashboardErrorMessage;
        }

        // The health row reorders control widgets; any other row reorders the tiles.
        var snapshot = rowKey == "health"
            ? ControlWidgets.Select(widget => widget.Id).ToList()
            : Tiles.Where(tile => !tile.IsAdd).Select(tile => tile.Id).ToList();

        // Fails when the on-screen row no longer matches the stored selection, in which case the
        // stored order is adopted instead.
        if (!DashboardRowOrder.TryReorderRow(_selectedModuleIds, snapshot, out var next))
        {
            // Another action rearranged the dashboard between this gesture starting and
            // ending. Adopt what is on screen rather than overwrite it with the stale order.
            AppLog.Instance.Warn("Dashboard",
                "A dashboard reorder was discarded: the row no longer matches the stored selection.");
            await RebuildForSelectionAsync();
            return "Your dashboard changed while you were moving that card. Try again.";
        }

        // The whole row is one save, so the shell dock — which reads the same stored
        // selection — and this model can never disagree about which card is first.
        Interlocked.Increment(ref _applyingSelection);
        try
        {
            // Passing null leaves the stored navigation selection unchanged.
            var error = await _requests.SetSelectedModulesAsync(next, null);
            if (error is not null)
            {
                // Restore the model to the stored order before reporting the failure.
                await RebuildForSelectionAsync();
                DashboardErrorMessage = error;
                return error;
            }

            // The in-memory selection changes only after the save succeeds; the model is not
            // rebuilt here.
            _selectedModuleIds = next.ToList();
            _isSelectionAuthoritative = true;
            DashboardErrorMessage = null;
        }
        finally
        {
            // The counter is decremented even if the save throws.
            Interlocked.Decrement(ref _applyingSelection);
        }

        return null;
    }

    public async Task ReloadSelectionAsync()
    {
        // Skipped after disposal or while one of this view model's own saves is in flight.
        if (_isDisposed || Interlocked.CompareExchange(ref _applyingSelection, 0, 0) > 0)
        {
            return;
        }

        // Without a current lease there is nothing to reload into.
        if (!_refreshLifecycle.TryCapture(out var lease))
        {
            return;
        }

        // Re-reads the selection and rebuilds the layout, reconciles because pruning may have
        // dropped failed ids, then refreshes live data.
        await RunLifecycleOperationAsync(lease, async capturedLease =>
        {
            await LoadNavigationLayoutCoreAsync(capturedLease);
            ThrowIfLifecycleEnded(capturedLease);
            ReconcileOperationalPresentation();
            await RefreshLiveDashboardCoreAsync(capturedLease);
        });

        // Views that cache the last render update after the reload has run.
        ModuleSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    // Rebuilds the layout and live data from the in-memory selection without
    // reloading the selection from the server.
    private Task RebuildForSelectionAsync()
    {
        // Without a current lease the rebuild is skipped, so a stopped dashboard is not redrawn.
        if (!_refreshLifecycle.TryCapture(out var lease))
        {
            return Task.CompletedTask;
        }

        // Same sequence as ReloadSelectionAsync, but it keeps the in-memory selection just
        // committed or restored.
        return RunLifecycleOperationAsync(lease, async capturedLease =>
        {
            await LoadNavigationLayoutCoreAsync(capturedLease, reloadSelection: false);
            ThrowIfLifecycleEnded(capturedLease);
            ReconcileOperationalPresentation();
            await RefreshLiveDashboardCoreAsync(capturedLease);
        });
    }

    private void PruneOperationalBookkeepingToSelection()
    {
        // The live set is taken from the rebuilt Tiles, including the add card id.
        var live = Tiles.Select(tile => tile.Id).ToHashSet(StringComparer.Ordinal);
        lock (_verifiedOperationalTileIds)
        {
            // Both sets are trimmed under the one lock, so a deselected tile cannot stay verified
            // or failed.
            _verifiedOperationalTileIds.RemoveWhere(id => !live.Contains(id));
            _failedOperationalTileIds.RemoveWhere(id => !live.Contains(id));
        }
    }

    private static string? FormatTimestamp(string? raw)
    {
        // Parsed with the current culture; an unparseable string is returned unchanged, and null
        // stays null.
        if (DateTime.TryParse(raw, out var dt))
        {
            return dt.ToString("MMM dd, HH:mm");
        }
        return raw;
    }

    #endregion

    /// <summary>
    /// The numeric values matter: QueueBackgroundRefresh merges requests with Math.Max, so Combined
    /// must stay above Operational, and None must be zero.
    /// </summary>
    private enum BackgroundRefreshKind
    {
        None = 0,
        Operational = 1,
        Combined = 2,
    }
}
