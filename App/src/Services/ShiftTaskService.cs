using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Models;

namespace App.Services
{
    /// <summary>
    /// Holds no state apart from LastDiagnostic, which each call that gets past the user check
    /// overwrites.
    /// </summary>
    public static class ShiftTaskService
    {
        /// <summary>
        /// Diagnostic info from the last GetVirtualShiftTasksAsync call.
        /// </summary>
        public static string? LastDiagnostic { get; private set; }

        /// <summary>
        /// Converts assigned shifts (today + 2 days) into synthetic TaskItems.
        /// Resolves the current user's identity via GetUserProfilesAsync,
        /// so the stable profile ID is always used.
        /// </summary>
        public static async Task<List<TaskItem>> GetVirtualShiftTasksAsync()
        {
            // With no signed-in user there is nothing to match shifts against, so the result is
            // empty and the diagnostic says why.
            var currentUser = AuthService.Instance.CurrentUser;
            if (currentUser == null)
            {
                LastDiagnostic = "No authenticated user.";
                return new List<TaskItem>();
            }

            var userEmail = currentUser.Email;
            var userId = currentUser.UserId;
            var userDisplayName = currentUser.FriendlyName;

            // Resolve the stable profile identity
            string? userProfileId = null;
            string? userProfileEmail = null;
            try
            {
                var allProfiles = await ApiService.Instance.GetUserProfilesAsync(false);
                // Each side is compared only when the signed-in value is non-blank, so two blank
                // values never count as a match.
                var match = allProfiles.FirstOrDefault(p =>
                    (!string.IsNullOrWhiteSpace(userEmail)
                     && string.Equals(p.Email, userEmail, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(userId)
                     && string.Equals(p.UserId, userId, StringComparison.OrdinalIgnoreCase)));

                // Fallback: match by DisplayName when email is blank or doesn't match
                if (match == null && !string.IsNullOrWhiteSpace(userDisplayName))
                {
                    // Weaker than the email or id match: the first profile whose display or full
                    // name equals the signed-in name is taken.
                    match = allProfiles.FirstOrDefault(p =>
                        string.Equals(p.DisplayName, userDisplayName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(p.FullName, userDisplayName, StringComparison.OrdinalIgnoreCase));
                }

                // Fallback: match by email local-part (username).
                // Logged-in email may have different domain but same local-part.
                if (match == null && !string.IsNullOrWhiteSpace(userEmail) && userEmail.Contains('@'))
                {
                    // Only the part before '@' is compared, so the same username under another
                    // domain matches.
                    var localPart = userEmail.Split('@')[0];
                    match = allProfiles.FirstOrDefault(p =>
                        !string.IsNullOrWhiteSpace(p.Email) && p.Email.Contains('@')
                        && string.Equals(p.Email.Split('@')[0], localPart, StringComparison.OrdinalIgnoreCase));
                }

                // Both stay null when no profile matched, leaving matching to the signed-in values
                // alone.
                userProfileId = match?.UserId;
                userProfileEmail = match?.Email;
            }
            catch
            {
                // Profile fetch failed — continue with JWT values only
            }

            // Outside the try: a failure here reaches the caller, and LastDiagnostic keeps the
            // previous call's text.
            var allShifts = await ApiService.Instance.GetShiftsAsync();

            // Build match set from every identity we know
            var matchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shifts may list any of these forms, so all four go in; the set ignores case.
            if (!string.IsNullOrWhiteSpace(userEmail)) matchIds.Add(userEmail);
            if (!string.IsNullOrWhiteSpace(userId)) matchIds.Add(userId);
            if (!string.IsNullOrWhiteSpace(userProfileId)) matchIds.Add(userProfileId);
            if (!string.IsNullOrWhiteSpace(userProfileEmail)) matchIds.Add(userProfileEmail);

            var myShifts = allShifts
                .Where(s => IsAssignedToUser(s, matchIds, userDisplayName))
                .ToList();

            // Expand recurring shifts and filter to the time window
            var rangeStart = DateTime.Today;
            // Dates without a time parse as midnight, so the inclusive window covers three
            // calendar days: today being the 10th gives the 10th, 11th and 12th.
            var rangeEnd = rangeStart.AddDays(2);
            var expandedShifts = myShifts.Count > 0
                ? ExpandShiftsForRange(myShifts, rangeStart, rangeEnd)
                : new List<ShiftRecord>();

            // Build diagnostic for debugging empty results
            var firstShiftIds = allShifts.Count > 0
                ? string.Join(", ", allShifts[0].AssignedUserIds.Select(id => $"'{id}'"))
                : "(none)";
            LastDiagnostic =
                $"matchIds=[{string.Join(", ", matchIds.Select(id => $"'{id}'"))}], " +
                $"profileId='{userProfileId}', name='{userDisplayName}' | " +
                $"All={allShifts.Count}, Mine={myShifts.Count}, " +
                $"Range={rangeStart:yyyy-MM-dd}..{rangeEnd:yyyy-MM-dd}, " +
                $"Expanded={expandedShifts.Count} | " +
                $"1st shift IDs=[{firstShiftIds}]";

            // Sorts by the raw Date and StartTime strings, so the order is textual.
            return expandedShifts
                .OrderBy(s => s.Date)
                .ThenBy(s => s.StartTime)
                .Select(ToVirtualTaskItem)
                .ToList();
        }

        private static bool IsAssignedToUser(
            ShiftRecord shift,
            HashSet<string> matchIds,
            string? userDisplayName)
        {
            // The name comparison runs only when no ID matched and a signed-in name exists.
            if (shift.AssignedUserIds.Any(id => matchIds.Contains(id)))
                return true;

            if (!string.IsNullOrWhiteSpace(userDisplayName) &&
                shift.AssignedUserNames.Any(name =>
                    string.Equals(name, userDisplayName, StringComparison.OrdinalIgnoreCase)))
                return true;

            return false;
        }

        /// <summary>
        /// Returns shifts whose date falls within [start, end].
        /// Recurring templates are expanded into individual instances so each
        /// occurrence within the range appears as its own virtual task.
        /// </summary>
        private static List<ShiftRecord> ExpandShiftsForRange(
            List<ShiftRecord> shifts, DateTime start, DateTime end)
        {
            var result = new List<ShiftRecord>();

            foreach (var shift in shifts)
            {
                // A shift whose Date doesn't parse is dropped without a log entry.
                if (!DateTime.TryParse(shift.Date, out var shiftDate))
                    continue;

                if (!shift.IsRecurring)
                {
                    if (shiftDate >= start && shiftDate <= end)
                        result.Add(shift);
                    continue;
                }

                // Include the template's own date if it falls within range
                if (shiftDate >= start && shiftDate <= end)
                    result.Add(shift);

                // Expand recurring occurrences within the range
                result.AddRange(ExpandRecurring(shift, shiftDate, start, end));
            }

            return result;
        }

        /// <summary>
        /// Generates synthetic shift instances for each recurrence occurrence
        /// that falls within [rangeStart, rangeEnd].
        /// </summary>
        private static List<ShiftRecord> ExpandRecurring(
            ShiftRecord shift, DateTime shiftDate,
            DateTime rangeStart, DateTime rangeEnd)
        {
            var instances = new List<ShiftRecord>();
            var recurrence = shift.Recurrence;
            if (recurrence == null || recurrence.Type == "none")
                return instances;

            // Zero or negative becomes 1, so daily and monthly steps always move the cursor
            // forward.
            var interval = Math.Max(1, recurrence.Interval);
            // Without a parseable end date the series runs to the window's end.
            var seriesEnd = !string.IsNullOrEmpty(recurrence.EndDate)
                && DateTime.TryParse(recurrence.EndDate, out var ed)
                ? ed : rangeEnd;
            // count starts at the template date and includes steps before rangeStart, so
            // Occurrences limits the series from its first date, not the instances inside the
            // window; without it only the series end and the window's end stop the walk.
            var maxOccurrences = recurrence.Occurrences ?? int.MaxValue;

            var cursor = shiftDate;
            var count = 0;

            while (cursor <= seriesEnd && cursor <= rangeEnd && count < maxOccurrences)
            {
                var include = true;
                if (recurrence.Type == "weekly" && recurrence.DaysOfWeek?.Count > 0)
                    include = recurrence.DaysOfWeek.Contains((int)cursor.DayOfWeek);

                // Skip the template date — the caller adds that itself
                if (cursor > shiftDate && cursor >= rangeStart)
                {
                    // Each instance gets Id "<templateId>-yyyy-MM-dd", copies of the assignee
                    // lists, IsRecurring false and no Recurrence, so it is never expanded again;
                    // ParentShiftId leads back to the template.
                    if (include)
                        instances.Add(CreateInstance(shift, cursor));
                }

                // Only daily and monthly use interval; weekly steps a fixed 7 days, or one day when
                // days of the week are set, biweekly 14 days, any other type one day. Daily with
                // interval 2 from the 1st gives the 3rd,
                // 5th and so on. AddMonths clamps, so from 31 January the next date is the last
                // day of February, and later months continue from that day.
                cursor = recurrence.Type switch
                {
                    "daily"    => cursor.AddDays(interval),
                    "weekly"   => cursor.AddDays(recurrence.DaysOfWeek?.Count > 0 ? 1 : 7),
                    "biweekly" => cursor.AddDays(14),
                    "monthly"  => cursor.AddMonths(interval),
                    _          => cursor.AddDays(1),
                };

                if (include || count == 0)
                    count++;
            }

            return instances;
        }

        /// <summary>
        /// Creates a synthetic, non-recurring clone of a recurring shift template
        /// for a single occurrence date.
        /// </summary>
        private static ShiftRecord CreateInstance(ShiftRecord template, DateTime date) =>
            new ShiftRecord
            {
                Id = $"{template.Id}-{date:yyyy-MM-dd}",
                OrganizationId = template.OrganizationId,
                StoreId = template.StoreId,
                StoreName = template.StoreName,
                ZoneId = template.ZoneId,
                ZoneName = template.ZoneName,
                AssignedUserIds = new List<string>(template.AssignedUserIds),
                AssignedUserNames = new List<string>(template.AssignedUserNames),
                Date = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                StartTime = template.StartTime,
                EndTime = template.EndTime,
                Title = template.Title,
                Notes = template.Notes,
                IsRecurring = false,
                ParentShiftId = template.Id,
                Recurrence = null,
                CreatedAt = template.CreatedAt,
                UpdatedAt = template.UpdatedAt,
                CreatedBy = template.CreatedBy
            };

        /// <summary>
        /// Converts a ShiftRecord into a synthetic TaskItem for display.
        /// The "shift-task-" prefix on Id lets the caller identify these items.
        /// </summary>
        private static TaskItem ToVirtualTaskItem(ShiftRecord shift)
        {
            var title = !string.IsNullOrWhiteSpace(shift.Title)
                ? $"{shift.Title} ({shift.StartTime}–{shift.EndTime})"
                : $"Shift {shift.StartTime}–{shift.EndTime}";

            var subtitle = !string.IsNullOrWhiteSpace(shift.StoreName)
                ? shift.StoreName
                : "";
            if (!string.IsNullOrWhiteSpace(shift.ZoneName))
                subtitle += " · " + shift.ZoneName;

            // Names are preferred; a shift with none shows its raw assigned IDs instead.
            var withUsers = shift.AssignedUserNames.Count > 0
                ? string.Join(", ", shift.AssignedUserNames)
                : string.Join(", ", shift.AssignedUserIds);

            // The "shift-task-" prefix sets these ids apart. SourceShiftId points an expanded
            // instance at its template and any other shift at itself, and SourceShiftDate keeps
            // the occurrence date.
            return new TaskItem(
                Id: $"shift-task-{shift.Id}",
                Title: title,
                Description: subtitle,
                Status: "new",
                Category: "Shift",
                AssignedTo: null,
                AssignedToName: withUsers,
                CreatedBy: shift.CreatedBy,
                CreatedByName: null,
                null,
                null,
                "medium",
                shift.Date,
                shift.CreatedAt,
                shift.UpdatedAt,
                shift.OrganizationId,
                shift.StoreId,
                shift.ZoneId,
                null,
                null)
            {
                IsVirtualShiftTask = true,
                SourceShiftId = shift.ParentShiftId ?? shift.Id,
                SourceShiftDate = shift.Date
            };
        }
    }
}
