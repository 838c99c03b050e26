/*
 * Immutable records that carry editor store state and the room-to-zone plan, link and rejection
 * results, with EditorStoreState's constants naming its two scope values.
 */
namespace App.Services.Floorplan;

public sealed record EditorStoreState(bool Loaded, string Scope, string ActiveId, int Parts,
    int Problems, int Pins, int Routes, bool Dirty)
{
    public const string ZoneScope = "zone";
    public const string StoreScope = "store";
}

public sealed record FloorplanZone(string Id, string Name);
public sealed record RoomZone(string RoomId, string ZoneId, string Name, string? CreationId = null);
public sealed record RoomZonePlan(IReadOnlyList<RoomZone> Rooms);
/// <summary>
/// Declares its creation id non-nullable, unlike the optional one on RoomZone.
/// </summary>
public sealed record RoomZoneLink(string RoomId, string ZoneId, string Name, string CreationId);
public sealed record RejectedRoomZone(string RoomId, string Error);

public sealed record RoomZoneLinkReport(int Linked, IReadOnlyList<RejectedRoomZone> Rejected);
