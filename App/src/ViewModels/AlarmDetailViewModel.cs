/*
 * Shows one alarm on a detail page and lets the user resolve or delete it. The constructor copies
 * the alarm's status and resolution fields into observable properties and shows the raw store,
 * zone and device ids as placeholders. It then starts a background lookup that swaps those ids for
 * names fetched from ApiService. Resolve sends an updated copy of the alarm and keeps it only once
 * the API call succeeds. Delete calls the API and then navigates back, and both commands share
 * IsSaving, so neither starts while the other runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Services;
using App.Navigation;

namespace App.ViewModels;

public partial class AlarmDetailViewModel : ObservableObject, IRoutable
{
    /// <summary>
    /// Replaced only after a successful resolve, so the properties read from it reflect the last
    /// saved alarm.
    /// </summary>
    private Alarm _alarm;
    public RouteInfo Route { get; }

    public string AlarmId => _alarm.Id;
    public string Name => _alarm.Name ?? "";
    public string Message => _alarm.Message ?? "";
    public string Priority => _alarm.Priority ?? "";
    public string ErrorCode => _alarm.ErrorCode ?? "";
    public string Timestamp => _alarm.Timestamp ?? "";
    public string CreatedAt => _alarm.CreatedAt ?? "";
    public bool HasStore => !string.IsNullOrEmpty(_alarm.StoreId);
    public bool HasZone => !string.IsNullOrEmpty(_alarm.ZoneId);
    public bool HasDevice => !string.IsNullOrEmpty(_alarm.DeviceId);

    [ObservableProperty] private string _storeName = "";
    [ObservableProperty] private string _zoneName = "";
    [ObservableProperty] private string _deviceName = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    [NotifyPropertyChangedFor(nameof(IsResolved))]
    private string _status = "";
    [ObservableProperty] private string _resolvedByName = "";
    [ObservableProperty] private string _resolvedAt = "";

    public bool IsActive => Status == "Active";
    public bool IsResolved => Status == "Resolved";

    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;

    public AlarmDetailViewModel(Alarm alarm)
    {
        _alarm = alarm ?? throw new ArgumentNullException(nameof(alarm));

        // The route id embeds the alarm id, so alarm "42" gives "alarmDetail:42". The title falls
        // back to "Alarm Detail" when Name is null.
        Route = new RouteInfo(
            $"alarmDetail:{alarm.Id}",
            "alarmManager",
            PageType.EntityDetail,
            HeaderMode.InApp,
            alarm.Name ?? "Alarm Detail"
        );

        Status = alarm.Status ?? "";
        ResolvedByName = alarm.ResolvedByName ?? "";
        ResolvedAt = alarm.ResolvedAt ?? "";
        // The ids stay on screen until LoadNamesAsync finds a match; if a lookup fails or finds
        // nothing, the id remains.
        StoreName = alarm.StoreId ?? "";
        ZoneName = alarm.ZoneId ?? "";
        DeviceName = alarm.DeviceId ?? "";

        // The task is discarded, so LoadNamesAsync catches every exception itself to keep failures
        // from escaping unobserved.
        _ = LoadNamesAsync();
    }

    private async Task LoadNamesAsync()
    {
        try
        {
            var api = ApiService.Instance;

            if (HasStore)
            {
                var stores = await api.GetStoresAsync();
                var store = stores.FirstOrDefault(s => s.Id == _alarm.StoreId);
                if (store is not null) StoreName = store.Name;

                // Zones are fetched per store, so a zone id is resolved only when a store id is
                // also present.
                if (HasZone)
                {
                    // The inner catch keeps a zone failure from skipping the device lookup. A
                    // failure in GetStoresAsync reaches the outer catch and skips the device
                    // lookup as well.
                    try
                    {
                        var zones = await api.GetZonesAsync(_alarm.StoreId);
                        var zone = zones.FirstOrDefault(z => z.Id == _alarm.ZoneId);
                        if (zone is not null) ZoneName = zone.Name;
                    }
                    catch { }
                }
            }

            if (HasDevice)
            {
                try
                {
                    var device = await api.GetDeviceAsync(_alarm.DeviceId!);
                    // The display name falls back to the device's id, then to the alarm's device
                    // id.
                    if (device is not null)
                        DeviceName = device.DeviceName ?? device.Id ?? _alarm.DeviceId ?? "";
                }
                catch { }
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task ResolveAlarmAsync()
    {
        // Ignores repeat taps while a save is running and alarms that are not Active.
        if (IsSaving || !IsActive) return;
        IsSaving = true;
        ErrorMessage = null;

        var user = AuthService.Instance.CurrentUser;
        // The round-trip "O" format gives an ISO 8601 UTC timestamp.
        var now = DateTime.UtcNow.ToString("O");
        // The `with` copy leaves _alarm untouched, so a failed update keeps the view in its Active
        // state.
        var resolved = _alarm with
        {
            Status = "Resolved",
            ResolvedBy = user?.UserId ?? "",
            ResolvedByName = user?.FriendlyName ?? "",
            ResolvedAt = now
        };

        try
        {
            await ApiService.Instance.UpdateAlarmAsync(resolved);
            _alarm = resolved;
            // Setting Status also raises change notifications for IsActive and IsResolved.
            Status = "Resolved";
            ResolvedByName = resolved.ResolvedByName ?? "";
            ResolvedAt = now;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to resolve: {ex.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAlarmAsync()
    {
        if (IsSaving) return;
        IsSaving = true;
        ErrorMessage = null;

        try
        {
            await ApiService.Instance.DeleteAlarmAsync(_alarm.Id);
            // Navigation happens only after the delete succeeds; on failure the page stays open
            // and shows the error.
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete: {ex.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }
}
