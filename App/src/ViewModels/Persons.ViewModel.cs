/*
 * Loads the active user profiles, including the signed-in user, and builds a sorted department
 * list plus a filtered view from them. The private list _allUsers is the source every filter pass
 * reads, and Users is a copy of it that is refilled only on load. Department choice and search
 * text both narrow FilteredUsers, which is rebuilt whenever either changes. Server-push events
 * edit _allUsers and then re-run the same filter.
 */
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using App.Models;
using App.Helpers;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class PersonsViewModel : ObservableObject, ISignalRPatchable
{
    /// <summary>
    /// "All" means no department filter, and LoadAsync always puts it first in Departments.
    /// </summary>
    [ObservableProperty] private string _selectedFilter = "All";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    public ObservableCollection<UserProfileShort> Users         { get; } = new();
    public ObservableCollection<UserProfileShort> FilteredUsers { get; } = new();
    public ObservableCollection<string>           Departments   { get; } = new();

    /// <summary>
    /// Server-push updates edit this list but not Users.
    /// </summary>
    private List<UserProfileShort> _allUsers = new();

    public async Task LoadAsync()
    {
        IsLoading    = true;
        ErrorMessage = null;
        try
        {
            // Fetch all users INCLUDING the current user.
            _allUsers = await UserProfileHelper.GetUserProfilesWithSelfAsync(includeInactive: false);

            // Departments "Ops", "", "HR" and "Ops" give ["HR", "Ops"], because blanks are skipped
            // and duplicates collapse.
            var depts = _allUsers
                .Where(u => !string.IsNullOrEmpty(u.Department))
                .Select(u => u.Department!)
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            Departments.Clear();
            Departments.Add("All");
            foreach (var d in depts) Departments.Add(d);

            Users.Clear();
            foreach (var u in _allUsers) Users.Add(u);

            ApplyFilter();
        }
        catch (Exception ex)
        {
            // If the fetch throws, _allUsers and the bound collections keep their previous
            // contents.
            ErrorMessage = $"Failed to load users: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        FilteredUsers.Clear();
        foreach (var u in _allUsers)
        {
            // The department match is exact and case-sensitive.
            if (SelectedFilter != "All" && u.Department != SelectedFilter) continue;
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The three fields are joined with spaces, so "lee jd" matches FullName "Ann Lee"
                // followed by UserName "jdoe", because the match can span two fields.
                var haystack = $"{u.FullName} {u.UserName} {u.Email}".ToLower();
                if (!haystack.Contains(SearchText.ToLower())) continue;
            }
            FilteredUsers.Add(u);
        }
    }

    /// <summary>
    /// Each keystroke or department change clears and rebuilds FilteredUsers from scratch.
    /// </summary>
    partial void OnSelectedFilterChanged(string value) => ApplyFilter();
    partial void OnSearchTextChanged(string value)     => ApplyFilter();

    // ── Server-push ─────

    /// <summary>Apply one event. "deleted" removes the entry by
    /// UserId; anything else upserts from the embedded body
    /// (insert-if-missing).</summary>
    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            if (payload.Action?.ToLowerInvariant() == "deleted"
                && !string.IsNullOrEmpty(payload.EntityId))
            {
                // Removing zero entries returns false, so an unknown UserId reports the event as
                // not applied.
                var removed = _allUsers.RemoveAll(u =>
                    string.Equals(u.UserId, payload.EntityId,
                                  StringComparison.OrdinalIgnoreCase));
                if (removed == 0) return false;
                ApplyFilter();
                return true;
            }

            // A default JsonElement has ValueKind Undefined, so an event with no body is rejected.
            if (payload.Response is not { } body
                || body.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                return false;
            var updated = System.Text.Json.JsonSerializer
                .Deserialize<UserProfileShort>(body.GetRawText(), _patchJson);
            // A body without a UserId could never be matched later, so it is rejected.
            if (updated is null || string.IsNullOrWhiteSpace(updated.UserId)) return false;

            var inAll = _allUsers.FindIndex(u =>
                string.Equals(u.UserId, updated.UserId, StringComparison.OrdinalIgnoreCase));
            // A known user is replaced at its position, while a new one is appended after the
            // sorted entries.
            if (inAll >= 0) _allUsers[inAll] = updated;
            else _allUsers.Add(updated);

            ApplyFilter();
            return true;
        }
        catch { return false; }
    }

    private static readonly System.Text.Json.JsonSerializerOptions _patchJson =
        new() { PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
