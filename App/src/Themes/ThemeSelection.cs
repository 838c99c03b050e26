/*
 * Chooses a theme id: the first requested, embedded or legacy value holding non-whitespace text
 * wins, trimmed, and only when all three are blank does the brand's default apply.
 */
using System.Linq;
namespace App.Themes;

public static class ThemeSelection
{
    public static string Resolve(
        string? requestedTheme,
        string? embeddedTheme,
        string? legacyTheme,
        string? embeddedBrand)
    {
        return FirstNonEmpty(requestedTheme, embeddedTheme, legacyTheme)
               ?? DefaultForBrand(embeddedBrand);
    }

    /// <summary>
    /// Case and surrounding spaces are ignored; a null or unknown brand gets lanretro-light.
    /// </summary>
    public static string DefaultForBrand(string? brand) =>
        brand?.Trim().ToLowerInvariant() switch
        {
            "velmeto" => "velmeto",
            "normetia" => "normetia",
            "lanretro" => "lanretro-light",
            _ => "lanretro-light"
        };

    /// <summary>
    /// For example, null, "  " and " dark " yields "dark".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
