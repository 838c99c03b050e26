/*
 * Backs a form that creates or edits one content page of a fixed type, turning typed fields and
 * row collections into a JSON body and back. LoadAsync fetches the working copy, and
 * PopulateFromBody fills the fields while keeping the whole body in _preservedBody. BuildBody
 * rebuilds the body by laying the form-owned keys over the preserved ones. An autosave coordinator
 * watches the field names and DraftRevision, compares DraftSignature with _committedDraft, and
 * saves through CommitDraftAsync; it only starts after a successful load or a first save. Zones
 * arrive on their own task, so ApplyZoneOptions relabels the loaded zone text and re-commits the
 * baseline.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// Creates and edits a Concierge content page of one of the eight concierge-capable types
/// (<c>markdown</c>, <c>embed</c>, <c>department</c>, <c>offers</c>, <c>coupons</c>,
/// <c>wayfinding</c>, <c>assist</c>, <c>menu</c>).
///
/// All types save the same way: <c>{ type, title: { nb, en }, body }</c>, where <c>body</c>
/// carries the content keys this editor owns for the type next to <c>mode</c> (and, for RSS,
/// <c>feed_url</c> and <c>refresh_interval</c> in seconds).
///
/// On edit the whole saved body is captured (<see cref="_preservedBody"/>) and every key the
/// form doesn't own for the active <see cref="ContentType"/> is written back untouched.
/// </summary>
public partial class PageEditorViewModel : ObservableObject, IRoutable, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// Placeholder entry at the top of the icon list meaning "no icon". EffectiveIcon and the menu
    /// entry writer both compare against it, so it is never written into a body as an icon key.
    /// </summary>
    private const string NoIcon = "(none)";

    /// <summary>
    /// Matches one or more word characters or hyphens across the whole string; .NET's \w also
    /// accepts non-ASCII letters. Validate uses it only for department zone text that neither
    /// resolves to a known zone nor equals the loaded display text. For example "dairy_2" passes
    /// and "dairy 2" fails because of the space.
    /// </summary>
    private static readonly Regex ZoneSlug = new("^[\\w-]+$", RegexOptions.Compiled);

    /// <summary>
    /// May be null. Without a host no zones load, PageOptions is the shared empty list, nothing is
    /// refreshed after a save, and a null tenant id goes to every API call.
    /// </summary>
    private readonly IConciergeContentHost? _host;
    /// <summary>
    /// The page handed in at construction. It seeds the titles, the load id and StatusLabel;
    /// nothing replaces it after a save.
    /// </summary>
    private readonly ConciergePage? _existing;
    /// <summary>
    /// Null for a new page until the first CommitDraftAsync returns an id. Its emptiness decides
    /// between create and update, and PublishAsync reads it to know what to publish.
    /// </summary>
    private string? _pageId;

    public RouteInfo Route { get; }

    /// <summary>The concierge-capable type this editor creates and edits.</summary>
    public string ContentType { get; }

    /// <summary>
    /// True when no page or a page with a blank id was passed. ApplySavedState sets it false after
    /// the first save, and DraftIsDirty stays false while it is true.
    /// </summary>
    [ObservableProperty]
    private bool _isNew;

    /// <summary>
    /// Raised only around the explicit Create and Publish commands, not around autosaves.
    /// </summary>
    [ObservableProperty]
    private bool _isSaving;

    /// <summary>The saved page's content still loads from the device API.</summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Capitalises only the first character, for example "wayfinding" becomes "Wayfinding"; an
    /// empty type gives "".
    /// </summary>
    public string ContentTypeLabel => string.IsNullOrEmpty(ContentType)
        ? ""
        : char.ToUpperInvariant(ContentType[0]) + ContentType[1..];

    /// <summary>
    /// These flags compare the type exactly and case-sensitively. For a type outside the eight,
    /// every flag is false: Validate checks only the title and RSS fields, OwnedBodyKeys is empty,
    /// and BuildBody writes no content keys.
    /// </summary>
    public bool IsDepartment => ContentType == "department";
    public bool IsOffers => ContentType == "offers";
    public bool IsCoupons => ContentType == "coupons";
    public bool IsMarkdown => ContentType == "markdown";
    public bool IsEmbed => ContentType == "embed";
    public bool IsAssist => ContentType == "assist";
    public bool IsMenu => ContentType == "menu";
    public bool IsWayfinding => ContentType == "wayfinding";

    /// <summary>
    /// Depends only on the page passed at construction. A page created in this editor therefore
    /// still reads "Draft" after its first save, even though StatusLabel is re-raised then.
    /// </summary>
    public string StatusLabel => _existing is not { IsPublished: true }
        ? "Draft"
        : $"Published v{_existing.Version}";

    /// <summary>The icon names offered for the page — the same catalogue tiles pick from, plus
    /// any off-catalogue key a loaded body carried.</summary>
    public ObservableCollection<string> IconOptions { get; }

    /// <summary>The icon the content body carries, or null when none is chosen.</summary>
    private string? EffectiveIcon
    {
        get
        {
            // Whitespace and the NoIcon placeholder both mean no icon; any other key is trimmed
            // before it goes into the body.
            if (!string.IsNullOrWhiteSpace(IconKey) && IconKey != NoIcon)
                return IconKey.Trim();
            return null;
        }
    }

    /// <summary>
    /// Menu rows pick child pages from this list. PopulateFromBody matches each loaded page_id
    /// against it at load time only.
    /// </summary>
    public ObservableCollection<ConciergePage> PageOptions => _host?.Pages ?? EmptyPages;

    /// <summary>
    /// One static empty collection shared by every editor that has no host.
    /// </summary>
    private static readonly System.Collections.ObjectModel.ObservableCollection<ConciergePage> EmptyPages = new();

    /// <summary>
    /// Every top-level key of the loaded body, cloned so the elements outlive the parsed response.
    /// Only PopulateFromBody fills it, so it stays empty for a new page and BuildBody then writes
    /// only form keys.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _preservedBody = new();

    [ObservableProperty]
    private string _titleNb = "";

    [ObservableProperty]
    private string _titleEn = "";

    [ObservableProperty]
    private string _iconKey = NoIcon;

    /// <summary>
    /// In RSS mode the type-specific checks and rebuild are skipped. The owned content keys from
    /// the loaded body pass through unchanged, and only the icon and the feed keys are rewritten.
    /// </summary>
    [ObservableProperty]
    private bool _isRssMode;

    /// <summary>
    /// Stays false until ApplyZoneOptions adds at least one zone that has both an id and a name.
    /// </summary>
    [ObservableProperty]
    private bool _hasZoneOptions;

    [ObservableProperty]
    private string _feedUrl = "";

    /// <summary>The RSS refresh interval in whole minutes (the device stores seconds).
    /// Defaults to 15.</summary>
    [ObservableProperty]
    private string _refreshMinutes = "15";

    /// <summary>The device store's named zones, by display name.</summary>
    public ObservableCollection<string> ZoneOptions { get; } = new();

    /// <summary>Zone records keyed by both their display name and their id.</summary>
    private readonly Dictionary<string, ZoneInfo> _zonesByKey = new(StringComparer.OrdinalIgnoreCase);

    // The zone identity the loaded department body carried, written back when the zone
    // field still shows the loaded value but the zone list can't resolve it.
    private string _loadedDeptZoneSlug = "";
    /// <summary>
    /// Read from "zone_id"; the slug comes from "zone" and the name from "zone_name" or "zoneName".
    /// WriteDepartmentZone uses all three to write the loaded identity back.
    /// </summary>
    private string _loadedDeptZoneId = "";
    private string _loadedDeptZoneName = "";

    // The zone text shown right after the load.
    private string _loadedDeptZoneDisplay = "";

    [ObservableProperty]
    private string _deptName = "";

    [ObservableProperty]
    private string _deptZone = "";

    [ObservableProperty]
    private string _deptCatchphrase = "";

    [ObservableProperty]
    private string _deptDescription = "";

    [ObservableProperty]
    private string _deptNotice = "";

    [ObservableProperty]
    private string _deptFunFact = "";

    /// <summary>Photo: an absolute https:// URL or a base64 data:image URI.</summary>
    [ObservableProperty]
    private string _deptPhoto = "";

    /// <summary>Optional zone floor plan: an absolute https:// URL of an SVG.</summary>
    [ObservableProperty]
    private string _deptFloorplanUrl = "";

    [ObservableProperty]
    private string _deptMapLabel = "";

    /// <summary>
    /// Each row needs a name and a price to pass Validate, and rows are saved in list order.
    /// </summary>
    public ObservableCollection<HighlightRowViewModel> Highlights { get; } = new();

    /// <summary>"Use the built-in floor plan for this zone" — writes <c>map: "builtin"</c>.</summary>
    [ObservableProperty]
    private bool _deptUseBuiltinMap;

    [ObservableProperty]
    private string _offersIntro = "";

    /// <summary>An expiry page shows the expiry fields (best-before dates and discounts);
    /// both variants write one offer list body (<c>kind</c> = "expiry" or "offers").</summary>
    [ObservableProperty]
    private bool _isExpiryVariant;

    /// <summary>
    /// Shared by both offer variants; IsExpiryVariant decides which optional fields each row
    /// writes.
    /// </summary>
    public ObservableCollection<OfferRowViewModel> OfferItems { get; } = new();

    [ObservableProperty]
    private string _couponsIntro = "";

    [ObservableProperty]
    private string _couponsNote = "";

    public ObservableCollection<CouponRowViewModel> CouponItems { get; } = new();

    /// <summary>
    /// Stored exactly as typed, without trimming, under "markdown".
    /// </summary>
    [ObservableProperty]
    private string _markdownBody = "";

    [ObservableProperty]
    private string _embedUrl = "";

    [ObservableProperty]
    private string _assistHeadline = "";

    [ObservableProperty]
    private string _assistSub = "";

    [ObservableProperty]
    private string _assistButtonLabel = "";

    [ObservableProperty]
    private string _assistConfirmTitle = "";

    [ObservableProperty]
    private string _assistConfirmText = "";

    /// <summary>The help service buttons (<c>services</c>).</summary>
    public ObservableCollection<AssistServiceRowViewModel> Services { get; } = new();

    /// <summary>The help FAQ (<c>faq</c>).</summary>
    public ObservableCollection<AssistFaqRowViewModel> Faqs { get; } = new();

    [ObservableProperty]
    private string _menuIntro = "";

    /// <summary>The child pages this menu links to (one entry per child page).</summary>
    public ObservableCollection<MenuEntryRowViewModel> MenuItems { get; } = new();

    /// <summary>The destination — a zone picked from the device store (its id is stored), or
    /// free text for a map destination id.</summary>
    [ObservableProperty]
    private string _wayDestination = "";

    /// <summary>Optional label for the destination; seeded from the chosen zone's name.</summary>
    [ObservableProperty]
    private string _wayDestinationLabel = "";

    /// <summary>The loaded body's destination and what the field showed after the load.</summary>
    private string _loadedWayDestinationRaw = "";
    private string _loadedWayDestinationDisplay = "";

    [ObservableProperty]
    private string _wayFloor = "";

    /// <summary>"Use the built-in floor plan for this destination" (<c>map: "builtin"</c>).</summary>
    [ObservableProperty]
    private bool _wayUseBuiltinMap;

    /// <summary>
    /// Rows whose text is blank stay in the form but are left out when the body is built.
    /// </summary>
    public ObservableCollection<WayStepRowViewModel> WaySteps { get; } = new();

    /// <summary>Signature of the loaded (or last saved) draft. The debounced autosave fires
    /// only while the current draft differs from it.</summary>
    private string _committedDraft = "";

    /// <summary>
    /// Set only by a successful LoadAsync or by the first save of a new page. While it is false,
    /// DraftBlockReason stops every autosave and ApplyZoneOptions does not re-commit a baseline.
    /// </summary>
    private bool _draftLoaded;

    /// <summary>
    /// LoadAsync must be called separately to fill the body fields. Until it finishes, only the
    /// titles from the passed page are shown.
    /// </summary>
    public PageEditorViewModel(IConciergeContentHost? host, string pageType, ConciergePage? existing = null)
    {
        _host = host;
        _existing = existing;
        _pageId = existing?.Id;
        ContentType = pageType;
        // A page without an id is treated as new, so it goes through create, not load.
        IsNew = existing == null || string.IsNullOrWhiteSpace(existing.Id);
        // The placeholder comes first, then the shared tile icon catalogue; PopulateFromBody may
        // append a loaded key that the catalogue lacks.
        IconOptions = new ObservableCollection<string> { NoIcon };
        foreach (var iconKey in TileRowViewModel.KnownIconKeys)
            IconOptions.Add(iconKey);
        if (existing != null)
        {
            TitleNb = existing.Title?.Nb ?? "";
            TitleEn = existing.Title?.En ?? "";
        }

        // Fields are tracked by property name. Row collections can't be tracked that way, so
        // DraftRevision stands in for every row edit. The coordinator calls DraftIsDirty,
        // CommitDraftAsync and DraftBlockReason.
        AutoSave = new AutoSaveCoordinator(this, "Concierge");
        AutoSave.Track("the page draft", AutoSaveTrigger.Debounced,
            new[]
            {
                nameof(TitleNb), nameof(TitleEn), nameof(IconKey), nameof(IsRssMode), nameof(FeedUrl),
                nameof(RefreshMinutes), nameof(DeptName), nameof(DeptZone), nameof(DeptCatchphrase),
                nameof(DeptDescription), nameof(DeptNotice), nameof(DeptFunFact), nameof(DeptPhoto),
                nameof(DeptFloorplanUrl), nameof(DeptMapLabel), nameof(DeptUseBuiltinMap), nameof(OffersIntro),
                nameof(IsExpiryVariant), nameof(CouponsIntro), nameof(CouponsNote), nameof(MarkdownBody),
                nameof(EmbedUrl), nameof(AssistHeadline), nameof(AssistSub), nameof(AssistButtonLabel),
                nameof(AssistConfirmTitle), nameof(AssistConfirmText), nameof(MenuIntro), nameof(WayDestination),
                nameof(WayDestinationLabel), nameof(WayFloor), nameof(WayUseBuiltinMap), nameof(DraftRevision),
            },
            () => DraftIsDirty,
            CommitDraftAsync,
            DraftBlockReason);

        // Every row collection is wired, so adding, removing or editing a row raises
        // DraftRevision.
        TrackRowChanges(Highlights);
        TrackRowChanges(OfferItems);
        TrackRowChanges(CouponItems);
        TrackRowChanges(Services);
        TrackRowChanges(Faqs);
        TrackRowChanges(MenuItems);
        TrackRowChanges(WaySteps);

        // A new page gets one route key per type and an existing page one per id. The
        // null-forgiving operator holds because IsNew is false only when a page was passed.
        var routeKey = IsNew ? "conciergePageCreate:" + pageType : "conciergePageEdit:" + existing!.Id;
        var routeTitle = IsNew
            ? "New Page"
            : existing!.DisplayTitle is { Length: > 0 } displayTitle ? displayTitle : "Page";
        Route = new RouteInfo(routeKey, "deviceManager", PageType.EntityDetail, HeaderMode.InApp, routeTitle);

        // Started without awaiting. LoadZoneOptionsAsync catches a failed fetch itself, and it may
        // finish before or after LoadAsync, which is why both PopulateFromBody and
        // ApplyZoneOptions resolve zone text.
        if (IsDepartment || IsWayfinding)
            _ = LoadZoneOptionsAsync();
    }

    public AutoSaveCoordinator AutoSave { get; }

    public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits;

    /// <summary>
    /// A new page is never dirty, so the autosave never creates a page; creation happens only in
    /// CreateAsync or PublishAsync. An existing page is dirty whenever the rebuilt signature
    /// differs from the committed one.
    /// </summary>
    private bool DraftIsDirty => !IsNew && DraftSignature() != _committedDraft;

    /// <summary>Guard surfaced when the autosave can't run: the page is still loading, failed
    /// to load, or the form doesn't validate.</summary>
    private string? DraftBlockReason()
    {
        // Loading is checked before the loaded flag, so a load still in progress gets a different
        // message from one that failed.
        if (IsLoading)
            return "Waiting for the page to finish loading.";
        if (!_draftLoaded)
            return "The page could not be loaded, so your changes are not being saved.";
        return Validate();
    }

    /// <summary>Bumped by every row add/remove/edit, so edits inside the collections trigger
    /// debounced autosaves.</summary>
    public int DraftRevision { get; private set; }

    /// <summary>
    /// Rows that arrive in NewItems get a PropertyChanged handler, and rows in OldItems lose
    /// theirs. Any edit inside a row then bumps DraftRevision.
    /// </summary>
    private void TrackRowChanges<T>(ObservableCollection<T> rows) where T : ObservableObject
    {
        rows.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (T old in e.OldItems)
                    old.PropertyChanged -= OnRowChanged;
            if (e.NewItems != null)
                foreach (T added in e.NewItems)
                    added.PropertyChanged += OnRowChanged;
            // Every collection change counts as an edit, including the Clear and Add calls in
            // PopulateFromBody, which run while the autosave is suspended.
            BumpDraftRevision();
        };
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => BumpDraftRevision();

    /// <summary>
    /// The number itself never enters the signature. Raising the change under DraftRevision's name
    /// is what lets the coordinator, tracking that name, schedule a debounced save.
    /// </summary>
    private void BumpDraftRevision()
    {
        DraftRevision++;
        OnPropertyChanged(nameof(DraftRevision));
    }

    /// <summary>Exactly what <see cref="CommitDraftAsync"/> saves: the trimmed titles and the
    /// body built by <see cref="BuildBody"/>.</summary>
    private string DraftSignature() => Signature(BuildBody());

    /// <summary>
    /// Serialises a three-item JSON array of the trimmed titles and the body's raw text, for
    /// example ["Dairy","","{...}"]. Whitespace added around a title therefore does not count as a
    /// change.
    /// </summary>
    private string Signature(JsonElement body) => JsonSerializer.Serialize(new[]
    {
        TitleNb.Trim(),
        TitleEn.Trim(),
        body.GetRawText(),
    });

    /// <summary>The save: create when the page has no id yet, update otherwise.</summary>
    private async Task CommitDraftAsync()
    {
        // The signature is taken from the very body that is sent. _committedDraft thus matches
        // what the server received, even if the user types while the request is in flight.
        var body = BuildBody();
        var signature = Signature(body);
        ConciergePage payload = new()
        {
            Id = _pageId,
            Type = ContentType,
            Title = new LocalizedText
            {
                Nb = TitleNb.Trim(),
                En = string.IsNullOrWhiteSpace(TitleEn) ? null : TitleEn.Trim(),
            },
            Body = body,
        };
        // No id means create, otherwise update; both return the saved page.
        ConciergePage saved = string.IsNullOrEmpty(_pageId)
            ? await ApiService.Instance.CreateConciergePageAsync(payload, _host?.TenantId)
            : await ApiService.Instance.UpdateConciergePageAsync(_pageId, payload, _host?.TenantId);
        // The server's id is preferred and the known id is the fallback. Only a create whose
        // response has no id throws, and ApplySavedState then never runs.
        var savedId = saved.Id ?? _pageId
            ?? throw new InvalidOperationException("The save response carried no page id.");

        // Bound properties and the autosave change here, so this step runs on the UI thread; after
        // an await the continuation may be elsewhere.
        void ApplySavedState()
        {
            _pageId = savedId;
            _committedDraft = signature;
            // Only the first save of a new page starts the autosave, which was never started for
            // it. Later saves only move the id and the committed signature.
            if (IsNew)
            {
                IsNew = false;
                // Editing works from this point; the signature already matches committed.
                _draftLoaded = true;
                AutoSave.Start();
                OnPropertyChanged(nameof(StatusLabel));
            }
        }

        if (Dispatcher.UIThread.CheckAccess())
            ApplySavedState();
        else
            await Dispatcher.UIThread.InvokeAsync(ApplySavedState);
    }

    public async Task LoadAsync()
    {
        // New pages have nothing to load. The id comes from the page passed at construction.
        if (IsNew || _existing?.Id is not { Length: > 0 } id) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var content = await ApiService.Instance.GetConciergePageAsync(id, _host?.TenantId);
            // The working copy's titles and body are preferred. Each title falls back to the
            // page's top-level title and then to what the field already holds.
            var source = content.Working;
            // Suspending the autosave keeps each field assignment during population from
            // scheduling a save.
            using (AutoSave.Suspend())
            {
                TitleNb = source?.Title?.Nb ?? content.Title?.Nb ?? TitleNb;
                TitleEn = source?.Title?.En ?? content.Title?.En ?? TitleEn;
                // A body that is not a JSON object leaves every form field at its default, yet the
                // load still counts as successful.
                if (source?.Body is { ValueKind: JsonValueKind.Object } body)
                    PopulateFromBody(body);
            }
            // The baseline is taken after population. BuildBody may rewrite legacy spellings under
            // canonical keys, and a page opened without edits therefore still matches and is not
            // re-saved.
            _committedDraft = DraftSignature();
            _draftLoaded = true;
            AutoSave.Start();
        }
        catch (Exception ex)
        {
            // A failed load must not leave the editor saving: it would write the type
            // defaults over the saved content.
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "load the page") +
                           " Nothing typed here can be saved — go back and open the page again.";
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Row add and remove commands only touch the collections; TrackRowChanges turns each change
    /// into a DraftRevision bump.
    /// </summary>
    [RelayCommand]
    private void AddHighlight() => Highlights.Add(new HighlightRowViewModel());

    [RelayCommand]
    private void RemoveHighlight(HighlightRowViewModel? row)
    {
        if (row != null) Highlights.Remove(row);
    }

    [RelayCommand]
    private void AddOfferItem() => OfferItems.Add(new OfferRowViewModel());

    [RelayCommand]
    private void RemoveOfferItem(OfferRowViewModel? row)
    {
        if (row != null) OfferItems.Remove(row);
    }

    [RelayCommand]
    private void AddCouponItem() => CouponItems.Add(new CouponRowViewModel());

    [RelayCommand]
    private void RemoveCouponItem(CouponRowViewModel? row)
    {
        if (row != null) CouponItems.Remove(row);
    }

    [RelayCommand]
    private void AddService() => Services.Add(new AssistServiceRowViewModel());

    [RelayCommand]
    private void RemoveService(AssistServiceRowViewModel? row)
    {
        if (row != null) Services.Remove(row);
    }

    [RelayCommand]
    private void AddFaq() => Faqs.Add(new AssistFaqRowViewModel());

    [RelayCommand]
    private void RemoveFaq(AssistFaqRowViewModel? row)
    {
        if (row != null) Faqs.Remove(row);
    }

    [RelayCommand]
    private void AddMenuEntry() => MenuItems.Add(new MenuEntryRowViewModel());

    [RelayCommand]
    private void RemoveMenuEntry(MenuEntryRowViewModel? row)
    {
        if (row != null) MenuItems.Remove(row);
    }

    // A blank destination label is seeded from the chosen zone's name.
    partial void OnWayDestinationChanged(string value)
    {
        // Only a blank label is seeded, so an operator's label is never overwritten. During a load
        // the destination is set before the saved label, which then replaces any seeded zone name.
        if (!string.IsNullOrWhiteSpace(WayDestinationLabel))
            return;
        var zone = FindZone(value);
        if (zone?.Name is { Length: > 0 } name)
            WayDestinationLabel = name;
    }

    [RelayCommand]
    private void AddWayStep() => WaySteps.Add(new WayStepRowViewModel());

    [RelayCommand]
    private void RemoveWayStep(WayStepRowViewModel? row)
    {
        if (row != null) WaySteps.Remove(row);
    }

    /// <summary>Loads the device store's zones into the zone picker.</summary>
    private async Task LoadZoneOptionsAsync()
    {
        // Without a host there is no zone source, and the zone fields stay free text.
        if (_host == null)
            return;
        List<ZoneInfo> zones;
        try { zones = await _host.GetDeviceStoreZonesAsync(); }
        catch (Exception ex)
        {
            // No zone list: the editor falls back to free text (HasZoneOptions stays false).
            AppLog.Instance.Error("Concierge", "Zone suggestions failed to load for the page editor (falling back to free text)", ex);
            return;
        }
        // The zone list feeds bound collections, so it is applied on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
            ApplyZoneOptions(zones);
        else
            await Dispatcher.UIThread.InvokeAsync(() => ApplyZoneOptions(zones));
    }

    /// <summary>
    /// Lets tests supply zones without a host or dispatcher.
    /// </summary>
    internal void ApplyZoneOptionsForTesting(IEnumerable<ZoneInfo> zones) => ApplyZoneOptions(zones);

    /// <summary>Fills the zone options, shows loaded zone tokens by their zone name, and gives a
    /// new page the device's own zone as its default.</summary>
    private void ApplyZoneOptions(IEnumerable<ZoneInfo> zones)
    {
        // Relabelling the zone fields while suspended keeps those assignments from scheduling a
        // save.
        using (AutoSave.Suspend())
        {
            // A page that matched its committed state before the options arrived is
            // re-committed afterwards, so resolving names alone doesn't count as an edit.
            bool catchUp = _draftLoaded && !IsNew && DraftSignature() == _committedDraft;
            // The list is rebuilt from scratch on each call, so an earlier zone set leaves nothing
            // behind.
            ZoneOptions.Clear();
            _zonesByKey.Clear();
            foreach (var z in zones)
            {
                if (z.Id is not { Length: > 0 } || z.Name is not { Length: > 0 } name)
                    continue;                          // zones without an id or a name are skipped
                // The duplicate check looks only at names. A later zone whose name was already
                // taken is skipped entirely, including its id key.
                if (_zonesByKey.ContainsKey(name))
                    continue;                          // duplicate names — first wins
                ZoneOptions.Add(name);
                _zonesByKey[name] = z;
                _zonesByKey[z.Id] = z;
            }
            HasZoneOptions = ZoneOptions.Count > 0;
            // Relabels only while the field still shows the loaded text, so typed edits are kept.
            // Example: a body with only zone_id "z7" displays "z7"; when the zones include z7
            // named "Dairy", the field becomes "Dairy", and the loaded display follows so
            // WriteDepartmentZone still treats it as the loaded zone.
            if (IsDepartment
                && DeptZone == _loadedDeptZoneDisplay
                && FindZone(DeptZone)?.Name is { Length: > 0 } deptLabel && deptLabel != DeptZone)
            {
                DeptZone = deptLabel;
                _loadedDeptZoneDisplay = deptLabel;
            }
            // The same relabelling for a wayfinding destination: a loaded zone id becomes that
            // zone's name, and the loaded display text follows.
            if (IsWayfinding
                && WayDestination == _loadedWayDestinationDisplay
                && FindZone(WayDestination)?.Name is { Length: > 0 } wayLabel && wayLabel != WayDestination)
            {
                WayDestination = wayLabel;
                _loadedWayDestinationDisplay = wayLabel;
            }
            // Needs the host's device zone id to resolve through the zone map, by id or by name,
            // to a zone with a name.
            if (IsNew
                && _host?.DeviceZoneId is { Length: > 0 } deviceZone
                && _zonesByKey.TryGetValue(deviceZone, out var current)
                && current.Name is { Length: > 0 } currentName)
            {
                // The current zone as default — new pages only, and only into a blank field.
                if (IsDepartment && string.IsNullOrWhiteSpace(DeptZone))
                    DeptZone = currentName;
                if (IsWayfinding && string.IsNullOrWhiteSpace(WayDestination))
                    WayDestination = currentName;
            }
            // Resolving ids to names alone changes the built body through WriteDepartmentZone and
            // WriteWayfindingDestination. Re-committing here keeps that change from counting as an
            // edit.
            if (catchUp)
                _committedDraft = DraftSignature();
        }
    }

    /// <summary>The zone record for a zone name or id, or null.</summary>
    private ZoneInfo? FindZone(string? text)
        => !string.IsNullOrWhiteSpace(text) && _zonesByKey.TryGetValue(text.Trim(), out var z)
            ? z
            : null;

    /// <summary>
    /// Runs only for a page not yet created. It validates, saves, refreshes the host's page list,
    /// and navigates back. On failure the editor stays open with the message, and since IsNew is
    /// then still true, a retry creates again.
    /// </summary>
    [RelayCommand]
    private async Task CreateAsync()
    {
        if (!IsNew) return;
        var problem = Validate();
        if (problem != null)
        {
            ErrorMessage = problem;
            return;
        }

        // The error is cleared before the attempt, so only this attempt's message shows.
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            await CommitDraftAsync();
            if (_host != null) await _host.RefreshAsync();
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "create the page");
        }
        finally { IsSaving = false; }
    }

    /// <summary>"Publish": a new page is created first; an existing page flushes the autosave
    /// and stops if the draft could not be saved, so an older server body is never published.
    /// Then the page is published.</summary>
    [RelayCommand]
    private async Task PublishAsync()
    {
        // Publishing mid-load is refused, because the form could still hold type defaults rather
        // than the saved content.
        if (IsLoading)
        {
            ErrorMessage = "The page is still loading — wait a moment and try again.";
            return;
        }
        var problem = Validate();
        if (problem != null)
        {
            ErrorMessage = problem;
            return;
        }

        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // A page without an id is created by a direct save, which also sets _pageId for the
            // publish call.
            if (string.IsNullOrEmpty(_pageId))
            {
                await CommitDraftAsync();
            }
            else
            {
                // Any pending debounced save is forced first. If edits remain unsaved afterwards,
                // the save failed or was blocked, and the publish is dropped.
                await AutoSave.FlushAsync();
                if (AutoSave.HasUnsavedEdits)
                {
                    ErrorMessage = AutoSave.Status.Message
                                   ?? "The working draft could not be saved, so nothing was published.";
                    return;
                }
            }
            // Set either by the create just above or by the constructor or an earlier save.
            var id = _pageId ?? throw new InvalidOperationException("The save response carried no page id to publish.");
            await ApiService.Instance.PublishConciergePageAsync(id, _host?.TenantId);
            if (_host != null) await _host.RefreshAsync();
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "publish the page");
        }
        finally { IsSaving = false; }
    }

    /// <summary>
    /// Navigates back directly; this command does not call the autosave itself.
    /// </summary>
    [RelayCommand]
    private void Close() => NavigationService.Instance.GoBack();

    /// <summary>True when <paramref name="value"/> is an absolute https:// URL or an image
    /// data URI.</summary>
    private static bool IsPhotoSource(string value)
        => value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
           || (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Returns a user-facing reason when the form can't be saved, else null. Wayfinding steps
    /// left empty are dropped at save instead of blocking it.
    /// </summary>
    private string? Validate()
    {
        // The title is checked first, and RSS mode replaces every type-specific check with the
        // feed checks. The first failing rule's message is returned.
        if (string.IsNullOrWhiteSpace(TitleNb))
            return "A Norwegian title (nb) is required.";
        if (!IsRssMode)
        {
            if (IsDepartment)
            {
                if (string.IsNullOrWhiteSpace(DeptName))
                    return "The department name is required.";
                if (string.IsNullOrWhiteSpace(DeptZone))
                    return "A zone is required — pick one from the list, or type a floor-plan zone id (e.g. kjott).";
                // A zone passes when it resolves to a known zone, equals the loaded display text,
                // or is a plain slug. Example: with no zones loaded, a loaded "Dairy & Eggs" is
                // accepted unchanged, but typing "Fresh Fish" is rejected because of the space.
                if (FindZone(DeptZone) == null
                    && DeptZone.Trim() != _loadedDeptZoneDisplay
                    && !ZoneSlug.IsMatch(DeptZone.Trim()))
                    return "The zone id may only contain letters, digits, hyphens and underscores.";
                // Incomplete rows block the save rather than being dropped, unlike empty
                // wayfinding steps.
                if (Highlights.Any(h => string.IsNullOrWhiteSpace(h.Name) || string.IsNullOrWhiteSpace(h.Price)))
                    return "Every highlight needs a name and a price — fill them in or remove the row.";
                if (!string.IsNullOrWhiteSpace(DeptPhoto) && !IsPhotoSource(DeptPhoto.Trim()))
                    return "The photo must be an absolute https:// URL or a data:image URI.";
                if (!string.IsNullOrWhiteSpace(DeptFloorplanUrl)
                    && !(Uri.TryCreate(DeptFloorplanUrl.Trim(), UriKind.Absolute, out var fp) && fp.Scheme == Uri.UriSchemeHttps))
                    return "The floor-plan URL must be an absolute https:// URL of an SVG floor plan.";
            }
            else if (IsOffers)
            {
                if (OfferItems.Any(i => string.IsNullOrWhiteSpace(i.Name) || string.IsNullOrWhiteSpace(i.Price)))
                    return "Every offer needs a name and a price — fill them in or remove the row.";
            }
            else if (IsCoupons)
            {
                if (CouponItems.Any(c => string.IsNullOrWhiteSpace(c.CouponId) || string.IsNullOrWhiteSpace(c.Title)))
                    return "Every coupon needs an id and a title — fill them in or remove the row.";
            }
            else if (IsMarkdown)
            {
                if (string.IsNullOrWhiteSpace(MarkdownBody))
                    return "The markdown body is required.";
            }
            else if (IsEmbed)
            {
                // Only an absolute https URI is checked here; this method applies no host check.
                var target = EmbedUrl?.Trim();
                if (string.IsNullOrWhiteSpace(target))
                    return "An embed URL is required.";
                if (!(Uri.TryCreate(target, UriKind.Absolute, out var embedUri) && embedUri.Scheme == Uri.UriSchemeHttps))
                    return "The embed URL must be an absolute https:// URL on an allowlisted host.";
            }
            else if (IsAssist)
            {
                if (string.IsNullOrWhiteSpace(AssistHeadline))
                    return "A headline is required.";
                if (Services.Any(s => string.IsNullOrWhiteSpace(s.Label)))
                    return "Every service row needs a label — fill it in or remove the row.";
                if (Faqs.Any(f => string.IsNullOrWhiteSpace(f.Question) || string.IsNullOrWhiteSpace(f.Answer)))
                    return "Every FAQ row needs both a question and an answer — fill them in or remove the row.";
            }
            else if (IsMenu)
            {
                // A menu needs at least one entry, each with a label and a linked page.
                if (MenuItems.Count == 0)
                    return "Add at least one menu entry.";
                if (MenuItems.Any(e => string.IsNullOrWhiteSpace(e.LabelNb)))
                    return "Every menu entry needs a label — fill it in or remove the row.";
                // A loaded entry whose page_id matched nothing in PageOptions loads with no page.
                // It blocks saves until a page is picked again.
                if (MenuItems.Any(e => e.SelectedPage == null))
                    return "Every menu entry must link to a page — pick a child page (create it first if needed).";
            }
            else if (IsWayfinding)
            {
                if (string.IsNullOrWhiteSpace(WayDestination))
                    return "A destination is required — pick a zone, or type a map destination id (e.g. mote-sko).";
            }
        }
        else
        {
            var feed = FeedUrl?.Trim();
            if (string.IsNullOrWhiteSpace(feed))
                return "An RSS feed URL is required.";
            if (!(Uri.TryCreate(feed, UriKind.Absolute, out var feedUri) && feedUri.Scheme == Uri.UriSchemeHttps))
                return "RSS feed URL must be an absolute https:// URL.";
            // Example: "0" and "abc" give the first message, "1441" the second, and " 60 " passes
            // after trimming.
            if (!int.TryParse(RefreshMinutes?.Trim(), out var minutes) || minutes < 1)
                return "Refresh interval must be at least 1 minute.";
            if (minutes > 1440)
                return "Refresh interval must be at most 1440 minutes (24 hours).";
        }
        return null;
    }

    /// <summary>Body keys the editor owns for the active type, including their legacy
    /// spellings. These are dropped from the preserved body and rebuilt from the form.</summary>
    private IEnumerable<string> OwnedBodyKeys() => ContentType switch
    {
        "department" => new[] { "name", "zone", "zone_id", "zone_name", "catchphrase", "lead",
            "description", "notice", "fun_fact", "funFact", "highlights",
            "photo", "photo_url", "floorplan_url", "map_label", "map" },
        "offers" => new[] { "kind", "variant", "intro", "items" },
        "coupons" => new[] { "intro", "note", "items" },
        "markdown" => new[] { "markdown" },
        "embed" => new[] { "url" },
        "assist" => new[] { "headline", "sub", "buttonLabel", "button_label", "confirmation", "services", "faq" },
        "menu" => new[] { "intro", "items" },
        "wayfinding" => new[] { "destination", "destination_label", "floor", "directions", "steps", "map" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Testing hooks that reach the private build, populate and validate steps directly.
    /// </summary>
    internal JsonElement BuildBodyForTesting() => BuildBody();

    internal void PopulateFromBodyForTesting(JsonElement body) => PopulateFromBody(body);

    internal string? ValidateForTesting() => Validate();

    /// <summary>Serialises the current form into the page's content body: the preserved body
    /// first, then the owned keys rebuilt from the form, the icon and the mode.</summary>
    private JsonElement BuildBody()
    {
        // Starts from a shallow copy of the loaded body, so keys this editor does not own are
        // written back untouched.
        var body = new Dictionary<string, object?>();
        foreach (var (propertyName, propertyValue) in _preservedBody)
            body[propertyName] = propertyValue;
        if (!IsRssMode)
        {
            // Removing every owned key, legacy spellings included, leaves each value under its
            // canonical key only. For example a loaded "funFact" is dropped and rewritten as
            // "fun_fact", and a cleared optional field leaves no stale key behind.
            foreach (var owned in OwnedBodyKeys())
                body.Remove(owned);
            if (IsDepartment)
            {
                body["name"] = DeptName.Trim();
                WriteDepartmentZone(body);
                // The catchphrase is written under both "catchphrase" and "lead" with the same
                // text.
                body["catchphrase"] = OptionalString(DeptCatchphrase);
                body["lead"] = OptionalString(DeptCatchphrase);
                body["description"] = OptionalString(DeptDescription);
                body["notice"] = OptionalString(DeptNotice);
                body["fun_fact"] = OptionalString(DeptFunFact);
                // Optional row fields are written as JSON null when blank rather than left out;
                // required fields are trimmed.
                body["highlights"] = Highlights.Select(h => new Dictionary<string, object?>
                    {
                        ["name"] = h.Name.Trim(),
                        ["desc"] = OptionalString(h.Desc),
                        ["price"] = h.Price.Trim(),
                        ["old_price"] = OptionalString(h.OldPrice),
                        ["unit"] = OptionalString(h.Unit),
                        ["emoji"] = OptionalString(h.Emoji),
                        ["badge"] = OptionalString(h.Badge),
                    }).ToList();
                // Photo, floor plan, map label and builtin map are written only when set, so
                // clearing one removes the key.
                if (OptionalString(DeptPhoto) is { } photo)
                    body["photo"] = photo;
                if (OptionalString(DeptFloorplanUrl) is { } floorplan)
                    body["floorplan_url"] = floorplan;
                if (OptionalString(DeptMapLabel) is { } mapLabel)
                    body["map_label"] = new Dictionary<string, string> { ["nb"] = mapLabel };
                if (DeptUseBuiltinMap)
                    body["map"] = "builtin";
            }
            else if (IsOffers)
            {
                // Both variants save the same row list; only "kind" and the expiry fields tell
                // them apart.
                body["kind"] = IsExpiryVariant ? "expiry" : "offers";
                body["intro"] = OptionalString(OffersIntro);
                body["items"] = OfferItems.Select(i =>
                {
                    var offer = new Dictionary<string, object?>
                    {
                        ["name"] = i.Name.Trim(),
                        ["price"] = i.Price.Trim(),
                        ["old_price"] = OptionalString(i.OldPrice),
                        ["emoji"] = OptionalString(i.Emoji),
                        ["dept"] = OptionalString(i.Dept),
                        ["place"] = OptionalString(i.Place),
                    };
                    // Expiry rows always carry best_before and discount, null when blank, and
                    // carry desc, unit and badge only when set. Plain offer rows carry those three
                    // always, null when blank.
                    if (IsExpiryVariant)
                    {
                        // Expiry rows: dates stored as typed; desc/unit/badge only when set.
                        offer["best_before"] = OptionalString(i.BestBefore);
                        offer["discount"] = OptionalString(i.Discount);
                        if (OptionalString(i.Desc) is { } desc) offer["desc"] = desc;
                        if (OptionalString(i.Unit) is { } unit) offer["unit"] = unit;
                        if (OptionalString(i.Badge) is { } badge) offer["badge"] = badge;
                    }
                    else
                    {
                        offer["desc"] = OptionalString(i.Desc);
                        offer["unit"] = OptionalString(i.Unit);
                        offer["badge"] = OptionalString(i.Badge);
                    }
                    return offer;
                }).ToList();
            }
            else if (IsCoupons)
            {
                body["intro"] = OptionalString(CouponsIntro);
                body["note"] = OptionalString(CouponsNote);
                body["items"] = CouponItems.Select(c => new Dictionary<string, object?>
                {
                    ["id"] = c.CouponId.Trim(),
                    ["title"] = c.Title.Trim(),
                    ["desc"] = OptionalString(c.Desc),
                    ["code"] = OptionalString(c.Code),
                    ["valid_to"] = OptionalString(c.ValidTo),
                    ["emoji"] = OptionalString(c.Emoji),
                }).ToList();
            }
            else if (IsMarkdown)
            {
                // Written untrimmed, so leading and trailing whitespace in the markdown is kept.
                body["markdown"] = MarkdownBody;
            }
            else if (IsEmbed)
            {
                body["url"] = EmbedUrl.Trim();
            }
            else if (IsAssist)
            {
                body["headline"] = AssistHeadline.Trim();
                body["sub"] = OptionalString(AssistSub);
                body["buttonLabel"] = OptionalString(AssistButtonLabel);
                // The confirmation object appears only when its title or text is set; a blank half
                // is written as null.
                if (OptionalString(AssistConfirmTitle) is not null || OptionalString(AssistConfirmText) is not null)
                    body["confirmation"] = new Dictionary<string, object?>
                    {
                        ["title"] = OptionalString(AssistConfirmTitle),
                        ["text"] = OptionalString(AssistConfirmText),
                    };
                body["services"] = Services.Select(s => new Dictionary<string, object?>
                {
                    ["icon"] = OptionalString(s.Icon),
                    ["label"] = s.Label.Trim(),
                    ["desc"] = OptionalString(s.Desc),
                }).ToList();
                body["faq"] = Faqs.Select(f => new Dictionary<string, object?>
                {
                    ["q"] = f.Question.Trim(),
                    ["a"] = f.Answer.Trim(),
                }).ToList();
            }
            else if (IsMenu)
            {
                // The intro and each entry's label and description are stored as nb-keyed objects;
                // the intro and description are left out when blank.
                if (OptionalString(MenuIntro) is { } menuIntro)
                    body["intro"] = new Dictionary<string, string> { ["nb"] = menuIntro };
                body["items"] = MenuItems.Select(e =>
                {
                    var entry = new Dictionary<string, object?>
                    {
                        ["label"] = new Dictionary<string, string> { ["nb"] = e.LabelNb.Trim() },
                        ["page_id"] = e.SelectedPage?.Id,
                    };
                    if (OptionalString(e.DescriptionNb) is { } entryDesc)
                        entry["description"] = new Dictionary<string, string> { ["nb"] = entryDesc };
                    // The icon is written only when it is non-blank and not the placeholder.
                    if (e.IconKey is { Length: > 0 } entryIcon && entryIcon != NoIcon && !string.IsNullOrWhiteSpace(entryIcon))
                        entry["icon"] = entryIcon.Trim();
                    return entry;
                }).ToList();
            }
            else if (IsWayfinding)
            {
                WriteWayfindingDestination(body);
                if (OptionalString(WayFloor) is { } floor)
                    body["floor"] = new Dictionary<string, string> { ["nb"] = floor };
                // Steps are saved as nb-keyed objects. The key is written only when at least one
                // step has text, and the owned "directions" key dropped earlier is not rewritten.
                var steps = WaySteps.Where(s => !string.IsNullOrWhiteSpace(s.TextNb))
                    .Select(s => (object?)new Dictionary<string, string> { ["nb"] = s.TextNb.Trim() })
                    .ToList();
                if (steps.Count > 0)
                    body["steps"] = steps;
                if (WayUseBuiltinMap)
                    body["map"] = "builtin";
            }
        }
        // Runs in both modes. The icon key is always dropped and written again only when one is
        // chosen, so picking no icon removes it.
        body.Remove("icon");
        if (EffectiveIcon is { } key)
            body["icon"] = key;
        // The feed keys are cleared in every mode, so switching to manual drops feed_url and
        // refresh_interval and rewrites mode as "manual".
        body.Remove("mode");
        body.Remove("feed_url");
        body.Remove("refresh_interval");
        body["mode"] = IsRssMode ? "rss" : "manual";
        if (IsRssMode)
        {
            body["feed_url"] = FeedUrl.Trim();
            // Minutes become seconds, for example "30" gives 1800. Unparsable or non-positive text
            // falls back to 15 minutes, which is 900.
            int minutes = int.TryParse(RefreshMinutes?.Trim(), out var parsed) && parsed > 0 ? parsed : 15;
            body["refresh_interval"] = minutes * 60; // the device stores seconds
        }
        // Null values from optional fields are serialised as JSON null.
        return JsonSerializer.SerializeToElement(body);
    }

    // A picked zone writes its id and name (plus the loaded slug when it is the loaded zone). A zone text that is
    // still the loaded one but can't be resolved writes the loaded identity back; anything else
    // is written as typed.
    private void WriteDepartmentZone(Dictionary<string, object?> body)
    {
        // The trimmed text is both looked up and compared with the loaded display text.
        var zoneText = DeptZone.Trim();
        var zone = FindZone(zoneText);
        // A resolved zone always writes its id and name, and the slug only while it is still the
        // loaded zone.
        if (zone != null)
        {
            body["zone_id"] = zone.Id;
            body["zone_name"] = zone.Name;
            // The loaded slug is kept next to the picked zone's id and name only while the
            // picked zone is still the loaded one.
            if (_loadedDeptZoneSlug.Length > 0
                && (zoneText == _loadedDeptZoneDisplay || zone.Id == _loadedDeptZoneId))
                body["zone"] = _loadedDeptZoneSlug;
            return;
        }

        // Unresolved but unchanged text writes the loaded identity back. zone_id falls back to the
        // slug when the body had no id, for example a loaded slug "bakery" with no id gives
        // zone_id "bakery" and zone "bakery".
        if (zoneText == _loadedDeptZoneDisplay
            && (_loadedDeptZoneId.Length > 0 || _loadedDeptZoneSlug.Length > 0))
        {
            body["zone_id"] = _loadedDeptZoneId.Length > 0 ? _loadedDeptZoneId : _loadedDeptZoneSlug;
            if (_loadedDeptZoneName.Length > 0)
                body["zone_name"] = _loadedDeptZoneName;
            if (_loadedDeptZoneSlug.Length > 0)
                body["zone"] = _loadedDeptZoneSlug;
            return;
        }

        // Typed text that matches nothing goes into both "zone" and "zone_id", for example
        // "bakery-2" for each.
        body["zone"] = zoneText;
        body["zone_id"] = zoneText;
    }

    // A zone writes its id as the destination, labelled with the operator's label or else the
    // zone name. Any other text is written as the destination (the loaded raw value when the
    // field still shows the loaded text), with the label only when one is given.
    private void WriteWayfindingDestination(Dictionary<string, object?> body)
    {
        // Trimmed once, then used both to resolve a zone and to compare with the loaded display
        // text.
        var display = WayDestination.Trim();
        var zone = FindZone(display);

        if (zone != null)
        {
            body["destination"] = zone.Id;
            // The operator's label wins, and the zone name fills in when it is blank.
            var zoneLabel = OptionalString(WayDestinationLabel) ?? zone.Name;
            if (zoneLabel != null)
                body["destination_label"] = new Dictionary<string, object?> { ["nb"] = zoneLabel };
            return;
        }

        // Unchanged text writes back the raw loaded value. This keeps a loaded zone id when the
        // field shows the zone's name but the zones are not loaded yet.
        body["destination"] = display == _loadedWayDestinationDisplay && _loadedWayDestinationRaw.Length > 0
            ? _loadedWayDestinationRaw
            : display;
        if (OptionalString(WayDestinationLabel) is { } destinationLabel)
            body["destination_label"] = new Dictionary<string, object?> { ["nb"] = destinationLabel };
    }

    /// <summary>
    /// Turns the loaded body into the editor's state. The whole body is kept in
    /// <see cref="_preservedBody"/>; recognised legacy spellings are read and saved under the
    /// canonical key.
    /// </summary>
    private void PopulateFromBody(JsonElement body)
    {
        // The preserved copy is replaced, not merged, so keys from an earlier load do not linger.
        _preservedBody.Clear();
        foreach (var property in body.EnumerateObject())
            _preservedBody[property.Name] = property.Value.Clone();

        var icon = Text(body, "icon");
        if (!string.IsNullOrWhiteSpace(icon))
        {
            // Adding an unknown key to the list before selecting it lets the picker show it
            // instead of dropping the selection.
            if (!IconOptions.Contains(icon)) IconOptions.Add(icon); // off-catalogue keys stay selectable
            IconKey = icon;
        }
        else IconKey = NoIcon;

        // Only the exact string "rss" turns on RSS mode; any other or missing mode is manual.
        IsRssMode = Text(body, "mode") == "rss";
        FeedUrl = Text(body, "feed_url", "feedUrl");
        // Seconds become minutes rounded to even, never below 1: 900 gives "15", 90 gives "2", and
        // 30 gives 0.5, which rounds to 0 and is raised to "1". Text such as "900.0" does not
        // parse, so it gives "15".
        RefreshMinutes = int.TryParse(Text(body, "refresh_interval", "refreshInterval"), out var secs) && secs > 0
            ? Math.Max(1, (int)Math.Round(secs / 60.0)).ToString()
            : "15";

        if (IsDepartment)
        {
            // Department fields are read only for a department editor; the other types' keys
            // remain only in the preserved body.
            DeptName = Text(body, "name");
            _loadedDeptZoneSlug = Text(body, "zone");
            _loadedDeptZoneId = Text(body, "zone_id");
            _loadedDeptZoneName = Text(body, "zone_name", "zoneName");
            // The field shows the zone name, else the slug, else the id.
            DeptZone = _loadedDeptZoneName.Length > 0 ? _loadedDeptZoneName
                : _loadedDeptZoneSlug.Length > 0 ? _loadedDeptZoneSlug
                : _loadedDeptZoneId;
            // When zones are already loaded, a slug or id shown in the field is replaced by the
            // zone's name.
            if (FindZone(DeptZone)?.Name is { Length: > 0 } deptZoneName)
                DeptZone = deptZoneName;
            // Recorded after resolution. Validate, ApplyZoneOptions and WriteDepartmentZone
            // compare against this exact text to know the zone is untouched.
            _loadedDeptZoneDisplay = DeptZone;
            // Reads "catchphrase" first and falls back to "lead".
            DeptCatchphrase = Text(body, "catchphrase", "lead");
            DeptDescription = Text(body, "description");
            DeptNotice = Text(body, "notice");
            DeptFunFact = Text(body, "fun_fact", "funFact");
            DeptPhoto = Text(body, "photo", "photo_url");
            DeptFloorplanUrl = Text(body, "floorplan_url", "floorplanUrl");
            DeptMapLabel = Text(body, "map_label", "mapLabel");
            DeptUseBuiltinMap = ReadsBuiltinMap(body);

            // Rows are rebuilt from the body's object entries; entries that are not objects are
            // skipped by Items.
            Highlights.Clear();
            foreach (var item in Items(body, "highlights"))
                Highlights.Add(new HighlightRowViewModel
                {
                    Name = Text(item, "name"),
                    Desc = Text(item, "desc"),
                    Price = Text(item, "price"),
                    OldPrice = Text(item, "old_price", "oldPrice"),
                    Unit = Text(item, "unit"),
                    Emoji = Text(item, "emoji"),
                    Badge = Text(item, "badge"),
                });
        }
        else if (IsOffers)
        {
            OffersIntro = Text(body, "intro");
            OfferItems.Clear();
            foreach (var item in Items(body, "items"))
                OfferItems.Add(new OfferRowViewModel
                {
                    Name = Text(item, "name", "title"),
                    Desc = Text(item, "desc"),
                    Price = Text(item, "price"),
                    OldPrice = Text(item, "old_price", "oldPrice"),
                    Unit = Text(item, "unit"),
                    Emoji = Text(item, "emoji"),
                    Badge = Text(item, "badge"),
                    Dept = Text(item, "dept"),
                    Place = Text(item, "place"),
                    BestBefore = Text(item, "best_before", "bestBefore"),
                    Discount = Text(item, "discount"),
                });
            // The expiry variant is chosen when the kind or variant says so, or when any row has a
            // best-before date or discount, even without a kind.
            IsExpiryVariant = Text(body, "kind", "variant") == "expiry"
                              || OfferItems.Any(i => i.BestBefore.Length > 0 || i.Discount.Length > 0);
        }
        else if (IsCoupons)
        {
            CouponsIntro = Text(body, "intro");
            CouponsNote = Text(body, "note");
            CouponItems.Clear();
            foreach (var item in Items(body, "items"))
                CouponItems.Add(new CouponRowViewModel
                {
                    CouponId = Text(item, "id"),
                    Title = Text(item, "title"),
                    Desc = Text(item, "desc"),
                    Code = Text(item, "code"),
                    ValidTo = Text(item, "valid_to", "validTo", "validUntil"),
                    Emoji = Text(item, "emoji"),
                });
        }
        else if (IsMarkdown)
        {
            MarkdownBody = Text(body, "markdown");
        }
        else if (IsEmbed)
        {
            EmbedUrl = Text(body, "url");
        }
        else if (IsAssist)
        {
            AssistHeadline = Text(body, "headline");
            AssistSub = Text(body, "sub");
            AssistButtonLabel = Text(body, "buttonLabel", "button_label");
            // The confirmation fields are read only when the body holds an object there; otherwise
            // they keep their current values.
            if (body.TryGetProperty("confirmation", out var confirmation)
                && confirmation.ValueKind == JsonValueKind.Object)
            {
                AssistConfirmTitle = Text(confirmation, "title");
                AssistConfirmText = Text(confirmation, "text");
            }
            Services.Clear();
            foreach (var item in Items(body, "services"))
                Services.Add(new AssistServiceRowViewModel
                {
                    Icon = Text(item, "icon", "emoji"),
                    Label = Text(item, "label"),
                    Desc = Text(item, "desc"),
                });
            Faqs.Clear();
            foreach (var item in Items(body, "faq"))
                Faqs.Add(new AssistFaqRowViewModel
                {
                    Question = Text(item, "q"),
                    Answer = Text(item, "a"),
                });
        }
        else if (IsMenu)
        {
            MenuIntro = Text(body, "intro");
            MenuItems.Clear();
            foreach (var item in Items(body, "items"))
            {
                // Reads "page_id", else "pageId"; a number is compared as its raw text.
                string childId = Text(item, "page_id", "pageId");
                MenuItems.Add(new MenuEntryRowViewModel
                {
                    LabelNb = Text(item, "label"),
                    DescriptionNb = Text(item, "description", "desc"),
                    IconKey = Text(item, "icon") is { Length: > 0 } menuIcon ? menuIcon : NoIcon,
                    SelectedPage = PageOptions.FirstOrDefault(p => p.Id == childId),
                });
            }
        }
        else if (IsWayfinding)
        {
            // The raw destination is kept for write-back, while the field shows the zone's name
            // when the raw value resolves to a loaded zone.
            _loadedWayDestinationRaw = Text(body, "destination");
            WayDestination = FindZone(_loadedWayDestinationRaw)?.Name is { Length: > 0 } destinationName
                ? destinationName
                : _loadedWayDestinationRaw;
            _loadedWayDestinationDisplay = WayDestination;
            // Only a non-blank saved label replaces the field, which may already hold a seeded
            // zone name.
            if (Text(body, "destination_label", "destinationLabel") is { Length: > 0 } destinationLabel)
                WayDestinationLabel = destinationLabel;
            WayFloor = Text(body, "floor");
            WayUseBuiltinMap = ReadsBuiltinMap(body);

            WaySteps.Clear();
            // Items yields only object entries, and Text reads their nb text, else en, else "".
            foreach (var item in Items(body, "steps"))
                WaySteps.Add(new WayStepRowViewModel { TextNb = Text(item) });
            // Plain string steps are read only when no object entries produced a row; an object
            // entry with no text still adds an empty row and so skips this fallback.
            if (WaySteps.Count == 0 && body.TryGetProperty("steps", out var rawSteps)
                && rawSteps.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in rawSteps.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String
                        && item.GetString() is { Length: > 0 } text)
                        WaySteps.Add(new WayStepRowViewModel { TextNb = text });
                }
            }
        }
    }

    /// <summary>
    /// Blank or whitespace text becomes null, and anything else is trimmed.
    /// </summary>
    private static string? OptionalString(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>True when the body's <c>map</c> is <c>true</c>, "builtin" or "mall".</summary>
    private static bool ReadsBuiltinMap(JsonElement body)
    {
        // A missing map, or a value other than true, "builtin" or "mall", reads as false; "mall"
        // is read but never written.
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("map", out var map))
            return false;
        return map.ValueKind == JsonValueKind.True
               || (map.ValueKind == JsonValueKind.String && map.GetString() is "builtin" or "mall");
    }

    /// <summary>The object entries of the array under <paramref name="key"/>.</summary>
    private static IEnumerable<JsonElement> Items(JsonElement obj, string key)
    {
        // Yields nothing when the key is missing or is not an array, and skips non-object entries.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out var array))
            yield break;
        if (array.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
                yield return item;
        }
    }

    /// <summary>The text of the first of <paramref name="keys"/> present with a non-null value,
    /// or "".</summary>
    private static string Text(JsonElement obj, params string[] keys)
    {
        // The first key present with a non-null value wins, even when its text is empty. For
        // example {"zone_name":"","zoneName":"X"} gives "".
        if (obj.ValueKind != JsonValueKind.Object)
            return "";
        foreach (var key in keys)
        {
            if (obj.TryGetProperty(key, out var value)
                && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                return Text(value);
        }
        return "";
    }

    /// <summary>A string, a number's raw text, or the <c>nb</c> (else <c>en</c>) string of a
    /// localized object; "" otherwise.</summary>
    private static string Text(JsonElement value)
    {
        // Numbers come back as their raw JSON text, for example 900 gives "900". Booleans and
        // arrays give "".
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return value.GetString() ?? "";
            case JsonValueKind.Number:
                return value.GetRawText();
            case JsonValueKind.Object:
                // A localized object yields its nb string, else its en string, else "".
                if (value.TryGetProperty("nb", out var nb) && nb.ValueKind == JsonValueKind.String)
                    return nb.GetString() ?? "";
                if (value.TryGetProperty("en", out var en) && en.ValueKind == JsonValueKind.String)
                    return en.GetString() ?? "";
                return "";
            default:
                return "";
        }
    }
}
