using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Create a contract for an existing customer.
/// </summary>
public partial class ContractCreateViewModel : ObservableObject, IRoutable
{
    /// <summary>
    /// This is null when the form was opened without a manager tab. In that case no list is updated
    /// after creation.
    /// </summary>
    private readonly CustomerManagerViewModel? _manager;

    public RouteInfo Route { get; } =
        new("contractCreate", "customerManager", PageType.EntityDetail, HeaderMode.InApp, "Create Contract");

    /// <summary>Known contract types (<c>storage</c> | <c>rack</c> | <c>service</c>).</summary>
    public static IReadOnlyList<string> ContractTypes { get; } = new[] { "storage", "rack", "service" };

    /// <summary>Known billing periods (<c>monthly</c> | <c>quarterly</c> | <c>yearly</c>).</summary>
    public static IReadOnlyList<string> BillingPeriods { get; } = new[] { "monthly", "quarterly", "yearly" };

    /// <summary>All customers, for the selection dropdown.</summary>
    public ObservableCollection<CustomerDto> Customers { get; } = new();

    /// <summary>The contract-type dropdown options (<see cref="ContractTypes"/>).</summary>
    public ObservableCollection<string> ContractTypeOptions { get; } = new(ContractTypes);

    /// <summary>The billing-period dropdown options (<see cref="BillingPeriods"/>).</summary>
    public ObservableCollection<string> BillingPeriodOptions { get; } = new(BillingPeriods);

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isSaving;

    /// <summary>The customer the contract belongs to — required.</summary>
    [ObservableProperty]
    private CustomerDto? _selectedCustomer;

    /// <summary>Contract type — defaults to the first known type, <c>storage</c>.</summary>
    [ObservableProperty]
    private string _contractType = ContractTypes[0];

    /// <summary>
    /// Contract number — sent as <c>contractNumber</c>; optional (sent as null when blank).
    /// </summary>
    [ObservableProperty]
    private string _contractNumber = "";

    /// <summary>Optional rack device id (sent as null when blank).</summary>
    [ObservableProperty]
    private string _rackDeviceId = "";

    [ObservableProperty]
    private DateTimeOffset _startDate = DateTimeOffset.Now;

    /// <summary>Whether <see cref="EndDate"/> is meaningful — otherwise no end date is sent.</summary>
    [ObservableProperty]
    private bool _hasEndDate;

    /// <summary>End date — defaults to one year from today.</summary>
    [ObservableProperty]
    private DateTimeOffset _endDate = DateTimeOffset.Now.AddYears(1);

    [ObservableProperty]
    private bool _autoRenew;

    /// <summary>Notice period in days — defaults to 30.</summary>
    [ObservableProperty]
    private int _noticePeriodDays = 30;

    /// <summary>Billing period — defaults to <c>monthly</c>.</summary>
    [ObservableProperty]
    private string _billingPeriod = BillingPeriods[0];

    /// <summary>Billing amount; blank or unparseable = no billing record is included.</summary>
    [ObservableProperty]
    private string _billingAmount = "";

    /// <summary>Billing currency — defaults to <c>NOK</c>.</summary>
    [ObservableProperty]
    private string _currency = "NOK";

    /// <summary>Security deposit amount (<c>DepositAmount</c>) — optional.</summary>
    [ObservableProperty]
    private string _depositAmount = "";

    public ContractCreateViewModel(CustomerManagerViewModel? manager = null)
    {
        _manager = manager;
    }

    /// <summary>Loads the selectable customer list, sorted by display name.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var customers = await ApiService.Instance.GetCustomersAsync(null, null, null);
            // The list is cleared only after the fetch succeeds, so a failed reload keeps the
            // previous entries.
            Customers.Clear();
            foreach (var c in customers.OrderBy(c => c.DisplayName))
            {
                Customers.Add(c);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load customers: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedCustomer is null)
        {
            ErrorMessage = "Please select a customer.";
            return;
        }

        // The end date is only checked when it will be sent. A start and end on the same day
        // passes.
        if (HasEndDate && EndDate < StartDate)
        {
            ErrorMessage = "End date must be after the start date.";
            return;
        }

        // This is only reached after validation, so a validation error never toggles the saving
        // state. The previous error is cleared only once the input is accepted.
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            BillingDto? billing = null;
            // Billing is only included when the amount parses. A filled-in deposit, currency or
            // period is dropped when the amount is blank.
            if (TryParseAmount(BillingAmount, out var amount))
            {
                // The result is ignored. A blank or unparseable deposit leaves 0, so the billing
                // record then carries a deposit of 0 rather than none.
                TryParseAmount(DepositAmount, out var deposit);
                billing = new BillingDto
                {
                    Period = BillingPeriod,
                    Amount = amount,
                    Currency = NullIfBlank(Currency) ?? "NOK",
                    DepositAmount = deposit,
                };
            }

            var request = new CreateContractRequestDto
            {
                Type = ContractType,
                ContractNumber = NullIfBlank(ContractNumber),
                RackDeviceId = NullIfBlank(RackDeviceId),
                StartDate = StartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                EndDate = HasEndDate ? EndDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
                AutoRenew = AutoRenew,
                NoticePeriodDays = NoticePeriodDays,
                Billing = billing,
            };

            var created = await ApiService.Instance.CreateContractAsync(SelectedCustomer.Id, request);

            // Let the creating Manager tab reflect it immediately.
            _manager?.RegisterCreatedContract(created);

            // Navigation happens only after the server accepted the contract. On failure the form
            // stays open with its input intact.
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            // The user sees a short message, while the full exception, including the stack trace,
            // goes to the log.
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "create contract");
            AppLog.Instance.Error("ContractCreateViewModel", $"SaveAsync failed: {ex}");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigationService.Instance.GoBack();

    /// <summary>Parses a free-text amount, trying the invariant culture first, then the current culture.</summary>
    private static bool TryParseAmount(string? s, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // The invariant culture is tried first, without group separators, so "1234.50" reads the
        // same on every machine and "499,50" falls to the current culture. Invariant grouping
        // ("1,234.50") is read last.
        return decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
