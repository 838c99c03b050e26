namespace App.Models;

/// <summary>
/// Pure helpers for the per-seat row order (metric row above, environment-health
/// row below). Structural ids are decoupled from any backend identifiers, so a
/// stored order minted before a row member was retired filters to the known
/// members and the remaining members keep the server order.
/// </summary>
public static class DashboardRowOrder
{
    /// <summary>Structural id of the operational-status (metric) row.</summary>
    public const string MetricRow = "metric";

    /// <summary>Structural id of the environment-health (control) row.</summary>
    public const string HealthRow = "health";

    /// <summary>
    /// Returns the stored row order reduced to ids accepted by
    /// <paramref name="isMember"/>, in stored order. Blank and repeated ids are
    /// dropped so a hand-edited setting can never duplicate or crash the home.
    /// </summary>
    public static IReadOnlyList<string> Filter(
        IReadOnlyList<string> storedOrder, Func<string, bool> isMember)
    {
        ArgumentNullException.ThrowIfNull(storedOrder);
        ArgumentNullException.ThrowIfNull(isMember);
        List<string> filtered = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string id in storedOrder)
        {
            // Membership is checked before seen.Add, so only the first occurrence of an accepted
            // id is kept.
            if (!string.IsNullOrWhiteSpace(id) && isMember(id) && seen.Add(id))
                filtered.Add(id);
        }
        return filtered;
    }

    /// <summary>
    /// Tries to reorder one complete row while leaving its stored sequence intact.
    /// The operation succeeds only when the arranged identifiers exactly match the
    /// row's current members, so saved ids from another dashboard shape can never
    /// be lost during arrangement or cancellation.
    /// </summary>
    public static bool TryReorderRow(
        IReadOnlyList<string> storedOrder,
        IReadOnlyList<string> rowIdsInNewOrder,
        out IReadOnlyList<string> next)
    {
        ArgumentNullException.ThrowIfNull(storedOrder);
        ArgumentNullException.ThrowIfNull(rowIdsInNewOrder);
        // When the method returns false, next is always the untouched stored order.
        next = storedOrder;

        HashSet<string> rowIds = new(StringComparer.Ordinal);
        foreach (string id in rowIdsInNewOrder)
        {
            // A blank or repeated arranged id rejects the whole arrangement.
            if (string.IsNullOrWhiteSpace(id) || !rowIds.Add(id)) return false;
        }

        List<int> positions = new(rowIds.Count);
        for (int index = 0; index < storedOrder.Count; index++)
        {
            if (rowIds.Contains(storedOrder[index])) positions.Add(index);
        }
        // There must be one stored slot per arranged id. For example, stored [a,x,b] with row
        // [b,a] gives positions [0,2].
        if (positions.Count != rowIdsInNewOrder.Count) return false;

        List<string> reordered = [.. storedOrder];
        // Arranged ids fill the row's existing slots in order, and every other id keeps its index;
        // the example above yields [b,x,a].
        for (int index = 0; index < positions.Count; index++)
            reordered[positions[index]] = rowIdsInNewOrder[index];
        next = reordered;
        return true;
    }

    /// <summary>
    /// Returns <paramref name="ids"/> with the entry at the zero-based index
    /// <paramref name="from"/> inserted at <paramref name="to"/>; out-of-range
    /// indices leave the order untouched.
    /// </summary>
    public static IReadOnlyList<string> Move(IReadOnlyList<string> ids, int from, int to)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Out-of-range indices and from == to return the same list instance, not a copy.
        if (from < 0 || from >= ids.Count || to < 0 || to >= ids.Count || from == to)
            return ids;
        List<string> moved = [.. ids];
        string id = moved[from];
        // Removing first shifts later entries, so to is the final index; for example, [a,b,c]
        // moved from 0 to 2 gives [b,c,a].
        moved.RemoveAt(from);
        moved.Insert(to, id);
        return moved;
    }
}
