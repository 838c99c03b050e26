/*
 * Immutable records with value equality that carry account-deletion results: a preflight response
 * listing blocking organizations, each with eligible successors and allowed actions, plus the
 * organization ids deleted automatically, and a response describing a submitted deletion request.
 */
using System.Text.Json.Serialization;

namespace App.Models;

public sealed record AccountDeletionSuccessor(string UserId, string DisplayName);

public sealed record AccountDeletionOrganizationBlocker(
    string OrganizationId,
    string OrganizationName,
    int AcceptedMemberCount,
    bool IsPersonalOrganization,
    IReadOnlyList<AccountDeletionSuccessor> EligibleSuccessors,
    IReadOnlyList<AccountDeletionOrganizationAction> AllowedActions);

public sealed record AccountDeletionPreflightResponse(
    IReadOnlyList<AccountDeletionOrganizationBlocker> Blockers,
    IReadOnlyList<string> AutomaticallyDeletedOrganizationIds,
    DateTimeOffset EvaluatedAt);

/// <summary>
/// FailureReference is nullable, so readers must handle a request that carries no failure
/// reference.
/// </summary>
public sealed record AccountDeletionRequestResponse(
    string RequestId,
    AccountDeletionRequestStatus Status,
    DateTimeOffset RequestedAt,
    DateTimeOffset CompleteBy,
    bool CanCancel,
    string? FailureReference);
