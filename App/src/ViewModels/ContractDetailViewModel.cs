/*
 * Shows one contract's fields and runs renew, suspend and terminate calls against the API. Every
 * action goes through RunAsync, which sets the busy flag, clears the error, awaits the call,
 * copies the returned status and end date back, and hands the updated contract to the manager.
 * Renew and Terminate work in two steps: the first invocation only opens the form, and a second
 * invocation submits it.
 */
using System;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Contract detail: status-aware actions — renew via the new-end-date
/// form, suspend, terminate via the reason form. Action states: renew from
/// active/expiring/expired/draft/suspended; suspend from active/draft only;
/// terminate from any state except terminated/expired.
/// </summary>
public partial class ContractDetailViewModel : ObservableObject, IRoutable
{
    public RouteInfo Route { get; } = new("contractDetail", "customerManager",
        PageType.EntityDetail, HeaderMode.InApp, "Contract");

    /// <summary>
    /// Kept so that each successful action can push the returned contract back to the manager.
    /// </summary>
    private readonly CustomerManagerViewModel? _manager;
    private readonly string _customerId;
    private readonly string _contractId;

    public ContractDetailViewModel(CustomerManagerViewModel manager, ContractDto contract)
    {
        _manager = manager;
        _customerId = contract.CustomerId;
        _contractId = contract.Id;
        ContractRef = contract.DisplayContractRef;
        Status = contract.Status;
        StartDate = contract.StartDate ?? "";
        EndDate = contract.EndDate ?? "";
        RackDeviceId = contract.RackDeviceId;
        // A null device list gives a count of zero.
        UnitCount = contract.ContainerDeviceIds?.Count ?? 0;
    }

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private string _contractRef = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _startDate = "";
    [ObservableProperty] private string _endDate = "";
    [ObservableProperty] private string _rackDeviceId = "";
    [ObservableProperty] private int _unitCount;

    // Renew form.
    [ObservableProperty] private bool _showRenewForm;
    [ObservableProperty] private string _newEndDate = "";

    // Terminate form.
    [ObservableProperty] private bool _showTerminateForm;
    [ObservableProperty] private string _terminationReason = "";

    /// <summary>
    /// Statuses are matched as exact lowercase strings, so an unlisted value such as "pending"
    /// allows neither renew nor suspend, but it does allow terminate.
    /// </summary>
    public bool CanRenew => Status is "active" or "expiring" or "expired" or "draft" or "suspended";
    public bool CanSuspend => Status is "active" or "draft";
    public bool CanTerminate => Status is not ("terminated" or "expired");

    /// <summary>
    /// The Can* properties are computed and raise no notifications of their own, so bound buttons
    /// only re-evaluate when these calls fire.
    /// </summary>
    partial void OnStatusChanged(string value)
    {
        OnPropertyChanged(nameof(CanRenew));
        OnPropertyChanged(nameof(CanSuspend));
        OnPropertyChanged(nameof(CanTerminate));
    }

    private async Task RunAsync(Func<Task<ContractDto>> action, string what)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            ContractDto updated = await action();
            Status = updated.Status;
            // If the response carries no end date, the shown one is kept rather than blanked.
            EndDate = updated.EndDate ?? EndDate;
            _manager?.ApplyUpdatedContract(updated);
        }
        catch (Exception ex)
        {
            // Failures are caught here and never rethrown, so callers detect failure only by
            // ErrorMessage being non-null after the await.
            ErrorMessage = CreateFormHelpers.ToUserMessage(ex, what);
            AppLog.Instance.Error(nameof(ContractDetailViewModel), $"{what} failed: {ex}");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Renew()
    {
        // The first click only reveals the form, and nothing is sent.
        if (!ShowRenewForm) { ShowRenewForm = true; return; }
        if (string.IsNullOrWhiteSpace(NewEndDate))
        {
            ErrorMessage = "Enter the new end date (yyyy-MM-dd).";
            return;
        }
        await RunAsync(() => ApiService.Instance.RenewContractAsync(
            _customerId, _contractId, NewEndDate.Trim()), "renew contract");
        // On failure the form stays open so the date can be corrected and resubmitted.
        if (ErrorMessage is null) ShowRenewForm = false;
    }

    [RelayCommand]
    private Task Suspend() => RunAsync(() => ApiService.Instance.SuspendContractAsync(
        _customerId, _contractId), "suspend contract");

    [RelayCommand]
    private async Task Terminate()
    {
        if (!ShowTerminateForm) { ShowTerminateForm = true; return; }
        // A blank or whitespace reason falls back to the default text; any other reason is
        // trimmed.
        string reason = string.IsNullOrWhiteSpace(TerminationReason) ? "Terminated by operator" : TerminationReason.Trim();
        await RunAsync(() => ApiService.Instance.TerminateContractAsync(
            _customerId, _contractId, reason), "terminate contract");
        if (ErrorMessage is null) ShowTerminateForm = false;
    }

    [RelayCommand]
    private void Back() => NavigationService.Instance.GoBack();
}
