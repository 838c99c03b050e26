/*
 * Drives a perimeter-protection screen made of a store list, the zones of the selected store, the
 * devices of the selected zone, and a filterable activity log. Selection cascades through the
 * generated property hooks: setting SelectedStore starts LoadZonesAsync, which sets SelectedZone,
 * which starts LoadDevicesAsync. A request that throws or returns nothing falls back to the static
 * lists at the end of the class, where one exists for the requested key. Activity events are held
 * in a full list and copied into ActivityEvents by ApplyActivityFilter, which reruns whenever any
 * filter property changes. Zone and device commands send an action and then reload the devices of
 * the selected zone.
 */
using System.Collections.ObjectModel;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace App.ViewModels;

public partial class PerimeterProtectionViewModel : ObservableObject, IRefreshable
{
    // ── Tab selection ──
    [ObservableProperty] private int _selectedTab;

    // ── Stores ──
    public ObservableCollection<PerimeterStore> Stores { get; } = new();

    /// <summary>
    /// Assigning this through the generated property runs OnSelectedStoreChanged. Setting it again
    /// to an equal value does not run the hook.
    /// </summary>
    [ObservableProperty]
    private PerimeterStore? _selectedStore;

    /// <summary>
    /// A null store empties the dependent collections. Any other store starts a zone load that is
    /// not awaited, so LoadZonesAsync reports its own failures through ErrorMessage.
    /// </summary>
    partial void OnSelectedStoreChanged(PerimeterStore? value)
    {
        if (value == null)
        {
            Zones.Clear();
            Devices.Clear();
            // Setting the zone to null also runs OnSelectedZoneChanged, which clears Devices a
            // second time.
            SelectedZone = null;
            return;
        }
        // Several loads can overlap if the store changes quickly. LoadZonesAsync compares the
        // store id after its await and drops results that no longer match.
        _ = LoadZonesAsync(value.Id);
    }

    // ── Zones ──
    public ObservableCollection<PerimeterZone> Zones { get; } = new();

    [ObservableProperty]
    private PerimeterZone? _selectedZone;

    /// <summary>
    /// Mirrors the store hook one level down. A null zone clears Devices, and any other zone starts
    /// a device load that is not awaited.
    /// </summary>
    partial void OnSelectedZoneChanged(PerimeterZone? value)
    {
        if (value == null)
        {
            Devices.Clear();
            return;
        }
        _ = LoadDevicesAsync(value.Id);
    }

    // ── Devices ──
    public ObservableCollection<PerimeterDevice> Devices { get; } = new();

    // ── Activity ──
    public ObservableCollection<PerimeterActivityEvent> ActivityEvents { get; } = new();

    /// <summary>
    /// When true, only events whose Result equals "Alarm", ignoring case, stay visible.
    /// </summary>
    [ObservableProperty] private bool _activityAlarmOnly = false;

    /// <summary>
    /// "All" is the value that turns this filter off. The option lists below always start with it.
    /// </summary>
    [ObservableProperty]
    private string _activityStoreFilter = "All";

    [ObservableProperty]
    private string _activityZoneFilter = "All";

    /// <summary>
    /// The device type is matched as a case-insensitive substring of the Device text. For example,
    /// "Turnstile" matches "North Gate 01 (Turnstile)". The event type filter needs an exact match.
    /// </summary>
    [ObservableProperty] private string _activityDeviceTypeFilter = "All";
    [ObservableProperty] private string _activityEventTypeFilter = "All";
    /// <summary>
    /// An empty or whitespace-only search applies no text filter.
    /// </summary>
    [ObservableProperty] private string _activitySearch = "";

    /// <summary>
    /// Unfiltered events from the last activity load. LoadActivityAsync replaces it wholesale, and
    /// ActivityEvents holds only the filtered copy.
    /// </summary>
    private List<PerimeterActivityEvent> _allActivityEvents = new();

    /// <summary>
    /// Rebuilt on each activity load from the distinct store and zone names in the events, with
    /// "All" kept first.
    /// </summary>
    public ObservableCollection<string> ActivityStoreOptions { get; } = new() { "All" };
    public ObservableCollection<string> ActivityZoneOptions { get; } = new() { "All" };

    // ── Loading / Error ──
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Runs in this order: set the loading flag, fetch and fill stores, select the first store,
    /// then load activity. IsLoading is reset in finally even on error. It turns false before the
    /// zone and device loads started by the selection finish, because those run unawaited.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            List<PerimeterStore> stores;
            try
            {
                stores = await ApiService.Instance.GetPerimeterStoresAsync();
            }
            catch
            {
                // A failing request is treated like an empty result, so it falls through to the
                // fallback below.
                stores = new();
            }

            // ── DUMMY FALLBACK: replace API data when real data unavailable ──
            if (stores.Count == 0)
            {
                // Uses the shared static list itself, so Stores receives the same item instances.
                stores = DummyStores;
            }

            Stores.Clear();
            foreach (var s in stores)
            {
                Stores.Add(s);
            }
            if (Stores.Count > 0)
            {
                // Selecting the first store starts the zone load through OnSelectedStoreChanged.
                // The generated setter runs that hook only when the new value differs by Equals,
                // so the selection is cleared first to make reselecting an equal store reload zones.
                SelectedStore = null;
                SelectedStore = Stores[0];
            }

            // Awaited inside the outer try, so an exception that escapes activity loading also
            // ends up in ErrorMessage.
            await LoadActivityAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Refreshing reruns the full load, which resets the selection to the first store and rebuilds
    /// the activity filter options.
    /// </summary>
    public async Task RefreshAsync()
    {
        await LoadAsync();
    }

    // ── Select store ──
    [RelayCommand]
    private void SelectStore(PerimeterStore store)
    {
        // Only assigns the property. The change hook decides whether zones reload, so choosing the
        // store that is already selected does nothing.
        SelectedStore = store;
    }

    // ── Select zone ──
    [RelayCommand]
    private void SelectZone(PerimeterZone zone)
    {
        SelectedZone = zone;
    }

    // ── Data loading ──

    private async Task LoadZonesAsync(string storeId)
    {
        try
        {
            List<PerimeterZone> zones;
            try
            {
                zones = await ApiService.Instance.GetPerimeterZonesAsync(storeId);
            }
            catch
            {
                zones = new();
            }

            // Drops stale results. For example, if zones for store-1 arrive after store-2 was
            // chosen, they are discarded and the newer load fills Zones.
            if (SelectedStore?.Id != storeId) return;

            // ── DUMMY FALLBACK ──
            if (zones.Count == 0 && DummyZones.TryGetValue(storeId, out var storeZones))
            {
                zones = storeZones;
            }

            Zones.Clear();
            foreach (var z in zones)
            {
                Zones.Add(z);
            }

            if (Zones.Count > 0)
            {
                // Selecting the first zone starts its device load through the hook. If Zones[0]
                // equals the current selection, the hook does not run and devices are not reloaded
                // here.
                SelectedZone = Zones[0];
            }
            else
            {
                SelectedZone = null;
                // Devices are cleared directly because setting a null selection that is already
                // null runs no hook.
                Devices.Clear();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load zones: {ex.Message}";
        }
    }

    /// <summary>
    /// Called unawaited from the zone hook, and awaited after commands so that device states
    /// reflect the command result.
    /// </summary>
    private async Task LoadDevicesAsync(string zoneId)
    {
        try
        {
            List<PerimeterDevice> devices;
            try
            {
                devices = await ApiService.Instance.GetPerimeterDevicesAsync(zoneId);
            }
            catch
            {
                devices = new();
            }

            // Same stale-result guard as for zones: results for a zone that is no longer selected
            // are ignored.
            if (SelectedZone?.Id != zoneId) return;

            // ── DUMMY FALLBACK ──
            if (devices.Count == 0 && DummyDevices.TryGetValue(zoneId, out var zoneDevices))
            {
                devices = zoneDevices;
            }

            // Replacing the whole collection also drops any IsLoading flag set by
            // DeviceCommandAsync, because the new items come fresh from the API or the fallback.
            Devices.Clear();
            foreach (var d in devices)
            {
                Devices.Add(d);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load devices: {ex.Message}";
        }
    }

    // ── Zone-level bulk commands ──
    [RelayCommand]
    private async Task ZoneCommandAsync(string command)
    {
        // Without a selected zone there is no target, so the command does nothing.
        if (SelectedZone == null) return;
        try
        {
            await ApiService.Instance.SendPerimeterZoneCommandAsync(SelectedZone.Id, command);
            // Refresh devices to reflect new states
            await LoadDevicesAsync(SelectedZone.Id);
        }
        catch
        {
            // Command error — silently fail
        }
    }

    // ── Device-level commands ──
    [RelayCommand]
    private async Task DeviceCommandAsync(string param)
    {
        // The parameter is "deviceId|command", split into at most two parts so the command may
        // itself contain '|'. For example, "dev-03|lock" gives "dev-03" and "lock", and
        // "dev-03|a|b" gives "dev-03" and "a|b". Without a separator, the call is ignored.
        var parts = param.Split('|', 2);
        if (parts.Length < 2) return;

        var deviceId = parts[0];
        var command = parts[1];

        // Set loading state on the device
        for (var i = 0; i < Devices.Count; i++)
        {
            // Only the first device with a matching id is flagged. If no device matches, the
            // command is still sent.
            if (Devices[i].Id == deviceId)
            {
                // The item is replaced rather than mutated, so the ObservableCollection raises a
                // change the bound view can see.
                Devices[i] = Devices[i] with { IsLoading = true };
                break;
            }
        }

        try
        {
            await ApiService.Instance.SendPerimeterDeviceCommandAsync(deviceId, command);
            // Devices are reloaded on both success and failure, so the loading flag is cleared
            // either way whenever a zone is selected.
            if (SelectedZone != null)
            {
                await LoadDevicesAsync(SelectedZone.Id);
            }
        }
        catch
        {
            // Command error — silently fail
            if (SelectedZone != null) await LoadDevicesAsync(SelectedZone.Id);
        }
    }

    // ── Activity ──

    private async Task LoadActivityAsync()
    {
        List<PerimeterActivityEvent> events;
        try
        {
            // Any exception from the request is turned into an empty list, so this method only
            // fails later in option building or filtering.
            events = await ApiService.Instance.GetPerimeterActivityAsync();
        }
        catch
        {
            events = new();
        }

        // ── DUMMY FALLBACK ──
        if (events.Count == 0) events = DummyActivity;

        // Keeps a reference to the list, which may be the shared static fallback. Later filtering
        // only reads it.
        _allActivityEvents = events;

        // Populate select options
        ActivityStoreOptions.Clear();
        ActivityStoreOptions.Add("All");
        // Distinct names are sorted, and null or empty names are skipped. For example, Oslo,
        // London and Oslo give All, London, Oslo.
        foreach (var s in events.Select(e => e.Store).Distinct().OrderBy(s => s))
            if (!string.IsNullOrEmpty(s)) ActivityStoreOptions.Add(s);

        ActivityZoneOptions.Clear();
        ActivityZoneOptions.Add("All");
        foreach (var z in events.Select(e => e.Zone).Distinct().OrderBy(z => z))
            if (!string.IsNullOrEmpty(z)) ActivityZoneOptions.Add(z);

        // Filters are reapplied against the new events using the current filter values, which are
        // not reset here.
        ApplyActivityFilter();
    }

    /// <summary>
    /// Selection goes through the property so its change hook refilters. Choosing the current value
    /// again causes no refilter.
    /// </summary>
    [RelayCommand]
    private void SelectActivityStore(string value)
    {
        ActivityStoreFilter = value;
    }

    [RelayCommand]
    private void SelectActivityZone(string value)
    {
        ActivityZoneFilter = value;
    }

    /// <summary>
    /// Each filter property reruns the whole filter on change. There is no incremental update.
    /// </summary>
    partial void OnActivityStoreFilterChanged(string value) => ApplyActivityFilter();
    partial void OnActivityZoneFilterChanged(string value) => ApplyActivityFilter();
    partial void OnActivityDeviceTypeFilterChanged(string value) => ApplyActivityFilter();
    partial void OnActivityEventTypeFilterChanged(string value) => ApplyActivityFilter();
    partial void OnActivitySearchChanged(string value) => ApplyActivityFilter();
    partial void OnActivityAlarmOnlyChanged(bool value) => ApplyActivityFilter();

    /// <summary>
    /// Starts from the full list and combines every active filter with AND. The query is lazy and
    /// runs once in the foreach below. Example with the fallback events: store "Oslo" plus
    /// ActivityAlarmOnly leaves evt-03 and evt-15.
    /// </summary>
    private void ApplyActivityFilter()
    {
        IEnumerable<PerimeterActivityEvent> filtered = _allActivityEvents;

        if (ActivityStoreFilter != "All")
            filtered = filtered.Where(e => e.Store == ActivityStoreFilter);

        if (ActivityZoneFilter != "All")
            filtered = filtered.Where(e => e.Zone == ActivityZoneFilter);

        if (ActivityDeviceTypeFilter != "All")
            filtered = filtered.Where(e => e.Device.Contains(ActivityDeviceTypeFilter, StringComparison.OrdinalIgnoreCase));

        if (ActivityEventTypeFilter != "All")
            filtered = filtered.Where(e => e.EventType == ActivityEventTypeFilter);

        // Search covers Device, EventType and Actor, with a null Actor treated as empty. The other
        // event fields are not searched.
        if (!string.IsNullOrWhiteSpace(ActivitySearch))
            filtered = filtered.Where(e =>
                e.Device.Contains(ActivitySearch, StringComparison.OrdinalIgnoreCase) ||
                e.EventType.Contains(ActivitySearch, StringComparison.OrdinalIgnoreCase) ||
                (e.Actor ?? "").Contains(ActivitySearch, StringComparison.OrdinalIgnoreCase));

        // Result is compared as a whole word, ignoring case, so "Blocked" events are excluded.
        if (ActivityAlarmOnly)
            filtered = filtered.Where(e => e.Result.Equals("Alarm", StringComparison.OrdinalIgnoreCase));

        // The visible collection is rebuilt in full, raising one change per item added.
        ActivityEvents.Clear();
        foreach (var item in filtered)
        {
            ActivityEvents.Add(item);
        }
    }

    // ── Helpers ──
    public static MaterialIconKind GetDeviceIcon(string deviceType) => deviceType switch
    {
        "door" => MaterialIconKind.Door,
        "turnstile" => MaterialIconKind.RoadVariant,
        "pedestrian_gate" => MaterialIconKind.Gate,
        "vehicle_gate" => MaterialIconKind.Car,
        "anti_theft_antenna" => MaterialIconKind.RadioTower,
        _ => MaterialIconKind.HelpCircle
    };

    /// <summary>
    /// Matching ignores case through ToLowerInvariant, so status must not be null. "blocked",
    /// "alarm" and "locked" share one color, and unknown values get the same color as "offline".
    /// </summary>
    public static string GetStatusColor(string status) => status.ToLowerInvariant() switch
    {
        "allowed" => "#4CAF50",
        "blocked" or "alarm" => "#EF4444",
        "locked" => "#EF4444",
        "manual" => "#F59E0B",
        "offline" => "#9E9E9E",
        _ => "#9E9E9E"
    };

    /// <summary>
    /// Lowercasing lets the capitalized health values in the zone data, such as "Healthy" and
    /// "Warning", match these cases.
    /// </summary>
    public static string GetHealthColor(string health) => health.ToLowerInvariant() switch
    {
        "healthy" => "#4CAF50",
        "warning" => "#F59E0B",
        "critical" => "#EF4444",
        _ => "#9E9E9E"
    };

    #region Dummy Data

    /// <summary>
    /// Static and shared by all instances. LoadAsync hands these same objects to Stores.
    /// </summary>
    private static readonly List<PerimeterStore> DummyStores = new()
    {
        new("store-1", "Oslo"),
        new("store-2", "London"),
        new("store-3", "Bari"),
    };

    /// <summary>
    /// Keyed by store id, and each zone's second argument repeats its key. LoadZonesAsync uses an
    /// entry only when the API returns no zones.
    /// </summary>
    private static readonly Dictionary<string, List<PerimeterZone>> DummyZones = new()
    {
        ["store-1"] = new()
        {
            new("zone-1a", "store-1", "Main Entrance", "Public Area", "Store Floor", 6, 1, "Controlled", 3081, "Healthy", "allowed", "allowed", false, true),
            new("zone-1b", "store-1", "Checkout", "Store Floor", "Exit Area", 4, 0, "Free Flow", 1247, "Healthy", "allowed", "allowed", false, false),
            new("zone-1c", "store-1", "Stockroom", "Corridor", "Stockroom", 2, 0, "Locked", 58, "Healthy", "blocked", "blocked", false, false),
        },
        ["store-2"] = new()
        {
            new("zone-2a", "store-2", "Ground Floor", "Street", "Sales Floor", 8, 2, "Controlled", 4623, "Warning", "allowed", "allowed", true, false),
            new("zone-2b", "store-2", "Parking Level B1", "Ramp", "Garage", 3, 0, "Controlled", 892, "Healthy", "allowed", "allowed", false, false),
        },
        ["store-3"] = new()
        {
            new("zone-3a", "store-3", "Via Principale", "Strada", "Negozio", 5, 0, "Controlled", 1560, "Healthy", "allowed", "allowed", false, false),
        },
    };

    /// <summary>
    /// Keyed by zone id, matching the zone ids above. Device type strings match the cases in
    /// GetDeviceIcon.
    /// </summary>
    private static readonly Dictionary<string, List<PerimeterDevice>> DummyDevices = new()
    {
        ["zone-1a"] = new()
        {
            new("dev-01", "zone-1a", "store-1", "North Gate 01", "turnstile", "allowed", "blocked", 0),
            new("dev-02", "zone-1a", "store-1", "North Gate 02", "turnstile", "blocked", "allowed", 0),
            new("dev-03", "zone-1a", "store-1", "Main Door A", "door", "allowed", "allowed", 0),
            new("dev-04", "zone-1a", "store-1", "EAS Antenna Left", "anti_theft_antenna", "manual", "manual", 1),
            new("dev-05", "zone-1a", "store-1", "EAS Antenna Right", "anti_theft_antenna", "allowed", "allowed", 0),
            new("dev-06", "zone-1a", "store-1", "Pedestrian Gate South", "pedestrian_gate", "blocked", "blocked", 0),
        },
        ["zone-1b"] = new()
        {
            new("dev-07", "zone-1b", "store-1", "Checkout Gate 1", "pedestrian_gate", "blocked", "allowed", 0),
            new("dev-08", "zone-1b", "store-1", "Checkout Gate 2", "pedestrian_gate", "blocked", "allowed", 0),
            new("dev-09", "zone-1b", "store-1", "Self-Service Exit", "turnstile", "blocked", "allowed", 0),
            new("dev-10", "zone-1b", "store-1", "Antenna Checkout", "anti_theft_antenna", "manual", "manual", 1),
        },
        ["zone-1c"] = new()
        {
            new("dev-11", "zone-1c", "store-1", "Stockroom Door", "door", "blocked", "blocked", 0),
            new("dev-12", "zone-1c", "store-1", "Loading Bay Gate", "vehicle_gate", "blocked", "blocked", 0),
        },
        ["zone-2a"] = new()
        {
            new("dev-13", "zone-2a", "store-2", "Entry Turnstile A", "turnstile", "allowed", "blocked", 0),
            new("dev-14", "zone-2a", "store-2", "Entry Turnstile B", "turnstile", "allowed", "blocked", 0),
            new("dev-15", "zone-2a", "store-2", "Exit Turnstile A", "turnstile", "manual", "allowed", 1),
            new("dev-16", "zone-2a", "store-2", "Exit Turnstile B", "turnstile", "blocked", "allowed", 0),
            new("dev-17", "zone-2a", "store-2", "Emergency Door", "door", "allowed", "allowed", 0),
            new("dev-18", "zone-2a", "store-2", "EAS Tower 1", "anti_theft_antenna", "manual", "manual", 1),
            new("dev-19", "zone-2a", "store-2", "EAS Tower 2", "anti_theft_antenna", "allowed", "allowed", 0),
            new("dev-20", "zone-2a", "store-2", "Side Entrance Gate", "pedestrian_gate", "blocked", "blocked", 0),
        },
        ["zone-2b"] = new()
        {
            new("dev-21", "zone-2b", "store-2", "Parking Barrier In", "vehicle_gate", "allowed", "blocked", 0),
            new("dev-22", "zone-2b", "store-2", "Parking Barrier Out", "vehicle_gate", "blocked", "allowed", 0),
            new("dev-23", "zone-2b", "store-2", "Pedestrian Access", "door", "allowed", "allowed", 0),
        },
        ["zone-3a"] = new()
        {
            new("dev-24", "zone-3a", "store-3", "Ingresso Principale", "turnstile", "allowed", "blocked", 0),
            new("dev-25", "zone-3a", "store-3", "Uscita Principale", "turnstile", "blocked", "allowed", 0),
            new("dev-26", "zone-3a", "store-3", "Porta Laterale", "door", "allowed", "allowed", 0),
            new("dev-27", "zone-3a", "store-3", "Antenna Antitaccheggio", "anti_theft_antenna", "allowed", "allowed", 0),
            new("dev-28", "zone-3a", "store-3", "Cancello Parcheggio", "vehicle_gate", "allowed", "blocked", 0),
        },
    };

    /// <summary>
    /// Most Device texts end with the device type in parentheses, which the substring-based device
    /// type filter relies on. Entries without it, such as "Main Door A", never match a type filter.
    /// </summary>
    private static readonly List<PerimeterActivityEvent> DummyActivity = new()
    {
        new("evt-01", "10:21:14", "Oslo", "Main Entrance", "North Gate 01 (Turnstile)", "Entry", "Badge granted", "Success", "A. Morgan"),
        new("evt-02", "10:22:01", "Oslo", "Main Entrance", "North Gate 02 (Turnstile)", "Exit", "Free passage", "Success", null),
        new("evt-03", "10:23:11", "Oslo", "Checkout", "Antenna Checkout (Antenna)", "—", "Tag alarm", "Alarm", null),
        new("evt-04", "10:24:33", "Oslo", "Main Entrance", "Pedestrian Gate South", "Entry", "Access denied", "Blocked", "J. Smith"),
        new("evt-05", "10:25:57", "London", "Ground Floor", "Exit Turnstile A (Turnstile)", "Exit", "Tailgate detected", "Alarm", null),
        new("evt-06", "10:26:12", "London", "Ground Floor", "Entry Turnstile A (Turnstile)", "Entry", "Badge granted", "Success", "S. Williams"),
        new("evt-07", "10:27:44", "London", "Ground Floor", "EAS Tower 1 (Antenna)", "—", "Tag alarm", "Alarm", null),
        new("evt-08", "10:28:09", "London", "Ground Floor", "Emergency Door", "Both", "Fire alarm override", "Success", "System"),
        new("evt-09", "10:29:18", "London", "Parking Level B1", "Parking Barrier In (Vehicle Gate)", "Entry", "License plate recognized", "Success", "M. Brown"),
        new("evt-10", "10:30:02", "Oslo", "Main Entrance", "Main Door A", "Entry", "Badge granted", "Success", "K. Jensen"),
        new("evt-11", "10:31:55", "Bari", "Via Principale", "Ingresso Principale (Turnstile)", "Entry", "Badge granted", "Success", "L. Rossi"),
        new("evt-12", "10:32:40", "Oslo", "Stockroom", "Loading Bay Gate (Vehicle Gate)", "Entry", "Remote unlock", "Success", "Dispatch"),
        new("evt-13", "10:33:22", "London", "Parking Level B1", "Parking Barrier Out (Vehicle Gate)", "Exit", "Ticket validated", "Success", "P. Taylor"),
        new("evt-14", "10:34:16", "Bari", "Via Principale", "Antenna Antitaccheggio (Antenna)", "—", "Tag alarm", "Alarm", null),
        new("evt-15", "10:35:08", "Oslo", "Main Entrance", "EAS Antenna Left (Antenna)", "—", "Tag alarm", "Alarm", null),
        new("evt-16", "10:36:11", "Oslo", "Checkout", "Checkout Gate 1 (Pedestrian Gate)", "Exit", "Free passage", "Success", null),
        new("evt-17", "10:37:45", "London", "Ground Floor", "Side Entrance Gate (Pedestrian Gate)", "Entry", "Device offline", "Blocked", null),
        new("evt-18", "10:38:02", "Oslo", "Checkout", "Self-Service Exit (Turnstile)", "Exit", "Receipt scanned", "Success", null),
        new("evt-19", "10:39:19", "Bari", "Via Principale", "Cancello Parcheggio (Vehicle Gate)", "Entry", "Remote unlock", "Success", "G. Bianchi"),
        new("evt-20", "10:40:55", "Oslo", "Main Entrance", "North Gate 01 (Turnstile)", "Entry", "Badge granted", "Success", "E. Larsen"),
    };

    #endregion
}
