namespace App.Services;

/// <summary>
/// Resolves the shared API client's Azure AD B2C user flow (sign-in policy) from the embedded AssemblyMetadataAttribute <c>Brand=</c> per built App.dll brand.
/// </summary>
public static class B2CPolicyResolver
{
    public const string LegacySignInPolicy = "B2C_1_SignIn";
    public const string LanretroSignInPolicy = "B2C_1_Lanretro_SignIn";
    public const string NormeTiaSignInPolicy = "B2C_1_NormeTia_SignIn";

    /// <summary>Resolves the sign-in user flow name for a brand (defaults empty or unset to the legacy policy).</summary>
    /// <param name="brand">B2CConstants Brand embedded metadata.</param>
    public static string Resolve(string? brand)
    {
        // The brand is trimmed and lower-cased invariantly, so "LANRETRO" and " Lanretro " both
        // match. Null, empty and any other brand, such as "velmeto", get the legacy policy.
        return brand?.Trim().ToLowerInvariant() switch
        {
            "lanretro" => LanretroSignInPolicy,
            "normetia" => NormeTiaSignInPolicy,
            _ => LegacySignInPolicy
        };
    }

    /// <summary>Joins the common tenant authority base with a brand-specific user flow path.</summary>
    public static string AuthorityFor(string authorityBase, string? brand)
    {
        // The base is joined with a single '/', so it is expected to have no trailing slash.
        return $"{authorityBase}/{Resolve(brand)}";
    }
}
