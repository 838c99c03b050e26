using System.Globalization;
using Avalonia.Data.Converters;

namespace App.Converters;

/// <summary>
/// A UTC timestamp (DateTimeOffset, DateTime or ISO text; text without an offset is read as UTC)
/// → local short date and time in the current culture. Unparseable text is shown as it is.
/// </summary>
public sealed class LocalDateTimeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        DateTimeOffset? when = value switch
        {
            DateTimeOffset dto => dto,
            DateTime dt => dt.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(dt, TimeSpan.Zero) : new DateTimeOffset(dt),
            string s when DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces, out var parsed) => parsed,
            _ => null,
        };
        if (when is null) return value?.ToString() ?? "";
        var format = parameter as string;
        return when.Value.ToLocalTime().ToString(string.IsNullOrEmpty(format) ? "g" : format, CultureInfo.CurrentCulture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
