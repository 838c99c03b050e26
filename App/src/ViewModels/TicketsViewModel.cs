/*
 * Loads tickets for a section page, lists them newest first, and builds store map pins by
 * geocoding each store address with the public OpenStreetMap Nominatim search service. LoadAsync
 * fetches tickets first, and only when that succeeds does it start the store and map load, which
 * it keeps in AuxiliaryLoadTask. That load geocodes stores one after another and gives each pin a
 * color set by the highest priority among that store's tickets. A generation counter shared by the
 * map methods lets a newer load overtake an older one without mixing their pins. Selecting a
 * ticket, opening a record or tapping a pin leads to the detail or store edit page, and deleting a
 * ticket goes through a pending-ticket confirmation step.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Media;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace App.ViewModels;

public partial class TicketsViewModel : ObservableObject, IRoutable, IRefreshable, IOpensRecord
{
    /// <summary>
    /// Raised when a map load ends, whether it placed pins, failed, or was overtaken by a newer
    /// load, so the view can redraw or stop waiting.
    /// </summary>
    public event Action? MapPinsUpdated;

    [ObservableProperty] private int _activeTab;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isLoadingMap;
    private readonly TicketListDataRequests _requests;
    private readonly TicketOperations _ticketOperations;

    [ObservableProperty] private TicketItem? _pendingDeleteTicket;
    [ObservableProperty] private bool _isDeletingTicket;
    [ObservableProperty] private string? _deleteTicketError;

    /// <summary>
    /// Evaluated on every read and raises no change notification of its own.
    /// </summary>
    public bool CanManageTickets => _ticketOperations.CanManageTickets();

    public bool IsConfirmingDeleteTicket => PendingDeleteTicket != null;

    /// <summary>
    /// Empty when no delete is pending, so the prompt text and IsConfirmingDeleteTicket switch
    /// together whenever PendingDeleteTicket changes.
    /// </summary>
    public string DeleteTicketPrompt => PendingDeleteTicket != null
        ? $"Delete “{PendingDeleteTicket.Title}”? This cannot be undone."
        : "";

    /// <summary>
    /// Chains to the internal constructor with requests backed by the shared ApiService instance
    /// and the production ticket operations.
    /// </summary>
    public TicketsViewModel()
        : this(new TicketListDataRequests(
            getTicketsAsync: () => ApiService.Instance.GetTicketsAsync(),
            getStoresAsync: () => ApiService.Instance.GetStoresAsync()),
            TicketOperations.Production)
    {
    }

    public RouteInfo Route { get; } = new(
        "tickets",
        "dashboard",
        PageType.SectionRoot,
        HeaderMode.InApp,
        "Tickets");

    public ObservableCollection<TicketItem> FilteredTickets { get; } = new();
    public ObservableCollection<StoreMapPin> MapPins { get; } = new();
    private System.Collections.Generic.List<TicketItem> _tickets = new();
    private System.Collections.Generic.List<Store> _stores = new();
    /// <summary>
    /// Lets internal callers await the map load started by the last successful LoadAsync; if the
    /// ticket fetch fails, it keeps the task from the previous load.
    /// </summary>
    internal Task AuxiliaryLoadTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Each map load increments this and keeps its own copy; a load whose copy no longer matches
    /// has been overtaken and must not publish stores or pins.
    /// </summary>
    private int _mapLoadGeneration;

    internal TicketsViewModel(TicketListDataRequests requests, TicketOperations? ticketOperations = null)
    {
        _requests = requests ?? throw new ArgumentNullException(nameof(requests));
        // A null operations argument falls back to the production instance, so both constructors
        // end with the same default.
        _ticketOperations = ticketOperations ?? TicketOperations.Production;
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        var ticketsLoaded = false;

        try
        {
            // On failure, the catch empties the list so no stale tickets remain shown next to the
            // error message.
            _tickets = await _requests.GetTicketsAsync();
            ApplyFilter();
            ticketsLoaded = true;
        }
        catch (Exception ex)
        {
            MapDebug.Log($"[TicketsVM] Failed to load tickets: {ex.Message}");
            ErrorMessage = "Could not load tickets.";
            _tickets = new System.Collections.Generic.List<TicketItem>();
            ApplyFilter();
        }
        finally
        {
            IsLoading = false;
        }

        // The map depends on the ticket list for its counts and colors, so it is not loaded when
        // the tickets failed.
        if (!ticketsLoaded)
            return;

        AuxiliaryLoadTask = LoadMapDataAsync();
    }

    private async Task LoadMapDataAsync()
    {
        // Example: a refresh while the first load is still fetching stores makes this 2; when the
        // first load's stores arrive it still holds 1, and it discards them.
        var generation = ++_mapLoadGeneration;
        IsLoadingMap = true;
        try
        {
            var stores = await _requests.GetStoresAsync();
            if (generation == _mapLoadGeneration)
            {
                _stores = stores;
                await LoadMapPinsAsync();
            }
            // A load that a newer one has overtaken puts no pins in place, but still reports its end.
            if (generation != _mapLoadGeneration)
                MapPinsUpdated?.Invoke();
        }
        catch (Exception mapEx)
        {
            MapDebug.Log($"[TicketsVM] Failed to load map data: {mapEx.Message}");
            // An overtaken load leaves the error message and pins alone, because those belong to
            // the newer load.
            if (generation != _mapLoadGeneration)
            {
                MapPinsUpdated?.Invoke();
                return;
            }
            ErrorMessage = "Tickets loaded, but the map could not load.";
            _stores = new System.Collections.Generic.List<Store>();
            MapPins.Clear();
            IsLoadingMap = false;
            MapPinsUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Rebuilds the whole collection from _tickets sorted by CreatedDate, newest first, without
    /// reading ActiveTab.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredTickets.Clear();
        foreach (var ticket in _tickets.AsEnumerable().OrderByDescending(t => t.CreatedDate))
            FilteredTickets.Add(ticket);
    }

    private async Task LoadMapPinsAsync()
    {
        // Reads the generation set by LoadMapDataAsync instead of incrementing it, so it checks
        // against the load that called it.
        var generation = _mapLoadGeneration;
        IsLoadingMap = true;
        MapPins.Clear();

        // Tickets with no store id are left out; the dictionary uses the default case-sensitive
        // comparer, so a ticket counts toward a pin only when its StoreId matches the store id
        // exactly.
        var ticketsByStore = _tickets
            .Where(t => !string.IsNullOrWhiteSpace(t.StoreId))
            .GroupBy(t => t.StoreId!)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Gathered apart and put in place at the end, so a reload that overlaps this one (a push
        // while stores are geocoded) doesn't add its pins to this one's.
        var pins = new System.Collections.Generic.List<StoreMapPin>();

        MapDebug.Log($"[TicketsVM] Tickets: {_tickets.Count}, Stores: {_stores.Count}, TicketStoreIds: {string.Join(", ", ticketsByStore.Keys)}");
        foreach (var store in _stores)
        {
            if (string.IsNullOrWhiteSpace(store.Id))
                continue;

            // Stores are geocoded one at a time, and each one can take up to five requests, so
            // this loop dominates map load time.
            var coords = await GeocodeStoreAsync(store);
            // When overtaken, it returns without placing pins, setting IsLoadingMap to false or
            // raising the event; the caller raises the event for this case.
            if (generation != _mapLoadGeneration)
                return;
            if (coords == null)
                continue;

            var hasTickets = ticketsByStore.TryGetValue(store.Id, out var storeTickets);
            var ticketCount = storeTickets?.Count ?? 0;
            var color = GetPinColor(storeTickets);

            pins.Add(new StoreMapPin(
                store.Id,
                store.Name,
                coords.Value.lat,
                coords.Value.lon,
                ticketCount,
                color,
                hasTickets));
        }

        // Cleared again because the collection is shown while geocoding runs and another load may
        // have touched it during the awaits.
        MapPins.Clear();
        foreach (var pin in pins)
            MapPins.Add(pin);
        MapDebug.Log($"[TicketsVM] Map pins loaded: {MapPins.Count} pins");
        IsLoadingMap = false;
        MapPinsUpdated?.Invoke();
    }

    /// <summary>
    /// Example: tickets with priorities "low" and "High" give ranks 1 and 3, so the maximum of 3
    /// picks the first branch; unknown priorities rank 0 and fall into the last branch.
    /// </summary>
    private static string GetPinColor(System.Collections.Generic.List<TicketItem>? tickets)
    {
        if (tickets == null || tickets.Count == 0)
            return "#22C55E";

        var highestPriority = tickets.Max(t => PriorityRank(t.Priority));

        return highestPriority switch
        {
            >= 3 => "#EF4444",
            2 => "#F59E0B",
            _ => "#3B82F6"
        };
    }

    /// <summary>
    /// Case-insensitive through ToLowerInvariant; a null or unrecognised priority ranks 0.
    /// </summary>
    private static int PriorityRank(string? priority) => priority?.ToLowerInvariant() switch
    {
        "critical" => 4,
        "high" => 3,
        "medium" => 2,
        "low" => 1,
        _ => 0
    };

    /// <summary>
    /// Tries fallback queries from most to least specific: everything, then without city, then the
    /// street without its house number, then postal code alone, and finally city alone; the last
    /// result may be null.
    /// </summary>
    private static async Task<(double lat, double lon)?> GeocodeStoreAsync(Store store)
    {
        MapDebug.Log($"[TicketsVM] GeocodeStoreAsync: '{store.Name}' street='{store.Address}' postal='{store.PostalCode}' city='{store.City}' country='{store.Country}'");

        var result = await GeocodeStructuredAsync(store.Address, store.PostalCode, store.City, store.Country);
        if (result != null)
        {
            MapDebug.Log($"[TicketsVM] Geocoded (step 1): {result}");
            return result;
        }

        result = await GeocodeStructuredAsync(store.Address, store.PostalCode, null, store.Country);
        if (result != null)
        {
            MapDebug.Log($"[TicketsVM] Geocoded (step 2): {result}");
            return result;
        }

        var streetWithoutNumber = StripStreetNumber(store.Address);
        // StripStreetNumber returns the input unchanged when it finds no number to remove, and
        // this step is skipped in that case because it would repeat step 2.
        if (streetWithoutNumber != store.Address)
        {
            result = await GeocodeStructuredAsync(streetWithoutNumber, store.PostalCode, null, store.Country);
            if (result != null)
            {
                MapDebug.Log($"[TicketsVM] Geocoded (step 3): {result}");
                return result;
            }
        }

        result = await GeocodeStructuredAsync(null, store.PostalCode, null, store.Country);
        if (result != null)
        {
            MapDebug.Log($"[TicketsVM] Geocoded (step 4): {result}");
            return result;
        }

        result = await GeocodeStructuredAsync(null, null, store.City, store.Country);
        MapDebug.Log($"[TicketsVM] Geocoded (step 5): {result}");
        return result;
    }

    private static async Task<(double lat, double lon)?> GeocodeStructuredAsync(
        string? street, string? postalCode, string? city, string? country)
    {
        var queryParams = new System.Collections.Generic.List<string>
        {
            "format=json",
            "limit=1"
        };

        if (!string.IsNullOrWhiteSpace(street))
            queryParams.Add($"street={Uri.EscapeDataString(street)}");
        if (!string.IsNullOrWhiteSpace(postalCode))
            queryParams.Add($"postalcode={Uri.EscapeDataString(postalCode)}");
        if (!string.IsNullOrWhiteSpace(city))
            queryParams.Add($"city={Uri.EscapeDataString(city)}");
        if (!string.IsNullOrWhiteSpace(country))
            queryParams.Add($"country={Uri.EscapeDataString(country)}");

        // Only format and limit are present when every address field is blank, so no request is
        // sent.
        if (queryParams.Count <= 2)
            return null;

        try
        {
            var url = "https://nominatim.openstreetmap.org/search?" + string.Join("&", queryParams);
            var json = await _geocodeClient.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            var arr = doc.RootElement;

            // A root that is not an array makes GetArrayLength throw, and the catch below turns
            // that into null, as it does for network errors and unparsable numbers.
            if (arr.GetArrayLength() == 0)
                return null;

            var first = arr[0];
            // The coordinates arrive as strings and are parsed with the invariant culture, so a
            // decimal point is read the same way under any user locale.
            var lat = double.Parse(first.GetProperty("lat").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
            var lon = double.Parse(first.GetProperty("lon").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
            return (lat, lon);
        }
        catch (Exception ex)
        {
            MapDebug.Log($"[TicketsVM] Geocode failed: {ex.Message}");
            return null;
        }
    }

    private static string? StripStreetNumber(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return address;

        // Drops a trailing number with an optional single letter. Example: "Main Street 12B"
        // becomes "Main Street".
        var cleaned = Regex.Replace(address.Trim(), @"\s+\d+[A-Za-z]?$", "");
        if (cleaned != address.Trim() && !string.IsNullOrWhiteSpace(cleaned))
            return cleaned;

        // Otherwise drops a leading number. Example: "12 Main Street" becomes "Main Street"; an
        // address of only "12" matches neither pattern and is returned as it is.
        cleaned = Regex.Replace(address.Trim(), @"^\d+[A-Za-z]?\s+", "");
        if (cleaned != address.Trim() && !string.IsNullOrWhiteSpace(cleaned))
            return cleaned;

        return address;
    }

    public void NavigateToStoreTicket(string storeId)
    {
        // Store ids are matched ignoring case here, unlike the grouping used for pins.
        var storeTickets = _tickets
            .Where(t => string.Equals(t.StoreId, storeId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (storeTickets.Count > 0)
        {
            // Opens the highest-priority ticket; OrderByDescending is stable, so ties keep list
            // order. If that ticket has no Id, nothing opens and the store fallback is not tried.
            var ticket = storeTickets.OrderByDescending(t => PriorityRank(t.Priority)).First();
            if (ticket.Id != null)
                OpenTicketDetail(ticket);
            return;
        }

        var store = _stores.FirstOrDefault(s =>
            string.Equals(s.Id, storeId, StringComparison.OrdinalIgnoreCase));
        if (store is not null)
        {
            // Reached only when the store has no tickets; a missing organization id is passed as
            // an empty string.
            NavigationService.Instance.NavigateTo(new StoreEditViewModel(store, store.OrganizationId ?? ""));
        }
    }

    /// <summary>
    /// One static client is shared by all instances, and every geocoding request carries this
    /// User-Agent header.
    /// </summary>
    private static readonly HttpClient _geocodeClient = new(new BackendRedirectHandler())
    {
        DefaultRequestHeaders = { { "User-Agent", "UniversalApp/1.0" } }
    };

    [RelayCommand]
    private void NavigateToCreate() => NavigationService.Instance!.NavigateTo(new TicketCreateViewModel());

    [RelayCommand]
    private void SelectTicket(TicketItem ticket)
    {
        if (ticket.Id != null)
            OpenTicketDetail(ticket);
    }

    private void OpenTicketDetail(TicketItem ticket)
    {
        // GoBack is passed as the deletion callback, so deleting from the detail page returns to
        // the previous page.
        NavigationService.Instance!.NavigateTo(new TicketDetailViewModel(
            ticket,
            _ticketOperations,
            onDeleted: NavigationService.Instance!.GoBack));
    }

    public Task<bool> OpenRecordAsync(string entityId)
    {
        // Compares the Id's string form exactly with entityId; tickets without an Id never match.
        var ticket = _tickets.FirstOrDefault(t => t.Id?.ToString() == entityId);
        if (ticket is null)
            return Task.FromResult(false);

        SelectTicket(ticket);
        return Task.FromResult(true);
    }

    [RelayCommand]
    private void EditTicket(TicketItem ticket) => SelectTicket(ticket);

    [RelayCommand]
    private void AskDeleteTicket(TicketItem? ticket)
    {
        // Tickets without an Id cannot be deleted, so no confirmation is opened for them.
        if (!CanManageTickets || ticket?.Id is null)
            return;

        DeleteTicketError = null;
        PendingDeleteTicket = ticket;
    }

    [RelayCommand]
    private void CancelDeleteTicket()
    {
        // The confirmation stays open while a delete is in flight, so its outcome or error remains
        // visible.
        if (IsDeletingTicket)
            return;

        PendingDeleteTicket = null;
    }

    [RelayCommand]
    private async Task ConfirmDeleteTicketAsync()
    {
        // Reads the pending ticket once, so the delete works on the same ticket even if
        // PendingDeleteTicket changes during the await.
        var ticket = PendingDeleteTicket;
        if (!CanManageTickets || ticket?.Id is null)
            return;

        IsDeletingTicket = true;
        DeleteTicketError = null;
        try
        {
            if (await _ticketOperations.DeleteTicketAsync(ticket.Id.Value))
            {
                // Removed locally instead of reloading; the confirmation closes only on success
                // and stays open with an error otherwise.
                _tickets.Remove(ticket);
                ApplyFilter();
                PendingDeleteTicket = null;
            }
            else
            {
                DeleteTicketError = "Could not delete ticket.";
            }
        }
        catch (Exception ex)
        {
            MapDebug.Log($"[TicketsVM] Failed to delete ticket: {ex.Message}");
            DeleteTicketError = "Could not delete ticket.";
        }
        finally
        {
            IsDeletingTicket = false;
        }
    }

    partial void OnActiveTabChanged(int value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Both derived properties are read from PendingDeleteTicket, so they are notified here
    /// alongside it.
    /// </summary>
    partial void OnPendingDeleteTicketChanged(TicketItem? value)
    {
        OnPropertyChanged(nameof(IsConfirmingDeleteTicket));
        OnPropertyChanged(nameof(DeleteTicketPrompt));
    }

    /// <summary>
    /// Refreshes by running the full load again, which also starts a new map load that overtakes
    /// any one still running.
    /// </summary>
    public async Task RefreshAsync() => await LoadAsync();
}
