/*
 * Holds the signed-in user's profile and permissions parsed from the id token. OrganizationId and
 * Scopes stay settable because sign-in and organization switching change them after creation.
 * Permission checks match scope strings exactly, and the supervisor scope passes every check.
 */
namespace App.Services;

public class B2CUserInfo
{
    public string UserId { get; init; } = "";
    public string Email { get; init; } = "";
    public string FirstName { get; init; } = "";
    public string LastName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string OrganizationId { get; set; } = "";
    public string RawIdToken { get; init; } = "";
    public DateTimeOffset ExpiresOn { get; init; }
    public IReadOnlyList<string> Scopes { get; set; } = Array.Empty<string>();

    public bool IsSupervisor => Scopes.Contains("super.admin");

    public bool CanManageTickets => IsSupervisor
        || Scopes.Any(scope => string.Equals(scope, "organization-management.write", StringComparison.Ordinal));

    public bool CanManageUsers => IsSupervisor
        || Scopes.Any(scope => string.Equals(scope, "user-management.write", StringComparison.Ordinal));

    /// <summary>
    /// When both names are blank, this shows Email; otherwise the joined, trimmed name, e.g.
    /// FirstName "A" with an empty LastName gives "A".
    /// </summary>
    public string FriendlyName => string.IsNullOrWhiteSpace(FirstName) && string.IsNullOrWhiteSpace(LastName)
        ? Email
        : $"{FirstName} {LastName}".Trim();
}
