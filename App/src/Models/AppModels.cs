/*
 * Immutable records for one store's daily visitor counts with hourly buckets, and for employee
 * check-in data.
 */
namespace App.Models;

public record DailyStoreCountDoc
{
    /// <summary>
    /// These strings start empty, so they are not null when a JSON payload omits them.
    /// </summary>
    public string Id { get; init; } = "";
    public string OrganizationId { get; init; } = "";
    public string StoreId { get; init; } = "";
    public string StoreName { get; init; } = "";
    public string Date { get; init; } = "";
    public int CurrentCustomers { get; init; }
    public int TodayTotalVisitors { get; init; }
    public int TodayTotalEntered { get; init; }
    public int TodayTotalExited { get; init; }
    /// <summary>
    /// System.Text.Json reads and writes these two values under the names peakHour and
    /// peakHourCustomers, not the property names.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("peakHour")]
    public int TodayPeakHour { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("peakHourCustomers")]
    public int TodayPeakHourCustomers { get; init; }
    public List<HourlyTrafficBucket> HourlyTraffic { get; init; }
}

public record HourlyTrafficBucket
{
    public int Hour { get; init; }
    public int Visitors { get; init; }
}

// ─── Employee Checkin ───

public record EmployeeData(EmployeeInfo Employee, List<string> Statuses, List<EmployeeField> Fields);

public record EmployeeInfo(string Id, string DisplayName, string Email, string Phone,
    string Department, string Position, string CurrentStatus, string PhotoUrl);

/// <summary>
/// Options stays null when omitted; record equality compares lists by reference, not content.
/// </summary>
public record EmployeeField(string Name, string Label, string Type, string Value, bool Required, List<string>? Options = null);

// ─── Temperature ───

public record TemperatureData(List<TemperatureSensor> Sensors);
