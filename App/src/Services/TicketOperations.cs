/*
 * Bundles the ticket permission check, update and delete as delegates, so the permission guard
 * calls them through one object instead of the singletons. The constructor throws
 * ArgumentNullException for any null delegate, so every instance holds all three.
 */
using System;
using System.Threading.Tasks;
using App.Models;

namespace App.Services;

/// <summary>
/// Seam for the app-layer ticket permission guard. Production delegates straight to the
/// singletons; other instances can supply their own delegates.
/// </summary>
internal sealed class TicketOperations
{
    internal Func<bool> CanManageTickets { get; }
    internal Func<int, TicketItem, Task> UpdateTicketAsync { get; }
    internal Func<int, Task<bool>> DeleteTicketAsync { get; }

    internal TicketOperations(
        Func<bool> canManageTickets,
        Func<int, TicketItem, Task> updateTicketAsync,
        Func<int, Task<bool>> deleteTicketAsync)
    {
        CanManageTickets = canManageTickets ?? throw new ArgumentNullException(nameof(canManageTickets));
        UpdateTicketAsync = updateTicketAsync ?? throw new ArgumentNullException(nameof(updateTicketAsync));
        DeleteTicketAsync = deleteTicketAsync ?? throw new ArgumentNullException(nameof(deleteTicketAsync));
    }

    /// <summary>
    /// Each lambda reads AuthService.Instance or ApiService.Instance only when it is invoked, not
    /// when Production is first built.
    /// </summary>
    internal static TicketOperations Production { get; } = new TicketOperations(
        canManageTickets: () => AuthService.Instance.CanManageTickets,
        updateTicketAsync: (id, ticket) => ApiService.Instance.UpdateTicketAsync(id, ticket),
        deleteTicketAsync: (id) => ApiService.Instance.DeleteTicketAsync(id));
}
