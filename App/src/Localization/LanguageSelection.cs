namespace App.Localization;

/// <summary>Picks the UI language from the inputs the app has.</summary>
public static class LanguageSelection
{
    /// <summary>
    /// The explicit request (--language), then the saved choice, then the operating system's
    /// language, then English; each must be an offered language.
    /// </summary>
    public static string Resolve(string? requested, string? cached) =>
        SupportedLanguages.Match(requested)
        ?? SupportedLanguages.Match(cached)
        ?? SupportedLanguages.FromOperatingSystem()
        ?? SupportedLanguages.Default;

    /// <summary>The offered language a profile's language field names, or null when it names none.</summary>
    public static string? ResolveFromProfile(string? languageIso) => SupportedLanguages.Match(languageIso);
}
