/*
 * Decodes a base64 string, plain or prefixed as a data URI, into a bitmap for image bindings. It
 * returns null for non-string, blank, malformed or undecodable input.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace App.Converters;

/// <summary>Base64 image bytes (plain or as a data:image URI) → a bitmap; null when absent or unreadable.</summary>
public sealed class Base64ToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string text || string.IsNullOrWhiteSpace(text)) return null;
        var comma = text.IndexOf(',');
        // Keeps only the payload after the first comma, so "data:image/png;base64,iVBO…" becomes
        // "iVBO…". Text without the data: prefix is decoded whole.
        if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            text = text[(comma + 1)..];
        try
        {
            using var stream = new MemoryStream(System.Convert.FromBase64String(text.Trim()));
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
