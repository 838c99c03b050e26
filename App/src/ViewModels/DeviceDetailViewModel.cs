using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.Messaging;

namespace App.ViewModels;

public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// True when this tenant HAS layouts but none of them resolves to this screen —
    /// the silent "why is it blank?" state.
    /// </summary>
    public bool NoLayoutRunsHere => ConciergeLayouts.Count > 0 && ServedLayout is null;

    /// <summary>
    /// Whether the selected layout's own editor actions — Content / Run here /
    /// publish-delete / assign — have a <see cref="SelectedLayout"/> to act on.
    /// </summary>
    public bool HasSelectedLayout => SelectedLayout is not null;

    /// <summary>
    /// False when nothing is selected, when the layout already runs or is already designated for
    /// this device, or when it is a draft.
    /// </summary>
    public bool CanRunSelectedLayout
    {
        get
        {
            var layout = SelectedLayout;
            return layout is not null && !layout.IsRunningHere && !layout.IsActiveOnThisDevice && IsServable(layout);
        }
    }

    /// <summary>
    /// Shows the caution banner: the SelectedLayout shown above the editor is a DRAFT
    /// with nothing servable. Run here stays off for a draft.
    /// </summary>
    public bool SelectedLayoutIsDraft
    {
        get
        {
            var layout = SelectedLayout;
            return layout is not null && !IsServable(layout);
        }
    }

    /// <summary>
    /// True when some layout is served on this screen and the selected layout is not
    /// the one running here.
    /// </summary>
    public bool ShowsServedLayoutNote
    {
        get
        {
            var selected = SelectedLayout;
            return ServedLayout is not null && !(selected is not null && selected.IsRunningHere);
        }
    }

    /// <summary>
    /// Compares by id only, because a patched or `with`-copied row differs from its original in
    /// other fields.
    /// </summary>
    private static bool SameLayout(ConciergeLayout a, ConciergeLayout? b)
        => b is not null && string.Equals(a.Id, b.Id, StringComparison.Ordinal);

    /// <summary>
    /// Consumed and cleared by the next ApplyLoadedContent, whether or not that layout is still
    /// present.
    /// </summary>
    void IConciergeContentHost.SelectLayoutAfterRefresh(string? layoutId) => _selectLayoutAfterRefresh = layoutId;

    /// <summary>
    /// Decides WHICH layout the editor dropdown then points at, since a refresh
    /// rebuilds the dropdown's items and with them its selection.
    /// </summary>
    /// <param name="layouts">The freshly loaded, resolution-annotated roster.</param>
    /// <param name="preferId">The deliberate choice for this pass, ahead of the
    /// reload. null = no deliberate pick pending, and selection falls straight
    /// through to the next two rules.</param>
    /// <param name="previousId">The id known selected just before the refresh, or null
    /// when nothing was selected. An unrelated refresh must not switch the editor onto
    /// a different layout out from under the user, so the previous selection wins
    /// whenever the layout still exists.</param>
    /// <returns>The layout the editor form should sync from, or the one running here,
    /// or null for none. Chooses from the already-loaded rows rather than resolving
    /// anything itself.</returns>
    internal static ConciergeLayout? ChooseLayoutSelection(
        IReadOnlyList<ConciergeLayout> layouts, string? preferId, string? previousId)
    {
        ConciergeLayout? ById(string? id) => id is null
            ? null
            : layouts.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.Ordinal));

        // Precedence is the deliberate pick, then the previous selection, then the row running
        // here. An id that no longer exists falls through to the next rule; if all three miss, the
        // result is null.
        return ById(preferId)
            ?? ById(previousId)
            ?? layouts.FirstOrDefault(l => l.IsRunningHere);
    }

    /// <summary>
    /// A layout is servable when it is published or still carries a published snapshot.
    /// </summary>
    internal static bool IsServable(ConciergeLayout layout)
        => layout.IsPublished || layout.PublishedSnapshot is { ValueKind: JsonValueKind.Object };

    /// <summary>
    /// The client half of the layout resolution chain: among servable layouts, a
    /// direct designation of this device first, then a layout assigned to this
    /// screen's zone, then one assigned to its store. Within a tier ties break by
    /// smallest id. null when nothing resolves to this screen.
    /// </summary>
    internal static ConciergeLayout? ResolveServedLayout(
        IEnumerable<ConciergeLayout> layouts, string? deviceId, string? screenZoneId, string? screenStoreId)
    {
        // Without a device id nothing resolves, not even through zone or store.
        if (string.IsNullOrEmpty(deviceId)) return null;
        // Drafts drop out before any tier, so an unpublished layout never wins even by direct
        // designation.
        var servable = layouts.Where(IsServable).ToList();

        // 1) Direct designation by device.
        var direct = servable.FirstOrDefault(l => string.Equals(l.DeviceId, deviceId, StringComparison.Ordinal));
        // The device tier takes the first servable match in roster order; only the zone and store
        // tiers sort by id.
        if (direct is not null) return direct;

        (string? Scope, Func<ConciergeLayout, List<string>?> IdsOf)[] tiers =
        [
            (screenZoneId, l => l.ZoneIds),
            (screenStoreId, l => l.StoreIds),
        ];
        // Zone is checked before store. A screen with no zone id skips straight to the store tier.
        foreach (var (scope, idsOf) in tiers)
        {
            if (string.IsNullOrEmpty(scope)) continue;
            // Within one tier the lowest id wins by ordinal order, with a null id sorting as "".
            // For example, "a9" and "b2" both listing the zone gives "a9". Zone and store ids
            // match case-sensitively here.
            var match = servable
                .Where(l => idsOf(l)?.Contains(scope, StringComparer.Ordinal) == true)
                .OrderBy(l => l.Id ?? "", StringComparer.Ordinal)
                .FirstOrDefault();
            if (match is not null) return match;
        }
        return null;
    }

    /// <summary>
    /// Only rows whose running flag flips are replaced, and each replacement is a `with` copy. So
    /// the winner and the selection must be re-pointed at the new instances, or they keep referring
    /// to rows no longer in the list. If this is called off the UI thread, the work is posted and
    /// runs later, after the caller has moved on.
    /// </summary>
    private void RecomputeServedLayout()
    {
        // With no rows and nothing served there is nothing to recompute.
        if (ConciergeLayouts.Count == 0 && ServedLayout is null) return;

        // ConciergeLayouts is bound to the UI, so it must only be mutated on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RecomputeServedLayout);
            return;
        }

        var winner = ResolveServedLayout(ConciergeLayouts, Device?.Id, RegisteredScreen?.ZoneId, RegisteredScreen?.StoreId);

        // Changed rows are replaced IN PLACE (records copied `with {}`), so the collection
        // raises CollectionChanged and the dropdown re-resolves its SelectedItem against
        // the new instances.
        var pickedId = SelectedLayout?.Id;
        var dropdownAffected = false;
        for (var i = 0; i < ConciergeLayouts.Count; i++)
        {
            var it = ConciergeLayouts[i];
            // Reference comparison works because the winner was resolved from these same
            // collection instances, before any were replaced in this pass.
            var served = ReferenceEquals(it, winner);
            if (it.IsRunningHere == served) continue;
            var updated = it with { IsRunningHere = served };
            // Track the winner as the instance now in the collection, so ServedLayout
            // never points at a row that was just replaced.
            if (served) winner = updated;
            // The dropdown's SelectedItem is the old instance; if that row is replaced, the
            // selection has to be looked up again by id afterwards.
            dropdownAffected |= string.Equals(it.Id, pickedId, StringComparison.Ordinal);
            ConciergeLayouts[i] = updated;
        }
        if (dropdownAffected)
            SelectedLayout = ConciergeLayouts.FirstOrDefault(l => string.Equals(l.Id, pickedId, StringComparison.Ordinal));

        // Assigned after the loop so it holds the instance now in the collection, or null when
        // nothing resolves.
        ServedLayout = winner;
    }

    /// <summary>A content pack is picked and no application is in flight.</summary>
    public bool CanApplyContentPack => SelectedContentTemplate is not null && !IsContentPackApplying;

    /// <summary>Dirty vs the server-read baseline — the unsaved dot.</summary>
    public bool UiTemplateDirty =>
        SelectedUiTemplate is not null
        && !string.Equals(SelectedUiTemplate.Id, _baselineUiTemplateId, StringComparison.Ordinal);

    /// <summary>
    /// A null logo on either side counts as the default logo, so null and the default id are not
    /// reported as a change.
    /// </summary>
    private bool DesignLogoDirty => !string.Equals(SelectedLogo?.Id ?? DefaultLogoId, _baselineLogoId ?? DefaultLogoId, StringComparison.Ordinal);
    private bool DesignSeedDirty => !string.Equals(NormalizeSeed(SeedColor), NormalizeSeed(_baselineSeedColor), StringComparison.OrdinalIgnoreCase);
    public bool DesignDirty => DesignLogoDirty || DesignSeedDirty;

    /// <summary>
    /// For example, " FF00AA " becomes "#ff00aa". Blank or null input gives "", so a blank seed
    /// equals a blank baseline.
    /// </summary>
    private static string NormalizeSeed(string? seed)
    {
        if (string.IsNullOrWhiteSpace(seed)) return "";
        var value = seed.Trim();
        return (value.StartsWith('#') ? value : "#" + value).ToLowerInvariant();
    }

    /// <summary>
    /// Publish is the default meaning of the strip whenever neither delete nor run is staged.
    /// </summary>
    public bool IsPendingLayoutPublish => !IsPendingLayoutDelete && !IsPendingLayoutRun;

    public bool HasNoLayouts => !IsConciergeLoading && ConciergeLayouts.Count == 0;
    public bool HasNoPages => !IsConciergeLoading && Pages.Count == 0;

    Task IConciergeContentHost.RefreshAsync() => RefreshContentAsync();

    string? IConciergeContentHost.TenantId => Device?.OrganizationId;

    string? IConciergeContentHost.DeviceStoreId => _baselineStoreId;

    string? IConciergeContentHost.DeviceZoneId => _baselineZoneId;

    /// <summary>The zones of this device's store, cached per store after the first load.</summary>
    async Task<List<ZoneInfo>> IConciergeContentHost.GetDeviceStoreZonesAsync()
    {
        // Keyed by the store id from the server-read baseline. A device with no store gets an
        // empty list, and that result is not cached.
        var storeId = _baselineStoreId;
        if (string.IsNullOrEmpty(storeId)) return new List<ZoneInfo>();
        if (_zonesByStore.TryGetValue(storeId, out var cached)) return cached;

        // Two overlapping first loads may both fetch; the later result overwrites the cache entry.
        var zones = await ApiService.Instance.GetZonesAsync(storeId);
        _zonesByStore[storeId] = zones;
        return zones;
    }

    /// <summary>Reload the template catalogs, then the device's content model.</summary>
    public async Task RefreshConciergeAsync()
    {
        // Sequential: the catalogs finish loading before the content model reloads.
        await LoadCatalogsAsync();
        await RefreshContentAsync();
    }

    /// <summary>Load the device's full content model — the tenant's layouts plus the
    /// pages that resolve to this device. Both calls are tenant-scoped: organizationId
    /// passes explicitly and a failure is page-local.</summary>
    public async Task RefreshContentAsync()
    {
        IsConciergeLoading = true;
        ConciergeErrorMessage = null;
        try
        {
            // Layouts load first, then pages. If either call throws, nothing is applied and the
            // previous rows stay on screen.
            var layouts = await ApiService.Instance.GetConciergeLayoutsAsync(Device?.OrganizationId);
            var pages = await ApiService.Instance.GetConciergePagesAsync(Device?.OrganizationId, Device?.Id);

            // Playlist catalog for the attract-loop summary ("playlist <guid>" → its name).
            // Best-effort + separate: a failure here must NOT blank the loaded concierge
            // content — it just falls back to showing the raw id.
            try { _conciergePlaylists = await ApiService.Instance.GetSignagePlaylistsAsync(); }
            catch (Exception ex)
            {
                _conciergePlaylists = null;
                AppLog.Instance.Error("Devices", "Attract-loop playlist lookup failed for device " + Device!.Id + " (summary falls back to raw id)", ex);
            }

            // ApplyLoadedContent rewrites bound collections, so it always runs on the UI thread.
            if (Dispatcher.UIThread.CheckAccess()) ApplyLoadedContent(layouts, pages);
            else await Dispatcher.UIThread.InvokeAsync(() => ApplyLoadedContent(layouts, pages));
        }
        catch (Exception ex)
        {
            ConciergeErrorMessage = "Failed to load concierge content: " + ex.Message;
            AppLog.Instance.Error("Devices", "Load concierge content failed for device " + Device!.Id, ex);
        }
        finally { IsConciergeLoading = false; }
    }

    internal void ApplyLoadedContent(
        IReadOnlyList<ConciergeLayout> layouts,
        IReadOnlyList<ConciergePage> pages)
    {
        foreach (var layout in layouts)
        {
            // Compares case-insensitively; with no device id every layout reads as not active
            // here.
            layout.IsActiveOnThisDevice = !string.IsNullOrEmpty(Device?.Id)
                && string.Equals(layout.DeviceId, Device?.Id, StringComparison.OrdinalIgnoreCase);
            layout.AssignmentSummary = BuildAssignmentSummary(layout);
        }

        // The served (actually rendering) row, decided by resolution alone — flagged on
        // its list ITEM, since the dropdown's items are these same instances.
        var served = ResolveServedLayout(layouts, Device?.Id, RegisteredScreen?.ZoneId, RegisteredScreen?.StoreId);
        // Flags are set on the loaded instances before they enter the collection, so no row has to
        // be replaced afterwards.
        foreach (var layout in layouts) layout.IsRunningHere = ReferenceEquals(layout, served);

        // A refresh that rebuilds the rows must REMEMBER WHICH LAYOUT WAS SELECTED, so an
        // unrelated refresh does not switch the editor onto another layout.
        var previousId = SelectedLayout?.Id;
        // Capture and clear the pending selection intent BEFORE the rebuild consults it, so
        // a throw mid-rebuild cannot leave a stale intent behind for a later refresh.
        var preferredLayoutId = _selectLayoutAfterRefresh;
        _selectLayoutAfterRefresh = null;

        ConciergeLayouts.Clear();
        foreach (var l in layouts) ConciergeLayouts.Add(l);
        Pages.Clear();
        foreach (var p in pages) Pages.Add(p);

        // Any staged confirm or assign holds an instance from the roster that was just cleared, so
        // each strip is closed.
        CancelLayoutAction();
        CancelPageAction();
        CancelAssignLayout();

        ServedLayout = served;
        SelectedLayout = ChooseLayoutSelection(layouts, preferredLayoutId, previousId);

        // Runs after the playlist catalog load above, so the attract-loop name can be looked up.
        UpdateConciergeScreenSummary();
        OnPropertyChanged(nameof(HasNoLayouts));
        OnPropertyChanged(nameof(HasNoPages));
        // These are computed properties with no generated notification, so they are raised by hand
        // after the collections change.
        OnPropertyChanged(nameof(NoLayoutRunsHere));
    }

    /// <summary>
    /// Populate the content-pack + kiosk-UI template pickers. Called on load AND on a
    /// re-entered Refresh (RefreshConciergeAsync) — so a template catalog failure
    /// re-attempts too instead of leaving the pickers empty. Best-effort per catalog:
    /// each failure here must NOT blank the other.
    /// </summary>
    public async Task LoadCatalogsAsync()
    {
        // Content templates FIRST: they back the content-pack picker; the kiosk UI
        // template catalog loads right after them.
        List<ConciergeContentTemplate> contentTemplates;
        try
        {
            contentTemplates = await ApiService.Instance.GetConciergeContentTemplatesAsync(Device?.OrganizationId);
        }
        catch (Exception ex)
        {
            // Pickers fall back to empty; the Screen content section's own error row
            // surfaces real problems when the user visits it.
            contentTemplates = new List<ConciergeContentTemplate>();
            AppLog.Instance.Error("Devices", "Content template lookup failed for device " + Device!.Id + " (picker left empty)", ex);
        }
        var contentLoader = new ContentTemplateLoader { Owner = this, contentTemplates = contentTemplates };
        if (Dispatcher.UIThread.CheckAccess()) contentLoader.RefreshContentTemplates();
        else await Dispatcher.UIThread.InvokeAsync(contentLoader.RefreshContentTemplates);

        // UI templates load only after content templates are applied, and the design loads last.
        await LoadUiTemplatesAsync();

        await LoadDesignAsync();
    }

    /// <summary>Kiosk UI templates only — LoadCatalogsAsync owns the content-pack
    /// templates and the load order.</summary>
    private async Task LoadUiTemplatesAsync()
    {
        List<ConciergeUiTemplate> uiTemplates;
        try
        {
            uiTemplates = await ApiService.Instance.GetConciergeUiTemplatesAsync(Device?.OrganizationId);
        }
        catch (Exception ex)
        {
            uiTemplates = new List<ConciergeUiTemplate>();
            AppLog.Instance.Error("Devices", "Kiosk UI template lookup failed for device " + Device!.Id + " (picker left empty)", ex);
        }
        var uiLoader = new UiTemplateLoader { Owner = this, uiTemplates = uiTemplates };
        if (Dispatcher.UIThread.CheckAccess()) uiLoader.RefreshUiTemplates();
        else await Dispatcher.UIThread.InvokeAsync(uiLoader.RefreshUiTemplates);
    }

    private void UpdateConciergeScreenSummary()
    {
        var screen = RegisteredScreen;
        if (screen is null)
        {
            ConciergeScreenSummary = null;
            return;
        }

        var presence = screen.Online ? "Online" : "Offline";
        string loop;
        if (string.IsNullOrWhiteSpace(screen.PlaylistId))
        {
            loop = "no attract-loop playlist assigned";
        }
        else
        {
            // Matches the playlist id case-insensitively. An unknown playlist, a blank name, or a
            // failed catalog load falls back to the raw id. For example: "Online · attract loop:
            // Lobby".
            var playlist = _conciergePlaylists?.FirstOrDefault(p => string.Equals(p.Id, screen.PlaylistId, StringComparison.OrdinalIgnoreCase));
            loop = "attract loop: " + (string.IsNullOrWhiteSpace(playlist?.Name) ? screen.PlaylistId : playlist!.Name);
        }

        // Presence only — the screen's reachability and its attract loop.
        ConciergeScreenSummary = $"{presence} · {loop}";
    }

    /// <summary>
    /// Primary action for the page's shared header bar: new concierge layout.
    /// </summary>
    [RelayCommand]
    private void NewLayout() =>
        NavigationService.Instance.NavigateTo(new LayoutEditorViewModel(this), string.Empty);

    /// <summary>
    /// Edit a layout in the dedicated layout editor.
    /// </summary>
    [RelayCommand]
    private void EditLayout(ConciergeLayout? layout)
    {
        if (layout is null) return;
        NavigationService.Instance.NavigateTo(new LayoutEditorViewModel(this, layout), string.Empty);
    }

    /// <summary>
    /// Stage a publish in the shared confirm strip — same two-step pattern as
    /// delete below. The confirm names the blast radius: every kiosk in the tenant.
    /// </summary>
    [RelayCommand]
    private void RequestPublishLayout(ConciergeLayout? layout)
    {
        if (layout is null) return;
        PendingLayout = layout;
        IsPendingLayoutDelete = false;
        IsPendingLayoutRun = false;
        // Only stages the action; nothing is sent until ConfirmLayoutActionAsync.
        LayoutConfirmText = $"Publish \"{layout.DisplayTitle}\"? Every kiosk in this tenant converges on it within one poll cycle.";
    }

    [RelayCommand]
    private void RequestDeleteLayout(ConciergeLayout? layout)
    {
        if (layout is null) return;
        PendingLayout = layout;
        IsPendingLayoutDelete = true;
        IsPendingLayoutRun = false;
        LayoutConfirmText = $"Delete \"{layout.DisplayTitle}\"? This cannot be undone.";
    }

    /// <summary>
    /// Run this layout on THIS screen: a device assignment (the highest
    /// precedence — beats zone and store layouts). A layout authored for a
    /// specific DIFFERENT device stops running there, so that case confirms
    /// first in the confirm strip. Only servable layouts can be run.
    /// </summary>
    [RelayCommand]
    private async Task RequestRunLayoutOnThisDeviceAsync(ConciergeLayout? layout)
    {
        var id = layout?.Id;
        // No id, a draft, or a layout already designated here means there is nothing to do.
        if (id is null or { Length: 0 } || !IsServable(layout!) || layout!.IsActiveOnThisDevice) return;

        // IsActiveOnThisDevice is false at this point, so a non-empty DeviceId names some other
        // device, and the change goes through confirmation.
        if (!string.IsNullOrEmpty(layout!.DeviceId))
        {
            // Authored for a specific (other) device — assigning here would
            // take it off THAT device. Ask first; cancel discards nothing.
            var screen = _allDevices.FirstOrDefault(d => string.Equals(d.Id, layout.DeviceId, StringComparison.OrdinalIgnoreCase));
            // Falls back to a short form of the id when that device is not in the device list.
            var screenName = screen?.DeviceName ?? ShortId(layout.DeviceId);
            PendingLayout = layout;
            IsPendingLayoutDelete = false;
            IsPendingLayoutRun = true;
            LayoutConfirmText = $"Run \"{layout.DisplayTitle}\" on this device? It stops running on "
                + $"{screenName}, which then shows nothing unless a layout reaches it through its zone or store.";
            return;
        }

        // Not targeted at any device, so nothing gets overridden: just go.
        await RunLayoutOnThisDeviceAsync(layout);
    }

    [RelayCommand]
    private void CancelLayoutAction()
    {
        PendingLayout = null;
        LayoutConfirmText = null;
        IsPendingLayoutRun = false;
    }

    [RelayCommand]
    private async Task ConfirmLayoutActionAsync()
    {
        var id = PendingLayout?.Id;
        // Without an id there is nothing to send, so the strip just closes.
        if (id is null or { Length: 0 }) { CancelLayoutAction(); return; }

        if (IsPendingLayoutRun)
        {
            // Captured before CancelLayoutAction clears PendingLayout. The run path sets its own
            // busy flag.
            var layout = PendingLayout!;
            CancelLayoutAction();
            await RunLayoutOnThisDeviceAsync(layout);
            return;
        }

        // Captured so the error message names the action that was actually sent.
        var deleting = IsPendingLayoutDelete;
        IsLayoutActionRunning = true;
        ConciergeErrorMessage = null;
        try
        {
            if (deleting) await ApiService.Instance.DeleteConciergeLayoutAsync(id, Device?.OrganizationId);
            else await ApiService.Instance.PublishConciergeLayoutAsync(id, Device?.OrganizationId);
            // The strip is cleared only after the call succeeds; on failure it stays for a retry.
            CancelLayoutAction();
            // The refresh reports its own load failures through ConciergeErrorMessage.
            await RefreshContentAsync();
        }
        catch (Exception ex)
        {
            ConciergeErrorMessage = CreateFormHelpers.ToUserMessage(ex, deleting ? "delete the layout" : "publish the layout");
        }
        finally { IsLayoutActionRunning = false; }
    }

    /// <summary>
    /// Device assignment — the highest precedence in the resolution chain: run
    /// THIS layout on this screen by pointing its device assignment here, then
    /// reload the content model.
    /// </summary>
    private async Task RunLayoutOnThisDeviceAsync(ConciergeLayout? layout)
    {
        var id = layout?.Id;
        if (id is null or { Length: 0 } || string.IsNullOrEmpty(Device?.Id)) return;
        // Re-checked because the confirm path reaches this method after the row may have changed.
        if (layout!.IsActiveOnThisDevice) return; // already running here
        if (!IsServable(layout!)) return;         // nothing published → nothing to run

        IsLayoutActionRunning = true;
        ConciergeErrorMessage = null;
        try
        {
            // A test seam replaces only the assign call; the refresh still runs.
            var assign = LayoutRunAssignForTesting;
            if (assign is not null) await assign(id);
            else await ApiService.Instance.AssignConciergeLayoutToDeviceAsync(id, Device!.Id, Device?.OrganizationId);
            await RefreshContentAsync();
        }
        catch (Exception ex)
        {
            ConciergeErrorMessage = CreateFormHelpers.ToUserMessage(ex, "assign the layout to this device");
        }
        finally { IsLayoutActionRunning = false; }
    }

    /// <summary>
    /// Confirm button label for the assign strip: neutral "Assign" unless the
    /// picked target is already assigned, in which case picking it means
    /// REMOVE (toggle — see ToggleAssignment).
    /// </summary>
    public string AssignActionLabel
    {
        get
        {
            var layout = PendingAssignLayout;
            if (layout is null) return "Assign";
            // Matching is case-insensitive, the same as ToggleAssignment, so the label agrees with
            // what confirming will do.
            var assigned = IsAssigningToStore
                ? ContainsId(layout.StoreIds, SelectedAssignStore?.Id)
                : ContainsId(layout.ZoneIds, SelectedAssignZone?.Zone.Id);
            return assigned ? "Remove" : "Assign";
        }
    }

    /// <summary>Confirm enabled only with a pick and no call in flight.</summary>
    public bool CanConfirmAssign => !IsLayoutActionRunning && (IsAssigningToStore
        ? SelectedAssignStore is not null
        : SelectedAssignZone is not null);

    private void NotifyAssignState()
    {
        OnPropertyChanged(nameof(AssignActionLabel));
        OnPropertyChanged(nameof(CanConfirmAssign));
    }

    /// <summary>
    /// An empty or null id never counts as contained.
    /// </summary>
    private static bool ContainsId(IEnumerable<string>? ids, string? id)
        => !string.IsNullOrEmpty(id) && ids is not null && ids.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));

    // Stage an ASSIGN to a zone: every interactive screen of that zone then runs the
    // layout unless a device-targeted layout wins.
    [RelayCommand]
    private void RequestAssignLayoutToZone(ConciergeLayout? layout)
    {
        if (layout is null) return;

        // Options come only from zones already cached per store; a store whose zones are not
        // cached contributes none.
        AssignZoneOptions.Clear();
        foreach (var store in _allStores)
        {
            var storeId = store.Id;
            if (storeId is null || storeId.Length <= 0 || !_zonesByStore.TryGetValue(storeId, out var zones)) continue;

            foreach (var zone in zones.OrderBy(z => z.Name))
            {
                if (string.IsNullOrEmpty(zone.Id)) continue;
                AssignZoneOptions.Add(new ZoneAssignOption(zone, store.Name));
            }
        }

        PendingAssignLayout = layout;
        IsAssigningToStore = false;
        // Preselects the first zone the layout already carries, so the label starts as "Remove".
        // It is null when the layout has no zone among the options.
        SelectedAssignZone = AssignZoneOptions.FirstOrDefault(o => ContainsId(layout.ZoneIds, o.Zone.Id));
        AssignConfirmText = $"Assign \"{layout.DisplayTitle}\" to a zone — every interactive screen whose device carries that zone runs it (a device-targeted layout still wins). Picking an assigned zone removes it.";
        NotifyAssignState();
    }

    [RelayCommand]
    private void RequestAssignLayoutToStore(ConciergeLayout? layout)
    {
        if (layout is null) return;

        AssignStoreOptions.Clear();
        foreach (var store in _allStores.OrderBy(s => s.Name))
        {
            if (!string.IsNullOrEmpty(store.Id)) AssignStoreOptions.Add(store);
        }

        PendingAssignLayout = layout;
        IsAssigningToStore = true;
        // Same preselection rule as for zones: the first store already assigned, or null.
        SelectedAssignStore = AssignStoreOptions.FirstOrDefault(s => ContainsId(layout.StoreIds, s.Id));
        AssignConfirmText = $"Assign \"{layout.DisplayTitle}\" to a store — every interactive screen in that store runs it unless a device- or zone-assigned layout wins. Picking an assigned store removes it.";
        NotifyAssignState();
    }

    [RelayCommand]
    private void CancelAssignLayout()
    {
        PendingAssignLayout = null;
        AssignConfirmText = null;
        SelectedAssignZone = null;
        SelectedAssignStore = null;
    }

    [RelayCommand]
    private async Task ConfirmAssignLayoutAsync()
    {
        var layout = PendingAssignLayout;
        if (layout is null || layout.Id is null or { Length: 0 }) { CancelAssignLayout(); return; }

        // The strip's confirm is a TOGGLE: picking a layout's already-assigned
        // target removes it instead. Each call patches one list only.
        List<string>? zoneIds = null, storeIds = null;
        if (IsAssigningToStore)
        {
            // With no pick the strip stays open and nothing is sent.
            if (SelectedAssignStore?.Id is not { Length: > 0 } storeId) return;
            storeIds = ToggleAssignment(layout.StoreIds, storeId);
        }
        else
        {
            if (SelectedAssignZone?.Zone.Id is not { Length: > 0 } zoneId) return;
            zoneIds = ToggleAssignment(layout.ZoneIds, zoneId);
        }

        IsLayoutActionRunning = true;
        ConciergeErrorMessage = null;
        try
        {
            var patch = LayoutAssignmentPatchForTesting;
            ConciergeLayout updated;
            if (patch is not null)
            {
                updated = await patch(layout.Id, zoneIds, storeIds);
            }
            else
            {
                updated = await ApiService.Instance.UpdateConciergeLayoutAssignmentsAsync(layout.Id, zoneIds, storeIds, Device?.OrganizationId);
            }
            // The returned row is re-annotated the same way ApplyLoadedContent does it. Its
            // running flag is left to RecomputeServedLayout below.
            updated.IsActiveOnThisDevice = !string.IsNullOrEmpty(Device?.Id) && string.Equals(updated.DeviceId, Device?.Id, StringComparison.OrdinalIgnoreCase);
            updated.AssignmentSummary = BuildAssignmentSummary(updated);
            // Captured before the replacement, by id, since the replacement is a different
            // instance.
            var wasSelected = SelectedLayout is not null && SameLayout(SelectedLayout, layout);
            // When no equal row remains in the roster, for example because a refresh replaced it,
            // nothing is written back.
            var index = ConciergeLayouts.IndexOf(layout);
            if (index >= 0) ConciergeLayouts[index] = updated;
            if (wasSelected) SelectedLayout = updated;
            // Re-decide who serves now: taking a screen's only zone/store layout must
            // visibly leave it unset.
            RecomputeServedLayout();
            // The strip closes only on success; on failure it stays open with its pick so the user
            // can retry.
            CancelAssignLayout();
        }
        catch (Exception ex)
        {
            ConciergeErrorMessage = CreateFormHelpers.ToUserMessage(ex, "update the layout assignment");
        }
        finally
        {
            IsLayoutActionRunning = false;
        }
    }

    // Test seams: replace the assignment patch and the device-run call; null = the production calls.
    internal Func<string, IReadOnlyList<string>?, IReadOnlyList<string>?, Task<ConciergeLayout>>? LayoutAssignmentPatchForTesting { get; set; }

    internal Func<string, Task>? LayoutRunAssignForTesting { get; set; }

    /// <summary>
    /// Add the assignment when absent, REMOVE it when present — the picker-
    /// driven confirm on the assign strip covers both directions. Trims and
    /// dedups first.
    /// </summary>
    internal static List<string> ToggleAssignment(IEnumerable<string>? current, string id)
    {
        // Cleans the stored list before toggling; Distinct keeps the first spelling. For example,
        // [" z1 ", "Z1", "", "z2"] becomes ["z1", "z2"]. Toggling "Z1" then gives ["z2"], and
        // toggling "z3" gives ["z1", "z2", "z3"]. The incoming id itself is not trimmed.
        var list = (current ?? Enumerable.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The match is case-insensitive, so the entry removed is the stored spelling, not the
        // argument.
        var existing = list.FirstOrDefault(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) list.Remove(existing);
        else list.Add(id);
        return list;
    }
}
