/*
 * Immutable records that describe a store and its regular, special and holiday hours, shaped for
 * System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models;

public record Store(
    string Id,
    string OrganizationId,
    string Name,
    string Address,
    bool? IsAutomaticStore,
    bool IsOpen,
    StoreWorkingHours WorkingHours,
    string? PostalCode = null,
    string? City = null,
    string? Country = null
);

/// <summary>
/// Each hour category is optional and defaults to null, and no format is enforced on the string
/// dictionary keys here.
/// </summary>
public record StoreWorkingHours(
    Dictionary<string, DayOfWeekHours>? RegularHours = null,
    Dictionary<string, SpecialHour>? SpecialHours = null,
    Dictionary<string, Holiday>? Holidays = null
);

public record DayOfWeekHours(
    string OpenUtc,
    string CloseUtc
);

public record SpecialHour(
    string OpenUtc,
    string CloseUtc,
    bool IsClosed = false
);

/// <summary>
/// The converter reads and writes the status as its enum member name instead of a number.
/// </summary>
public record Holiday(
    string Name,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    HolidayWorkStatus? HolidayWorkStatus = null
);
