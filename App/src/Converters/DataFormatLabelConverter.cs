/*
 * Maps a field format token to its localized display name for bindings, through one shared
 * instance.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using App.Localization;

namespace App.Converters;

/// <summary>A field format token ("" for plain text, "email", "date", …) → its label; an unknown token shows as it is.</summary>
public sealed class DataFormatLabelConverter : IValueConverter
{
    public static DataFormatLabelConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null and non-string values become "", so they show the plain-text label.
        var token = value as string ?? "";
        // The localizer is read on every conversion rather than held, so each call uses its
        // current strings.
        var l = Localizer.Instance;
        // Tokens match exactly and with case, so "Email" is not "email" and is returned unchanged.
        return token switch
        {
            "" => l["DataManager_Format_Text"],
            "number" => l["DataManager_Format_Number"],
            "date" => l["DataManager_Format_Date"],
            "time" => l["DataManager_Format_Time"],
            "datetime" => l["DataManager_Format_DateTime"],
            "email" => l["DataManager_Format_Email"],
            "phone" => l["DataManager_Format_Phone"],
            "url" => l["DataManager_Format_Url"],
            "image" => l["DataManager_Format_Image"],
            "id_image" => l["DataManager_Format_IdImage"],
            "color" => l["DataManager_Format_Color"],
            _ => token,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
