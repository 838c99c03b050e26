/*
 * Manages one sign-in session against Azure AD B2C: through MSAL on native platforms and through a
 * JavaScript interop on Browser/WASM, exposing the current tokens, the parsed user and permission
 * checks. Sign-in first tries a silent token for the cached account and falls back to an
 * interactive flow, which runs under a cancellable five-minute cap. A forgot-password response
 * during sign-in restarts the flow against the reset authority. Each native sign-in or silent
 * refresh builds a new B2CUserInfo from the id token, and a per-user organization saved in
 * preferences overrides the token's. A configured token cache hook is awaited once before MSAL
 * touches its cache, and sign-out and organization switches clear the API response cache before
 * announcing the change.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Microsoft.Identity.Client;

namespace App.Services;

public class AuthService
{
    /// <summary>
    /// Raised after each native sign-in or password reset with the new user; the flag is true for
    /// interactive flows and false for a silent token from the cache.
    /// </summary>
    public static event Action<B2CUserInfo, bool>? SignedIn;   // user, wasInteractive
    /// <summary>
    /// Raised by CompleteLocalSignOut after the session state is cleared, carrying the revokeWatch
    /// flag passed to sign-out.
    /// </summary>
    public static event Action<bool>? SessionEnded;             // revokeWatch

    private static AuthService? _instance;
    /// <summary>
    /// Created lazily on first access. The constructor reads IsBrowser, RedirectUriOverride,
    /// ParentActivityOrWindowFunc and IsiOS, so the redirect URI, keychain group and builder-level
    /// parent are fixed at that moment and the bootstrap must set them before anything touches
    /// Instance.
    /// </summary>
    public static AuthService Instance => _instance ??= new AuthService();

    /// <summary>
    /// Invoked again at each interactive flow. On non-iOS platforms a callback that returns null
    /// makes sign-in and password reset throw; with no callback set, the builder keeps MSAL's
    /// defaults.
    /// </summary>
    public static Func<object?>? ParentActivityOrWindowFunc { get; set; }

    /// <summary>
    /// Optional: Set this to a non-blocking URI (e.g. msauth.com.yourcompany.app://auth)
    /// to ensure MSAL returns to the app without creating a loopback listener.
    /// Must also be registered in Azure AD B2C app registration + AndroidManifest/Info.plist.
    /// </summary>
    public static string? RedirectUriOverride { get; set; }

    /// <summary>Set by platform bootstrap to enable iOS keychain access</summary>
    public static bool IsiOS { get; set; }

    public static bool IsBrowser => OperatingSystem.IsBrowser();
    /// <summary>
    /// Null on Browser/WASM; SignInAsync, AcquireTokenSilentAsync and SignOutAsync branch on
    /// IsBrowser before using it.
    /// </summary>
    private readonly IPublicClientApplication _msalClient;
    /// <summary>
    /// Result of the last native token acquisition; IsAuthenticated, AccessToken and IdToken read
    /// from it, and CompleteLocalSignOut clears it.
    /// </summary>
    private AuthenticationResult? _authResult;

    /// <summary>
    /// Set by platform bootstraps. Registers the MSAL token cache persistence; awaited
    /// once before the first silent or interactive token operation.
    /// </summary>
    public static Func<IPublicClientApplication, Task>? TokenCachePersistenceHook { get; set; }

    private readonly object _cacheInitLock = new();
    /// <summary>
    /// The single cache-hook task, shared by every caller once created. It stays null while no hook
    /// is set, so a hook assigned later still runs on the next call.
    /// </summary>
    private Task? _cacheInit;

    private AuthService()
    {
        if (IsBrowser)
        {
            AppLog.Instance.Warn("Auth", "Browser/WASM detected — MSAL unavailable, auth disabled");
            _msalClient = null!; // no MSAL on WASM — JS interop used instead
            return;
        }

        var signInAuthority = B2CConstants.SignInAuthority;
        // Without an override MSAL redirects to a loopback listener on localhost, which is what
        // the interactive timeout below releases.
        var redirectUri = RedirectUriOverride ?? "http://localhost";

        AppLog.Instance.Info("Auth", $"B2C Authority: {signInAuthority}");
        AppLog.Instance.Info("Auth", $"ClientId: 00000000-0000-0000-0000-000000000000");
        AppLog.Instance.Info("Auth", $"RedirectUri: {redirectUri}");

        var builder = PublicClientApplicationBuilder
            .Create("00000000-0000-0000-0000-000000000000")
            .WithB2CAuthority(signInAuthority)
            .WithRedirectUri(redirectUri)
            .WithHttpClientFactory(new BackendRedirectMsalHttpClientFactory());

        var parentFunc = ParentActivityOrWindowFunc;
        if (parentFunc is not null)
            builder = builder.WithParentActivityOrWindow(parentFunc);

        if (IsiOS)
            builder = builder.WithIosKeychainSecurityGroup("com.microsoft.adalcache");

        _msalClient = builder.Build();
    }

    /// <summary>
    /// Hooks the persistent token cache exactly once before MSAL uses it.
    /// </summary>
    private Task EnsureTokenCacheAsync()
    {
        var hook = TokenCachePersistenceHook;
        if (hook is null || _msalClient is null) return Task.CompletedTask;
        Task init;
        // The lock makes concurrent first callers share one task instead of running the hook
        // twice. Because RunCacheHookAsync swallows failures, the stored task completes normally
        // and a failed hook is never retried.
        lock (_cacheInitLock) init = _cacheInit ??= RunCacheHookAsync(hook);
        return init;
    }

    private async Task RunCacheHookAsync(Func<IPublicClientApplication, Task> hook)
    {
        try
        {
            await hook(_msalClient!);
            AppLog.Instance.Info("Auth", "Persistent token cache registered");
        }
        catch (Exception ex)
        {
            // Fail open — an in-memory cache for this session is still better than crashing.
            AppLog.Instance.Warn("Auth", $"Token cache persistence unavailable — sign-in won't survive restarts: {ex.Message}");
        }
    }

    /// <summary>
    /// An interactive sign-in holds a loopback listener until the browser redirects back.
    /// Caps that at five minutes so a lost redirect always releases the listener.
    /// </summary>
    private static readonly TimeSpan InteractiveTimeout = TimeSpan.FromMinutes(5);
    private CancellationTokenSource? _pendingInteractive;

    private async Task<AuthenticationResult> ExecuteInteractiveAsync(
        AcquireTokenInteractiveParameterBuilder builder, CancellationToken ct)
    {
        // A fresh sign-in supersedes any from an earlier call so they can't collide on the port.
        try { _pendingInteractive?.Cancel(); } catch (ObjectDisposedException) { }

        // The linked source is cancelled by the caller's token, by InteractiveTimeout, or by a
        // later call or OnAppShutdown through _pendingInteractive. It is disposed when this method
        // returns, which is why a cancel on a stale reference catches ObjectDisposedException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(InteractiveTimeout);
        _pendingInteractive = timeout;
        try
        {
            return await builder.ExecuteAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached when cancellation came from the cap, a superseding call or shutdown rather
            // than from the caller. A caller-cancelled token skips this filter, and the original
            // exception propagates.
            AppLog.Instance.Warn("Auth", $"Interactive sign-in abandoned — cancelled after {InteractiveTimeout.TotalMinutes:0} min to release the loopback listener");
            throw new OperationCanceledException("Sign-in was cancelled.");
        }
        finally
        {
            // Clears the field only if no newer call has replaced it, so an older call finishing
            // late cannot leave the newer sign-in uncancellable.
            if (ReferenceEquals(_pendingInteractive, timeout)) _pendingInteractive = null;
        }
    }

    /// <summary>Releases an interrupted interactive sign-in's loopback listener at shutdown.</summary>
    public static void OnAppShutdown() { try { _instance?._pendingInteractive?.Cancel(); } catch (ObjectDisposedException) { } }

    /// <summary>
    /// Native: true while the last result's ExpiresOn lies in the future, so it turns false at
    /// expiry without any call. Browser: true whenever an id token is held, with no expiry check.
    /// </summary>
    public bool IsAuthenticated
    {
        get
        {
            if (IsBrowser) return _browserIdToken is not null;
            return _authResult is not null && _authResult.ExpiresOn > DateTimeOffset.UtcNow;
        }
    }

    public string? AccessToken
    {
        get
        {
            if (IsBrowser) return _browserIdToken; // id_token is what the backend validates
            return _authResult?.AccessToken;
        }
    }

    public string? IdToken => IsBrowser ? _browserIdToken : _authResult?.IdToken;

    public B2CUserInfo? CurrentUser { get; private set; }

    /// <summary>
    /// Raised by SwitchOrganization only on an actual change, after the new id is saved and the API
    /// cache is cleared.
    /// </summary>
    public event EventHandler<OrganizationChangedEventArgs>? OrganizationChanged;

    /// <summary>
    /// Incremented once per actual switch with Interlocked and read with Volatile. It starts at
    /// zero and sign-out does not reset it.
    /// </summary>
    private int _organizationGeneration;

    public int OrganizationGeneration => Volatile.Read(ref _organizationGeneration);

    public bool IsSupervisor => CurrentUser?.IsSupervisor ?? false;
    /// <summary>
    /// A supervisor passes regardless of scopes; anyone else needs this exact scope string in the
    /// list.
    /// </summary>
    public bool CanManageCustomers => IsSupervisor || CurrentUser?.Scopes.Contains("customer-management.read") == true;
    public bool CanManageTickets => CurrentUser?.CanManageTickets ?? false;
    public bool CanManageUsers => CurrentUser?.CanManageUsers ?? false;

    // ── Sign In ──────────────────────────────────────────────
    public async Task<B2CUserInfo?> SignInAsync(CancellationToken ct = default)
    {
        if (IsBrowser) return await SignInBrowserAsync(ct);

        // Register the persistent token cache once, before any MSAL call.
        await EnsureTokenCacheAsync();

        try
        {
            // Only accounts for the sign-in policy are considered, and the first one is used; with
            // none, the flow goes straight to interactive.
            var accounts = await _msalClient!.GetAccountsAsync(B2CConstants.SignInPolicy);
            var account = accounts.FirstOrDefault();

            if (account is not null)
            {
                try
                {
                    AppLog.Instance.Info("Auth", "Attempting silent token acquisition...");
                    _authResult = await _msalClient
                        .AcquireTokenSilent(B2CConstants.Scopes, account)
                        .WithB2CAuthority(B2CConstants.SignInAuthority)
                        .ExecuteAsync(ct);
                    // Silent results also pass through ApplySavedOrganization, so an organization
                    // chosen earlier survives restarts instead of reverting to the token's claim.
                    CurrentUser = ApplySavedOrganization(ParseIdToken(_authResult));
                    AppLog.Instance.Info("Auth", $"Silent sign-in OK — user={CurrentUser.Email} org={CurrentUser.OrganizationId} expires={_authResult.ExpiresOn:HH:mm:ss}");
                    SignedIn?.Invoke(CurrentUser, false);    // silent — defer watch pairing
                    return CurrentUser;
                }
                catch (MsalUiRequiredException) { /* fall through to interactive */ }
            }

            AppLog.Instance.Info("Auth", "Starting interactive sign-in...");
            AppLog.Instance.Info("Auth", $"ParentActivityOrWindowFunc is null? {ParentActivityOrWindowFunc is null}");
            if (ParentActivityOrWindowFunc is not null)
            {
                var parent = ParentActivityOrWindowFunc();
                AppLog.Instance.Info("Auth", $"Parent activity type: {parent?.GetType().FullName ?? "NULL"}");
            }

            AcquireTokenInteractiveParameterBuilder builder = _msalClient.AcquireTokenInteractive(B2CConstants.Scopes)
                .WithB2CAuthority(B2CConstants.SignInAuthority);

            // iOS forces the system browser and attaches a parent only when one is available, so a
            // null parent is tolerated here but throws on other platforms.
            if (IsiOS)
            {
                AppLog.Instance.Info("Auth", "iOS: using system browser flow");
                builder = builder.WithUseEmbeddedWebView(false);
                if (ParentActivityOrWindowFunc is not null)
                {
                    var parent = ParentActivityOrWindowFunc();
                    if (parent is not null)
                        builder = builder.WithParentActivityOrWindow(parent);
                }
            }
            else if (ParentActivityOrWindowFunc is not null)
            {
                var parent = ParentActivityOrWindowFunc();
                Console.WriteLine($"[AUTH] Parent activity resolved type: {parent?.GetType().FullName ?? "NULL"}");
                AppLog.Instance.Info("Auth", $"Parent activity resolved type: {parent?.GetType().FullName ?? "NULL"}");
                if (parent is null)
                    throw new InvalidOperationException("Android sign-in requires a current Activity, but ParentActivityOrWindowFunc returned null.");
                builder = builder.WithParentActivityOrWindow(parent).WithUseEmbeddedWebView(false);
            }

            // Caller cancellation or the five-minute cap surfaces as OperationCanceledException,
            // which the catch clauses below do not intercept.
            _authResult = await ExecuteInteractiveAsync(builder, ct);
            CurrentUser = ApplySavedOrganization(ParseIdToken(_authResult));
            AppLog.Instance.Info("Auth", $"Interactive sign-in OK — user={CurrentUser.Email} org={CurrentUser.OrganizationId} expires={_authResult.ExpiresOn:HH:mm:ss}");
            SignedIn?.Invoke(CurrentUser, true);     // interactive — offer pairing
            return CurrentUser;
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            // MSAL's user-cancel error becomes OperationCanceledException, so callers handle every
            // cancellation one way; _authResult and CurrentUser keep their previous values.
            AppLog.Instance.Warn("Auth", "Sign-in cancelled by user");
            throw new OperationCanceledException("Sign-in was cancelled by the user.", ex);
        }
        // AADB2C90118: user clicked "Forgot your password?" during sign-in — redirect to password reset
        catch (MsalServiceException ex) when (ex.Message.Contains("AADB2C90118"))
        {
            // B2C reports the forgot-password choice as a service error with this code. The reset
            // flow's result becomes the sign-in result, and its own exceptions are not caught by
            // this try.
            AppLog.Instance.Info("Auth", "User requested password reset");
            return await ResetPasswordAsync(ct);
        }
    }

    // ── Password Reset ───────────────────────────────────────
    public async Task<B2CUserInfo?> ResetPasswordAsync(CancellationToken ct = default)
    {
        // Mirrors the interactive half of SignInAsync against the password reset authority, with
        // no silent attempt first; success counts as an interactive sign-in.
        await EnsureTokenCacheAsync();

        AcquireTokenInteractiveParameterBuilder builder = _msalClient!
            .AcquireTokenInteractive(B2CConstants.Scopes)
            .WithB2CAuthority(B2CConstants.PasswordResetAuthority);

        if (IsiOS)
        {
            AppLog.Instance.Info("Auth", "iOS: password reset using system browser flow");
            builder = builder.WithUseEmbeddedWebView(false);
            if (ParentActivityOrWindowFunc is not null)
            {
                var parent = ParentActivityOrWindowFunc();
                if (parent is not null)
                    builder = builder.WithParentActivityOrWindow(parent);
            }
        }
        else if (ParentActivityOrWindowFunc is not null)
        {
            var parent = ParentActivityOrWindowFunc();
            Console.WriteLine($"[AUTH] Password reset parent activity resolved type: {parent?.GetType().FullName ?? "NULL"}");
            AppLog.Instance.Info("Auth", $"Password reset parent type: {parent?.GetType().FullName ?? "NULL"}");
            if (parent is null)
                throw new InvalidOperationException("Android password reset requires a current Activity, but ParentActivityOrWindowFunc returned null.");
            builder = builder.WithParentActivityOrWindow(parent).WithUseEmbeddedWebView(false);
        }

        _authResult = await ExecuteInteractiveAsync(builder, ct);
        CurrentUser = ApplySavedOrganization(ParseIdToken(_authResult));
        SignedIn?.Invoke(CurrentUser, true);         // interactive — offer pairing
        return CurrentUser;
    }

    // ── Acquire Token Silently (for API calls) ───────────────
    public async Task<string?> AcquireTokenSilentAsync(CancellationToken ct = default)
    {
        // Returns a token for API calls, or null when no cached account exists or MSAL needs user
        // interaction. It never opens a sign-in window and raises no SignedIn event.
        if (IsBrowser) return await AcquireTokenSilentBrowserAsync(ct);

        // Register the persistent cache before MSAL reads it — see SignInAsync.
        await EnsureTokenCacheAsync();

        try
        {
            var accounts = await _msalClient!.GetAccountsAsync(B2CConstants.SignInPolicy);
            if (accounts.FirstOrDefault() is not { } account) return null;

            _authResult = await _msalClient
                .AcquireTokenSilent(B2CConstants.Scopes, account)
                .WithB2CAuthority(B2CConstants.SignInAuthority)
                .ExecuteAsync(ct);
            // Each refresh replaces CurrentUser with a new object. An organization picked through
            // SwitchOrganization persists because it was saved to preferences, but references to
            // the old object keep old values.
            CurrentUser = ApplySavedOrganization(ParseIdToken(_authResult));
            return _authResult.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            return null; // requires interactive sign-in
        }
    }

    // ── Sign Out ─────────────────────────────────────────────
    public async Task SignOutAsync(bool revokeWatch = true, string reason = "requested")
    {
        // Capture who is being signed out BEFORE anything below clears it, so each
        // sign-out in the log can be attributed.
        var departing = CurrentUser;
        var who = departing is null ? "no active session" : $"user={departing.Email} org={departing.OrganizationId}";

        // Purge the API's response cache so the next account is not served
        // the previous account's cached responses.
        ApiService.Instance.ClearCache();

        // Stays zero on the browser path, which only calls the interop logout.
        var removedAccounts = 0;
        if (IsBrowser)
        {
            await MsalJsInterop.LogoutAsync();
        }
        else
        {
            // Ensure the cache hook has run before we touch the cache.
            await EnsureTokenCacheAsync();

            // Removes every account, not just those for the sign-in policy, so the next
            // SignInAsync finds none and goes interactive.
            var accounts = await _msalClient!.GetAccountsAsync();
            foreach (var account in accounts)
            {
                await _msalClient.RemoveAsync(account);
                removedAccounts++;
            }
        }
        AppLog.Instance.Info("Auth", $"Signed out ({reason}) — {who}; {removedAccounts} cached account(s) removed, " +
            $"so the next sign-in is interactive. The selected organization is kept; " +
            $"the paired watch is {(revokeWatch ? "revoked" : "left paired")}.");

        // Runs last, so SessionEnded handlers see the caches already purged. An exception from
        // RemoveAsync or the interop logout skips it and leaves the in-memory session intact.
        CompleteLocalSignOut(revokeWatch);
    }

    /// <summary>
    /// Clears the in-memory session state and announces the end of the session.
    /// </summary>
    internal void CompleteLocalSignOut(bool revokeWatch)
    {
        // Unlike SignOutAsync, touches neither MSAL's cache nor the API cache, so a later
        // SignInAsync can still succeed silently from the cached account.
        _authResult = null;
        _browserIdToken = null;
        CurrentUser = null;
        // The saved organization is intentionally kept.
        SessionEnded?.Invoke(revokeWatch);
    }

    /// <summary>
    /// Missing claims become empty strings. The user id falls back from oid to sub, and the display
    /// name from name to the account's username. ExpiresOn comes from the token result, not from
    /// the id token.
    /// </summary>
    private static B2CUserInfo ParseIdToken(AuthenticationResult result)
    {
        var handler = new JwtSecurityTokenHandler();
        var jwt = handler.ReadJwtToken(result.IdToken);
        var claims = FirstClaimByType(jwt.Claims);

        return new B2CUserInfo
        {
            UserId = claims.GetValueOrDefault("oid") ?? claims.GetValueOrDefault("sub") ?? "",
            Email = GetEmail(claims),
            FirstName = claims.GetValueOrDefault("given_name") ?? "",
            LastName = claims.GetValueOrDefault("family_name") ?? "",
            DisplayName = claims.GetValueOrDefault("name") ?? result.Account?.Username ?? "",
            OrganizationId = claims.GetValueOrDefault("extension_organizationId") ?? "",
            RawIdToken = result.IdToken,
            ExpiresOn = result.ExpiresOn,
            Scopes = ParseScopes(claims)
        };
    }

    /// <summary>
    /// Claims keyed by type, compared case-insensitively. A type that repeats (an array claim such
    /// as emails) keeps its first value.
    /// </summary>
    internal static Dictionary<string, string> FirstClaimByType(IEnumerable<System.Security.Claims.Claim> claims) =>
        claims.GroupBy(c => c.Type, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits the space-separated extension_customClaims value, e.g. "super.admin
    /// user-management.write " gives super.admin and user-management.write. A missing claim gives
    /// an empty list, which grants no permissions.
    /// </summary>
    private static IReadOnlyList<string> ParseScopes(Dictionary<string, string> claims)
        => (claims.GetValueOrDefault("extension_customClaims") ?? "")
            .Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Used by the browser path, where these scopes replace the interop user's. A token that fails
    /// to parse yields no scopes instead of an exception.
    /// </summary>
    private static IReadOnlyList<string> ParseScopesFromIdToken(string idToken)
    {
        try
        {
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var claims = FirstClaimByType(handler.ReadJwtToken(idToken).Claims);
            return ParseScopes(claims);
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Mutates and returns the same user. A non-blank saved organization overrides the token's,
    /// e.g. token org A with saved B ends as B; with nothing saved, the token's value, possibly
    /// empty, stays.
    /// </summary>
    private static B2CUserInfo ApplySavedOrganization(B2CUserInfo user)
    {
        var tokenOrg = user.OrganizationId;
        var saved = ReadSavedOrganization(user.UserId);

        if (!string.IsNullOrWhiteSpace(saved))
            user.OrganizationId = saved;

        AppLog.Instance.Info("Auth",
            $"Organization for user {user.UserId}: saved={saved ?? "(none)"}, " +
            $"token={(tokenOrg.Length == 0 ? "(none)" : tokenOrg)} -> using {user.OrganizationId}");
        return user;
    }

    /// <summary>
    /// Checks the per-user key first. Failing that, a value under the older shared key is copied to
    /// this user's key and the shared key removed, so only the first user read after that inherits
    /// it. A blank user id returns null without touching preferences.
    /// </summary>
    private static string? ReadSavedOrganization(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return null;

        var prefs = PreferencesService.Instance;
        var perUser = prefs.GetString(PreferenceKeys.SelectedOrganization(userId));
        if (!string.IsNullOrWhiteSpace(perUser))
            return perUser;

        var legacy = prefs.GetString("selected_organization_id");
        if (string.IsNullOrWhiteSpace(legacy))
            return null;

        prefs.SetString(PreferenceKeys.SelectedOrganization(userId), legacy);
        prefs.Remove("selected_organization_id");
        return legacy;
    }

    private static void SaveSelectedOrganization(string userId, string organizationId)
    {
        // With a blank user id or a failed write, the choice lives only in memory for this
        // session.
        if (string.IsNullOrWhiteSpace(userId))
        {
            AppLog.Instance.Warn("Auth", "Organization switched without a user id — the choice is not being saved, so the next launch will open in the token's organization.");
            return;
        }
        var key = PreferenceKeys.SelectedOrganization(userId);
        var ok = PreferencesService.Instance.SetString(key, organizationId);
        if (ok) AppLog.Instance.Info("Auth", $"Organization {organizationId} saved for user {userId}");
        else AppLog.Instance.Error("Auth", $"Organization {organizationId} could not be saved for user {userId} — the next launch will open in the token's organization.");
    }

    /// <summary>
    /// Blank ids and a missing signed-in user throw. The same id, compared ordinally, returns
    /// without bumping the generation or raising the event; otherwise the steps run in order:
    /// update, increment, save, clear cache, raise.
    /// </summary>
    public void SwitchOrganization(string organizationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);

        var user = CurrentUser
            ?? throw new InvalidOperationException("User is not authenticated.");

        var previous = user.OrganizationId;

        if (string.Equals(previous, organizationId, StringComparison.Ordinal))
            return;

        user.OrganizationId = organizationId;
        int gen = Interlocked.Increment(ref _organizationGeneration);
        AppLog.Instance.Info("Auth", $"Organization switched {previous} -> {organizationId} (generation {gen}).");
        SaveSelectedOrganization(user.UserId, organizationId);
        // Purge the API response cache BEFORE announcing — a reload kicked off by
        // OrganizationChanged must not be served the previous organization's data.
        ApiService.Instance.ClearCache();
        OrganizationChanged?.Invoke(this, new OrganizationChangedEventArgs(previous, organizationId));
    }

    private static string GetEmail(Dictionary<string, string> claims)
    {
        if (claims.TryGetValue("emails", out var emails))
        {
            return emails.Trim('[', ']', '"', ' ');
        }

        return claims.GetValueOrDefault("email") ?? "";
    }

    // ── Browser/WASM helpers ─────────────────────────────────
    private string? _browserIdToken;

    /// <summary>
    /// Browser sign-in keeps only the id token, which AccessToken and IdToken both return, and
    /// takes the scopes from it. Unlike the native flow, it raises no SignedIn event.
    /// </summary>
    private async Task<B2CUserInfo?> SignInBrowserAsync(CancellationToken ct)
    {
        var (interopUser, idToken) = await MsalJsInterop.SignInPopupAsync(ct);
        var user = ApplySavedOrganization(interopUser);
        user.Scopes = ParseScopesFromIdToken(idToken);
        _browserIdToken = idToken;
        CurrentUser = user;
        return user;
    }

    private async Task<string?> AcquireTokenSilentBrowserAsync(CancellationToken ct)
    {
        var result = await MsalJsInterop.AcquireTokenSilentAsync(ct);
        // A null interop result means no silent session: it returns null and leaves the current
        // state unchanged.
        if (result is null) return null;
        var (interopUser, idToken) = result.Value;
        var user = ApplySavedOrganization(interopUser);
        user.Scopes = ParseScopesFromIdToken(idToken);
        _browserIdToken = idToken;
        CurrentUser = user;
        return idToken;
    }
}
