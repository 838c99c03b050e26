/*
 * Drives a login-time prompt for organization memberships the user has not yet accepted.
 * ApplyProfile rebuilds a queue of pending memberships, newest first, and ApplyOrganizationNames
 * supplies a fallback name map. Both then call ShowFirst, which turns the head of the queue into
 * Title, Message and IsOpen. Accept and Decline act only on that head, remove it once the remote
 * call succeeds and then show the next one. IsBusy blocks overlapping calls, and Clear forgets the
 * user and closes the prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// The "you're in <org>" prompt shown at login. On a successful accept it
/// raises InvitationAccepted so the owner can re-run the login flow.
/// </summary>
public partial class PendingInvitationsViewModel : ObservableObject
{
    private readonly InvitationOperations _operations;
    private readonly List<UserOrganizationMembership> _pending = new();
    private string? _userId;

    /// <summary>
    /// Production calls go through InvitationOperations.Production. The internal
    /// constructor takes the operations explicitly so a test can supply its own.
    /// </summary>
    public PendingInvitationsViewModel() : this(null!) { }

    internal PendingInvitationsViewModel(InvitationOperations operations)
    {
        _operations = operations ?? InvitationOperations.Production;
    }

    /// <summary>The accept landed; the owner should re-run the login flow.</summary>
    public event Action? InvitationAccepted;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// This map starts with the default case-sensitive comparer. Each ApplyOrganizationNames call
    /// replaces it with a new case-insensitive map, so names from an earlier call are not kept.
    /// </summary>
    private Dictionary<string, string> _organizationNames = new();

    /// <summary>
    /// Called on every profile resolve. Pending = Accepted false; only pending
    /// rows open the sheet.
    /// </summary>
    public void ApplyProfile(string? userId, UserProfileDetail? profile)
    {
        _userId = userId;
        _pending.Clear();

        // With no user id or no memberships the queue stays empty, and ShowFirst closes the
        // prompt.
        if (!string.IsNullOrWhiteSpace(userId) && profile?.Organizations is { Count: > 0 } orgs)
        {
            // Rows without an organization id are dropped. A missing JoinedAt sorts as
            // DateTime.MinValue, so those rows come last.
            _pending.AddRange(
                orgs.Where(o => !o.Accepted && !string.IsNullOrWhiteSpace(o.OrganizationId))
                    .OrderByDescending(o => o.JoinedAt ?? DateTime.MinValue));
        }

        ShowFirst();
    }

    /// <summary>
    /// Layer in the org names, used when the membership row carries no name.
    /// </summary>
    public void ApplyOrganizationNames(IEnumerable<Organization>? organizations)
    {
        // Entries with a blank id or a blank name are skipped. Ids that differ only in case
        // collapse to the first entry's name, and a null input gives an empty map.
        _organizationNames = organizations?
            .Where(o => !string.IsNullOrWhiteSpace(o.Id) && !string.IsNullOrWhiteSpace(o.Name))
            .GroupBy(o => o.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        ShowFirst();
    }

    public void Clear()
    {
        _userId = null;
        _pending.Clear();
        ErrorText = null;
        ShowFirst();
    }

    private void ShowFirst()
    {
        var first = _pending.FirstOrDefault();
        if (first == null)
        {
            IsOpen = false;
            Title = string.Empty;
            Message = string.Empty;
            return;
        }

        // The membership row's own name wins, and the lookup map is only the fallback. If neither
        // has a name, it stays null and the generic title is used.
        var name = !string.IsNullOrWhiteSpace(first.OrganizationName)
            ? first.OrganizationName
            : (_organizationNames.TryGetValue(first.OrganizationId, out var found) ? found : null);

        Title = name == null
            ? "You have a pending organization invitation"
            : $"You have been invited to join {name}";

        // With three pending this reads "2 more invitations waiting." With two it reads "1 more
        // invitation waiting."
        Message = _pending.Count <= 1
            ? "Accept to get access to this organization, or decline to remove the invitation."
            : $"Accept or decline. {_pending.Count - 1} more invitation{(_pending.Count > 2 ? "s" : "")} waiting.";

        IsOpen = true;
    }

    [RelayCommand]
    private async Task AcceptAsync()
    {
        var invitation = _pending.FirstOrDefault();
        // Returns silently when nothing is queued, when there is no user, or while a call is
        // already running. A repeated click therefore sends no second request.
        if (invitation == null || string.IsNullOrWhiteSpace(_userId) || IsBusy) return;

        IsBusy = true;
        ErrorText = null;
        try
        {
            await _operations.AcceptAsync(_userId!, invitation.OrganizationId);
            // The invitation is removed only after the call succeeds. On failure it stays at the
            // head so the user can retry, and ErrorText explains why.
            _pending.Remove(invitation);
            ShowFirst();
            // This is raised after ShowFirst, so the prompt already shows the next invitation or
            // is closed when the owner re-runs login.
            InvitationAccepted?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorText = $"Could not accept: {ex.Message}";
            AppLog.Instance.Warn("Invitations", $"Accept failed for {invitation.OrganizationId}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeclineAsync()
    {
        var invitation = _pending.FirstOrDefault();
        if (invitation == null || string.IsNullOrWhiteSpace(_userId) || IsBusy) return;

        IsBusy = true;
        ErrorText = null;
        try
        {
            await _operations.DeclineAsync(_userId!, invitation.OrganizationId);
            // Unlike accept, a successful decline raises no event; the prompt just moves on to the
            // next invitation.
            _pending.Remove(invitation);
            ShowFirst();
        }
        catch (Exception ex)
        {
            ErrorText = $"Could not decline: {ex.Message}";
            AppLog.Instance.Warn("Invitations", $"Decline failed for {invitation.OrganizationId}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
