using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Models;

/// <summary>
/// Partitions the capability-filtered module set for the operational
/// dashboard. No gating here: server-painted tiles remain the authority for
/// what the seat may open.
/// </summary>
public static class DashboardModuleClassifier
{
    /// <summary>Compact environment-health strip, in display order.</summary>
    private static readonly string[] HealthIds =
        ["temperature", "perimeterProtection", "accessRights"];

    /// <summary>Operational-status cell order (alarms, tickets, clients, storeMode).</summary>
    private static readonly string[] OperationalPriorityIds =
        ["alarms", "tickets", "clients", "storeMode"];

    /// <summary>Quick-action buttons, in display order.</summary>
    private static readonly string[] QuickActionIds =
        ["tickets", "personManager", "taskManager", "accessRights"];

    /// <summary>True when the identifier belongs to the environment-health strip.</summary>
    public static bool IsHealth(string id) =>
        HealthIds.Contains(id, StringComparer.Ordinal);

    /// <summary>Returns the operational-status tiles sorted by display priority;
    /// identifiers without a priority follow the known ones.</summary>
    public static IEnumerable<ModuleTile> OrderOperational(IEnumerable<ModuleTile> modules) =>
        modules.OrderBy(module => Priority(module.Id));

    private static int Priority(string id)
    {
        // Ids missing from the priority list get the list length (4), so they sort after
        // storeMode. OrderBy is stable, so unknown tiles keep their input order among themselves.
        int index = Array.IndexOf(OperationalPriorityIds, id);
        return index < 0 ? OperationalPriorityIds.Length : index;
    }

    /// <summary>Returns the enabled quick-action subset in their fixed order; yields
    /// nothing when no quick action is granted.</summary>
    public static IEnumerable<ModuleTile> SelectQuickActions(IEnumerable<ModuleTile> modules)
    {
        // Disabled tiles are dropped before grouping. When one id appears more than once, the
        // first enabled tile wins, so ToDictionary never sees a duplicate key.
        Dictionary<string, ModuleTile> enabledById = modules
            .Where(module => module.Enabled)
            .GroupBy(module => module.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // The loop walks the fixed id list rather than the modules, so button order never depends
        // on input order.
        foreach (string id in QuickActionIds)
        {
            if (enabledById.TryGetValue(id, out ModuleTile? tile))
                yield return tile;
        }
    }
}
