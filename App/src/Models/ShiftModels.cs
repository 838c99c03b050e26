using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// A work shift from ShiftsDB/Shifts. Date is "yyyy-MM-dd" and the times "HH:mm". A recurring
/// shift is a template; its occurrences are expanded on the client with ParentShiftId set.
/// </summary>
public class ShiftRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("organizationId")]
    public string OrganizationId { get; set; } = "";

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("startTime")]
    public string StartTime { get; set; } = "";

    [JsonPropertyName("endTime")]
    public string EndTime { get; set; } = "";

    [JsonPropertyName("storeId")]
    public string StoreId { get; set; } = "";

    [JsonPropertyName("storeName")]
    public string? StoreName { get; set; }

    [JsonPropertyName("zoneId")]
    public string? ZoneId { get; set; }

    [JsonPropertyName("zoneName")]
    public string? ZoneName { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("assignedUserIds")]
    public List<string> AssignedUserIds { get; set; } = new();

    [JsonPropertyName("assignedUserNames")]
    public List<string> AssignedUserNames { get; set; } = new();

    [JsonPropertyName("isRecurring")]
    public bool IsRecurring { get; set; }

    [JsonPropertyName("recurrence")]
    public RecurrencePattern? Recurrence { get; set; }

    /// <summary>The template an expanded occurrence came from; null on stored shifts.</summary>
    [JsonPropertyName("parentShiftId")]
    public string? ParentShiftId { get; set; }

    [JsonPropertyName("createdAt")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; set; }

    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "Shift" : Title!;

    /// <summary>The calendar chip: start time and title, e.g. "09:00 Morning".</summary>
    [JsonIgnore]
    public string DisplayChip => $"{StartTime} {DisplayTitle}".Trim();

    [JsonIgnore]
    public string DisplayStore => string.IsNullOrWhiteSpace(StoreName) ? StoreId : StoreName!;

    /// <summary>Names when there are any, otherwise the raw ids.</summary>
    [JsonIgnore]
    public string DisplayAssigned => string.Join(", ", AssignedUserNames.Count > 0 ? AssignedUserNames : AssignedUserIds);

    [JsonIgnore]
    public bool ShowRecurrenceBadge => IsRecurring || ParentShiftId != null;
}

/// <summary>
/// How a shift repeats. Type is none, daily, weekly, biweekly or monthly; DaysOfWeek counts
/// Sunday as 0.
/// </summary>
public class RecurrencePattern
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "none";

    [JsonPropertyName("interval")]
    public int Interval { get; set; } = 1;

    [JsonPropertyName("daysOfWeek")]
    public List<int>? DaysOfWeek { get; set; }

    [JsonPropertyName("endDate")]
    public string? EndDate { get; set; }

    /// <summary>How many dates the series has, counting the first; null for no limit.</summary>
    [JsonPropertyName("occurrences")]
    public int? Occurrences { get; set; }
}

/// <summary>One cell of the month calendar.</summary>
public class CalendarDayModel
{
    private const int VisibleShiftCount = 3;

    public DateTime Date { get; init; }
    public List<ShiftRecord> Shifts { get; init; } = new();
    public bool IsCurrentMonth { get; init; }
    public bool IsToday { get; init; }

    public bool IsOtherMonth => !IsCurrentMonth;
    public double CellOpacity => IsCurrentMonth ? 1.0 : 0.5;
    public string DayLabel => Date.Day.ToString();
    public IReadOnlyList<ShiftRecord> VisibleShifts => Shifts.Take(VisibleShiftCount).ToList();
    public bool HasMoreThanThree => Shifts.Count > VisibleShiftCount;
    public string ExtraLabel => HasMoreThanThree ? $"+{Shifts.Count - VisibleShiftCount} more" : "";
}
