/*
 * Shows visitors filtered by tab, built from an API fetch that is deduplicated and given company
 * names from a cached organization map. Load, refresh and push notifications all end the same way:
 * they update the full list, fill in names and rebuild the visible list through ApplyFilter.
 * Selecting a visitor, opening one by id, or starting a new one navigates to a detail view model
 * and then loads it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AsyncRelayCommand = CommunityToolkit.Mvvm.Input.AsyncRelayCommand;

namespace App.ViewModels;

public partial class VisitorManagerViewModel : ObservableObject, IRoutable, ISignalRPatchable, IRefreshable, IOpensRecord
{
    public RouteInfo Route { get; } = new RouteInfo("personManager", null, PageType.SectionRoot, HeaderMode.InApp, "Visitor Manager");
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private int _selectedTab;

    /// <summary>
    /// The full deduplicated list from the last load plus any patches; FilteredVisitors is always
    /// rebuilt from it.
    /// </summary>
    private List<VisitorProfile> _allVisitors = [];
    /// <summary>
    /// Maps organization ids to names, ignoring case, and is kept across loads so names are fetched
    /// only when an unknown id appears.
    /// </summary>
    private Dictionary<string, string> _orgNames = [];
    public ObservableCollection<VisitorProfile> FilteredVisitors { get; } = new();

    /// <summary>
    /// Switching tabs rebuilds the visible list at once, without a fetch.
    /// </summary>
    partial void OnSelectedTabChanged(int value) => ApplyFilter();

    public async Task LoadAsync()
    {
        // IsLoading is reset in finally, so the busy state clears even if loading throws.
        IsLoading = true;
        ErrorMessage = null;
        try { await LoadVisitorsAsync(); }
        catch (Exception ex) { ErrorMessage = $"Failed to load: {ex.Message}"; }
        finally { IsLoading = false; }
    }

    async Task IRefreshable.RefreshAsync()
    {
        // The cached list is filtered first so the view matches the current tab right away, then
        // the data is fetched again.
        ApplyFilter();
        await RefreshAsync();
    }

    private async Task LoadVisitorsAsync()
    {
        try
        {
            var visitors = DeduplicateVisitors(await ApiService.Instance.GetVisitorsAsync());
            // A company created since the last fetch (a new visitor's) fetches the names again.
            if (_orgNames.Count == 0 || visitors.Any(v => !string.IsNullOrWhiteSpace(v.OrganizationId) && !_orgNames.ContainsKey(v.OrganizationId)))
            {
                // Any failure, including duplicate ids in ToDictionary, leaves the map as it was.
                // Names then stay unfilled and the next load retries the fetch.
                try { var organizations = await ApiService.Instance.GetOrganizationsAsync(); _orgNames = organizations.ToDictionary(o => o.Id, o => o.Name, StringComparer.OrdinalIgnoreCase); } catch { }
            }
            // Names are filled after the swap, so a visitor whose company is still missing from
            // the map keeps whatever name it arrived with.
            _allVisitors = visitors;
            FillOrganizationNames();
            ApplyFilter();
        }
        catch (Exception ex) { ErrorMessage = $"Failed to load visitors: {ex.Message}"; }
    }

    /// <summary>Each visitor's company name, from the organization map.</summary>
    private void FillOrganizationNames()
    {
        foreach (var v in _allVisitors)
            if (!string.IsNullOrWhiteSpace(v.OrganizationId) && _orgNames.TryGetValue(v.OrganizationId, out var orgName))
                v.OrganizationName = orgName;
    }

    private void ApplyFilter()
    {
        FilteredVisitors.Clear();
        // Newest visit date first, compared as strings; tab 0 keeps only pre-registered visitors,
        // tab 1 only checked-in ones, and any other tab value shows all.
        foreach (var v in _allVisitors.OrderByDescending(v => v.VisitDate))
        {
            switch (SelectedTab)
            {
                case 0: if (!v.IsPreRegistered) continue; break;
                case 1: if (!v.IsCheckedIn) continue; break;
            }
            FilteredVisitors.Add(v);
        }
    }

    /// <summary>
    /// Records that share an identity key collapse into the better-scored one; visitors with no key
    /// are all kept and come after the keyed ones.
    /// </summary>
    private static List<VisitorProfile> DeduplicateVisitors(IEnumerable<VisitorProfile> visitors)
    {
        var byIdentity = new Dictionary<string, VisitorProfile>(StringComparer.OrdinalIgnoreCase);
        var noKey = new List<VisitorProfile>();

        foreach (var visitor in visitors)
        {
            var key = GetIdentityKey(visitor);
            if (key is null) { noKey.Add(visitor); continue; }
            if (byIdentity.TryGetValue(key, out var existing))
                byIdentity[key] = PickPreferred(existing, visitor);
            else
                byIdentity[key] = visitor;
        }

        return byIdentity.Values.Concat(noKey).ToList();
    }

    /// <summary>
    /// The key falls back in order: id, then check-in code, then a composite of UPN, phone, names
    /// and visit date, which needs a date and a UPN or phone. The prefixes keep an id and a code
    /// with the same text apart; with no id, code " AB12 " gives "code:ab12".
    /// </summary>
    private static string? GetIdentityKey(VisitorProfile visitor)
    {
        var visitorId = Normalize(visitor.Id);
        if (visitorId is not null) return $"id:{visitorId}";
        var code = Normalize(visitor.CheckInCode);
        if (code is not null) return $"code:{code}";
        var date = Normalize(visitor.VisitDate);
        var upn = Normalize(visitor.VisitorUpn);
        var phone = Normalize(visitor.VisitorPhone);
        var first = Normalize(visitor.VisitorFirstName);
        var last = Normalize(visitor.VisitorLastName);
        if ((upn is not null || phone is not null) && date is not null)
            return $"fallback:{upn ?? string.Empty}|{phone ?? string.Empty}|{first ?? string.Empty}|{last ?? string.Empty}|{date}";
        return null;
    }

    /// <summary>
    /// On equal scores the later record wins, so among equally complete duplicates the last one in
    /// the input is kept.
    /// </summary>
    private static VisitorProfile PickPreferred(VisitorProfile first, VisitorProfile second)
        => Score(second) >= Score(first) ? second : first;

    /// <summary>
    /// The weights are powers of two, so a photo alone (8) beats an id card, code and status
    /// together (4+2+1=7).
    /// </summary>
    private static int Score(VisitorProfile visitor)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(visitor.PhotoBase64)) score += 8;
        if (!string.IsNullOrWhiteSpace(visitor.IdCardNumber)) score += 4;
        if (!string.IsNullOrWhiteSpace(visitor.CheckInCode)) score += 2;
        if (!string.IsNullOrWhiteSpace(visitor.Status)) score++;
        return score;
    }

    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true; ErrorMessage = null;
        try { await LoadVisitorsAsync(); }
        catch (Exception ex) { ErrorMessage = $"Refresh failed: {ex.Message}"; }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task SelectVisitor(VisitorProfile? visitor)
    {
        if (visitor is null) return;
        var detailVm = new VisitorDetailViewModel(visitor);
        // Navigation happens before loading, so the detail page is shown while its data arrives.
        NavigationService.Instance.NavigateTo(detailVm, "");
        await detailVm.LoadAsync();
    }

    public async Task<bool> OpenRecordAsync(string entityId)
    {
        // Searches the full list rather than the filtered one, so a record opens whichever tab is
        // selected; false means it isn't loaded.
        var match = _allVisitors.FirstOrDefault(v => string.Equals(v.Id, entityId, StringComparison.OrdinalIgnoreCase));
        if (match is null) return false;
        await SelectVisitor(match);
        return true;
    }

    [RelayCommand]
    private async Task NewVisitor()
    {
        var detailVm = new VisitorDetailViewModel();
        NavigationService.Instance.NavigateTo(detailVm, "");
        await detailVm.LoadAsync();
    }

    private static readonly JsonSerializerOptions _patchJson = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            if (payload.Action?.ToLowerInvariant() == "deleted" && !string.IsNullOrEmpty(payload.EntityId))
            {
                // Removes every entry with the id, ignoring case; the visible list is rebuilt only
                // when something was removed.
                var removed = _allVisitors.RemoveAll(v => string.Equals(v.Id, payload.EntityId, StringComparison.OrdinalIgnoreCase));
                if (removed > 0) { ApplyFilter(); return true; }
                return false;
            }

            if (payload.Response is not { ValueKind: not JsonValueKind.Undefined })
                return false;

            var updated = JsonSerializer.Deserialize<VisitorProfile>(
                payload.Response.Value.GetRawText(), _patchJson);
            // A record without an id can't be matched by id, so it is rejected here.
            if (updated is null || string.IsNullOrWhiteSpace(updated.Id)) return false;

            var idx = _allVisitors.FindIndex(v =>
                string.Equals(v.Id, updated.Id, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) _allVisitors[idx] = updated; else _allVisitors.Add(updated);

            // Deduplication runs again so the list keeps the same rules as after a load. Names
            // come only from the cached map, which isn't fetched again, so a company not yet in
            // the map leaves the name as the payload had it.
            _allVisitors = DeduplicateVisitors(_allVisitors);
            FillOrganizationNames();

            ApplyFilter();
            return true;
        }
        catch { return false; }
    }
}
