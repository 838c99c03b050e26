using System.Collections.Generic;

namespace App.Models;

/// <summary>
/// What the dashboard tile immediately after login should show.
/// Distinguishes a selection the authenticated backend has *confirmed*
/// from the offline/cached/previous-user fallback — the difference between
/// a real module being denied and the whole backend being unreachable.
/// </summary>
public readonly record struct DashboardModuleSelectionResult(
    IReadOnlyList<string> Modules,
    bool IsAuthoritative,
    IReadOnlyList<string> NavModules = null)
{
    /// <summary>
    /// Use this for a list the authenticated backend confirmed, so a module missing from it counts
    /// as denied.
    /// </summary>
    public static DashboardModuleSelectionResult Chosen(
        IReadOnlyList<string> modules,
        IReadOnlyList<string> navModules = null)
        => new(modules, IsAuthoritative: true, navModules);

    /// <summary>
    /// Use this for a cached or fallback list, where a missing module may only mean the backend was
    /// unreachable.
    /// </summary>
    public static DashboardModuleSelectionResult Unconfirmed(
        IReadOnlyList<string> modules,
        IReadOnlyList<string> navModules = null)
        => new(modules, IsAuthoritative: false, navModules);
}
