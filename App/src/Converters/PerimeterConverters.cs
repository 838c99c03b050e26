/*
 * Turns a perimeter lane's crossing state into the brushes, icon and label the lane shows. The
 * abstract base normalises the bound value once, in State. StateColor takes its colour from the
 * view model's status colour lookup, so the three brush converters share one palette with the view
 * model. Each subclass exposes a shared Instance and inherits the one-way ConvertBack.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using App.Localization;
using App.ViewModels;
using Material.Icons;

namespace App.Converters;

/// <summary>
/// Converters for a perimeter lane's crossing state ("allowed", "blocked", "alarm", "locked",
/// "manual", "offline"), coloured like <see cref="PerimeterProtectionViewModel.GetStatusColor"/>.
/// </summary>
public abstract class CrossingStateConverter : IValueConverter
{
    /// <summary>
    /// Trims and lower-cases with invariant rules, so " Blocked " and "BLOCKED" both match
    /// "blocked"; null becomes "".
    /// </summary>
    protected static string State(object? value) => (value?.ToString() ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Color.Parse reads whatever string GetStatusColor returns, so that lookup must give a colour
    /// Avalonia can parse.
    /// </summary>
    protected static Color StateColor(object? value) => Color.Parse(PerimeterProtectionViewModel.GetStatusColor(State(value)));

    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    /// <summary>
    /// Conversion runs one way only; a two-way binding reaching here throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>The soft fill behind the state icon.</summary>
public sealed class FlowStatusToBrushConverter : CrossingStateConverter
{
    public static FlowStatusToBrushConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var color = StateColor(value);
        // Keeps the state's RGB and sets alpha to 0x26 (38 of 255, about 15% opaque), giving a
        // pale tint of the icon colour.
        return new SolidColorBrush(Color.FromArgb(0x26, color.R, color.G, color.B));
    }
}

/// <summary>The state icon's colour.</summary>
public sealed class FlowStatusToForegroundConverter : CrossingStateConverter
{
    public static FlowStatusToForegroundConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new SolidColorBrush(StateColor(value));
}

/// <summary>The state label's colour.</summary>
public sealed class CrossingStateToBrushConverter : CrossingStateConverter
{
    public static CrossingStateToBrushConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new SolidColorBrush(StateColor(value));
}

/// <summary>The state icon; for an open lane the arrow points into the lane from the side named by the parameter (sideA/sideB).</summary>
public sealed class CrossingStateToIconConverter : CrossingStateConverter
{
    public static CrossingStateToIconConverter Instance { get; } = new();

    /// <summary>
    /// Only "sideB", compared without case, makes the arrow point left; null or any other parameter
    /// points right. Unknown states get a help icon.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        State(value) switch
        {
            "allowed" => string.Equals(parameter as string, "sideB", StringComparison.OrdinalIgnoreCase)
                ? MaterialIconKind.ArrowLeftBold
                : MaterialIconKind.ArrowRightBold,
            "blocked" => MaterialIconKind.Cancel,
            "locked" => MaterialIconKind.Lock,
            "alarm" => MaterialIconKind.AlertCircle,
            "manual" => MaterialIconKind.HandBackRight,
            "offline" => MaterialIconKind.LanDisconnect,
            _ => MaterialIconKind.HelpCircle,
        };
}

/// <summary>The state's localized label; an unknown state shows as it is.</summary>
public sealed class CrossingStateToLabelConverter : CrossingStateConverter
{
    public static CrossingStateToLabelConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var l = Localizer.Instance;
        // An unmatched state falls back to the original value's text, not to the trimmed,
        // lower-cased form.
        return State(value) switch
        {
            "allowed" => l["Perimeter_Crossing_Allowed"],
            "blocked" => l["Perimeter_Crossing_Blocked"],
            "locked" => l["Perimeter_Crossing_Locked"],
            "alarm" => l["Perimeter_Crossing_Alarm"],
            "manual" => l["Perimeter_Crossing_Manual"],
            "offline" => l["Perimeter_Crossing_Offline"],
            _ => value?.ToString() ?? "",
        };
    }
}
