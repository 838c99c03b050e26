using System.Reflection;

namespace App.Services;

/// <summary>
/// Brand-stable B2C identity. Secrets and credentials live in the deploy-time
/// Key Vault, never in any repo.
///
/// The same built binary is pointed at different B2C user flows per brand: each brand's embedded
/// <c>Brand</c> metadata names a policy, and the policy scopes the persona-user organization
/// claims. An unset brand keeps the default `B2C_1_SignIn` policy.
/// </summary>
public static class B2CConstants
{
    // Embedded release brand (the repo src/*/*.csproj sets an AssemblyMetadataAttribute, or overrides it via -p:Brand=).
    private static readonly string? EmbeddedBrand = typeof(B2CConstants).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(candidate => candidate.Key == "Brand")?.Value;

    public const string TenantName = "zenderia";
    public const string TenantDomain = "zenderia.onmicrosoft.com";
    public const string TenantId = "00000000-0000-0000-0000-000000000000";

    // App registration — all brand user flows use this one B2C application.
    public const string ClientId = "11111111-1111-1111-1111-111111111111";
    public const string RedirectUri = "http://localhost";
    /// <summary>
    /// Both mobile redirects embed ClientId after "msal", so changing ClientId means changing both.
    /// </summary>
    public static string AndroidRedirectUri => "msal11111111-1111-1111-1111-111111111111://auth";
    public static string iOSRedirectUri => "msal11111111-1111-1111-1111-111111111111://auth";

    // User flows. The sign-in policy is the single place the app decides
    // which identity a token is issued under; each per-brand user flow's
    // "Application claims" controls which organization claims step-1 tokens carry.
    // Lanretro and NormeTia are brand-specific names for their corresponding B2C flows.
    public static string SignInPolicy => B2CPolicyResolver.Resolve(EmbeddedBrand);
    /// <summary>
    /// Password reset is shared by every brand; only sign-in is resolved per brand.
    /// </summary>
    public const string PasswordResetPolicy = "b2c_1_passwordreset";

    // Authorities
    public static string AuthorityBase => "https://zenderia.b2clogin.com/tfp/zenderia.onmicrosoft.com";
    /// <summary>
    /// EmbeddedBrand is read once, when the type initialises, so this value is fixed for the
    /// process. A build with Brand "Lanretro" gets {AuthorityBase}/B2C_1_Lanretro_SignIn.
    /// </summary>
    public static string SignInAuthority => B2CPolicyResolver.AuthorityFor(AuthorityBase, EmbeddedBrand);
    public static string PasswordResetAuthority => $"{AuthorityBase}/{PasswordResetPolicy}";

    // Scopes — openid + offline_access + the app's own client ID as scope.
    public static string[] Scopes => ["openid", "offline_access", ClientId];
}
