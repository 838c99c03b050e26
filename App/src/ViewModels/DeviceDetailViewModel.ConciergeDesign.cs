/*
 * Builds the text and commands behind a device's concierge and design sections: a summary of where
 * a layout is assigned, page authoring through a publish/delete confirm band, content-pack
 * application, and the shared logo-and-scheme picker, plus connectivity, status and screen-kind
 * properties. Request commands arm shared state (PendingPage, IsPendingPageDelete,
 * ContentPackConfirmText), and the matching confirm command reads it back, calls ApiService, then
 * clears it and refreshes only on success. Design lookups try the concierge, signage and
 * visitation families in turn until one answers. Applies and resets go to all three families at
 * once and collect the names of those that failed. A successful save moves the current logo and
 * seed into the baseline fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using App.Helpers;
using App.Models;
using App.Services;
using App.Localization;
using App.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Detail screen for a single device.
/// </summary>
public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost,
    IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    // ---- Layout assignment summary ----------------------------------------

    /// <summary>Describes where a layout is assigned (device, zones, stores), or null
    /// when it has no assignment worth showing.</summary>
    internal string? BuildAssignmentSummary(ConciergeLayout layout)
    {
        // Each applicable part is collected separately and joined with " · ". For example, one
        // zone id and two store ids give "Zones: Lobby · Stores: North, South".
        var parts = new List<string>();
        // A device part is only added when the layout names a device and is not active on this
        // one.
        if (!string.IsNullOrEmpty(layout.DeviceId) && !layout.IsActiveOnThisDevice)
        {
            // Looks the device up in _allDevices ignoring case, and falls back to the shortened id
            // when no device matches.
            var deviceName = _allDevices
                .FirstOrDefault(d => string.Equals(d.Id, layout.DeviceId, StringComparison.OrdinalIgnoreCase))
                ?.DeviceName;
            parts.Add("Device: " + (deviceName ?? ShortId(layout.DeviceId)));
        }
        // The property pattern matches only a non-null list with at least one id, so null and
        // empty lists both add nothing.
        if (layout.ZoneIds is { Count: > 0 } zoneIds)
            parts.Add("Zones: " + string.Join(", ", zoneIds.Select(ZoneDisplayName)));
        if (layout.StoreIds is { Count: > 0 } storeIds)
            parts.Add("Stores: " + string.Join(", ", storeIds.Select(StoreDisplayName)));
        // Null rather than an empty string when no part applied.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Flattens the zones of every store in _zonesByStore and takes the first id match, ignoring
    /// case, else the shortened id.
    /// </summary>
    private string ZoneDisplayName(string zoneId) =>
        _zonesByStore.Values
            .SelectMany(zones => zones)
            .FirstOrDefault(z => string.Equals(z.Id, zoneId, StringComparison.OrdinalIgnoreCase))
            ?.Name ?? ShortId(zoneId);

    /// <summary>
    /// Same lookup against _allStores, falling back to the shortened id.
    /// </summary>
    private string StoreDisplayName(string storeId) =>
        _allStores
            .FirstOrDefault(s => string.Equals(s.Id, storeId, StringComparison.OrdinalIgnoreCase))
            ?.Name ?? ShortId(storeId);

    /// <summary>
    /// Ids longer than 8 characters keep their first 8 plus an ellipsis, e.g. a 36-character GUID
    /// "3f2a9c1e-…" becomes "3f2a9c1e…". Ids of 8 characters or fewer are returned unchanged.
    /// </summary>
    private static string ShortId(string id) =>
        id.Length > 8 ? id.Substring(0, 8) + "…" : id;

    // ---- Concierge page authoring (IConciergeContentHost) -------------------------

    /// <summary>Toggles the page-type picker.</summary>
    [RelayCommand]
    private void NewPage() { SelectedPageTemplate = null; IsPickingPageType = !IsPickingPageType; }

    /// <summary>The picker's Pick button — creates a page of the picked type.</summary>
    [RelayCommand]
    private void CreateSelectedPage()
    {
        var t = SelectedPageTemplate;
        // With no template picked the picker stays open and nothing happens.
        if (t == null) return;
        CreatePage(t.Type);
        // Cleared after navigating, so the picker starts with no selection the next time it opens.
        SelectedPageTemplate = null;
    }

    [RelayCommand]
    private void CreatePage(string? pageType)
    {
        // Blank or whitespace page types are ignored, so the picker stays as it was.
        if (string.IsNullOrWhiteSpace(pageType)) return;
        // Closes the picker before navigating to an editor for a new page of this type, hosted by
        // this view model.
        IsPickingPageType = false;
        NavigationService.Instance.NavigateTo(new PageEditorViewModel(this, pageType));
    }

    [RelayCommand]
    private async Task EditPageAsync(ConciergePage? page)
    {
        if (page == null) return;
        // The editor gets the existing page. It is navigated to first, and its LoadAsync is
        // awaited afterwards.
        var editor = new PageEditorViewModel(this, page.Type, page);
        NavigationService.Instance.NavigateTo(editor);
        await editor.LoadAsync();
    }

    /// <summary>Arms the publish confirm band.</summary>
    [RelayCommand]
    private void RequestPublishPage(ConciergePage? page)
    {
        if (page == null) return;
        // PendingPage and IsPendingPageDelete are what ConfirmPageActionAsync reads. Setting the
        // flag false here overrides a delete that was armed earlier.
        PendingPage = page;
        IsPendingPageDelete = false;
        PageConfirmText = $"Publish \"{page.DisplayTitle}\"? The working draft becomes the version every kiosk serves.";
    }

    /// <summary>Arms the delete confirm band.</summary>
    [RelayCommand]
    private void RequestDeletePage(ConciergePage? page)
    {
        if (page == null) return;
        // Same arming as publish, but with the delete flag set, so the confirm step calls the
        // delete endpoint.
        PendingPage = page;
        IsPendingPageDelete = true;
        PageConfirmText = $"Delete \"{page.DisplayTitle}\"? Pages still referenced by a published layout tile are refused by the server.";
    }

    [RelayCommand]
    private void CancelPageAction()
    {
        // Disarms the band. ConfirmPageActionAsync also calls this after a successful action and
        // when the armed page has no id.
        PendingPage = null;
        PageConfirmText = null;
    }

    [RelayCommand]
    private async Task ConfirmPageActionAsync()
    {
        var pageId = PendingPage?.Id;
        // A page without an id cannot be sent, so the band is just disarmed.
        if (string.IsNullOrEmpty(pageId)) { CancelPageAction(); return; }
        // Captured before any await, so the error wording matches the action that actually ran.
        var deleting = IsPendingPageDelete;
        // Set for the whole call and cleared in the finally block, whether the call succeeds or
        // throws.
        IsPageActionRunning = true;
        ConciergeErrorMessage = null;
        try
        {
            if (deleting)
                await ApiService.Instance.DeleteConciergePageAsync(pageId, Device?.OrganizationId);
            else
                await ApiService.Instance.PublishConciergePageAsync(pageId, Device?.OrganizationId);
            // Disarmed before the refresh. If RefreshContentAsync throws, the error message shows
            // but the band is already gone.
            CancelPageAction();
            await RefreshContentAsync();
        }
        catch (Exception ex)
        {
            // On failure the band stays armed with the same page, so confirming again retries the
            // same action.
            ConciergeErrorMessage = CreateFormHelpers.ToUserMessage(ex, deleting ? "delete the page" : "publish the page");
        }
        finally
        {
            IsPageActionRunning = false;
        }
    }

    /// <summary>
    /// Applies the picked Design template to the concierge family — the one family
    /// that belongs to an organization rather than to a device, so its apply takes no
    /// device id.
    /// </summary>
    private async Task SaveUiTemplateAsync()
    {
        var template = SelectedUiTemplate;
        // With no template picked nothing is sent. Any exception from the apply or the reload
        // propagates to the caller.
        if (template is null)
            return;
        // Applies by template id and organization id, then reloads the template list.
        await ApiService.Instance.ApplyConciergeUiTemplateAsync(template.Id, Device?.OrganizationId);
        await LoadUiTemplatesAsync();
    }

    // ---- Content pack ----
    /// <summary>Arms the content-pack confirm band — a pack replaces the tenant's
    /// authored layouts and pages.</summary>
    [RelayCommand]
    private void RequestApplyContentPack()
    {
        var pack = SelectedContentTemplate;
        // With no pack selected the band is not armed.
        if (pack is null) return;
        // The reset sentinel gets the delete-everything wording. Any other pack gets the replace
        // wording with its name.
        ContentPackConfirmText = pack.Id == ResetSentinelId
            ? "Delete every authored layout and page? The tenant's kiosks drop to the default and this cannot be undone."
            : $"Apply \"{pack.Name}\"? It replaces the tenant's authored layouts and pages, and this cannot be undone.";
    }

    [RelayCommand]
    private void CancelApplyContentPack() => ContentPackConfirmText = null;

    [RelayCommand]
    private async Task ConfirmApplyContentPackAsync()
    {
        // Re-reads the selection at confirm time. If it was cleared since arming, the band is
        // simply disarmed.
        var pack = SelectedContentTemplate;
        if (pack is null) { CancelApplyContentPack(); return; }

        IsContentPackApplying = true;
        ConciergeErrorMessage = null;
        try
        {
            // Sends the organization and the device id. On success the selection and prompt are
            // cleared before refreshing. On failure both remain, so the user can retry.
            await ApiService.Instance.ApplyConciergeContentTemplateAsync(
                pack.Id, Device?.OrganizationId, Device?.Id);
            SelectedContentTemplate = null;
            ContentPackConfirmText = null;
            await RefreshContentAsync();
        }
        catch (Exception ex)
        {
            ConciergeErrorMessage = CreateFormHelpers.ToUserMessage(ex, "apply the starter pack");
        }
        finally
        {
            IsContentPackApplying = false;
        }
    }

    // ---- The one logo catalog + the one scheme, as shown on screen -----
    //
    // The three design families (signage, concierge, visitation) are treated as
    // ONE choice: applies and resets go out to all three, and every family that
    // failed is reported back.

    /// <summary>Returns the first non-empty logo catalog among the concierge,
    /// signage and visitation families; failed lookups are skipped.</summary>
    private async Task<List<DesignLogo>> GetDesignLogosApiAsync()
    {
        var org = Device?.OrganizationId;
        // Tried one after another, concierge first. An exception or an empty list moves on to the
        // next family. If all three fail the result is an empty list, which LoadDesignAsync logs.
        Func<Task<List<DesignLogo>>>[] sources =
        [
            () => ApiService.Instance.GetConciergeLogosAsync(org),
            () => ApiService.Instance.GetSignageLogosAsync(org),
            () => ApiService.Instance.GetVisitationLogosAsync(org),
        ];
        foreach (var source in sources)
        {
            try
            {
                var logos = await source();
                if (logos.Count > 0)
                    return logos;
            }
            catch { }
        }
        return new List<DesignLogo>();
    }

    /// <summary>Returns the first family's applied design that carries a logo or a
    /// seed, else the first design any family returned.</summary>
    private async Task<AppliedDesignResponse?> GetAppliedDesignApiAsync()
    {
        Func<Task<AppliedDesignResponse>>[] sources =
        [
            () => ApiService.Instance.GetConciergeDesignAsync(Device?.Id),
            () => ApiService.Instance.GetSignageDesignAsync(Device?.Id),
            () => ApiService.Instance.GetVisitationDesignAsync(Device?.Id),
        ];
        // Holds the first non-null design as a fallback. For example, concierge returns a design
        // with neither logo nor seed, signage throws, and visitation has a seed: visitation is
        // returned. Without that seed, concierge's design would be returned.
        AppliedDesignResponse? first = null;
        foreach (var source in sources)
        {
            try
            {
                var design = await source();
                if (design == null)
                    continue;
                first ??= design;
                if (!string.IsNullOrEmpty(design.LogoId) || !string.IsNullOrEmpty(design.SeedColor))
                    return design;
            }
            catch { }
        }
        return first;
    }

    /// <summary>
    /// Sends the same logo and seed to all three families at once and returns the names of those
    /// that failed.
    /// </summary>
    private async Task<List<string>> ApplyDesignApiAsync(string? logoId, string? seed) =>
        await FanOutAsync(
            ("signage", () => ApiService.Instance.ApplySignageDesignAsync(logoId, seed, Device?.Id)),
            ("concierge", () => ApiService.Instance.ApplyConciergeDesignAsync(logoId, seed, Device?.Id)),
            ("visitation", () => ApiService.Instance.ApplyVisitationDesignAsync(logoId, seed, Device?.Id)));

    /// <summary>
    /// Resets all three families at once and returns the names of those that failed.
    /// </summary>
    private async Task<List<string>> ResetDesignApiAsync() =>
        await FanOutAsync(
            ("signage", () => ApiService.Instance.ResetSignageDesignAsync(Device?.Id)),
            ("concierge", () => ApiService.Instance.ResetConciergeDesignAsync(Device?.Id)),
            ("visitation", () => ApiService.Instance.ResetVisitationDesignAsync(Device?.Id)));

    /// <summary>Runs one call per design family together. Returns the families
    /// that failed.</summary>
    private static async Task<List<string>> FanOutAsync(params (string Family, Func<Task> Call)[] calls)
    {
        var failures = new List<string>();
        // Each call catches its own exception and turns it into Ok: false, so WhenAll does not
        // fault and every family's call runs to its end. ToList starts every task before the wait.
        // For example, if only concierge throws, the result is ["concierge"].
        var results = await Task.WhenAll(calls.Select(async c =>
        {
            try
            {
                await c.Call();
                return (c.Family, Ok: true);
            }
            catch
            {
                return (c.Family, Ok: false);
            }
        }).ToList());
        // Results come back in the order the calls were passed, so the failure names keep the
        // order signage, concierge, visitation.
        foreach (var result in results)
        {
            if (!result.Ok)
                failures.Add(result.Family);
        }
        return failures;
    }

    /// <summary>Previews a seed through the concierge family, falling back to
    /// signage and then visitation.</summary>
    private async Task<DesignPreviewResponse> PreviewDesignApiAsync(string seed)
    {
        var org = Device?.OrganizationId;
        // Concierge and signage failures are swallowed. A visitation failure is not caught here
        // and reaches the caller; PreviewSchemeAsync catches it.
        try { return await ApiService.Instance.PreviewConciergeDesignAsync(seed, org); }
        catch { }
        try { return await ApiService.Instance.PreviewSignageDesignAsync(seed, org); }
        catch { }
        return await ApiService.Instance.PreviewVisitationDesignAsync(seed, org);
    }

    /// <summary>Loads BOTH halves of the appearance picker and hands them to the
    /// controls in ONE UI-thread post.</summary>
    public async Task LoadDesignAsync()
    {
        // Both halves are fetched before the UI is touched. An empty catalog is logged but still
        // handed to the controls.
        var logos = await GetDesignLogosApiAsync();
        if (logos.Count == 0)
            AppLog.Instance.Error("Devices",
                $"Logo catalog lookup failed on all families for device {Device?.Id} " +
                "(picker left empty)");

        var applied = await GetAppliedDesignApiAsync();

        // Runs directly when already on the UI thread. Otherwise it is marshalled there, so the
        // logos and the applied design arrive in one step.
        if (Dispatcher.UIThread.CheckAccess())
            ApplyDesignToControls(logos, applied);
        else
            await Dispatcher.UIThread.InvokeAsync(() => ApplyDesignToControls(logos, applied));
    }

    /// <summary>Renders the picked logo for the preview — in the preview's accent
    /// color, else the typed seed, else a neutral grey.</summary>
    private void UpdateSelectedLogoPreview()
    {
        var raw = SelectedLogo?.RawSvg;
        // A logo with no SVG clears the preview.
        if (string.IsNullOrEmpty(raw)) { SelectedLogoPreview = null; return; }
        // Color order: the preview's "--accent" swatch, then the trimmed seed if it matches
        // _hexSeed, else grey. A missing '#' is added, e.g. "1E88E5" becomes "#1E88E5".
        var previewColor = DesignPreviewSwatches.FirstOrDefault(s => s.Name == "--accent")?.Hex
                           ?? (SeedColor is { } s1 && _hexSeed.IsMatch(s1.Trim()) ? s1.Trim()
                           : null);
        var seedHex = previewColor ?? "#8A8A8A";
        if (!seedHex.StartsWith('#')) seedHex = "#" + seedHex;
        try
        {
            // Monochrome glyphs paint fill="currentColor"; substitute the scheme color.
            var colored = raw.Replace("currentColor", seedHex);
            // Any SVG load failure clears the preview instead of leaving the previous image.
            SelectedLogoPreview = new SvgImage { Source = SvgSource.LoadFromSvg(colored) };
        }
        catch { SelectedLogoPreview = null; }
    }

    /// <summary>Previews the scheme a typed seed would give, without saving it.
    /// Failures leave the preview as it is.</summary>
    private async Task PreviewSchemeAsync(string seed)
    {
        try
        {
        // The preview is fetched first, and only the assignment is marshalled to the UI thread.
        // Any failure, including the final visitation call, leaves DesignPreviewResponse as it
        // was.
        var preview = await PreviewDesignApiAsync(seed);
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            DesignPreviewResponse = preview;
        else
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => DesignPreviewResponse = preview);
        }
        catch { }
    }

    private async Task SaveDesignAsync()
    {
        // The baseline id falls back to DefaultLogoId, while the id sent to the server is null for
        // the default logo or no pick. A blank seed is sent as null.
        var selectedLogoId = SelectedLogo?.Id ?? DefaultLogoId;
        var logo   = SelectedLogo?.Id == DefaultLogoId ? null : SelectedLogo?.Id;
        var seed   = string.IsNullOrWhiteSpace(SeedColor) ? null : SeedColor.Trim();

        List<string> failures;
        // There are three paths. For example, the default logo re-picked with seed "#336699" and
        // DesignLogoDirty set resets all families, then applies (null, "#336699"), and the apply
        // is skipped if any reset failed. Without the dirty flag it goes straight to the apply.
        if (logo == null && seed == null)
            failures = await ResetDesignApiAsync();                       // nothing picked: full reset
        else if (logo == null && DesignLogoDirty)
        {
            failures = await ResetDesignApiAsync();                       // logo back to default
            if (failures.Count == 0)
                failures = await ApplyDesignApiAsync(null, seed);         // then re-apply the scheme
        }
        else
            failures = await ApplyDesignApiAsync(logo, seed);             // logo (and/or scheme) set/switch
        // Any failed family throws with the family names listed, and the baselines are left
        // unchanged.
        if (failures.Count > 0)
            throw new InvalidOperationException($"failed for {string.Join(", ", failures)}");

        // The current picks are now the baseline the page compares against next.
        _baselineLogoId = selectedLogoId;
        _baselineSeedColor = seed;
    }

    // ---- Identity and connectivity ------------------------------------------

    public RouteInfo Route { get; }

    public DeviceRecord Device { get; }

    public string StoreName { get; }

    public string ZoneName { get; }

    /// <summary>
    /// True only while neither connected nor mid-connection.
    /// </summary>
    public bool CanConnect => !IsConnected && !IsConnecting;

    public bool HasConnectionString => !string.IsNullOrWhiteSpace(ConnectionString);

    /// <summary>The connection string with its shared access key hidden.</summary>
    public string MaskedConnectionString =>
        string.IsNullOrWhiteSpace(ConnectionString)
            ? ""
            : Regex.Replace(ConnectionString, "SharedAccessKey=[^;]*", "SharedAccessKey=••••••••");

    private void ApplyConnectivity(DeviceRecord record)
    {
        // Copies the connectivity fields from the given record onto this view model's properties.
        IsConnected = record.Connected;
        ConnectivityStatus = record.ConnectivityStatus;
        IoTIdentity = record.IoTDeviceId;
        ConnectionString = record.IoTPrimaryConnectionString;
    }

    [RelayCommand]
    private async Task CopyConnectionString()
    {
        // A blank connection string is a no-op. The status text is a localized message chosen by
        // whether the clipboard write succeeded.
        if (string.IsNullOrWhiteSpace(ConnectionString)) return;
        var copied = await ClipboardShareHelper.CopyToClipboardAsync(ConnectionString);
        ConnectionStringStatus = Localizer.Instance[copied
            ? "DeviceDetail_ConnectionString_Copied"
            : "DeviceDetail_Clipboard_Unavailable"];
    }

    // ---- Status --------------------------------------------------------------

    public bool IsKioskDevice => Device.IsKioskDevice;

    public bool IsNotKioskDevice => !IsKioskDevice;

    /// <summary>Explains the kiosk's current status, or null for other devices.</summary>
    public string? KioskStatusHint
    {
        get
        {
            // Checked in order: maintenance, online, a reported status other than Auto, then Auto
            // that has never reported. For example, a raw status of "Offline" gives the
            // not-running hint, while " auto " (trimmed, any case) gives the not-reported-yet
            // hint.
            if (!IsKioskDevice) return null;
            if (IsCurrentlyMaintenance)
                return "Pinned to Maintenance. The device will not change this — entering or leaving kiosk mode leaves it flagged until you switch it back to Auto.";
            if (IsCurrentlyOnline)
                return "Auto: this device reported that kiosk mode is running.";
            if (!string.Equals(CurrentStatusRaw?.Trim(), "Auto", StringComparison.OrdinalIgnoreCase))
                return "Auto: the device last reported that kiosk mode is not running.";
            return "Auto: offline until the device reports that kiosk mode is running. It has not reported yet.";
        }
    }

    public string DeviceName => Device.DeviceName;

    public string DeviceType => Device.DeviceType;

    public string DisplayDeviceType => Device.DisplayDeviceType;

    public string Product => Device.Product;

    public string Vendor => Device.Vendor;

    public string Category => Device.Category;

    public string ProductLine => Device.ProductLine;

    public string Model => Device.Model;

    public string Initials => Device.Initials;

    public string DisplayStatus => CurrentDisplayStatus;

    public bool IsDeviceOnline => IsCurrentlyOnline;

    public bool IsDeviceOffline => IsCurrentlyOffline;

    public bool IsDeviceError => IsCurrentlyError;

    public bool IsDeviceMaintenance => IsCurrentlyMaintenance;

    public bool IsDeviceNotConnected => IsCurrentlyNotConnected;

    public string IpAddress => Device.IpAddress;

    public string FirmwareVersion => Device.FirmwareVersion;

    // ---- Links and screen kind -------------------------------------------------

    public bool HasLinks => Device.HasLinks;

    public List<DeviceLinkRecord> DeviceLinks => Device.DeviceLinks;

    /// <summary>
    /// True when "visitation" or "visitor terminal" appears in the type, category or product,
    /// ignoring case. Null fields count as no match.
    /// </summary>
    public bool IsVisitationTerminal =>
        KindStringMatches(Device, "visitation") || KindStringMatches(Device, "visitor terminal");

    private static bool KindStringMatches(DeviceRecord device, string token) =>
        (device.DeviceType?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false)
        || (device.Category?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false)
        || (device.Product?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>Looks the device up in the signage screen registry and marks it as
    /// an interactive kiosk or a signage screen.</summary>
    private async Task RefineScreenKindAsync()
    {
        // Devices without an id skip the lookup. A device not found in the registry leaves the
        // kiosk and signage flags as they were.
        if (string.IsNullOrWhiteSpace(Device.Id)) return;
        try
        {
            var screens = await ApiService.Instance.GetSignageScreensAsync();
            var screen = screens.FirstOrDefault(s =>
                string.Equals(s.DeviceId, Device.Id, StringComparison.OrdinalIgnoreCase));
            if (screen == null) return;
            RegisteredScreen = screen;
            // The two flags are always set opposite to each other: interactive screens are kiosks,
            // all others are signage.
            IsConciergeKiosk = screen.Interactive;
            IsSignageScreen = !screen.Interactive;
        }
        catch (Exception ex)
        {
            // A failed lookup records its message and logs it, leaving the screen flags unchanged.
            ScreenRegistryError = ex.Message;
            AppLog.Instance.Error("Devices", "Screen registry lookup failed for device " + Device.Id, ex);
        }
    }
}
