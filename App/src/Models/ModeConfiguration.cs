/*
 * Immutable records for a named list of operational modes, the outcome of a mode transition with
 * affected device and zone counts, and a validation verdict.
 */
using System.Collections.Generic;

namespace App.Models;

public record ModeConfiguration(
    string? Id,
    string? OrganizationId,
    string Name,
    List<OperationalMode> Modes
);

public record ModeTransitionResult(
    bool Success,
    string Reason,
    int TotalDevicesAffected,
    int TotalZonesAffected
);

public record ModeValidation(
    bool Valid,
    string Reason
);
