using System.Globalization;
using Avalonia.Data.Converters;
using App.Localization;

namespace App.Converters;

/// <summary>The NFC write button's label: while a write runs, pressing it again cancels.</summary>
public sealed class NfcWriteLabelConverter : IValueConverter
{
    public static NfcWriteLabelConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Localizer.Instance[value is true ? "TagDetail_Nfc_Writing" : "TagDetail_Nfc_Write"];

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
