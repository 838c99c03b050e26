/*
 * Runs an alarms screen with two lists. The active list is loaded whole, and the all-alarms list
 * is loaded in filtered pages of 50 through a continuation token. LoadAsync, which is also the
 * refresh entry point, refills the active list and reloads the first page of the all-alarms list
 * when tab 1 is showing. Switching to tab 1 or changing a filter or the search text also starts
 * that first-page load. Only one first-page load runs at a time: later requests set a pending flag
 * that makes it run again, and a generation counter lets LoadMore drop pages fetched for a
 * replaced list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using App.Models;
using App.Services;

namespace App.ViewModels;

public partial class AlarmsViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Choosing this option means no filter, because the Current*Filter properties send null to the
    /// API in its place.
    /// </summary>
    private const string AllFilterOption = "All";
    private const int PageSize = 50;
    private const int MaxPageSize = 500;

    public IReadOnlyList<string> PriorityFilterOptions { get; } =
    [
        AllFilterOption,
        "Low",
        "Medium",
        "High",
        "Critical"
    ];

    public IReadOnlyList<string> StatusFilterOptions { get; } =
    [
        AllFilterOption,
        "Active",
        "Resolved"
    ];

    public ObservableCollection<Alarm> ActiveAlarms { get; } = [];
    public ObservableCollection<Alarm> AllAlarms { get; } = [];

    [ObservableProperty]
    private int _activeTab;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isLoadingMore;

    [ObservableProperty]
    private bool _hasMore;

    [ObservableProperty]
    private string _selectedPriorityFilter = AllFilterOption;

    [ObservableProperty]
    private string _selectedStatusFilter = AllFilterOption;

    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// Null before any first page is fetched and after the last page arrives, and LoadMore does
    /// nothing while it is null.
    /// </summary>
    private string? _allAlarmsContinuationToken;
    /// <summary>
    /// Cleared by LoadAsync and by filter changes, so the next switch to tab 1 fetches a fresh
    /// first page instead of reusing stale results.
    /// </summary>
    private bool _allAlarmsLoaded;
    private bool _allAlarmsLoading;
    /// <summary>
    /// Set when a first-page load is requested while one is already in flight, and read when that
    /// load finishes.
    /// </summary>
    private bool _pendingAllAlarmsReload;
    /// <summary>
    /// Increased at the start of every first-page load, so a LoadMore that started earlier can tell
    /// its page is outdated.
    /// </summary>
    private int _allAlarmsGeneration;

    /// <summary>
    /// For example, 50 items with more pages gives "50+ results", 1 item with no more gives "1
    /// result", and 0 items gives "0 results".
    /// </summary>
    public string ResultCounterText =>
        $"{AllAlarms.Count}{(HasMore ? "+" : "")} result{(AllAlarms.Count == 1 && !HasMore ? "" : "s")}";

    public async Task LoadAsync()
    {
        IsLoading = true;
        _allAlarmsLoaded = false;
        try
        {
            var active = await ApiService.Instance.GetAlarmItemsAsync(activeOnly: true);

            // Update collections on UI thread
            if (Dispatcher.UIThread.CheckAccess())
            {
                ActiveAlarms.Clear();
                foreach (var a in active) ActiveAlarms.Add(a);
            }
            else
            {
                // Off the UI thread the update is only posted, so ActiveAlarms may still hold the
                // old items while the method carries on.
                Dispatcher.UIThread.Post(() =>
                {
                    ActiveAlarms.Clear();
                    foreach (var a in active) ActiveAlarms.Add(a);
                });
            }

            if (ActiveTab == 1)
            {
                await LoadAllAlarmsFirstPageAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and both lists keep their previous contents.
            Console.WriteLine($"[AlarmsVM] Failed to load alarms: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    public Task RefreshAsync() => LoadAsync();

    partial void OnActiveTabChanged(int value)
    {
        // Skips the fetch when the list is already loaded for the current filters or a load is
        // running.
        if (value == 1 && !_allAlarmsLoaded && !_allAlarmsLoading)
        {
            _ = LoadAllAlarmsFirstPageAsync();
        }
    }

    partial void OnSelectedPriorityFilterChanged(string value) => RefreshAllAlarmsForFilterChange();
    partial void OnSelectedStatusFilterChanged(string value) => RefreshAllAlarmsForFilterChange();
    partial void OnSearchTextChanged(string value) => RefreshAllAlarmsForFilterChange();
    partial void OnHasMoreChanged(bool value) => NotifyResultCounterChanged();

    private void RefreshAllAlarmsForFilterChange()
    {
        _allAlarmsLoaded = false;
        // While a load is running, the change is queued through the pending flag. Off tab 1 only
        // the loaded flag is cleared, so the reload waits until the tab is selected.
        if (ActiveTab == 1 && !_allAlarmsLoading)
        {
            _ = LoadAllAlarmsFirstPageAsync();
            return;
        }

        if (ActiveTab == 1)
        {
            _pendingAllAlarmsReload = true;
        }
    }

    private string? CurrentPriorityFilter =>
        SelectedPriorityFilter == AllFilterOption ? null : SelectedPriorityFilter;

    private string? CurrentStatusFilter =>
        SelectedStatusFilter == AllFilterOption ? null : SelectedStatusFilter;

    /// <summary>
    /// For example, "  pump " is sent as "pump", and a blank or whitespace-only text sends no
    /// search filter.
    /// </summary>
    private string? CurrentSearchFilter =>
        string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();

    private void NotifyResultCounterChanged() => OnPropertyChanged(nameof(ResultCounterText));

    private async Task LoadAllAlarmsFirstPageAsync()
    {
        // A second caller only asks for a rerun, so overlapping requests never fill AllAlarms at
        // the same time.
        if (_allAlarmsLoading)
        {
            _pendingAllAlarmsReload = true;
            return;
        }

        _allAlarmsLoading = true;
        _allAlarmsGeneration++;
        IsLoading = true;
        var needsReload = false;
        try
        {
            // Cleared once the fetch starts, so only requests that arrive during this fetch cause
            // a rerun.
            _pendingAllAlarmsReload = false;
            _allAlarmsContinuationToken = null;
            var (items, nextToken) = await ApiService.Instance.GetAlarmPageAsync(
                null,
                PageSize,
                CurrentPriorityFilter,
                CurrentStatusFilter,
                CurrentSearchFilter);

            // Unlike the first page request, which passes a null token, LoadMore continues from
            // this token.
            _allAlarmsContinuationToken = nextToken;
            _allAlarmsLoaded = true;

            if (Dispatcher.UIThread.CheckAccess())
            {
                AllAlarms.Clear();
                foreach (var item in items) AllAlarms.Add(item);
                // A null next token means the server has no further pages, which hides load-more
                // and drops the "+" from the counter.
                HasMore = nextToken != null;
                NotifyResultCounterChanged();
            }
            else
            {
                Dispatcher.UIThread.Post(() =>
                {
                    AllAlarms.Clear();
                    foreach (var item in items) AllAlarms.Add(item);
                    HasMore = nextToken != null;
                    NotifyResultCounterChanged();
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AlarmsVM] Failed to load all alarms: {ex.Message}");
        }
        finally
        {
            _allAlarmsLoading = false;
            IsLoading = false;
            // The pending flag is read in finally, so a failed fetch still reruns if a filter
            // changed in the meantime.
            needsReload = _pendingAllAlarmsReload;
            _pendingAllAlarmsReload = false;
        }

        // The rerun uses the filters as they are now, and it is skipped if the user has left tab
        // 1.
        if (needsReload && ActiveTab == 1)
        {
            await LoadAllAlarmsFirstPageAsync();
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Prevents overlapping page requests and any request once the last page is reached.
        if (IsLoadingMore || !HasMore || _allAlarmsContinuationToken == null) return;
        IsLoadingMore = true;
        // Taken before the await and compared afterwards, so it catches any first-page load that
        // started while this page was being fetched.
        var generation = _allAlarmsGeneration;
        try
        {
            var (items, nextToken) = await ApiService.Instance.GetAlarmPageAsync(
                _allAlarmsContinuationToken,
                PageSize,
                CurrentPriorityFilter,
                CurrentStatusFilter,
                CurrentSearchFilter);

            // A first-page load started since this request, so this page belongs to an older list.
            if (generation != _allAlarmsGeneration) return;

            _allAlarmsContinuationToken = nextToken;

            if (Dispatcher.UIThread.CheckAccess())
            {
                foreach (var item in items) AllAlarms.Add(item);
                HasMore = nextToken != null;
                NotifyResultCounterChanged();
            }
            else
            {
                Dispatcher.UIThread.Post(() =>
                {
                    foreach (var item in items) AllAlarms.Add(item);
                    HasMore = nextToken != null;
                    NotifyResultCounterChanged();
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AlarmsVM] Failed to load more alarms: {ex.Message}");
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    [RelayCommand]
    private async Task NavigateToCreateAsync()
    {
        // The create view is shown first and fills in its data after navigation.
        var vm = new AlarmCreateViewModel();
        NavigationService.Instance.NavigateTo(vm, "");
        await vm.LoadAsync();
    }

    [RelayCommand]
    private async Task ResolveAlarmAsync(Alarm alarm)
    {
        var user = AuthService.Instance.CurrentUser;
        // The "O" round-trip format gives an ISO 8601 UTC timestamp.
        var now = DateTime.UtcNow.ToString("O");
        // Builds a changed copy, so the original instance can still be found in both lists below.
        // With no signed-in user, the resolver fields are empty strings.
        var resolved = alarm with
        {
            Status = "Resolved",
            ResolvedBy = user?.UserId ?? "",
            ResolvedByName = user?.FriendlyName ?? "",
            ResolvedAt = now
        };
        try
        {
            await ApiService.Instance.UpdateAlarmAsync(resolved);

            // Update both lists
            var activeIdx = ActiveAlarms.IndexOf(alarm);
            if (activeIdx >= 0) ActiveAlarms.RemoveAt(activeIdx);

            var allIdx = AllAlarms.IndexOf(alarm);
            // Replaced in place, so the alarm keeps its position and stays in view even when the
            // status filter is Active, until the next reload.
            if (allIdx >= 0) AllAlarms[allIdx] = resolved;

            NotifyResultCounterChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AlarmsVM] Failed to resolve alarm: {ex.Message}");
        }
    }

    [RelayCommand]
    private void SelectAlarm(Alarm alarm)
    {
        NavigationService.Instance.NavigateTo(new AlarmDetailViewModel(alarm), "");
    }

    [RelayCommand]
    private async Task DeleteAlarmAsync(Alarm alarm)
    {
        try
        {
            await ApiService.Instance.DeleteAlarmAsync(alarm.Id);

            // Runs only after the server delete succeeds, so a failure leaves both lists
            // unchanged.
            ActiveAlarms.Remove(alarm);
            AllAlarms.Remove(alarm);
            NotifyResultCounterChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AlarmsVM] Failed to delete alarm: {ex.Message}");
        }
    }
}
