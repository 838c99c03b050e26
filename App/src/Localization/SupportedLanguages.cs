using System.Globalization;

namespace App.Localization;

/// <summary>A language the app ships strings for: its BCP-47 tag and its own name for itself.</summary>
public sealed record SupportedLanguage(string Tag, string Endonym);

public static class SupportedLanguages
{
    public const string Default = "en";

    /// <summary>The languages offered in the language picker. Adding one is an entry here plus its strings.</summary>
    public static IReadOnlyList<SupportedLanguage> Offered { get; } =
    [
        new(Default, "English"),
    ];

    /// <summary>
    /// The offered language matching <paramref name="tag"/> (case-insensitive, "_" read as "-"),
    /// first exactly, then by its primary subtag ("en-GB" → "en"); null when none matches.
    /// </summary>
    public static string? Match(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        var wanted = tag.Trim().Replace('_', '-');
        var exact = Offered.FirstOrDefault(l => string.Equals(l.Tag, wanted, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact.Tag;
        var primary = wanted.Split('-')[0];
        return Offered.FirstOrDefault(l => string.Equals(l.Tag, primary, StringComparison.OrdinalIgnoreCase))?.Tag;
    }

    /// <summary>The offered language of the operating system's UI culture, or null when it is not offered.</summary>
    public static string? FromOperatingSystem()
    {
        var culture = CultureInfo.CurrentUICulture;
        return Match(culture.Name) ?? Match(culture.TwoLetterISOLanguageName);
    }
}
