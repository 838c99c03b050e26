using App.Services;

namespace App;

/// <summary>
/// Trace lines from the ticket map and its view models, kept in the app log under "Map".
/// </summary>
public static class MapDebug
{
    public static void Log(string message) => AppLog.Instance.Info("Map", message);
}
