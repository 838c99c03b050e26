namespace App.Services.Floorplan;

/// <summary>A floor plan of the store handed to the editor as context: its layout JSON.</summary>
public sealed record StoreContextPlan(string Id, string Name, string LayoutJson);

/// <summary>
/// What the editor's loadStore gets: the store plan (and its unsaved draft), the floor plan
/// open for editing and the store's other floor plans.
/// </summary>
public sealed record StoreLoad(
    string? PlanJson,
    string? PlanDraftJson,
    string? ActiveId,
    string? StoreName,
    IReadOnlyList<StoreContextPlan> Parts,
    string? ActiveName);

/// <summary>A floor plan that did not make it into the store view, and why.</summary>
public sealed record StoreProblem(string Id, string Name, string Error);

/// <summary>Outcome of loadStore: the page's revision and counts, with what was left out.</summary>
public sealed record StoreLoadReport(
    int Rev,
    int Parts,
    IReadOnlyList<StoreProblem> Problems,
    IReadOnlyList<LoadWarning> Warnings,
    int Pins,
    int Routes);
