namespace App.Models;

/// <summary>
/// An already-resolved dashboard grid: the tier chosen, and how many columns
/// each section of it receives. Every value is a column count a wrap panel can
/// use directly, and every value is at least 1 so a card is always visible.
/// </summary>
public readonly record struct DashboardLayout(
    DashboardLayoutMode Mode,
    int MetricColumns,
    int HealthColumns,
    int ActivityColumns);
