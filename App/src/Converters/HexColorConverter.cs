/*
 * Converts hex colour text to an Avalonia Color and back, returning UnsetValue for blank,
 * unparseable or non-colour input.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace App.Converters;

/// <summary>A hex colour text ("#1a7a50", with or without "#") ↔ <see cref="Color"/>; back as lower-case "#rrggbb" (or "#aarrggbb" when not opaque).</summary>
public sealed class HexColorConverter : IValueConverter
{
    public static HexColorConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = (value as string)?.Trim();
        if (string.IsNullOrEmpty(text)) return AvaloniaProperty.UnsetValue;
        // Prepends '#' when missing, so "1a7a50" parses like "#1a7a50"; a failed parse gives
        // UnsetValue, not a default colour.
        return Color.TryParse(text.StartsWith('#') ? text : "#" + text, out var color)
            ? color
            : AvaloniaProperty.UnsetValue;
    }

    /// <summary>
    /// Alpha is written only when not opaque: opaque red gives "#ff0000", alpha 128 red
    /// "#80ff0000".
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Color c
            ? c.A == 255 ? $"#{c.R:x2}{c.G:x2}{c.B:x2}" : $"#{c.A:x2}{c.R:x2}{c.G:x2}{c.B:x2}"
            : AvaloniaProperty.UnsetValue;
}
