/*
 * Holds the observable list of smart locks. LoadAsync refills it from the API service, and
 * ApplyNotification keeps it current from push notifications by removing a lock on a delete action
 * or by upserting the lock deserialized from the payload response.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class LocksViewModel : ObservableObject, ISignalRPatchable
{
    public ObservableCollection<SmartLock> Locks { get; } = new();

    public async Task LoadAsync()
    {
        // The list is cleared only after the fetch succeeds, so an API failure propagates and
        // leaves the old locks shown.
        var data = await ApiService.Instance.GetLocksAsync();
        Locks.Clear();
        foreach (var l in data.Locks) Locks.Add(l);
    }

    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            // The action is lowercased before comparing, so "Deleted" and "DELETED" also remove;
            // an empty entity id falls through to the upsert path instead.
            if (payload.Action?.ToLowerInvariant() == "deleted" && !string.IsNullOrEmpty(payload.EntityId))
            {
                var existing = Locks.FirstOrDefault(l => string.Equals(l.Id, payload.EntityId, StringComparison.OrdinalIgnoreCase));
                if (existing is not null) { Locks.Remove(existing); return true; }
                return false;
            }

            if (payload.Response is not { ValueKind: not System.Text.Json.JsonValueKind.Undefined })
                return false;

            var updated = System.Text.Json.JsonSerializer.Deserialize<SmartLock>(
                payload.Response.Value.GetRawText(), _patchJson);
            if (updated is null) return false;

            int idx = -1;
            for (int i = 0; i < Locks.Count; i++)
                if (string.Equals(Locks[i].Id, updated.Id, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            // A matching id (case-insensitive) is replaced at its index, and a lock with a new id
            // goes to the end.
            if (idx >= 0) Locks[idx] = updated; else Locks.Add(updated);
            return true;
        }
        catch { return false; }
    }

    private static readonly System.Text.Json.JsonSerializerOptions _patchJson = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };
}
