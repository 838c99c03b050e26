/*
 * View model for one shift, used both to create a new shift and to edit a saved one. For a new
 * shift the user fills in the fields and runs CreateShiftAsync, which validates, posts the record
 * and navigates back. For a saved shift, LoadAsync loads the store and user lookups and copies the
 * record into the editor while autosave is suspended, then starts the autosave coordinator. From
 * then on the coordinator calls CommitShiftAsync when tracked properties change and the dirty
 * checks report a difference. Store and zone selections write the id and name text fields, and
 * choosing a store reloads its zones. Recurrence is held as a display string plus seven day flags
 * and converted to and from the stored pattern.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using App.Helpers;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

public partial class ShiftDetailViewModel : ObservableObject, IRoutable, IAutoSaveHost, IHeaderActionHost
{
    /// <summary>
    /// Null for a new shift; otherwise the record being edited. CommitShiftAsync writes saved
    /// values back into it, so the dirty checks compare against the last successful save.
    /// </summary>
    private readonly ShiftRecord? _existing;
    /// <summary>
    /// Set after a successful delete so that CommitShiftAsync returns without sending an update for
    /// the removed shift.
    /// </summary>
    private bool _deleted;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _shiftIsRecurring;
    [ObservableProperty] private bool _recurSunday;
    [ObservableProperty] private bool _recurMonday;
    [ObservableProperty] private bool _recurTuesday;
    [ObservableProperty] private bool _recurWednesday;
    [ObservableProperty] private bool _recurThursday;
    [ObservableProperty] private bool _recurFriday;
    [ObservableProperty] private bool _recurSaturday;
    [ObservableProperty] private Store? _selectedShiftStore;
    [ObservableProperty] private ZoneInfo? _selectedShiftZone;
    [ObservableProperty] private UserProfileShort? _selectedShiftAssignableUser;
    [ObservableProperty] private UserProfileShort? _selectedAssignedShiftUser;

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _shiftTitle = "";
    [ObservableProperty] private string _shiftDate = "";
    [ObservableProperty] private string _shiftStartTime = "";
    [ObservableProperty] private string _shiftEndTime = "";
    [ObservableProperty] private string _shiftStoreId = "";
    [ObservableProperty] private string _shiftStoreName = "";
    [ObservableProperty] private string _shiftZoneId = "";
    [ObservableProperty] private string _shiftZoneName = "";
    [ObservableProperty] private string _shiftNotes = "";
    /// <summary>
    /// Holds one of the RecurrenceTypeOptions display strings; any string the mappers don't
    /// recognise counts as "none".
    /// </summary>
    [ObservableProperty] private string _shiftRecurrenceType = "Does not repeat";
    [ObservableProperty] private string _shiftRecurrenceEndDate = "";

    public ObservableCollection<Store> ShiftStores { get; } = new();
    public ObservableCollection<ZoneInfo> ShiftZones { get; } = new();
    public ObservableCollection<UserProfileShort> ShiftAssignableUsers { get; } = new();
    public ObservableCollection<UserProfileShort> ShiftAssignedUserItems { get; } = new();
    /// <summary>
    /// These display strings must match the cases in RecurrenceDisplayToValue and
    /// RecurrenceValueToDisplay and the literal "Does not repeat" and "Weekly" checks further down.
    /// </summary>
    public ObservableCollection<string> RecurrenceTypeOptions { get; } = new()
    {
        "Does not repeat", "Daily", "Weekly", "Bi-weekly", "Monthly"
    };

    public RouteInfo Route { get; }
    public AutoSaveCoordinator AutoSave { get; }

    /// <summary>
    /// New-shift constructor: defaults to today and a 09:00–17:00 slot. No autosave groups are
    /// tracked, so edits persist only through CreateShiftAsync.
    /// </summary>
    public ShiftDetailViewModel()
    {
        AutoSave = new AutoSaveCoordinator(this, "Shifts");
        _existing = null;
        // Invariant culture keeps the yyyy-MM-dd text independent of the user's regional settings.
        ShiftDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        ShiftStartTime = "09:00";
        ShiftEndTime = "17:00";
        ShiftRecurrenceType = "Does not repeat";
        Route = new RouteInfo("shiftDetail:new", "userManagement",
            PageType.EntityDetail, HeaderMode.InApp, "New Shift");
    }

    /// <summary>
    /// Edit constructor. It registers two tracked groups that share the same commit and validation:
    /// selection-style fields save immediately, and typed text fields save after a debounce.
    /// </summary>
    public ShiftDetailViewModel(ShiftRecord shift)
    {
        AutoSave = new AutoSaveCoordinator(this, "Shifts");
        _existing = shift;
        Route = new RouteInfo($"shiftDetail:{shift.Id}", "userManagement",
            PageType.EntityDetail, HeaderMode.InApp, shift.DisplayTitle ?? "Shift Details");

        // AssignedUserIds is computed from this collection, so its change notification has to be
        // raised here by hand; without it the autosave tracker would never see assignees being
        // added or removed.
        ShiftAssignedUserItems.CollectionChanged += (_, _) => OnPropertyChanged(nameof(AssignedUserIds));
        AutoSave
            .Track("the shift's team and schedule", AutoSaveTrigger.Immediate,
                [nameof(SelectedShiftStore), nameof(SelectedShiftZone), nameof(ShiftRecurrenceType),
                 nameof(RecurSunday), nameof(RecurMonday), nameof(RecurTuesday), nameof(RecurWednesday),
                 nameof(RecurThursday), nameof(RecurFriday), nameof(RecurSaturday), nameof(AssignedUserIds)],
                () => ScheduleDirty, CommitShiftAsync, ValidateShift)
            .Track("the shift", AutoSaveTrigger.Debounced,
                [nameof(ShiftTitle), nameof(ShiftDate), nameof(ShiftStartTime), nameof(ShiftEndTime),
                 nameof(ShiftNotes), nameof(ShiftRecurrenceEndDate)],
                () => DetailsDirty, CommitShiftAsync, ValidateShift);
    }

    /// <summary>
    /// Lookups load before PopulateEditor so the stored store id and assignee ids can be matched
    /// against loaded items. Any exception, including a failed user lookup, ends up in
    /// ErrorMessage.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // While suspended, the property changes made by population are not treated as user
            // edits.
            using (AutoSave.Suspend())
            {
                await LoadLookupDataAsync();
                if (_existing != null)
                    PopulateEditor(_existing);
            }
            // Autosave starts only for a saved shift and only after population succeeded; an
            // exception above skips Start entirely.
            if (_existing != null)
                AutoSave.Start();
        }
        catch (Exception ex) { ErrorMessage = "Failed to load: " + ex.Message; }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void AddShiftAssignee()
    {
        // A user is skipped if it is the same instance as an existing item, or shares a non-blank
        // UserId or Email with one, ignoring case. For example, a user with email "A@x" is not
        // added beside an item with email "a@x".
        if (SelectedShiftAssignableUser == null) return;
        var sel = SelectedShiftAssignableUser;
        if (!ShiftAssignedUserItems.Any(u => u == sel ||
                (!string.IsNullOrWhiteSpace(u.UserId) &&
                 string.Equals(u.UserId, sel.UserId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(u.Email) &&
                 string.Equals(u.Email, sel.Email, StringComparison.OrdinalIgnoreCase))))
        {
            ShiftAssignedUserItems.Add(sel);
        }
    }

    /// <summary>
    /// Remove matches using the item type's equality; the CollectionChanged handler then raises the
    /// AssignedUserIds notification.
    /// </summary>
    [RelayCommand]
    private void RemoveAssignee(UserProfileShort? user)
    {
        if (user == null) return;
        ShiftAssignedUserItems.Remove(user);
    }

    [RelayCommand]
    private void RemoveSelectedShiftAssignee()
    {
        // The removed item is no longer in the list, so the selection is cleared to match.
        if (SelectedAssignedShiftUser == null) return;
        ShiftAssignedUserItems.Remove(SelectedAssignedShiftUser);
        SelectedAssignedShiftUser = null;
    }

    /// <summary>
    /// Each assignee is identified by email when one is present, otherwise by UserId. Blank results
    /// are dropped and duplicates are removed ignoring case, so emails "A@x" and "a@x" yield a
    /// single id.
    /// </summary>
    private List<string> AssignedUserIds =>
        [.. ShiftAssignedUserItems
            .Select(u => string.IsNullOrWhiteSpace(u.Email) ? (u.UserId ?? "") : u.Email)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Unlike AssignedUserIds, names are not de-duplicated, so the two lists can differ in length.
    /// </summary>
    private List<string> AssignedUserNames =>
        [.. ShiftAssignedUserItems
            .Select(u => u.FullName ?? u.UserName ?? u.Email ?? "")
            .Where(x => !string.IsNullOrWhiteSpace(x))];

    [RelayCommand]
    private async Task CreateShiftAsync()
    {
        // Only applies to new shifts; saved shifts persist through autosave instead.
        if (_existing != null) return;
        var err = ValidateShift();
        if (err != null) { ErrorMessage = err; return; }
        IsBusy = true; ErrorMessage = null;
        try
        {
            var created = new ShiftRecord
            {
                Title = ShiftTitle,
                Date = ShiftDate,
                StartTime = ShiftStartTime,
                EndTime = ShiftEndTime,
                StoreId = ShiftStoreId,
                StoreName = ShiftStoreName,
                ZoneId = string.IsNullOrWhiteSpace(ShiftZoneId) ? null : ShiftZoneId,
                ZoneName = ShiftZoneName,
                Notes = ShiftNotes,
                AssignedUserIds = AssignedUserIds,
                AssignedUserNames = AssignedUserNames,
                IsRecurring = ShiftIsRecurring,
                Recurrence = BuildRecurrencePattern()
            };
            // The status message and back navigation happen only if the create call returns
            // without throwing.
            await ApiService.Instance.CreateShiftAsync(created);
            StatusMessage = "Shift created.";
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex) { ErrorMessage = "Failed to create shift: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteShiftAsync()
    {
        // When this record has a ParentShiftId, the delete request uses that id rather than the
        // record's own Id.
        var shiftId = _existing?.Id;
        if (string.IsNullOrEmpty(shiftId)) return;
        var deleteId = !string.IsNullOrEmpty(_existing!.ParentShiftId)
            ? _existing.ParentShiftId!
            : shiftId;
        IsBusy = true; ErrorMessage = null;
        try
        {
            await ApiService.Instance.DeleteShiftAsync(deleteId);
            _deleted = true;
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex) { ErrorMessage = "Failed to delete shift: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Trims both sides and treats null as empty, so null matches "" and " 09:00" matches "09:00";
    /// the comparison is case-sensitive.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Dirty check for the debounced text group. The recurrence end date only counts while a type
    /// other than "Does not repeat" is selected.
    /// </summary>
    private bool DetailsDirty =>
        !Same(ShiftTitle, _existing?.Title)
        || !Same(ShiftDate, _existing?.Date)
        || !Same(ShiftStartTime, _existing?.StartTime)
        || !Same(ShiftEndTime, _existing?.EndTime)
        || !Same(ShiftNotes, _existing?.Notes)
        || (IsRecurrenceVisible && !Same(ShiftRecurrenceEndDate, _existing?.Recurrence?.EndDate));

    /// <summary>
    /// Dirty check for the immediate group. Day flags are compared only when the type is Weekly, as
    /// an ascending 0–6 list, so stored days in a different order report dirty. Assigned ids are
    /// compared in order, ignoring case.
    /// </summary>
    private bool ScheduleDirty =>
        !Same(ShiftStoreId, _existing?.StoreId)
        || !Same(ShiftStoreName, _existing?.StoreName)
        || !Same(ShiftZoneId, _existing?.ZoneId)
        || !Same(ShiftZoneName, _existing?.ZoneName)
        || ShiftIsRecurring != (_existing?.IsRecurring ?? false)
        || !string.Equals(
            RecurrenceDisplayToValue(ShiftRecurrenceType),
            _existing?.Recurrence?.Type ?? "none", StringComparison.Ordinal)
        || (IsRecurrenceWeekly && !SelectedRecurrenceDays.SequenceEqual(
            _existing?.Recurrence?.DaysOfWeek ?? []))
        || !AssignedUserIds.SequenceEqual(
            _existing?.AssignedUserIds ?? [], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. Used both by
    /// CreateShiftAsync and by autosave as its validator.
    /// </summary>
    private string? ValidateShift()
    {
        if (string.IsNullOrWhiteSpace(ShiftDate) || string.IsNullOrWhiteSpace(ShiftStartTime)
            || string.IsNullOrWhiteSpace(ShiftEndTime))
            return "Date, start time and end time are required.";
        if (string.IsNullOrWhiteSpace(ShiftStoreId)) return "Select a store.";
        if (ShiftAssignedUserItems.Count == 0) return "Assign at least one user.";
        return null;
    }

    /// <summary>
    /// Autosave commit. It does nothing after a delete, for a new shift, or when neither dirty
    /// check finds a change.
    /// </summary>
    private async Task CommitShiftAsync()
    {
        if (_deleted) return;
        var shift = _existing;
        if (shift == null) return;
        if (!DetailsDirty && !ScheduleDirty) return;
        // Values are captured once, before the awaited update, so the payload and the write-back
        // below use the same values even if the user keeps editing while the request runs.
        var (title, date, startTime, endTime, storeId, storeName, zoneId, zoneName,
             notes, assignedIds, assignedNames, isRecurring, recurrence) = (
            ShiftTitle, ShiftDate, ShiftStartTime, ShiftEndTime, ShiftStoreId, ShiftStoreName,
            string.IsNullOrWhiteSpace(ShiftZoneId) ? null : ShiftZoneId,
            ShiftZoneName, ShiftNotes, AssignedUserIds, AssignedUserNames, ShiftIsRecurring,
            BuildRecurrencePattern());
        var payload = new ShiftRecord
        {
            Id = shift.Id,
            OrganizationId = shift.OrganizationId,
            ParentShiftId = shift.ParentShiftId,
            CreatedAt = shift.CreatedAt,
            UpdatedAt = shift.UpdatedAt,
            CreatedBy = shift.CreatedBy,
            Title = title,
            Date = date,
            StartTime = startTime,
            EndTime = endTime,
            StoreId = storeId,
            StoreName = storeName,
            ZoneId = zoneId,
            ZoneName = zoneName,
            Notes = notes,
            AssignedUserIds = assignedIds,
            AssignedUserNames = assignedNames,
            IsRecurring = isRecurring,
            Recurrence = recurrence
        };
        // The saved record is only updated after this call returns; if it throws, the record keeps
        // its old values and the fields stay dirty for the next commit.
        await ApiService.Instance.UpdateShiftAsync(shift.Id, payload);
        shift.Title = title;
        shift.Date = date;
        shift.StartTime = startTime;
        shift.EndTime = endTime;
        shift.StoreId = storeId;
        shift.StoreName = storeName;
        shift.ZoneId = zoneId;
        shift.ZoneName = zoneName;
        shift.Notes = notes;
        shift.AssignedUserIds = assignedIds;
        shift.AssignedUserNames = assignedNames;
        shift.IsRecurring = isRecurring;
        shift.Recurrence = recurrence;
        // The payload carried the record's existing UpdatedAt, so this assignment leaves it
        // unchanged.
        shift.UpdatedAt = payload.UpdatedAt;
    }

    /// <summary>
    /// A failed store fetch is swallowed, and the list is only cleared after a successful fetch. A
    /// failed user-profile fetch propagates to LoadAsync.
    /// </summary>
    private async Task LoadLookupDataAsync()
    {
        try
        {
            var stores = await ApiService.Instance.GetStoresAsync();
            ShiftStores.Clear();
            foreach (var x in stores.OrderBy(x => x.Name))
                ShiftStores.Add(x);
        }
        catch { }

        var assignableUsers = await UserProfileHelper.GetUserProfilesWithSelfAsync();
        ShiftAssignableUsers.Clear();
        foreach (var user in assignableUsers)
            ShiftAssignableUsers.Add(user);
    }

    /// <summary>
    /// With populating true, used when filling from a saved record, autosave is suspended and a
    /// missing match leaves the current zone selection alone. With populating false, after the user
    /// picks a store, the selection is always overwritten, with null when nothing matches.
    /// </summary>
    private async Task LoadShiftZonesAsync(string storeId, bool populating)
    {
        var scope = populating ? AutoSave.Suspend() : null;
        try
        {
            var zones = await ApiService.Instance.GetZonesAsync(storeId);
            ShiftZones.Clear();
            foreach (var z in zones.OrderBy(z => z.Name))
                ShiftZones.Add(z);

            // Matches by id when an id is set; falls back to a case-insensitive name match only
            // when the id is blank.
            var match = !string.IsNullOrWhiteSpace(ShiftZoneId)
                ? ShiftZones.FirstOrDefault(z => z.Id == ShiftZoneId)
                : !string.IsNullOrWhiteSpace(ShiftZoneName)
                    ? ShiftZones.FirstOrDefault(z => string.Equals(z.Name, ShiftZoneName, StringComparison.OrdinalIgnoreCase))
                    : null;

            if (match != null || !populating)
                SelectedShiftZone = match;
        }
        catch
        {
            ShiftZones.Clear();
            if (!populating)
                SelectedShiftZone = null;
        }
        finally
        {
            // Disposed in finally so the suspension ends even if the zone fetch fails.
            scope?.Dispose();
        }
    }

    /// <summary>
    /// Copies the record into the editor fields. It runs inside LoadAsync's suspended scope.
    /// </summary>
    private void PopulateEditor(ShiftRecord shift)
    {
        var target = shift;

        ShiftTitle = target.Title ?? "";
        ShiftDate = target.Date;
        ShiftStartTime = target.StartTime;
        ShiftEndTime = target.EndTime;
        ShiftStoreId = target.StoreId;
        ShiftStoreName = target.StoreName ?? "";
        ShiftZoneId = target.ZoneId ?? "";
        ShiftZoneName = target.ZoneName ?? "";
        ShiftNotes = target.Notes ?? "";
        ShiftIsRecurring = target.IsRecurring;

        LoadRecurrenceFromShift(target);

        // Setting the store runs OnSelectedShiftStoreChanged. Because autosave is suspended and
        // the id matches, that handler returns early and leaves the saved zone fields intact.
        SelectedShiftStore = ShiftStores.FirstOrDefault(s => s.Id == target.StoreId);
        // Not awaited, so the zone selection can land after LoadAsync's outer suspension has
        // ended. That is why the zone load takes its own suspension scope, created before the
        // first await.
        if (!string.IsNullOrWhiteSpace(target.StoreId))
            _ = LoadShiftZonesAsync(target.StoreId, populating: true);

        ShiftAssignedUserItems.Clear();
        // Each stored id is matched to a loaded user by UserId or Email, ignoring case. An
        // unmatched id gets a placeholder profile built from the id so the assignment is still
        // shown and saved.
        foreach (var assignedId in target.AssignedUserIds)
        {
            var assignable = ShiftAssignableUsers.FirstOrDefault(u =>
                string.Equals(u.UserId, assignedId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u.Email, assignedId, StringComparison.OrdinalIgnoreCase));

            ShiftAssignedUserItems.Add(
                assignable ?? new UserProfileShort(assignedId, null, assignedId, null, null, assignedId, null, assignedId, null, null, null, true, null));
        }
    }

    /// <summary>
    /// Days use 0 for Sunday through 6 for Saturday, in ascending order, the same numbering
    /// LoadRecurrenceFromShift reads.
    /// </summary>
    private List<int> SelectedRecurrenceDays
    {
        get
        {
            var days = new List<int>();
            if (RecurSunday) days.Add(0);
            if (RecurMonday) days.Add(1);
            if (RecurTuesday) days.Add(2);
            if (RecurWednesday) days.Add(3);
            if (RecurThursday) days.Add(4);
            if (RecurFriday) days.Add(5);
            if (RecurSaturday) days.Add(6);
            return days;
        }
    }

    /// <summary>
    /// Returns null for a non-repeating shift. Interval is fixed at 1, days are included only for
    /// weekly, and a blank end date becomes null.
    /// </summary>
    private RecurrencePattern? BuildRecurrencePattern()
    {
        var type = RecurrenceDisplayToValue(ShiftRecurrenceType);
        if (type == "none") return null;
        return new RecurrencePattern
        {
            Type = type,
            Interval = 1,
            DaysOfWeek = type == "weekly" ? SelectedRecurrenceDays : [],
            EndDate = string.IsNullOrWhiteSpace(ShiftRecurrenceEndDate)
                ? null : ShiftRecurrenceEndDate
        };
    }

    private void LoadRecurrenceFromShift(ShiftRecord shift)
    {
        // A stored shift counts as non-repeating if it has no pattern, a "none" type or
        // IsRecurring false. In that case the type, all day flags and the end date are reset.
        if (shift.Recurrence == null || shift.Recurrence.Type == "none" || !shift.IsRecurring)
        {
            ShiftRecurrenceType = "Does not repeat";
            RecurSunday = RecurMonday = RecurTuesday = RecurWednesday
                = RecurThursday = RecurFriday = RecurSaturday = false;
            ShiftRecurrenceEndDate = "";
            return;
        }
        ShiftRecurrenceType = RecurrenceValueToDisplay(shift.Recurrence.Type);
        ShiftRecurrenceEndDate = shift.Recurrence.EndDate ?? "";
        // Flags are filled from DaysOfWeek whatever the type, though only the weekly type sends or
        // compares them.
        var days = shift.Recurrence.DaysOfWeek ?? [];
        RecurSunday = days.Contains(0);
        RecurMonday = days.Contains(1);
        RecurTuesday = days.Contains(2);
        RecurWednesday = days.Contains(3);
        RecurThursday = days.Contains(4);
        RecurFriday = days.Contains(5);
        RecurSaturday = days.Contains(6);
    }

    /// <summary>
    /// Unknown display strings map to "none", which BuildRecurrencePattern turns into a null
    /// pattern.
    /// </summary>
    private static string RecurrenceDisplayToValue(string display) => display switch
    {
        "Daily"    => "daily",
        "Weekly"   => "weekly",
        "Bi-weekly" => "biweekly",
        "Monthly"  => "monthly",
        _          => "none"
    };

    /// <summary>
    /// Unknown stored values show as "Does not repeat".
    /// </summary>
    private static string RecurrenceValueToDisplay(string value) => value switch
    {
        "daily"    => "Daily",
        "weekly"   => "Weekly",
        "biweekly" => "Bi-weekly",
        "monthly"  => "Monthly",
        _          => "Does not repeat"
    };

    private HeaderAction? _headerDeleteAction;
    private IReadOnlyList<HeaderAction>? _headerActionList;

    /// <summary>
    /// Built on first access and cached. IsExisting is fixed at construction, so the cached list
    /// stays correct.
    /// </summary>
    public IReadOnlyList<HeaderAction> HeaderActions => _headerActionList ??= BuildHeaderActions();

    private IReadOnlyList<HeaderAction> BuildHeaderActions()
    {
        var list = new List<HeaderAction>();

        if (IsExisting)
        {
            _headerDeleteAction = new HeaderAction(
                MaterialIconKind.DeleteOutline, "Delete", DeleteShiftCommand)
            { IsDestructive = true };
            list.Add(_headerDeleteAction);
        }

        return list;
    }

    public bool IsExisting => _existing != null;
    public bool IsRecurrenceVisible => ShiftRecurrenceType != "Does not repeat";
    public bool IsRecurrenceWeekly => ShiftRecurrenceType == "Weekly";
    public string TimeRangeDisplay => $"{ShiftStartTime} – {ShiftEndTime}";

    /// <summary>
    /// Raises the derived visibility properties and keeps ShiftIsRecurring in step with the chosen
    /// type, which makes the type change also mark the schedule group dirty.
    /// </summary>
    partial void OnShiftRecurrenceTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsRecurrenceVisible));
        OnPropertyChanged(nameof(IsRecurrenceWeekly));
        ShiftIsRecurring = value != "Does not repeat";
    }

    /// <summary>
    /// A null selection is ignored. During population, re-selecting the current store is ignored so
    /// the saved zone isn't wiped. Otherwise choosing a store resets the zone fields and reloads
    /// the store's zones.
    /// </summary>
    partial void OnSelectedShiftStoreChanged(Store? value)
    {
        if (value == null) return;

        if (AutoSave.IsSuspended && value.Id == ShiftStoreId)
            return;

        ShiftStoreId = value.Id;
        ShiftStoreName = value.Name;
        ShiftZoneId = "";
        ShiftZoneName = "";
        SelectedShiftZone = null;
        _ = LoadShiftZonesAsync(value.Id, populating: false);
    }

    partial void OnSelectedShiftZoneChanged(ZoneInfo? value)
    {
        // While suspended, a cleared selection or a re-selection of the current zone keeps the
        // saved zone id and name. Otherwise the text fields follow the selection, with blanks for
        // null.
        if (AutoSave.IsSuspended && (value == null || value.Id == ShiftZoneId))
            return;

        ShiftZoneId = value?.Id ?? "";
        ShiftZoneName = value?.Name ?? "";
    }
}
