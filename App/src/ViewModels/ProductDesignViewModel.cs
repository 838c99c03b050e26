using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Embedded;
using App.Services.Floorplan;
using App.Themes;
using System.Text.Json;

namespace App.ViewModels;

/// <summary>
/// The full page that builds the model of a device TYPE (<c>PRG-017-B</c>).
/// It supplies the size, shape and markings that device's placements use, and
/// nothing else; placement work stays on the map.
///
/// <para>
/// The geometry fields edit millimetres and write metre values through
/// <see cref="ProductTypeEditorViewModel.ApplyDesign"/>, which guards the record's lock.
/// The form reads from a copy of the stored design, so keys it does not show
/// survive each write. None of those values is recomputed from the others (<c>REQ-041</c>).
/// </para>
///
/// <para>
/// The preview shows this design alone. Its only write to the design runs the
/// other way: when a model is measured the measured dimensions come back and
/// are written through the same path (<c>PRG-018</c>).
/// </para>
/// </summary>
public sealed partial class ProductDesignViewModel : ObservableObject, IRoutable, IAutoSaveHost, IGuardsLeave, IDisposable
{
    public const string RouteKeyPrefix = "productDesign:";

    public static readonly IReadOnlyList<string> SwatchColors =
        ["#9AA3AD", "#6B7280", "#374151", "#E5E7EB", "#1D4ED8", "#15803D", "#B91C1C", "#B45309"];

    private const string LogTag = "ProductDesign";

    private readonly ProductTypeEditorViewModel _owner;
    private readonly ProductDesignServices _services;
    private readonly IProductDesignBridge _bridge;

    // Set while text is loaded into the fields, so only a human edit drives validation.
    private bool _suppress;
    private bool _disposed;

    // The attach state last reported by the host view, and the runner attached under it.
    // Generation counts view attachments rather than successful runners, so a stale
    // start-up flow can recognise that it belongs to nothing.
    private EmbeddedHostState _hostState = EmbeddedHostState.Creating;
    private IEmbeddedScriptRunner? _attachedRunner;
    private int _generation;

    /// <summary>
    /// Set once the start flow has configured the preview; uploads and shows wait for it.
    /// </summary>
    private bool _previewReady;

    /// <summary>
    /// Guards against subscribing twice when attachments repeat.
    /// </summary>
    private bool _liveSubscriptions;
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// The asset the pump shows next; for a refused block, its default, never the block's own
    /// geometry.
    /// </summary>
    private FloorplanAsset? _shownAsset;
    private bool _showPending;
    private bool _fitPending;
    private bool _pumping;
    private string? _lastShownId;

    // True while DoLeave fires: leaving raises CurrentLeaving, and an IGuardsLeave guard must stand by then
    // or it would vote on a leave the user has already confirmed.
    private bool _leaving;
    /// <summary>
    /// The open leave bar is asking about a host that did not settle.
    /// </summary>
    private bool _stillStarting;
    /// <summary>
    /// The user has already confirmed leaving with unapplied edits.
    /// </summary>
    private bool _leaveConfirmed;
    // True while one settle wait drives the deferred leave, so a second HoldLeave cannot start another.
    private bool _settleWaiting;
    private Action? _wantedLeave;
    /// <summary>
    /// The leave the open bar performs when confirmed.
    /// </summary>
    private Action? _pendingLeave;

    // Built at the view's composition root, because only the code-behind can see the picker that builds them.
    private Func<Task<ModelPick?>>? _pickModel;
    private Action? _recreateHost;

    private FloorplanDesign _design = new FloorplanDesign();
    private DesignTexts _applied = new DesignTexts("", "", "", "", "", "", "", "", "", "", "");

    // Every browser boundary is awaited by at most one task.
    private Task _flowTask = Task.CompletedTask;
    private Task _reconfigureTask = Task.CompletedTask;
    private Task _leaveTask = Task.CompletedTask;
    private Task _pumpTask = Task.CompletedTask;

    // Completes when the current view attachment settles. It restarts with every attachment, so
    // a host that falls back during its own creation waits on the attachment it is creating.
    private TaskCompletionSource<bool> _hostSettled = NewSettled();

    [ObservableProperty] private string _widthText = "";
    [ObservableProperty] private string _depthText = "";
    [ObservableProperty] private string _heightText = "";
    [ObservableProperty] private string _elevationText = "";
    [ObservableProperty] private string _colorText = "";
    [ObservableProperty] private string _groupText = "";
    [ObservableProperty] private string _mount = "floor";
    [ObservableProperty] private string _shape = "box";
    [ObservableProperty] private string _basis = "";
    [ObservableProperty] private string _sourceUrl = "";
    [ObservableProperty] private string _sourceNote = "";
    [ObservableProperty] private string _summaryText = "";

    /// <summary>Per-field errors. Null when no error.</summary>
    [ObservableProperty] private string? _widthError;
    [ObservableProperty] private string? _depthError;
    [ObservableProperty] private string? _heightError;
    [ObservableProperty] private string? _elevationError;
    [ObservableProperty] private string? _colorError;
    [ObservableProperty] private string? _groupError;
    [ObservableProperty] private string? _mountError;
    [ObservableProperty] private string? _shapeError;
    [ObservableProperty] private string? _sourceError;
    [ObservableProperty] private string? _modelError;

    /// <summary>A failure about the whole design: the prop, or a state that
    /// cannot be changed. Drawn above the form.</summary>
    [ObservableProperty] private string? _designError;

    [ObservableProperty] private bool _hasDesign;
    [ObservableProperty] private bool _hasModel;
    [ObservableProperty] private bool _isConfirmingRemove;
    [ObservableProperty] private bool _isConfirmingLeave;
    [ObservableProperty] private bool _isUploading;
    [ObservableProperty] private bool _isPreviewStarting;

    [ObservableProperty] private string? _previewNotice;
    [ObservableProperty] private bool _isHostUnavailable;

    /// <summary>A confirmation of what was applied, such as a size taken from a model.
    /// Null when there is none.</summary>
    [ObservableProperty] private string? _statusMessage;

    /// <summary>
    /// The texts of the host's fallback page.
    /// Refreshed when the label language changes.
    /// </summary>
    [ObservableProperty] private EmbeddedHostTexts _hostTexts;

    [ObservableProperty] private IReadOnlyList<DesignChoice> _groupChips;

    /// <summary>
    /// The selected editor tab; the geometry layout follows it.
    /// </summary>
    [ObservableProperty] private int _selectedEditorTabIndex;

    public ProductDesignViewModel(ProductTypeEditorViewModel owner, ProductDesignServices? services = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        _services = services ?? new ProductDesignServices();
        _bridge = _services.Bridge ?? new ScriptProductDesignBridge();

        // A blank or whitespace key routes as "new".
        var tail = string.IsNullOrWhiteSpace(owner.DeviceTypeKey) ? null : owner.DeviceTypeKey.Trim();
        Route = new RouteInfo(
            RouteKeyPrefix + (tail ?? "new"),
            owner.Route.RouteKey,
            PageType.EntityDetail,
            HeaderMode.InApp,
            Localizer.Instance.Format("ProductDesign_Page_Title", DisplayName));

        _hostTexts = BuildHostTexts();
        // A swatch sets the colour text just as typing would, so it goes through the same
        // validation and write.
        Swatches = SwatchColors
            .Select(hex => new DesignChoice(hex, new RelayCommand(() => ColorText = hex)))
            .ToArray();
        _groupChips = ChipsFor(owner.GroupsInUse());
        // Built before LoadFrom, which loads it and refreshes its enabled state.
        ModelEditor = new DeviceModelEditorViewModel(
            ApplyModelParts,
            () => FieldsEnabled && HasDesign && !IsConfirmingRemove && !_disposed);
        ModelEditor.PropertyChanged += OnModelEditorChanged;
        _owner.PropertyChanged += OnOwnerChanged;
        LoadFrom(owner.CurrentFloorplan());
        _bridge.StatusChanged += OnBridgeStatusChanged;
    }

    public RouteInfo Route { get; }

    /// <summary>The model editor: assemble shapes into a device model.</summary>
    public DeviceModelEditorViewModel ModelEditor { get; }

    public AutoSaveCoordinator AutoSave => _owner.AutoSave;

    public string DisplayName =>
        !string.IsNullOrWhiteSpace(_owner.Name) ? _owner.Name.Trim()
        : !string.IsNullOrWhiteSpace(_owner.DeviceTypeKey) ? _owner.DeviceTypeKey.Trim()
        : L("ProductDesign_Page_UnnamedProduct");

    public Func<Task<ModelPick?>>? PickModel
    {
        get => _pickModel;
        set
        {
            if (_pickModel == value) return;
            _pickModel = value;
            UploadModelCommand.NotifyCanExecuteChanged();
        }
    }

    public Action? RecreateHost
    {
        get => _recreateHost;
        set
        {
            if (_recreateHost == value) return;
            _recreateHost = value;
            OnPropertyChanged(nameof(CanRetryPreview));
            RetryPreviewCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsMountFloor
    {
        get => Mount == "floor";
        // Only a toggle turning on changes the value; turning one off is ignored.
        set { if (value) Mount = "floor"; }
    }

    public bool IsMountWall
    {
        get => Mount == "wall";
        set { if (value) Mount = "wall"; }
    }

    public bool IsMountCeiling
    {
        get => Mount == "ceiling";
        set { if (value) Mount = "ceiling"; }
    }

    public bool IsShapeBox
    {
        get => Shape == "box";
        set { if (value) Shape = "box"; }
    }

    public bool IsShapeSafe
    {
        get => Shape == "safe";
        set { if (value) Shape = "safe"; }
    }

    public bool IsBasisNone
    {
        // An empty basis means none.
        get => Basis.Length == 0;
        set { if (value) Basis = ""; }
    }

    public bool IsBasisDatasheet
    {
        get => Basis == "datasheet";
        set { if (value) Basis = "datasheet"; }
    }

    public bool IsBasisWeb
    {
        get => Basis == "web";
        set { if (value) Basis = "web"; }
    }

    public bool IsBasisEstimate
    {
        get => Basis == "estimate";
        set { if (value) Basis = "estimate"; }
    }

    public bool HasBasis => Basis.Length > 0;

    public IReadOnlyList<DesignChoice> Swatches { get; }

    /// <summary>Groups already in use, offered as chips. Rebuilt when a design is created.</summary>
    private IReadOnlyList<DesignChoice> ChipsFor(IReadOnlyList<string> groups) =>
        groups.Select(group => new DesignChoice(group, new RelayCommand(() => GroupText = group))).ToArray();

    public bool HasGroupChips => GroupChips.Count > 0;
    public bool HasNoDesign => !HasDesign;
    public bool HasPreviewNotice => !string.IsNullOrEmpty(PreviewNotice);
    /// <remarks>
    /// False while an upload is running, so a field cannot be edited mid-measure.
    /// </remarks>
    public bool FieldsEnabled => _owner.IsEditable && !IsUploading;

    /// <remarks>
    /// Lock is a read-only state rather than a failure, so nothing announces it.
    /// </remarks>
    public bool IsRecordLocked => !_owner.IsEditable;

    /// <summary>True while <c>sizeEditable</c> is: its per-class defaults apply
    /// when no design exists and when the design still has no model, while a
    /// design that carries a model uses the measured dimensions the file
    /// supplies instead. PRG-006 R2.</summary>
    public bool SizeIsEditable => !HasModel;

    /// <summary>Whether the shape toggles may change. Locked while a model is
    /// present, like <see cref="SizeIsEditable"/>: the three dimensions and the
    /// shape travel together as one design value.</summary>
    public bool CanChooseShape => !HasModel;

    /// <summary>
    /// Base64 carries three bytes in four characters, so the length gives the model's size in KiB
    /// without decoding. For example, 100000 characters are about 75000 bytes, shown as 73.
    /// Anything under about half a KiB still reads as 1.
    /// </summary>
    public string ModelText => HasModel
        ? Localizer.Instance.Format("ProductDesign_Model_Present",
            Math.Max(1, (int)Math.Round((_design.ModelBase64?.Length ?? 0) / 4d * 3d / 1024d)))
        : Localizer.Instance["ProductDesign_Model_None"];

    /// <summary>The command states, also exposed for binding; raised together
    /// by <see cref="RaiseCommandStates"/>.</summary>
    public bool CanUpload => _owner.IsEditable && HasDesign && !IsUploading && PickModel is not null
        && _previewReady && !IsConfirmingRemove && !ModelEditor.HasUnappliedEdits;
    public bool CanRemoveModel => _owner.IsEditable && HasModel && !IsUploading && !IsConfirmingRemove
        && !ModelEditor.HasUnappliedEdits;
    public bool CanCreate => _owner.IsEditable && !HasDesign;
    public bool CanRequestRemove => _owner.IsEditable && HasDesign && !IsUploading && !IsConfirmingRemove;

    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(CanUpload));
        OnPropertyChanged(nameof(CanRemoveModel));
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(CanRequestRemove));
        UploadModelCommand.NotifyCanExecuteChanged();
        RemoveModelCommand.NotifyCanExecuteChanged();
        CreateDesignCommand.NotifyCanExecuteChanged();
        RequestRemoveDesignCommand.NotifyCanExecuteChanged();
        // Every action the editor offers rests on this page's state, so its own states cannot lag behind it.
        ModelEditor.RefreshEnabled();
    }

    partial void OnMountChanged(string value)
    {
        OnPropertyChanged(nameof(IsMountFloor));
        OnPropertyChanged(nameof(IsMountWall));
        OnPropertyChanged(nameof(IsMountCeiling));
    }

    partial void OnShapeChanged(string value)
    {
        OnPropertyChanged(nameof(IsShapeBox));
        OnPropertyChanged(nameof(IsShapeSafe));
    }

    partial void OnBasisChanged(string value)
    {
        OnPropertyChanged(nameof(IsBasisNone));
        OnPropertyChanged(nameof(IsBasisDatasheet));
        OnPropertyChanged(nameof(IsBasisWeb));
        OnPropertyChanged(nameof(IsBasisEstimate));
        OnPropertyChanged(nameof(HasBasis));
    }

    partial void OnDesignErrorChanged(string? value) => OnPropertyChanged(nameof(HasDesignError));

    partial void OnHasDesignChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoDesign));
        RaiseCommandStates();
    }

    partial void OnHasModelChanged(bool value)
    {
        OnPropertyChanged(nameof(SizeIsEditable));
        OnPropertyChanged(nameof(ModelText));
        OnPropertyChanged(nameof(CanChooseShape));
        RaiseCommandStates();
    }

    partial void OnIsConfirmingRemoveChanged(bool value) => RaiseCommandStates();

    partial void OnIsConfirmingLeaveChanged(bool value) => OnPropertyChanged(nameof(LeaveBarMessage));

    partial void OnIsUploadingChanged(bool value)
    {
        OnPropertyChanged(nameof(FieldsEnabled));
        RaiseCommandStates();
    }

    partial void OnIsPreviewStartingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRetryPreview));
        RetryPreviewCommand.NotifyCanExecuteChanged();
    }

    partial void OnPreviewNoticeChanged(string? value)
    {
        OnPropertyChanged(nameof(HasPreviewNotice));
        OnPropertyChanged(nameof(CanRetryPreview));
        RetryPreviewCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsHostUnavailableChanged(bool value) => RaiseCommandStates();

    partial void OnStatusMessageChanged(string? value) => OnPropertyChanged(nameof(StatusLine));

    partial void OnGroupChipsChanged(IReadOnlyList<DesignChoice> value) => OnPropertyChanged(nameof(HasGroupChips));

    partial void OnSelectedEditorTabIndexChanged(int value) => RefreshGeometryLayout();

    /// <summary>Removal names the values the device drops and the carried ones
    /// it keeps (<c>REQ-046</c>). Appended only when something is carried.
    /// Language-bound, so it is re-derived when the label language changes.</summary>
    public string RemoveBarMessage
    {
        get
        {
            var sentence = Localizer.Instance.Format("ProductDesign_Confirm_RemoveMessage",
                DisplayName, 0.4);
            var carried = _design.CarriedKeys;
            return carried is not null && carried.Count > 0
                ? sentence + " " + Localizer.Instance.Format("ProductDesign_Confirm_RemoveAlso",
                    string.Join(", ", carried))
                : sentence;
        }
    }

    /// <remarks>Reads from the view model rather than the owner's property, so
    /// the owner can stay a thin type that owns no design state.</remarks>
    public bool HasUnappliedEdits => !_disposed && (CurrentTexts() != _applied || ModelEditor.HasUnappliedEdits);

    /// <summary>The leave bar's texts; a host that is still starting is asked about differently.</summary>
    public string LeaveBarMessage => Localizer.Instance[_stillStarting
        ? "ProductDesign_Confirm_StillStarting" : "ProductDesign_Confirm_LeaveMessage"];

    public string LeaveBarConfirmText => Localizer.Instance[_stillStarting
        ? "ProductDesign_Confirm_LeaveAnyway" : "ProductDesign_Confirm_Leave"];

    public bool HasDesignError => !string.IsNullOrEmpty(DesignError);

    public string StatusLine => StatusMessage ?? "";

    private EmbeddedHostTexts BuildHostTexts() => new()
    {
        Browser = L("ProductDesign_Host_Browser"),
        NoRuntime = L("ProductDesign_Host_NoRuntime"),
        UnsupportedHead = L("ProductDesign_Host_UnsupportedHead"),
        NoBackend = L("ProductDesign_Host_NoBackend"),
        CreationFailed = L("ProductDesign_Host_CreationFailed"),
        PageAssetMissing = L("ProductDesign_Host_PageAssetMissing"),
        PageTooLarge = L("ProductDesign_Host_PageTooLarge"),
    };

    private static string L(string key) => Localizer.Instance[key];
    private static string F(string key, params object[] args) => Localizer.Instance.Format(key, args);

    /// <remarks>What currently stands in the fields. Compared against the applied
    /// draft rather than accumulated by the flags the edits themselves raise: a
    /// flag set by a handler cannot clear when the edit is undone, so dirtiness has
    /// to be read off the fields. Gates leaving.</remarks>
    private DesignTexts CurrentTexts() => new(
        WidthText, DepthText, HeightText, ElevationText, ColorText, GroupText,
        Mount, Shape, Basis, SourceUrl, SourceNote);

    /// <remarks>
    /// Loads the fields from a stored block, or clears them when there is none, and
    /// takes what they then hold as the applied draft.
    /// </remarks>
    /// <param name="resetModelEditor">
    /// False when only the measured dimensions changed, so the model editor keeps what it holds.
    /// </param>
    private void LoadFrom(JsonElement? block, bool resetModelEditor = true)
    {
        // A missing block and a JSON null or undefined value both mean no design.
        var present = block is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined };
        _design = present ? FloorplanDesign.FromBlock(block) : new FloorplanDesign();

        _suppress = true;
        try
        {
            WidthText = Millimetres(_design.Width);
            DepthText = Millimetres(_design.Depth);
            HeightText = Millimetres(_design.Height);
            ElevationText = Millimetres(_design.Elevation);
            ColorText = _design.Color ?? "";
            GroupText = _design.Group ?? "";
            // An unset mount loads as empty, which leaves every mount toggle off. An unset shape
            // loads as box.
            Mount = _design.Mount ?? "";
            Shape = _design.Shape ?? "box";
            Basis = _design.SourceBasis ?? "";
            SourceUrl = _design.SourceUrl ?? "";
            SourceNote = _design.SourceNote ?? "";
        }
        finally { _suppress = false; }

        HasDesign = present;
        HasModel = _design.HasModel;
        // The fields as just loaded are the clean state, so a load never counts as an edit.
        _applied = CurrentTexts();
        if (resetModelEditor)
            ModelEditor.Load(_design.ModelBase64, _design.Width ?? 0.4,
                _design.Depth ?? 0.4, _design.Height ?? 0.4,
                _design.Color ?? "#9AA3AD", _design.Shape ?? "box",
                _owner.DeviceTypeKey);

        var description = ProductDesignDescription.Of(present ? block : null,
            _owner.DeviceTypeKey, _owner.Name, _owner.Category);
        SummaryText = description.Summary;
        // A refused block stands, but its recovery default is what the preview may
        // show, never that block's own geometry (PRG-005 C2).
        _shownAsset = description.Check.Asset ?? DefaultBoxOf(description.IsRefused);

        // The stored block's own problem replaces earlier errors, so a refused block is marked as
        // soon as it loads.
        ClearErrors();
        if (description.Check.Problem is { } problem)
            ShowProblem(description.Check.Field, problem);

        OnPropertyChanged(nameof(ModelText));
        OnPropertyChanged(nameof(FieldsEnabled));
        RaiseCommandStates();
    }

    /// <summary>
    /// The uniform default for the displayed symbol of a refused design. Built on the same
    /// path as a never-built value, so nothing from the refused block reaches the bridge.
    /// </summary>
    private FloorplanAsset? DefaultBoxOf(bool refused)
    {
        var fresh = FloorplanDesign.Check(null, _owner.DeviceTypeKey, _owner.Name, _owner.Category).Asset;
        return refused && fresh is not null ? fresh with { SizeBasis = "refused" } : fresh;
    }

    /// <summary>Metres in a stored block become millimetre text. Null and
    /// non-finite metres read as empty text.</summary>
    internal static string Millimetres(double? metres)
    {
        if (metres is not { } m || !double.IsFinite(m)) return "";
        // Rounded to three decimals of a millimetre and written with the invariant '.' in any
        // locale. For example, 0.4 m gives "400", 0.12345 m gives "123.45" and 1.5e-7 m gives "0".
        return Math.Round(m * 1000.0, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);
    }

    // Every edit of a field arrives here as a property change and drives validation.
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (_suppress || _disposed) return;
        // The override sees every change this class raises, computed ones included, so only the
        // eleven editable fields are let through.
        if (e.PropertyName is not null && FieldNames.Contains(e.PropertyName)) OnFieldEdited();
    }

    private static readonly HashSet<string> FieldNames = new(StringComparer.Ordinal)
    {
        nameof(WidthText), nameof(DepthText), nameof(HeightText), nameof(ElevationText),
        nameof(ColorText), nameof(GroupText), nameof(Mount), nameof(Shape),
        nameof(Basis), nameof(SourceUrl), nameof(SourceNote),
    };

    /// <summary>
    /// Re-validates every field, shows the errors when there are any, and writes
    /// only when the whole design is valid: a bad value can never reach the prop.
    /// </summary>
    private void OnFieldEdited()
    {
        if (!HasDesign || IsUploading) return; // fields are locked until the design exists

        // Any edit withdraws the last confirmation, such as a size taken from a model.
        StatusMessage = null;
        // A locked record gets one design-wide error in place of field errors, and nothing is
        // written.
        if (!_owner.IsEditable)
        {
            ClearErrors();
            DesignError = L("ProductDesign_Error_NotEditable");
            return;
        }

        var problems = new Dictionary<string, string>(StringComparer.Ordinal);
        var design = Read(problems);
        // All parse problems are shown at once. The design check runs only when every number
        // reads.
        if (problems.Count > 0)
        {
            ClearErrors();
            foreach (var (fld, sentence) in problems) ShowProblem(fld, sentence);
            return;
        }

        var block = design.ToBlock();
        var check = FloorplanDesign.Check(block, _owner.DeviceTypeKey, _owner.Name, _owner.Category);
        if (!check.IsValid)
        {
            ClearErrors();
            ShowProblem(check.Field, check.Problem!);
            return;
        }

        // A plain edit never refits the preview unless the model's presence changes.
        Apply(block, check, fit: false);
    }

    /// <remarks>
    /// Numbers are parsed against the active locale first, so a value that
    /// reads back in the form that was shown is kept as shown (<c>PRG-015</c>);
    /// the invariant culture is the fallback. A value neither accepts is held as an
    /// error and never reaches the prop; see PRG-017-B Postconditions.
    /// </remarks>
    private FloorplanDesign Read(Dictionary<string, string> problems)
    {
        var design = _design.Clone();

        if (!design.HasModel)
        {
            // The dimension fields are not editable while a model is present,
            // matching sizeEditable; their text stays whatever it was. The
            // shape toggles are locked on the same condition, so the design's
            // stored shape is carried over from the clone, keeping the
            // dimensions and the shape in one coherent design value.
            design.Width = Metres(WidthText, "width", problems);
            design.Depth = Metres(DepthText, "depth", problems);
            design.Height = Metres(HeightText, "height", problems);
            design.Shape = Shape;
        }

        design.Elevation = Metres(ElevationText, "elevation", problems);
        design.Color = Trimmed(ColorText);
        design.Group = Trimmed(GroupText);
        // An empty mount is stored as absent.
        design.Mount = Mount.Length == 0 ? null : Mount;
        design.SourceBasis = Basis.Length == 0 ? null : Basis;
        // Without a basis, the URL and note are dropped from the design, though their text stays
        // in the fields.
        design.SourceUrl = design.SourceBasis is null ? null : Trimmed(SourceUrl);
        design.SourceNote = design.SourceBasis is null ? null : Trimmed(SourceNote);
        return design;
    }

    private static string? Trimmed(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static double? Metres(string text, string field, Dictionary<string, string> problems)
    {
        var trimmed = text.Trim();
        // Blank text means no value, not an error.
        if (trimmed.Length == 0) return null;

        // NumberStyles.Float allows a sign, a decimal point and an exponent, but no group
        // separator. So "1,500" fails in a locale whose decimal point is '.', fails the invariant
        // parse too, and becomes an error rather than a number.
        if ((double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ||
             double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            && double.IsFinite(value))
        {
            // Millimetre text becomes metres: "400" gives 0.4. Zero and negative values pass here;
            // their range is left to the design check.
            return value / 1000.0;
        }

        problems[field] = L("ProductDesign_Error_NotANumber");
        return null;
    }

    /// <summary>
    /// When the owner refuses the write, the draft and the stored design stay as they were, so the
    /// edits still count as unapplied.
    /// </summary>
    private void Apply(JsonElement block, FloorplanDesignCheck check, bool fit)
    {
        if (!_owner.ApplyDesign(block))
        {
            ClearErrors();
            DesignError = L("ProductDesign_Error_NotEditable");
            return;
        }

        // Rebuilt from the block just written, so what the page holds matches what was stored.
        _design = FloorplanDesign.FromBlock(block);
        // Without a model, the editor follows the written sizes. A present model is left as the
        // editor holds it.
        if (!_design.HasModel)
            ModelEditor.Load(null, _design.Width ?? 0.4,
                _design.Depth ?? 0.4, _design.Height ?? 0.4,
                _design.Color ?? "#9AA3AD", _design.Shape ?? "box",
                _owner.DeviceTypeKey);
        // Taken only after a successful write, so the fields count as clean again.
        _applied = CurrentTexts();
        _shownAsset = check.Asset;
        ClearErrors();

        var wasModelled = HasModel;
        HasModel = _design.HasModel;
        if (wasModelled != HasModel) fit = true; // dimension fields lock either way round

        SummaryText = ProductDesignDescription.Of(block, _owner.DeviceTypeKey, _owner.Name, _owner.Category).Summary;
        OnPropertyChanged(nameof(ModelText));
        ScheduleShow(fit);
    }

    private void ClearErrors()
    {
        GroupError = null;
        WidthError = DepthError = HeightError = ElevationError = ColorError = null;
        DesignError = null;
        MountError = ShapeError = SourceError = ModelError = null;
    }

    private void ShowProblem(string field, string sentence)
    {
        switch (field)
        {
            case "width": WidthError = sentence; break;
            case "depth": DepthError = sentence; break;
            case "height": HeightError = sentence; break;
            case "elevation": ElevationError = sentence; break;
            case "color": ColorError = sentence; break;
            case "group": GroupError = sentence; break;
            case "mount": MountError = sentence; break;
            case "shape": ShapeError = sentence; break;
            case "source": SourceError = sentence; break;
            case "model": ModelError = sentence; break;
            default: DesignError = sentence; break; // the design as a whole
        }
    }

    // --- the commands ------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void CreateDesign()
    {
        if (!CanCreate) return; // the editor may have restored a design since the button was drawn

        // The class's defaults are keyed on the shown category, or Other when none is shown.
        var category = _owner.Category?.Trim();
        var block = FloorplanDesign.CreateDefault(string.IsNullOrEmpty(category) ? "Other" : category).ToBlock();
        var check = FloorplanDesign.Check(block, _owner.DeviceTypeKey, _owner.Name, _owner.Category);
        if (!check.IsValid)
        {
            // Never store a default the check refuses.
            ClearErrors();
            ShowProblem(check.Field, check.Problem!);
            return;
        }
        if (!_owner.ApplyDesign(block))
        {
            DesignError = L("ProductDesign_Error_NotEditable");
            return;
        }

        LoadFrom(block);
        // Rebuilt from the current usage.
        GroupChips = ChipsFor(_owner.GroupsInUse());
        StatusMessage = null;
        ScheduleShow(fit: true);
    }

    [RelayCommand(CanExecute = nameof(CanRequestRemove))]
    private void RequestRemoveDesign()
    {
        if (!CanRequestRemove) return;
        OnPropertyChanged(nameof(RemoveBarMessage)); // the carried keys may have changed
        IsConfirmingRemove = true;
    }

    [RelayCommand]
    private void ConfirmRemoveDesign()
    {
        // The bar closes before the write, whether or not the write is accepted.
        IsConfirmingRemove = false;
        if (!_owner.ApplyDesign(null))
        {
            DesignError = L("ProductDesign_Error_NotEditable");
            return;
        }

        // Clears the fields and turns the page to its no-design state.
        LoadFrom(null);
        StatusMessage = null;
        ScheduleShow(fit: true);
    }

    [RelayCommand]
    private void CancelRemoveDesign() => IsConfirmingRemove = false;

    [RelayCommand(CanExecute = nameof(CanUpload))]
    private async Task UploadModelAsync()
    {
        if (!CanUpload || PickModel is null) return;
        // Taken before the picker opens. If a new attachment arrives while the dialog is up, the
        // upload turns stale at the check after the pump wait.
        var generation = _generation;
        IsUploading = true;
        ClearErrors();
        StatusMessage = null;

        try
        {
            ModelPick? pick;
            try { pick = await PickModel(); }
            catch (Exception exception)
            {
                AppLog.Instance.Error(LogTag, "The model file picker failed", exception);
                ModelError = F("ProductDesign_Error_PickerFailed", exception.Message);
                return;
            }
            // A cancelled pick ends the upload without an error.
            if (pick is null || _disposed) return;

            // A file beyond the cap is refused outright and the previous model stays as it was.
            if (pick.Truncated || pick.Bytes.Length > 75000)
            {
                ModelError = F("ProductDesign_Error_ModelTooLarge", pick.Name, 75000);
                return;
            }

            // The clone gets only the model at first. Its dimensions are replaced by the measured
            // ones once the preview has read the model.
            var candidate = _design.Clone();
            candidate.ModelBase64 = Convert.ToBase64String(pick.Bytes);

            var tentative = FloorplanDesign.Check(candidate.ToBlock(), _owner.DeviceTypeKey, _owner.Name, _owner.Category);
            if (!tentative.IsValid)
            {
                if (tentative.Field == "model") ModelError = F("ProductDesign_Error_ModelRefused", pick.Name, tentative.Problem!);
                else ShowProblem(tentative.Field, tentative.Problem!);
                return;
            }

            // Nothing is written until the preview has shown and measured the model;
            // a show already in flight finishes first.
            await WaitForPumpAsync();
            if (_disposed || generation != _generation || !_previewReady)
            {
                ModelError = L("ProductDesign_Error_ModelNeedsPreview");
                return;
            }

            // The candidate is shown with a fit, so the preview measures it before anything is
            // written.
            var shown = await _bridge.ShowDesignAsync(tentative.Asset!, true);
            if (!shown.IsOk)
            {
                ModelError = F("ProductDesign_Error_ModelPreviewRefused", pick.Name, Describe(shown));
                // This only marks a show as pending. The finally below restarts the debounce,
                // which puts the stored design back in place of the refused candidate.
                RestorePreview();
                return;
            }

            var state = await PollForModelAsync(generation);
            if (state is null || state.Error is not null || state.Measured is null)
            {
                ModelError = state?.Error is { } reason
                    ? F("ProductDesign_Error_ModelUnreadable", pick.Name, reason)
                    : F("ProductDesign_Error_ModelNotMeasured", pick.Name);
                RestorePreview();
                return;
            }

            // Rounded before the check, so the check sees the values that will be stored.
            candidate.Width = Round(state.Measured.W);
            candidate.Depth = Round(state.Measured.D);
            candidate.Height = Round(state.Measured.H);

            var block = candidate.ToBlock();
            var checked_ = FloorplanDesign.Check(block, _owner.DeviceTypeKey, _owner.Name, _owner.Category);
            if (!checked_.IsValid)
            {
                // Measured out of range: the model is dropped whole rather than
                // stored with its dimensions, so the block still carries no model.
                ModelError = F("ProductDesign_Error_ModelRefused", pick.Name, checked_.Problem!);
                RestorePreview();
                return;
            }
            if (!_owner.ApplyDesign(block))
            {
                DesignError = L("ProductDesign_Error_NotEditable");
                RestorePreview();
                return;
            }

            LoadFrom(block);
            StatusMessage = F("ProductDesign_Status_SizeFromModel",
                candidate.Width, candidate.Depth, candidate.Height);
            // The preview already shows this asset from the measuring step, so no further show is
            // scheduled for it.
            _lastShownId = checked_.Asset!.Id;
        }
        finally
        {
            // Clearing the flag re-enables the fields and lets the pump run again. Until then
            // every requested show stays pending.
            IsUploading = false;
            // A show that waited on the upload runs now.
            if (_showPending) RestartDebounce();
        }
    }

    /// <remarks>
    /// Removing the model keeps the dimensions it supplied; they become editable again.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(CanRemoveModel))]
    private void RemoveModel()
    {
        if (!CanRemoveModel) return;

        var design = _design.Clone();
        design.ModelBase64 = null;
        var block = design.ToBlock();
        var check = FloorplanDesign.Check(block, _owner.DeviceTypeKey, _owner.Name, _owner.Category);
        if (!check.IsValid)
        {
            ClearErrors();
            ShowProblem(check.Field, check.Problem!);
            return;
        }
        if (!_owner.ApplyDesign(block))
        {
            DesignError = L("ProductDesign_Error_NotEditable");
            return;
        }

        LoadFrom(block);
        StatusMessage = null;
        ScheduleShow(fit: true);
    }

    /// <summary>
    /// Measured metres are kept to centimetres: 0.4349 becomes 0.43 and 1.2061 becomes 1.21.
    /// </summary>
    private static double Round(double metres) => Math.Round(metres, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Falls back to the failure's name when no error text is given.
    /// </summary>
    private static string Describe(BridgeResult result) =>
        !string.IsNullOrWhiteSpace(result.Error) ? result.Error! : result.Failure.ToString();

    // --- the runner lifecycle ----------------------------------------------

    /// <remarks>
    /// The host attaches when the page's view enters the tree and detaches when it leaves.
    /// </remarks>
    public void OnHostStatusChanged(EmbeddedHostStatus status, IEmbeddedScriptRunner? runner)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (_disposed) return;
        switch (status.State)
        {
            case EmbeddedHostState.Creating:
            case EmbeddedHostState.Created:
                // Creating or created without a runner gives nothing to attach, so it is ignored.
                if (runner is null) break;
                // The same runner reporting again only moves its state forward. Only a different
                // runner starts a new attachment.
                if (ReferenceEquals(runner, _attachedRunner))
                {
                    _hostState = status.State;
                    if (status.State == EmbeddedHostState.Created) _hostSettled.TrySetResult(true);
                }
                else
                    BeginAttach(runner, status.State);
                break;
            case EmbeddedHostState.Unavailable:
                EndAttach(EmbeddedHostState.Unavailable);
                IsHostUnavailable = true;
                return;
            case EmbeddedHostState.Detached:
                EndAttach(EmbeddedHostState.Detached);
                break;
        }
    }

    private void BeginAttach(IEmbeddedScriptRunner runner, EmbeddedHostState state)
    {
        // Counting the attachment first makes every flow, poll and pump still running for the
        // previous runner stale.
        _generation++;
        _attachedRunner = runner;
        _hostState = state;
        // The new source is installed before the old one completes. A leave wait woken by the old
        // source then sees a different one and waits on this attachment instead of deciding.
        var settled = _hostSettled;
        _hostSettled = NewSettled();
        // A runner reported as already created settles its attachment at once.
        if (state == EmbeddedHostState.Created) _hostSettled.TrySetResult(true);
        settled.TrySetResult(true);
        _previewReady = false;
        _lastShownId = null;
        IsHostUnavailable = false;
        PreviewNotice = null;
        HostTexts = BuildHostTexts();
        RaiseCommandStates(); // the runner the action buttons rest on just arrived
        SubscribeLive();
        _bridge.Attach(runner);
        StartFlow();
    }

    private void EndAttach(EmbeddedHostState state)
    {
        _generation++;
        _attachedRunner = null;
        _hostState = state;
        _previewReady = false;
        // A debounced show meant for the lost runner is dropped. The pump loop also stops on the
        // changed generation.
        _debounce?.Cancel();
        UnsubscribeLive();
        _bridge.Detach();
        IsPreviewStarting = false;
        // Completing the settle source lets a pending leave wait decide against a host that is
        // gone, rather than sit out its timeout.
        _hostSettled.TrySetResult(true);
        RaiseCommandStates(); // whatever was pressable resolved to a host that is gone
    }

    internal static bool ClearsViewSeams(EmbeddedHostState state, bool viewInTree) =>
        state == EmbeddedHostState.Detached && !viewInTree;

    /// <remarks>Exposed for the tests, which drive the runner behind the flow and
    /// await its settling rather than asserting on intermediate states.</remarks>
    internal Task WhenFlowSettledAsync() => _flowTask;
    internal Task WhenLeaveSettledAsync() => _leaveTask;
    internal Task WhenReconfiguredAsync() => _reconfigureTask;
    internal Task WhenPumpIdleAsync() => _pumpTask;

    private void StartFlow()
    {
        IsPreviewStarting = true;
        _flowTask = RunStartFlowAsync(_generation);
    }

    private bool Stale(int generation) => _disposed || generation != _generation;

    private async Task RunStartFlowAsync(int generation)
    {
        try
        {
            var status = await _bridge.WhenSettledAsync();
            if (Stale(generation)) return;
            // Any status other than ready ends the start. Only an unavailable bridge leaves a
            // notice, and retry is offered only while a notice stands.
            if (status != BridgeStatus.Ready)
            {
                if (status == BridgeStatus.Unavailable) PreviewNotice = UnavailableText();
                IsPreviewStarting = false;
                return;
            }

            // The theme, the editor texts and the language are delivered together, as in a later reconfigure.
            var configured = await _bridge.ConfigureAsync(
                _services.Theme(), _services.EditorStrings(), _services.Language());
            if (Stale(generation)) return;
            if (!configured.IsOk) { Quiet("ProductDesign_Preview_ConfigureFailed", configured); return; }

            var mode = await _bridge.SetModeAsync("design");
            if (Stale(generation)) return;
            if (!mode.IsOk) { Quiet("ProductDesign_Preview_ModeFailed", mode); return; }

            // Set only after configure and mode both succeed; uploads and shows depend on it.
            _previewReady = true;
            PreviewNotice = null;
            RaiseCommandStates(); // the preview owns an upload now

            await WaitForPumpAsync(); // a show already in flight must finish first
            if (Stale(generation)) return;
            // Both flags are set here, so the current design is shown with a fit whatever was
            // requested before the preview was ready.
            _showPending = true;
            _fitPending = true;
            await PumpAsync();

            // The measured values come back only through a design write (PRG-018), so a
            // model already present is asked about once the engine can answer.
            if (Stale(generation)) return;
            // A notice means the show failed, and an upload measures on its own. The stored model
            // is reconciled only when neither is the case.
            if (_design.HasModel && PreviewNotice is null && !IsUploading)
                await ReconcileMeasuredAsync(generation);
        }
        catch (Exception exception)
        {
            AppLog.Instance.Error(LogTag, "The preview start-up failed", exception);
            if (!Stale(generation)) PreviewNotice = F("ProductDesign_Preview_StartFailed", exception.Message);
        }
        finally
        {
            // A stale flow leaves this flag to the flow or detach that superseded it.
            if (!Stale(generation)) IsPreviewStarting = false;
        }
    }

    private string UnavailableText() => _bridge.UnavailableReason switch
    {
        BridgeUnavailableReason.NoResultChannel => L("ProductDesign_Preview_NoResultChannel"),
        BridgeUnavailableReason.ProtocolMismatch => L("ProductDesign_Preview_Protocol"),
        BridgeUnavailableReason.StartTimeout => L("ProductDesign_Preview_StartTimeout"),
        _ => F("ProductDesign_Preview_StartFailed", _bridge.UnavailableDetail ?? ""),
    };

    /// <remarks>
    /// Reported quietly, as a notice on the preview rather than as a toast.
    /// </remarks>
    private void Quiet(string key, BridgeResult result)
    {
        AppLog.Instance.Warn(LogTag, $"{key}: {result.Failure}{(result.Error is null ? "" : " - " + result.Error)}");
        PreviewNotice = F(key, Describe(result));
    }

    private void OnBridgeStatusChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        // An unavailable bridge ends any start still shown as in progress.
        if (_bridge.Status == BridgeStatus.Unavailable) IsPreviewStarting = false;
        OnPropertyChanged(nameof(CanRetryPreview));
        RetryPreviewCommand.NotifyCanExecuteChanged();
    }

    /// <remarks>
    /// Offered while a notice stands and there is a runner to restart or a host the view can recreate.
    /// </remarks>
    public bool CanRetryPreview => !_disposed && !IsPreviewStarting && HasPreviewNotice
        && (_attachedRunner is not null || RecreateHost is not null);

    [RelayCommand(CanExecute = nameof(CanRetryPreview))]
    private void RetryPreview()
    {
        if (!CanRetryPreview) return;
        PreviewNotice = null;
        if (_attachedRunner is not null && _bridge.Status == BridgeStatus.Ready)
        {
            // The new generation orphans the failed flow, so its late results are ignored.
            _generation++;
            _previewReady = false;
            StartFlow();
            return;
        }
        // Without a ready runner, only the view can build a new host; that host's attachment then
        // starts a flow.
        RecreateHost?.Invoke();
    }

    // --- preview pump ------------------------------------------------------

    private void ScheduleShow(bool fit)
    {
        _showPending = true;
        _fitPending |= fit;
        // The request is recorded even when it cannot run yet; the start flow and the end of an
        // upload pick it up. Fit is ORed in, so a later show without a fit cannot cancel an
        // earlier one that asked for it.
        if (!_previewReady || IsUploading || _disposed) return;
        RestartDebounce();
    }

    private void RestartDebounce()
    {
        if (_disposed) return;
        // Each request cancels the previous wait, so a burst of edits within the debounce period
        // produces one pump.
        _debounce?.Cancel();
        var cts = new CancellationTokenSource();
        _debounce = cts;
        _ = DebouncedPumpAsync(cts);
    }

    private async Task DebouncedPumpAsync(CancellationTokenSource cts)
    {
        try { await _services.Delay(_services.Debounce, cts.Token); }
        catch (OperationCanceledException) { return; }
        // The delay can complete just as the token is cancelled. This check drops a superseded
        // wait in either case.
        if (cts.IsCancellationRequested || _disposed) return;
        await PumpAsync();
    }

    private Task PumpAsync()
    {
        // Only one pump runs at a time. A caller that arrives mid-pump gets the running task, and
        // that pump's next pass picks up the pending flags it set.
        if (_pumping) return _pumpTask;
        _pumping = true;
        _pumpTask = PumpCoreAsync();
        return _pumpTask;
    }

    private async Task PumpCoreAsync()
    {
        var generation = _generation;
        try
        {
            // The flags are read again on every pass, so any number of show requests made during
            // one await collapse into one further show of the newest asset. An upload, a lost
            // preview or a new attachment ends the loop with the request still pending.
            while (_showPending && !_disposed && _previewReady && !IsUploading && generation == _generation)
            {
                // Cleared before the await, so a request raised while the bridge works sets them
                // again and is not lost.
                _showPending = false;
                var fit = _fitPending;
                _fitPending = false;

                // Read when showing, not when the show was scheduled. Intermediate edits are
                // skipped and only the latest asset reaches the bridge.
                var asset = _shownAsset;
                if (asset is null) break;

                var result = await _bridge.ShowDesignAsync(asset, fit);
                if (Stale(generation)) break;
                if (!result.IsOk)
                {
                    Quiet("ProductDesign_Preview_ShowFailed", result);
                    // A failed show ends the pump with nothing pending. The next scheduled show
                    // starts it again.
                    return;
                }
                _lastShownId = asset.Id;
                if (PreviewNotice is not null && !IsPreviewStarting) PreviewNotice = null;
            }
        }
        catch (Exception exception)
        {
            AppLog.Instance.Error(LogTag, "Showing the design failed", exception);
            if (!Stale(generation))
                PreviewNotice = F("ProductDesign_Preview_ShowFailed", exception.Message);
        }
        finally { _pumping = false; }
    }

    private async Task WaitForPumpAsync()
    {
        try { await _pumpTask; } catch { /* failures are reported where they arise */ }
    }

    private void RestorePreview()
    {
        _showPending = true;
        _fitPending = true;
    }

    // --- measuring (PRG-018) -----------------------------------------------

    private async Task<DesignState?> PollForModelAsync(int generation)
    {
        // The timeout is spread over fixed waits. A 3000 ms timeout with a 250 ms interval gives
        // 12 polls, and 1000 ms with 300 ms rounds up to 4. An interval under 1 ms counts as 1 ms,
        // and at least one poll is always made.
        var polls = Math.Max(1,
            (int)Math.Ceiling(_services.MeasureTimeout.TotalMilliseconds
                              / Math.Max(1, _services.MeasurePollInterval.TotalMilliseconds)));

        for (var i = 0; i < polls; i++)
        {
            var state = await _bridge.GetDesignStateAsync();
            // A failed state request counts as no measurement.
            if (Stale(generation) || !state.IsOk) return null;
            // Ready can arrive with no measured size; the callers treat that as unmeasured.
            if (state.Value!.Error is not null || state.Value.Ready) return state.Value;

            // This wait takes no token. Staleness is caught by the check after the next state
            // request.
            try { await _services.Delay(_services.MeasurePollInterval, CancellationToken.None); }
            catch (OperationCanceledException) { return null; }
        }
        return null;
    }

    /// <summary>Re-applies the engine's reading of a stored model, but only once
    /// it has formed one of its own: the stored metres are
    /// never replaced while the engine has nothing definite to give.</summary>
    private async Task ReconcileMeasuredAsync(int generation)
    {
        var state = await PollForModelAsync(generation);
        if (Stale(generation) || state is null) return;
        if (state.Error is not null)
        {
            PreviewNotice = F("ProductDesign_Preview_ModelUnreadable", state.Error);
            return;
        }

        var measured = state.Measured;
        // Checked again after polling, because the model may have been removed in the meantime.
        if (measured is null || !_design.HasModel) return;

        var width = Round(measured.W);
        var depth = Round(measured.D);
        var height = Round(measured.H);
        // Nothing is written when the stored values already match, so starting the preview does
        // not rewrite an unchanged design.
        if (Same(_design.Width, width) && Same(_design.Depth, depth) && Same(_design.Height, height)) return;

        var candidate = _design.Clone();
        candidate.Width = width;
        candidate.Depth = depth;
        candidate.Height = height;

        var block = candidate.ToBlock();
        var check = FloorplanDesign.Check(block, _owner.DeviceTypeKey, _owner.Name, _owner.Category);
        if (!check.IsValid)
        {
            ModelError = F("ProductDesign_Error_MeasuredRefused", width, depth, height, check.Problem!);
            return;
        }
        // A refused write leaves the stored values and the fields as they were, and no error is
        // shown.
        if (!_owner.ApplyDesign(block)) return;

        LoadFrom(block, resetModelEditor: false);
        StatusMessage = F("ProductDesign_Status_SizeFromModel", width, depth, height);
    }

    /// <summary>
    /// Values that round to the same centimetre count as equal: 0.43 against 0.434 is the same,
    /// 0.43 against 0.44 is not. A null stored value never matches, so measured values are always
    /// written over it.
    /// </summary>
    private static bool Same(double? stored, double measured) => stored is { } value && Math.Abs(value - measured) < 0.005;

    // --- follow language and theme -----------------------------------------

    private void SubscribeLive()
    {
        if (_liveSubscriptions) return;
        _liveSubscriptions = true;
        Localizer.Instance.LanguageChanged += OnLanguageChanged;
        ThemeManager.Instance.PropertyChanged += OnThemeChanged;
    }

    private void UnsubscribeLive()
    {
        if (!_liveSubscriptions) return;
        _liveSubscriptions = false;
        Localizer.Instance.LanguageChanged -= OnLanguageChanged;
        ThemeManager.Instance.PropertyChanged -= OnThemeChanged;
    }

    /// <remarks>
    /// Exposed so the tests can assert the subscription is released at detach.
    /// </remarks>
    internal bool IsListeningForChanges => _liveSubscriptions;

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        HostTexts = BuildHostTexts(); // the fallback page carries these as bound texts
        ModelEditor.RefreshLocalization();
        OnPropertyChanged(nameof(ModelText));
        OnPropertyChanged(nameof(RemoveBarMessage));

        OnPropertyChanged(nameof(LeaveBarMessage));
        OnPropertyChanged(nameof(LeaveBarConfirmText));

        // The summary is re-derived in the label language.
        SummaryText = ProductDesignDescription.Of(_owner.CurrentFloorplan(),
            _owner.DeviceTypeKey, _owner.Name, _owner.Category).Summary;
        // The latest reconfigure replaces the task the tests await.
        _reconfigureTask = ReconfigureAsync();
    }

    internal void OnThemeChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the current theme reconfigures the preview.
        if (e.PropertyName == nameof(ThemeManager.CurrentTheme)) _reconfigureTask = ReconfigureAsync();
    }

    private async Task ReconfigureAsync()
    {
        try
        {
            if (_disposed || !_previewReady) return; // a fresh start carries the current values itself
            var generation = _generation;
            var result = await _bridge.ConfigureAsync(_services.Theme(), _services.EditorStrings(), _services.Language());
            if (!result.IsOk && !Stale(generation)) Quiet("ProductDesign_Preview_ConfigureFailed", result);
        }
        catch (Exception exception)
        {
            AppLog.Instance.Error(LogTag, "Re-configuring the preview failed", exception);
        }
    }

    // --- leaving (PRG-017-B R8; guard contract PRG-013-D) -------------------

    public bool HoldLeave(Action leave)
    {
        ArgumentNullException.ThrowIfNull(leave);
        if (_leaving || _disposed) return false;
        // Recorded before the checks, so the settle wait, which reads it later, goes to the newest
        // request. It is cleared again when nothing holds the leave.
        _wantedLeave = leave;

        // A confirmation already on stage absorbs the request; confirming will leave
        // wherever that request last asked to go, so there is exactly one place.
        if (IsConfirmingLeave)
        {
            _pendingLeave = leave;
            return true;
        }

        // A host still creating: wait for it to settle before deciding, with one settle wait at a time.
        if (_hostState == EmbeddedHostState.Creating)
        {
            // Only one settle wait runs. A later request just replaces the target that wait will
            // read.
            if (!_settleWaiting) _leaveTask = LeaveWhenSettledAsync();
            return true;
        }

        // Unapplied edits ask before leaving.
        if (HasUnappliedEdits) { AskLeave(stillStarting: false); return true; }

        _wantedLeave = null;
        return false;
    }

    private async Task LeaveWhenSettledAsync()
    {
        _settleWaiting = true;
        try { await WaitForSettleThenDecideAsync(); }
        finally { _settleWaiting = false; }
    }

    private async Task WaitForSettleThenDecideAsync()
    {
        var timedOut = false;
        // The timeout bounds the whole wait, across every attachment that restarts it.
        using var cts = new CancellationTokenSource(_services.HostSettleTimeout);
        try
        {
            while (_hostState == EmbeddedHostState.Creating && !_disposed)
            {
                var settled = _hostSettled;
                await settled.Task.WaitAsync(cts.Token);
                // A later attach restarted the wait, or the host settled: keep waiting or stop.
                if (!ReferenceEquals(settled, _hostSettled) || _hostState != EmbeddedHostState.Creating)
                    continue;
                timedOut = true;
                break;
            }
        }
        catch (OperationCanceledException) { timedOut = true; }

        // KeepEditing clears the target, so a wait that ends after a decline does nothing.
        if (_disposed || _wantedLeave is not { } want) return;
        // A confirmation counts for this one decision only.
        var confirmed = _leaveConfirmed;
        _leaveConfirmed = false;

        // A host that did not settle in time is asked about as still starting. Confirming that
        // prompt leaves without waiting again.
        if (timedOut) { AskLeave(stillStarting: true); return; }

        // A leave the user already confirmed is not asked about again.
        if (HasUnappliedEdits && !confirmed) { AskLeave(stillStarting: false); return; }

        _wantedLeave = null;
        DoLeave(want);
    }

    private void AskLeave(bool stillStarting)
    {
        // A new prompt needs a new answer, so an earlier confirmation is dropped.
        _leaveConfirmed = false;
        _stillStarting = stillStarting;
        _pendingLeave = _wantedLeave;
        OnPropertyChanged(nameof(LeaveBarMessage)); // rides with the confirmation
        OnPropertyChanged(nameof(LeaveBarConfirmText));
        IsConfirmingLeave = true;
    }

    /// <remarks>
    /// Marks the leave as in flight, so <see cref="HoldLeave"/> does not guard a leave already decided.
    /// </remarks>
    private void DoLeave(Action leave)
    {
        _leaving = true;
        try { leave(); }
        finally { _leaving = false; }
    }

    [RelayCommand]
    private void ConfirmLeave()
    {
        if (_disposed || !IsConfirmingLeave) return;
        // The bar may have absorbed later requests; the newest one wins.
        var chosen = _pendingLeave ?? _wantedLeave;
        var stillStarting = _stillStarting;
        _stillStarting = false;
        _pendingLeave = null;
        _wantedLeave = null;
        IsConfirmingLeave = false;
        if (chosen is null) return;

        // A host still creating is waited for before leaving, unless the prompt was about that very wait.
        if (_hostState == EmbeddedHostState.Creating && !stillStarting)
        {
            _wantedLeave = chosen;
            _leaveConfirmed = true; // the user answered this prompt; do not ask again
            if (!_settleWaiting) _leaveTask = LeaveWhenSettledAsync();
            return;
        }
        DoLeave(chosen);
    }

    [RelayCommand]
    private void KeepEditing()
    {
        IsConfirmingLeave = false;
        _stillStarting = false;
        _leaveConfirmed = false;
        _pendingLeave = null;
        _wantedLeave = null; // one chance to decline per guarded leave
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _debounce?.Cancel();
        UnsubscribeLive();
        _bridge.StatusChanged -= OnBridgeStatusChanged;
        _owner.PropertyChanged -= OnOwnerChanged;
        ModelEditor.PropertyChanged -= OnModelEditorChanged;
        // Completing the settle source ends a pending leave wait, which then returns without
        // leaving.
        _hostSettled.TrySetResult(true);
    }

    /// <summary>
    /// Continuations run asynchronously, so a leave wait resumed by TrySetResult never runs inside
    /// BeginAttach, EndAttach or Dispose before they finish their own updates.
    /// </summary>
    private static TaskCompletionSource<bool> NewSettled() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    // --- the model-editing disclosure --------------------------------------

    /// <summary>True while the model editor's own working surface owns the tab.</summary>
    public bool IsGeometryEditing => SelectedEditorTabIndex == 0 && ModelEditor.IsGeometryEditing;

    public int FieldsRowSpan => IsGeometryEditing ? 2 : 1;
    public int FieldsColumnSpan => IsGeometryEditing ? 2 : 1;
    /// <summary>
    /// Outside geometry editing the fields are capped at 340; infinity lifts the cap.
    /// </summary>
    public double FieldsMaxHeight => IsGeometryEditing ? double.PositiveInfinity : 340;

    /// <summary>
    /// Lets the grid hand the design fields the row's height once the editor lifts the cap and
    /// spans their column too, instead of allotting each one's own height to the row.
    /// </summary>
    private void RefreshGeometryLayout()
    {
        OnPropertyChanged(nameof(IsGeometryEditing));
        OnPropertyChanged(nameof(FieldsRowSpan));
        OnPropertyChanged(nameof(FieldsColumnSpan));
        OnPropertyChanged(nameof(FieldsMaxHeight));
    }

    private void OnOwnerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the record's editability changes what this page offers.
        if (e.PropertyName != nameof(ProductTypeEditorViewModel.IsEditable)) return;
        OnPropertyChanged(nameof(FieldsEnabled));
        OnPropertyChanged(nameof(IsRecordLocked));
        RaiseCommandStates();
    }

    private void OnModelEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceModelEditorViewModel.IsGeometryEditing))
        {
            RefreshGeometryLayout();
            return;
        }
        if (e.PropertyName != nameof(DeviceModelEditorViewModel.HasUnappliedEdits)) return;

        // Unapplied model edits hold back both model commands.
        OnPropertyChanged(nameof(HasUnappliedEdits));
        OnPropertyChanged(nameof(CanUpload));
        OnPropertyChanged(nameof(CanRemoveModel));
        UploadModelCommand.NotifyCanExecuteChanged();
        RemoveModelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds the assembled parts into a model, checks it as the upload path checks a chosen
    /// file, then writes the model and its dimensions as one value
    /// through <see cref="ProductTypeEditorViewModel.ApplyDesign"/>.
    /// </summary>
    private string? ApplyModelParts(IReadOnlyList<DeviceModelPart> parts)
    {
        // Returns null on success, or the message the editor should show.
        if (!FieldsEnabled || !HasDesign || IsConfirmingRemove || _disposed)
            return L("ProductDesign_Error_NotEditable");

        // The fields are read first, so a bad field is reported before the build.
        var problems = new Dictionary<string, string>(StringComparer.Ordinal);
        var design = Read(problems);
        // Only the first field problem is returned.
        if (problems.Count > 0) return problems.Values.First();

        DeviceModelBuild built;
        try { built = DeviceModelBuilder.Build(parts); }
        catch (ArgumentException exception) { return F("DeviceModel_Error_Build", exception.Message); }

        design.ModelBase64 = Convert.ToBase64String(built.Bytes);
        design.Width = built.Width;
        design.Depth = built.Depth;
        design.Height = built.Height;

        var block = design.ToBlock();
        var check = FloorplanDesign.Check(block, _owner.DeviceTypeKey, _owner.Name, _owner.Category);
        if (!check.IsValid) return check.Problem;

        Apply(block, check, fit: false);

        // The fields show the built dimensions without counting as an edit.
        _suppress = true;
        try
        {
            WidthText = Millimetres(built.Width);
            DepthText = Millimetres(built.Depth);
            HeightText = Millimetres(built.Height);
        }
        finally { _suppress = false; }

        // Taken again because the field texts changed after Apply took its snapshot.
        _applied = CurrentTexts();
        StatusMessage = null;
        // HasUnappliedEdits is computed, so bindings learn of the new clean state only through
        // this call.
        OnPropertyChanged(nameof(HasUnappliedEdits));
        return null;
    }

    /// <summary>
    /// Record equality compares all eleven texts; that comparison is what dirtiness rests on.
    /// </summary>
    private sealed record DesignTexts(
        string Width, string Depth, string Height, string Elevation, string Color, string Group,
        string Mount, string Shape, string Basis, string Url, string Note);
}
