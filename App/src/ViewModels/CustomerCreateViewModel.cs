/*
 * Backs an add-customer form whose bound string fields collect input for either a person or a
 * company. SaveAsync picks a display name, rejects an empty one, builds a create request with
 * blank fields nulled and the other type's fields dropped, and sends it through the API service.
 * On success it passes the created customer to the optional manager and navigates back. IsSaving
 * and ErrorMessage report progress and failure to the view, and Cancel only navigates back.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// ViewModel for the "Add Customer" form.
///
/// - The parent <see cref="CustomerManagerViewModel"/>, when given, is told
///   about the customer after a successful save.
/// </summary>
public partial class CustomerCreateViewModel : ObservableObject, IRoutable
{
    public RouteInfo Route { get; } = new RouteInfo(
        routeKey:     "customerCreate",
        parentRouteKey: "customerManager",
        pageType:     PageType.EntityDetail,
        headerMode:   HeaderMode.InApp,
        title:        "Add Customer");

    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private string _firstName = "";

    [ObservableProperty]
    private string _lastName = "";

    [ObservableProperty]
    private string _companyName = "";

    [ObservableProperty]
    private string _orgNumber = "";

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private string _phone = "";

    [ObservableProperty]
    private string _address = "";

    [ObservableProperty]
    private string _externalRef = "";

    [ObservableProperty]
    private string _notes = "";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isSaving;

    /// <summary>True when this is a company; false for a person.</summary>
    [ObservableProperty]
    private bool _isCompany;

    /// <summary>
    /// Null when constructed without a manager, in which case a saved customer is not reported
    /// anywhere.
    /// </summary>
    private readonly CustomerManagerViewModel? _manager;

    public CustomerCreateViewModel(CustomerManagerViewModel? manager = null)
    {
        _manager = manager;
    }

    /// <summary>Inverse of IsCompany — drives the Person field visibility.</summary>
    public bool IsPerson => !IsCompany;

    /// <summary>
    /// IsPerson is computed rather than stored, so without this notification the view would not
    /// refresh the person fields when the toggle flips.
    /// </summary>
    partial void OnIsCompanyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPerson));
    }

    // ── Commands ──────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task SaveAsync()
    {
        string name;
        // Name precedence is trimmed DisplayName, then CompanyName for companies, then first and
        // last name joined. For example, a blank DisplayName with FirstName "Ann" and LastName ""
        // gives "Ann " trimmed to "Ann".
        if (!string.IsNullOrWhiteSpace(DisplayName))
            name = DisplayName.Trim();
        else if (IsCompany)
            name = CompanyName;
        else
            name = $"{FirstName} {LastName}".Trim();

        // A missing or whitespace-only name stops here before any request is sent, and IsSaving is
        // never set.
        if (string.IsNullOrWhiteSpace(name))
        {
            ErrorMessage = IsCompany ? "Please enter a company name." : "Please enter a name.";
            return;
        }

        IsSaving = true;
        // Cleared before the call so an earlier error is not shown while a new save runs.
        ErrorMessage = null;

        try
        {
            // Fields belonging to the other customer type are sent as null even if the user filled
            // them in before toggling IsCompany.
            var request = new CreateCustomerRequestDto
            {
                Type        = IsCompany ? "company" : "person",
                DisplayName = name,
                FirstName   = IsCompany ? null : NullIfBlank(FirstName),
                LastName    = IsCompany ? null : NullIfBlank(LastName),
                CompanyName = IsCompany ? NullIfBlank(CompanyName) : null,
                OrgNumber   = IsCompany ? NullIfBlank(OrgNumber)   : null,
                Email       = NullIfBlank(Email),
                Phone       = NullIfBlank(Phone),
                Address     = NullIfBlank(Address),
                ExternalRef = NullIfBlank(ExternalRef),
                Notes       = NullIfBlank(Notes),
            };

            var created = await ApiService.Instance.CreateCustomerAsync(request);

            // The manager is told before navigating away, so it already holds the new customer
            // when this page closes.
            _manager?.RegisterCreatedCustomer(created);

            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            // Any exception, including one from navigation, lands here, and the page stays open
            // showing the message.
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "create customer");
            AppLog.Instance.Error(
                nameof(CustomerCreateViewModel),
                $"SaveAsync failed: {ex}");
        }
        finally
        {
            // Resets IsSaving after both success and failure.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        NavigationService.Instance.GoBack();
    }

    /// <summary>
    /// Kept values are trimmed, so "  " becomes null and " a@b " becomes "a@b".
    /// </summary>
    private static string? NullIfBlank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
