namespace App.Services.Floorplan;

// ── FloorplanBox ─────────────────────────────────────────────────────
// Metres, for the WebGL editor's footprint bounds.
public readonly record struct FloorplanBox(double W, double D, double H);
