/*
 * View model for an access-control screen. LoadAsync fetches stores, active lock users, access
 * points, up to 100 one-time codes and 50 logs from ApiService, and keeps the raw lists in private
 * fields. UpdateStatistics derives the counters from those fields. ApplyFilter rebuilds only the
 * bound collection for the current tab and reruns whenever the tab, search text or a filter
 * changes. Revoking a code refetches the codes and repeats both steps.
 */
using System.Collections.ObjectModel;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class AccessControlViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Refresh simply reruns the full load, so every list and counter is fetched again.
    /// </summary>
    public async Task RefreshAsync() => await LoadAsync();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private int _selectedTab;

    // Statistics
    [ObservableProperty] private int _totalAccessPoints;
    [ObservableProperty] private int _lockedCount;
    [ObservableProperty] private int _activeOtcCount;
    [ObservableProperty] private int _lowBatteryCount;
    [ObservableProperty] private int _totalLogs;

    // Lists
    public ObservableCollection<AccessPointRecord> AccessPoints { get; } = new();
    public ObservableCollection<OneTimeCodeRecord> OneTimeCodes { get; } = new();
    public ObservableCollection<AccessLogRecord> AccessLogs { get; } = new();
    public ObservableCollection<LockUserRecord> LockUsers { get; } = new();

    // Filters
    public ObservableCollection<Store> Stores { get; } = new();
    public ObservableCollection<string> StoreFilterOptions { get; } = new();
    public ObservableCollection<string> StatusFilterOptions { get; } = new() { "", "active", "used", "expired", "revoked" };
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _selectedStoreFilter = "";
    [ObservableProperty] private string _selectedStatusFilter = "";

    /// <summary>
    /// Unfiltered results of the last fetch. ApplyFilter reads these and copies matches into the
    /// bound collections.
    /// </summary>
    private List<AccessPointRecord> _allAccessPoints = new();
    private List<OneTimeCodeRecord> _allOneTimeCodes = new();
    private List<AccessLogRecord> _allAccessLogs = new();

    /// <summary>
    /// This is computed with no backing field, so OnSelectedTabChanged raises its change
    /// notification by hand.
    /// </summary>
    public bool IsOtcTab => SelectedTab == 1;

    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var stores = await ApiService.Instance.GetStoresAsync();
            Stores.Clear();
            StoreFilterOptions.Clear();
            // The empty first option means no store filter, which ApplyFilter treats as match-all
            // through IsNullOrEmpty.
            StoreFilterOptions.Add("");
            // Both collections are filled in the same name order, so after the empty entry they
            // line up index for index.
            foreach (var s in stores.OrderBy(x => x.Name))
            {
                Stores.Add(s);
                StoreFilterOptions.Add(s.Name);
            }

            var users = await ApiService.Instance.GetLockUsersAsync();
            LockUsers.Clear();
            foreach (var u in users.Where(u => u.IsActive).OrderBy(u => u.Name))
                LockUsers.Add(u);

            // The calls run one after another. If one throws, the collections cleared above
            // already hold new data, the later fields keep their old values, and statistics and
            // filtering are skipped.
            _allAccessPoints = await ApiService.Instance.GetAccessPointsAsync();
            _allOneTimeCodes = await ApiService.Instance.GetOneTimeCodesAsync(100);
            _allAccessLogs = await ApiService.Instance.GetAccessLogsAsync(50);

            UpdateStatistics();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load access data: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void UpdateStatistics()
    {
        TotalAccessPoints = _allAccessPoints.Count;
        // The comparison ignores case, so a status of "Locked" also counts.
        LockedCount = _allAccessPoints.Count(p => string.Equals(p.Status, "locked", StringComparison.OrdinalIgnoreCase));
        ActiveOtcCount = _allOneTimeCodes.Count(c => string.Equals(c.Status, "active", StringComparison.OrdinalIgnoreCase));
        LowBatteryCount = _allAccessPoints.Count(p => p.IsLowBattery);
        TotalLogs = _allAccessLogs.Count;
    }

    partial void OnSelectedTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsOtcTab));
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedStoreFilterChanged(string value) => ApplyFilter();
    partial void OnSelectedStatusFilterChanged(string value) => ApplyFilter();

    /// <summary>
    /// Tab indexes are 0 for points, 1 for codes and 2 for logs. Any other value leaves every
    /// collection unchanged.
    /// </summary>
    private void ApplyFilter()
    {
        switch (SelectedTab)
        {
            case 0: // Access Points
                AccessPoints.Clear();
                foreach (var point in _allAccessPoints)
                {
                    // A case-insensitive substring test runs over the space-joined fields. For
                    // example, "north" matches a point whose zone display is "North Wing". Empty
                    // or whitespace-only text matches every point.
                    var matchesSearch = string.IsNullOrWhiteSpace(SearchText) ||
                        $"{point.Name} {point.DisplayStore} {point.DisplayZone} {point.Location}"
                        .ToLower().Contains(SearchText.ToLower());
                    // Matching uses StoreName rather than DisplayStore, so the store options must
                    // match StoreName exactly, ignoring case.
                    var matchesStore = string.IsNullOrEmpty(SelectedStoreFilter) ||
                        string.Equals(point.StoreName, SelectedStoreFilter, StringComparison.OrdinalIgnoreCase);

                    if (matchesSearch && matchesStore)
                        AccessPoints.Add(point);
                }
                break;

            case 1: // OTC Codes
                OneTimeCodes.Clear();
                foreach (var code in _allOneTimeCodes)
                {
                    // Only codes still valid are listed here. The others appear on the logs tab
                    // instead.
                    if (code.IsStillValid)
                        OneTimeCodes.Add(code);
                }
                break;

            case 2: // Access Logs
                AccessLogs.Clear();
                foreach (var log in _allAccessLogs)
                    AccessLogs.Add(log);

                // Convert expired OTC codes to log entries
                var expiredCodes = _allOneTimeCodes.Where(c => !c.IsStillValid);
                foreach (var code in expiredCodes)
                {
                    AccessLogs.Add(new AccessLogRecord
                    {
                        Id = code.Id,
                        OrganizationId = code.OrganizationId,
                        AccessPointId = code.AccessPointId,
                        AccessPointName = code.AccessPointName,
                        StoreId = code.StoreId,
                        StoreName = code.StoreName,
                        ZoneId = code.ZoneId,
                        ZoneName = code.ZoneName,
                        UserName = code.IssuedTo,
                        AccessType = "OTC",
                        Method = $"Code: {code.Code}",
                        Status = code.Status,
                        Timestamp = code.IssuedAt,
                        Notes = code.Purpose
                    });
                }
                break;
        }
    }

    [RelayCommand]
    private void OpenGenerateDialog()
    {
        // Navigation only opens the create screen. The lists here are not reloaded until a later
        // refresh.
        NavigationService.Instance.NavigateTo(new OtcCreateViewModel(), "");
    }

    [RelayCommand]
    private async Task RevokeOtcAsync(string? otcId)
    {
        // A null or empty id returns before IsBusy is set or any error is cleared.
        if (string.IsNullOrEmpty(otcId)) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await ApiService.Instance.RevokeOtcAsync(otcId);

            // Reload OTC codes
            _allOneTimeCodes = await ApiService.Instance.GetOneTimeCodesAsync(100);
            UpdateStatistics();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to revoke: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
