using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Page-designer screen. The view hosts the designer and assigns
/// <see cref="ScriptRunner"/> so the commands below can pull the designer's output
/// back (<c>exportHtml()</c>/<c>exportDefaults()</c>), push pages into it
/// (<c>importHtml(...)</c>, <c>loadMediaImage(...)</c>) and hand the result to the API.
/// </summary>
public partial class SignageDesignerViewModel : ObservableObject, IRoutable
{
    private readonly string? _screenId;
    private readonly string? _screenName;
    private readonly string? _assignedPlaylistId;
    private readonly Func<SignageDesignerSaveResult, Task>? _onSaved;

    /// <summary>
    /// Hard cap on the exported HTML, checked client-side before saving so a
    /// too-big page fails fast with a clear message instead of a round trip.
    /// </summary>
    private const int MaxHtmlBytes = 1_400_000;

    public RouteInfo Route { get; }

    /// <summary>Name typed in the header for the page to be created/updated.</summary>
    [ObservableProperty] private string _pageName = "";

    [ObservableProperty] private bool _isSaving;

    /// <summary>True while an item is being opened into the canvas (a download
    /// and a script round trip) — drives the header spinner so a slow open isn't
    /// mistaken for a broken dropdown.</summary>
    [ObservableProperty] private bool _isOpening;

    [ObservableProperty] private string? _errorMessage;

    /// <summary>Why the canvas is blank even though the screen itself is healthy
    /// (e.g. the packaged editor failed to load). Null when it loaded fine.</summary>
    [ObservableProperty] private string? _editorUnavailableMessage;

    /// <summary>Row shown in the "Open" dropdown and the commit label source.
    /// Writing it (dropdown selection, or the revert-on-failure path) triggers
    /// <see cref="OnSelectedOpenItemChanged"/>.</summary>
    [ObservableProperty] private DesignerOpenItem? _selectedOpenItem;

    /// <summary>Rows for the "Open" dropdown: always "New blank page", then this
    /// screen's current flow (page and image slides in order), then any library
    /// page not already in that flow. Filled once on construction by
    /// <see cref="LoadOpenItemsAsync"/>.</summary>
    public ObservableCollection<DesignerOpenItem> OpenItems { get; } = new();

    /// <summary>The slides of this screen's current flow, as loaded for the
    /// open list.</summary>
    private List<SignageSlide> _flowItems = new();

    /// <summary>True while the open-list rows are being filled programmatically —
    /// guards <see cref="OnSelectedOpenItemChanged"/> so setting the list's
    /// selection never re-opens a page and clobbers the canvas being edited.</summary>
    private bool _suppressOpen;

    /// <summary>The page the canvas edits in place WITHOUT removing any slide:
    /// opened from a page slide, or a library page. Null means the commit
    /// creates a page.</summary>
    private SignagePage? _editingPage;

    /// <summary>The image slide the canvas was loaded from, if the current session
    /// is editing one. Committing creates a NEW page from the canvas and replaces
    /// this slide with it, rather than updating this slide's own image.</summary>
    private DesignerOpenItem? _mediaSlide;

    /// <summary>The page a Save just created. Remembered so attaching can FAIL
    /// and be RETRIED by pressing the button again, without the retry minting a
    /// second, duplicate page.</summary>
    private SignagePage? _createdPage;

    /// <summary>The flow a screen-save created and added the page to, remembered
    /// alongside <see cref="_createdPage"/> for the same retry reason — a retry
    /// must use the SAME flow rather than making another.</summary>
    private string? _createdFlowId;

    /// <summary>Whether the created page has been added to the target flow. A
    /// retry that got this far must not add it again.</summary>
    private bool _slideAdded;

    /// <summary>Whether the original media slide has been removed from the target
    /// flow, on a save that swaps one for a newly-created page. Combined with
    /// <see cref="_slideAdded"/>, lets a <em>failed</em> save remember which CALL
    /// failed: if the removal happened but the add-page then failed, only the add
    /// is retried.</summary>
    private bool _mediaSlideRemoved;

    /// <summary>
    /// Set by the view once the designer is loaded: evaluates a script inside it
    /// and returns the script's result.
    /// </summary>
    public Func<string, Task<string?>>? ScriptRunner { get; set; }

    /// <param name="screenId">The screen being edited, or null for the Digital
    /// Signage "Page library" (save creates just the page, no flow involved).</param>
    /// <param name="screenName">Display name for status lines when present — the
    /// caller should pass it whenever it has one rather than making this VM fetch
    /// the screen just for a label.</param>
    /// <param name="assignedPlaylistId">This screen's current playlist, when it has
    /// one: a Save then <em>appends</em> the page to that existing flow instead of
    /// creating a fresh single-slide flow. Null when the screen has no assignment
    /// yet or when there is no screen at all.</param>
    public SignageDesignerViewModel(string? screenId = null, string? screenName = null,
        string? assignedPlaylistId = null, Func<SignageDesignerSaveResult, Task>? onSaved = null,
        string? parentRouteKey = "deviceManager")
    {
        _screenId = screenId;
        _screenName = screenName;
        // A blank or whitespace id is stored as null, so every later check treats it the same as a
        // screen with no assigned flow.
        _assignedPlaylistId = string.IsNullOrWhiteSpace(assignedPlaylistId)
            ? null : assignedPlaylistId;
        _onSaved = onSaved;
        // The route key carries the screen id, so each screen's designer is its own route, while
        // the screenless Page library shares one key.
        Route = new RouteInfo(screenId is null ? "signageDesigner" : $"signageDesigner:{screenId}",
            parentRouteKey, PageType.EntityDetail, headerMode: HeaderMode.InApp, title: "Page designer");

        // Populate the "Open" dropdown: New, this screen's flow, then the rest of
        // the library. Fire-and-forget — the dropdown just shows its initial
        // placeholder row until this resolves.
        _ = LoadOpenItemsAsync();
    }

    /// <summary>True when <see cref="EditorUnavailableMessage"/> explains why the
    /// canvas is blank.</summary>
    public bool IsEditorUnavailable => !string.IsNullOrWhiteSpace(EditorUnavailableMessage);

    /// <summary>
    /// IsEditorUnavailable is computed from this property, so it has to be announced by hand
    /// whenever the message changes.
    /// </summary>
    partial void OnEditorUnavailableMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(IsEditorUnavailable));
    }

    /// <summary>Label for the save button, keyed off the SAME conditions as
    /// <see cref="SaveAsync"/> so the promise can't drift from the action.</summary>
    public string CommitLabel =>
        _editingPage != null ? "Update page" :
        _mediaSlide != null ? "Create & replace slide" :
        _screenId != null ? "Create & assign page" : "Create page";

    public string SaveHint =>
        _editingPage != null
            ? _screenId != null
                ? "Saving updates this page everywhere it plays — this screen refreshes within a minute."
                : "Saving updates this page everywhere it plays."
            : _mediaSlide != null
                ? "Saving turns this image slide into an editable page on “" + ScreenLabel + "” — live within a minute."
                : _screenId != null
                    ? _assignedPlaylistId != null
                        ? "Saving adds this page to “" + ScreenLabel + "”’s flow — on screen within a minute."
                        : "Saving creates a flow for “" + ScreenLabel + "” and shows this page on it within a minute."
                    : "Saving adds the page to your library. Put it on a screen by adding it to a flow.";

    /// <summary>
    /// The fallback also feeds the new flow's name, giving "this screen flow" when no screen name
    /// was passed.
    /// </summary>
    private string ScreenLabel =>
        !string.IsNullOrWhiteSpace(_screenName) ? _screenName! : "this screen";

    /// <summary>
    /// Populates <see cref="OpenItems"/> from the screen's CURRENT flow playlist
    /// (its page and image slides in order) plus every library page not already
    /// in that flow, in server order — the flow ordering is the play order, the
    /// library tail is just discovery so an operator can pull any existing page
    /// onto this screen. A screenless Page library session has no flow at all,
    /// so it falls back to the library alone.
    /// </summary>
    private async Task LoadOpenItemsAsync()
    {
        // Both fetches sit inside the try, so if either fails the dropdown keeps whatever rows it
        // had and only the error line changes.
        try
        {
            var pages = await ApiService.Instance.GetSignagePagesAsync();

            var flowItems = new List<SignageSlide>();
            if (_assignedPlaylistId != null)
            {
                // Find THIS screen's current flow in the flows list.
                var playlists = await ApiService.Instance.GetSignagePlaylistsAsync();
                // A flow that is missing from the list gives an empty flow, so the dropdown falls
                // back to "New blank page" plus the library.
                flowItems = playlists.FirstOrDefault(p =>
                    string.Equals(p.Id, _assignedPlaylistId, StringComparison.OrdinalIgnoreCase))?.Items
                    ?? new List<SignageSlide>();
            }

            // The rows are bound to the view, so they are replaced on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Keep the FULL flow (page AND image slides) for the save path.
                _flowItems = flowItems;
                // Setting SelectedOpenItem below would otherwise start an open and reset the
                // canvas the operator may already be composing.
                _suppressOpen = true;
                try
                {
                    OpenItems.Clear();
                    // This row always comes first, and RevertSelectionToBlank finds it again by
                    // its kind.
                    var newItem = new DesignerOpenItem { Kind = DesignerOpenItemKind.New, Label = "New blank page" };
                    OpenItems.Add(newItem);

                    // Position is the index in the full flow, slides without a row included, so a
                    // replacement can go back exactly where the image slide was.
                    for (var i = 0; i < flowItems.Count; i++)
                    {
                        var slide = flowItems[i];
                        if (slide.IsPage && !string.IsNullOrWhiteSpace(slide.PageId))
                        {
                            OpenItems.Add(new DesignerOpenItem
                            {
                                Kind = DesignerOpenItemKind.PageSlide,
                                Label = pages.FirstOrDefault(p =>
                                    string.Equals(p.Id, slide.PageId, StringComparison.OrdinalIgnoreCase))?.Name ?? "Page",
                                PageId = slide.PageId,
                                SlideId = slide.Id,
                                DurationS = slide.DurationS > 0 ? slide.DurationS : 10,
                                Position = i
                            });
                        }
                        else if (!string.IsNullOrWhiteSpace(slide.MediaUrl))
                        {
                            OpenItems.Add(new DesignerOpenItem
                            {
                                Kind = DesignerOpenItemKind.MediaSlide,
                                Label = MediaLabel(slide.MediaUrl),
                                SlideId = slide.Id,
                                MediaUrl = slide.MediaUrl,
                                DurationS = slide.DurationS > 0 ? slide.DurationS : 10,
                                Position = i
                            });
                        }
                    }

                    // Page ids are compared ignoring case, so a library page already in this flow
                    // is listed only once, under the flow.
                    var inFlow = flowItems.Where(s => s.IsPage && s.PageId != null)
                                          .Select(s => s.PageId!)
                                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var page in pages)
                    {
                        // Library pages without an id get no row, because nothing could be fetched
                        // for them.
                        if (page.Id != null && !inFlow.Contains(page.Id))
                            OpenItems.Add(new DesignerOpenItem { Kind = DesignerOpenItemKind.LibraryPage, Label = page.Name ?? "Page", PageId = page.Id });
                    }

                    // This runs with _suppressOpen set, so it only moves the dropdown; the canvas
                    // and the editing session are left untouched.
                    SelectedOpenItem = newItem;
                }
                finally { _suppressOpen = false; }
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not list existing pages: {ex.Message}";
            AppLog.Instance.Error("Signage", "Designer open-list load failed", ex);
        }
    }

    /// <summary>A filename for a media slide's open label — the last path segment
    /// of the stored object, with any query string dropped.</summary>
    private static string MediaLabel(string mediaUrl)
    {
        // Example: "/media/My%20Slide.png?v=2" gives "My Slide.png". A trailing slash is trimmed
        // first, and with no slash at all the whole path is used, since LastIndexOf returns -1 and
        // -1 + 1 is 0.
        var path = mediaUrl.Split('?')[0].TrimEnd('/');
        var name = path[(path.LastIndexOf('/') + 1)..];
        return string.IsNullOrWhiteSpace(name) ? "Image slide" : Uri.UnescapeDataString(name);
    }

    /// <summary>
    /// Runs whenever a dropdown row is picked (or restored by
    /// <see cref="RevertSelectionToBlank"/>). "New blank page" resets the canvas
    /// and leaves no active edit/media session; any other row hands its source to
    /// the canvas:
    /// <list type="bullet">
    ///   <item><description><see cref="DesignerOpenItemKind.PageSlide"/> /
    ///   <see cref="DesignerOpenItemKind.LibraryPage"/> — fetch the page
    ///   definition (<c>html</c> + <c>defaults</c>) and <c>importHtml(...)</c> it.
    ///   A page the designer didn't make imports as anything but "ok" — reported
    ///   rather than silently saving a blank replacement.</description></item>
    ///   <item><description><see cref="DesignerOpenItemKind.MediaSlide"/> —
    ///   download the stored bytes and <c>loadMediaImage(...)</c> them as the
    ///   canvas backdrop.</description></item>
    /// </list>
    /// Deliberately does not mutate any server state — the actual screen change
    /// is <see cref="SaveAsync"/>'s job, which reads the "what did this session
    /// open" fields this method sets.
    /// </summary>
    partial void OnSelectedOpenItemChanged(DesignerOpenItem? value)
    {
        // This also fires when the selection is cleared to null, which opens nothing.
        if (_suppressOpen || value == null) return;
        // Fire-and-forget: OpenItemAsync catches its own failures and reports them through
        // ErrorMessage.
        _ = OpenItemAsync(value);
    }

    private async Task OpenItemAsync(DesignerOpenItem item)
    {
        // This returns before IsOpening is set, so no spinner appears and the session is
        // unchanged.
        if (ScriptRunner == null)
        {
            ErrorMessage = "The designer is still starting — try again in a moment.";
            return;
        }

        IsOpening = true;
        ErrorMessage = null;
        try
        {
            switch (item.Kind)
            {
                case DesignerOpenItemKind.New:
                    // The canvas is reset before the session is cleared. If the script throws, the
                    // catch restores the selection and the previous session stays in force.
                    await RunEditorAsync("resetCanvas()");
                    ResetEditingSession(editingPage: null, mediaSlide: null);
                    PageName = "";
                    break;

                case DesignerOpenItemKind.PageSlide:
                case DesignerOpenItemKind.LibraryPage:
                {
                    var fetched = await ApiService.Instance.GetSignagePageAsync(item.PageId!);
                    var page = fetched ?? throw new InvalidOperationException("that page could not be loaded.");
                    // Both arguments are serialized as JSON literals, so quotes and newlines in
                    // the page's HTML cannot break the call syntax.
                    var importScript = $"importHtml({JsonSerializer.Serialize(page.Html ?? "")}, " +
                        $"{JsonSerializer.Serialize(page.Defaults ?? new Dictionary<string, string>())})";
                    var importResult = await RunEditorAsync(importScript);
                    // Any result other than exactly "ok", including null, counts as a failed
                    // import. The session is not touched, so Save still targets what was open
                    // before.
                    if (importResult != "ok")
                    {
                        ErrorMessage = $"“{page.Name}” wasn't made in the designer, so it can't be opened on " +
                            "the canvas. Edit its text in the Digital Signage manager.";
                        RevertSelectionToBlank();
                        return;
                    }

                    ResetEditingSession(editingPage: page, mediaSlide: null);
                    PageName = page.Name ?? "";
                    break;
                }

                case DesignerOpenItemKind.MediaSlide:
                {
                    var (bytes, mimeType) = await ApiService.Instance.DownloadSignageMediaAsync(item.MediaUrl!);
                    // The limit is checked on the base64 size, since base64 grows by 4/3 and the
                    // data URI ends up inside the exported HTML that MaxHtmlBytes caps.
                    if (((long)bytes.Length + 2) / 3 * 4 > MaxHtmlBytes)
                    {
                        ErrorMessage = "That image is too large to edit as a page.";
                        RevertSelectionToBlank();
                        return;
                    }

                    var dataUri = $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";
                    var loadResult = await RunEditorAsync($"loadMediaImage({JsonSerializer.Serialize(dataUri)})");
                    if (loadResult != "ok")
                    {
                        ErrorMessage = "That image could not be loaded into the designer.";
                        RevertSelectionToBlank();
                        return;
                    }

                    ResetEditingSession(editingPage: null, mediaSlide: item);
                    // Seed the header name field with the dropdown label (the
                    // image's filename, minus its extension) so the saved page
                    // isn't just a blank name the operator has to retype.
                    var stripExt = item.Label;
                    // The check is dotIndex > 0, so a label like ".png" is kept whole, and
                    // "Lobby.v2.png" becomes "Lobby.v2".
                    var dotIndex = stripExt.LastIndexOf('.');
                    PageName = dotIndex > 0 ? stripExt[..dotIndex] : stripExt;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // This catch covers a failed fetch, a failed download, a script failure and the
            // null-page throw. Each case restores the blank selection.
            ErrorMessage = $"Could not open that: {ex.Message}";
            AppLog.Instance.Error("Signage", $"Designer open failed ({item.Kind} {item.Label})", ex);
            RevertSelectionToBlank();
        }
        finally
        {
            IsOpening = false;
        }
    }

    /// <summary>
    /// Clears every editing-session field together (the canvas was replaced, so
    /// whatever the previous selection meant no longer applies) and asks the
    /// commit button and hint to restate what pressing it will do now.
    /// </summary>
    private void ResetEditingSession(SignagePage? editingPage, DesignerOpenItem? mediaSlide)
    {
        _editingPage = editingPage;
        _mediaSlide = mediaSlide;
        // The retry state belongs to the canvas that produced it. Without this, saving a newly
        // opened canvas would reuse a page or flow made from the previous one.
        _createdPage = null;
        _createdFlowId = null;
        _slideAdded = false;
        _mediaSlideRemoved = false;
        OnPropertyChanged(nameof(SaveHint));
        OnPropertyChanged(nameof(CommitLabel));
    }

    /// <summary>
    /// A failed open must not strand the selection on the row that failed.
    /// Restores "New blank page" without resetting the canvas itself or the
    /// editing session — whatever was composed before stays exactly as-is,
    /// since the failed load never completed.
    /// </summary>
    private void RevertSelectionToBlank()
    {
        _suppressOpen = true;
        // If the list has not loaded yet, no "New" row exists and the selection becomes null.
        try { SelectedOpenItem = OpenItems.FirstOrDefault(i => i.Kind == DesignerOpenItemKind.New); }
        finally { _suppressOpen = false; }
    }

    /// <summary>
    /// The generated SaveCommand does not run a second time while an earlier save is still in
    /// progress.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Whitespace is trimmed, so the page is stored under the trimmed name.
        var name = PageName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ErrorMessage = "Give the page a name first.";
            return;
        }
        if (ScriptRunner == null)
        {
            ErrorMessage = "The designer is not available on this device, so there is nothing to save.";
            return;
        }

        IsSaving = true;
        ErrorMessage = null;
        try
        {
            try
            {
                // One script call returns both exports. A blank or malformed result throws, and
                // the outer catch reports it.
                var exported = ParseDesignerPayload(
                    await ScriptRunner("JSON.stringify({html: exportHtml(), defaults: exportDefaults()})"));
                var html = exported.html;
                var defaults = exported.defaults;

                // The limit counts UTF-8 bytes, not characters. For example, 700,000 "é"
                // characters are 1,400,000 bytes, which is still allowed because the test is
                // strictly greater than.
                if (System.Text.Encoding.UTF8.GetByteCount(html) > MaxHtmlBytes)
                {
                    ErrorMessage = "The page is too large to store — remove an image or use smaller ones.";
                    return;
                }

                // Set by whichever step actually changed the screen's flow; null
                // where there is no screen to change.
                SignagePlaylist? playlist = null;
                // These three are assigned inside the attach callbacks and passed on to _onSaved
                // unchanged.
                var flowCreated = false;
                int? screenConfigVersion = null;
                SignagePage page;

                if (_editingPage != null)
                {
                    // Editing an existing page — in place, the page's identity (and
                    // so every slide, flow and screen referencing it) unchanged.
                    page = await ApiService.Instance.UpdateSignagePageAsync(
                        _editingPage.Id!, new { name, html, defaults })
                        ?? throw new InvalidOperationException("The server did not return the updated page.");
                    // The server's copy replaces the opened one, so a repeated save uses the
                    // returned id, name and HTML.
                    _editingPage = page;

                    // Screen session, and the edited page does NOT play here yet:
                    // attach it after the save. A page that already plays here
                    // is not added twice.
                    if (_screenId != null &&
                        !_flowItems.Any(s => string.Equals(s.PageId, page.Id, StringComparison.OrdinalIgnoreCase)) &&
                        !await TryAttachToScreenAsync(page, r =>
                        {
                            playlist = r.Playlist;
                            flowCreated = r.FlowCreated;
                            screenConfigVersion = r.ConfigVersion;
                        }))
                        return;
                }
                else
                {
                    // A new page, created ONCE across a retry (see _createdPage).
                    if (_createdPage == null)
                    {
                        _createdPage = await ApiService.Instance.CreateSignagePageAsync(name, null, html, defaults)
                            ?? throw new InvalidOperationException("The server did not return the created page.");
                        if (string.IsNullOrWhiteSpace(_createdPage.Id))
                            throw new InvalidOperationException("The server returned a page without an id.");
                    }
                    else if (!string.Equals(_createdPage.Html, html, StringComparison.Ordinal) ||
                             !string.Equals(_createdPage.Name, name, StringComparison.Ordinal))
                    {
                        // Retried with edits since the create — converge the row.
                        _createdPage = await ApiService.Instance.UpdateSignagePageAsync(_createdPage.Id!, new { name, html, defaults })
                            ?? _createdPage;
                    }

                    page = _createdPage;

                    var media = _mediaSlide;
                    if (media != null)
                    {
                        // Swap the image slide for the page in the assigned flow.
                        // The original slide comes out first and each call's
                        // outcome is remembered (see _slideAdded) so a retry after
                        // a partial failure neither re-removes nor double-adds.
                        try
                        {
                            // _assignedPlaylistId is non-null here, because media rows only come
                            // from the flow loaded for that id.
                            if (!_mediaSlideRemoved)
                            {
                                // A retry that finds the slide already gone is the
                                // same end state as a clean removal.
                                try
                                {
                                    await ApiService.Instance.RemoveSlideFromSignagePlaylistAsync(_assignedPlaylistId!, media.SlideId);
                                }
                                catch (Exception removeEx)
                                    when (removeEx.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)) { }
                                _mediaSlideRemoved = true;
                            }
                            if (!_slideAdded)
                            {
                                // Same position as the slide it replaces, so the
                                // swap leaves the flow's running order unchanged
                                // rather than bumping this page to the end.
                                playlist = await ApiService.Instance.AddPageSlideToSignagePlaylistAsync(
                                    _assignedPlaylistId!, page.Id!, media.DurationS, media.Position);
                                _slideAdded = true;
                            }
                        }
                        catch (Exception swapEx)
                        {
                            AppLog.Instance.Error("Signage", $"Designer slide swap failed (screen {_screenId})", swapEx);
                            // The page already exists at this point, so the message says so and a
                            // retry resumes from whichever call failed.
                            ErrorMessage = $"“{page.Name}” was saved to the page library, but the image " +
                                $"slide could not be replaced: {swapEx.Message} " +
                                $"Press “{CommitLabel}” again to retry.";
                            return;
                        }
                    }
                    else if (_screenId != null &&
                        !await TryAttachToScreenAsync(page, r =>
                        {
                            playlist = r.Playlist;
                            flowCreated = r.FlowCreated;
                            screenConfigVersion = r.ConfigVersion;
                        }))
                    {
                        return;
                    }
                }

                // This is only reached after every server step for this save has succeeded. In the
                // editing path with no attach, playlist stays null and the assigned id is reported
                // instead.
                if (_onSaved != null)
                    await _onSaved(new SignageDesignerSaveResult(page, playlist,
                        playlist?.Id ?? _assignedPlaylistId, flowCreated, screenConfigVersion,
                        _editingPage != null));

                // The designer is left only after a complete save; every failure path returns
                // earlier and keeps the operator here.
                NavigationService.Instance.GoBack();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Could not save the page: {ex.Message}";
                AppLog.Instance.Error("Signage", $"Designer save failed (screen {_screenId ?? "none"})", ex);
            }
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>What an attach left behind: <see cref="Playlist"/> is the flow the
    /// page was added to (or the newly created flow as published), when the call
    /// returned one; <see cref="FlowCreated"/> is true when this attach created
    /// the flow and bound the screen to it; <see cref="ConfigVersion"/> is the
    /// screen's config version from that bind, otherwise null.</summary>
    private readonly record struct AttachResult(
        SignagePlaylist? Playlist, bool FlowCreated, int? ConfigVersion);

    /// <summary>
    /// The screen-save attach, SCOPED by <see cref="_createdFlowId"/>/
    /// <see cref="_slideAdded"/> so a FAILED save can be retried by pressing the
    /// button again without creating another flow or adding the page twice.
    /// Returns false after reporting a failure, so the caller stays on the page
    /// with its "Press X again to retry" hint instead of popping the stack.
    /// </summary>
    private async Task<bool> TryAttachToScreenAsync(SignagePage page, Action<AttachResult> report)
    {
        try
        {
            if (_assignedPlaylistId != null)
            {
                // Appending to the existing flow does NOT rebind the screen — it
                // already IS bound. Nothing screen-level changes, hence no
                // ConfigVersion and no FlowCreated.
                SignagePlaylist? flow = null;
                if (!_slideAdded)
                {
                    // The page is added with a 10-second duration and no position given.
                    flow = await ApiService.Instance.AddPageSlideToSignagePlaylistAsync(_assignedPlaylistId, page.Id!, 10, null);
                    _slideAdded = true;
                }
                // On a retry where the add already succeeded, flow is null, and the caller falls
                // back to _assignedPlaylistId.
                report(new AttachResult(flow, FlowCreated: false, ConfigVersion: null));
                return true;
            }

            // No flow yet: create one for this screen and put the page in it.
            // Remembered (see _createdFlowId) so a failed slide-add retries the
            // add against that same flow rather than minting a new one.
            if (_createdFlowId == null)
            {
                // For example, a screen named "Lobby" gets a flow called "Lobby flow".
                var created = await ApiService.Instance.CreateSignagePlaylistAsync($"{ScreenLabel} flow")
                    ?? throw new InvalidOperationException("The server did not return the created flow.");
                if (string.IsNullOrWhiteSpace(created.Id))
                    throw new InvalidOperationException("The server returned a flow without an id.");
                _createdFlowId = created.Id;
            }

            if (!_slideAdded)
            {
                await ApiService.Instance.AddPageSlideToSignagePlaylistAsync(_createdFlowId, page.Id!, 10, null);
                _slideAdded = true;
            }

            // Publish the flow before pointing the screen at it; the returned
            // playlist is forwarded as the parent's display evidence.
            var published = await ApiService.Instance.UpdateSignagePlaylistAsync(_createdFlowId, new { status = "published" });

            // Bind the screen to the new flow; the reply carries its config version.
            var bind = await ApiService.Instance.UpdateSignageScreenAsync(_screenId!, new Dictionary<string, object?> { ["playlist_id"] = _createdFlowId });
            report(new AttachResult(published, FlowCreated: true, ConfigVersion: bind.ConfigVersion));
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Instance.Error("Signage", $"Designer attach failed (screen {_screenId})", ex);
            ErrorMessage = $"“{page.Name}” was saved to the page library, but could not be " +
                $"put on this screen: {ex.Message} " +
                $"Press “{CommitLabel}” again to retry.";
            return false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        NavigationService.Instance.GoBack();
    }

    /// <summary>
    /// Evaluates <paramref name="script"/> against the designer and returns its
    /// output as text. A result wrapped in double quotes is decoded as a JSON
    /// string; if that decode fails, or the result is not quoted at all (for
    /// example a WebView error message), the trimmed text is returned as it is.
    /// </summary>
    private async Task<string?> RunEditorAsync(string script)
    {
        var raw = await ScriptRunner!(script);
        if (raw == null) return null;

        var trimmed = raw.Trim();
        // A JSON-quoted result is decoded, so "\"ok\"" compares equal to "ok". Text that is not
        // quoted, such as an error message, is returned trimmed.
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            // If the quoted text is not valid JSON, it is returned with its quotes still on, so it
            // will never equal "ok".
            try { return JsonSerializer.Deserialize<string>(trimmed); }
            catch { return trimmed; }
        }

        return trimmed;
    }

    /// <summary>
    /// The designer's export bundle is <c>{"html": string, "defaults": {...}}</c>.
    /// <paramref name="raw"/> is the script's result; when it comes back as a JSON
    /// string holding that document, it is decoded once and parsed again.
    /// </summary>
    private static (string html, Dictionary<string, string> defaults) ParseDesignerPayload(string raw)
    {
        // The literal text "null" is treated like an empty result, so a designer that is not ready
        // yet gets the "try again" message rather than a parse error.
        if (string.IsNullOrWhiteSpace(raw) || raw == "null")
            throw new InvalidOperationException("the designer returned nothing — it may still be loading; try again.");

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        // Some hosts return the stringify result JSON-encoded a second time. For example,
        // "{\"html\":...}" first parses as a String and is then parsed again as an object.
        var payload = root.ValueKind switch
        {
            // A STRING payload holds the bundle's JSON — decoded once more.
            JsonValueKind.String => root.GetString()!,
            _ => raw
        };

        using var bundle = JsonDocument.Parse(payload);
        var b = bundle.RootElement;
        if (b.ValueKind != JsonValueKind.Object
            || !b.TryGetProperty("html", out var htmlEl)
            || htmlEl.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(htmlEl.GetString()))
        {
            throw new InvalidOperationException("the designer's export was empty or malformed.");
        }

        var defaults = new Dictionary<string, string>();
        if (b.TryGetProperty("defaults", out var defaultsEl) && defaultsEl.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in defaultsEl.EnumerateObject())
            {
                // Values that are not strings are kept as their JSON text, so 12 becomes "12" and
                // null becomes "". If a key appears twice, the later value wins.
                defaults[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? ""
                    : prop.Value.ToString();
            }
        }

        return (htmlEl.GetString()!, defaults);
    }
}
