using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using App.Localization;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// Manages the authenticated user's account deletion request lifecycle.
/// </summary>
public partial class AccountDeletionViewModel : ObservableObject
{
    /// <summary>
    /// Identifies which confirmation action is currently active.
    /// </summary>
    private enum ConfirmationAction
    {
        /// <summary>
        /// Creates a deletion request.
        /// </summary>
        CreateRequest,

        /// <summary>
        /// Cancels an existing deletion request.
        /// </summary>
        CancelRequest
    }

    private readonly IAccountDeletionService _service;
    /// <summary>
    /// Defaults to CreateRequest, the first enum value. AskToCancel and OpenRequestConfirmation set
    /// it before showing the panel. ConfirmAsync reads it to pick both the service call and the
    /// error text.
    /// </summary>
    private ConfirmationAction _confirmationAction;

    /// <summary>
    /// The receipt, status and date properties are computed from this field, so each one needs its
    /// own change notification to refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDeleteAccountAction))]
    [NotifyPropertyChangedFor(nameof(HasRequestReceipt))]
    [NotifyPropertyChangedFor(nameof(RequestStatusText))]
    [NotifyPropertyChangedFor(nameof(RequestedAtText))]
    [NotifyPropertyChangedFor(nameof(CompleteByText))]
    private AccountDeletionRequestResponse? _currentRequest;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isResolvingOrganizations;

    [ObservableProperty]
    private bool _isConfirming;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _confirmationTitle = Localizer.Instance["AccountDeletion_DeleteAccount"];

    [ObservableProperty]
    private string _confirmationMessage = "";

    [ObservableProperty]
    private string _confirmationButtonText = Localizer.Instance["AccountDeletion_RequestDeletion"];

    /// <summary>
    /// Gets organization resolution choices shown when deletion is blocked.
    /// </summary>
    public ObservableCollection<AccountDeletionOrganizationChoice> OrganizationChoices { get; } = new();

    /// <summary>
    /// Gets whether the starting deletion action should be available.
    /// </summary>
    public bool ShowDeleteAccountAction => CurrentRequest is null ||
        CurrentRequest.Status == AccountDeletionRequestStatus.Cancelled;

    /// <summary>
    /// Gets whether a current or previous request receipt should be shown.
    /// </summary>
    public bool HasRequestReceipt => CurrentRequest is not null;

    /// <summary>
    /// Gets the request status label.
    /// </summary>
    public string RequestStatusText => CurrentRequest?.Status switch
    {
        AccountDeletionRequestStatus.Requested => Localizer.Instance["AccountDeletion_StatusRequested"],
        AccountDeletionRequestStatus.Processing => Localizer.Instance["AccountDeletion_StatusProcessing"],
        AccountDeletionRequestStatus.Completed => Localizer.Instance["AccountDeletion_StatusCompleted"],
        AccountDeletionRequestStatus.Cancelled => Localizer.Instance["AccountDeletion_StatusCancelled"],
        AccountDeletionRequestStatus.Failed => Localizer.Instance["AccountDeletion_StatusFailed"],
        _ => ""
    };

    /// <summary>
    /// Gets the local-time request creation timestamp.
    /// </summary>
    public string RequestedAtText => CurrentRequest?.RequestedAt.ToLocalTime().ToString("g") ?? "";

    /// <summary>
    /// Gets the local-time processing deadline.
    /// </summary>
    public string CompleteByText => CurrentRequest?.CompleteBy.ToLocalTime().ToString("g") ?? "";

    /// <summary>
    /// Creates the account deletion request view model.
    /// </summary>
    /// <param name="service">Service used for deletion endpoints</param>
    public AccountDeletionViewModel(IAccountDeletionService service)
    {
        _service = service;
    }

    /// <summary>
    /// Loads any existing account deletion request.
    /// </summary>
    /// <returns>Task that loads the request state</returns>
    public async Task LoadAsync()
    {
        // Unlike the commands, this has no IsLoading guard. On failure CurrentRequest keeps its
        // previous value.
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            CurrentRequest = await _service.GetAccountDeletionRequestAsync();
        }
        catch (Exception exception)
        {
            ErrorMessage = Localizer.Instance.Format("AccountDeletion_LoadError", exception.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Starts the deletion flow and resolves organization choices when required.
    /// </summary>
    /// <returns>Task that checks preflight status</returns>
    [RelayCommand]
    private async Task BeginRequestAsync()
    {
        // BeginRequestAsync and ConfirmAsync share IsLoading, so this also blocks a preflight
        // while a create or cancel is in flight.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        // Drop choices from an earlier preflight first. BuildRequest sends whatever
        // OrganizationChoices holds, so stale blockers would otherwise be submitted.
        IsResolvingOrganizations = false;
        OrganizationChoices.Clear();

        try
        {
            AccountDeletionPreflightResponse preflight = await _service.GetAccountDeletionPreflightAsync();

            foreach (AccountDeletionOrganizationBlocker blocker in preflight.Blockers)
            {
                OrganizationChoices.Add(new AccountDeletionOrganizationChoice(blocker));
            }

            // With no blockers, go straight to confirmation. The create request then carries an
            // empty resolution list.
            if (OrganizationChoices.Count == 0)
            {
                OpenRequestConfirmation();
            }
            else
            {
                IsResolvingOrganizations = true;
            }
        }
        catch (Exception exception)
        {
            ErrorMessage = Localizer.Instance.Format("AccountDeletion_PreflightError", exception.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validates organization choices before asking for final confirmation.
    /// </summary>
    [RelayCommand]
    private void ContinueToConfirmation()
    {
        // BuildRequest dereferences SelectedAction and SelectedSuccessor without checks. This
        // validation is what makes those non-null for the blocker path.
        ErrorMessage = ValidateOrganizationChoices();
        if (ErrorMessage is not null)
        {
            return;
        }

        OpenRequestConfirmation();
    }

    /// <summary>
    /// Hides organization choices without changing the account.
    /// </summary>
    [RelayCommand]
    private void CancelResolution()
    {
        // Ignored while a call is running, because BeginRequestAsync fills OrganizationChoices
        // after its await and would reopen the panel.
        if (IsLoading)
        {
            return;
        }

        IsResolvingOrganizations = false;
        OrganizationChoices.Clear();
        ErrorMessage = null;
    }

    /// <summary>
    /// Asks for confirmation before cancelling the current request.
    /// </summary>
    [RelayCommand]
    private void AskToCancel()
    {
        // "!= true" rejects both a missing request and one that cannot be cancelled.
        if (CurrentRequest?.CanCancel != true)
        {
            return;
        }

        _confirmationAction = ConfirmationAction.CancelRequest;
        ConfirmationTitle = Localizer.Instance["AccountDeletion_CancelTitle"];
        ConfirmationMessage = Localizer.Instance["AccountDeletion_CancelConfirm"];
        ConfirmationButtonText = Localizer.Instance["AccountDeletion_CancelRequest"];
        ErrorMessage = null;
        IsConfirming = true;
    }

    /// <summary>
    /// Closes the confirmation panel without taking action.
    /// </summary>
    [RelayCommand]
    private void CloseConfirmation()
    {
        // The panel stays open during a call so that the call's outcome or error is shown in it.
        if (IsLoading)
        {
            return;
        }

        IsConfirming = false;
        ErrorMessage = null;
    }

    /// <summary>
    /// Confirms the active deletion action.
    /// </summary>
    /// <returns>Task that posts the action</returns>
    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Requires an open confirmation. The IsLoading check drops repeated clicks, so at most one
        // create or cancel is posted at a time.
        if (!IsConfirming || IsLoading)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // BuildRequest runs only in the create arm. The service response replaces
            // CurrentRequest, which refreshes the receipt and ShowDeleteAccountAction.
            CurrentRequest = _confirmationAction switch
            {
                ConfirmationAction.CreateRequest => await _service.CreateAccountDeletionRequestAsync(BuildRequest()),
                ConfirmationAction.CancelRequest => await _service.CancelAccountDeletionRequestAsync(),
                _ => CurrentRequest
            };

            // The panels are cleared only on success. On failure the confirmation stays open with
            // the error, so the user can retry with the same choices.
            IsConfirming = false;
            IsResolvingOrganizations = false;
            OrganizationChoices.Clear();
        }
        catch (Exception exception)
        {
            // The error text names the action that failed. This relies on _confirmationAction not
            // changing while the call is in flight.
            ErrorMessage = _confirmationAction switch
            {
                ConfirmationAction.CreateRequest => Localizer.Instance.Format("AccountDeletion_CreateError", exception.Message),
                ConfirmationAction.CancelRequest => Localizer.Instance.Format("AccountDeletion_CancelError", exception.Message),
                _ => exception.Message
            };
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens the final confirmation for a deletion request.
    /// </summary>
    private void OpenRequestConfirmation()
    {
        // Set the action before IsConfirming opens the panel, so a confirm always matches the text
        // shown.
        _confirmationAction = ConfirmationAction.CreateRequest;
        ConfirmationTitle = Localizer.Instance["AccountDeletion_DeleteAccount"];
        ConfirmationMessage = Localizer.Instance["AccountDeletion_DeleteConfirm"];
        ConfirmationButtonText = Localizer.Instance["AccountDeletion_RequestDeletion"];
        ErrorMessage = null;
        IsConfirming = true;
    }

    /// <summary>
    /// Validates required successor selections.
    /// </summary>
    /// <returns>Validation error, or null when choices are complete</returns>
    private string? ValidateOrganizationChoices()
    {
        // Only the first problem is reported, in preflight blocker order.
        foreach (AccountDeletionOrganizationChoice choice in OrganizationChoices)
        {
            if (choice.SelectedAction is null)
            {
                return Localizer.Instance.Format("AccountDeletion_ChooseActionError", choice.OrganizationName);
            }

            // Deleting the organization needs no successor. Only a transfer requires one.
            if (choice.SelectedAction == AccountDeletionOrganizationAction.TransferOwnership &&
                choice.SelectedSuccessor is null)
            {
                return Localizer.Instance.Format("AccountDeletion_ChooseOwnerError", choice.OrganizationName);
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the create request DTO.
    /// </summary>
    /// <returns>Create request DTO</returns>
    private CreateAccountDeletionRequest BuildRequest()
        => new(OrganizationChoices
            .Select(choice => new AccountDeletionOrganizationResolutionRequest(
                choice.OrganizationId,
                choice.SelectedAction!.Value,
                choice.SelectedAction == AccountDeletionOrganizationAction.TransferOwnership
                    ? choice.SelectedSuccessor!.UserId
                    : null))
            .ToArray());
}
