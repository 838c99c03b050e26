/*
 * Immutable positional records describing temperature sensors with their readings, store modes
 * with device actions, and organizations; they carry data only and contain no logic.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace App.Models
{
    /// <summary>
    /// Record equality compares the Readings list by reference, so two sensors with identical
    /// readings in separate lists are unequal.
    /// </summary>
    public record TemperatureSensor(
        string Id,
        string Name,
        double CurrentTemp,
        string Unit,
        double MinThreshold,
        double MaxThreshold,
        List<TempReading> Readings
    );

    public record TempReading(
        string Timestamp,
        double Value
    );
    
    public record StoreModeData(string CurrentMode, List<StoreMode> Modes);

    /// <summary>
    /// Actions defaults to null rather than an empty list, so readers must check for null.
    /// </summary>
    public record StoreMode(
        string Id,
        string Name,
        List<DeviceAction>? Actions = null
    );

    public record DeviceAction(
        string Id,
        string Device,
        string DeviceType,
        string State
    );

    public record Organization(
        string Id,
        string Name,
        string? Address = null,
        string? Contact = null,
        string? LegalId = null,
        string? ParentOrg = null
    );
}
