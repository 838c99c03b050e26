/*
 * Keeps an observable list of deliveries for binding. LoadAsync replaces the whole list from the
 * API service, and ApplyNotification patches it one record at a time from push notifications: a
 * delete action removes the matching record, and any other action inserts or replaces the record
 * parsed from the payload's JSON response.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class DeliveriesViewModel : ObservableObject, ISignalRPatchable
{
    public ObservableCollection<Delivery> Deliveries { get; } = new();

    public async Task LoadAsync()
    {
        // The fetch is awaited before Clear, so a failed request throws out of the method and
        // leaves the current list in place.
        var data = await ApiService.Instance.GetDeliveriesAsync();
        Deliveries.Clear();
        foreach (var delivery in data.Deliveries) Deliveries.Add(delivery);
    }

    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            if (payload.Action?.ToLowerInvariant() == "deleted" && !string.IsNullOrEmpty(payload.EntityId))
            {
                var existing = Deliveries.FirstOrDefault(d => string.Equals(d.Id, payload.EntityId, StringComparison.OrdinalIgnoreCase));
                if (existing is not null) { Deliveries.Remove(existing); return true; }
                return false;
            }

            // A null or Undefined response element gives nothing to patch, so the notification is
            // reported as not applied.
            if (payload.Response is not { ValueKind: not System.Text.Json.JsonValueKind.Undefined })
                return false;

            var updated = System.Text.Json.JsonSerializer.Deserialize<Delivery>(
                payload.Response.Value.GetRawText(), _patchJson);
            if (updated is null) return false;

            int idx = -1;
            for (int i = 0; i < Deliveries.Count; i++)
                if (string.Equals(Deliveries[i].Id, updated.Id, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            // Assigning by index swaps the item in place and keeps its position, while an id not
            // yet present is appended at the end; ids match ignoring case.
            if (idx >= 0) Deliveries[idx] = updated; else Deliveries.Add(updated);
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
