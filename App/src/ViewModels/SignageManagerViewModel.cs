/*
 * Drives the digital-signage manager screen. It loads pages, templates and flows in parallel,
 * loads the screen list on its own, and offers commands to create, open, edit, publish and delete
 * them. Edits in the page editor, the flow editor and the screen-name cells each bump one of three
 * revision counters. The AutoSaveCoordinator built in the constructor tracks those counters,
 * checks a dirty predicate and calls the matching commit method. Dirty checks compare against
 * baselines captured when an editor opens or a save succeeds, and commands that replace editor
 * contents first flush pending saves and then swap the contents inside AutoSave.Suspend().
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// End-customer authoring for digital signage: reusable pages, flows that run
/// them in order, and the screens they play on. A page is a template instance
/// with per-field defaults (the editor lists only the template's static
/// placeholders).
/// </summary>
public partial class SignageManagerViewModel : ObservableObject, IRoutable, IRefreshable, IAutoSaveHost, IHasUnsavedEdits
{
    private static ApiService Api => ApiService.Instance;

    /// <summary>
    /// OpenDesigner passes the same "signageManager" key to the designer it opens.
    /// </summary>
    public RouteInfo Route { get; } = new("signageManager", "dashboard", PageType.SectionRoot, HeaderMode.InApp, "Digital Signage");

    public ObservableCollection<SignagePage> Pages { get; } = new();
    public ObservableCollection<SignagePageTemplate> Templates { get; } = new();
    /// <summary>
    /// Flows also feeds every ScreenRow built in LoadScreensAsync, which is why that method fills
    /// it first when it is empty.
    /// </summary>
    public ObservableCollection<SignagePlaylist> Flows { get; } = new();
    public ObservableCollection<ScreenRow> Screens { get; } = new();

    /// <summary>
    /// Shared busy flag, set by LoadAsync and by RunAsync around each command's API work; the
    /// Screens tab uses IsScreensLoading instead.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string? _errorMessage;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasStatus))] private string? _statusMessage;
    [ObservableProperty] private int _selectedTab;

    // the Screens tab — loaded independently of Pages/Templates/Flows so
    // a failure fetching one side doesn't blank the other
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowScreensEmpty))] private bool _isScreensLoading;
    /// <summary>
    /// The error text alone decides three derived flags, so each one is notified when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScreensError))]
    [NotifyPropertyChangedFor(nameof(ShowScreensList))]
    [NotifyPropertyChangedFor(nameof(ShowScreensEmpty))]
    private string? _screensErrorMessage;

    public bool HasScreensError => !string.IsNullOrWhiteSpace(ScreensErrorMessage);
    /// <summary>
    /// HasScreens is computed from the collection rather than stored, so the constructor's
    /// CollectionChanged handler and LoadScreensAsync's finally block raise its change notice by
    /// hand.
    /// </summary>
    public bool HasScreens => Screens.Count > 0;
    public bool ShowScreensList => HasScreens && !HasScreensError;
    /// <summary>
    /// Example: a failed load that leaves zero rows makes HasScreensError true, so both
    /// ShowScreensList and ShowScreensEmpty are false and only the error shows.
    /// </summary>
    public bool ShowScreensEmpty => !IsScreensLoading && !HasScreensError && Screens.Count == 0;

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    // page editor — open a page row, edit its per-field defaults.
    [ObservableProperty] private SignagePage? _selectedPage;
    /// <summary>
    /// CreatePageAsync needs a template chosen here; its Key becomes the new page's template.
    /// </summary>
    [ObservableProperty] private SignagePageTemplate? _selectedTemplate;
    [ObservableProperty] private SignagePlaylist? _selectedFlow;
    /// <summary>
    /// Along with a non-empty SelectedPage id, this flag gates PageFieldsDirty, so a closed editor
    /// never counts as dirty.
    /// </summary>
    [ObservableProperty] private bool _isPageOpen;
    [ObservableProperty] private bool _isFlowOpen;
    [ObservableProperty] private string _newPageName = "";
    [ObservableProperty] private string _newFlowName = "";
    /// <summary>
    /// One row per static placeholder of the open page, built in OpenPageAsync.
    /// </summary>
    public ObservableCollection<PageFieldRow> PageFields { get; } = new();

    // flow editor — one row per slide of the open flow.
    public ObservableCollection<FlowSlideRow> FlowSlides { get; } = new();

    // The page's live placeholders — filled per screen, not set here. Shown
    // read-only so their presence isn't a surprise.
    public ObservableCollection<string> LiveFields { get; } = new();

    // --- unsaved-edit tracking -------------------------------------------------

    private Dictionary<string, string> _pageFieldsBaseline = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the JSON signature of the slides when the flow was opened or last saved. FlowDirty
    /// compares strings, so any change in order, count or slide values reads as dirty. The page
    /// baseline above instead maps each field key to its saved value.
    /// </summary>
    private string _flowBaseline = "";

    /// <summary>
    /// The counters only go up, and their values carry no meaning. They exist so a change notice
    /// for PageRevision, FlowRevision or ScreenRevision fires, and the autosave entries tracking
    /// those names react to it.
    /// </summary>
    private int _pageRevision;
    private int _flowRevision;
    private int _screenRevision;

    public AutoSaveCoordinator AutoSave { get; }

    public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits;
    public int PageRevision => _pageRevision;
    public int FlowRevision => _flowRevision;
    public int ScreenRevision => _screenRevision;

    private void BumpPageRevision()
    {
        _pageRevision++;
        OnPropertyChanged(nameof(PageRevision));
    }

    private void BumpFlowRevision()
    {
        _flowRevision++;
        OnPropertyChanged(nameof(FlowRevision));
    }

    /// <summary>A default's value changed.</summary>
    private void OnPageFieldChanged(object? sender, PropertyChangedEventArgs e) => BumpPageRevision();

    private void OnSlideChanged(object? sender, PropertyChangedEventArgs e) => BumpFlowRevision();

    /// <summary>
    /// Screen rows have no helper like the page and flow bumps. The counter is raised inline here,
    /// only for EditName changes.
    /// </summary>
    private void OnScreenRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a name edit needs saving; other columns change on refresh.
        if (e.PropertyName != nameof(ScreenRow.EditName)) return;
        _screenRevision++;
        OnPropertyChanged(nameof(ScreenRevision));
    }

    /// <summary>
    /// Subscribes to the row and to each of its Values, so editing a value inside a slide also
    /// bumps FlowRevision. UnwatchSlide has to mirror this exactly, or a removed row would keep
    /// bumping the revision.
    /// </summary>
    private void WatchSlide(FlowSlideRow row)
    {
        row.PropertyChanged += OnSlideChanged;
        foreach (var value in row.Values) value.PropertyChanged += OnSlideChanged;
    }

    private void UnwatchSlide(FlowSlideRow row)
    {
        row.PropertyChanged -= OnSlideChanged;
        foreach (var value in row.Values) value.PropertyChanged -= OnSlideChanged;
    }

    /// <summary>
    /// A null value and a key missing from the baseline both read as "", so neither alone is dirty.
    /// Example: baseline {"title":"Hi"} with field title = "Hi " differs under ordinal comparison
    /// and is dirty.
    /// </summary>
    private bool PageFieldsDirty =>
        IsPageOpen
        && SelectedPage?.Id is { Length: > 0 }
        && PageFields.Any(field =>
            !string.Equals(field.Value ?? "", _pageFieldsBaseline.TryGetValue(field.Key, out var baseline) ? baseline : "", StringComparison.Ordinal));

    /// <summary>
    /// Only an open flow that has a server id can be dirty, and the test is a full re-serialization
    /// of the current slides.
    /// </summary>
    private bool FlowDirty =>
        IsFlowOpen && SelectedFlow?.Id is { Length: > 0 } && FlowSignature() != _flowBaseline;

    /// <summary>
    /// Rows without an id are never offered for saving, since the update call needs one.
    /// </summary>
    private IEnumerable<ScreenRow> DirtyScreens =>
        Screens.Where(row => row.IsNameDirty && !string.IsNullOrWhiteSpace(row.Id));

    /// <summary>
    /// Serializes exactly what CommitFlowAsync sends, so the signature and the saved payload always
    /// agree.
    /// </summary>
    private string FlowSignature() =>
        JsonSerializer.Serialize(FlowSlides.Select(row => row.ToPayload()).ToList());

    /// <summary>
    /// Sends every field as the page's defaults map. If the server returns nothing it throws, so
    /// the save is not treated as done.
    /// </summary>
    private async Task CommitPageFieldsAsync()
    {
        var id = SelectedPage?.Id;
        if (id is not { Length: > 0 }) return;
        // The map is captured before the await and later becomes the baseline. Text typed while
        // the request is in flight therefore still differs from it and stays dirty.
        var defaults = PageFields.ToDictionary(f => f.Key, f => f.Value ?? "");
        var updated = await Api.UpdateSignagePageAsync(id, new { defaults })
            ?? throw new InvalidOperationException("the server did not return the updated page.");
        // After the await the code may not be on the UI thread, and the collections and baseline
        // are bound to the view.
        await OnUiThreadAsync(() =>
        {
            ReplaceInList(Pages, updated);
            // The list row is refreshed either way, but the editor and baseline are only touched
            // if the same page is still open.
            if (SelectedPage?.Id != id) return; // left the page while the save was in flight — still stored server-side
            SelectedPage = updated;
            _pageFieldsBaseline = defaults;
        });
    }

    private async Task CommitFlowAsync()
    {
        var id = SelectedFlow?.Id;
        if (id is not { Length: > 0 }) return;
        // Like the page defaults, the signature is taken before the request, so slide edits made
        // during it remain dirty afterwards.
        var signature = FlowSignature();
        var items = FlowSlides.Select(row => row.ToPayload()).ToList();
        var updated = await Api.UpdateSignagePlaylistAsync(id, new { items })
            ?? throw new InvalidOperationException("the server did not return the updated flow.");
        await OnUiThreadAsync(() =>
        {
            ReplaceInList(Flows, updated);
            if (SelectedFlow?.Id != id) return;
            SelectedFlow = updated;
            _flowBaseline = signature;
        });
    }

    /// <summary>
    /// Screen names are saved one at a time, in order. If a call throws, the loop stops and the
    /// names already sent stay saved. The ToList snapshot is needed because MarkNameSaved clears
    /// the dirty state that DirtyScreens filters on.
    /// </summary>
    private async Task CommitScreenNamesAsync()
    {
        foreach (var row in DirtyScreens.ToList())
        {
            // The trimmed name is what gets stored and marked saved.
            var name = row.EditName.Trim();
            await Api.UpdateSignageScreenAsync(row.Id!, new Dictionary<string, object?> { ["name"] = name });
            await OnUiThreadAsync(() =>
            {
                // Marking the row saved is done under Suspend so it is not read as a fresh edit.
                using (AutoSave.Suspend()) row.MarkNameSaved(name);
            });
        }
    }

    /// <summary>
    /// Runs inline when already on the UI thread; otherwise it dispatches the action and awaits it.
    /// </summary>
    private static async Task OnUiThreadAsync(Action apply)
    {
        if (Dispatcher.UIThread.CheckAccess()) apply();
        else await Dispatcher.UIThread.InvokeAsync(apply);
    }

    public SignageManagerViewModel()
    {
        // Rows added to Screens get the name-change handler, and rows listed in OldItems lose it.
        Screens.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (ScreenRow row in e.OldItems) row.PropertyChanged -= OnScreenRowChanged;
            if (e.NewItems != null)
                foreach (ScreenRow row in e.NewItems) row.PropertyChanged += OnScreenRowChanged;

            OnPropertyChanged(nameof(HasScreens));
            OnPropertyChanged(nameof(ShowScreensList));
            OnPropertyChanged(nameof(ShowScreensEmpty));
        };

        // Adding or removing a field row counts as a page change, just like editing a value.
        PageFields.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (PageFieldRow row in e.OldItems) row.PropertyChanged -= OnPageFieldChanged;
            if (e.NewItems != null)
                foreach (PageFieldRow row in e.NewItems) row.PropertyChanged += OnPageFieldChanged;
            BumpPageRevision();
        };

        FlowSlides.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (FlowSlideRow row in e.OldItems) UnwatchSlide(row);
            if (e.NewItems != null)
                foreach (FlowSlideRow row in e.NewItems) WatchSlide(row);
            BumpFlowRevision();
        };

        // All three entries use the debounced trigger, each keyed on one revision property, with
        // its dirty predicate and commit method. Tracking is registered before Start.
        AutoSave = new AutoSaveCoordinator(this, "Signage");
        AutoSave
            .Track("the page text", AutoSaveTrigger.Debounced, new[] { nameof(PageRevision) }, () => PageFieldsDirty, CommitPageFieldsAsync)
            .Track("the flow", AutoSaveTrigger.Debounced, new[] { nameof(FlowRevision) }, () => FlowDirty, CommitFlowAsync)
            .Track("the screen name", AutoSaveTrigger.Debounced, new[] { nameof(ScreenRevision) }, () => DirtyScreens.Any(), CommitScreenNamesAsync);
        AutoSave.Start();
    }

    public async Task LoadAsync()
    {
        // Only the page, template and flow lists are covered here. Screens report their own busy
        // and error state through LoadScreensAsync.
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // independent GETs in parallel
            var pagesTask = Api.GetSignagePagesAsync();
            var templatesTask = Api.GetSignagePageTemplatesAsync();
            var flowsTask = Api.GetSignagePlaylistsAsync();
            // If any of the three requests fails, WhenAll throws and none of the lists is
            // replaced, so a partial catalogue never shows.
            await Task.WhenAll(pagesTask, templatesTask, flowsTask);

            // A whole-list reload, not a user edit.
            using (AutoSave.Suspend())
            {
                Replace(Pages, await pagesTask);
                Replace(Templates, await templatesTask);
                Replace(Flows, await flowsTask);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load signage content: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }

        // Placed outside the try, so the Screens tab still loads when the catalogue fails.
        await LoadScreensAsync();
    }

    /// <summary>Wiring point — <see cref="LoadAsync"/> already covers the screens too.</summary>
    public Task RefreshAsync() => LoadAsync();

    /// <summary>Reload just the Screens tab — list screens, and pull the Flows
    /// catalogue when it is still empty so a row's flow picker has its
    /// options.</summary>
    public async Task LoadScreensAsync()
    {
        // A refresh reads the server, so it must not clobber typed-but-unsaved
        // edits: flush the autosave first, then carry across any name that is
        // still dirty.
        await AutoSave.FlushAsync();
        // After the flush, any name still dirty (for example, its save failed) is kept by screen
        // id and put back onto the rebuilt row.
        var pendingNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in DirtyScreens)
            if (row.Id is { Length: > 0 } id) pendingNames[id] = row.EditName;

        IsScreensLoading = true;
        ScreensErrorMessage = null;
        try
        {
            // Flows is only fetched here when the catalogue is still empty.
            var screensTask = Api.GetSignageScreensAsync();
            // The screens request starts first and runs while Flows is fetched. Flows has to be
            // filled before any ScreenRow is built, because each row is given it.
            List<SignagePlaylist>? flows = null;
            if (Flows.Count == 0)
            {
                flows = await Api.GetSignagePlaylistsAsync();
                using (AutoSave.Suspend()) Replace(Flows, flows);
            }

            var screens = await screensTask;

            using (AutoSave.Suspend())
            {
                // Rows are rebuilt from the server response rather than merged, so edit state
                // survives only through pendingNames.
                Screens.Clear();
                foreach (var screen in screens)
                {
                    var row = new ScreenRow(screen, Flows);
                    if (row.Id is { Length: > 0 } rowId && pendingNames.TryGetValue(rowId, out var pending))
                        row.EditName = pending; // carry across a refresh that lands mid-edit
                    Screens.Add(row);
                }
            }
        }
        catch (Exception ex)
        {
            ScreensErrorMessage = $"Could not load screens: {ex.Message}";
        }
        finally
        {
            IsScreensLoading = false;
            // Raised explicitly because the row count may not have changed, for example after a
            // failure, and these flags are not tied to IsScreensLoading alone.
            OnPropertyChanged(nameof(HasScreens));
            OnPropertyChanged(nameof(ShowScreensList));
            OnPropertyChanged(nameof(ShowScreensEmpty));
        }
    }

    [RelayCommand]
    private Task RefreshScreens() => LoadScreensAsync();

    /// <summary>
    /// Clears, then adds items one at a time, so each add raises its own collection change.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    [RelayCommand]
    private async Task CreatePageAsync()
    {
        var name = NewPageName?.Trim();
        // Validation errors are set directly, outside RunAsync, so any earlier StatusMessage stays
        // visible.
        if (string.IsNullOrWhiteSpace(name)) { ErrorMessage = "Give the page a name first."; return; }
        if (SelectedTemplate?.Key == null) { ErrorMessage = "Pick a template to start from."; return; }
        await RunAsync(async () =>
        {
            var created = await Api.CreateSignagePageAsync(name, SelectedTemplate.Key);
            if (created != null)
            {
                Pages.Insert(0, created);
                NewPageName = "";
                StatusMessage = $"Created \"{created.Name}\".";
                // Opening the new page goes through the normal path: flush, then fetch the full
                // page by id.
                await OpenPageAsync(created);
            }
        });
    }

    [RelayCommand]
    private async Task OpenPageAsync(SignagePage? page)
    {
        if (page?.Id == null) return;
        // Leaving this page: persist what was typed into it before the values
        // are replaced.
        await AutoSave.FlushAsync();
        await RunAsync(async () =>
        {
            // The editor is built from the page fetched by id, not from the row passed in.
            // Example: Static ["title","price"] with Defaults {"title":"Sale"} gives rows title =
            // "Sale" and price = "".
            var full = await Api.GetSignagePageAsync(page.Id);
            if (full == null) { ErrorMessage = "That page could not be loaded."; return; }

            using (AutoSave.Suspend()) // replacing values is not an edit
            {
                SelectedPage = full;
                PageFields.Clear();
                foreach (var key in full.Placeholders?.Static ?? new List<string>())
                {
                    PageFields.Add(new PageFieldRow(key, full.Defaults != null && full.Defaults.TryGetValue(key, out var v) ? v : ""));
                }

                LiveFields.Clear();
                foreach (var key in full.Placeholders?.Live ?? new List<string>()) LiveFields.Add(key);
                IsPageOpen = true;
                // The baseline is captured last, from the rows just built, so a freshly opened
                // page reads as clean.
                _pageFieldsBaseline = PageFields.ToDictionary(f => f.Key, f => f.Value ?? "");
            }
        });
    }

    [RelayCommand]
    private async Task DeletePageAsync()
    {
        if (SelectedPage?.Id == null) return;
        await RunAsync(async () =>
        {
            await Api.DeleteSignagePageAsync(SelectedPage.Id);
            // The row is removed by matching the deleted id, and then the editor is cleared.
            var gone = Pages.FirstOrDefault(p => p.Id == SelectedPage.Id);
            if (gone != null) Pages.Remove(gone);
            ClearPageEditor();
            StatusMessage = "Page deleted.";
        });
    }

    [RelayCommand]
    private async Task ClosePageAsync()
    {
        await AutoSave.FlushAsync();
        // Flushing first means closing the editor still saves what was typed.
        ClearPageEditor();
    }

    private void ClearPageEditor()
    {
        using (AutoSave.Suspend())
        {
            IsPageOpen = false;
            SelectedPage = null;
            PageFields.Clear();
            LiveFields.Clear();
            // Resetting the baseline together with IsPageOpen keeps PageFieldsDirty false until
            // another page is opened.
            _pageFieldsBaseline = new Dictionary<string, string>();
        }
    }

    /// <summary>Opens the page designer; a page saved there lands in the Pages list.</summary>
    [RelayCommand]
    private void OpenDesigner()
    {
        var designer = new SignageDesignerViewModel(null, null, null, result =>
        {
            // The designer's callback upserts by id, ignoring case. A known page is replaced in
            // place and keeps its position; a new one goes to the top.
            var existing = Pages.Select((page, index) => (page, index))
                .FirstOrDefault(x => string.Equals(x.page.Id, result.Page.Id, StringComparison.OrdinalIgnoreCase));
            if (existing.page != null) Pages[existing.index] = result.Page;
            else Pages.Insert(0, result.Page);
            StatusMessage = result.PageUpdated
                ? $"Updated \"{result.Page.Name}\" — screens showing it refresh within a minute."
                : $"Saved \"{result.Page.Name}\" from the designer.";
            return Task.CompletedTask;
        }, "signageManager");
        NavigationService.Instance.NavigateTo(designer, "Page designer");
    }

    [RelayCommand]
    private async Task CreateFlowAsync()
    {
        var name = NewFlowName?.Trim();
        if (string.IsNullOrWhiteSpace(name)) { ErrorMessage = "Give the flow a name first."; return; }
        await RunAsync(async () =>
        {
            // Unlike pages, a new flow takes only a name. It is inserted at the top and opened
            // straight away.
            var created = await Api.CreateSignagePlaylistAsync(name);
            if (created != null)
            {
                Flows.Insert(0, created);
                NewFlowName = "";
                StatusMessage = $"Created \"{created.Name}\".";
                await OpenFlowAsync(created);
            }
        });
    }

    [RelayCommand]
    private async Task OpenFlowAsync(SignagePlaylist? flow)
    {
        // The passed flow's own Items are used directly, with no refetch. Pages is handed to each
        // slide row when it is built.
        if (flow == null) return;
        // Leaving the current flow: persist it before its slides are replaced.
        await AutoSave.FlushAsync();
        using (AutoSave.Suspend()) // replacing values is not an edit
        {
            SelectedFlow = flow;
            FlowSlides.Clear();
            foreach (var slide in flow.Items ?? new List<SignageSlide>())
                FlowSlides.Add(FlowSlideRow.From(slide, Pages));
            IsFlowOpen = true;
            // Captured after the slides are added, so opening reads as clean.
            _flowBaseline = FlowSignature();
        }
    }

    [RelayCommand]
    private void AddPageToFlow()
    {
        // SelectedPage comes from the page editor, so a page must be opened there first. The add
        // happens outside Suspend, so it counts as an edit and triggers autosave.
        if (!IsFlowOpen || SelectedPage?.Id == null) { ErrorMessage = "Open a flow and select a page first."; return; }
        FlowSlides.Add(FlowSlideRow.ForPage(SelectedPage));
    }

    [RelayCommand]
    private void RemoveSlide(FlowSlideRow? row)
    {
        if (row != null) FlowSlides.Remove(row);
    }

    [RelayCommand]
    private void MoveSlideUp(FlowSlideRow? row)
    {
        if (row == null) return;
        var index = FlowSlides.IndexOf(row);
        // Index 0 (already first) and -1 (not in the list) are both no-ops.
        if (index > 0) FlowSlides.Move(index, index - 1);
    }

    [RelayCommand]
    private void MoveSlideDown(FlowSlideRow? row)
    {
        if (row == null) return;
        var index = FlowSlides.IndexOf(row);
        // Example: with three slides, index 2 is already last and does not move; -1 is also
        // ignored.
        if (index >= 0 && index < FlowSlides.Count - 1) FlowSlides.Move(index, index + 1);
    }

    [RelayCommand]
    private async Task PublishFlowAsync()
    {
        if (SelectedFlow?.Id == null) return;
        // Publish the VISIBLE running order, not a stale saved copy: flush the
        // autosave first, and refuse to publish if the layout cannot be saved —
        // otherwise the customer sees order X while screens run order Y.
        await AutoSave.FlushAsync();
        if (FlowDirty)
        {
            ErrorMessage = AutoSave.Status.Message
                ?? "The running order could not be saved, so the flow was not published.";
            return;
        }

        await RunAsync(async () =>
        {
            // The request carries only the status. The running order itself was saved by the flush
            // above.
            var flow = await Api.UpdateSignagePlaylistAsync(SelectedFlow.Id, new { status = "published" });
            if (flow != null) { ReplaceInList(Flows, flow); SelectedFlow = flow; StatusMessage = "Flow published."; }
        });
    }

    [RelayCommand]
    private async Task CloseFlowAsync()
    {
        await AutoSave.FlushAsync();
        using (AutoSave.Suspend())
        {
            // Clearing the slides fires CollectionChanged, which unwatches each removed row,
            // inside Suspend.
            IsFlowOpen = false;
            SelectedFlow = null;
            FlowSlides.Clear();
            _flowBaseline = "";
        }
    }

    // --- screens ---------------------------------------------------------------

    /// <summary>Opens the inline delete confirm — only one row open at a
    /// time.</summary>
    [RelayCommand]
    private void AskDeleteScreen(ScreenRow? row)
    {
        if (row == null) return;
        // Every other row's confirm is closed first, so at most one prompt shows.
        foreach (var other in Screens) other.IsConfirmingDelete = false;
        row.DeleteConfirmText = $"Delete \"{row.DisplayName}\"? This removes it from the fleet and can't be undone.";
        row.IsConfirmingDelete = true;
    }

    [RelayCommand]
    private void CancelDeleteScreen(ScreenRow? row)
    {
        if (row == null) return;
        row.IsConfirmingDelete = false;
    }

    [RelayCommand]
    private async Task ConfirmDeleteScreenAsync(ScreenRow? row)
    {
        var id = row?.Id;
        if (id is not { Length: > 0 }) return;
        await RunAsync(async () =>
        {
            // The row is removed whether or not the server reported a deletion, since false means
            // it was already gone. If the call throws, RunAsync catches it and the row stays.
            var deleted = await Api.DeleteSignageScreenAsync(id);
            Screens.Remove(row!);
            StatusMessage = deleted ? $"Deleted \"{row!.DisplayName}\"." : $"\"{row!.DisplayName}\" was already gone.";
        });
    }

    /// <summary>
    /// Clears both messages up front so the previous command's result does not linger. Any
    /// exception becomes the ErrorMessage text.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        IsLoading = true;
        ErrorMessage = null;
        StatusMessage = null;
        try { await operation(); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    private static void ReplaceInList<T>(ObservableCollection<T> list, T updated) where T : class
    {
        // Only SignagePage and SignagePlaylist ids are recognized. A null id, another type, or an
        // id not in the list leaves the list unchanged, and nothing is inserted. Example: Flows
        // with ids a and b, given an updated b, replaces slot 1.
        var id = updated is SignagePage p ? p.Id : (updated is SignagePlaylist f ? f.Id : null);
        if (id == null) return;
        for (var i = 0; i < list.Count; i++)
        {
            var existingId = list[i] is SignagePage sp ? sp.Id : (list[i] is SignagePlaylist sf ? sf.Id : null);
            if (existingId == id) { list[i] = updated; return; }
        }
    }
}
