using System.Collections.ObjectModel;
using System.Text.Json;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class DevicesViewModel : ObservableObject, IRoutable, ISignalRPatchable, IOpensRecord
{
    /// <summary>
    /// Returns true only when _allDevices changed and the tree was rebuilt. Returns false for a
    /// delete of an unknown id, an empty or unreadable payload, or any exception.
    /// </summary>
    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            var action = payload.Action?.ToLowerInvariant();
            var entityId = payload.EntityId;

            // A delete needs only the id. Any other action, including null, is treated as an
            // upsert from Response.
            if (action == "deleted" && !string.IsNullOrEmpty(entityId))
            {
                var removed = _allDevices.RemoveAll(d => string.Equals(d.Id, entityId, StringComparison.OrdinalIgnoreCase));
                if (removed > 0) ApplyFilter();
                return removed > 0;
            }

            // Response is a nullable JsonElement; when it is missing or Undefined there is nothing
            // to apply.
            if (payload.Response is not { ValueKind: not JsonValueKind.Undefined })
                return false;

            var updated = JsonSerializer.Deserialize<DeviceRecord>(payload.Response.Value.GetRawText(), PatchJsonOptions);
            if (updated is null || string.IsNullOrWhiteSpace(updated.Id))
                return false;

            var index = _allDevices.FindIndex(d =>
                string.Equals(d.Id, updated.Id, StringComparison.OrdinalIgnoreCase));

            if (index >= 0)
                _allDevices[index] = updated; // update changed device in place (keeps position)
            else
                _allDevices.Add(updated);     // new device appended to the bottom

            ApplyFilter();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Instance.Warn("Devices", $"SignalR patch failed, will fall back to full reload: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Wires the requests to the shared ApiService; the internal constructor takes them directly.
    /// </summary>
    public DevicesViewModel()
        : this(new DeviceListDataRequests(
            getDevicesAsync: () => ApiService.Instance.GetDevicesAsync(),
            getStoresAsync: () => ApiService.Instance.GetStoresAsync(),
            getZonesByStoreAsync: () => ApiService.Instance.GetZonesByStoreAsync(),
            getDeviceAsync: id => ApiService.Instance.GetDeviceAsync(id)))
    { }

    public RouteInfo Route { get; } = new("deviceManager", "dashboard", PageType.SectionRoot, HeaderMode.InApp, "Device Manager");

    [ObservableProperty] private int _selectedTab; // 0 = Device List, 1 = Offline Only
    [ObservableProperty] private Store? _selectedStore;
    [ObservableProperty] private ZoneInfo? _selectedZone;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _hasZones;

    // Brief status shown at the top of the list, cleared after a short delay.
    [ObservableProperty] private string? _statusMessage;
    private readonly DeviceListDataRequests _requests;

    public ObservableCollection<Store> Stores { get; } = new();
    public ObservableCollection<ZoneInfo> Zones { get; } = new();
    public ObservableCollection<DeviceNode> FilteredDeviceNodes { get; } = new();

    // Task that completes when store/zone/child-device enrichment finishes. The
    // initial device list is shown after LoadAsync returns; internal tests can await
    // this when they need the complete filter state.
    internal Task AuxiliaryLoadTask { get; private set; } = Task.CompletedTask;

    private List<DeviceRecord> _allDevices = new();
    private List<Store> _allStores = new();
    private Dictionary<string, List<ZoneInfo>> _zonesByStore = new();

    internal DevicesViewModel(DeviceListDataRequests requests)
    {
        _requests = requests ?? throw new ArgumentNullException(nameof(requests));

        // Rebuild the tree whenever navigation returns to this instance, so it reflects
        // _allDevices at that moment.
        NavigationService.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NavigationService.CurrentPage)
                && ReferenceEquals(NavigationService.Instance.CurrentPage, this))
            {
                ApplyFilter();
            }
        };
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        var devicesLoaded = false;

        try
        {
            // Pre-populate "All Stores" immediately so the combo has content
            // even before the store list request completes.
            Stores.Clear();
            // Selecting the sentinel fires OnSelectedStoreChanged, which clears the zone list and
            // zone filter before any request starts.
            Stores.Add(_allStoresSentinel);
            SelectedStore = _allStoresSentinel;

            // Devices are the primary content of the page. Keep this call
            // independent so store and zone enrichment cannot block device
            // display or turn healthy device data into a misleading error state.
            _allDevices = await _requests.GetDevicesAsync();
            ApplyFilter();
            devicesLoaded = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load devices: {ex.Message}";
            AppLog.Instance.Error("Devices", "LoadAsync failed", ex);
        }
        finally
        {
            IsLoading = false;
        }

        // When the device request fails, supporting data is not loaded and AuxiliaryLoadTask keeps
        // its previous value.
        if (!devicesLoaded)
        {
            return;
        }

        // Not awaited: LoadAsync returns once devices are shown, and stores, zones and details
        // fill in later.
        AuxiliaryLoadTask = LoadSupportingDataAsync();
    }

    private async Task LoadSupportingDataAsync()
    {
        try
        {
            _allStores = await _requests.GetStoresAsync();
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Devices", "Store list load failed; continuing without the store filter", ex);
            // A store failure leaves ErrorMessage set while devices stay visible; a later zone
            // failure overwrites this text.
            ErrorMessage = "Devices loaded, but store filters could not load.";
            _allStores = new List<Store>();
        }

        // The sentinel goes back in first so "All" stays at the top, with the real stores
        // following by name.
        Stores.Clear();
        Stores.Add(_allStoresSentinel);
        foreach (var store in _allStores.OrderBy(s => s.Name))
            Stores.Add(store);

        try
        {
            _zonesByStore = await _requests.GetZonesByStoreAsync();
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Devices", "Zone load failed; continuing without the zone filter", ex);
            ErrorMessage = "Devices loaded, but zone filters could not load.";
            _zonesByStore = new Dictionary<string, List<ZoneInfo>>();
        }

        // Details are fetched only when no device carries any DeviceLinks; if even one has links,
        // the list data is kept. WhenAll returns results in the order of the listed snapshot, and
        // each lands in its record's place, so list order is unchanged.
        if (_allDevices.Count > 0 && _allDevices.All(d =>
                d.DeviceLinks is null or { Count: 0 }))
        {
            // Fetch every device's details concurrently. Keep failures per device
            // (a null result or an exception) so one bad device leaves its
            // list-data copy in place.
            var listed = _allDevices.ToArray();
            var detailResults = await Task.WhenAll(listed.Select(async existing =>
            {
                // A record without an Id can't be fetched and is kept as listed; a null detail
                // result below does the same.
                if (string.IsNullOrWhiteSpace(existing.Id)) return existing;
                try
                {
                    return await _requests.GetDeviceAsync(existing.Id) ?? existing;
                }
                catch (Exception ex)
                {
                    AppLog.Instance.Error("Devices",
                        $"Detail fetch failed for device {existing.Id}", ex);
                    return existing;
                }
            }));
            // Only a record still as listed takes its detail: a device deleted or patched by
            // SignalR while the fetches ran keeps that change.
            for (var i = 0; i < listed.Length; i++)
            {
                var at = _allDevices.FindIndex(d => ReferenceEquals(d, listed[i]));
                if (at >= 0) _allDevices[at] = detailResults[i];
            }
            ApplyFilter();
        }
    }

    private void ApplyFilter()
    {
        IEnumerable<DeviceRecord> filtered = _allDevices;

        // Devices flagged as not connected are excluded along with online ones.
        if (SelectedTab == 1) // Offline Only
            filtered = filtered.Where(d => !d.IsDeviceOnline && !d.IsNotConnected);

        // Only filter by store when a real store is chosen — the "All Stores"
        // sentinel (Id == "") and null both mean "no store filter".
        if (SelectedStore is not null && !string.IsNullOrEmpty(SelectedStore.Id))
            filtered = filtered.Where(d => d.StoreId == SelectedStore.Id);

        // Zones have no sentinel; only null means no zone filter.
        if (SelectedZone is not null)
            filtered = filtered.Where(d => d.ZoneId == SelectedZone.Id);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Case-insensitive substring match on name, type, vendor or IP; whitespace-only text
            // applies no search.
            var q = SearchText.ToLowerInvariant();
            filtered = filtered.Where(d =>
                (d.DeviceName ?? "").ToLower().Contains(q) ||
                (d.DeviceType ?? "").ToLower().Contains(q) ||
                (d.Vendor ?? "").ToLower().Contains(q) ||
                (d.IpAddress ?? "").ToLower().Contains(q));
        }

        BuildFlatList(filtered.ToList());
    }

    private void BuildFlatList(List<DeviceRecord> devices)
    {
        FilteredDeviceNodes.Clear();

        var deviceById = new Dictionary<string, DeviceRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices)
        {
            var id = device.Id ?? "";
            // With duplicate ids the first record wins.
            if (!string.IsNullOrEmpty(id)) deviceById.TryAdd(id, device);
        }

        // parentId -> set of child ids; built from both directions of the graph:
        // an entry's parentDeviceIds, and an entry's childDeviceIds.
        var childrenByParentId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Counts distinct parents per child. set.Add skips a link already recorded from the other
        // side, so if A lists B as a child and B lists A as a parent, B still counts 1. A device
        // with no entry here is a root.
        var incomingCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        void AddParentChildLink(string parentId, string childId)
        {
            if (string.IsNullOrWhiteSpace(parentId) || string.IsNullOrWhiteSpace(childId)) return;
            // Links only join devices that survived the filter. A child whose parent is filtered
            // out or deleted becomes a root instead of vanishing, and ids in ParentDeviceIds or
            // ChildDeviceIds that match no listed device are ignored.
            if (!deviceById.ContainsKey(parentId) || !deviceById.ContainsKey(childId)) return;
            if (string.Equals(parentId, childId, StringComparison.OrdinalIgnoreCase)) return;

            if (!childrenByParentId.TryGetValue(parentId, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                childrenByParentId[parentId] = set;
            }

            if (set.Add(childId))
                incomingCount[childId] = incomingCount.TryGetValue(childId, out var c) ? c + 1 : 1;
        }

        foreach (var device in devices)
        {
            var eid = device.Id;
            if (string.IsNullOrWhiteSpace(eid)) continue;

            foreach (var pid in device.ParentDeviceIds) AddParentChildLink(pid, eid);
            foreach (var cid in device.ChildDeviceIds) AddParentChildLink(eid, cid);
        }

        bool IsRootDevice(DeviceRecord d) =>
            string.IsNullOrWhiteSpace(d.Id) || !incomingCount.ContainsKey(d.Id);

        var roots = devices.Where(IsRootDevice).OrderBy(d => d.DeviceName).ToList();

        // Fully-cyclic graphs have no natural root; flat fallback so every row still appears.
        if (roots.Count == 0)
            roots = devices.OrderBy(d => d.DeviceName).ToList();

        // A closed cycle beside other roots is reached by none of them; its members become roots
        // too, as in the fully-cyclic fallback.
        var reached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Reach(string id)
        {
            if (!reached.Add(id) || !childrenByParentId.TryGetValue(id, out var childIds)) return;
            foreach (var childId in childIds) Reach(childId);
        }
        foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r.Id))) Reach(root.Id);
        roots = roots.Concat(devices.Where(d => !IsRootDevice(d) && !reached.Contains(d.Id)))
            .OrderBy(d => d.DeviceName).ToList();

        DeviceNode BuildNode(DeviceRecord device, int depth, HashSet<string> path)
        {
            var node = new DeviceNode(device, depth);
            var id = device.Id;
            // A device already on the path from the root is emitted as a leaf, which ends cycles.
            // For A→B→C→B the rows are A, B, C, B, with the last B childless.
            if (string.IsNullOrWhiteSpace(id) || path.Contains(id)) return node;

            // Each branch gets its own copy of the path, so siblings don't block each other and a
            // device with two parents appears under each of them.
            var nextPath = new HashSet<string>(path, StringComparer.OrdinalIgnoreCase) { id };

            if (childrenByParentId.TryGetValue(id, out var childIds))
            {
                string GetDeviceName(string cid) =>
                    deviceById.TryGetValue(cid, out var c) ? c.DeviceName : "";

                // Children sort by name; sort before going deeper so each subtree's
                // order is relative to its own parent.
                foreach (var childId in childIds.OrderBy(GetDeviceName))
                {
                    if (!deviceById.TryGetValue(childId, out var child)) continue;
                    node.Children.Add(BuildNode(child, depth + 1, nextPath));
                }
            }

            return node;
        }

        // In the cyclic fallback every device is a root and also shows beneath the others: for A↔B
        // the rows are A with child B, then B with child A.
        foreach (var device in roots)
            FilteredDeviceNodes.Add(BuildNode(device, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
    }

    [RelayCommand]
    private void SelectDevice(DeviceNode node)
    {
        var dvm = new DeviceDetailViewModel(node.Device, _allStores, _zonesByStore, _allDevices);
        NavigationService.Instance.NavigateTo(dvm, "");
    }

    // Opens the device detail page directly for the given record id. Returns true
    // when the loaded device list contains the record (its detail page is pushed);
    // false otherwise.
    public Task<bool> OpenRecordAsync(string entityId)
    {
        // Searches the full loaded list, not the filtered tree, so a device hidden by the current
        // filters still opens.
        var device = _allDevices.FirstOrDefault(d =>
            string.Equals(d.Id, entityId, StringComparison.OrdinalIgnoreCase));
        if (device is null) return Task.FromResult(false);

        NavigationService.Instance.NavigateTo(
            new DeviceDetailViewModel(device, _allStores, _zonesByStore, _allDevices), "");
        return Task.FromResult(true);
    }

    [RelayCommand]
    private async Task ConfirmDeleteDeviceAsync()
    {
        // Only a pending node with a non-empty Id can be deleted; otherwise the command does
        // nothing.
        if (PendingDeleteDevice is not { Id: { Length: > 0 } deviceId } node)
            return;

        IsDeletingDevice = true;
        DeleteDeviceError = null;
        try
        {
            var deleted = await ApiService.Instance.DeleteDeviceAsync(deviceId);
            // A false result leaves PendingDeleteDevice set, so the prompt stays open and
            // DeleteDeviceError shows with it.
            if (!deleted)
            {
                DeleteDeviceError = "The server no longer has that device (404).";
                return;
            }

            // Only this device is removed. Its children keep their records and, since links to
            // missing ids are ignored, show up as roots.
            _allDevices.RemoveAll(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));

            PendingDeleteDevice = null;
            ApplyFilter();
            StatusMessage = $"Deleted {node.DeviceName}";
            // Not awaited; the status clears 3 seconds later.
            _ = ClearStatusAfterDelay();
        }
        catch (Exception ex)
        {
            DeleteDeviceError = $"Failed to delete: {ex.Message}";
            AppLog.Instance.Error("Devices", $"Delete device {deviceId} failed", ex);
        }
        finally
        {
            IsDeletingDevice = false;
        }
    }

    private static readonly JsonSerializerOptions PatchJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private async Task NavigateToCreateAsync()
    {
        var vm = new DeviceEditViewModel(null);
        // Navigation happens before LoadAsync, so the page is shown while it loads.
        NavigationService.Instance.NavigateTo(vm, "");
        await vm.LoadAsync();
    }

    private async Task ClearStatusAfterDelay()
    {
        await Task.Delay(3000);
        StatusMessage = null;
    }

    /// <summary>
    /// An empty Id marks "All Stores"; ApplyFilter and OnSelectedStoreChanged treat it as no store
    /// filter. The same instance is reused on every load.
    /// </summary>
    private static readonly Store _allStoresSentinel = new("", "", "All",
        null, false, false, null, null, null, null);

    partial void OnSelectedTabChanged(int value) => ApplyFilter();

    partial void OnSelectedStoreChanged(Store? value)
    {
        Zones.Clear();
        // Clearing the zone runs ApplyFilter once through OnSelectedZoneChanged; the call below
        // runs it again with the new zone list in place.
        SelectedZone = null;

        // Null or the "All Stores" sentinel (empty Id): no zone filter is possible.
        if (value is not null && !string.IsNullOrEmpty(value.Id) &&
            _zonesByStore.TryGetValue(value.Id, out var zones))
        {
            foreach (var z in zones.OrderBy(z => z.Name))
                Zones.Add(z);
        }

        // False for "All", for a store missing from _zonesByStore, and for one with no zones.
        HasZones = Zones.Count > 0;
        ApplyFilter();
    }

    partial void OnSelectedZoneChanged(ZoneInfo? value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    [ObservableProperty] private DeviceNode? _pendingDeleteDevice;
    [ObservableProperty] private bool _isDeletingDevice;
    [ObservableProperty] private string? _deleteDeviceError;

    public bool IsConfirmingDeleteDevice => PendingDeleteDevice is not null;

    public string DeleteDevicePrompt => PendingDeleteDevice is { } d
        ? (d.HasChildren
            ? $"Delete “{d.DeviceName}”? Its {d.ChildCount} linked device(s) are not deleted, but they lose this parent. This cannot be undone."
            : $"Delete “{d.DeviceName}”? This cannot be undone.")
        : "";

    /// <summary>
    /// Both computed properties depend only on PendingDeleteDevice, so they are raised here.
    /// </summary>
    partial void OnPendingDeleteDeviceChanged(DeviceNode? value)
    {
        OnPropertyChanged(nameof(IsConfirmingDeleteDevice));
        OnPropertyChanged(nameof(DeleteDevicePrompt));
    }

    [RelayCommand]
    private void AskDeleteDevice(DeviceNode node)
    {
        if (node is null) return;
        // Old errors are cleared so the prompt opens without a stale message.
        ErrorMessage = null;
        DeleteDeviceError = null;
        PendingDeleteDevice = node;
    }

    [RelayCommand]
    private void CancelDeleteDevice() => PendingDeleteDevice = null;

    [RelayCommand]
    private async Task EditDeviceAsync(DeviceNode node)
    {
        var vm = new DeviceEditViewModel(node.Device);
        NavigationService.Instance.NavigateTo(vm, "");
        await vm.LoadAsync();
    }
}
