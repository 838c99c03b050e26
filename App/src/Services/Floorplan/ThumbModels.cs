/*
 * Defines floorplan thumbnail geometry: a ThumbPart enum of building parts grouped by
 * outline-numbered comments, and polygons that pair one part with a list of X/Y points.
 */
using System.Collections.Generic;

namespace App.Services.Floorplan;

/// <summary>
/// Members have no explicit values, so each takes its position as its number; inserting one
/// renumbers all later members.
/// </summary>
public enum ThumbPart
{
    // 1.c
    Building,

    // 1.c.i
    BuildingFoundation,
    // 1.c.i.1
    BuildingFoundationIndoor,
    BuildingFoundationOutdoor,

    // 1.c.ii
    BuildingFloor,
    // 1.c.ii.1
    BuildingFloorIndoor,
    // 1.c.ii.1.a
    BuildingFloorIndoorWalkable,
    BuildingFloorIndoorWalkableImmediateSurroundings,
    BuildingFloorIndoorWalkableInterior,
    BuildingFloorIndoorWalkableWall,
    // 1.c.ii.1.b
    BuildingFloorIndoorNonWalkable,
    BuildingFloorIndoorNonWalkableCorrivation,

    // 1.c.ii.2
    BuildingFloorOutdoor,
    // 1.c.ii.2.a
    BuildingFloorOutdoorWalkable,
    BuildingFloorOutdoorWalkableImmediateSurroundings,
    BuildingFloorOutdoorWalkablePart,
    // 1.c.ii.2.b
    BuildingFloorOutdoorNonWalkable,
    BuildingFloorOutdoorNonWalkableCorrivation,
    BuildingFloorOutdoorNonWalkablePart,
    BuildingFloorOutdoorWall,

    // 1.c.iii
    BuildingKeeper,
    // 1.c.iii.1
    BuildingKeeperIfcSpace,

    // 1.c.iv
    BuildingOpening,
    // 1.c.iv.1
    BuildingOpeningDoor,
    // 1.c.iv.2
    BuildingOpeningGate,
    // 1.c.iv.3
    BuildingOpeningWindow,
}

public readonly record struct ThumbPoint(double X, double Y);
/// <summary>
/// Record equality compares Points through its own Equals, which for arrays and List&lt;T&gt; means
/// reference, not element, equality.
/// </summary>
public sealed record ThumbPolygon(ThumbPart Part, IReadOnlyList<ThumbPoint> Points);
