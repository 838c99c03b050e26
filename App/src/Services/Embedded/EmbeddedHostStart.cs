namespace App.Services.Embedded;

/// <summary>
/// One answer of the whole pre-creation detection, with everything its failure
/// needs: the reason (None = a creation SHOULD be attempted) plus the detail,
/// the loaded page and its size.
/// </summary>
public sealed record EmbeddedStartPlan(
    EmbeddedUnavailableReason Reason,
    string? Detail = null,
    string? Html = null,
    long Bytes = 0,
    int Limit = 0,
    Exception? Error = null)
{
    public bool CanCreate => Reason == EmbeddedUnavailableReason.None;
}

/// <summary>
/// The host's whole starting decision as one method:
/// a host limitation (Browser/UnsupportedHead) > a known block (NoRuntime) >
/// page-available. The page is only loaded once every earlier rule allowed it,
/// so a blocked start never reads it. A page that fails to load or exceeds its
/// budget cannot be created either.
/// </summary>
public static class EmbeddedHostStart
{
    public static EmbeddedStartPlan Decide(
        bool isBrowser, bool isAndroid, bool isLinux, bool hasPlatformFactory,
        IWebViewRuntimeProbe runtimeProbe,
        Func<string> loadPage, int maxPageBytes)
    {
        // Checked before any rule, so a null loader throws even on a start the head rules would
        // block.
        ArgumentNullException.ThrowIfNull(loadPage);

        if (EmbeddedHostHeads.Classify(isBrowser, isAndroid, isLinux, hasPlatformFactory)
                is { } limitation)
            return new EmbeddedStartPlan(limitation);

        // A null probe passes this rule; only a probe reporting no installed version blocks.
        if (EmbeddedHostHeads.ClassifyRuntime(runtimeProbe) is { } blocked)
            return new EmbeddedStartPlan(blocked);

        string html;
        try { html = loadPage(); }
        catch (Exception ex)
        {
            // The loader's message becomes the notice detail, and the exception itself is kept in
            // Error.
            return new EmbeddedStartPlan(
                EmbeddedUnavailableReason.PageAssetMissing, Detail: ex.Message, Error: ex);
        }

        var budget = PageBudget.Check(html, maxPageBytes);
        // A too-large plan carries the sizes but no Html, so a refused page is never handed on.
        return budget.Ok
            ? new EmbeddedStartPlan(EmbeddedUnavailableReason.None, Html: html,
                Bytes: budget.Bytes, Limit: budget.Limit)
            : new EmbeddedStartPlan(EmbeddedUnavailableReason.PageTooLarge,
                Bytes: budget.Bytes, Limit: budget.Limit);
    }
}
