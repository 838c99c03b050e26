/*
 * Describes one dashboard control card with init-only text fields. It maps the free-form
 * StatusType string onto four mutually exclusive boolean flags, one per status style.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;

namespace App.Models;

public class ControlWidgetModel : IDashboardCard
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string StatusText { get; init; } = "";
    public string StatusType { get; init; } = "unknown"; // "success", "warning", "error", "unknown"
    public string Summary { get; init; } = "";
    public string PrimaryAction { get; init; } = "";
    public bool IsAdd => false;
    public MaterialIconKind IconKind { get; init; }
    public string? NumberText { get; init; }
    public string? SecondaryAction { get; init; }

    /// <summary>
    /// "healthy" is accepted as an alias of "success". The comparison is case-sensitive, so
    /// "Success" counts as unknown.
    /// </summary>
    public bool IsStatusSuccess => StatusType is "success" or "healthy";
    public bool IsStatusWarning => StatusType == "warning";
    public bool IsStatusError   => StatusType is "error"   or "critical";
    /// <summary>
    /// Catch-all: any other StatusType, such as the default "unknown", makes this true.
    /// </summary>
    public bool IsStatusUnknown => !IsStatusSuccess && !IsStatusWarning && !IsStatusError;
}
