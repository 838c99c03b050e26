using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using App.Messaging;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Per-device settings page: signage screen metadata, store/zone placement,
/// visitation state and the concierge layouts that can be run on the device.
/// </summary>
public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    // ---- store / zone placement ----
    [ObservableProperty] private Store? _selectedStoreOption;
    [ObservableProperty] private ZoneInfo? _selectedZoneOption;
    [ObservableProperty] private bool _screensRowSyncPending;

    // ---- signage ----
    [ObservableProperty] private SignagePlaylist? _selectedSignagePlaylist;
    [ObservableProperty] private bool _isSignageLoading;
    [ObservableProperty] private string _signageScreenName;
    [ObservableProperty] private string _signageScreenLocation;
    [ObservableProperty] private SignageChoice? _selectedSignageOrientation;
    [ObservableProperty] private SignageChoice? _selectedSignageTransition;
    [ObservableProperty] private SignageChoice? _selectedSignageVideoProfile;
    [ObservableProperty] private string _signagePlace;
    [ObservableProperty] private string _signageLatitude;
    [ObservableProperty] private string _signageLongitude;
    [ObservableProperty] private string? _signageErrorMessage;
    [ObservableProperty] private string? _signageStatusMessage;

    // ---- visitation ----
    [ObservableProperty] private bool _isVisitationLoading;
    [ObservableProperty] private string? _visitationStatusMessage;
    [ObservableProperty] private bool _hasVisitationPolicy;
    [ObservableProperty] private string _visitationPolicySummary;

    // ---- Concierge layouts ----

    partial void OnSelectedLayoutChanged(ConciergeLayout? value)
    {
        // Switching to another layout drops any armed confirm or assign, so a confirm never fires
        // for a layout other than the one on screen.
        if (PendingLayout is not null && !SameLayout(PendingLayout, value)) CancelLayoutAction();
        if (PendingAssignLayout is not null && !SameLayout(PendingAssignLayout, value)) CancelAssignLayout();
    }

    /// <summary>
    /// HasNoLayouts and HasNoPages depend on the loading flag, so they are raised again whenever it
    /// flips.
    /// </summary>
    partial void OnIsConciergeLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoLayouts));
        OnPropertyChanged(nameof(HasNoPages));
    }

    partial void OnSelectedContentTemplateChanged(ConciergeContentTemplate? value)
    {
        // A template change resets any armed two-tap confirm — never leave it armed on
        // a different template than the one the operator saw.
        ContentPackConfirmText = null;
        OnPropertyChanged(nameof(CanApplyContentPack));
    }

    partial void OnIsContentPackApplyingChanged(bool value) => OnPropertyChanged(nameof(CanApplyContentPack));

    partial void OnSelectedLogoChanged(ConciergeLogoOption? value) => UpdateSelectedLogoPreview();

    /// <summary>
    /// A valid #RRGGBB seed previews the scheme and card swatches; anything else clears
    /// the swatches and refreshes the selected logo's preview.
    /// </summary>
    partial void OnSeedColorChanged(string? value)
    {
        // The seed is trimmed before matching and previewing, so surrounding whitespace does not
        // block a valid colour.
        if (!string.IsNullOrWhiteSpace(value) && _hexSeed.IsMatch(value.Trim()))
            PreviewSchemeAsync(value.Trim());
        else { DesignPreviewSwatches.Clear(); UpdateSelectedLogoPreview(); }
    }

    [RelayCommand]
    private void NewLayout() =>
        SelectedLayout = CreateLayoutDraft(null, Array.Empty<string>(), null);

    [RelayCommand]
    private void EditLayout(ConciergeLayout? layout) => SelectedLayout = layout;

    // ---- Layouts confirm controls ----
    private void NotifyActionState()
    {
        OnPropertyChanged(nameof(CanConfirmLayoutAction));
        OnPropertyChanged(nameof(LayoutActionPrompt));
        OnPropertyChanged(nameof(LayoutActionWarning));
    }
    /// <summary>
    /// CanConfirmAssign depends on the running flag, so its state is refreshed whenever a layout
    /// action starts or ends.
    /// </summary>
    partial void OnIsLayoutActionRunningChanged(bool value) => OnPropertyChanged(nameof(CanConfirmAssign));

    partial void OnSelectedAssignZoneChanged(ZoneAssignOption? value) => NotifyAssignState();
    partial void OnSelectedAssignStoreChanged(Store? value) => NotifyAssignState();

    [RelayCommand]
    private void RequestPublishLayout(ConciergeLayout? layout)
    {
        if (layout is null || IsLayoutActionRunning) return;
        // The confirm holds a copy tagged with its action, and the listed layout is left
        // unchanged.
        var pending = new ConciergeLayout(layout.Id, layout.Name, layout.Rows, layout.Blocks, ConciergeLayoutAction.Publish);
        // A new confirm is armed only when CompletePendingForTarget returns true.
        if (CompletePendingForTarget(pending))
        {
            // Fresh targeted request — discard this publish thread's remembered ok first.
            if (PendingLayout is null) LastPublishStatusMessage = null;
            PendingLayout = pending;
            NotifyActionState();
        }
    }

    [RelayCommand]
    private void RequestDeleteLayout(ConciergeLayout? layout)
    {
        if (layout is null || IsLayoutActionRunning) return;
        var pending = new ConciergeLayout(layout.Id, layout.Name, layout.Rows, layout.Blocks, ConciergeLayoutAction.Delete);
        if (CompletePendingForTarget(pending))
        {
            // Fresh targeted request — discard this delete thread's remembered ok first.
            if (PendingLayout is null) LastDeleteStatusMessage = null;
            PendingLayout = pending;
            NotifyActionState();
        }
    }

    /// <summary>
    /// "Run on this Screen" on a layout card — staged inline confirm. It requires the
    /// device to have decoded its screen once.
    /// </summary>
    [RelayCommand]
    private async Task RequestRunLayoutOnThisDeviceAsync(ConciergeLayout? layout)
    {
        if (layout is null || IsLayoutActionRunning) return;
        // The screen is looked up again only when no decode has been seen or no screen is
        // registered.
        if (!_conciergeDecodedOnce || RegisteredScreen is null) await EnsureLocalDeviceScreenAsync();
        // This is checked again after the await because the lookup may still find no decoded
        // screen.
        if (!_conciergeDecodedOnce)
        {
            ConciergeError = "Local Device has no decoded screen yet — open it on Locations to decode once, then Run on this Device.";
            return;
        }
        ConciergeError = null;
        // Arming Run clears any pending assign, so only one inline confirm is live at a time.
        PendingAssignLayout = null;
        PendingLayout = new ConciergeLayout(layout.Id, layout.Name, layout.Rows, layout.Blocks, ConciergeLayoutAction.Run);
        NotifyActionState();
    }

    [RelayCommand]
    private void CancelLayoutAction()
    {
        PendingLayout = null;
        NotifyActionState();
    }

    /// <summary>
    /// Two-step Run confirm: applies the destination computed at prompt time onto the
    /// device, reports the result, then clears the confirm and refreshes.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmLayoutActionAsync()
    {
        var pending = PendingLayout;
        if (pending is null || IsLayoutActionRunning) return;
        // Only a Run with a destination goes ahead here; any other pending action is cancelled
        // rather than executed.
        if (pending.Action != ConciergeLayoutAction.Run || ConfirmRunDestination is not { } dest) { CancelLayoutAction(); return; }
        IsLayoutActionRunning = true;
        ConciergeError = null;
        try
        {
            var (result, error) = await App.Net.Concierge.ApplyLayoutToScreenAsync(
                RegisteredScreen!.Id, pending.Id, toGridModel: dest.ToGridModel, toSlots: dest.ToSlots?.ToArray());
            // On failure the confirm stays armed so the operator can retry, and finally still
            // clears the running flag.
            if (result is null) { ConciergeError = error ?? "Could not apply the layout on this Screen."; return; }

            ConciergeStatusMessage = $"Applied \u201c{pending.Name}\u201d on this Screen";
            _progress?.Succeed(result, meta: ConciergeMeta(1, 1), okMessage: ConciergeStatusMessage!);
            // This waits up to 10 seconds for the screen's heartbeat before refreshing, so the
            // refresh comes after the device has had time to report.
            await App.Net.Results.WaitForHeartbeatAsync(RegisteredScreen.Id, TimeSpan.FromSeconds(10));

            // The confirm is cleared only after a successful apply.
            PendingLayout = null;
            NotifyActionState();
            await RefreshConciergeAsync();
        }
        finally { IsLayoutActionRunning = false; }
    }

    // ---- signage / concierge / history / store-zone change hooks ----

    partial void OnIsSignageScreenChanged(bool value)
    {
        // The flag makes this setup run once per instance, so turning signage off and on again
        // neither reloads nor adds a second handler.
        if (!value || _signageLoadStarted) return;
        _signageLoadStarted = true;
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RegisteredScreen)) RefreshSignageScreenDerived();
        };
        // The handler reacts only to later changes, so a screen that is already set is applied
        // here.
        if (RegisteredScreen is not null) RefreshSignageScreenDerived();
        LoadSignageAsync();
        LoadDesignAsync();
    }

    partial void OnIsConciergeKioskChanged(bool value)
    {
        if (!value || _conciergeLoadStarted) return;
        _conciergeLoadStarted = true;
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RegisteredScreen)) UpdateConciergeScreenSummary();
        };
        _ = RefreshConciergeAsync();
    }

    partial void OnRegisteredScreenChanged(SignageScreen? value)
    {
        SyncKioskHeaderAction();
        RecomputeServedLayout();
    }

    partial void OnIsLoadingHistoryChanged(bool value) => OnPropertyChanged(nameof(HasNoHistory));

    partial void OnHistoryErrorChanged(string? value) => OnPropertyChanged(nameof(HasNoHistory));

    partial void OnSelectedStoreOptionChanged(Store? value)
    {
        // While store and zone are being initialised, the preselected zone must survive the store
        // assignment.
        if (_initializingStoreZone) return;
        RebuildZoneOptions();
        // The previous zone may not belong to the new store, so the selection is cleared after the
        // options are rebuilt.
        SelectedZoneOption = null;
    }

    partial void OnSignageLatitudeChanged(string value) => OnPropertyChanged(nameof(SignageLocationError));

    partial void OnSignageLongitudeChanged(string value) => OnPropertyChanged(nameof(SignageLocationError));
}
