using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Models;
using App.Services;
using App.Navigation;
using App.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels
{
    public partial class UserManagementViewModel : ObservableObject, IRoutable, IOpensRecord
    {
        public RouteInfo Route { get; } = new RouteInfo(
            "userManagement", null, PageType.SectionRoot, HeaderMode.InApp, "User Management"
        );

        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] private string _statusMessage = "";

        /// <summary>Active tab: 0 = Users, 1 = Shifts.</summary>
        [ObservableProperty]
        private int _activeTab = 0;

        public bool CanManageUsers => AuthService.Instance.CanManageUsers;

        // ── Users tab ─────────────────────────────────────────────────────────

        public ObservableCollection<UserProfileShort> Users { get; } = new();

        /// <summary>
        /// Cache-buster (1, 2, 3 …) appended to a row's picture URL so the
        /// Avatar control rebuilds its source after a remote edit.
        /// </summary>
        private int _rowPictureVersion;

        // ── Delete-user confirmation ──────────────────────────────────────────

        /// <summary>
        /// The user awaiting deletion confirmation. Setting it non-null shows the
        /// confirmation box; the remote member is only removed when
        /// <see cref="ConfirmDeleteUserAsync"/> runs.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConfirmingDeleteUser),
                                  nameof(DeleteUserPrompt))]
        private UserProfileShort? _pendingDeleteUser;

        [ObservableProperty] private bool _isDeletingUser;
        [ObservableProperty] private string? _deleteUserError;

        /// <summary>True while <see cref="PendingDeleteUser"/> is pending confirmation.</summary>
        public bool IsConfirmingDeleteUser => PendingDeleteUser is not null;

        /// <summary>Prompt line for the delete-confirmation box, naming the user.</summary>
        public string DeleteUserPrompt => PendingDeleteUser is null
            ? ""
            : $"Remove “{PendingDeleteUser.DisplayName}” from this organization? " +
              "Their account and any other organizations they belong to are left untouched.";

        // ── Shifts tab ────────────────────────────────────────────────────────

        public ObservableCollection<ShiftRecord> Shifts { get; } = new();

        [ObservableProperty]
        private ShiftRecord? _selectedShift;

        // Calendar tracks
        [ObservableProperty]
        private DateTime _calendarCurrentMonth =
            new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        [ObservableProperty]
        private DateTime _calendarSelectedDate = DateTime.Today;

        [ObservableProperty]
        private CalendarDayModel? _selectedCalendarDay;

        public ObservableCollection<ShiftRecord>      CalendarShifts { get; } = new();
        public ObservableCollection<CalendarDayModel> CalendarDays   { get; } = new();

        public string CalendarMonthLabel => CalendarCurrentMonth.ToString("MMMM yyyy");
        public string CalendarDateLabel  => SelectedCalendarDay == null
            ? "Select a date"
            : SelectedCalendarDay.Date.ToString("MMMM d, yyyy");

        // ── Load ─────────────────────────────────────────────────────────────

        public Task LoadAsync() => LoadUsersAsync();

        private async Task LoadUsersAsync()
        {
            IsLoading    = true;
            ErrorMessage = null;

            try
            {
                var profiles = await UserProfileHelper.GetUserProfilesWithSelfAsync(CanManageUsers);
                // The list is cleared only after the fetch succeeds, so a failure keeps the
                // previous rows.
                Users.Clear();
                foreach (var p in profiles) Users.Add(p);

                if (Users.Count == 0)
                    StatusMessage = "No users found in this organization.";
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to load users: {ex.Message}";
            }
            finally { IsLoading = false; }
        }

        // ── User selection → sub-route ────────────────────────────────────────

        [RelayCommand]
        private async Task SelectUser(UserProfileShort? user)
        {
            if (user is null) return;

            // The callbacks keep this list in step with edits and removals made on the detail
            // page, without a reload.
            var vm = new UserDetailViewModel(
                user,
                url => ReplaceRowPicture(user.UserId, url),
                removedUserId => RemoveRow(removedUserId)
            );

            // Navigates first so the detail page appears while its data loads.
            NavigationService.Instance.NavigateTo(vm, "");
            await vm.LoadAsync();
        }

        // ── Open a user's detail record on an external request ────────────────
        //
        // entityId is the member user's id.
        public async Task<bool> OpenRecordAsync(string entityId)
        {
            // Only searches the loaded list, so this returns false before LoadAsync has filled
            // Users.
            var user = Users.FirstOrDefault(u =>
                string.Equals(u.UserId, entityId, StringComparison.OrdinalIgnoreCase));
            if (user is null) return false;

            await SelectUser(user);
            return true;
        }

        /// <summary>
        /// Re-keys the list row's avatar source to <paramref name="url"/> with a
        /// fresh cache-buster so the Avatar control rebuilds after a remote
        /// edit. Null/blank <paramref name="url"/> clears the row's picture.
        /// </summary>
        internal void ReplaceRowPicture(string? userId, string? url)
        {
            if (string.IsNullOrEmpty(userId)) return;

            int idx = -1;
            for (int i = 0; i < Users.Count; i++)
            {
                if (string.Equals(Users[i].UserId, userId, StringComparison.OrdinalIgnoreCase))
                { idx = i; break; }
            }
            if (idx < 0) return;

            // Appends "v=N" with "?", or with "&" if the URL already has a query. "a.png" becomes
            // "a.png?v=1", and a later "b.png?s=2" becomes "b.png?s=2&v=2". The counter is shared
            // by all rows, so a URL never gets the same stamp twice.
            string? stamped = string.IsNullOrWhiteSpace(url)
                ? null
                : $"{url}{(url.Contains('?') ? '&' : '?')}v={++_rowPictureVersion}";

            // Replace the item rather than mutating ProfilePictureUrl so the
            // collection raises a change for the row.
            Users[idx] = Users[idx] with { ProfilePictureUrl = stamped };
        }

        /// <summary>
        /// Drops the row for a member the org admin just removed, without a
        /// full reload through <see cref="LoadUsersAsync"/>. No-op when the
        /// user is not in the list.
        /// </summary>
        internal void RemoveRow(string? userId)
        {
            if (string.IsNullOrEmpty(userId)) return;

            for (int i = 0; i < Users.Count; i++)
            {
                if (string.Equals(Users[i].UserId, userId, StringComparison.OrdinalIgnoreCase))
                {
                    var name = Users[i].DisplayName;
                    // Stops at the first matching row.
                    Users.RemoveAt(i);
                    ErrorMessage  = null;
                    StatusMessage = $"Removed {name} from the organization.";
                    return;
                }
            }
        }

        [RelayCommand]
        private Task EditUser(UserProfileShort? user) => SelectUser(user);

        /// <summary>
        /// First step of removing a member: stages the user for the
        /// confirmation popup. Blocks self-removal.
        /// </summary>
        [RelayCommand]
        private void AskDeleteUser(UserProfileShort? user)
        {
            if (user is null) return;

            var myUserId = AuthService.Instance.CurrentUser?.UserId;
            // The self-removal guard only applies when a current user id is known.
            if (!string.IsNullOrEmpty(myUserId) &&
                string.Equals(myUserId, user.UserId, StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "You cannot remove yourself from the organization.";
                return;
            }

            ErrorMessage = null;
            DeleteUserError = null;
            PendingDeleteUser = user;
        }

        /// <summary>Dismisses the confirmation box without removing anyone.</summary>
        [RelayCommand]
        private void CancelDeleteUser() => PendingDeleteUser = null;

        /// <summary>
        /// Final step: removes the pending member from the organization. On
        /// success the row is dropped; on failure <see cref="DeleteUserError"/>
        /// is shown inside the popup so the admin can cancel and retry.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmDeleteUserAsync()
        {
            var user = PendingDeleteUser;
            // A staged user with a null or empty id does nothing, and the popup stays open.
            if (user?.UserId is not { Length: > 0 } userId) return;

            IsDeletingUser  = true;
            DeleteUserError = null;
            try
            {
                await ApiService.Instance.RemoveUserFromOrganizationAsync(userId);
                Users.Remove(user);
                PendingDeleteUser = null;
                StatusMessage = $"Removed {user.DisplayName} from the organization.";
            }
            catch (Exception ex)
            {
                // PendingDeleteUser stays set, so the popup and this error remain until the admin
                // cancels or retries.
                DeleteUserError = $"Failed to remove user: {ex.Message}";
            }
            finally { IsDeletingUser = false; }
        }

        [RelayCommand]
        private async Task NavigateToInviteAsync()
        {
            var vm = new InviteUserViewModel(this);
            NavigationService.Instance.NavigateTo(vm, "");
            await vm.LoadAsync();
        }

        /// <summary>Called by InviteUserViewModel on success so the user list refreshes.</summary>
        public async Task ReloadAfterInviteAsync(string email, string roleName)
        {
            StatusMessage = $"Invited {email} as {roleName}. They join the organization when they accept.";
            await LoadUsersAsync();
        }

        partial void OnActiveTabChanged(int value)
        {
            ErrorMessage = null;
            StatusMessage = "";
            if (value == 1)
                _ = LoadShiftsTabAsync();
        }

        // ── Calendar grid ─────────────────────────────────────────────────────

        private async Task LoadShiftsTabAsync()
        {
            await LoadShiftsAsync();
        }

        private async Task LoadShiftsAsync()
        {
            IsLoading    = true;
            ErrorMessage = null;

            try
            {
                var selectedId = SelectedShift?.Id;
                var shifts = await ApiService.Instance.GetShiftsAsync();

                Shifts.Clear();
                foreach (var s in shifts) Shifts.Add(s);

                // Reloading creates new records, so the selection is found again by Id. It becomes
                // null if that shift is gone.
                if (selectedId != null)
                    SelectedShift = Shifts.FirstOrDefault(s => s.Id == selectedId);

                if (Shifts.Count == 0)
                    StatusMessage = "No shifts found.";

                BuildCalendarGrid();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to load shifts: {ex.Message}";
            }
            finally { IsLoading = false; }
        }

        [RelayCommand]
        private async Task RefreshShiftsAsync() => await LoadShiftsTabAsync();

        [RelayCommand]
        private async Task SelectShift(ShiftRecord? shift)
        {
            if (shift is null) return;

            var target = shift;
            // A generated instance opens its parent series. If the parent is no longer in Shifts,
            // the instance itself is opened.
            if (!string.IsNullOrEmpty(shift.ParentShiftId))
            {
                var parent = Shifts.FirstOrDefault(s => s.Id == shift.ParentShiftId);
                if (parent != null) target = parent;
            }

            var vm = new ShiftDetailViewModel(target);
            NavigationService.Instance.NavigateTo(vm, "");
            await vm.LoadAsync();
        }

        [RelayCommand]
        private void NavigateCalendarPrevious()
        {
            // CalendarCurrentMonth is always day 1, so AddMonths never clamps here.
            CalendarCurrentMonth = CalendarCurrentMonth.AddMonths(-1);
        }

        [RelayCommand]
        private void NavigateCalendarNext()
        {
            CalendarCurrentMonth = CalendarCurrentMonth.AddMonths(1);
        }

        [RelayCommand]
        private async Task NewShift()
        {
            var vm = new ShiftDetailViewModel();
            NavigationService.Instance.NavigateTo(vm, "");
            await vm.LoadAsync();
        }

        partial void OnCalendarCurrentMonthChanged(DateTime value)
        {
            OnPropertyChanged(nameof(CalendarMonthLabel));
            BuildCalendarGrid();
        }

        partial void OnSelectedCalendarDayChanged(CalendarDayModel? value)
        {
            CalendarShifts.Clear();
            if (value != null)
            {
                // A null selection clears the day's list but keeps the last CalendarSelectedDate.
                CalendarSelectedDate = value.Date;
                foreach (var shift in value.Shifts.OrderBy(x => x.StartTime))
                    CalendarShifts.Add(shift);
            }
            OnPropertyChanged(nameof(CalendarDateLabel));
        }

        partial void OnCalendarSelectedDateChanged(DateTime value)
        {
            OnPropertyChanged(nameof(CalendarDateLabel));
        }

        private void BuildCalendarGrid()
        {
            int year  = CalendarCurrentMonth.Year;
            int month = CalendarCurrentMonth.Month;

            var firstDay = new DateTime(year, month, 1);
            // Backs up to the Sunday on or before the 1st, since DayOfWeek counts Sunday as 0. If
            // the 1st is a Wednesday (3), the grid starts three days earlier.
            var startDay = firstDay.AddDays(-(int)firstDay.DayOfWeek);
            // The 42 cells make six full weeks. endDay is the last cell (index 41), not the day
            // after it.
            var endDay   = startDay.AddDays(41);

            // Groups by the raw Date string, so a shift only reaches a cell when its Date is
            // exactly in "yyyy-MM-dd" form. Instances always are, because CreateShiftInstance
            // writes that form.
            var shiftsByDate = GetExpandedShiftsForRange(startDay, endDay)
                .GroupBy(s => s.Date)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.StartTime).ToList());

            CalendarDays.Clear();

            for (int i = 0; i < 42; i++)
            {
                var day     = startDay.AddDays(i);
                var dateKey = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                var list    = shiftsByDate.TryGetValue(dateKey, out var l) ? l : new List<ShiftRecord>();

                CalendarDays.Add(new CalendarDayModel
                {
                    Date           = day,
                    IsCurrentMonth = day.Month == month,
                    IsToday        = day.Date == DateTime.Today,
                    Shifts         = list
                });
            }

            // Prefers today if it falls anywhere in the 42 cells, otherwise the 1st of the shown
            // month. Every rebuild creates new day objects, so this assignment always raises the
            // change that refills CalendarShifts.
            var autoSelect = CalendarDays.FirstOrDefault(d => d.IsToday)
                          ?? CalendarDays.FirstOrDefault(d => d.IsCurrentMonth);
            SelectedCalendarDay = autoSelect;
        }

        /// <summary>
        /// Expands recurring shifts into pseudo-instances for the given date range.
        /// Non-recurring shifts are returned as-is if their date falls within the range.
        /// Recurring shifts generate an instance for every matching occurrence.
        /// </summary>
        private List<ShiftRecord> GetExpandedShiftsForRange(DateTime start, DateTime end)
        {
            var result = new List<ShiftRecord>();

            foreach (var shift in Shifts)
            {
                if (!DateTime.TryParse(shift.Date, out var shiftDate))
                    continue;

                if (!shift.IsRecurring)
                {
                    if (shiftDate >= start.Date && shiftDate <= end.Date)
                        result.Add(shift);
                    continue;
                }

                // ExpandRecurringShift skips the start date itself, because it only yields dates
                // after the original. The series' first date is added here instead.
                if (shiftDate >= start.Date && shiftDate <= end.Date)
                    result.Add(shift);

                result.AddRange(ExpandRecurringShift(shift, start, end));
            }

            return result;
        }

        private static List<ShiftRecord> ExpandRecurringShift(
            ShiftRecord shift, DateTime rangeStart, DateTime rangeEnd)
        {
            var instances = new List<ShiftRecord>();
            if (shift.Recurrence == null || shift.Recurrence.Type == "none")
                return instances;

            if (!DateTime.TryParse(shift.Date, out var original))
                return instances;

            var recurrence  = shift.Recurrence;
            // An Interval of 0 or less would leave the date unchanged or move it backwards, and
            // the loop would never end.
            var interval    = Math.Max(1, recurrence.Interval);
            // The walk stops at whichever comes first, EndDate or the end of the visible range. An
            // EndDate that cannot be parsed is treated as no end date.
            var maxDate     = !string.IsNullOrEmpty(recurrence.EndDate) &&
                              DateTime.TryParse(recurrence.EndDate, out var endDate)
                              ? endDate : rangeEnd;

            // count includes the original date and every step taken before rangeStart. With
            // Occurrences = 3 on a daily shift, the loop visits original, +1 and +2, and returns
            // the last two; the caller adds the original. When no limit is set, the walk is
            // bounded only by EndDate and the end of the visible range.
            int maxOccurrences = recurrence.Occurrences ?? int.MaxValue;

            var current = original;
            int count   = 0;

            while (current <= maxDate && current <= rangeEnd && count < maxOccurrences)
            {
                // Dates before the range still advance the walk and count, but produce no
                // instance.
                if (current > original && current >= rangeStart)
                {
                    bool include = true;

                    if (recurrence.Type == "weekly")
                    {
                        if (recurrence.DaysOfWeek?.Count > 0)
                        {
                            // Compared against DayOfWeek as an int, so the list uses Sunday = 0
                            // through Saturday = 6.
                            include = recurrence.DaysOfWeek.Contains((int)current.DayOfWeek);
                        }
                    }

                    if (include)
                        instances.Add(CreateShiftInstance(shift, current));
                }

                // A weekly series with listed days walks one day at a time and counts only the
                // original date and the listed days.
                bool byDays = recurrence.Type == "weekly" && recurrence.DaysOfWeek?.Count > 0;
                if (!byDays || current == original ||
                    recurrence.DaysOfWeek!.Contains((int)current.DayOfWeek))
                    count++;

                // Only daily and monthly use Interval. Weekly steps 7 days (one day when days are
                // listed), biweekly 14, and any other type steps one day. AddMonths clamps to the month's last day: the
                // 31st plus one month lands on the 28th/29th, and later steps continue from that
                // clamped day.
                current = recurrence.Type switch
                {
                    "daily"    => current.AddDays(interval),
                    "weekly"   => current.AddDays(byDays ? 1 : 7),
                    "biweekly" => current.AddDays(14),
                    "monthly"  => current.AddMonths(interval),
                    _          => current.AddDays(1)
                };
            }

            return instances;
        }

        private static ShiftRecord CreateShiftInstance(ShiftRecord template, DateTime date)
        {
            var dateStr = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return new ShiftRecord
            {
                Id               = $"{template.Id}-{dateStr}",
                OrganizationId   = template.OrganizationId,
                StoreId          = template.StoreId,
                StoreName        = template.StoreName,
                ZoneId           = template.ZoneId,
                ZoneName         = template.ZoneName,
                AssignedUserIds  = new List<string>(template.AssignedUserIds),
                AssignedUserNames = new List<string>(template.AssignedUserNames),
                Date             = dateStr,
                StartTime        = template.StartTime,
                EndTime          = template.EndTime,
                Title            = template.Title,
                Notes            = template.Notes,
                IsRecurring      = false,
                ParentShiftId    = template.Id,
                Recurrence       = null,
                CreatedAt        = template.CreatedAt,
                UpdatedAt        = template.UpdatedAt,
                CreatedBy        = template.CreatedBy
            };
        }
    }
}
