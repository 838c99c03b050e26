using System.Globalization;

namespace App.Services.Floorplan;

/// <summary>
/// Generates unique device names by appending a running number to the catalog name.
///
/// Each device of a type gets the catalog name followed by its number (<c>"KT 301 1"</c>,
/// <c>"KT 301 2"</c>, …). When a name is already taken, the counter keeps running until a
/// free name is found.
///
/// The result never exceeds <see cref="MaxNameLength"/> characters.
/// </summary>
public sealed class FloorplanDeviceNamer
{
    /// <summary>
    /// Maximum accepted device name length, in characters.
    /// </summary>
    public const int MaxNameLength = 120;

    private readonly Dictionary<string, int> _counts;
    private readonly HashSet<string> _names;

    /// <summary>
    /// Initializes a namer seeded with how many devices of each type already exist and the
    /// names already in use, so generated names stay clear of existing devices.
    /// </summary>
    /// <param name="countsByType">Number of existing devices per type.</param>
    /// <param name="existingNames">Names already in use.</param>
    public FloorplanDeviceNamer(IReadOnlyDictionary<string, int>? countsByType = null, IEnumerable<string>? existingNames = null)
    {
        // Both collections are copied, which keeps a Clone independent of its source.
        _counts = countsByType == null
            ? new Dictionary<string, int>(StringComparer.Ordinal)
            : new Dictionary<string, int>(countsByType, StringComparer.Ordinal);
        // Names are matched ignoring case, so an existing "kt 301 1" blocks "KT 301 1". Type
        // counters compare ordinally.
        _names = new HashSet<string>(existingNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an independent copy, so devices can be numbered without disturbing the
    /// state of this instance.
    /// </summary>
    public FloorplanDeviceNamer Clone() => new(_counts, _names);

    /// <summary>
    /// Generates the next name for a device of this type and reserves it.
    /// </summary>
    /// <param name="deviceType">Device or group type name — counters are kept per type.</param>
    /// <param name="catalogName">Catalog device name, e.g. <c>"KT 301"</c>.</param>
    public string Next(string deviceType, string catalogName)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceType);

        // Numbering starts after the stored count: with 3 existing devices the first try is 4.
        var n = _counts.TryGetValue(deviceType, out var current) ? current : 0;
        string name;
        do
        {
            n++;
            name = Compose(catalogName, n);
        } while (!_names.Add(name));

        // Stores the number actually used, so numbers skipped over taken names aren't tried again.
        _counts[deviceType] = n;
        return name;
    }

    /// <summary>
    /// Registers an externally chosen name, keeping the run for that type up to date so the
    /// next generated name won't collide.
    /// </summary>
    public void Add(string deviceType, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceType);
        ArgumentNullException.ThrowIfNull(name);

        // The count rises even when the name was already registered.
        _counts[deviceType] = (_counts.TryGetValue(deviceType, out var current) ? current : 0) + 1;
        _names.Add(name);
    }

    /// <summary>
    /// Composes a (possibly truncated) display name for a catalog device by appending
    /// <c>" " + number</c>, cutting the catalog base — not the number — down to fit
    /// <see cref="MaxNameLength"/>.
    /// </summary>
    public static string Compose(string? catalogName, int number)
    {
        var baseName = (catalogName ?? "").Trim();
        var suffix = " " + number.ToString(CultureInfo.InvariantCulture);

        if (baseName.Length == 0)
        {
            // With no catalog name the result is just the number, e.g. "7".
            return suffix.TrimStart();
        }

        // Example: number 12 gives suffix " 12", leaving 117 characters for the base.
        var room = MaxNameLength - suffix.Length;
        if (baseName.Length <= room)
        {
            return baseName + suffix;
        }

        // Too long: cut the catalog name so the number keeps its place. Never split a
        // surrogate pair at the cut point.
        var head = baseName[..Math.Max(room, 0)];
        // Dropping a trailing high surrogate can leave the name one character below the limit.
        if (head.Length > 0 && char.IsHighSurrogate(head[^1]))
        {
            head = head[..^1];
        }

        return head.TrimEnd() + suffix;
    }
}
