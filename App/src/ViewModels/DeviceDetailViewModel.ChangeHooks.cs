/*
 * Reacts to property changes on the device detail view model, mostly by raising notifications for
 * derived properties, cancelling pending layout actions or clearing stale selections. Turning on
 * the signage-screen or concierge-kiosk flag starts that area's loading once per instance: the
 * _signageLoadStarted and _conciergeLoadStarted flags guard it, and a PropertyChanged handler
 * keeps screen-derived state in step with RegisteredScreen. During store/zone initialization, the
 * _initializingStoreZone flag stops a store change from rebuilding and resetting the zone choice.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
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
    [ObservableProperty] private SignageChoice? _selectedSignageOrientation;
    [ObservableProperty] private SignageChoice? _selectedSignageTransition;
    [ObservableProperty] private SignageChoice? _selectedSignageVideoProfile;
    [ObservableProperty] private string? _signageErrorMessage;
    [ObservableProperty] private string? _signageStatusMessage;

    // ---- visitation ----
    [ObservableProperty] private bool _isVisitationLoading;
    [ObservableProperty] private string? _visitationStatusMessage;
    [ObservableProperty] private bool _hasVisitationPolicy;

    // ---- Concierge layouts ----

    partial void OnSelectedLayoutChanged(ConciergeLayout? value)
    {
        // A pending layout action or assignment is cancelled when the selection moves to a layout
        // that SameLayout does not match. This stops a confirm from acting on a layout other than
        // the one now selected.
        if (PendingLayout is not null && !SameLayout(PendingLayout, value)) CancelLayoutAction();
        if (PendingAssignLayout is not null && !SameLayout(PendingAssignLayout, value)) CancelAssignLayout();
    }

    partial void OnIsConciergeLoadingChanged(bool value)
    {
        // HasNoLayouts and HasNoPages depend on the loading flag, so bindings must re-read them
        // when loading starts or ends.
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
        // The value is trimmed before it is checked and passed on, so " #1A2B3C " previews as
        // "#1A2B3C". The preview call is not awaited.
        if (!string.IsNullOrWhiteSpace(value) && _hexSeed.IsMatch(value.Trim()))
            PreviewSchemeAsync(value.Trim());
        else { DesignPreviewSwatches.Clear(); UpdateSelectedLogoPreview(); }
    }

    partial void OnIsLayoutActionRunningChanged(bool value) => OnPropertyChanged(nameof(CanConfirmAssign));

    partial void OnSelectedAssignZoneChanged(ZoneAssignOption? value) => NotifyAssignState();
    partial void OnSelectedAssignStoreChanged(Store? value) => NotifyAssignState();

    // ---- signage / concierge / history / store-zone change hooks ----

    partial void OnIsSignageScreenChanged(bool value)
    {
        // Only the first change to true does anything, so toggling the flag off and on again
        // neither reloads nor adds a second handler.
        if (!value || _signageLoadStarted) return;
        _signageLoadStarted = true;
        // Later replacements of RegisteredScreen recompute the signage-derived values through this
        // handler.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RegisteredScreen)) RefreshSignageScreenDerived();
        };
        // The handler only sees future changes, so a screen that is already registered is
        // processed right away.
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
        // The refresh task is discarded rather than awaited, so this hook returns before the
        // concierge data arrives.
        _ = RefreshConciergeAsync();
    }

    partial void OnRegisteredScreenChanged(SignageScreen? value)
    {
        // The kiosk header action and the served layout both depend on the registered screen, so
        // each screen change refreshes them.
        SyncKioskHeaderAction();
        RecomputeServedLayout();
    }

    /// <summary>
    /// HasNoHistory takes loading state and errors into account, so both hooks re-raise it.
    /// </summary>
    partial void OnIsLoadingHistoryChanged(bool value) => OnPropertyChanged(nameof(HasNoHistory));

    partial void OnHistoryErrorChanged(string? value) => OnPropertyChanged(nameof(HasNoHistory));

    partial void OnSelectedStoreOptionChanged(Store? value)
    {
        // While the saved store and zone are being applied, this early return keeps the restored
        // zone from being wiped.
        if (_initializingStoreZone) return;
        RebuildZoneOptions();
        // After the zone options are rebuilt for the new store, the previous zone choice is
        // cleared.
        SelectedZoneOption = null;
    }

    /// <summary>
    /// SignageLocationError depends on both coordinates, so an edit to either one re-raises it.
    /// </summary>
    partial void OnSignageLatitudeChanged(string value) => OnPropertyChanged(nameof(SignageLocationError));

    partial void OnSignageLongitudeChanged(string value) => OnPropertyChanged(nameof(SignageLocationError));
}
