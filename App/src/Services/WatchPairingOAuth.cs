using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace App.Services;

/// <summary>
/// System-browser + PKCE auth for the watch's own identity, token acquisition only.
/// The watch holds a self-managed refresh token, granted with the same redirect URI
/// as the phone app, and shares no token cache with the phone.
/// </summary>
public static class WatchPairingOAuth
{
    // The same redirect URI as the phone app's registration.
    public static string RedirectUri => B2CConstants.iOSRedirectUri;

    // The custom URI scheme the callback arrives on.
    public static string CallbackScheme => "msal" + B2CConstants.ClientId;

    /// <summary>
    /// Both endpoints share the sign-in authority, so the code is redeemed at the token endpoint of
    /// the same authority that issued it.
    /// </summary>
    private static string AuthorizeEndpoint =>
        B2CConstants.SignInAuthority + "/oauth2/v2.0/authorize";
    private static string TokenEndpoint =>
        B2CConstants.SignInAuthority + "/oauth2/v2.0/token";
    /// <summary>
    /// Scopes go as one space-separated parameter. The same string is sent in the authorize URL and
    /// in both token requests.
    /// </summary>
    private static string Scope => string.Join(' ', B2CConstants.Scopes);

    /// <summary>A cryptographically random PKCE verifier (once per attempt).</summary>
    public static (string Verifier, string Challenge) CreatePkcePair()
    {
        // 32 random bytes encode to a 43-character verifier (44 base64 characters minus one '='),
        // which is within PKCE's allowed verifier length.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The S256 challenge is SHA-256 over the verifier's ASCII text, base64url without padding;
        // the 32 hash bytes give 43 characters. The verifier itself must be kept for
        // ExchangeCodeAsync.
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    /// <summary>
    /// 16 random bytes give a 22-character URL-safe value.
    /// </summary>
    public static string CreateState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>The watch-mode authorize URL. promptNone requests a silent
    /// attempt (prompt=none); a non-empty loginHint is passed as login_hint.</summary>
    public static string BuildAuthorizeUrl(
        string codeChallenge, string state, bool promptNone, string? loginHint)
    {
        var url = new StringBuilder(AuthorizeEndpoint);
        url.Append("?client_id=").Append(Uri.EscapeDataString(B2CConstants.ClientId));
        // response_mode=query asks for the code in the query string, which ParseCallback reads
        // first.
        url.Append("&response_type=code&response_mode=query");
        url.Append("&redirect_uri=").Append(Uri.EscapeDataString(RedirectUri));
        url.Append("&scope=").Append(Uri.EscapeDataString(Scope));
        url.Append("&code_challenge=").Append(Uri.EscapeDataString(codeChallenge));
        url.Append("&code_challenge_method=S256");
        url.Append("&state=").Append(Uri.EscapeDataString(state));
        if (promptNone) url.Append("&prompt=none");
        // Null and empty hints both leave out login_hint.
        if (!string.IsNullOrEmpty(loginHint))
            url.Append("&login_hint=").Append(Uri.EscapeDataString(loginHint));
        return url.ToString();
    }

    /// <summary>Parses the redirect back into the browser: uses the query,
    /// or the fragment when there is no query.</summary>
    public static Dictionary<string, string> ParseCallback(Uri callback)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The query wins whenever it is present; the fragment is read only when the query is
        // empty.
        string data = !string.IsNullOrEmpty(callback.Query)
            ? callback.Query
            : callback.Fragment;
        foreach (var pair in data.TrimStart('?', '#')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = pair.IndexOf('=');
            // Pairs with no '=' or an empty key are skipped. Only the first '=' splits, so a value
            // keeps any later '='. A repeated key keeps its last value, matched without regard to
            // case.
            if (i <= 0) continue;
            result[Uri.UnescapeDataString(pair[..i])] =
                Uri.UnescapeDataString(pair[(i + 1)..]);
        }
        return result;
    }

    /// <summary>Code → tokens.
    /// Null on failure — caller decides backoff vs. retry.</summary>
    public static async Task<WatchCredentials?> ExchangeCodeAsync(
        string code, string codeVerifier, CancellationToken ct = default)
    {
        using var http = new HttpClient(new BackendRedirectHandler());
        var body = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = B2CConstants.ClientId,
            ["code"] = code,
            ["redirect_uri"] = RedirectUri,
            ["code_verifier"] = codeVerifier,
            ["scope"] = Scope,
        };
        using var resp = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(body), ct);
        string json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            AppLog.Instance.Warn("WatchPair",
                $"Token exchange failed HTTP {(int)resp.StatusCode}: {Truncate(json)}");
            return null;
        }
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? refresh = GetString(root, "refresh_token");
        if (string.IsNullOrEmpty(refresh))
        {
            // A missing refresh token means offline access was not granted —
            // treated as failure.
            AppLog.Instance.Warn("WatchPair",
                "Token exchange returned no refresh_token (offline_access not granted?)");
            return null;
        }
        // The id_token-specific lifetime is preferred over expires_in. Either may be a JSON number
        // or a numeric string, and when both are absent the lifetime is null.
        return new WatchCredentials(
            refresh,
            GetString(root, "id_token"),
            GetNumber(root, "id_token_expires_in") ?? GetNumber(root, "expires_in"));
    }

    /// <summary>Redeems the watch's own refresh token once and returns the rotated
    /// credentials (keeping the old refresh token when none comes back).
    /// Returns null when the exchange fails.</summary>
    public static async Task<WatchCredentials?> ValidateAndRotateAsync(
        string refreshToken, CancellationToken ct = default)
    {
        using var http = new HttpClient(new BackendRedirectHandler());
        var body = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = B2CConstants.ClientId,
            ["refresh_token"] = refreshToken,
            ["scope"] = Scope,
        };
        using var resp = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(body), ct);
        string json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // This failure goes to both the app log and the wearable log, so it also appears in
            // the watch diagnostics export.
            AppLog.Instance.Warn("WatchPair",
                $"Lineage validation refresh failed HTTP {(int)resp.StatusCode}: {Truncate(json)}");
            WearableLog.Instance.LogError("watch-pairing",
                $"Validation refresh failed HTTP {(int)resp.StatusCode}: {Truncate(json)}");
            return null;
        }
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // When the response carries no new refresh_token, the passed-in token is returned
        // unchanged, so the result always holds a refresh token.
        string? rotated = GetString(root, "refresh_token") ?? refreshToken;
        return new WatchCredentials(
            rotated,
            GetString(root, "id_token"),
            GetNumber(root, "id_token_expires_in") ?? GetNumber(root, "expires_in"));
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static double? GetNumber(JsonElement root, string name) =>
        !root.TryGetProperty(name, out var el) ? null :
        el.ValueKind == JsonValueKind.Number ? el.GetDouble()
            : el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), out var d) ? d : null;

    /// <summary>
    /// Keeps log lines bounded: a 1000-character body is logged as its first 300 characters plus
    /// '…'.
    /// </summary>
    private static string Truncate(string s) => s.Length > 300 ? s[..300] + "…" : s;

    public sealed record WatchCredentials(
        string RefreshToken, string? IdToken, double? ExpiresInSeconds);
}
