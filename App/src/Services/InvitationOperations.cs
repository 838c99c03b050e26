using System;
using System.Threading.Tasks;
using App.Models;

namespace App.Services
{
    /// <summary>
    /// The network operations a pending-invitation decision needs, grouped so the flow
    /// can be tested without a live backend. Production wires ApiService here.
    /// </summary>
    internal sealed class InvitationOperations
    {
        /// <summary>The live API; the only place a profile switch really occurs.</summary>
        internal static InvitationOperations Production { get; } = new InvitationOperations(
            (userId, organizationId) =>
                ApiService.Instance.AcceptOrganizationInvitationAsync(userId, organizationId),
            (userId, organizationId) =>
                ApiService.Instance.DeclineOrganizationInvitationAsync(userId, organizationId));

        /// <summary>
        /// Null delegates are rejected here, so callers never need to null-check AcceptAsync or
        /// DeclineAsync.
        /// </summary>
        internal InvitationOperations(
            Func<string, string, Task<UserProfileDetail>> acceptAsync,
            Func<string, string, Task<UserProfileDetail>> declineAsync)
        {
            AcceptAsync = acceptAsync ?? throw new ArgumentNullException(nameof(acceptAsync));
            DeclineAsync = declineAsync ?? throw new ArgumentNullException(nameof(declineAsync));
        }

        /// <summary>
        /// The arguments are (userId, organizationId), in that order, for both operations.
        /// </summary>
        internal Func<string, string, Task<UserProfileDetail>> AcceptAsync { get; }

        internal Func<string, string, Task<UserProfileDetail>> DeclineAsync { get; }
    }
}
