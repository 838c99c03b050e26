using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace App.Localization;

/// <summary>
/// The app's UI strings, read from the <c>App.Localization.Strings</c> resources
/// (Localization/Strings.restext, English). An unknown key reads as <c>!Key!</c>.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    public static Localizer Instance { get; } = new();

    private readonly ResourceManager _resources = new("App.Localization.Strings", typeof(Localizer).Assembly);
    private CultureInfo _culture = CultureInfo.InvariantCulture;

    private Localizer() { }

    /// <summary>The canonical tag of the language in use, such as "en".</summary>
    public string CurrentLanguage { get; private set; } = SupportedLanguages.Default;

    public event EventHandler? LanguageChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] =>
        (string.IsNullOrEmpty(key) ? null : _resources.GetString(key, _culture)) ?? $"!{key}!";

    public string Format(string key, params object?[] args)
    {
        var template = this[key];
        try
        {
            return string.Format(_culture, template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    /// <summary>
    /// Switches the UI language; null or an unsupported tag falls back to the operating system's
    /// language, then English.
    /// </summary>
    public void SetLanguage(string? tag)
    {
        var language = LanguageSelection.ResolveFromProfile(tag)
                       ?? SupportedLanguages.FromOperatingSystem()
                       ?? SupportedLanguages.Default;
        var changed = language != CurrentLanguage;
        CurrentLanguage = language;
        _culture = CultureInfo.GetCultureInfo(language);
        if (!changed) return;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
