using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// Form page for issuing a card to a customer. The route carries no entity ID — the
/// target customer is picked from a Customer dropdown instead of being handed in as a
/// parameter.
/// </summary>
public partial class CardIssueViewModel : ObservableObject, IRoutable
{
    private readonly CustomerManagerViewModel? _manager;

    /// <summary>
    /// The first entry is the default card type.
    /// </summary>
    public static IReadOnlyList<string> CardTypes { get; } =
        new[] { "accessCard", "masterKey", "temporary" };

    public RouteInfo Route { get; } = new(
        routeKey: "cardIssue",
        parentRouteKey: "customerManager",
        pageType: PageType.EntityDetail,
        headerMode: HeaderMode.InApp,
        title: "Issue Card");

    public ObservableCollection<CustomerDto> Customers { get; } = new();
    public ObservableCollection<string> CardTypeOptions { get; } = new(CardTypes);

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private CustomerDto? _selectedCustomer;
    // Card number and UID are optional — blank values are sent as null.
    [ObservableProperty] private string _cardType = CardTypes[0];
    [ObservableProperty] private string  _cardNumber = "";
    [ObservableProperty] private string  _uid        = "";
    [ObservableProperty] private string  _holderName = "";
    [ObservableProperty] private bool    _hasExpiry  = false;
    // Defaults to one year out; only sent when HasExpiry is on.
    [ObservableProperty] private DateTimeOffset _expiryDate  = DateTimeOffset.Now.AddYears(1);

    public CardIssueViewModel(CustomerManagerViewModel? manager = null)
    {
        _manager = manager;
    }

    /// <summary>Populate the customer picker.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var customers = await ApiService.Instance.GetCustomersAsync(null, null, null);
            // Cleared only after the fetch succeeds, so a failed load keeps the previous list.
            Customers.Clear();
            foreach (var c in customers.OrderBy(c => c.DisplayName))
                Customers.Add(c);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load customers: {ex.Message}";
        }
    }

    partial void OnSelectedCustomerChanged(CustomerDto? value)
    {
        // Prefill only while the holder name is blank, so a typed name is never overwritten; once
        // it is filled, picking another customer leaves it unchanged.
        if (value != null && string.IsNullOrWhiteSpace(HolderName))
            HolderName = value.DisplayName;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedCustomer == null)
        {
            ErrorMessage = "Please select a customer.";
            return;
        }

        // Set before the try so the finally always resets it, even when the request throws.
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // Expiry is sent as a date-only yyyy-MM-dd string, dropping time and offset. With
            // HasExpiry off it is null whatever ExpiryDate holds.
            var req = new IssueCardRequestDto
            {
                Type       = CardType,
                CardNumber = NullIfBlank(CardNumber),
                Uid        = NullIfBlank(Uid),
                HolderName = NullIfBlank(HolderName),
                ExpiresAt  = HasExpiry ? ExpiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            };
            var created = await ApiService.Instance.IssueCardAsync(SelectedCustomer.Id, req);
            // Register the new card with the customer manager so it shows up right away.
            _manager?.RegisterCreatedCard(created);
            // Reached only on success; a failure keeps the form open with its message.
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "issue card");
            AppLog.Instance.Error(nameof(CardIssueViewModel), $"SaveAsync failed: {ex}");
        }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private void Cancel() => NavigationService.Instance.GoBack();

    /// <summary>
    /// Trims kept values: "  A1 " becomes "A1", and "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
