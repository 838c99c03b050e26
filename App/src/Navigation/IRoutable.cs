namespace App.Navigation;

/// <summary>
/// Implemented by ViewModels that participate in deep-linking, breadcrumbs,
/// and channel-aware URLs. Never carries live object references — Id + Channel
/// plus a serialized filter/context dictionary is sufficient to rebuild state.
/// </summary>
public interface IRoutable
{
    /// <summary>
    /// Rebuilt on every navigation, so it must hold only Id, Channel and serializable context.
    /// </summary>
    RouteInfo Route { get; }
}
