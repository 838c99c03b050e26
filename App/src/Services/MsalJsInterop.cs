using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Services;

namespace App.Services;

/// <summary>
/// C#-side wrapper around MSAL.js JavaScript interop.
/// Calls JS module functions via JSImport, resolved against the msalInterop ES module
/// that is imported on initialization.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("browser")]
public static partial class MsalJsInterop
{
    /// <summary>
    /// Set only after both the module import and the JS initialize call finish, so a failed attempt
    /// is retried on the next call.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Initializes MSAL.js with the B2C configuration.
    /// </summary>
    public static async Task InitializeAsync()
    {
        if (_initialized) return;

        // Load and initialize the MSAL.js module
        await JSHost.ImportAsync("msalInterop", "./msalInterop.js");
        // This must come after the import, because getOrigin resolves against the msalInterop
        // module. The page origin becomes the redirect URI.
        var redirectUri = GetCurrentOrigin();

        JsInitialize(
            B2CConstants.ClientId,
            B2CConstants.SignInAuthority, // Same authority used for sign-in and sign-up
            redirectUri,
            "sample-tenant.b2clogin.example"); // knownAuthorities — lets MSAL.js trust custom-domain B2C endpoints

        _initialized = true;
        AppLog.Instance.Info("Auth", $"MSAL.js initialized — redirect={redirectUri}");
    }

    /// <summary>
    /// Signs in with B2C Sign-In/Sign-Up policy via popup.
    /// Returns user info and ID token.
    /// </summary>
    public static async Task<(B2CUserInfo User, string IdToken)> SignInPopupAsync(CancellationToken ct = default)
    {
        await InitializeAsync();

        // Scopes cross the interop boundary as a single JSON string.
        var scopesJson = JsonSerializer.Serialize(B2CConstants.Scopes);
        var resultJson = await JsLoginPopup(scopesJson);

        var result = JsonSerializer.Deserialize<MsalTokenResult>(resultJson)
            ?? throw new InvalidOperationException("MSAL.js returned null result");

        // Parse the ID token for user claims
        var user = ParseIdToken(result.idToken ?? "");

        AppLog.Instance.Info("Auth", $"MSAL.js sign-in OK — user={user.Email}");

        return (user, result.idToken ?? "");
    }

    /// <summary>
    /// Silently acquires a token for the signed-in account.
    /// </summary>
    public static async Task<(B2CUserInfo User, string IdToken)?> AcquireTokenSilentAsync(CancellationToken ct = default)
    {
        await InitializeAsync();

        var scopesJson = JsonSerializer.Serialize(B2CConstants.Scopes);
        var resultJson = await JsAcquireTokenSilent(scopesJson);

        // An empty result means no token could be acquired silently. Null is returned and nothing
        // is parsed.
        if (string.IsNullOrEmpty(resultJson))
            return null;

        var result = JsonSerializer.Deserialize<MsalTokenResult>(resultJson);
        if (result?.idToken == null)
            return null;

        var user = ParseIdToken(result.idToken);
        return (user, result.idToken);
    }

    /// <summary>
    /// Logs out from B2C.
    /// </summary>
    public static async Task LogoutAsync()
    {
        // Without initialization the msalInterop module was never imported, so the logout import
        // could not resolve.
        if (!_initialized) return;
        await JsLogout();
    }

    // ---- JSImport declarations (resolved against the msalInterop ES module) ----

    [JSImport("initialize", "msalInterop")]
    private static partial void JsInitialize(string clientId, string authority, string redirectUri, string knownAuthority);

    [JSImport("loginPopup", "msalInterop")]
    [return: JSMarshalAs<JSType.Promise<JSType.String>>]
    private static partial Task<string> JsLoginPopup(string scopesJson);

    [JSImport("acquireTokenSilent", "msalInterop")]
    [return: JSMarshalAs<JSType.Promise<JSType.String>>]
    private static partial Task<string> JsAcquireTokenSilent(string scopesJson);

    [JSImport("logout", "msalInterop")]
    [return: JSMarshalAs<JSType.Promise<JSType.Void>>]
    private static partial Task JsLogout();

    [JSImport("getOrigin", "msalInterop")]
    private static partial string GetCurrentOrigin();

    // ---- Parse JWT ID token for user claims ----

    private static B2CUserInfo ParseIdToken(string idToken)
    {
        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        // Throws when the string is not a well-formed JWT, so sign-in fails instead of producing a
        // user.
        var token = handler.ReadJwtToken(idToken);
        var claims = AuthService.FirstClaimByType(token.Claims);

        // UserId prefers "oid" and falls back to "sub". A missing claim becomes an empty string,
        // never null.
        return new B2CUserInfo
        {
            UserId = claims.GetValueOrDefault("oid") ?? claims.GetValueOrDefault("sub") ?? "",
            Email = GetEmail(claims),
            FirstName = claims.GetValueOrDefault("given_name") ?? "",
            LastName = claims.GetValueOrDefault("family_name") ?? "",
            DisplayName = claims.GetValueOrDefault("name") ?? "",
            OrganizationId = claims.GetValueOrDefault("extension_organizationId") ?? "",
            RawIdToken = idToken,
            ExpiresOn = token.ValidTo != DateTime.MinValue
                ? new DateTimeOffset(token.ValidTo)
                : DateTimeOffset.UtcNow.AddHours(1)
        };
    }

    private static string GetEmail(Dictionary<string, string> claims)
    {
        // B2C puts emails as an array claim ["x@y.com"]. Fall back to the single email claim.
        if (claims.TryGetValue("emails", out var emails))
            return emails.Trim('[', ']', '"', ' ');
        return claims.GetValueOrDefault("email") ?? "";
    }

    /// <summary>JSON result from MSAL.js loginPopup / acquireTokenSilent</summary>
    private class MsalTokenResult
    {
        /// <summary>
        /// The lower-case names mirror the JSON keys exactly. System.Text.Json matches names
        /// case-sensitively by default, so renamed properties would stay null.
        /// </summary>
        public string? idToken { get; set; }
        public string? accessToken { get; set; }
        public string? expiresOn { get; set; }
        public string? accountId { get; set; }
    }
}
