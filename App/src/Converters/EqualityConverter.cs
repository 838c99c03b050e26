using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace App.Converters;

/// <summary>Multi-binding: true when every bound value is equal (an unresolved value counts as null); the inverse instance negates it.</summary>
public sealed class EqualityConverter : IMultiValueConverter
{
    public static EqualityConverter Instance { get; } = new(false);
    public static EqualityConverter InverseInstance { get; } = new(true);

    private readonly bool _inverse;

    private EqualityConverter(bool inverse) => _inverse = inverse;

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var normalized = values.Select(v => v == AvaloniaProperty.UnsetValue ? null : v).ToList();
        var equal = normalized.All(v => Equals(v, normalized.FirstOrDefault()));
        return equal != _inverse;
    }
}
