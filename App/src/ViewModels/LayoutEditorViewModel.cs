using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Editor for concierge layouts — a fixed grid of tiles, each of which opens a page.
/// Reached as the "conciergeLayoutCreate" or "conciergeLayoutEdit:{id}" route.
/// </summary>
public partial class LayoutEditorViewModel : ObservableObject, IRoutable, IAutoSaveHost
{
    private readonly IConciergeContentHost? _host;
    private readonly ObservableCollection<ConciergePage> _pageOptions;
    /// <summary>
    /// The saved layout's id — set as soon as the first save creates it, so the draft
    /// becomes updatable in place for the rest of the session. Loaded layouts
    /// carry their existing id from the start.
    /// </summary>
    private string? _layoutId;
    /// <summary>True until the first save has created the layout — the coordinator is
    /// started once the draft exists under an id.</summary>
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;
    public RouteInfo Route { get; }

    /// <summary>True while there are no tiles yet — drives the shared grid preview's
    /// empty-state hint.</summary>
    public bool HasNoTiles => Tiles.Count == 0;

    /// <summary>True when there are no pages to offer a tile at all.</summary>
    public bool HasNoPages => _pageOptions.Count == 0;

    /// <summary>The grid at a glance — the window's bottom action bar shows it beside the
    /// creation action.</summary>
    public string PreviewSummary => $"{Tiles.Count} of {GridCols * GridRows} cells filled";

    [ObservableProperty] private string _titleNb = "";
    [ObservableProperty] private string _titleEn = "";
    [ObservableProperty] private int _gridCols = 3;
    [ObservableProperty] private int _gridRows = 4;

    /// <summary>The tiles being composed. New ones land on the first free position automatically.</summary>
    public ObservableCollection<TileRowViewModel> Tiles { get; } = new();

    /// <summary>Live preview cells, one per grid cell, rebuilt whenever the grid shape or a
    /// tile changes.</summary>
    public ObservableCollection<LayoutPreviewCell> PreviewCells { get; } = new();

    /// <summary>
    /// Signature of the form as last committed — the empty string for a brand-new layout
    /// (nothing of it has been saved, so every edit reads as unsaved work).
    /// </summary>
    private string _committedLayout = "";

    public LayoutEditorViewModel(IConciergeContentHost? host, ConciergeLayout? existing = null)
    {
        _host = host;
        _layoutId = existing?.Id;
        // A copy: the host rebuilds its own list when it refreshes after a save, which would drop the
        // tiles' page picks.
        _pageOptions = new ObservableCollection<ConciergePage>(host?.Pages ?? []);
        // An existing layout with a blank id is loaded into the form but still treated as new and
        // saved through Create.
        IsNew = existing == null || string.IsNullOrWhiteSpace(existing.Id);

        AutoSave = new AutoSaveCoordinator(this, "Concierge");
        // Tile edits change none of the tracked form properties; bumping DraftRevision is how they
        // reach the autosave trigger.
        AutoSave.Track(
            "the layout draft",
            AutoSaveTrigger.Debounced,
            properties: new[] { nameof(TitleNb), nameof(TitleEn), nameof(GridCols), nameof(GridRows),
                nameof(DraftRevision) },
            isDirty: () => LayoutIsDirty,
            commitAsync: CommitDraftAsync,
            validate: Validate);

        // Wired before the existing tiles are added below, so loaded rows get OnRowChanged
        // handlers too.
        Tiles.CollectionChanged += (_, e) =>
        {
            // Removed rows are unsubscribed so their later edits no longer bump DraftRevision.
            if (e.OldItems != null) foreach (TileRowViewModel old in e.OldItems) old.PropertyChanged -= OnRowChanged;
            if (e.NewItems != null) foreach (TileRowViewModel added in e.NewItems) added.PropertyChanged += OnRowChanged;
            BumpDraftRevision();
            RebuildPreview();
        };

        if (existing != null)
        {
            TitleNb = existing.Title?.Nb ?? "";
            TitleEn = existing.Title?.En ?? "";
            int cols = existing.Grid?.Cols ?? 0;
            int rows = existing.Grid?.Rows ?? 0;
            // A missing or non-positive size falls back to the field defaults of 3 × 4.
            GridCols = cols > 0 ? cols : 3;
            GridRows = rows > 0 ? rows : 4;
            // GridCols must already hold its fallback, because this ordering and the positions
            // below depend on it.
            foreach (ConciergeTile t in (existing.Tiles ?? new List<ConciergeTile>()).OrderBy(t => (t.Position?.Row ?? 0) * GridCols + (t.Position?.Col ?? 0)))
            {
                // Positions are 1-based in reading order. Example: row 1, col 2 in a 3-column grid
                // gives position 6.
                int pos = (t.Position?.Row ?? 0) * GridCols + (t.Position?.Col ?? 0) + 1;
                Tiles.Add(new TileRowViewModel(this, _pageOptions, t, pos));
            }
        }

        // When IsNew is false, existing is non-null, so the null-forgiving operator holds here.
        Route = new RouteInfo(IsNew ? "conciergeLayoutCreate" : "conciergeLayoutEdit:" + existing!.Id,
            "deviceManager", PageType.EntityDetail, HeaderMode.InApp,
            IsNew ? "New Layout" : (existing!.DisplayTitle is { Length: > 0 } title ? title : "Layout"));
        RebuildPreview();

        if (!IsNew)
        {
            // Taken after all loading, so the loaded values count as committed and the load itself
            // is not dirty.
            _committedLayout = LayoutSignature();
            AutoSave.Start();
        }
    }

    partial void OnGridColsChanged(int value) => RebuildPreview();

    partial void OnGridRowsChanged(int value) => RebuildPreview();

    [RelayCommand]
    private void AddTile()
    {
        // First free grid position, so repeated Add clicks fill the grid in reading order.
        var taken = Tiles.Select(t => t.Position).ToHashSet();
        // Example: with positions {1, 2, 4} taken, the new tile gets 3.
        int pos = 1;
        while (taken.Contains(pos)) pos++;
        Tiles.Add(new TileRowViewModel(this, _pageOptions, null, pos));
    }

    /// <summary>
    /// Swaps a tile with its neighbour by exchanging their grid cells as well as their
    /// collection positions, so the displayed rows stay in grid order.
    /// </summary>
    internal void MoveTile(TileRowViewModel row, int delta)
    {
        int index = Tiles.IndexOf(row);
        int neighbour = index + delta;
        // A row that is not in the list, or a move past either end, is a no-op.
        if (index < 0 || neighbour < 0 || neighbour >= Tiles.Count) return;
        TileRowViewModel other = Tiles[neighbour];
        // Both positions are read before either is assigned. Each assignment raises
        // PropertyChanged and rebuilds the preview, so the second read would otherwise see the
        // first write.
        int myPos = Tiles[neighbour].Position;
        int otherPos = Tiles[index].Position;
        row.Position = myPos;
        other.Position = otherPos;
        // Example: row at index 2 with position 5 and neighbour at index 3 with position 7 end up
        // with positions 7 and 5, and the row moves to index 3.
        Tiles.Move(index, neighbour);
    }

    internal void RemoveTile(TileRowViewModel row) => Tiles.Remove(row);

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any tile edit is a draft change.
        BumpDraftRevision();
        if (e.PropertyName is nameof(TileRowViewModel.Position) or nameof(TileRowViewModel.LabelNb))
            RebuildPreview();
    }

    private void RebuildPreview()
    {
        PreviewCells.Clear();
        int cols = Math.Max(0, GridCols);
        int rows = Math.Max(0, GridRows);
        int total = cols * rows;
        // Guard against an absurd grid — the form validates elsewhere, but keeping the UI
        // responsive here is worth the clamp on its own.
        if (total > 96) total = 96;

        var byPosition = new Dictionary<int, TileRowViewModel>();
        foreach (TileRowViewModel t in Tiles)
            if (!byPosition.ContainsKey(t.Position)) byPosition[t.Position] = t;

        for (int p = 1; p <= total; p++)
        {
            byPosition.TryGetValue(p, out TileRowViewModel? tile);
            string label = tile == null
                ? ""
                : (string.IsNullOrWhiteSpace(tile.LabelNb) ? "·" : tile.LabelNb.Trim());
            PreviewCells.Add(new LayoutPreviewCell(p, label, tile != null));
        }
        // These computed properties depend on Tiles and the grid size, and this method runs after
        // each change to either.
        OnPropertyChanged(nameof(HasNoTiles));
        OnPropertyChanged(nameof(PreviewSummary));
    }

    /// <summary>The autosave lifecycle and status, observed by the window's action bar.</summary>
    public AutoSaveCoordinator AutoSave { get; }

    /// <summary>The dirty predicate — a new layout persists through Create, never
    /// through silent autosave.</summary>
    private bool LayoutIsDirty => !IsNew && LayoutSignature() != _committedLayout;

    /// <summary>
    /// Carries no data of its own; only its change notification matters to the autosave tracking.
    /// </summary>
    public int DraftRevision { get; private set; }

    private void BumpDraftRevision()
    {
        DraftRevision++;
        OnPropertyChanged(nameof(DraftRevision));
    }

    /// <summary>The canonical comparable of the form, tiles pinned to a stable order.</summary>
    private string LayoutSignature() => System.Text.Json.JsonSerializer.Serialize(new
    {
        titleNb = TitleNb.Trim(),
        titleEn = TitleEn.Trim(),
        cols = GridCols,
        rows = GridRows,
        tiles = Tiles.OrderBy(t => t.Position).Select(t => new
        {
            id = t.TileId,
            position = t.Position,
            labelNb = t.LabelNb.Trim(),
            labelEn = t.LabelEn.Trim(),
            icon = t.EffectiveIcon,
            pageId = t.SelectedPage?.Id
        })
    });

    /// <summary>
    /// The one validation site — the autosave policy and both commands check the form
    /// here before anything is sent.
    /// </summary>
    private string? Validate()
    {
        int cols = GridCols;
        int rows = GridRows;
        int total = cols * rows;
        if (string.IsNullOrWhiteSpace(TitleNb)) return "A Norwegian title (nb) is required.";
        if (cols <= 0 || rows <= 0) return "Grid columns and rows must be positive whole numbers.";
        // Checked before the per-tile loop so an overfull grid is reported once, not as a position
        // error.
        if (Tiles.Count > total) return $"{Tiles.Count} tiles do not fit a {cols} × {rows} grid ({total} cells).";

        var seen = new HashSet<int>();
        for (int i = 0; i < Tiles.Count; i++)
        {
            TileRowViewModel t = Tiles[i];
            // Unlabelled tiles are named by their 1-based place in the list.
            string tileLabel = string.IsNullOrWhiteSpace(t.LabelNb) ? $"Tile {i + 1}" : $"Tile '{t.LabelNb.Trim()}'";
            if (string.IsNullOrWhiteSpace(t.LabelNb)) return $"{tileLabel}: a Norwegian label (nb) is required.";
            if ((t.SelectedPage?.Id) is not { Length: > 0 }) return $"{tileLabel}: choose the page the tile opens.";
            if (t.Position < 1 || t.Position > total) return $"{tileLabel}: position {t.Position} is outside the {cols} × {rows} grid (valid: 1–{total}).";
            if (!seen.Add(t.Position)) return $"{tileLabel}: position {t.Position} is already taken by another tile.";
        }
        return null;
    }

    /// <summary>
    /// The one persistence routine: assemble the draft DTO and send it — create
    /// on first save, update afterwards.
    /// </summary>
    private async Task CommitDraftAsync()
    {
        int cols = GridCols;
        int rows = GridRows;
        // Captured before the request is awaited, so edits made while it is in flight still differ
        // from the committed signature and stay dirty.
        string signature = LayoutSignature();

        var draft = new ConciergeLayout
        {
            Id = _layoutId,
            Title = new LocalizedText { Nb = TitleNb.Trim(), En = string.IsNullOrWhiteSpace(TitleEn) ? null : TitleEn.Trim() },
            Grid = new ConciergeGrid { Cols = cols, Rows = rows },
            Tiles = Tiles.OrderBy(t => t.Position).Select(t => new ConciergeTile
            {
                Id = t.TileId,
                Label = new LocalizedText { Nb = t.LabelNb.Trim(), En = string.IsNullOrWhiteSpace(t.LabelEn) ? null : t.LabelEn.Trim() },
                Icon = t.EffectiveIcon,
                Position = new ConciergePosition { Row = (t.Position - 1) / cols, Col = (t.Position - 1) % cols },
                PageId = t.SelectedPage!.Id!,
                Style = t.Style
            }).ToList()
        };

        ConciergeLayout saved = _layoutId is { Length: > 0 } existingId
            ? await ApiService.Instance.UpdateConciergeLayoutAsync(existingId, draft, _host?.TenantId)
            : await ApiService.Instance.CreateConciergeLayoutAsync(draft, _host?.TenantId);
        // An update response without an id keeps the id that was sent; a create without one
        // throws, and nothing is committed.
        string savedId = saved.Id ?? _layoutId
            ?? throw new InvalidOperationException("The save response carried no layout id.");

        // Commit the saved state on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
            await Dispatcher.UIThread.InvokeAsync(CommitSavedState);
        else
            CommitSavedState();

        // Changing IsNew raises a bound property change and starts the coordinator, so this runs
        // on the UI thread.
        void CommitSavedState()
        {
            _layoutId = savedId;
            _committedLayout = signature;
            // From here the draft exists under an id, so the autosave coordinator starts.
            if (IsNew)
            {
                // Cleared before Start, because LayoutIsDirty is always false while IsNew holds.
                IsNew = false;
                AutoSave.Start();
            }
        }
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // Only a layout that does not exist yet is created here.
        if (!IsNew) return;
        string? v = Validate();
        if (v != null)
        {
            ErrorMessage = v;
            return;
        }
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            await CommitDraftAsync();
            if (_host != null)
            {
                // Set before the refresh so that the refresh applies it.
                _host.SelectLayoutAfterRefresh(_layoutId);
                await _host.RefreshAsync();
            }
            // Reached only on success; on failure the form stays open with ErrorMessage set.
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "create the layout");
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// The explicit publication: save the draft (creating it if needed), publish it, and
    /// leave the surface.
    /// </summary>
    [RelayCommand]
    private async Task PublishAsync()
    {
        string? v = Validate();
        if (v != null)
        {
            ErrorMessage = v;
            return;
        }

        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // Make sure the draft exists; an existing one flushes its pending edits.
            if (_layoutId is not { Length: > 0 }) await CommitDraftAsync();
            else
            {
                await AutoSave.FlushAsync();
                // A failed flush would otherwise publish whatever the server already holds.
                if (AutoSave.HasUnsavedEdits)
                {
                    ErrorMessage = AutoSave.Status.Message
                        ?? "The working draft could not be saved, so nothing was published.";
                    // Returning inside try still runs finally, so IsSaving is cleared.
                    return;
                }
            }
            // Set by CommitSavedState when either save path succeeds.
            string layoutId = _layoutId
                ?? throw new InvalidOperationException("The save succeeded but the server returned no layout id to publish.");
            await ApiService.Instance.PublishConciergeLayoutAsync(layoutId, _host?.TenantId);

            if (_host != null)
            {
                _host.SelectLayoutAfterRefresh(layoutId);
                await _host.RefreshAsync();
            }
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "publish the layout");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Close() => NavigationService.Instance.GoBack();
}
