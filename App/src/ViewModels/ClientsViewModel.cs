/*
 * Exposes today's foot-traffic counters for the clients view. LoadAsync sets every counter and the
 * hourly list from the API. ApplyNotification then updates the counters field by field from
 * telemetry "peopleCount" pushes. Those pushes never touch HourlyCounts, so the hourly breakdown
 * stays as it was loaded.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class ClientsViewModel : ObservableObject, ISignalRPatchable
{
    [ObservableProperty] private int _inStoreNow;
    [ObservableProperty] private int _totalToday;
    [ObservableProperty] private int _totalEntered;
    [ObservableProperty] private int _totalExited;
    [ObservableProperty] private int _peakHour;
    [ObservableProperty] private int _peakHourCustomers;
    [ObservableProperty] private string _peakHourLabel = "";

    public ObservableCollection<HourlyCount> HourlyCounts { get; } = new();

    /// <summary>
    /// Fetches today's counters once; afterwards the peopleCount snapshot
    /// keeps them live.
    /// </summary>
    public async Task LoadAsync() =>
        ApplyClientsData(await ApiService.Instance.GetClientsAsync());

    private void ApplyClientsData(ClientsData data)
    {
        InStoreNow = data.InStoreNow;
        TotalToday = data.TotalToday;
        TotalEntered = data.TotalEntered;
        TotalExited = data.TotalExited;
        PeakHour = data.PeakHour;
        PeakHourCustomers = data.PeakHourCustomers;
        // Example: a PeakHour of 9 gives "09:00", and 14 gives "14:00".
        PeakHourLabel = $"{data.PeakHour:00}:00";

        // The hourly list is cleared and refilled rather than merged.
        HourlyCounts.Clear();
        foreach (var hour in data.HourlyCounts)
            HourlyCounts.Add(hour);
    }

    /// <summary>
    /// Category and action are compared case-insensitively; any other notification returns false
    /// and leaves the counters unchanged.
    /// </summary>
    public bool ApplyNotification(NotificationPayload payload)
    {
        if (!string.Equals(payload.Category, "telemetry", System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(payload.Action, "peopleCount", System.StringComparison.OrdinalIgnoreCase))
            return false;

        // peopleCount rides the telemetry channel; the envelope carries no
        // entityId and the whole snapshot in response.
        if (payload.Response is not { } t) return false;

        // Each field is applied only when it is present and numeric; a missing or non-numeric
        // field keeps its previous value, so a partial snapshot is accepted.
        if (t.TryGetProperty("todayCurrentInStore", out var inStore) && inStore.ValueKind == JsonValueKind.Number)
            InStoreNow = inStore.GetInt32();

        if (t.TryGetProperty("todayTotalVisitors", out var total) && total.ValueKind == JsonValueKind.Number)
            TotalToday = total.GetInt32();

        if (t.TryGetProperty("todayTotalEntered", out var entered) && entered.ValueKind == JsonValueKind.Number)
            TotalEntered = entered.GetInt32();

        if (t.TryGetProperty("todayTotalExited", out var exited) && exited.ValueKind == JsonValueKind.Number)
            TotalExited = exited.GetInt32();

        if (t.TryGetProperty("todayPeakHour", out var peakHour) && peakHour.ValueKind == JsonValueKind.Number)
        {
            // The label is recomputed together with the hour so the two stay consistent.
            PeakHour = peakHour.GetInt32();
            PeakHourLabel = $"{PeakHour:00}:00";
        }

        if (t.TryGetProperty("todayPeakHourCustomers", out var peakHourCustomers) && peakHourCustomers.ValueKind == JsonValueKind.Number)
            PeakHourCustomers = peakHourCustomers.GetInt32();

        // Returns true for any peopleCount push that has a response, even if none of the known
        // fields were present.
        return true;
    }
}
