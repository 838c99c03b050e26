using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// What the editor page needs for the store view: the store plan (and its unsaved draft), the
/// open floor plan, and the store's other floor plans as context.
/// </summary>
public sealed record StoreLoad(
    string? PlanJson,
    string? PlanDraftJson,
    string? ActiveId,
    string? StoreName,
    IReadOnlyList<StoreContextPlan> Parts,
    string? ActiveName = null);

/// <summary>A floor plan the store view left out, and why.</summary>
public sealed record StoreProblem(string Id, string Name, string Error);

/// <summary>How the page took a store load: its revision and counts, with what it left out or warned about.</summary>
public sealed record StoreLoadReport(
    int Rev,
    int Parts,
    IReadOnlyList<StoreProblem> Problems,
    IReadOnlyList<LoadWarning> Warnings,
    int Pins,
    int Routes);
