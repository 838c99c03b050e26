using System.Globalization;

using App.Themes;

using Avalonia;
using Avalonia.Media;

namespace App.Services.Floorplan;

/// <summary>
/// Turns the application's theme into the keys the floorplan editor styles itself with (ADR-044: the
/// host hands over colours, the editor never reads the theme for itself).
///
/// This is one place on purpose: the JavaScript side must not be able to disagree with the rule of
/// which Avalonia key becomes which CSS variable, and the keys are named after the editor's own
/// <c>--brand-primary</c> family, not after Avalonia's <c>Primary</c>/<c>Secondary</c> accents (ADR-044).
///
/// Static so that a host without the bridge can still convert a theme on its own.
/// </summary>
public static class ThemeCss
{
    /// <summary>
    /// Every key a configure call's theme carries, in a stable order. All are colours except the last,
    /// <c>isDark</c>, which is a flag.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys = new[]
    {
        "primary", "primaryHover", "onPrimary",
        "text", "textSecondary", "textDisabled",
        "page", "surface", "border",
        "selected", "hover",
        "error", "success", "warning", "info",
        "focusRing", "isDark"
    };

    /// <summary>The theme the application is applying right now.</summary>
    public static IReadOnlyDictionary<string, object> Current()
        => From(ThemeManager.Instance.CurrentTheme);

    /// <summary>The key/value map a configure call carries, for a given theme.</summary>
    public static IReadOnlyDictionary<string, object> From(ITheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        // Capacity matches Keys, and every key in Keys must appear here, since the editor gets no
        // other list. focusRing reuses Primary. isDark stays a bool rather than a string, which is
        // why the map holds objects.
        return new Dictionary<string, object>(Keys.Count)
        {
            ["primary"] = ToCss(theme.Primary),
            ["primaryHover"] = ToCss(theme.PrimaryHover),
            ["onPrimary"] = ToCss(theme.TextOnPrimary),
            ["text"] = ToCss(theme.Text),
            ["textSecondary"] = ToCss(theme.TextSecondary),
            ["textDisabled"] = ToCss(theme.TextDisabled),
            ["page"] = ToCss(theme.Background),
            ["surface"] = ToCss(theme.CardBackground),
            ["border"] = ToCss(theme.Border),
            ["selected"] = ToCss(theme.Selected),
            ["hover"] = ToCss(theme.NeutralHover),
            ["error"] = ToCss(theme.Error),
            ["success"] = ToCss(theme.Success),
            ["warning"] = ToCss(theme.Warning),
            ["info"] = ToCss(theme.Info),
            ["focusRing"] = ToCss(theme.Primary),
            ["isDark"] = theme.IsDark,
        };
    }

    /// <summary>
    /// A colour as the editor can assign to a CSS variable: <c>#RRGGBB</c> when the colour is opaque,
    /// <c>rgba(r,g,b,a)</c> otherwise (a CSS property cannot carry a colour and its alpha apart).
    /// </summary>
    public static string ToCss(Color color)
    {
        // Only a fully opaque colour gets the short form. For example, A=255, R=18, G=52, B=86
        // gives "#123456". x2 writes lowercase hex and pads, so 5 becomes "05".
        if (color.A == 255)
        {
            return FormattableString.Invariant($"#{color.R:x2}{color.G:x2}{color.B:x2}");
        }

        // Alpha becomes a fraction with at most three decimals. For example, A=128 gives 0.50196,
        // written "0.502", and A=0 gives "0". The invariant culture keeps the decimal point a "."
        // whatever the user's locale, as CSS requires.
        var alpha = (color.A / 255.0).ToString("0.###", CultureInfo.InvariantCulture);
        return FormattableString.Invariant($"rgba({color.R},{color.G},{color.B},{alpha})");
    }
}
