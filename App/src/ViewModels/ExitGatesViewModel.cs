/*
 * Keeps the observable Gates list in step with the API and with pushed notifications. LoadAsync
 * replaces the whole list with a fetched result, while ApplyNotification either removes the gate
 * named by a "deleted" action or reads the pushed record and replaces the gate with the same id,
 * appending it when none matches.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using App.Models;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// Exit-gate list with live push updates: a changed gate merges into the visible list, and a
/// deleted one disappears.
/// </summary>
public class ExitGatesViewModel : ObservableObject, ISignalRPatchable
{
    /// <summary>Case-insensitive, camelCase options for reading pushed ExitGate records.</summary>
    private static readonly JsonSerializerOptions _patchJson = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ObservableCollection<ExitGate> Gates { get; } = new();

    public async Task LoadAsync()
    {
        var result = await ApiService.Instance.GetExitGatesAsync();
        // Clearing first makes a reload replace the list rather than merge into it.
        Gates.Clear();
        foreach (var gate in result.Gates) Gates.Add(gate);
    }

    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            // A delete without an entity id falls through to the upsert path below.
            if (payload.Action?.ToLowerInvariant() == "deleted" && !string.IsNullOrEmpty(payload.EntityId))
            {
                var doomed = Gates.FirstOrDefault(g =>
                    string.Equals(g.Id, payload.EntityId, StringComparison.OrdinalIgnoreCase));
                if (doomed != null) { Gates.Remove(doomed); return true; }
                return false;
            }
            // A missing or JSON-null record changes nothing and reports false.
            if (payload.Response is not { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null })
                return false;
            var gate = JsonSerializer.Deserialize<ExitGate>(payload.Response.Value.GetRawText(), _patchJson);
            if (gate == null) return false;

            var index = -1;
            for (var i = 0; i < Gates.Count; i++)
                if (string.Equals(Gates[i].Id, gate.Id, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
            // Ids match ignoring case, so "G1" replaces "g1" at the same position.
            if (index >= 0) Gates[index] = gate;
            else Gates.Add(gate);
            return true;
        }
        catch
        {
            // Any failure, such as malformed JSON, reports no change instead of throwing.
            return false;
        }
    }
}
