/*
 * Holds the concierge-related state of the device detail view model as observable fields, from
 * which the CommunityToolkit generator builds bindable properties that raise change notifications.
 * The fields are grouped by screen area: the served and selected layouts, loading and error text,
 * the add-page and logo pickers, confirm dialogs for layouts, pages and assignments, and online
 * status. Several fields also re-notify computed properties through NotifyPropertyChangedFor, so
 * bound views refresh them when the field changes. A static helper finds the storage provider for
 * both desktop and single-view app lifetimes.
 */
using App.Models;
using App.Navigation;
using App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>The storage provider of the app's top level, on desktop or single-view lifetimes; null when neither has one.</summary>
    private static IStorageProvider? GetVisitationStorageProvider()
    {
        // When Application.Current is null, the lifetime is null, matches neither pattern below,
        // and the method returns null.
        var lifetime = Application.Current?.ApplicationLifetime;
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow?.StorageProvider;
        }
        // A single-view lifetime has no window, so the provider comes from the top level that
        // hosts MainView; the null check keeps a missing view from reaching GetTopLevel.
        if (lifetime is ISingleViewApplicationLifetime singleView && singleView.MainView != null)
        {
            return TopLevel.GetTopLevel(singleView.MainView)?.StorageProvider;
        }
        return null;
    }

    /// <summary>
    /// Setting ServedLayout also raises PropertyChanged for the three listed properties; a new
    /// computed property that reads this field needs its own attribute here, or bindings to it will
    /// not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoLayoutRunsHere))]
    [NotifyPropertyChangedFor(nameof(ShowsServedLayoutNote))]
    [NotifyPropertyChangedFor(nameof(CanRunSelectedLayout))]
    private ConciergeLayout? _servedLayout;
    /// <summary>
    /// Any change to SelectedLayout re-notifies four dependent properties, one of them shared with
    /// ServedLayout.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedLayout))]
    [NotifyPropertyChangedFor(nameof(CanRunSelectedLayout))]
    [NotifyPropertyChangedFor(nameof(SelectedLayoutIsDraft))]
    [NotifyPropertyChangedFor(nameof(ShowsServedLayoutNote))]
    private ConciergeLayout? _selectedLayout;
    [ObservableProperty] private bool _isConciergeLoading;
    [ObservableProperty] private string? _conciergeErrorMessage;
    [ObservableProperty] private string? _conciergeScreenSummary;

    // Add-page picker state
    [ObservableProperty] private bool _isPickingPageType;
    [ObservableProperty] private PageTemplate? _selectedPageTemplate;
    [ObservableProperty] private ConciergeUiTemplate? _selectedUiTemplate;
    [ObservableProperty] private ConciergeContentTemplate? _selectedContentTemplate;
    [ObservableProperty] private string? _contentPackConfirmText;
    [ObservableProperty] private bool _isContentPackApplying;

    // Logo picker state
    [ObservableProperty] private ConciergeLogoOption? _selectedLogo;
    [ObservableProperty] private Avalonia.Svg.Skia.SvgImage? _selectedLogoPreview;

    [ObservableProperty] private string? _seedColor;

    // Layout confirm state
    [ObservableProperty] private ConciergeLayout? _pendingLayout;
    /// <summary>
    /// IsPendingLayoutPublish is re-notified when either this flag or IsPendingLayoutRun changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPendingLayoutPublish))]
    private bool _isPendingLayoutDelete;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPendingLayoutPublish))]
    private bool _isPendingLayoutRun;
    [ObservableProperty] private string? _layoutConfirmText;
    [ObservableProperty] private bool _isLayoutActionRunning;

    // Page confirm state
    [ObservableProperty] private ConciergePage? _pendingPage;
    [ObservableProperty] private bool _isPendingPageDelete;
    [ObservableProperty] private string? _pageConfirmText;
    [ObservableProperty] private bool _isPageActionRunning;

    // Assign confirm state
    [ObservableProperty] private ConciergeLayout? _pendingAssignLayout;
    [ObservableProperty] private bool _isAssigningToStore;
    [ObservableProperty] private string? _assignConfirmText;
    [ObservableProperty] private ZoneAssignOption? _selectedAssignZone;
    [ObservableProperty] private Store? _selectedAssignStore;

    // Device status
    [ObservableProperty] private bool _isCurrentlyOnline;
}
