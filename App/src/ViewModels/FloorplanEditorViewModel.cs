/*
 * Runs a floor plan editor page hosted in an embedded script runner and reached through a bridge.
 * Host status reports come in through OnHostStatusChanged, and each new runner goes through
 * BeginAttach, which clears the state kept for the previous page, attaches the bridge and starts
 * the load flow. Save, export and delete availability is worked out on demand from load flags, the
 * bridge status, the signed-in scopes, the organization and the name. RefreshState pushes those
 * results to the header actions and commands, and RaiseDerived notifies bindings of the computed
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Cache;
using App.Services.Embedded;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace App.ViewModels;

public sealed partial class FloorplanEditorViewModel : ObservableObject, IRoutable, IHeaderActionHost, IHasUnsavedEdits, IGuardsLeave, IDisposable
{
    /// <summary>
    /// Route key passed to RouteInfo in the constructor.
    /// </summary>
    public const string RouteKey = "floorplan:editor";

    private const string LogTag = "FloorplanEditor";

    /// <summary>
    /// Holding either of these two scopes grants write access; ComputeWriteScope matches them
    /// ordinally, so case must match exactly.
    /// </summary>
    private const string WriteScope = "device-generic-data.write";
    private const string SuperAdminScope = "super.admin";

    /// <summary>
    /// Falls back to a default FloorplanEditorServices when the caller passes null.
    /// </summary>
    private readonly FloorplanEditorServices _services;
    private readonly IFloorplanEditorBridge _bridge;
    private readonly Func<StoreLayoutDocument, Task>? _onSaved;
    private readonly Func<string, Task>? _onDeleted;
    private readonly AuthEventForwarder _authEvents;

    private StoreLayoutDocument? _document;
    private bool _isNew;

    private DateTimeOffset? _savedAt;
    private bool _hasWriteScope;

    /// <summary>
    /// Organization generation read once at construction and never reassigned here.
    /// </summary>
    private readonly int _organizationGeneration;
    private bool _orgChanged;
    private bool _signedOut;

    /// <summary>
    /// _attachedRunner identifies the current host; a status for the same runner only updates
    /// _hostState instead of attaching again.
    /// </summary>
    private EmbeddedHostState _hostState;
    private IEmbeddedScriptRunner? _attachedRunner;
    /// <summary>
    /// Incremented on every BeginAttach, so each attached runner gets a distinct generation number.
    /// </summary>
    private int _attachGeneration;
    /// <summary>
    /// Completes with true once the attached host reports Created; it is replaced on every attach,
    /// so a Created report for a new runner completes only the new source.
    /// </summary>
    private TaskCompletionSource<bool> _hostSettled = NewSettled();
    private CancellationTokenSource? _flowCts;
    private Task _flowTask = Task.CompletedTask;
    private Task _reconfigureTask = Task.CompletedTask;
    private Task _leaveTask = Task.CompletedTask;
    private bool _retryable;
    private bool _layoutLoaded;
    private bool _contentLoaded;
    private bool _loadFailed;
    private bool _loadLocked;
    private bool _liveSubscriptions;

    private bool _discardPending;
    /// <summary>
    /// Snapshot revision recorded when a new runner attaches while the page still held unsaved
    /// edits; null when there were none or a discard was pending.
    /// </summary>
    private int? _editsAtAttachRev;
    private EditorSnapshot? _lastApplied;
    private int _discardedDraftRev = -1;

    private DispatcherTimer? _timer;
    private bool _polling;
    private bool _disposed;
    private bool _leaving;
    private bool _checking;
    private bool _leaveAfterBusy;
    private Action? _wantedLeave;
    private Action? _pendingLeave;
    private bool _deleted;

    private IReadOnlyList<Notice> _catalogNotices = Array.Empty<Notice>();
    private IReadOnlyList<PageLine> _pageWarnings = Array.Empty<PageLine>();
    private IReadOnlyList<string> _deviceNotices = Array.Empty<string>();
    private FloorplanCatalogResult? _catalog;
    private FloorplanDeviceNamer _namer = new(null, null);
    private readonly List<PendingLink> _pendingLinks = new();
    /// <summary>
    /// Allows one holder at a time, since it starts with one free slot and a maximum of one.
    /// </summary>
    private readonly SemaphoreSlim _linkGate = new(1, 1);

    private CancellationTokenSource? _saveCts;
    private readonly object _namerGate = new();

    [ObservableProperty] private string _name = "";

    private readonly HeaderAction _saveAction;
    private readonly HeaderAction _exportAction;
    private readonly HeaderAction _deleteAction;
    private readonly IReadOnlyList<HeaderAction> _headerActions;

    /// <summary>
    /// Initialised from the services and replaceable through SaveFile; export is blocked while it
    /// is null.
    /// </summary>
    private Func<string, byte[], Task<bool>>? _saveFile;

    /// <summary>
    /// CanReload requires this to be set, so reload stays off until the view supplies it.
    /// </summary>
    private Action? _recreateHost;

    /// <summary>
    /// Convenience overload that derives the store reference from the record itself, so the record
    /// and store always match.
    /// </summary>
    public FloorplanEditorViewModel(StoreLayoutDocument document, bool isNew,
        FloorplanEditorServices? services = null,
        Func<StoreLayoutDocument, Task>? onSaved = null, Func<string, Task>? onDeleted = null)
        : this(FloorplanStoreRef.From(document), document, isNew, services, onSaved, onDeleted)
    {
    }

    /// <summary>
    /// A null document opens the store view without a floor plan record; the checks below reject
    /// combinations that cannot hold.
    /// </summary>
    public FloorplanEditorViewModel(FloorplanStoreRef store,
        StoreLayoutDocument? document, bool isNew,
        FloorplanEditorServices? services = null,
        Func<StoreLayoutDocument, Task>? onSaved = null, Func<string, Task>? onDeleted = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        // A new editor needs a record to save, because the store view has none of its own.
        if (document is null && isNew)
            throw new ArgumentException(
                "Only a floor plan record can be new: the store view has no record of its own.", nameof(isNew));
        // The record's organization and store must equal the store reference exactly (ordinal
        // compare); for example, a record of store "A" opened for store "a" throws.
        if (document is not null &&
            (!string.Equals(document.OrganizationId, store.OrganizationId, StringComparison.Ordinal) ||
             !string.Equals(document.StoreId, store.StoreId, StringComparison.Ordinal)))
            throw new ArgumentException(
                "The floor plan record belongs to another organization or store than the editor's.",
                nameof(document));

        _store = store;
        _document = document;
        _isNew = isNew;
        _services = services ?? new FloorplanEditorServices();
        // Uses the bridge supplied by the services, else a ScriptFloorplanEditorBridge.
        _bridge = _services.Bridge ?? new ScriptFloorplanEditorBridge();
        _onSaved = onSaved;
        _onDeleted = onDeleted;
        _saveFile = _services.SaveFile;

        // The title comes from the store when there is no record; otherwise it is the fixed
        // "Floorplan".
        Route = new RouteInfo(RouteKey, "floorplan", PageType.EntityDetail, HeaderMode.InApp,
            title: document is null ? StoreViewTitle(store) : "Floorplan");

        _name = document?.Name ?? "";

        _organizationGeneration = _services.OrganizationGeneration();
        _hasWriteScope = ComputeWriteScope();

        _hostTexts = BuildHostTexts();

        // Header actions get empty text; their tooltips are filled in by RefreshState.
        _saveAction = new HeaderAction(MaterialIconKind.ContentSave, "", SaveCommand);
        _exportAction = new HeaderAction(MaterialIconKind.Download, "", ExportCommand);
        _deleteAction = new HeaderAction(MaterialIconKind.DeleteOutline, "", RequestDeleteCommand)
        {
            IsDestructive = true
        };
        _headerActions = new[] { _saveAction, _exportAction, _deleteAction };

        // Bridge events are wired before the first RefreshState so status and snapshot changes
        // from then on update the view model.
        _bridge.StatusChanged += OnBridgeStatusChanged;
        _bridge.SnapshotChanged += OnBridgeSnapshotChanged;

        _authEvents = new AuthEventForwarder(this);

        // Runs last, once every field it reads is set, so the header actions start with correct
        // visibility and tooltips.
        RefreshState();
    }

    public RouteInfo Route { get; }

    public IReadOnlyList<HeaderAction> HeaderActions => _headerActions;

    public StoreLayoutDocument? Document => _document;

    public bool IsNew => _isNew;

    /// <summary>
    /// Setting a different delegate calls RefreshState because ExportBlockedReason depends on
    /// whether a file saver exists.
    /// </summary>
    public Func<string, byte[], Task<bool>>? SaveFile
    {
        get => _saveFile;
        set
        {
            if (ReferenceEquals(_saveFile, value)) return;
            _saveFile = value;
            RefreshState();
        }
    }

    /// <summary>
    /// Only the derived properties are raised, since among them only CanReload reads this value.
    /// </summary>
    public Action? RecreateHost
    {
        get => _recreateHost;
        set
        {
            if (ReferenceEquals(_recreateHost, value)) return;
            _recreateHost = value;
            RaiseDerived();
        }
    }

    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isExporting;

    [ObservableProperty] private bool _isDeleting;

    [ObservableProperty]
    private bool _isConfirmingDiscard;

    [ObservableProperty] private bool _isCheckFailed;
    [ObservableProperty] private bool _isConfirmingDelete;

    [ObservableProperty]
    private bool _pageDirty;

    [ObservableProperty]
    private bool _pageLocked;

    [ObservableProperty]
    private bool _isStarting;

    [ObservableProperty]
    private bool _isRefreshingCatalog;

    [ObservableProperty]
    private bool _isHostUnavailable;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _warningsText;

    [ObservableProperty]
    private bool _isWarningsDetailOpen;

    /// <summary>
    /// Summary and full warning text; HasWarningsDetail is true only when the full text exists and
    /// differs from the summary.
    /// </summary>
    private string? _warningsSummary;
    private string? _warningsFull;

    [ObservableProperty]
    private bool _isReadingCatalog;

    private int _catalogReadsRunning;

    [ObservableProperty] private EmbeddedHostTexts _hostTexts = null!;

    /// <summary>
    /// Lookups go through the shared Localizer instance, so text follows the current language each
    /// time they run.
    /// </summary>
    private static string L(string key) => Localizer.Instance[key];
    private static string F(string key, params object[] args) => Localizer.Instance.Format(key, args);

    private EmbeddedHostTexts BuildHostTexts() => new()
    {
        Browser = L("Floorplan_Editor_Host_Browser"),
        NoRuntime = L("Floorplan_Editor_Host_NoRuntime"),
        UnsupportedHead = L("Floorplan_Editor_Host_UnsupportedHead"),
        NoBackend = L("Floorplan_Editor_Host_NoBackend"),
        CreationFailed = L("Floorplan_Editor_Host_CreationFailed"),
        PageAssetMissing = L("Floorplan_Editor_Host_PageAssetMissing"),
        PageTooLarge = L("Floorplan_Editor_Host_PageTooLarge")
    };

    /// <summary>
    /// Reads the scopes anew on each call; BeginAttach calls it again so scope changes take effect
    /// on the next host attach.
    /// </summary>
    private bool ComputeWriteScope()
    {
        var scopes = _services.Scopes();
        return scopes.Contains(WriteScope, StringComparer.Ordinal)
               || scopes.Contains(SuperAdminScope, StringComparer.Ordinal);
    }

    /// <summary>
    /// Compared against the services' current organization each time it is read, so switching
    /// organization blocks saving at once.
    /// </summary>
    private bool OrganizationMismatch
        => !string.Equals(_store.OrganizationId, _services.OrganizationId(), StringComparison.Ordinal);

    /// <summary>
    /// The bridge counts as usable only when Ready or PendingChanges; every other status blocks
    /// save and export.
    /// </summary>
    private bool BridgeUsable
        => _bridge.Status is BridgeStatus.Ready or BridgeStatus.PendingChanges;

    private readonly FloorplanStoreRef _store;
    private StorePlanDocument? _storePlan;

    private Draft? _planDraft;

    private bool _storeLoaded;

    private bool _storeSentToPage;

    private int _storeLoadsRunning;

    private CancellationTokenSource? _storeCts;

    private const long InlineModelChars = 1_000_000;

    [ObservableProperty] private string? _storeError;
    [ObservableProperty] private bool _isLoadingStore;

    private IReadOnlyList<Notice> _storeNotices = Array.Empty<Notice>();

    [ObservableProperty] private bool _layoutDirty;
    [ObservableProperty] private bool _storePlanDirty;

    /// <summary>
    /// Keys are matched case-insensitively, so keys differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, RoomZoneLink> _pendingZoneLinks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared blockers come first; after that, a save touching metadata needs a valid name, and a
    /// save without pins is blocked while the pins wait for the store.
    /// </summary>
    private string? SaveBlockedReason()
    {
        var common = CommonBlockedReason();
        if (common is not null) return common;
        var (metadata, pins) = SaveParts();
        if (metadata) return NameProblem();
        if (!pins && PinsWaitForStore)
            return L("Floorplan_Editor_Save_StoreNotLoaded");
        return null;
    }

    /// <summary>
    /// Layout saves need the shared checks plus a valid name, with no store condition.
    /// </summary>
    private string? LayoutSaveBlockedReason() => CommonBlockedReason() ?? NameProblem();

    /// <summary>
    /// Checks run in a fixed order and the first match wins: with the host unavailable and the user
    /// signed out, the message is the unavailable one.
    /// </summary>
    private string? CommonBlockedReason()
    {
        if (IsHostUnavailable || _bridge.Status == BridgeStatus.Unavailable)
            return L("Floorplan_Editor_Save_Unavailable");
        if (PageLocked)
            return L("Floorplan_Editor_Save_Locked");
        if (_loadFailed)
            return L("Floorplan_Editor_Save_NotLoaded");
        if (!_layoutLoaded || !BridgeUsable || IsLoadingStore)
            return L("Floorplan_Editor_Save_NotReady");
        if (_signedOut)
            return L("Floorplan_Editor_Save_SignedOut");
        if (_orgChanged || OrganizationMismatch)
            return L("Floorplan_Editor_Save_OrgChanged");
        if (!_hasWriteScope)
            return L("Floorplan_Editor_Save_NoRole");
        return null;
    }

    private const int LongestSummaryReason = 140;

    /// <summary>
    /// The name is trimmed before checking: "  Hall  " becomes "Hall" (4 chars, valid),
    /// whitespace-only is required-name, and 121 or more characters is too long.
    /// </summary>
    private string? NameProblem()
    {
        var trimmed = (Name ?? "").Trim();
        if (trimmed.Length == 0) return L("Floorplan_Editor_NameRequired");
        if (trimmed.Length > 120)
            return F("Floorplan_Editor_NameTooLong", 120);
        return null;
    }

    private const int FirstFew = 3;
    private const int MostListed = 25;
    private const int ShortenedIdLength = 24;

    /// <summary>
    /// Saving needs no other operation in progress and no blocked reason; a deleted record can
    /// never be saved.
    /// </summary>
    private bool CanSaveNow => !_deleted && !IsSaving && !IsExporting && !IsDeleting
                               && !IsRefreshingCatalog && SaveBlockedReason() is null;

    private bool CanExportNow => !_deleted && !IsSaving && !IsExporting && !IsDeleting
                                 && !IsRefreshingCatalog && ExportBlockedReason() is null;

    /// <summary>
    /// Unlike save and export, deleting checks neither the bridge nor the host; it needs an
    /// existing, non-new record, no busy operation, an unchanged organization and a signed-in user.
    /// </summary>
    private bool CanDeleteNow => !_deleted && !_isNew && HasLayoutRecord
                                 && !IsSaving && !IsExporting && !IsDeleting
                                 && !_orgChanged && !_signedOut;

    /// <summary>
    /// Same host and readiness order as saving, but any load failure, locked page or missing record
    /// reports not-loaded, and a missing file saver comes last.
    /// </summary>
    private string? ExportBlockedReason()
    {
        if (IsHostUnavailable || _bridge.Status == BridgeStatus.Unavailable)
            return L("Floorplan_Editor_Save_Unavailable");
        if (_loadFailed || PageLocked || !HasLayoutRecord)
            return L("Floorplan_Editor_Save_NotLoaded");
        if (!_layoutLoaded || !BridgeUsable || IsLoadingStore)
            return L("Floorplan_Editor_Save_NotReady");
        if (SaveFile is null)
            return L("Floorplan_Editor_Export_NoPicker");
        return null;
    }

    /// <summary>
    /// Recomputes header action visibility, busy state and tooltips, then refreshes command
    /// availability and the derived properties; it does nothing after disposal.
    /// </summary>
    private void RefreshState()
    {
        if (_disposed) return;

        // Save shows for a new record even without edits, so a fresh plan can be stored as is.
        _saveAction.IsVisible = !_deleted && (HasUnsavedEdits || _isNew);
        _saveAction.IsBusy = IsSaving;
        // While a reason blocks saving, the tooltip shows that reason; during a save it reverts to
        // the normal tooltip.
        _saveAction.ToolTip = SaveBlockedReason() is { } reason && !IsSaving
            ? reason
            : L("Floorplan_Editor_Save_Tooltip");

        _exportAction.IsVisible = !_deleted && HasLayoutRecord;
        _exportAction.IsBusy = IsExporting;
        _exportAction.ToolTip = ExportBlockedReason() is { } exportReason && !IsExporting
            ? exportReason
            : L("Floorplan_Editor_Export_Tooltip");

        _deleteAction.IsVisible = !_deleted && !_isNew && HasLayoutRecord;
        _deleteAction.IsBusy = IsDeleting;
        _deleteAction.ToolTip = L("Floorplan_Editor_Delete_Tooltip");

        SaveCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        RequestDeleteCommand.NotifyCanExecuteChanged();
        RaiseDerived();
    }

    /// <summary>
    /// These properties have no backing fields, so bindings learn of changes only through these
    /// explicit notifications.
    /// </summary>
    private void RaiseDerived()
    {
        if (_disposed) return;

        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(NameDirty));
        OnPropertyChanged(nameof(NameError));
        OnPropertyChanged(nameof(HasUnsavedEdits));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanEditName));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(ScopesNotice));
        OnPropertyChanged(nameof(OrgNotice));
        OnPropertyChanged(nameof(SchemaNotice));
        OnPropertyChanged(nameof(EditorProblemText));
        OnPropertyChanged(nameof(CanReload));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(CanRetryCatalog));
        OnPropertyChanged(nameof(CanRetryStore));
        OnPropertyChanged(nameof(ShowsLoadingStrip));
        OnPropertyChanged(nameof(DiscardBarMessage));
        OnPropertyChanged(nameof(DiscardBarConfirmText));
        OnPropertyChanged(nameof(DeleteBarMessage));
        OnPropertyChanged(nameof(HostSuspended));

        ReloadEditorCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        RetryCatalogCommand.NotifyCanExecuteChanged();
        RetryStoreCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The catalog read takes priority over the store load, which takes priority over the generic
    /// starting text.
    /// </summary>
    public string StartingText => L(IsReadingCatalog
        ? "Floorplan_Editor_Starting_Catalog"
        : IsLoadingStore
            ? "Floorplan_Editor_Starting_Store"
            : "Floorplan_Editor_Starting");

    /// <summary>
    /// Only opens when there is extra detail to show; when it is open, toggling always closes it.
    /// </summary>
    [RelayCommand]
    private void ToggleWarningsDetail() => IsWarningsDetailOpen = !IsWarningsDetailOpen && HasWarningsDetail;

    public bool HasWarningsDetail => _warningsFull is not null && !string.Equals(
        _warningsFull, _warningsSummary, StringComparison.Ordinal);

    public string WarningsDetailToggleText => L(IsWarningsDetailOpen
        ? "Floorplan_Editor_Warning_HideDetails"
        : "Floorplan_Editor_Warning_Details");

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Compares the trimmed name with the record's name, so "Main " against "Main" is not dirty; it
    /// is always false without a record.
    /// </summary>
    public bool NameDirty => _document is not null &&
                             !string.Equals((Name ?? "").Trim(), _document.Name, StringComparison.Ordinal);

    private bool NameValid => NameProblem() is null;

    /// <summary>
    /// Name errors appear only when a layout record exists, since the store view has no name to
    /// edit.
    /// </summary>
    public string? NameError => HasLayoutRecord ? NameProblem() : null;

    /// <summary>
    /// Any of page edits, a name change or a pending draft counts, unless the record was deleted.
    /// </summary>
    public bool HasUnsavedEdits => !_deleted && (PageDirty || NameDirty || DraftPending);

    /// <summary>
    /// Priority: deleted shows nothing, then unsaved, then the last save time as HH:mm (for example
    /// "14:05"), then not-saved for new records.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (_deleted) return "";
            if (HasUnsavedEdits) return L("Floorplan_Editor_Status_Unsaved");
            if (_savedAt is { } at)
                return F("Floorplan_Editor_Status_Saved", at.ToString("HH:mm", CultureInfo.InvariantCulture));
            return _isNew ? L("Floorplan_Editor_Status_NotSaved") : "";
        }
    }

    public bool CanEditName => !_deleted && !IsHostUnavailable && !IsSaving && !IsDeleting;

    /// <summary>
    /// The leave check outranks any status message; the keyboard hint shows only after the layout
    /// loaded and a snapshot reports the page without focus, so a null snapshot gives "".
    /// </summary>
    public string StatusLine
    {
        get
        {
            if (_checking) return L("Floorplan_Editor_Status_CheckingLeave");
            if (!string.IsNullOrEmpty(StatusMessage)) return StatusMessage!;
            if (!_layoutLoaded || _bridge.LastSnapshot is not { HasFocus: false }) return "";
            return L("Floorplan_Editor_KeyboardHint");
        }
    }

    public string DiscardBarMessage => L(IsCheckFailed
        ? "Floorplan_Editor_Confirm_CheckFailedMessage"
        : "Floorplan_Editor_Confirm_DiscardMessage");

    public string DiscardBarConfirmText => L(IsCheckFailed
        ? "Floorplan_Editor_Confirm_Leave"
        : "Floorplan_Editor_Confirm_Discard");

    public string DeleteBarMessage => F("Floorplan_Editor_Confirm_DeleteMessage", _document?.Name ?? "");

    public string? ScopesNotice => _hasWriteScope ? null : L("Floorplan_Editor_Notice_Scopes");

    public string? OrgNotice
    {
        get
        {
            if (_signedOut) return L("Floorplan_Editor_Notice_SignedOut");
            if (_orgChanged) return L("Floorplan_Editor_Notice_OrgChanged");
            return null;
        }
    }

    public string? SchemaNotice => PageLocked ? L("Floorplan_Editor_Notice_SchemaMismatch") : null;

    public bool HostSuspended => _loadFailed;

    /// <summary>
    /// A text appears only for Unresponsive or Unavailable; an unavailable reason without its own
    /// message falls back to the start error with the bridge's detail.
    /// </summary>
    public string? EditorProblemText => _bridge.Status switch
    {
        BridgeStatus.Unresponsive => L("Floorplan_Editor_Unresponsive"),
        BridgeStatus.Unavailable => _bridge.UnavailableReason switch
        {
            BridgeUnavailableReason.NoResultChannel => L("Floorplan_Editor_Unavailable_NoResultChannel"),
            BridgeUnavailableReason.ProtocolMismatch => L("Floorplan_Editor_Unavailable_Protocol"),
            BridgeUnavailableReason.StartTimeout => L("Floorplan_Editor_Unavailable_StartTimeout"),
            _ => F("Floorplan_Editor_Error_Start", _bridge.UnavailableDetail ?? "")
        },
        _ => null
    };

    /// <summary>
    /// Reload is offered when a host can be recreated and the bridge is unresponsive or timed out
    /// while starting.
    /// </summary>
    public bool CanReload => RecreateHost is not null && (_bridge.Status == BridgeStatus.Unresponsive
        || (_bridge.Status == BridgeStatus.Unavailable && _bridge.UnavailableReason == BridgeUnavailableReason.StartTimeout));

    /// <summary>
    /// Retry needs a retryable failure, an attached runner and no start in progress.
    /// </summary>
    public bool CanRetry => _retryable && !IsStarting && !_disposed && _attachedRunner is not null;

    /// <summary>
    /// Catalog retry requires existing catalog notices, a loaded layout, a usable bridge and no
    /// other operation in progress.
    /// </summary>
    public bool CanRetryCatalog => !_disposed && _layoutLoaded && !IsStarting && !IsRefreshingCatalog
                                   && !IsLoadingStore && !IsSaving && !IsExporting
                                   && !_deleted && _catalogNotices.Count > 0 && BridgeUsable
                                   && _attachedRunner is not null;

    /// <summary>
    /// Creating or Created from a new runner triggers BeginAttach; the same runner only updates
    /// state; Unavailable and Detached end the attachment, and any other state is ignored.
    /// </summary>
    public void OnHostStatusChanged(EmbeddedHostStatus status, IEmbeddedScriptRunner? runner)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (_disposed) return;

        switch (status.State)
        {
            case EmbeddedHostState.Creating or EmbeddedHostState.Created:
                // A Creating or Created report without a runner is ignored.
                if (runner is null) return;
                if (ReferenceEquals(runner, _attachedRunner))
                {
                    _hostState = status.State;
                    // The runner's later Created completes the wait started when it attached
                    // during Creating.
                    if (status.State == EmbeddedHostState.Created) _hostSettled.TrySetResult(true);
                    return;
                }
                BeginAttach(runner, status.State);
                break;

            case EmbeddedHostState.Unavailable:
                EndAttach(EmbeddedHostState.Unavailable);
                // Only Unavailable marks the host unavailable; Detached just ends the attachment.
                IsHostUnavailable = true;
                break;

            case EmbeddedHostState.Detached:
                EndAttach(EmbeddedHostState.Detached);
                break;
        }
    }

    /// <summary>
    /// Carries unsaved edits over as a revision and a draft, then resets every per-host flag before
    /// handing the runner to the bridge.
    /// </summary>
    private void BeginAttach(IEmbeddedScriptRunner runner, EmbeddedHostState state)
    {
        // Requires dirty edits without a pending discard; the revision is at least 1, so no
        // snapshot gives 1 and revision 7 stays 7.
        _editsAtAttachRev = PageDirty && !_discardPending
            ? Math.Max(_bridge.LastSnapshot?.Rev ?? 0, 1)
            : null;

        // A pending draft is kept only if it carries store plan JSON.
        if (DraftPending && _bridge.LastDraft is { StorePlanJson: not null } draft)
            _planDraft = draft;

        // The new page starts clean; earlier edits survive only through the revision and draft
        // recorded above.
        PageDirty = false;
        LayoutDirty = false;
        StorePlanDirty = false;
        _lastApplied = null;

        // Polling stops before the generation changes, so nothing polls the old runner after the
        // switch.
        StopPolling();
        _attachGeneration++;
        _attachedRunner = runner;
        _hostState = state;
        _hostSettled = NewSettled();
        // A host attached already Created settles at once; one attached while Creating stays
        // pending until its own Created arrives.
        if (state == EmbeddedHostState.Created) _hostSettled.TrySetResult(true);

        _layoutLoaded = false;
        _contentLoaded = false;
        _storeLoaded = false;
        _storeSentToPage = false;
        _loadFailed = false;
        _loadLocked = false;
        _discardPending = false;
        IsHostUnavailable = false;
        PageLocked = false;
        ErrorMessage = null;
        StoreError = null;

        // The catalog and notices are cleared so nothing from the previous page shows against the
        // new one.
        _catalog = null;
        IsRefreshingCatalog = false;
        ResetNotices();

        // Scopes and host texts are re-read, picking up role or language changes since the last
        // attach.
        _hasWriteScope = ComputeWriteScope();
        HostTexts = BuildHostTexts();

        // Order: live subscriptions first, then the bridge attaches to the runner, then the load
        // flow starts.
        SubscribeLive();
        _bridge.Attach(runner);
        StartFlow();
    }
}
