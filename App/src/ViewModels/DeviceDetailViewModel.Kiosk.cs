using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    public ObservableCollection<ConciergeLayout> ConciergeLayouts { get; } = new();
    public ObservableCollection<ConciergePage> Pages { get; } = new();
    public IReadOnlyList<PageTemplate> PageTemplates { get; } = new List<PageTemplate>
    {
        new("department", "Department (wayfinding)", "Department info + floor-plan highlight"),
        new("offers",     "Offers",                  "Card list of current offers (incl. expiry deals)"),
        new("coupons",    "Coupons",                 "Scannable QR coupon cards"),
        new("markdown",   "Info / Help (rich text)", "Sanitised markdown - help, service info"),
        new("embed",      "News / Embed",            "A whitelisted external page or feed"),
        new("menu",       "Menu (drilldown)",        "A list of entries, each opening a child page — nest to any depth"),
        new("wayfinding", "Wayfinding (map)",        "An animated map + arrows routing to a destination"),
        new("assist",     "Staff assist",            "Call-staff flow"),
    };
    public ObservableCollection<ConciergeUiTemplate> UiTemplates { get; } = new();
    public ObservableCollection<ConciergeContentTemplate> ContentTemplates { get; } = new();

    // Logo library.
    public ObservableCollection<ConciergeLogoOption> Logos { get; } = new();
    public ObservableCollection<DesignSwatch> DesignPreviewSwatches { get; } = new();
    public ObservableCollection<ZoneAssignOption> AssignZoneOptions { get; } = new();
    public ObservableCollection<Store> AssignStoreOptions { get; } = new();

    [ObservableProperty] private string _currentDisplayStatus = "";
    [ObservableProperty] private string _connectivityStatus = "";

    /// <summary>
    /// Source for the 3D design matcher's catalog. Injectable, so the page can
    /// be exercised with a stubbed read rather than against the network service.
    /// </summary>
    internal Func<CancellationToken, Task<FloorplanCatalogRead>> Design3DCatalog { get; set; }
        = ct => ApiService.Instance.GetFloorplanDeviceTypesAsync(ct);
    [ObservableProperty] private string _dppUrl = "";

    // ── History ─────────────────────────────────────────────────────────────
    public ObservableCollection<DeviceHistoryItem> HistoryEntries { get; } = new();
    [ObservableProperty] private string _newHistoryDescription = "";
    [ObservableProperty] private string _newHistoryParts = "";
    /// <summary>
    /// The default date is taken when the page is constructed, not when an entry is added.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _newHistoryDate = DateTimeOffset.Now;
    public IReadOnlyList<HistoryTypeOption> HistoryTypeOptions { get; } =
        DeviceHistoryTypes.OperatorTypes.Select(t => new HistoryTypeOption(t.Item1, t.Item2)).ToList();

    // ── Safe ────────────────────────────────────────────────────────────────
    public ObservableCollection<EverydaySafeUser> SafeUsers { get; } = new();
    public ObservableCollection<SafeActivity> SafeActivities { get; } = new();
    public ObservableCollection<SafeFingerprint> Fingerprints { get; } = new();
    public string[] SafeRoles { get; } = { "OWNER", "OPERATOR", "RESIDENT" };
    [ObservableProperty] private string _newUserName = "";
    [ObservableProperty] private string _newUserRole = "RESIDENT";
    [ObservableProperty] private string _newFingerprintName = "";
    [ObservableProperty] private bool   _vibrationEnabled     = true;
    // 0 = least sensitive, 100 = most sensitive. Default middle so operators
    // don't get a hair-trigger guard out of the box.
    [ObservableProperty] private int    _vibrationSensitivity  = 50;
    [ObservableProperty] private string _connectedSsid = "";
    [ObservableProperty] private string _wifiSsid = "";
    [ObservableProperty] private string _wifiPassword = "";
    [ObservableProperty] private string _safePin = "";

    // ── Edit tab ────────────────────────────────────────────────────────────
    [ObservableProperty] private string _editableDeviceName = "";
    public ObservableCollection<Store> StoreOptions { get; } = new();
    public ObservableCollection<ZoneInfo> ZoneOptions { get; } = new();

    /// <summary>The product / service / price block.</summary>
    public DeviceProductServiceFields ProductService { get; } = new();

    // Last-loaded snapshot of the editable fields, compared against the live
    // values to drive the auto-save [*] indicator.
    private string _baselineName = "";
    private string _baselineProductService = "";
    private string _baselinePin = "";

    // ── Signage ─────────────────────────────────────────────────────────────
    public ObservableCollection<SignagePlaylist> SignagePlaylists { get; } = new();
    [ObservableProperty] private string _signageScreenName = "";
    [ObservableProperty] private string _signageScreenLocation = "";
    [ObservableProperty] private string _signagePlace = "";
    [ObservableProperty] private string _signageLatitude = "";
    [ObservableProperty] private string _signageLongitude = "";
    public IReadOnlyList<SignageChoice> SignageOrientationOptions { get; } = new[]
    {
        new SignageChoice("Landscape", "landscape"),
        new SignageChoice("Portrait", "portrait"),
    };
    public IReadOnlyList<SignageChoice> SignageTransitionOptions { get; } = new[]
    {
        new SignageChoice("None", "none"),
        new SignageChoice("Fade", "fade"),
    };
    public IReadOnlyList<SignageChoice> SignageVideoProfileOptions { get; } = new[]
    {
        new SignageChoice("Standard", "standard"),
        new SignageChoice("Compatibility", "compatibility"),
    };

    [ObservableProperty] private string _visitationPolicySummary = "No policy stored yet.";

    public DeviceDetailViewModel(DeviceRecord device, List<Store> allStores, Dictionary<string, List<ZoneInfo>> zonesByStore, List<DeviceRecord>? allDevices = null)
    {
        // AutoSave is created first because DeleteDevice calls Abandon on it, and it is bound to
        // this page under the "Devices" area.
        AutoSave = new AutoSaveCoordinator(this, "Devices");

        Device      = device;
        // When no list is given, the page works on its own empty list. Linked devices then never
        // resolve, and removals and updates stay local.
        _allDevices = allDevices ?? new();
        _allStores  = allStores;
        _zonesByStore = zonesByStore;

        // Connectivity is applied before status for the same reason as in ConnectAsync: the
        // not-connected decision needs IsConnected.
        ApplyConnectivity(device);
        ApplyStatus(device.DeviceStatus, device.DisplayStatus);
        // A null store id shows "—". A store id that is not among the loaded stores shows the raw
        // id.
        StoreName   = device.StoreId is null ? "—" : allStores.FirstOrDefault(s => s.Id == device.StoreId)?.Name ?? device.StoreId;
        // The zone name is resolved only when both ids are set and the store's zones are loaded.
        // Otherwise the raw zone id is shown, or "—" when it is null.
        if (device.ZoneId is not null && device.StoreId is not null && zonesByStore.TryGetValue(device.StoreId, out var zones))
        {
            var z = zones.FirstOrDefault(z => z.Id == device.ZoneId);
            ZoneName = z?.Name ?? device.ZoneId;
        }
        else
            ZoneName = device.ZoneId ?? "—";
        // The detail page and breadcrumb both display the `name`, so the
        // top-bar title does too.
        Route = new RouteInfo($"deviceDetail:{device.Id}", "deviceManager", PageType.EntityDetail, HeaderMode.InApp,
                              device.DeviceName ?? "Device");

        IsSafe = SafeDeviceTypes.Matches(device.DeviceType, device.Category);
        // The safe data loads without being awaited. It is only requested for devices that match a
        // safe type.
        if (IsSafe) LoadSafeAsync();
        IsSignageScreen = KindStringMatches(device, "signage");
        IsConciergeKiosk = KindStringMatches(device, "concierge");
        // This call is not awaited, so the constructor returns before it finishes. The two flags
        // set just above are what the page starts with.
        RefineScreenKindAsync();
        InitDpp();
        InitHistory();
        InitSaveTracking();
    }

    [RelayCommand] private void ConfirmDelete() => IsConfirmingDelete = true;
    [RelayCommand] private void CancelDelete() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task DeleteDevice()
    {
        if (string.IsNullOrWhiteSpace(Device.Id)) return;
        IsDeleting = true;
        DeleteError = null;
        try
        {
            await ApiService.Instance.DeleteDeviceAsync(Device.Id);
            // The device is gone on the server: stop the pending auto-save
            // write so GoBack doesn't PATCH a deleted id.
            AutoSave.Abandon();
            // The id comparison ignores case, matching every other lookup on this list. The list
            // is shared with pages opened through OpenLinkedDevice, so they stop offering the
            // deleted device.
            _allDevices.RemoveAll(d => string.Equals(d.Id, Device.Id, StringComparison.OrdinalIgnoreCase));
            IsConfirmingDelete = false;
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            DeleteError = "Failed to delete: " + ex.Message;
            AppLog.Instance.Error("Devices", $"Delete device {Device.Id} failed", ex);
        }
        finally { IsDeleting = false; }
    }

    [RelayCommand] private Task ForceOnline() => ForceStateAsync("Online");
    [RelayCommand] private Task ForceOffline() => ForceStateAsync("Offline");
    [RelayCommand] private Task ForceError() => ForceStateAsync("Error");
    [RelayCommand] private Task ForceMaintenance() => ForceStateAsync("Maintenance");
    [RelayCommand] private Task SetKioskAuto() => ForceStateAsync("Auto");

    [RelayCommand]
    private async Task ConnectAsync()
    {
        if (IsConnected || string.IsNullOrWhiteSpace(Device.Id)) return;
        IsConnecting = true;
        ConnectError = null;
        try
        {
            var updated = await ApiService.Instance.ConnectDeviceAsync(Device.Id);
            // Connectivity goes first, because ApplyStatus reads IsConnected to decide the
            // not-connected state.
            ApplyConnectivity(updated);
            ApplyStatus(updated.DeviceStatus, updated.DisplayStatus);
            int idx = _allDevices.FindIndex(d => string.Equals(d.Id, updated.Id, StringComparison.OrdinalIgnoreCase));
            // The shared device list is updated in place so other pages built from it see the new
            // record. An index of -1 means the device is not in the list, and the list is left
            // unchanged.
            if (idx >= 0) _allDevices[idx] = updated;
        }
        catch (Exception ex)
        {
            ConnectError = "Could not connect the device: " + ex.Message;
            AppLog.Instance.Error("Devices", $"Connect failed for device {Device.Id}", ex);
        }
        finally { IsConnecting = false; }
    }

    private async Task ForceStateAsync(string state)
    {
        if (string.IsNullOrWhiteSpace(Device.Id)) return;
        IsForceStateLoading = true;
        ForceStateError     = null;
        try
        {
            await ApiService.Instance.UpdateDeviceStateAsync(Device.Id, state);
            // No display label is passed here, so the label comes from the local fallback in
            // ApplyStatus rather than from the server.
            ApplyStatus(state);
            int idx = _allDevices.FindIndex(d => string.Equals(d.Id, Device.Id, StringComparison.OrdinalIgnoreCase));
            // The record copy changes only DeviceStatus, so the cached entry keeps its old
            // DisplayStatus and connectivity fields.
            if (idx >= 0) _allDevices[idx] = _allDevices[idx] with { DeviceStatus = state };
        }
        catch (Exception ex)
        {
            ForceStateError = "Failed: " + ex.Message;
            Console.WriteLine($"[DEVICE] Force state failed: {ex}");
        }
        finally { IsForceStateLoading = false; }
    }

    /// Show the operator-safe status, not the raw one. For an unpaired kiosk the
    /// server's raw status is "Offline", which does not match the "Not
    /// connected" pill.
    private void ApplyStatus(string? raw, string? display = null)
    {
        CurrentStatusRaw = raw;
        IsCurrentlyNotConnected = DeviceRecord.IsNotConnectedStatus(IsConnected, IsKioskDevice, raw);

        // The server's label wins. The closed kiosk status set is the fallback,
        // so "Maintenance"/"Error" are shown plainly even without one.
        string? shown = display;
        // Fallback order: not-connected wins, then a non-kiosk shows its raw status (null shows
        // "Unknown"), then a kiosk's raw status is mapped onto the kiosk status set.
        if (shown is null)
        {
            if (IsCurrentlyNotConnected) shown = Localizer.Instance["Device_NotConnected"];
            else if (!IsKioskDevice)     shown = raw ?? "Unknown";
            else                         shown = KioskDeviceStatus.EffectiveStatus(raw);
        }
        CurrentDisplayStatus = shown;
        UpdateStatusFlags(CurrentDisplayStatus);
        // These are computed properties. Nothing raises change notices for them, so the binding
        // would keep showing the old status without these calls.
        OnPropertyChanged(nameof(DisplayStatus));
        OnPropertyChanged(nameof(IsDeviceOnline));
        OnPropertyChanged(nameof(IsDeviceOffline));
        OnPropertyChanged(nameof(IsDeviceError));
        OnPropertyChanged(nameof(IsDeviceMaintenance));
        OnPropertyChanged(nameof(IsDeviceNotConnected));
        OnPropertyChanged(nameof(KioskStatusHint));
    }

    /// <summary>Drives which force-state is disabled — only the current one is.</summary>
    private void UpdateStatusFlags(string status)
    {
        var s = status ?? "";
        IsCurrentlyOnline      = s.Equals("Online",      StringComparison.OrdinalIgnoreCase);
        IsCurrentlyMaintenance = s.Equals("Maintenance", StringComparison.OrdinalIgnoreCase);
        IsCurrentlyError       = s.Equals("Error",       StringComparison.OrdinalIgnoreCase);
        // Offline is whatever is left over. Any label other than the three checked, such as
        // "Unknown" or another server label, lights the Offline flag unless the device counts as
        // not connected.
        IsCurrentlyOffline     = !IsCurrentlyNotConnected && !IsCurrentlyOnline
                                 && !IsCurrentlyMaintenance && !IsCurrentlyError;
        // "Auto" is itself a state — not merely the absence of one.
        IsCurrentlyAuto        = IsKioskDevice && !IsCurrentlyMaintenance;
    }

    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            // A notification about another entity returns false, meaning it was not handled here.
            if (!string.Equals(payload.EntityId, Device.Id, StringComparison.OrdinalIgnoreCase))
                return false;
            // The response is a nullable JsonElement. A default element has kind Undefined and
            // holds no record to read.
            if (payload.Response is null || payload.Response.Value.ValueKind == JsonValueKind.Undefined)
                return false;

            var updated = JsonSerializer.Deserialize<DeviceRecord>(
                payload.Response.Value.GetRawText(), _patchJson);
            if (updated is null) return false;

            ApplyConnectivity(updated);
            ApplyStatus(updated.DeviceStatus, updated.DisplayStatus);
            int idx = _allDevices.FindIndex(d => string.Equals(d.Id, updated.Id, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) _allDevices[idx] = updated;
            return true;
        }
        catch { return false; }
    }

    [RelayCommand]
    private void OpenLinkedDevice(DeviceLinkRecord link)
    {
        if (string.IsNullOrWhiteSpace(link.LinkedDeviceId)) return;
        var other = _allDevices.FirstOrDefault(d => string.Equals(d.Id, link.LinkedDeviceId, StringComparison.OrdinalIgnoreCase));
        // A link to a device that is not in the loaded list does nothing.
        if (other is null) return;
        // The new page gets the same shared lists, so its deletes and updates show up here as
        // well.
        var vm = new DeviceDetailViewModel(other, _allStores, _zonesByStore, _allDevices);
        NavigationService.Instance.NavigateTo(vm);
    }

    // ── Kiosk ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Whether this is one of the kiosk products — by registry, or as a
    /// typed device.
    /// <para/>
    /// Everything else off <c>KioskProduct</c> is gated by this, so a device
    /// that is not a kiosk is never offered "Enter kiosk mode"
    /// (<see cref="CanEnterKiosk"/>).
    /// </summary>
    public bool IsKiosk => NamesAnyKioskProduct || RegisteredScreen is not null;

    /// <summary>
    /// Every kiosk product, for the override picker.
    /// </summary>
    public IReadOnlyList<KioskProductOption> KioskProductOptions => KioskProductOption.All;

    /// <summary>
    /// The product this device is presented as, or null while it is not
    /// settled. Setting it records the operator's pick.
    /// </summary>
    public KioskProductOption? SelectedKioskProduct
    {
        get => KioskProduct is { } kind ? KioskProductOption.For(kind) : null;
        set
        {
            // A null value is ignored, so the picker cannot clear a pick once it is made. A
            // non-kiosk never records one. Re-picking the same kind is a no-op, which skips the
            // notification cascade below.
            if (value is null || !IsKiosk || value.Kind == _kioskProductPick) return;
            _kioskProductPick = value.Kind;
            OnPropertyChanged(nameof(SelectedKioskProduct));
            OnPropertyChanged(nameof(KioskProduct));
            OnPropertyChanged(nameof(IsKioskProductCertain));
            OnPropertyChanged(nameof(KioskProductNote));
            OnPropertyChanged(nameof(KioskProductWarning));
            OnPropertyChanged(nameof(KioskUrl));
            OnPropertyChanged(nameof(HasKioskUrl));
            OnPropertyChanged(nameof(CanEnterKiosk));
            OnPropertyChanged(nameof(KioskEnterHint));
            // These commands take their CanExecute from HasKioskUrl and CanEnterKiosk, which
            // depend on the pick. They must be re-queried, or the buttons stay in their old
            // enabled state.
            EnterKioskCommand.NotifyCanExecuteChanged();
            CopyKioskUrlCommand.NotifyCanExecuteChanged();
            OpenKioskUrlInBrowserCommand.NotifyCanExecuteChanged();
            SyncKioskHeaderAction();
        }
    }

    /// <summary>
    /// The product to present this device as. Never defaults to signage: null
    /// means the device kind did not settle the question, and the caller must
    /// ask rather than guess — which is what <see cref="CanEnterKiosk"/> does.
    /// </summary>
    public KioskKind? KioskProduct
    {
        // A device that is not a kiosk has no kiosk product — so even a
        // manual pick stays out of reach.
        get => IsKiosk ? _kioskProductPick ?? ResolvedKioskProduct : null;
    }

    /// <summary>
    /// The product resolved without the operator's pick: from the screen
    /// registry when the device is registered there, else from its type.
    /// </summary>
    public KioskKind? ResolvedKioskProduct => RegisteredScreen is null
        ? CatalogKioskProduct
        : (RegisteredScreen.Interactive ? KioskKind.Concierge : KioskKind.Signage);

    /// <summary>
    /// The device type names the product exactly when it names exactly one
    /// product. A type naming more than one product resolves to neither, and
    /// the operator decides.
    /// </summary>
    private KioskKind? CatalogKioskProduct
    {
        get
        {
            // The kind is kept only if exactly one product matched. For example, a type that
            // matches both "signage" and "concierge" gives named = 2, so this returns null and the
            // operator has to pick.
            KioskKind? product = null;
            var named = 0;
            if (KindStringMatches(Device, "signage"))  { product = KioskKind.Signage;   named++; }
            if (KindStringMatches(Device, "concierge")) { product = KioskKind.Concierge; named++; }
            if (IsVisitationTerminal)                  { product = KioskKind.Visitation; named++; }
            return named == 1 ? product : null;
        }
    }

    /// <summary>
    /// Whether the device is a kiosk <i>per its type</i>. It gates
    /// <see cref="IsKiosk"/>, and hence every product URL and the enter-kiosk path.
    /// </summary>
    private bool NamesAnyKioskProduct => Device.IsKioskDevice;

    /// <summary>
    /// Why the product is what it is, in the operator's words: the registry
    /// said so, the device's type said so, or it had to ask.
    /// </summary>
    public string KioskProductNote
    {
        get
        {
            if (!IsKiosk) return "";
            // The checks run in the same precedence KioskProduct uses: the pick, then the
            // registry, then the type.
            if (_kioskProductPick is not null)
                return "Picked here — the URL below follows your pick, not the device type.";
            if (RegisteredScreen is not null)
                return RegisteredScreen.Interactive
                    ? "From the signage screen registry: this device id is registered as an interactive kiosk."
                    : "From the signage screen registry: this device id is registered as a passive screen.";
            return CatalogKioskProduct is not null
                ? "From this device's type in the catalog."
                : "Could not be determined: this device's type names more than one kiosk product. Pick the right one.";
        }
    }

    /// <summary>
    /// Shown while the registry could not be read and the operator has made no
    /// pick, so a failed read is not invisible here.
    /// </summary>
    public string? KioskProductWarning =>
        IsKiosk && ScreenRegistryError is not null && _kioskProductPick is null
            ? (KioskProduct is not null
                ? "The signage screen registry could not be read (" + ScreenRegistryError + "), so the product above is from this device's type only."
                : Localizer.Instance.Format("DeviceDetail_KioskProductWarning_Unsettled", ScreenRegistryError))
            : null;

    /// <summary>
    /// The URL of the selected product, on this device, carrying its
    /// organization and device id.
    /// </summary>
    public string KioskUrl => KioskProduct is { } kind && HasKioskIdentity
        ? KioskHosts.BuildUrl(kind, Device.OrganizationId, Device.Id)
        : "";

    /// <summary>
    /// Whether this device has the identity a kiosk URL needs: the org and the
    /// device id.
    /// </summary>
    private bool HasKioskIdentity =>
        !string.IsNullOrWhiteSpace(Device.OrganizationId) && !string.IsNullOrWhiteSpace(Device.Id);

    /// <summary>Something to show for URL and kiosk entry. Does not depend on
    /// live connectivity — only on a product being known and the identity
    /// needed to point at this device.</summary>
    public bool HasKioskUrl => KioskProduct is not null && HasKioskIdentity;

    /// <summary>
    /// Whether "Enter kiosk mode" / "Skip to Kiosk" can be offered for this
    /// device. A device that cannot be pointed at cannot be usefully entered
    /// either.
    /// </summary>
    public bool CanEnterKiosk => HasKioskUrl;

    /// <summary>
    /// Whether the kiosk card renders at all: a kiosk device (<see cref="IsKiosk"/>)
    /// with the identity a kiosk URL needs. Deliberately broader than
    /// <see cref="HasKioskUrl"/>: a device whose product could not be
    /// determined still gets the card, with its explanation.
    /// </summary>
    public bool ShowsKioskLaunch => IsKiosk && HasKioskIdentity;

    /// <summary>The operator-facing reason "Enter kiosk mode" is disabled — null
    /// when it is available or the card is not shown.</summary>
    public string? KioskEnterHint => IsKiosk && HasKioskIdentity && KioskProduct is null
        ? Localizer.Instance["DeviceDetail_KioskEnterHint_Ambiguous"]
        : null;

    [RelayCommand(CanExecute = nameof(HasKioskUrl))]
    private async Task CopyKioskUrl()
    {
        // The guard is repeated because the method can run without going through CanExecute.
        if (!HasKioskUrl) return;
        bool ok = await Helpers.ClipboardShareHelper.CopyToClipboardAsync(KioskUrl);
        KioskUrlStatus = ok ? "Kiosk URL copied to clipboard" : "Clipboard not available";
        // Reuse the existing transient banner with a short auto-clear so we don't
        // need a second confirmation surface.
        _ = ClearKioskUrlStatusAfterDelay();
    }

    [RelayCommand(CanExecute = nameof(HasKioskUrl))]
    private async Task OpenKioskUrlInBrowser()
    {
        if (!HasKioskUrl) return;
        var launcher = GetDeviceTopLevel()?.Launcher;
        // These conditions short-circuit in order: no launcher, a URL that does not parse as
        // absolute, or a launch that reports failure all end with ok false.
        bool ok = launcher is not null
            && Uri.TryCreate(KioskUrl, UriKind.Absolute, out var target)
            && await launcher.LaunchUriAsync(target);

        if (!ok)
        {
            KioskUrlStatus = "No browser available on this device — copy the URL instead.";
            _ = ClearKioskUrlStatusAfterDelay();
        }
    }

    private async Task ClearKioskUrlStatusAfterDelay()
    {
        // The status stays visible for 4 seconds and is then cleared.
        await Task.Delay(4000);
        KioskUrlStatus = null;
    }

    /// <summary>
    /// On desktop the main window is used. With a single-view lifetime, the top level is found from
    /// the main view. Any other lifetime, or no application, gives null, and opening in a browser
    /// then reports failure.
    /// </summary>
    private static Avalonia.Controls.TopLevel? GetDeviceTopLevel()
        => Avalonia.Application.Current?.ApplicationLifetime is { } lt
            ? lt is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cl
                ? cl.MainWindow
                : lt is Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime s
                    ? (s.MainView is null ? null : Avalonia.Controls.TopLevel.GetTopLevel(s.MainView))
                    : null
            : null;

    [RelayCommand(CanExecute = nameof(CanEnterKiosk))]
    private void EnterKiosk()
    {
        // The pattern also binds the product. With no product known, nothing is entered.
        if (!CanEnterKiosk || KioskProduct is not { } kind) return;
        // Ambiguous device types are not defaulted: with no product known,
        // nothing is entered.
        var vm = new KioskViewModel(Device.OrganizationId, Device.Id, Device.DeviceName, kind);
        NavigationService.Instance.NavigateToRoot(vm);
    }

    // ── 3D design ───────────────────────────────────────────────────────────
    //
    // The server matcher's decision, applied to THIS device. Loaded once, the
    // first time the operator opens the tab.

    /// <summary>Whether the device has a type to look up at all.</summary>
    public bool HasDesign3DTab => !string.IsNullOrWhiteSpace(Device.DeviceType);

    public bool HasDesign3D => Design3DGeometry is not null;
    public bool HasDesign3DMessage => !IsDesign3DLoading && Design3DMessage is not null;

    /// <summary>
    /// Loads the design the first time the tab is opened; free afterwards. A
    /// failure is shown on the tab itself rather than left for the operator to
    /// discover by clicking around.
    /// </summary>
    public void EnsureDesign3DLoaded()
    {
        // The flag is set before the load starts, so reopening the tab never starts a second load.
        // It is never reset, so after a failure only the retry command loads again.
        if (!HasDesign3DTab || _design3DLoadStarted) return;
        _design3DLoadStarted = true;
        _ = LoadDesign3DAsync();
    }

    [RelayCommand]
    private Task RetryDesign3DAsync() => LoadDesign3DAsync();

    internal async Task LoadDesign3DAsync()
    {
        // Earlier results are cleared first, so a retry that fails does not leave the previous
        // geometry on screen next to the error.
        IsDesign3DLoading = true;
        IsDesign3DError = false;
        Design3DGeometry = null;
        Design3DSummary = null;
        Design3DMessage = null;
        Design3DHint = null;
        try
        {
            // CancellationToken.None is passed, so the read always runs to completion, even if the
            // page is left.
            var read = await Design3DCatalog(CancellationToken.None);

            // DeviceType is non-blank when the load is reached through EnsureDesign3DLoaded, which
            // checks HasDesign3DTab.
            var deviceType = Device.DeviceType!;
            // Matching and mesh parsing run on the thread pool. ShowDesign3D runs after the await
            // on the caller's context.
            var (match, geometry, matched) = await Task.Run(
                new DeviceMeshResolver { read = read, deviceType = deviceType }.ResolveDeviceMesh);
            ShowDesign3D(match, geometry, matched);
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error(Design3DLogTag,
                $"The 3D design of device {Device.Id} (type {Device.DeviceType}) could not be loaded", ex);
            IsDesign3DError = true;
            Design3DMessage = Localizer.Instance.Format("DeviceDetail_3D_LoadFailed", ex.Message);
        }
        finally
        {
            // The loading flag is cleared in every outcome. HasDesign3DMessage is false while it
            // is set, so an error message stays hidden until this line runs.
            IsDesign3DLoading = false;
        }
    }
}
