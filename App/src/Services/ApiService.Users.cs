/*
 * Wraps the organization API's user endpoints: member profiles and pictures, the user's current
 * scope, dashboard module placement, organization membership and invitations, and the signed-in
 * user's own account deletion request. Each method builds a URL under OrganizationApiBase,
 * escaping user ids, and hands it to the class's GET, PUT, POST, DELETE or send helpers. The
 * OrDefault helpers give null where the summaries mention a 404. The picture upload is the one
 * call that sends its request itself, with its own timing and logging. Answering an invitation
 * also drops the cached organization list.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using App.Models;

namespace App.Services;

public partial class ApiService
{
    // ========== USER PROFILES (Organization API) ==========

    /// <summary>The organization's members; inactive ones only when asked for.</summary>
    public async Task<List<UserProfileShort>> GetUserProfilesAsync(bool includeInactive)
    {
        // GetOrganizationId supplies the organization, so the list is for the current organization
        // rather than one passed in.
        var orgId = GetOrganizationId();
        // The flag is written as lowercase true or false by hand, since bool.ToString would give
        // "True" or "False".
        var url = $"{OrganizationApiBase}/api/organizations/{orgId}/userProfiles?includeInactive={(includeInactive ? "true" : "false")}";
        // A null result becomes an empty list, so callers can enumerate the answer without a null
        // check.
        return await GetOrDefaultAsync<List<UserProfileShort>>(url) ?? new List<UserProfileShort>();
    }

    /// <summary>Null when the user has no profile (404).</summary>
    public Task<UserProfileDetail?> GetUserProfileAsync(string userId) =>
        GetOrDefaultAsync<UserProfileDetail>($"{OrganizationApiBase}/api/userProfiles/{Uri.EscapeDataString(userId)}");

    /// <summary>
    /// Sends the edited profile with PUT and returns the profile from the answer, or null where
    /// PutOrDefaultAsync gives no value.
    /// </summary>
    public Task<UserProfileDetail?> UpdateUserProfileAsync(string userId, UserProfileDetail profile) =>
        PutOrDefaultAsync<UserProfileDetail>($"{OrganizationApiBase}/api/userProfiles/{Uri.EscapeDataString(userId)}", profile);

    /// <summary>The picture goes as the raw JPEG bytes; the answer is the profile with its new URL.</summary>
    public async Task<UserProfileDetail?> UploadProfilePictureAsync(string userId, byte[] jpeg)
    {
        var url = $"{OrganizationApiBase}/api/userProfiles/{Uri.EscapeDataString(userId)}/profilePicture";
        // Sets the authorization header on _httpClient first, because this request goes straight
        // to the client instead of through a helper.
        await SetAuthHeaderAsync();
        var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

        // The stopwatch covers only the POST itself and is stopped before the body is read, so
        // logged times leave out reading the answer.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var response = await _httpClient.PostAsync(url, content);
        sw.Stop();
        // The body is read before the status check so that an error answer's text can go into both
        // logs.
        var respJson = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            AppLog.Instance.HttpError("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, respJson);
            // The console entry shows the upload as its byte count, for example "(48213 bytes)",
            // instead of the image data.
            ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, $"({jpeg.Length} bytes)", respJson);
            // Throws for the failed status only after both logs hold the status, timing and body.
            response.EnsureSuccessStatusCode();
        }
        AppLog.Instance.Http("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds);
        ApiConsole.Instance.Log("POST", url, (int)response.StatusCode, sw.ElapsedMilliseconds, $"({jpeg.Length} bytes)", respJson);
        // An empty or whitespace body gives null instead of a deserialization error.
        return string.IsNullOrWhiteSpace(respJson) ? null : JsonSerializer.Deserialize<UserProfileDetail>(respJson, JsonOptions);
    }

    /// <summary>
    /// A DELETE with no body; the answer is read as the profile after the picture is gone, or null.
    /// </summary>
    public Task<UserProfileDetail?> DeleteProfilePictureAsync(string userId) =>
        SendAndReadAsync<UserProfileDetail>(HttpMethod.Delete,
            $"{OrganizationApiBase}/api/userProfiles/{Uri.EscapeDataString(userId)}/profilePicture", null);

    /// <summary>Where the user currently works; null store and zone clear it. Answers with the profile.</summary>
    public Task<UserProfileDetail?> SetCurrentScopeAsync(string organizationId, string userId, string? storeId, string? zoneId) =>
        PutOrDefaultAsync<UserProfileDetail>(
            $"{OrganizationApiBase}/api/organizations/{organizationId}/userProfiles/{Uri.EscapeDataString(userId)}/currentScope",
            new { storeId, zoneId });

    // ========== DASHBOARD MODULES ==========

    /// <summary>GET /api/dashboard-modules; null when the user has no stored placement (404).</summary>
    public Task<DashboardModulesResponse?> GetDashboardModulesAsync(string organizationId, string userId) =>
        GetOrDefaultAsync<DashboardModulesResponse>(
            $"{OrganizationApiBase}/api/dashboard-modules?organizationId={Uri.EscapeDataString(organizationId)}&userId={Uri.EscapeDataString(userId)}");

    /// <summary>PUT /api/dashboard-modules; answers with the stored placement.</summary>
    public Task<DashboardModulesResponse?> SetDashboardModulesAsync(string organizationId, string userId,
        IEnumerable<string> modules, IEnumerable<string>? navModules) =>
        PutOrDefaultAsync<DashboardModulesResponse>($"{OrganizationApiBase}/api/dashboard-modules",
            new { organizationId, userId, modules = modules.ToList(), navModules = navModules?.ToList() });

    // ========== MEMBERSHIP ==========

    public async Task<List<OrganizationRole>> GetOrganizationUserRolesAsync()
    {
        var orgId = GetOrganizationId();
        // Uses GetAsync, not GetOrDefaultAsync, and falls back to an empty list only when the
        // answer's Roles is null.
        var result = await GetAsync<OrganizationRoleList>($"{OrganizationApiBase}/api/organizations/{orgId}/roles");
        return result.Roles ?? new List<OrganizationRole>();
    }

    /// <summary>Invites the e-mail address into the current organization with the role.</summary>
    public Task<UserLookupResult> AddUserToOrganizationAsync(string email, string roleName)
    {
        var orgId = GetOrganizationId();
        // The body names the role by its name, under the JSON field "role".
        return PostAsync<UserLookupResult>($"{OrganizationApiBase}/api/organizations/{orgId}/userProfiles",
            new { email, role = roleName });
    }

    public Task<bool> RemoveUserFromOrganizationAsync(string userId)
    {
        var orgId = GetOrganizationId();
        // Answers with DeleteAsync's bool rather than a profile.
        return DeleteAsync($"{OrganizationApiBase}/api/organizations/{orgId}/userProfiles/{Uri.EscapeDataString(userId)}");
    }

    /// <summary>
    /// Accepting and declining differ only in the last path segment passed to
    /// AnswerInvitationAsync.
    /// </summary>
    public Task<UserProfileDetail> AcceptOrganizationInvitationAsync(string userId, string organizationId) =>
        AnswerInvitationAsync(userId, organizationId, "accept");

    public Task<UserProfileDetail> DeclineOrganizationInvitationAsync(string userId, string organizationId) =>
        AnswerInvitationAsync(userId, organizationId, "decline");

    /// <summary>Answers with the profile, whose memberships then show the decision.</summary>
    private async Task<UserProfileDetail> AnswerInvitationAsync(string userId, string organizationId, string answer)
    {
        // Posts an empty JSON object, because the URL's last segment carries the decision; if the
        // POST throws, the cache line below is never reached.
        var profile = await PostAsync<UserProfileDetail>(
            $"{OrganizationApiBase}/api/userProfiles/{Uri.EscapeDataString(userId)}/organizations/{Uri.EscapeDataString(organizationId)}/{answer}",
            new { });
        // The answer changes which organizations the list holds for this user.
        _cache.Invalidate(CacheKeys.Orgs);
        return profile;
    }

    // ========== ACCOUNT DELETION (the signed-in user's own account) ==========

    public Task<AccountDeletionRequestResponse?> GetAccountDeletionRequestAsync() =>
        GetOrDefaultAsync<AccountDeletionRequestResponse>($"{OrganizationApiBase}/api/account/deletion-request");

    /// <summary>
    /// Unlike the deletion-request read, this uses GetAsync, and its result is not nullable.
    /// </summary>
    public Task<AccountDeletionPreflightResponse> GetAccountDeletionPreflightAsync() =>
        GetAsync<AccountDeletionPreflightResponse>($"{OrganizationApiBase}/api/account/deletion-preflight");

    public Task<AccountDeletionRequestResponse> CreateAccountDeletionRequestAsync(CreateAccountDeletionRequest request) =>
        PostAsync<AccountDeletionRequestResponse>($"{OrganizationApiBase}/api/account/deletion-request", request);

    /// <summary>
    /// Cancelling is a POST of an empty object to the request's cancel path, answered with an
    /// AccountDeletionRequestResponse.
    /// </summary>
    public Task<AccountDeletionRequestResponse> CancelAccountDeletionRequestAsync() =>
        PostAsync<AccountDeletionRequestResponse>($"{OrganizationApiBase}/api/account/deletion-request/cancel", new { });
}
