using System.Globalization;

namespace App.Services.Embedded;

/// <summary>
/// The user-facing sentences of the embedded map, for the host panel and the failure
/// notice. Every sentence is handed in by the caller (typically from the locale files),
/// so swapping the locale swaps these too. Once a texts instance is built, it is never
/// mutated: one instance, many panels, no doubt which one a panel shows.
///
/// A reason with no provided sentence falls back to its code name, so no reason the
/// detection produces is ever worded empty, whatever a caller passes in, or none at all.
/// </summary>
public sealed record EmbeddedHostTexts
{
    // Each gets the detail in {0}; PageTooLarge gets the page size in {0} and the limit in {1}.
    public string? Browser { get; init; }
    public string? NoRuntime { get; init; }
    public string? UnsupportedHead { get; init; }
    public string? NoBackend { get; init; }
    public string? CreationFailed { get; init; }
    public string? PageAssetMissing { get; init; }
    public string? PageTooLarge { get; init; }

    /// <summary>Characters of detail a notice shows, first physical line (<see cref="PanelDetail"/>).</summary>
    internal const int PanelDetailMaxChars = 300;

    /// <summary>
    /// The one shape of the detail a visible notice shows: the first non-empty physical
    /// line, trimmed, capped at <see cref="PanelDetailMaxChars"/> with "..." only when
    /// something was cut.
    /// </summary>
    internal static string PanelDetail(string detail)
    {
        // Null, empty and whitespace-only details all show as no detail; past this check at least
        // one non-empty line survives the split, so [0] always exists.
        if (string.IsNullOrWhiteSpace(detail)) return "";
        var row = detail.Split(LineBreaks,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0];
        // A 400-character line becomes its first 297 characters plus "...", exactly 300; a line of
        // 300 or fewer is kept whole.
        return row.Length > PanelDetailMaxChars
            ? row[..(PanelDetailMaxChars - 3)] + "..."   // bounded OUTPUT, trimmed line
            : row;
    }

    public string Compose(EmbeddedUnavailableReason reason, string detail,
        long bytes = 0, int limit = 0)
    {
        var shown = PanelDetail(detail);
        var template = reason switch
        {
            EmbeddedUnavailableReason.Browser          => Browser,
            EmbeddedUnavailableReason.NoRuntime        => NoRuntime,
            EmbeddedUnavailableReason.UnsupportedHead  => UnsupportedHead,
            EmbeddedUnavailableReason.NoBackend        => NoBackend,
            EmbeddedUnavailableReason.CreationFailed   => CreationFailed,
            EmbeddedUnavailableReason.PageAssetMissing => PageAssetMissing,
            EmbeddedUnavailableReason.PageTooLarge     => PageTooLarge,
            _                                          => null,
        };
        // A missing or blank sentence words the notice from the reason's name instead, e.g.
        // "NoRuntime: detail".
        if (string.IsNullOrWhiteSpace(template)) return Diagnostic(reason, shown);
        // The too-large sentence takes the page size in {0}; every other one takes the detail.
        try
        {
            // The limit is always passed as {1}; sentences other than PageTooLarge may ignore it.
            return string.Format(CultureInfo.CurrentCulture, template,
                reason == EmbeddedUnavailableReason.PageTooLarge ? bytes : shown,
                limit);
        }
        catch (FormatException)
        {
            // A provided sentence with a malformed format string must not turn a calm
            // fallback into an exception path either.
            return Diagnostic(reason, shown);
        }
    }

    /// <summary>
    /// An empty detail yields the bare reason name, never a trailing ": ".
    /// </summary>
    internal static string Diagnostic(EmbeddedUnavailableReason reason, string detail)
        => string.IsNullOrEmpty(detail) ? reason.ToString() : reason + ": " + detail;

    private static readonly char[] LineBreaks = { '\r', '\n' };
}
