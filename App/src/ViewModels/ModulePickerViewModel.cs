using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using App.Models;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// One row of the module picker. <see cref="IsSelected"/> and <see cref="IsInNavPane"/> are
/// independent — a module can be on the dashboard, in the nav pane, both, or neither.
/// Title / Enabled / Icon read straight off <c>ModuleTile</c>.
/// </summary>
public partial class SelectableModule : ObservableObject
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public MaterialIconKind IconKind { get; init; } = MaterialIconKind.ViewDashboard;
    public bool IsAvailable { get; init; } = true;
    public string? UnavailableReason { get; init; }
    public bool HasUnavailableReason => !string.IsNullOrEmpty(UnavailableReason);

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isInNavPane;
}

/// <summary>
/// In-app "Add or remove modules" picker for the dashboard and the nav pane. The tiles keep
/// registry order. Every toggle saves straight away, sending both lists. Paused modules are shown
/// disabled and are switched off on both toggles.
/// </summary>
public partial class ModulePickerViewModel : ObservableObject
{
    /// <summary>
    /// Receives the dashboard ids and the nav ids, in that order, and resolves to null on success
    /// or to an error message to show.
    /// </summary>
    private readonly Func<IEnumerable<string>, IEnumerable<string>, Task<string?>> _applyAsync;
    /// <summary>
    /// Never null: it starts empty, Populate copies the caller's list and a successful save
    /// replaces it with the list just sent. This is why SaveAsync can use chosen! safely.
    /// </summary>
    private List<string> _lastStoredDashboard = new();

    // Rows shown in the picker, in registry order.
    public ObservableCollection<SelectableModule> Modules { get; } = new();

    public ModulePickerViewModel(Func<IEnumerable<string>, IEnumerable<string>, Task<string?>> applyAsync)
    {
        _applyAsync = applyAsync ?? throw new ArgumentNullException(nameof(applyAsync));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilteredModules))]
    private string _filterText = "";

    /// <summary>
    /// Modules whose title contains <see cref="FilterText"/> (case-insensitive); all of them when
    /// the filter is empty. Purely a view over <see cref="Modules"/>: switching a module on or off
    /// while filtering still saves the complete selection, because the save composes over stored
    /// order plus every chosen module (see <see cref="ComposeAgainstStoredOrder"/>).
    /// </summary>
    public IEnumerable<SelectableModule> FilteredModules
    {
        get
        {
            // A filter of only whitespace counts as empty, so it shows every row.
            if (!string.IsNullOrWhiteSpace(FilterText))
                return Modules.Where(module =>
                    module.Title.Contains(FilterText, StringComparison.OrdinalIgnoreCase));
            return Modules;
        }
    }

    /// <summary>
    /// Fills the picker from the given modules (the registry when null) and the stored dashboard
    /// and nav-pane selections, clears the filter and any error, and opens it.
    /// </summary>
    /// <remarks>
    /// Stored ids that have no row in the picker are kept: the save composes against the stored
    /// order, so they are not wiped when a visible module is picked or unpicked.
    /// </remarks>
    public Task OpenAsync(IEnumerable<ModuleTile>? allModules, IReadOnlyList<string> selected,
                          IReadOnlyList<string>? navSelected = null)
    {
        Populate(allModules ?? ModuleRegistry.All, selected, navSelected);
        ErrorMessage = null;
        FilterText = "";
        IsOpen = true;
        return Task.CompletedTask;
    }

    // Last saved nav-pane order; null while the nav pane has no stored rows.
    private List<string>? _lastStoredNav = new();
    // Stored nav ids that have no row in the picker.
    private readonly List<string> _navWithoutARow = new();

    // Set while switches are changed programmatically (rebuild, resync, rollback), so none of
    // those changes is taken as a user change.
    private bool _isPopulating;

    // One save at a time: without the gate a second toggle could compose against the stored order
    // that the first save is about to replace.
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    private void Populate(IEnumerable<ModuleTile> allModules, IReadOnlyList<string> selected,
                          IReadOnlyList<string>? navSelected)
    {
        var chosen = new HashSet<string>(selected, StringComparer.Ordinal);
        var navGiven = navSelected is not null;
        var chosenNav = new HashSet<string>(navSelected ?? Array.Empty<string>(), StringComparer.Ordinal);
        // ToList copies the stored order, so later changes to the caller's list do not move the
        // accumulator.
        _lastStoredDashboard = selected.ToList();
        // Null = no stored nav rows: available modules start switched on, and the nav list is
        // composed fresh from the picker on the first save.
        _lastStoredNav = navSelected?.ToList();

        _navWithoutARow.Clear();

        _isPopulating = true;
        try
        {
            // Detach the old rows first, so a discarded row can no longer trigger a save.
            foreach (var module in Modules)
                module.PropertyChanged -= OnModuleSelectionChanged;
            Modules.Clear();
            var allIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var tile in allModules)
            {
                // IsAdd tiles never get a row.
                if (tile.IsAdd) continue;
                // Backend-gated tiles only appear for the staff who can actually edit them.
                if (tile.Id == "customerManager"
                    && !AuthService.Instance.CanManageCustomers)
                    continue;
                if (tile.Id == "productManager"
                    && !AuthService.Instance.IsSupervisor)
                    continue;
                allIds.Add(tile.Id);
                var row = new SelectableModule
                {
                    Id = tile.Id,
                    Title = tile.Title,
                    IconKind = tile.IconKind,
                    IsAvailable = tile.Enabled,
                    UnavailableReason = tile.Enabled ? null : "Coming soon",
                    IsSelected = chosen.Contains(tile.Id),
                    // Without stored nav rows, available modules start switched on.
                    IsInNavPane = navGiven ? chosenNav.Contains(tile.Id) : tile.Enabled
                };
                // Subscribing after the initializer means the starting switch values raise no
                // save.
                row.PropertyChanged += OnModuleSelectionChanged;
                Modules.Add(row);
            }

            // Stored nav rows with no row in the picker (unknown module, or one whose backend gate
            // failed) must still be composed back when the user saves.
            foreach (var id in chosenNav)
                if (!allIds.Contains(id))
                    _navWithoutARow.Add(id);

            // Rows are rebuilt without the filter changing, so the view is told to read
            // FilteredModules again.
            OnPropertyChanged(nameof(FilteredModules));
        }
        finally
        {
            _isPopulating = false;
        }
    }

    /// <summary>
    /// Any user toggle on either switch — dashboard or nav pane — saves immediately.
    /// </summary>
    private async void OnModuleSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (_isPopulating) return; // rebuild / wholesale resync / rollback — not a user change
        var checkedChanged = args.PropertyName == nameof(SelectableModule.IsSelected);
        var navChanged = args.PropertyName == nameof(SelectableModule.IsInNavPane);
        // Other property changes, such as changes to derived properties, never save.
        if (!checkedChanged && !navChanged) return;
        if (sender is not SelectableModule module) return;

        // A paused module cannot be switched on: roll both switches back without saving.
        if (!module.IsAvailable && (module.IsSelected || module.IsInNavPane))
        {
            // Resetting the switches raises PropertyChanged again on this same handler. The flag
            // makes those re-entries return at once. Without it each reset would run a save.
            _isPopulating = true;
            try
            {
                module.IsSelected = false;
                module.IsInNavPane = false;
            }
            finally
            {
                _isPopulating = false;
            }
            return;
        }

        // Any failure inside SaveAsync is caught there, so this async void handler does not
        // rethrow.
        await SaveAsync();
    }

    /// <summary>
    /// Projects the given list's chosen set (<paramref name="isChosen"/>: Selected for the
    /// dashboard, IsInNavPane for the nav pane) onto the stored order of that list: stored rows
    /// first, in their stored order, then any chosen module with no stored row appended. Each
    /// module appears at most once. Null = no stored rows for that list.
    /// </summary>
    private List<string>? ComposeAgainstStoredOrder(List<string>? storedOrder, Func<SelectableModule, bool> isChosen)
    {
        if (storedOrder is null) return null; // never synced this list — sync from the picker's view
        var byId = new Dictionary<string, SelectableModule>(StringComparer.Ordinal);
        // Ordinal, so ids that differ only in case are different modules.
        foreach (var module in Modules) byId.TryAdd(module.Id, module); // first row wins on duplicates
        var composed = new List<string>();
        var added = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in storedOrder)
        {
            // A row with no matching picker tile passes through unchanged — the toggle can never
            // clear a flag this screen does not render.
            if (!byId.TryGetValue(id, out var row) || isChosen(row))
                if (added.Add(id)) composed.Add(id);
        }
        foreach (var module in Modules)
        {
            if (isChosen(module) && !added.Contains(module.Id))
            {
                composed.Add(module.Id);
                added.Add(module.Id); // no duplicate when Modules itself holds this id twice
            }
        }
        return composed;
    }

    // Re-syncs the rendered switches from their accumulators — used when a save is rejected or
    // fails.
    private void Resync()
    {
        // Only the switches are restored; the stored orders are left as the last successful save
        // had them.
        var chosen = new HashSet<string>(_lastStoredDashboard, StringComparer.Ordinal);
        var navGiven = _lastStoredNav is not null;
        var chosenNav = new HashSet<string>(_lastStoredNav ?? new List<string>(), StringComparer.Ordinal);
        _isPopulating = true;
        try
        {
            foreach (var module in Modules)
            {
                module.IsSelected = chosen.Contains(module.Id);
                // The same fallback as in Populate, so a rollback with no stored nav rows matches
                // the first display.
                module.IsInNavPane = navGiven ? chosenNav.Contains(module.Id) : module.IsAvailable;
            }
        }
        finally { _isPopulating = false; }
    }

    /// <summary>
    /// Saves on every toggle, sending both lists, each composed against its stored order. On
    /// success the stored orders follow what was sent; on an error the switches snap back.
    /// </summary>
    private async Task SaveAsync()
    {
        // Saves queue in toggle order. Each save waits until the previous one has updated the
        // stored orders.
        await _saveGate.WaitAsync();
        IsSaving = true;
        try
        {
            // Both lists are sent every save, each composed from its own accumulator.
            var chosen = ComposeAgainstStoredOrder(_lastStoredDashboard, row => row.IsSelected);
            var chosenNav = ComposeAgainstStoredOrder(_lastStoredNav, row => row.IsInNavPane);
            if (chosenNav is null)
            {
                // No stored nav rows yet: the switched-on modules in registry order, then the
                // stored ids that have no row in the picker.
                var withOwnScreen = Modules.Where(module => module.IsInNavPane)
                    .Select(module => module.Id).ToList();
                // Ids with no row are only appended on this first nav save. After it succeeds,
                // _lastStoredNav carries them, and the compose pass keeps them.
                withOwnScreen.AddRange(_navWithoutARow);
                chosenNav = withOwnScreen;
            }
            var error = await _applyAsync(chosen!, chosenNav);
            // A successful save clears any earlier error.
            ErrorMessage = error;
            if (error is null)
            {
                // The accumulators mirror what was sent, so a later save composes against it.
                _lastStoredDashboard = chosen!;
                // After the first successful save this is non-null, so the fresh-compose branch
                // above never runs again until the next Populate.
                _lastStoredNav = chosenNav;
            }
            else
            {
                // Resync sets _isPopulating, so snapping back does not queue another save.
                Resync(); // toggles snap back to the last saved state
            }
        }
        catch (Exception ex) // unexpected throw from ApplyAsync / ComposeAgainstStoredOrder
        {
            global::App.Services.AppLog.Instance.Error("Dashboard", "Applying the dashboard module selection failed", ex);
            // The raw exception message becomes the text shown to the user.
            ErrorMessage = ex.Message;
            Resync();
        }
        finally
        {
            IsSaving = false;
            // Released in finally so that a throw cannot block every later save.
            _saveGate.Release();
        }
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [ObservablePropertyAttribute]
    private bool _isOpen;

    [ObservablePropertyAttribute]
    private bool _isSaving;

    [ObservablePropertyAttribute]
    private string? _errorMessage;
}
