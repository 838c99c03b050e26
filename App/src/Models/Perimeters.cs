/*
 * Immutable records describe stores, their two-sided zones and devices, joined through string id
 * fields.
 */
namespace App.Models;

public record PerimeterStore(string Id, string Name);

public record PerimeterZone(string Id, string StoreId, string Name, string SideALabel, string SideBLabel, int DeviceCount, int Alerts, string Mode, int PassagesToday, string HealthStatus, string SideAFlow, string SideBFlow, bool SideAAlarm, bool SideBAlarm);

/// <summary>
/// IsLoading is optional and defaults to false when omitted.
/// </summary>
public record PerimeterDevice(string Id, string ZoneId, string StoreId, string Name, string DeviceType, string SideAState, string SideBState, int Alerts, bool IsLoading = false);
