/*
 * Backs a form that either creates a new device or edits an existing one. LoadAsync starts the
 * device-type catalog, store and zone requests together. It fills cascading dropdowns (category,
 * vendor, product line, device type; store, zone) and, in edit mode, preselects the existing
 * values before recording a baseline fingerprint and starting the auto-save coordinator. In edit
 * mode the coordinator decides dirtiness by comparing the current fingerprint with that baseline
 * and commits through CommitEditsAsync, gated by Validate. In create mode the Create command
 * validates, posts the whole device once and navigates back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

/// <summary>Add or edit a device.</summary>
public partial class DeviceEditViewModel : ObservableObject, IRoutable, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// Null in create mode; otherwise the device being edited, which decides IsEditMode, the route
    /// id and which network fields are carried over.
    /// </summary>
    private readonly DeviceRecord? _existing;

    /// <summary>
    /// Joins fingerprint parts so that neighbouring values cannot run together: without it, the
    /// name "ab" with type "c" and the name "a" with type "bc" would both give "abc".
    /// </summary>
    private const char FieldSeparator = '\u001F';

    public Navigation.RouteInfo Route { get; }

    /// <summary>Edit saves in place, so there is nothing to collect when leaving.</summary>
    public bool IsEditMode => _existing != null;
    public bool IsCreateMode => !IsEditMode;

    /// <summary>The gate every save clears.</summary>
    public AutoSaveCoordinator AutoSave { get; }

    /// <summary>The panel wants only this, nothing of the gate's implementation.</summary>
    public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits;

    public string PageTitle => IsEditMode ? "Edit Device" : "Add Device";

    // ---------------- Field state ----------------

    private string _baseline = "";

    /// <summary>
    /// Its Fingerprint feeds the dirty check, and its ToFields and value properties feed both save
    /// paths.
    /// </summary>
    public DeviceProductServiceFields ProductService { get; } = new();

    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isLoadingContext;
    [ObservableProperty] private bool _isLoadingCatalog;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private string _deviceName = "";
    [ObservableProperty] private string _ipAddress = "";
    /// <summary>
    /// The starting value for a new device; RebuildStatusOptions normalises it once a device type
    /// is chosen.
    /// </summary>
    [ObservableProperty] private string _deviceStatus = "Online";

    /// <summary>
    /// Changing one of these clears and rebuilds the ones below it through the partial change
    /// hooks, except while _initializing is set.
    /// </summary>
    [ObservableProperty] private string? _selectedCategory;
    [ObservableProperty] private string? _selectedVendor;
    [ObservableProperty] private string? _selectedProductLine;
    [ObservableProperty] private DeviceTypeData? _selectedDeviceType;
    [ObservableProperty] private Store? _selectedStore;
    [ObservableProperty] private ZoneInfo? _selectedZone;

    /// <summary>Whether the selected device type is a kiosk.</summary>
    public bool IsKioskDeviceType =>
        SelectedDeviceType is { } t
            ? KioskDeviceStatus.IsKioskDevice(t.DeviceType, t.Category, t.Name)
            : _existing?.IsKioskDevice == true;

    /// <summary>
    /// Rebuilt in place with Clear and Add, so bound views keep the same collection instance.
    /// </summary>
    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<string> Vendors { get; } = new();
    public ObservableCollection<string> ProductLines { get; } = new();
    public ObservableCollection<DeviceTypeData> DeviceTypeOptions { get; } = new();
    public ObservableCollection<Store> Stores { get; } = new();
    public ObservableCollection<ZoneInfo> Zones { get; } = new();

    /// <summary>The form's own kind of status, a subset of the panel's.</summary>
    public ObservableCollection<string> StatusOptions { get; } = new(GeneralStatusOptions);

    /// <summary>
    /// The list shown for this device type. As with the list page: no kiosk
    /// option at all on a general device.
    /// </summary>
    private static readonly string[] GeneralStatusOptions =
        Services.DeviceStatusVocabulary.Settable;

    private static readonly string[] KioskStatusOptions =
        new[] { "Auto", "Maintenance" };

    /// <summary>
    /// For a kiosk, any raw value collapses to "Maintenance" if pinned and to "Auto" otherwise; a
    /// general device goes through the shared vocabulary.
    /// </summary>
    private static string NormalizeStatus(string? raw, bool isKiosk) =>
        isKiosk
            ? (KioskDeviceStatus.IsPinnedForMaintenance(raw) ? "Maintenance" : "Auto")
            : Services.DeviceStatusVocabulary.Normalize(raw);

    /// <summary>
    /// Swaps the option list to match the device type, normalising the status
    /// on the way in — including a value that belongs to the other kind.
    /// </summary>
    private void RebuildStatusOptions()
    {
        var isKiosk = IsKioskDeviceType;
        var value = NormalizeStatus(DeviceStatus, isKiosk);

        var options = new List<string>(isKiosk ? KioskStatusOptions : GeneralStatusOptions);
        // A normalised value outside the standard list is appended so the selected status can
        // still be shown.
        if (!options.Contains(value)) options.Add(value);

        // A type change that stays within the same kind leaves the list untouched.
        if (!StatusOptions.SequenceEqual(options))
        {
            StatusOptions.Clear();
            foreach (var o in options) StatusOptions.Add(o);
            // IsKioskDeviceType is computed and has no setter of its own, so its change is raised
            // here, when the list switches kind.
            OnPropertyChanged(nameof(IsKioskDeviceType));
        }

        // Set after the list already holds the value. DeviceStatus is a tracked property, so a
        // change here is seen by the coordinator.
        DeviceStatus = value;
    }

    /// <summary>
    /// Becomes true after a successful create or edit commit.
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// The catalog as last loaded; every cascade filters this list.
    /// </summary>
    private List<DeviceTypeData> _allConfigs = new();
    /// <summary>
    /// Zones keyed by store id, read by RebuildZones.
    /// </summary>
    private readonly Dictionary<string, List<ZoneInfo>> _zonesByStore = new();
    private readonly DeviceEditDataRequests _requests;
    /// <summary>
    /// Set during Preselect so the change hooks do not clear the selections being restored.
    /// </summary>
    private bool _initializing;

    /// <summary>
    /// Wires the three data requests to the ApiService singleton.
    /// </summary>
    public DeviceEditViewModel(DeviceRecord? existing = null)
        : this(new DeviceEditDataRequests(
            () => ApiService.Instance.GetDeviceTypeConfigurationsAsync(),
            () => ApiService.Instance.GetStoresAsync(),
            () => ApiService.Instance.GetZonesByStoreAsync()),
            existing)
    {
    }

    /// <summary>
    /// Takes the data requests as delegates, so they can be supplied by other callers.
    /// </summary>
    internal DeviceEditViewModel(DeviceEditDataRequests requests, DeviceRecord? existing = null)
    {
        _requests = requests ?? throw new ArgumentNullException(nameof(requests));
        AutoSave = new AutoSaveCoordinator(this, "Devices");
        _existing = existing;

        // The product/service section is its own object, so the gate watches it too.
        ProductService.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ProductService));

        // An edited device gets a route id that includes its own id, while creating uses one fixed
        // id.
        Route = existing == null
            ? new Navigation.RouteInfo("deviceCreate", "deviceManager",
                Navigation.PageType.EntityDetail, Navigation.HeaderMode.InApp, "Add Device")
            : new Navigation.RouteInfo("deviceEdit:" + existing.Id, "deviceManager",
                Navigation.PageType.EntityDetail, Navigation.HeaderMode.InApp, "Edit Device");

        // Only edit mode auto-saves; create mode stores the device through CreateAsync.
        if (IsEditMode)
        {
            // Dirtiness comes from the fingerprint, not from the notifications themselves, so
            // setting a field back to its loaded value counts as clean again.
            AutoSave.Track(
                "device details",
                AutoSaveTrigger.Debounced,
                new[]
                {
                    nameof(DeviceName), nameof(IpAddress), nameof(DeviceStatus),
                    nameof(SelectedDeviceType), nameof(SelectedStore), nameof(SelectedZone),
                    nameof(ProductService),
                },
                isDirty: () => !string.Equals(Fingerprint(), _baseline, StringComparison.Ordinal),
                commitAsync: CommitEditsAsync,
                validate: Validate);
        }
    }

    public async Task LoadAsync()
    {
        IsLoadingContext = true;
        IsLoadingCatalog = true;
        ErrorMessage = null;

        // All three are started at once, since none waits on another; the
        // catalog is awaited first.
        var cfgTask = _requests.GetDeviceTypeConfigurationsAsync();
        var storesTask = _requests.GetStoresAsync();
        var zonesTask = _requests.GetZonesByStoreAsync();

        try
        {
            // The catalog is awaited first, so the category list can be enabled before stores and
            // zones arrive.
            _allConfigs = await cfgTask;
            // A catalog with no usable category goes to the catch below and shows as a load error.
            if (!_allConfigs.Any(c => !string.IsNullOrWhiteSpace(c.Category)))
                throw new InvalidOperationException("The device catalog returned no categories.");

            // Categories are rebuilt inside the coordinator's Suspend scope, which is disposed at
            // the end of the statement.
            using (AutoSave.Suspend())
                RebuildCategories();
            // The change hook also raises CanSelectCategory.
            IsLoadingCatalog = false;

            await Task.WhenAll(storesTask, zonesTask);

            // Reading Result does not block here, since WhenAll has already completed both tasks.
            var stores = storesTask.Result;
            using (AutoSave.Suspend())
            {
                Stores.Clear();
                foreach (var s in stores.OrderBy(s => s.Name)) Stores.Add(s);
            }

            // Cleared so that store ids missing from this response keep no zones from an earlier
            // load.
            _zonesByStore.Clear();
            foreach (var (storeId, zones) in zonesTask.Result)
                _zonesByStore[storeId] = zones;

            using (AutoSave.Suspend())
            {
                // Create mode has nothing to preselect.
                if (_existing != null) Preselect(_existing);
            }

            // Established last: selections made while preselecting are part of
            // the starting state, not a change to report.
            _baseline = Fingerprint();

            // Only now, with the baseline final: starting sooner would upload
            // everything the catalog load just selected.
            if (IsEditMode) AutoSave.Start();
        }
        catch (Exception ex)
        {
            IsLoadingCatalog = false;
            // The form stays open, and the message is shown in place of the catalog.
            ErrorMessage = "Failed to load device catalog: " + ex.Message;
            AppLog.Instance.Error("Devices", "DeviceEdit LoadAsync failed", ex);
            // Retrieve the rest so nothing of it is left unobserved.
            try { await Task.WhenAll(storesTask, zonesTask); }
            catch (Exception e) { AppLog.Instance.Error("Devices", "DeviceEdit placement context also failed", e); }
        }
        finally
        {
            // Repeated here so every exit path ends with both loading flags off.
            IsLoadingCatalog = false;
            IsLoadingContext = false;
        }
    }

    /// <summary>Pre-select every dropdown from the existing device.</summary>
    private void Preselect(DeviceRecord d)
    {
        _initializing = true;
        try
        {
            // ProductService is loaded with the rest, so its values are part of the baseline.
            DeviceName = d.DeviceName ?? "";
            ProductService.Load(d);
            // Assigned raw; RebuildStatusOptions later normalises it against the device type.
            DeviceStatus = d.DeviceStatus ?? "";
            IpAddress = TryReadNetworkField(d, "ipAddress") ?? "";

            // Each rebuild runs before its selection is set, because _initializing silences the
            // hooks that would otherwise rebuild.
            SelectedCategory = d.Category;
            RebuildVendors();
            SelectedVendor = d.Vendor;
            RebuildProductLines();
            // A blank product line becomes null, so RebuildDeviceTypes applies no product-line
            // filter.
            SelectedProductLine = string.IsNullOrWhiteSpace(d.ProductLine) ? null : d.ProductLine;
            RebuildDeviceTypes();
            // Matched by DeviceType among the filtered options; if the saved category or vendor no
            // longer fits the catalog, the result is null.
            SelectedDeviceType = DeviceTypeOptions.FirstOrDefault(c => c.DeviceType == d.DeviceType);
            // After the selection, so the options shown are for this kind of
            // device rather than the default ones.
            RebuildStatusOptions();

            // Store and zone are matched by id; a zone id outside the selected store's zones
            // leaves SelectedZone null.
            SelectedStore = Stores.FirstOrDefault(s => s.Id == d.StoreId);
            RebuildZones();
            SelectedZone = Zones.FirstOrDefault(z => z.Id == d.ZoneId);
        }
        finally
        {
            _initializing = false;
        }
    }

    /// <summary>
    /// Returns a value only when NetworkInfo is a JSON object and the property is a string; for
    /// example, {"ipAddress": 5} yields null.
    /// </summary>
    private static string? TryReadNetworkField(DeviceRecord d, string field)
    {
        if (d.NetworkInfo is not { ValueKind: System.Text.Json.JsonValueKind.Object } ni)
            return null;
        return ni.TryGetProperty(field, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()
            : null;
    }

    // ---------------- Cascading dropdowns ----------------

    private void RebuildCategories()
    {
        Categories.Clear();
        foreach (var c in _allConfigs.Select(c => c.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()
            .OrderBy(c => c))
            Categories.Add(c);
        // CanSelectCategory depends on the category count, so it is raised after each rebuild.
        OnPropertyChanged(nameof(CanSelectCategory));
    }

    private void RebuildVendors()
    {
        Vendors.Clear();
        // A null category lists the vendors of the whole catalog.
        foreach (var v in _allConfigs
            .Where(c => SelectedCategory == null || c.Category == SelectedCategory)
            .Select(c => c.Vendor)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct()
            .OrderBy(v => v))
            Vendors.Add(v);
    }

    private void RebuildProductLines()
    {
        ProductLines.Clear();
        // Product lines are filtered by both category and vendor; a null in either one means no
        // filter on it.
        foreach (var p in _allConfigs
            .Where(c => SelectedCategory == null || c.Category == SelectedCategory)
            .Where(c => SelectedVendor == null || c.Vendor == SelectedVendor)
            .Select(c => c.ProductLine)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct()
            .OrderBy(p => p))
            ProductLines.Add(p);
    }

    private void RebuildDeviceTypes()
    {
        DeviceTypeOptions.Clear();
        // Unlike the filters above, a blank product line also means no filter here.
        foreach (var c in _allConfigs
            .Where(c => SelectedCategory == null || c.Category == SelectedCategory)
            .Where(c => SelectedVendor == null || c.Vendor == SelectedVendor)
            .Where(c => string.IsNullOrWhiteSpace(SelectedProductLine) ||
                        c.ProductLine == SelectedProductLine)
            .OrderBy(c => c.Name))
            DeviceTypeOptions.Add(c);
    }

    private void RebuildZones()
    {
        // With no store selected, or a store with no zones, the list stays empty.
        Zones.Clear();
        var storeId = SelectedStore?.Id;
        if (storeId != null && _zonesByStore.TryGetValue(storeId, out var zones))
        {
            foreach (var z in zones.OrderBy(z => z.Name))
                Zones.Add(z);
        }
    }

    public bool CanSelectCategory => !IsLoadingCatalog && Categories.Count > 0;

    partial void OnIsLoadingCatalogChanged(bool value) => OnPropertyChanged(nameof(CanSelectCategory));

    partial void OnIsSavingChanged(bool value) => OnPropertyChanged(nameof(CreateButtonText));

    public string CreateButtonText => IsSaving ? "Creating…" : "Create device";

    /// <summary>IoT device ID is read-only and never edited from here.</summary>
    public string IoTDeviceId => _existing?.IoTDeviceId ?? "";

    /// <summary>
    /// Clearing the vendor here already fires the vendor hook, which rebuilds product lines and
    /// types; the calls below then rebuild them once more with the new category.
    /// </summary>
    partial void OnSelectedCategoryChanged(string? value)
    {
        if (_initializing) return;
        SelectedVendor = null;
        SelectedProductLine = null;
        SelectedDeviceType = null;
        RebuildVendors();
        RebuildProductLines();
        RebuildDeviceTypes();
    }

    partial void OnSelectedVendorChanged(string? value)
    {
        if (_initializing) return;
        SelectedProductLine = null;
        SelectedDeviceType = null;
        RebuildProductLines();
        RebuildDeviceTypes();
    }

    partial void OnSelectedProductLineChanged(string? value)
    {
        if (_initializing) return;
        SelectedDeviceType = null;
        RebuildDeviceTypes();
    }

    /// <summary>
    /// Not guarded by _initializing, so the status list also follows the type during preselection.
    /// </summary>
    partial void OnSelectedDeviceTypeChanged(DeviceTypeData? value) => RebuildStatusOptions();

    /// <summary>
    /// A zone belongs to one store, so a store change clears the zone and rebuilds the list.
    /// </summary>
    partial void OnSelectedStoreChanged(Store? value)
    {
        if (_initializing) return;
        SelectedZone = null;
        RebuildZones();
    }

    /// <summary>
    /// Name and IP are trimmed, so edits that only add surrounding spaces do not make the form
    /// dirty.
    /// </summary>
    private string Fingerprint() => string.Join(
        FieldSeparator,
        DeviceName.Trim(),
        SelectedDeviceType?.DeviceType ?? "",
        SelectedDeviceType?.Vendor ?? "",
        SelectedDeviceType?.Category ?? "",
        SelectedDeviceType?.ProductLine ?? "",
        SelectedDeviceType?.Model ?? "",
        SelectedStore?.Id ?? "",
        SelectedZone?.Id ?? "",
        DeviceStatus ?? "",
        IpAddress.Trim(),
        ProductService.Fingerprint());

    /// <summary>What keeps the device from being saved, or null when nothing does.</summary>
    private string? Validate()
    {
        // Used both as the coordinator's validate step and at the start of CreateAsync.
        if (string.IsNullOrWhiteSpace(DeviceName))
            return "A device needs a name before it can be stored.";
        if (SelectedDeviceType == null)
            return "Pick a device type — the change is held until you do.";
        return null;
    }

    /// <summary>Writes the form's fields to the existing device.</summary>
    private async Task CommitEditsAsync()
    {
        // Captured before the await, so edits made while the request runs differ from the new
        // baseline and stay dirty.
        var committed = Fingerprint();

        // The null-forgiving operator relies on Validate having reported a missing type.
        var config = SelectedDeviceType!;

        // Keys ignore case, so a product-service field with the same name in any casing overwrites
        // the entry below.
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["deviceName"] = DeviceName.Trim(),
            ["deviceType"] = config.DeviceType,
            ["vendor"] = config.Vendor,
            ["category"] = config.Category,
            ["productLine"] = config.ProductLine,
            ["model"] = config.Model,
            ["storeId"] = SelectedStore?.Id,
            ["zoneId"] = SelectedZone?.Id,
            ["deviceStatus"] = DeviceStatus,
            ["networkInfo"] = BuildNetworkInfo()
        };
        foreach (var (k, v) in ProductService.ToFields()) fields[k] = v;

        // _existing is set whenever this is tracked, since tracking happens only in edit mode.
        await ApiService.Instance.UpdateDeviceAsync(_existing!.Id, fields);
        // Reached only after the update returns; if it throws, the baseline is unchanged and the
        // form stays dirty.
        _baseline = committed;
        Saved = true;
    }

    // ---------------- Commands ----------------

    [RelayCommand]
    private async Task CreateAsync()
    {
        // A blocked create shows the reason and sends nothing.
        var blocked = Validate();
        if (blocked != null)
        {
            ErrorMessage = blocked;
            return;
        }

        IsSaving = true;
        ErrorMessage = null;

        try
        {
            var config = SelectedDeviceType!;
            // The id is generated here as a new GUID, and the organization id comes from
            // ApiService.
            await ApiService.Instance.CreateDeviceAsync(new
            {
                id = Guid.NewGuid().ToString(),
                organizationId = ApiService.Instance.GetOrganizationId(),
                deviceName = DeviceName.Trim(),
                deviceType = config.DeviceType,
                connectOnCreate = config.ConnectOnCreate,
                vendor = config.Vendor,
                category = config.Category,
                productLine = config.ProductLine,
                model = config.Model,
                storeId = SelectedStore?.Id,
                zoneId = SelectedZone?.Id,
                deviceStatus = DeviceStatus,
                networkInfo = BuildNetworkInfo(),
                serialNumber = ProductService.SerialNumberValue,
                installedAt = ProductService.InstalledAtValue,
                serviceContractInfo = ProductService.ServiceContractInfoValue
            });

            // Navigation back happens only after the create call returns.
            Saved = true;
            // Back to the panel.
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            // On failure the form stays open with the fields intact, so the user can retry.
            ErrorMessage = "Failed to create device: " + ex.Message;
            AppLog.Instance.Error("Devices", "DeviceEdit CreateAsync failed", ex);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>Preserve IPv6/MAC from the original when editing.</summary>
    private object BuildNetworkInfo() => new
    {
        ipAddress = string.IsNullOrWhiteSpace(IpAddress) ? null : IpAddress.Trim(),
        ipV6Address = _existing == null ? null : TryReadNetworkField(_existing, "ipV6Address"),
        macAddress = _existing == null ? null : TryReadNetworkField(_existing, "macAddress"),
    };

    /// <summary>
    /// Navigates back without a save call of its own.
    /// </summary>
    [RelayCommand]
    private void Cancel() => NavigationService.Instance.GoBack();
}
