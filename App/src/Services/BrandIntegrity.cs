using System.Reflection;

namespace App.Services;

/// <summary>
/// Ties the embedded integration brand to the shared desktop application's executable name so a mismatched build can be caught and highlighted.
/// </summary>
/// <remarks>
/// App.dll is shared across all brand builds, so a brand-less <c>dotnet build src/App/App.csproj</c>
/// (or any dotnet test run, which builds project references without forwarding the brand) rewrites it
/// with the default. The launched brand head then loads App.dll built with a different <c>Brand=</c> and
/// calls B2C with the wrong policy - sign-in succeeds against the wrong user flow and every API call
/// 401s with no organization claim.
/// </remarks>
public static class BrandIntegrity
{
    /// <summary>The brand an entry assembly is expected to be built with, or null for an unrecognized head.</summary>
    public static string? BrandForEntryAssembly(string? entryAssemblyName) => entryAssemblyName switch
    {
        "LanretroHub" => "lanretro",
        "LanbeLor" => "velmeto",
        "LorleLor" => "normetia",
        _ => null,
    };

    /// <summary>The Brand embedded in this App.dll build, or null when unset.</summary>
    public static string? BakedBrand =>
        typeof(BrandIntegrity).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(candidate => candidate.Key == "Brand")?.Value;

    /// <summary>
    /// The diagnostic message, or null when the build is coherent (or the head is unrecognized).
    /// Injectable so the test suite can pin the detection without mutating the metadata attribute.
    /// </summary>
    public static string? Mismatch(string? entryAssemblyName, string? bakedBrand)
    {
        // Head names match exactly and case-sensitively, so "lanretrohub" is unrecognised.
        var expectedBrand = BrandForEntryAssembly(entryAssemblyName);
        // Only a recognised head with a non-blank baked brand is checked. An unknown head or a
        // blank brand produces no message.
        if (expectedBrand is null || string.IsNullOrWhiteSpace(bakedBrand))
            return null;

        // The comparison ignores case, so Brand=Lanretro still matches the "LanretroHub" head.
        if (string.Equals(expectedBrand, bakedBrand, StringComparison.OrdinalIgnoreCase))
            return null;

        return $"Brand mismatch: {entryAssemblyName}.exe is the '{expectedBrand}' head, but App.dll was " +
               $"built with Brand='{bakedBrand}', so sign-in uses the '{bakedBrand}' B2C user flow " +
               $"and every API call will 401 with no organization. A brand-less build of App.csproj " +
               $"(dotnet build src/App/App.csproj, or any dotnet test run) rewrites the shared " +
               $"App.dll with the default. Rebuild with -p:Brand={expectedBrand} (run-{expectedBrand}.ps1).";
    }

    /// <summary>
    /// Logs a mismatch at startup as an error, or the brand in use when the build is coherent.
    /// </summary>
    public static void Verify()
    {
        // GetEntryAssembly can return null. A null name counts as an unrecognised head, so nothing
        // is flagged and the log shows "unknown".
        var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
        // This reads the same Brand metadata key that B2CConstants uses to pick the sign-in
        // policy.
        var bakedBrand = BakedBrand;

        if (Mismatch(entryAssemblyName, bakedBrand) is { } message)
        {
            // The mismatch is logged, not thrown: startup carries on with the mismatched policy.
            AppLog.Instance.Error("Brand", message);
            return;
        }

        AppLog.Instance.Info("Brand", $"Brand '{bakedBrand ?? "unset"}' (head: {entryAssemblyName ?? "unknown"})");
    }
}
