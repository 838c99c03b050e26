/*
 * Decides whether a caller's scopes allow zone creation, checks that a store's zone list is
 * bounded, well-formed, duplicate-free and confined to one organization and store, and builds room
 * codes from a layout id and a creation GUID. Validate relies on ValidName and RoomCode on
 * ValidCreationId, so changing either rule changes what those callers accept.
 */
using App.Models;

namespace App.Services.Floorplan;

public static class FloorplanZoneService
{
    public static bool CanCreate(IEnumerable<string>? scopes) =>
        scopes != null && scopes.Any(s => s == "zone-management.write" || s == "super.admin");

    /// <summary>The bounded, identity-disjoint zone set for the active store.</summary>
    public static IReadOnlyList<ZoneInfo> Validate(
        IReadOnlyList<ZoneInfo> zones, string organizationId, string storeId)
    {
        // The size limit is checked before any element is examined, so an oversized list fails
        // even when every zone is valid.
        if (zones.Count > 2000) throw new ArgumentException("The store has more than 2,000 zones.");
        // Ordinal comparison treats ids that differ only in letter case as distinct.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var z in zones)
            if (z is null || !ApiService.IsSafeId(z.Id) || z.OrganizationId != organizationId ||
                z.StoreId != storeId || !ValidName(z.Name) || !seen.Add(z.Id))
                throw new ArgumentException("The zone list contains an invalid, duplicate, or foreign-store zone.");
        // The same list passed in is returned unchanged.
        return zones;
    }

    public static bool ValidName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 120 && !name.Any(char.IsControl);

    public static bool ValidCreationId(string? creationId) =>
        Guid.TryParseExact(creationId, "D", out _);

    /// <summary>The per-layout room code. The GUID form is
    /// canonicalised (D, lower case).</summary>
    public static string RoomCode(string layoutId, string? creationId)
    {
        if (!ValidCreationId(creationId))
            throw new ArgumentException("The room needs a valid zone creation identity.", nameof(creationId));
        var guid = Guid.Parse(creationId!).ToString("D");
        return $"floorplan:{layoutId}:{guid}";
    }
}
