/*
 * Pairs a display label with a stored value for a fixed list of duration choices; ToString returns
 * the label.
 */
using System.Collections.Generic;

namespace App.ViewModels;

public sealed class DurationOption
{
    public string Label { get; }

    public string Value { get; }

    public DurationOption(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public override string ToString() => Label;

    /// <summary>
    /// Built once and shared by every caller; only these two options are defined here.
    /// </summary>
    public static IReadOnlyList<DurationOption> All { get; } = new[]
    {
        new DurationOption("15 minutes", "FifteenMinutes"),
        new DurationOption("1 hour", "OneHour")
    };
}
