/*
 * Holds the temperature sensors fetched from ApiService, tracks which sensor and day range are
 * selected, and keeps the list current from pushed notifications. LoadAsync replaces the whole
 * collection and selects the first sensor. ApplyNotification then removes, replaces or appends
 * single sensors by case-insensitive Id without changing the selection. The view's commands set
 * SelectedDays from a string and set SelectedSensor directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class TemperatureViewModel : ObservableObject, ISignalRPatchable
{
    public ObservableCollection<TemperatureSensor> Sensors { get; } = new();

    [ObservableProperty] private TemperatureSensor _selectedSensor;
    [ObservableProperty] private int _selectedDays = 1;

    public async Task LoadAsync()
    {
        var data = await ApiService.Instance.GetTemperatureAsync();
        // The list is cleared only after the fetch returns, so the old sensors stay visible while
        // it is pending.
        Sensors.Clear();
        foreach (var s in data.Sensors)
            Sensors.Add(s);
        if (Sensors.Count > 0)
            SelectedSensor = Sensors[0];
    }

    [RelayCommand]
    private void SelectDays(string days)
    {
        // Text that is not an integer leaves SelectedDays as it was; for example "7" sets 7, while
        // "abc" is ignored.
        if (int.TryParse(days, out var d))
            SelectedDays = d;
    }

    [RelayCommand]
    private void SelectSensor(TemperatureSensor sensor)
    {
        SelectedSensor = sensor;
    }

    /// <summary>
    /// Applies a notification payload by upserting (or, for a "deleted" action,
    /// removing) the matching sensor in the Sensors collection.
    /// </summary>
    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            // ToLowerInvariant makes "Deleted" or "DELETED" match as well; a delete with no
            // matching Id returns false.
            if (payload.Action?.ToLowerInvariant() == "deleted"
                && !string.IsNullOrEmpty(payload.EntityId))
            {
                var existing = Sensors.FirstOrDefault(s =>
                    string.Equals(s.Id, payload.EntityId, StringComparison.OrdinalIgnoreCase));
                if (existing != null) { Sensors.Remove(existing); return true; }
                return false;
            }

            // A payload with no Response, or an Undefined one, is not applied.
            if (payload.Response is not { ValueKind: not System.Text.Json.JsonValueKind.Undefined })
                return false;

            var sensor = System.Text.Json.JsonSerializer.Deserialize<TemperatureSensor>(
                payload.Response.Value.GetRawText(), _patchJson);
            if (sensor == null) return false;

            var index = -1;
            for (var i = 0; i < Sensors.Count; i++)
            {
                if (string.Equals(Sensors[i].Id, sensor.Id, StringComparison.OrdinalIgnoreCase))
                { index = i; break; }
            }
            // An existing sensor is replaced at the same position, and a new Id is appended at the
            // end.
            if (index >= 0) Sensors[index] = sensor;
            else Sensors.Add(sensor);
            return true;
        }
        catch
        {
            // Any failure, such as malformed JSON, is reported as false instead of being thrown to
            // the caller.
            return false;
        }
    }

    /// <summary>
    /// Lets camelCase JSON property names bind to the model's properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _patchJson = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };
}
