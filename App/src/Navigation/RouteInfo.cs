using System;

namespace App.Navigation;

/// <summary>Describes a route key and its rendering metadata.</summary>
public sealed class RouteInfo
{
    /// <summary>Unique route identifier (e.g. "HomePage").</summary>
    public string RouteKey { get; }

    /// <summary>Optional parent route key used for back navigation fallback.</summary>
    public string? ParentRouteKey { get; }

    /// <summary>Which <see cref="PageType"/> this route renders into.</summary>
    public PageType PageType { get; }

    /// <summary>Whether the navigation panel shows a back arrow.</summary>
    public HeaderMode HeaderMode { get; }

    /// <summary>Page title shown in the header bar.</summary>
    public string? Title { get; set; }

    /// <param name="routeKey">Unique route identifier.</param>
    /// <param name="parentRouteKey">Optional parent route key.</param>
    /// <param name="pageType">Host slot for this route.</param>
    /// <param name="headerMode">Back-arrow visibility.</param>
    /// <param name="title">Header display string.</param>
    public RouteInfo(string routeKey, string? parentRouteKey,
        PageType pageType, HeaderMode headerMode, string? title)
    {
        // A null route key throws here, so every RouteInfo has a key; the parent key and title may
        // stay null.
        RouteKey = routeKey ?? throw new ArgumentNullException(nameof(routeKey));
        // No check is made that the parent key names a registered route.
        ParentRouteKey = parentRouteKey;
        PageType = pageType;
        HeaderMode = headerMode;
        // Title is the only settable member, so the header text can change after construction
        // while the key, parent, slot and header mode stay fixed.
        Title = title;
    }
}
