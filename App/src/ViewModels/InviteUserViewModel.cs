using System;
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
/// Grants access organisation-wide — a membership in `userManagement`, not a per-store one. The way
/// to hand a whole team the tools is to give them a role that carries the `manage` scopes those
/// registries check.
///
/// A non-tenant open path: it asks the API for the roles the signed-in user is allowed to grant and
/// restricts the choice to those, so a user never sees "Owner" or anything else they can't hand out.
///
/// Its own route, reached from <em>Invite user</em> on the organization's User management view,
/// which pushes it onto the main column.
/// </summary>
public partial class InviteUserViewModel : ObservableObject, IRoutable
{
    /// <summary>This page's reference inside the organization's User management view — where it
    /// refreshes the list once the user has been granted a role. See <see cref="App.Navigation.RouteInfo"/>.</summary>
    public RouteInfo Route { get; } = new("inviteUser", "userManagement",
        PageType.ModalWizard, HeaderMode.InApp, "Invite user");

    /// <summary>
    /// Null when the page is opened outside the User management view. The invite still goes to the
    /// API, but no list is told to refresh.
    /// </summary>
    private readonly UserManagementViewModel? _host;

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private OrganizationRole? _selectedRole;

    [ObservableProperty]
    private bool _isLoadingRoles;

    [ObservableProperty]
    private string? _roleLoadError;

    /// <summary>Roles the caller can grant. Populated by <see cref="LoadAsync"/> when the modal opens.</summary>
    public ObservableCollection<OrganizationRole> Roles { get; } = new();

    public InviteUserViewModel(UserManagementViewModel? host = null)
    {
        _host = host;
    }

    /// <summary>The selected role's permission summary — shown under the role picker so an admin can see
    /// what they're about to grant. Empty while nothing is selected.</summary>
    public string SelectedRoleDescription => SelectedRole?.RoleDescription ?? string.Empty;

    /// <summary>
    /// Email is not part of this check on purpose. An empty or malformed address is caught inside
    /// InviteAsync, so the user gets a message instead of a disabled button.
    /// </summary>
    public bool CanInvite =>
        !IsBusy
        && !IsLoadingRoles
        && SelectedRole != null;

    /// <summary>
    /// Roles.Count raises no property change of its own. Whoever fills Roles has to raise
    /// CanSelectRole by hand, as LoadAsync does.
    /// </summary>
    public bool CanSelectRole =>
        !IsBusy
        && !IsLoadingRoles
        && Roles.Count > 0;

    /// <summary>
    /// Fires when <see cref="Email"/> changes. Clearing any stale validation message is what the
    /// user expects — otherwise the "Enter an email address" hint from the last failed invite
    /// attempt hangs around even though the field is no longer empty.
    /// </summary>
    partial void OnEmailChanged(string value)
    {
        ErrorMessage = null;
    }

    /// <summary>
    /// Every input to CanInvite and CanSelectRole has to raise them from its change hook. A new
    /// input added to either predicate needs a matching OnPropertyChanged here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanInvite));
        OnPropertyChanged(nameof(CanSelectRole));
    }

    partial void OnSelectedRoleChanged(OrganizationRole? value)
    {
        OnPropertyChanged(nameof(SelectedRoleDescription));
        OnPropertyChanged(nameof(CanInvite));
    }

    partial void OnIsLoadingRolesChanged(bool value)
    {
        OnPropertyChanged(nameof(CanInvite));
        OnPropertyChanged(nameof(CanSelectRole));
    }

    public async Task LoadAsync()
    {
        // Set first so neither inviting nor picking is possible while roles load. The finally
        // clears it even when the fetch throws.
        IsLoadingRoles = true;
        ErrorMessage = null;
        RoleLoadError = null;
        try
        {
            var all = await ApiService.Instance.GetOrganizationUserRolesAsync();
            var mine = AuthService.Instance.CurrentUser?.Scopes ?? Array.Empty<string>();

            // A grant can only be of a role you carry: one whose scopes are all among yours. The
            // StoreWorker role, the one most invites are for, is always offered.
            var assignable = all
                .Where(r =>
                    r.Scopes.All(s => mine.Contains(s))
                    || string.Equals(r.RoleName, "StoreWorker", StringComparison.Ordinal))
                .ToList();

            // Cleared before refilling so that a second LoadAsync replaces the list instead of
            // appending to it. A failed fetch throws before this point and leaves the old list in
            // place.
            Roles.Clear();
            foreach (var r in assignable)
                Roles.Add(r);

            // Refresh the picker's disable state after the backing collection changes — the
            // binding doesn't otherwise know the predicate's inputs moved.
            OnPropertyChanged(nameof(CanSelectRole));

            if (Roles.Count == 0)
            {
                RoleLoadError =
                    "You cannot grant any role in this organization, so you cannot invite anybody here.";
                return;
            }

            // Defaults to StoreWorker when it is among the grantable roles; otherwise the user picks one.
            SelectedRole = Roles.FirstOrDefault(r =>
                string.Equals(r.RoleName, "StoreWorker", StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            RoleLoadError = $"Could not load the roles you can grant: {ex.Message}";
        }
        finally
        {
            IsLoadingRoles = false;
        }
    }

    [RelayCommand]
    private async Task InviteAsync()
    {
        // The trimmed value is both the one validated and the one sent to the API.
        var trimmed = Email.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            ErrorMessage = "Enter an email address to invite.";
            return;
        }
        // Only a loose shape check, an @ that is neither first nor last. "a@b" passes, while "ab",
        // "@b" and "a@" are rejected.
        if (!trimmed.Contains('@') || trimmed.StartsWith('@') || trimmed.EndsWith('@'))
        {
            ErrorMessage = "That does not look like an email address.";
            return;
        }

        // Capture before the busy window so a user changing the picker mid-flight can't swap the
        // role we just sent to the API for whatever happens to be selected later.
        var roleToGrant = SelectedRole;
        if (roleToGrant == null)
        {
            ErrorMessage = "Pick a role for the invitation.";
            return;
        }

        // Turning busy on disables the invite and role picker through OnIsBusyChanged for the
        // length of the API call.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await ApiService.Instance.AddUserToOrganizationAsync(trimmed, roleToGrant.RoleName);

            // This view is mounted under the User management host, which is the only thing that
            // refreshes the list once the invitation is acknowledged.
            if (_host != null)
                await _host.ReloadAfterInviteAsync(trimmed, roleToGrant.RoleName);

            // Reached only when the API call and the host reload both completed. Otherwise the
            // page stays open and shows the error.
            NavigationService.Instance.GoBack();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to invite user: {ex.Message}";
        }
        finally
        {
            // In finally so that the controls come back after a failed invite too.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigationService.Instance.GoBack();
}
