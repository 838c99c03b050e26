/*
 * Keeps a client-side copy of the customer, card, contract and unit lists and rebuilds only the
 * visible tab's bound collection from that copy whenever the tab, a filter or the search text
 * changes. LoadAsync fetches everything in parallel, replaces the cached lists, adds back rows
 * created locally that the server has not yet returned, copies the statistics counters and then
 * filters. Create and detail screens receive this instance. RegisterCreated* and ApplyUpdated*
 * methods change the cached and pending lists in place, so no refetch is needed. A notification in
 * the customers category starts a full reload without waiting for it.
 */
using System.Collections.ObjectModel;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

// Four tabs (Customers / Cards / Contracts / Units) filtered client-side against a
// single list each, refetched after a push notification says customers changed.
public partial class CustomerManagerViewModel : ObservableObject, IRoutable, ISignalRPatchable, IRefreshable
{
    /// <summary>
    /// True while LoadAsync runs, from its first line until the finally block.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// Tab index: 0 customers, 1 cards, 2 contracts, 3 units. ApplyFilter, ShowAddFab and AddNew
    /// all branch on this value.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    /// <summary>
    /// The value "all" turns a filter off. Any other value must match the field case-insensitively.
    /// </summary>
    [ObservableProperty] private string _customerStatusFilter = "all";
    [ObservableProperty] private string _cardStatusFilter = "all";
    [ObservableProperty] private string _contractStatusFilter = "all";
    [ObservableProperty] private string _unitStateFilter = "all";
    [ObservableProperty] private string _typeFilter = "all";
    [ObservableProperty] private string _searchText = "";

    /// <summary>
    /// Headline counters taken from the statistics endpoint. If that call returns null they keep
    /// their previous values.
    /// </summary>
    [ObservableProperty] private int _activeCustomers;
    [ObservableProperty] private int _activeContracts;
    [ObservableProperty] private int _expiringContracts;
    [ObservableProperty] private double _unitOccupancyPercent;
    [ObservableProperty] private int _activeCards;
    [ObservableProperty] private int _blockedOrLostCards;
    [ObservableProperty] private string _unitsSummary = "";

    /// <summary>
    /// The bound collections hold only the filtered rows. Each one is refilled only while its own
    /// tab is selected.
    /// </summary>
    public ObservableCollection<CustomerDto> Customers { get; } = new();
    public ObservableCollection<CardDto> Cards { get; } = new();
    public ObservableCollection<ContractDto> Contracts { get; } = new();
    public ObservableCollection<UnitDto> Units { get; } = new();

    /// <summary>
    /// Unfiltered caches that ApplyFilter reads from. LoadAsync replaces them on each successful
    /// fetch.
    /// </summary>
    private List<CustomerDto> _allCustomers = new();
    private List<CardDto> _allCards = new();
    private List<ContractDto> _allContracts = new();
    private List<UnitDto> _allUnits = new();

    /// <summary>
    /// Route metadata read by the navigation layer through IRoutable.
    /// </summary>
    public RouteInfo Route { get; } = new(
        "customerManager", "dashboard", PageType.SectionRoot, HeaderMode.InApp, "Customer Manager");

    partial void OnSelectedTabChanged(int value)
    {
        // ShowAddFab is computed from SelectedTab, so the view has to be told that it changed.
        OnPropertyChanged(nameof(ShowAddFab));
        // Switching tabs must refilter, because ApplyFilter leaves the collections of other tabs
        // as they were.
        ApplyFilter();
    }

    /// <summary>
    /// Every filter and the search text trigger a refilter through these change hooks, even when
    /// the current tab ignores that filter.
    /// </summary>
    partial void OnCustomerStatusFilterChanged(string value) => ApplyFilter();
    partial void OnCardStatusFilterChanged(string value) => ApplyFilter();
    partial void OnContractStatusFilterChanged(string value) => ApplyFilter();
    partial void OnUnitStateFilterChanged(string value) => ApplyFilter();
    partial void OnTypeFilterChanged(string value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Failures are reported through ErrorMessage and do not propagate, so callers that fire and
    /// forget do not see faulted tasks.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // All five requests start before any await, so they run at the same time.
            var stats = ApiService.Instance.GetCustomerStatisticsAsync();
            var cust = ApiService.Instance.GetCustomersAsync();
            var cards = ApiService.Instance.GetAllCardsAsync();
            var contracts = ApiService.Instance.GetAllContractsAsync();
            // If the units endpoint fails, the units tab silently stays empty
            // rather than blocking the whole page.
            var units = ApiService.Instance.GetUnitsAsync();
            // A failure in any of these four calls jumps to the outer catch before the caches are
            // assigned, so the previous data stays on screen.
            await Task.WhenAll(stats, cust, cards, contracts);
            _allCustomers = cust.Result;
            _allCards = cards.Result;
            _allContracts = contracts.Result;
            // Units are awaited on their own so that a failure here only leaves that tab empty.
            try
            {
                _allUnits = await units;
            }
            catch (Exception ex)
            {
                _allUnits = new List<UnitDto>();
                AppLog.Instance.Error("CustomerManager", "Units load failed", ex);
            }

            // Roll up unit occupancy.
            var totalUnits = _allUnits.Count;
            var rentedUnits = _allUnits.Count(u => string.Equals(u.RentalStatus, "rented", StringComparison.OrdinalIgnoreCase));
            // Math.Round defaults to rounding half to even. For example, 7 rented of 9 gives 77.78
            // and shows 78, while 1 of 8 gives 12.5 and shows 12.
            var pct = totalUnits > 0 ? Math.Round((double)rentedUnits / totalUnits * 100, 0) : 0;
            // A count of zero units is handled here, so no division by zero reaches the summary.
            UnitsSummary = totalUnits > 0 ? $"{rentedUnits} of {totalUnits} rented · {pct}% occupancy" : "No units provisioned";

            // A fetch can return a table that doesn't yet hold what the operator
            // just created. Until the server echoes the row back, overlay
            // un-echoed pending items and injected updates.
            _pendingCustomers.RemoveAll(p => _allCustomers.Any(c => c.Id == p.Id));
            // Example: pending holds [A, B] and the fetch returns B. B leaves the pending list,
            // and the cache becomes [A, then the fetched rows].
            _allCustomers.InsertRange(0, _pendingCustomers);
            _pendingCards.RemoveAll(p => _allCards.Any(c => c.Id == p.Id));
            _allCards.InsertRange(0, _pendingCards);
            _pendingContracts.RemoveAll(p => _allContracts.Any(c => c.Id == p.Id));
            _allContracts.InsertRange(0, _pendingContracts);

            // The pattern match skips the counters when the statistics call returns null.
            if (stats.Result is { } s)
            {
                ActiveCustomers = s.ActiveCustomers;
                ActiveContracts = s.ActiveContracts;
                ExpiringContracts = s.ExpiringContracts;
                UnitOccupancyPercent = s.UnitOccupancyPercent;
                ActiveCards = s.ActiveCards;
                BlockedOrLostCards = s.BlockedOrLostCards;
            }

            // Filtering runs after the pending overlay, so rows created locally stay visible.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. The caught exception is not logged here.
            ErrorMessage = "Failed to load: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only the selected tab's collection is cleared and refilled. Tab values outside 0 to 3 change
    /// nothing.
    /// </summary>
    private void ApplyFilter()
    {
        switch (SelectedTab)
        {
            case 0:
                {
                    Customers.Clear();
                    foreach (var c in _allCustomers)
                    {
                        // Status and type are compared case-insensitively, so "Active" matches the
                        // "active" filter.
                        if (CustomerStatusFilter != "all" && !string.Equals(c.Status, CustomerStatusFilter, StringComparison.OrdinalIgnoreCase)) continue;
                        if (TypeFilter != "all" && !string.Equals(c.Type, TypeFilter, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.IsNullOrWhiteSpace(SearchText))
                        {
                            // Search is a lowercase substring match over the name, email and
                            // external reference joined by spaces. It applies only to the customer
                            // and unit tabs.
                            var hay = $"{c.DisplayName} {c.Email} {c.ExternalRef}".ToLowerInvariant();
                            if (!hay.Contains(SearchText.ToLowerInvariant())) continue;
                        }
                        Customers.Add(c);
                    }
                    break;
                }
            case 1:
                {
                    Cards.Clear();
                    foreach (var c in _allCards)
                    {
                        // Cards and contracts filter by status only. SearchText and TypeFilter
                        // have no effect on these tabs.
                        if (CardStatusFilter != "all" && !string.Equals(c.Status, CardStatusFilter, StringComparison.OrdinalIgnoreCase)) continue;
                        Cards.Add(c);
                    }
                    break;
                }
            case 2:
                {
                    Contracts.Clear();
                    foreach (var c in _allContracts)
                    {
                        if (ContractStatusFilter != "all" && !string.Equals(c.Status, ContractStatusFilter, StringComparison.OrdinalIgnoreCase)) continue;
                        Contracts.Add(c);
                    }
                    break;
                }
            case 3:
                {
                    Units.Clear();
                    foreach (var u in _allUnits)
                    {
                        // The unit state filter compares against RentalStatus, the same field that
                        // is used for the occupancy count.
                        if (UnitStateFilter != "all" && !string.Equals(u.RentalStatus, UnitStateFilter, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.IsNullOrWhiteSpace(SearchText))
                        {
                            var hay = $"{u.UnitNumber} {u.DeviceType}".ToLowerInvariant();
                            if (!hay.Contains(SearchText.ToLowerInvariant())) continue;
                        }
                        Units.Add(u);
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Chip commands only set the filter property. The matching change hook then calls ApplyFilter.
    /// </summary>
    [RelayCommand] private void SelectCustomerStatus(string filter) => CustomerStatusFilter = filter;
    [RelayCommand] private void SelectCardStatus(string filter) => CardStatusFilter = filter;
    [RelayCommand] private void SelectContractStatus(string filter) => ContractStatusFilter = filter;
    [RelayCommand] private void SelectUnitState(string filter) => UnitStateFilter = filter;
    [RelayCommand] private void SelectType(string filter) => TypeFilter = filter;

    /// <summary>
    /// Backs the command used by pull-to-refresh or a refresh button. The explicit IRefreshable
    /// implementation below runs the same reload.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    // The Units tab is read-only here — no add FAB there.
    public bool ShowAddFab => SelectedTab != 3;

    [RelayCommand]
    private void AddNew()
    {
        // The early return matches ShowAddFab, so the command does nothing on the units tab even
        // if it is invoked.
        if (SelectedTab == 3) return;
        // Tab 0, and any index other than 1 or 2, opens the customer create screen.
        ObservableObject vm = SelectedTab switch
        {
            1 => new CardIssueViewModel(this),
            2 => new ContractCreateViewModel(this),
            _ => new CustomerCreateViewModel(this),
        };
        NavigationService.Instance.NavigateTo(vm);
    }

    [RelayCommand]
    private void OpenCustomer(CustomerDto customer)
    {
        // Null arguments from a command binding are ignored and do not navigate.
        if (customer == null) return;
        NavigationService.Instance.NavigateTo(new CustomerDetailViewModel(this, customer));
    }

    [RelayCommand]
    private void OpenCard(CardDto card)
    {
        if (card == null) return;
        NavigationService.Instance.NavigateTo(new CardDetailViewModel(this, card));
    }

    [RelayCommand]
    private void OpenContract(ContractDto contract)
    {
        if (contract == null) return;
        NavigationService.Instance.NavigateTo(new ContractDetailViewModel(this, contract));
    }

    // In-place state updates from detail screens. Cheap to just reapply the filter.
    public void ApplyUpdatedCustomer(CustomerDto customer)
    {
        // Rows without an Id are ignored. An Id that is not found in either list adds nothing.
        if (string.IsNullOrEmpty(customer.Id)) return;
        var idx = _allCustomers.FindIndex(c => c.Id == customer.Id);
        if (idx >= 0) _allCustomers[idx] = customer;
        var pidx = _pendingCustomers.FindIndex(c => c.Id == customer.Id);
        // Updating the pending copy as well keeps the change after a refetch that still lacks this
        // row.
        if (pidx >= 0) _pendingCustomers[pidx] = customer;
        ApplyFilter();
    }

    public void ApplyUpdatedCard(CardDto card)
    {
        if (string.IsNullOrEmpty(card.Id)) return;
        var idx = _allCards.FindIndex(c => c.Id == card.Id);
        if (idx >= 0) _allCards[idx] = card;
        var pidx = _pendingCards.FindIndex(c => c.Id == card.Id);
        if (pidx >= 0) _pendingCards[pidx] = card;
        ApplyFilter();
    }

    public void ApplyUpdatedContract(ContractDto contract)
    {
        if (string.IsNullOrEmpty(contract.Id)) return;
        var idx = _allContracts.FindIndex(c => c.Id == contract.Id);
        if (idx >= 0) _allContracts[idx] = contract;
        var pidx = _pendingContracts.FindIndex(c => c.Id == contract.Id);
        if (pidx >= 0) _pendingContracts[pidx] = contract;
        ApplyFilter();
    }

    // Create flows prepend the result so the new item is visible immediately,
    // switch to the created item's tab, and show it pending until the next
    // fetch confirms it server-side.
    private readonly List<CustomerDto> _pendingCustomers = new();
    private readonly List<CardDto> _pendingCards = new();
    private readonly List<ContractDto> _pendingContracts = new();

    /// <summary>
    /// Adding to the pending list and to the cache are checked separately, so a repeated call does
    /// not duplicate the row in either list.
    /// </summary>
    public void RegisterCreatedCustomer(CustomerDto customer)
    {
        if (string.IsNullOrEmpty(customer.Id)) return;
        if (_pendingCustomers.All(p => p.Id != customer.Id)) _pendingCustomers.Add(customer);
        if (_allCustomers.All(c => c.Id != customer.Id)) _allCustomers.Insert(0, customer);
        // Setting the tab and clearing the status filter each call ApplyFilter through their hooks
        // only when the value changes.
        SelectedTab = 0;
        CustomerStatusFilter = "all";
        // This final ApplyFilter covers the case where the tab and filter were already set and no
        // hook fired.
        ApplyFilter();
    }

    public void RegisterCreatedCard(CardDto card)
    {
        if (string.IsNullOrEmpty(card.Id)) return;
        if (_pendingCards.All(p => p.Id != card.Id)) _pendingCards.Add(card);
        if (_allCards.All(c => c.Id != card.Id)) _allCards.Insert(0, card);
        SelectedTab = 1;
        CardStatusFilter = "all";
        ApplyFilter();
    }

    public void RegisterCreatedContract(ContractDto contract)
    {
        if (string.IsNullOrEmpty(contract.Id)) return;
        if (_pendingContracts.All(p => p.Id != contract.Id)) _pendingContracts.Add(contract);
        if (_allContracts.All(c => c.Id != contract.Id)) _allContracts.Insert(0, contract);
        SelectedTab = 2;
        ContractStatusFilter = "all";
        ApplyFilter();
    }

    /// <summary>
    /// Explicit interface member that reloads the same way as the Refresh command.
    /// </summary>
    async Task IRefreshable.RefreshAsync() => await LoadAsync();

    public bool ApplyNotification(NotificationPayload payload)
    {
        // Returns false for other categories, which tells the caller that this view model did not
        // handle the notification.
        if (!string.Equals(payload.Category, "customers", StringComparison.OrdinalIgnoreCase)) return false;
        // The reload is started and not awaited. Its errors end up in ErrorMessage.
        _ = LoadAsync();
        return true;
    }
}
