/*
 * Turns a status string into a theme brush for status badges. Each subclass maps status text to a
 * pair of resource keys in Resolve. The shared Convert then asks ThemeBrushes for either the
 * background key or the foreground key, depending on which of the two instances is bound. A badge
 * that binds both instances of one converter therefore gets a matching pair.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using App.Themes;

namespace App.Converters;

/// <summary>
/// A status text → the theme brush of its semantic pair, as a paired background and foreground
/// instance so a badge's fill and text always match.
/// </summary>
public abstract class StatusBrushConverter : IValueConverter
{
    /// <summary>
    /// Fixed per instance by the private constructors: true for BackgroundInstance, false for
    /// ForegroundInstance.
    /// </summary>
    private readonly bool _background;

    protected StatusBrushConverter(bool background) => _background = background;

    protected abstract SemanticStatusResourcePair Resolve(string? status);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // ToString lets non-string values such as enums resolve by their text; null passes on as
        // null for Resolve to handle.
        var pair = Resolve(value?.ToString());
        return ThemeBrushes.Get(_background ? pair.BackgroundKey : pair.ForegroundKey);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Builds the soft keys for a tone. For example, "Warning" gives
    /// "StatusWarningSoftBackgroundBrush" and "StatusWarningSoftForegroundBrush".
    /// </summary>
    protected static SemanticStatusResourcePair Pair(string tone) =>
        new($"Status{tone}SoftBackgroundBrush", $"Status{tone}SoftForegroundBrush");

    /// <summary>
    /// Unlike the keys built by Pair, the neutral pair has no "Soft" in its names.
    /// </summary>
    protected static readonly SemanticStatusResourcePair Neutral =
        new("StatusNeutralBackgroundBrush", "StatusNeutralForegroundBrush");
}

/// <summary>Alarm severities and general statuses, through <see cref="SemanticStatusPalette"/>.</summary>
public sealed class SemanticStatusBrushConverter : StatusBrushConverter
{
    public static SemanticStatusBrushConverter BackgroundInstance { get; } = new(true);
    public static SemanticStatusBrushConverter ForegroundInstance { get; } = new(false);

    private SemanticStatusBrushConverter(bool background) : base(background) { }

    protected override SemanticStatusResourcePair Resolve(string? status) => SemanticStatusPalette.Resolve(status);
}

/// <summary>Customer, card, contract and unit statuses of the customer manager.</summary>
public sealed class CustomerManagerStatusBrushConverter : StatusBrushConverter
{
    public static CustomerManagerStatusBrushConverter BackgroundInstance { get; } = new(true);
    public static CustomerManagerStatusBrushConverter ForegroundInstance { get; } = new(false);

    private CustomerManagerStatusBrushConverter(bool background) : base(background) { }

    /// <summary>
    /// Trimmed and lower-cased first, so " Active " counts as active. Null, empty and unlisted
    /// statuses fall to Neutral.
    /// </summary>
    protected override SemanticStatusResourcePair Resolve(string? status) =>
        (status ?? "").Trim().ToLowerInvariant() switch
        {
            "active" or "rented" or "signed" or "valid" => Pair("Success"),
            "pending" or "draft" or "expiring" or "suspended" or "notice" => Pair("Warning"),
            "blocked" or "lost" or "stolen" or "expired" or "terminated" or "cancelled" or "overdue" => Pair("Error"),
            _ => Neutral,
        };
}

/// <summary>Ticket and task states: New (also none) blue, Active amber, Resolved green, Closed grey.</summary>
public sealed class StatusColorConverter : StatusBrushConverter
{
    public static StatusColorConverter BackgroundInstance { get; } = new(true);
    public static StatusColorConverter ForegroundInstance { get; } = new(false);

    private StatusColorConverter(bool background) : base(background) { }

    /// <summary>
    /// Anything not listed, including null, empty and "new", gets the Info pair; only "closed" is
    /// neutral.
    /// </summary>
    protected override SemanticStatusResourcePair Resolve(string? status) =>
        (status ?? "").Trim().ToLowerInvariant() switch
        {
            "active" or "open" or "in_progress" => Pair("Warning"),
            "resolved" => Pair("Success"),
            "closed" => Neutral,
            _ => Pair("Info"),
        };
}
