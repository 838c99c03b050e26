/*
 * Backs a customer detail page. It first fills its fields from a list-row customer, then reloads
 * the full record from the API and auto-saves profile edits through an AutoSaveCoordinator, which
 * compares a freshly built update request against the last committed one. Block, unblock and
 * archive are separate commands that call the API directly and pass the returned customer to the
 * manager view model. Field writes during seeding and loading are wrapped in AutoSave.Suspend()
 * scopes, and LoadAsync calls AutoSave.Start only after _committed has been rebuilt from the
 * loaded values.
 */
using System;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class CustomerDetailViewModel : ObservableObject, IRoutable, IAutoSaveHost
{
    /// <summary>
    /// Nullable even though the constructor takes a manager; every use null-checks it before
    /// calling ApplyUpdatedCustomer.
    /// </summary>
    private readonly CustomerManagerViewModel? _manager;
    private readonly string _customerId;
    /// <summary>
    /// Snapshot of the request last known to match the server; the isDirty check compares against
    /// it, and it is replaced after a load and after a successful commit only.
    /// </summary>
    private UpdateCustomerRequestDto _committed;

    public RouteInfo Route { get; } = new(
        routeKey: "customerDetail",
        parentRouteKey: "customerManager",
        pageType: PageType.EntityDetail,
        headerMode: HeaderMode.InApp,
        title: "Customer");

    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _firstName = "";
    [ObservableProperty] private string _lastName = "";
    [ObservableProperty] private string _companyName = "";
    [ObservableProperty] private string _orgNumber = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _externalRef = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _customerNumber = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _blockReason = "";
    [ObservableProperty] private bool _isLoading;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isCompany;
    [ObservableProperty] private bool _showBlockForm;
    [ObservableProperty] private string _blockReasonInput = "";
    public AutoSaveCoordinator AutoSave { get; }

    /// <summary>
    /// Seeds only the fields a list-row CustomerDto carries here; first and last name, company
    /// name, org number, address and notes stay empty until LoadAsync fills them.
    /// </summary>
    public CustomerDetailViewModel(CustomerManagerViewModel manager, CustomerDto customer)
    {
        _manager = manager;
        _customerId = customer.Id;

        AutoSave = new AutoSaveCoordinator(this, "CustomerDetailViewModel");
        using (AutoSave.Suspend())
        {
            DisplayName = customer.DisplayName;
            Email = customer.Email ?? "";
            Phone = customer.Phone ?? "";
            ExternalRef = customer.ExternalRef ?? "";
            IsCompany = string.Equals(customer.Type, "company", StringComparison.OrdinalIgnoreCase);
            CustomerNumber = customer.CustomerNumber ?? "";
            Status = customer.Status;
            BlockReason = customer.BlockReason ?? "";
        }

        // Built after seeding so the dirty check starts out false for the seeded values.
        _committed = BuildRequest();
        // Status, BlockReason and CustomerNumber are not tracked; they change only through loading
        // or the block, unblock and archive commands.
        AutoSave.Track(
            name: "the customer",
            AutoSaveTrigger.Debounced,
            properties:
            [
                nameof(IsCompany), nameof(DisplayName), nameof(FirstName), nameof(LastName),
                nameof(CompanyName), nameof(OrgNumber), nameof(Email), nameof(Phone),
                nameof(Address), nameof(ExternalRef), nameof(Notes),
            ],
            isDirty: () => !Same(BuildRequest(), _committed),
            commitAsync: CommitProfileAsync,
            validate: ValidateName);
    }

    /// <summary>
    /// IsPerson is computed rather than stored, so its change notification must be raised by hand
    /// whenever IsCompany changes.
    /// </summary>
    partial void OnIsCompanyChanged(bool value) => OnPropertyChanged(nameof(IsPerson));

    public bool IsPerson => !IsCompany;
    public bool IsBlocked => string.Equals(Status, "blocked", StringComparison.OrdinalIgnoreCase);
    public bool IsArchived => string.Equals(Status, "archived", StringComparison.OrdinalIgnoreCase);
    public bool CanBlock => !IsBlocked && !IsArchived;
    public bool CanArchive => !IsArchived;

    /// <summary>
    /// All four status flags derive from Status, so each needs its own notification whenever Status
    /// changes.
    /// </summary>
    partial void OnStatusChanged(string value)
    {
        OnPropertyChanged(nameof(IsBlocked));
        OnPropertyChanged(nameof(IsArchived));
        OnPropertyChanged(nameof(CanBlock));
        OnPropertyChanged(nameof(CanArchive));
    }

    public async Task LoadAsync()
    {
        // Reloading while edits are pending would overwrite the user's unsaved input with server
        // values, so the load is skipped.
        if (AutoSave.HasUnsavedEdits) return;

        IsLoading = true;
        try
        {
            var customer = await ApiService.Instance.GetCustomerAsync(_customerId);
            // Returns before AutoSave.Start is reached, which matches the message that changes
            // cannot be saved.
            if (customer == null)
            {
                ErrorMessage = "This customer could not be loaded, so changes cannot be saved.";
                return;
            }

            using (AutoSave.Suspend())
            {
                IsCompany = string.Equals(customer.Type, "company", StringComparison.OrdinalIgnoreCase);
                DisplayName = customer.DisplayName;
                FirstName = customer.FirstName ?? "";
                LastName = customer.LastName ?? "";
                CompanyName = customer.CompanyName ?? "";
                OrgNumber = customer.OrgNumber ?? "";
                Email = customer.Email ?? "";
                Phone = customer.Phone ?? "";
                Address = customer.Address ?? "";
                ExternalRef = customer.ExternalRef ?? "";
                Notes = customer.Notes ?? "";
                CustomerNumber = customer.CustomerNumber ?? "";
                Status = customer.Status;
                BlockReason = customer.BlockReason ?? "";
                _committed = BuildRequest();
            }

            AutoSave.Start();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load customer: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ------------------------------------------------------------------
    // Save plumbing
    // ------------------------------------------------------------------

    private string ResolvedName => !string.IsNullOrWhiteSpace(DisplayName)
        ? DisplayName.Trim()
        : ((IsCompany ? CompanyName : FirstName + " " + LastName).Trim());

    /// <summary>
    /// DisplayName comes from ResolvedName. A blank DisplayName falls back to the company name, or
    /// to first and last name joined by a space. For example, "Ann" and "Lee" give "Ann Lee", while
    /// two empty names give " ", which trims to "". Person fields are sent as null for companies,
    /// and company fields as null for persons.
    /// </summary>
    private UpdateCustomerRequestDto BuildRequest() => new()
    {
        DisplayName = ResolvedName,
        FirstName = IsCompany ? null : NullIfBlank(FirstName),
        LastName = IsCompany ? null : NullIfBlank(LastName),
        CompanyName = IsCompany ? NullIfBlank(CompanyName) : null,
        OrgNumber = IsCompany ? NullIfBlank(OrgNumber) : null,
        Email = NullIfBlank(Email),
        Phone = NullIfBlank(Phone),
        Address = NullIfBlank(Address),
        ExternalRef = NullIfBlank(ExternalRef),
        Notes = NullIfBlank(Notes),
    };

    /// <summary>
    /// Compares the ten profile fields with ordinal string equality, where two nulls count as
    /// equal. Because blanks were already turned into null, "" and "  " compare the same.
    /// </summary>
    private static bool Same(UpdateCustomerRequestDto a, UpdateCustomerRequestDto b) =>
        a.DisplayName == b.DisplayName && a.FirstName == b.FirstName && a.LastName == b.LastName
        && a.CompanyName == b.CompanyName && a.OrgNumber == b.OrgNumber && a.Email == b.Email
        && a.Phone == b.Phone && a.Address == b.Address && a.ExternalRef == b.ExternalRef
        && a.Notes == b.Notes;

    /// <summary>
    /// Returns null when the resolved name is non-blank, which lets the save proceed; otherwise it
    /// returns a message worded for the current customer type.
    /// </summary>
    private string? ValidateName()
    {
        if (!string.IsNullOrWhiteSpace(ResolvedName)) return null;
        return IsCompany ? "Enter a company name to save." : "Enter a name to save.";
    }

    private async Task CommitProfileAsync()
    {
        // The request is rebuilt at commit time, so it reflects the fields as they stand when the
        // save runs.
        var request = BuildRequest();
        CustomerDto? updated;
        try
        {
            updated = await ApiService.Instance.UpdateCustomerAsync(_customerId, request);
        }
        catch (Exception ex)
        {
            // API failures are rethrown with a user-facing message, and the original exception is
            // kept as the inner exception.
            throw new InvalidOperationException(CreateFormHelpers.ToUserMessage(ex, "update customer"), ex);
        }

        // A null result from the update call is treated as a deleted customer.
        var saved = updated ?? throw new InvalidOperationException("This customer no longer exists.");
        // Updated only after the API succeeds, so a failed save leaves the form dirty.
        _committed = request;

        var manager = _manager;
        // The manager update is dispatched onto the Avalonia UI thread rather than running on
        // whatever thread the await resumed on.
        if (manager != null)
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => manager.ApplyUpdatedCustomer(saved));
    }

    /// <summary>
    /// Two-step command. The first call only opens the reason form; a later call with a non-blank
    /// reason sends the trimmed reason to the API.
    /// </summary>
    [RelayCommand]
    private async Task Block()
    {
        if (!ShowBlockForm)
        {
            ShowBlockForm = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(BlockReasonInput))
        {
            ErrorMessage = "Enter a reason for blocking.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var updated = await ApiService.Instance.BlockCustomerAsync(_customerId, BlockReasonInput.Trim());
            Status = updated.Status;
            // Falls back to the typed reason when the server returns none.
            BlockReason = updated.BlockReason ?? BlockReasonInput.Trim();
            ShowBlockForm = false;
            _manager?.ApplyUpdatedCustomer(updated);
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "block customer");
            AppLog.Instance.Error("CustomerDetailViewModel", $"Block failed: {ex}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears BlockReason locally after a successful call, whatever the server returned for it.
    /// </summary>
    [RelayCommand]
    private async Task Unblock()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var updated = await ApiService.Instance.UnblockCustomerAsync(_customerId);
            Status = updated.Status;
            BlockReason = "";
            _manager?.ApplyUpdatedCustomer(updated);
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "unblock customer");
            AppLog.Instance.Error("CustomerDetailViewModel", $"Unblock failed: {ex}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The API returns only a success flag, so the manager receives a CustomerDto built from
    /// current fields with Status "archived". That DTO omits phone, address, notes and the customer
    /// number. Navigation goes back only on success.
    /// </summary>
    [RelayCommand]
    private async Task Archive()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var ok = await ApiService.Instance.ArchiveCustomerAsync(_customerId);
            if (!ok)
            {
                ErrorMessage = "Failed to archive customer.";
                return;
            }

            var updated = new CustomerDto
            {
                Id = _customerId, DisplayName = DisplayName, Status = "archived",
                Type = IsCompany ? "company" : "person", Email = NullIfBlank(Email), ExternalRef = NullIfBlank(ExternalRef),
            };
            _manager?.ApplyUpdatedCustomer(updated);
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "archive customer");
            AppLog.Instance.Error("CustomerDetailViewModel", $"Archive failed: {ex}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Whitespace-only and null both become null; anything else is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
