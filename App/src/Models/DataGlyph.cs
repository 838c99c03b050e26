using System.Globalization;

namespace App.Models;

/// <summary>The glyph a data type or entry shows: its emoji when set, else the first letter of its name.</summary>
public static class DataGlyph
{
    public static string For(string? emoji, string? name)
    {
        if (!string.IsNullOrWhiteSpace(emoji)) return emoji.Trim();
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var trimmed = name.Trim();
        return trimmed[..StringInfo.GetNextTextElementLength(trimmed)].ToUpper(CultureInfo.CurrentCulture);
    }
}
