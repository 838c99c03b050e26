using System;

namespace App.Models;

/// <summary>
/// Pure resolution of a desktop dashboard grid from an already-authoritative
/// content width. No Avalonia reference lives here — the caller hands in a
/// number and gets columns back — so the mapping is testable headlessly.
/// </summary>
public static class DashboardLayoutResolver
{
    /// <summary>The leading inset the dashboard already reserves.</summary>
    public const double PageInsetLeft = 16;
    /// <summary>The trailing inset the dashboard already reserves.</summary>
    public const double PageInsetRight = 8;
    /// <summary>The gutter the dashboard already uses between cards.</summary>
    public const double WidgetGutter = 8;

    /// <summary>Narrowest a metric card stays readable.</summary>
    public const double MetricMinWidth = 140;
    /// <summary>Narrowest a control widget stays usable.</summary>
    public const double ControlMinWidth = 200;
    /// <summary>Narrowest a traversable row stays readable.</summary>
    public const double ListMinWidth = 240;

    /// <summary>
    /// Classifies a content width.
    /// </summary>
    public static DashboardLayoutMode ResolveMode(double contentWidth) => contentWidth switch
    {
        < 600 => DashboardLayoutMode.Phone,
        < 1008 => DashboardLayoutMode.Tablet,
        _ => DashboardLayoutMode.Desktop,
    };

    /// <summary>
    /// Resolves a grid from a content width and the number of items each
    /// section will show, so a two-tile workflow does not get four columns.
    /// Every value is at least 1.
    /// </summary>
    public static DashboardLayout Resolve(
        double contentWidth, int metricCount, int healthCount, int activityCount)
    {
        // The tier is chosen from the raw width, before the page insets are subtracted.
        var mode = ResolveMode(contentWidth);

        // These per-tier targets are upper bounds, and Limit can only lower them.
        var (metricTarget, healthTarget, activityTarget) = mode switch
        {
            DashboardLayoutMode.Phone => (1, 1, 1),
            DashboardLayoutMode.Tablet => (2, 3, 2),
            _ => (4, 3, 3),
        };

        // Clamping at zero keeps a width narrower than the insets from going negative, and such a
        // width still resolves to one column.
        var available = Math.Max(
            0, contentWidth - PageInsetLeft - PageInsetRight);

        // A count of zero is treated as one. For example, width 1200 leaves 1176 available. Metric
        // cards fit floor(1176/148) = 7, capped at 4. Health cards fit floor(1176/208) = 5, capped
        // at 3. Lists fit floor(1176/248) = 4, capped at 3.
        return new DashboardLayout(
            mode,
            Limit(metricTarget, metricCount, available, MetricMinWidth),
            Limit(healthTarget, healthCount, available, ControlMinWidth),
            Limit(activityTarget, activityCount, available, ListMinWidth));
    }

    /// <summary>
    /// The section's target capped by what it holds and what actually fits.
    /// Never below 1.
    /// </summary>
    private static int Limit(int target, int count, double available, double cardMinWidth) =>
        Math.Max(1, Math.Min(Math.Min(target, Math.Max(1, count)), FitsAcross(available, cardMinWidth)));

    /// <summary>
    /// How many cards of the minimum width fit in the available width,
    /// counting each card's own gutter. Never below 1.
    /// </summary>
    private static int FitsAcross(double available, double cardMinWidth) =>
        Math.Max(1, (int)Math.Floor(available / (cardMinWidth + WidgetGutter)));
}
