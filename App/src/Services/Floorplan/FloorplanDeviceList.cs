using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// The devices of a floorplan, read from the server.
/// </summary>
public sealed record FloorplanDeviceList(
    /// <summary>
    /// The devices/groups on the floorplan that could be interpreted.
    /// May be fewer than <see cref="Total"/> when some elements couldn't be read.
    /// </summary>
    IReadOnlyList<FloorplanDevice> Devices,

    /// <summary>
    /// Number of elements listed by the server for the whole floorplan, not just the
    /// interpreted ones in <see cref="Devices"/>.
    /// </summary>
    int Total,

    /// <summary>
    /// Number of existing devices per type, so new devices can be numbered clear of them.
    /// </summary>
    IReadOnlyDictionary<string, int> StoreCounts,

    /// <summary>
    /// Names already in use — new names must not collide with them.
    /// </summary>
    IReadOnlyList<string> StoreNames,

    /// <summary>
    /// Number of elements that couldn't be interpreted.
    /// </summary>
    int Skipped)
{
    /// <summary>
    /// Empty device store — placeholder before anything is loaded.
    /// </summary>
    public static FloorplanDeviceList Empty { get; } = new([], 0, new Dictionary<string, int>(StringComparer.Ordinal), [], 0);

    /// <summary>
    /// <c>true</c> when the floorplan held more elements than were interpreted, so the
    /// device list may be cut off.
    /// </summary>
    public bool Cut => Total > Devices.Count;
}
