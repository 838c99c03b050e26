using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>
/// Represents one selectable post-deletion action in the UI.
/// </summary>
/// <param name="Action">Resolution action</param>
/// <param name="Label">Localized action label</param>
public sealed record AccountDeletionActionOption(AccountDeletionOrganizationAction Action, string Label);

/// <summary>
/// Represents a user's intended resolution for one blocked organization.
/// </summary>
public partial class AccountDeletionOrganizationChoice : ObservableObject
{
    /// <summary>
    /// This is the bound selection. SelectedAction is a view over it and has no storage of its own.
    /// </summary>
    [ObservableProperty]
    private AccountDeletionActionOption? _selectedActionOption;

    /// <summary>
    /// Meaningful only while TransferOwnership is selected. Otherwise it is reset to null.
    /// </summary>
    [ObservableProperty]
    private AccountDeletionSuccessor? _selectedSuccessor;

    public AccountDeletionOrganizationChoice(AccountDeletionOrganizationBlocker blocker)
    {
        OrganizationId = blocker.OrganizationId;
        OrganizationName = blocker.OrganizationName;
        EligibleSuccessors = blocker.EligibleSuccessors;
        // Options keep the order of AllowedActions. Any action other than TransferOwnership gets
        // the delete label.
        ActionOptions = blocker.AllowedActions
            .Select(action => new AccountDeletionActionOption(
                action,
                action == AccountDeletionOrganizationAction.TransferOwnership
                    ? Localizer.Instance["AccountDeletion_TransferOwnership"]
                    : Localizer.Instance["AccountDeletion_DeleteOrganization"]))
            .ToArray();
    }

    /// <summary>
    /// Gets the organization identifier.
    /// </summary>
    public string OrganizationId { get; }

    /// <summary>
    /// Gets the organization display name.
    /// </summary>
    public string OrganizationName { get; }

    /// <summary>
    /// Gets eligible successors for ownership transfer.
    /// </summary>
    public IReadOnlyList<AccountDeletionSuccessor> EligibleSuccessors { get; }

    /// <summary>
    /// Gets resolution actions available to the caller.
    /// </summary>
    public IReadOnlyList<AccountDeletionActionOption> ActionOptions { get; }

    /// <summary>
    /// Gets or sets the selected resolution action.
    /// </summary>
    public AccountDeletionOrganizationAction? SelectedAction
    {
        get => SelectedActionOption?.Action;
        // First throws InvalidOperationException if the value is not among the allowed actions.
        set => SelectedActionOption = value is null
            ? null
            : ActionOptions.First(option => option.Action == value);
    }

    /// <summary>
    /// Gets whether ownership transfer is selected.
    /// </summary>
    public bool ShowSuccessorSelection => SelectedAction == AccountDeletionOrganizationAction.TransferOwnership;

    /// <summary>
    /// Called when the selected action option changes.
    /// </summary>
    /// <param name="value">Selected option</param>
    partial void OnSelectedActionOptionChanged(AccountDeletionActionOption? value)
    {
        // Clearing the successor when leaving transfer, or when the selection becomes null, keeps
        // a hidden choice from remaining set.
        if (value?.Action != AccountDeletionOrganizationAction.TransferOwnership)
        {
            SelectedSuccessor = null;
        }

        // Both properties are computed from SelectedActionOption, so their notifications have to
        // be raised by hand.
        OnPropertyChanged(nameof(SelectedAction));
        OnPropertyChanged(nameof(ShowSuccessorSelection));
    }
}
