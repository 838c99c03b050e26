using System.Collections.Generic;

namespace App.Services.Floorplan;

/// <summary> Whether the plan can create the store yet. </summary>
/// <param name="Unlinked">Placed props not yet linked to a device.</param>
public sealed record DevicePlan(bool CanCreate, IReadOnlyList<UnlinkedObject> Unlinked);

/// <summary> A placed prop linked to a device under a name. </summary>
public sealed record DeviceLink(string ObjectId, string DeviceId, string Name);

/// <summary> One failure row returned from re-pushing links. </summary>
public sealed record RejectedLink(string ObjectId, string Error);

/// <summary> Success/failure split returned after re-pushing links. </summary>
public sealed record LinkReport(int Linked, IReadOnlyList<RejectedLink> Rejected);

/// <summary> A non-fatal warning with a code and a text. </summary>
public sealed record LoadWarning(string Code, string Text);

/// <summary> Outcome of importing a layout. </summary>
public sealed record LoadReport(int Rev, IReadOnlyList<LoadWarning> Warnings);

/// <summary> A saved plan — the layout JSON plus the store-plan JSON — and its guard revision. </summary>
public sealed record Draft(string LayoutJson, int Rev, string? StorePlanJson = null);

/// <summary> The exported GLB plus its revision and warnings. </summary>
public sealed record ExportedLayout(byte[] Glb, int Rev, IReadOnlyList<LoadWarning> Warnings);
