using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class SuppliersViewModel : ObservableObject, ISignalRPatchable
{
    private SuppliersData? _data;

    public ObservableCollection<Supplier> Suppliers         { get; } = new();
    public ObservableCollection<Supplier> FilteredSuppliers { get; } = new();

    public async Task LoadAsync()
    {
        // If the fetch throws, nothing is cleared, so the previous rows stay.
        _data = await ApiService.Instance.GetSuppliersAsync();
        Suppliers.Clear();
        foreach (var s in _data.Suppliers) Suppliers.Add(s);
        // Filter applied client-side — don't refetch from server.
        ApplyFilter();
    }

    // ── ShowCheckedInOnly toggle ──────────────────────────────────────
    // Default ON so the page opens showing only suppliers who've
    // checked in. Toggling OFF shows the full registered list.
    [ObservableProperty] private bool _showCheckedInOnly = true;

    partial void OnShowCheckedInOnlyChanged(bool value) => ApplyFilter();

    /// <summary>
    /// Re-populate <see cref="FilteredSuppliers"/> from
    /// <see cref="Suppliers"/> using the current toggle state.
    /// Called on every load + toggle change.
    /// </summary>
    private void ApplyFilter()
    {
        // FilteredSuppliers is rebuilt in full on every call and keeps the order of Suppliers.
        FilteredSuppliers.Clear();
        foreach (var s in Suppliers)
        {
            // Exact, case-sensitive match. A status spelled any other way is hidden while the
            // toggle is on.
            if (!ShowCheckedInOnly || s.Status == "Checked In")
                FilteredSuppliers.Add(s);
        }
    }

    // ── Server-push ─────
    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            if (payload.Action?.ToLowerInvariant() == "deleted"
                && !string.IsNullOrEmpty(payload.EntityId))
            {
                var gone = Suppliers.FirstOrDefault(s =>
                    string.Equals(s.Id, payload.EntityId,
                                  StringComparison.OrdinalIgnoreCase));
                if (gone is null) return false;
                Suppliers.Remove(gone);
                ApplyFilter();
                return true;
            }

            if (payload.Response is not { } body
                || body.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                return false;
            var s = System.Text.Json.JsonSerializer
                .Deserialize<Supplier>(body.GetRawText(), _patchJson);
            if (s is null) return false;

            var idx = -1;
            for (int i = 0; i < Suppliers.Count; i++)
                if (string.Equals(Suppliers[i].Id, s.Id, StringComparison.OrdinalIgnoreCase))
                { idx = i; break; }

            // Assigning by index raises a replace event, so bound views refresh that row in place.
            if (idx >= 0) Suppliers[idx] = s;   // status change (check-in etc.)
            else Suppliers.Add(s);              // new supplier
            // An upsert can move a supplier in or out of the filtered view, for example when a
            // check-in arrives with the toggle on.
            ApplyFilter();                      // re-apply the CheckedIn toggle
            return true;
        }
        catch { return false; }
    }

    private static readonly System.Text.Json.JsonSerializerOptions _patchJson =
        new() { PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
