/*
 * Keeps the observable list of safes. LoadAsync refills it from the API service, and
 * ApplyNotification applies single-record push updates, deleting by entity id or upserting the
 * safe deserialized from the payload response.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class SafesViewModel : ObservableObject, ISignalRPatchable
{
    public ObservableCollection<Safe> Safes { get; } = new();

    public async Task LoadAsync()
    {
        // Clearing waits until the new data has arrived, so a failed fetch throws without emptying
        // the list.
        var data = await ApiService.Instance.GetSafesAsync();
        Safes.Clear();
        foreach (var safe in data.Safes) Safes.Add(safe);
    }

    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            if (payload.Action?.ToLowerInvariant() == "deleted" && !string.IsNullOrEmpty(payload.EntityId))
            {
                // Only the first safe with the id is removed; false tells the caller nothing
                // matched.
                var existing = Safes.FirstOrDefault(s => string.Equals(s.Id, payload.EntityId, StringComparison.OrdinalIgnoreCase));
                if (existing is not null) { Safes.Remove(existing); return true; }
                return false;
            }

            if (payload.Response is not { ValueKind: not System.Text.Json.JsonValueKind.Undefined })
                return false;

            // Case-insensitive camelCase options let the payload's property names bind to the
            // model; any parse failure lands in the catch and returns false.
            var updated = System.Text.Json.JsonSerializer.Deserialize<Safe>(
                payload.Response.Value.GetRawText(), _patchJson);
            if (updated is null) return false;

            int idx = -1;
            for (int i = 0; i < Safes.Count; i++)
                if (string.Equals(Safes[i].Id, updated.Id, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            if (idx >= 0) Safes[idx] = updated; else Safes.Add(updated);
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
