/*
 * Record pairing an organization id, a chosen action and an optional successor user id.
 */
namespace App.Models;

public sealed record AccountDeletionOrganizationResolutionRequest(string OrganizationId, AccountDeletionOrganizationAction Action, string? SuccessorUserId);
