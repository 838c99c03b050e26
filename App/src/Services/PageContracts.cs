using App.Models;

namespace App.Services;

/// <summary>A page whose edits are auto-saved; the shell flushes it on leave and shows its status.</summary>
public interface IAutoSaveHost
{
    AutoSaveCoordinator AutoSave { get; }
}

/// <summary>Something holding work not yet saved.</summary>
public interface IHasUnsavedEdits
{
    bool HasUnsavedEdits { get; }
}

/// <summary>A page that reloads its server state when navigation returns to it.</summary>
public interface IRefreshable
{
    Task RefreshAsync();
}

/// <summary>A list page that can open one of its records by id (notification deep link).</summary>
public interface IOpensRecord
{
    /// <returns>False when the record is not in the list.</returns>
    Task<bool> OpenRecordAsync(string entityId);
}

/// <summary>A page that can patch itself in place from a SignalR notification.</summary>
public interface ISignalRPatchable
{
    /// <returns>True when the page applied the notification and needs no reload.</returns>
    bool ApplyNotification(NotificationPayload payload);
}
