using System.Collections.Generic;
using System.Text.Json;

namespace App.Services.Floorplan;

// ── Floorplan openings ──────────────────────────────────────────────
// Catalogue slice rendered by the Floorplan window's Openings tab.
public sealed record FloorplanOpening(
    string                       Kind,
    IReadOnlyList<FloorplanOpeningSize>? Sizes = null,
    string?                      Operation = null,
    int?                         Panels = null);

/// <summary>
/// Each size has its own Id, so one opening kind can list several width, height and sill
/// combinations.
/// </summary>
public sealed record FloorplanOpeningSize(
    string Id, double Width, double Height, double Sill);
