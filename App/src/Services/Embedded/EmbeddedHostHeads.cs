namespace App.Services.Embedded;

/// <summary>
/// The environment rules the embedded map shares across every shell: a BROWSER has
/// no engine-global web view, and some heads (Android, and Linux without a platform
/// factory) have no supported hosting path.
/// </summary>
public static class EmbeddedHostHeads
{
    /// <summary>
    /// Browser beats unsupported head: both can be true at once, and the specific
    /// limitation is the truer sentence. A platform factory trumps the head rule: an
    /// app's own platform build owns its answer. Any other head is supported.
    /// </summary>
    public static EmbeddedUnavailableReason? Classify(
        bool isBrowser, bool isAndroid, bool isLinux, bool hasPlatformFactory)
    {
        // Checked first, so a browser that is also reported as Android or Linux still reads
        // Browser.
        if (isBrowser) return EmbeddedUnavailableReason.Browser;
        // With a platform factory, Android and Linux fall through to supported.
        if (hasPlatformFactory == false && (isAndroid || isLinux))
            return EmbeddedUnavailableReason.UnsupportedHead;
        return null;
    }

    // No installed web view runtime is a known block. A missing probe means this shell
    // cannot answer: null = unanswered, never "no runtime", so no answer blocks nothing.
    public static EmbeddedUnavailableReason? ClassifyRuntime(IWebViewRuntimeProbe probe)
        => probe is { InstalledVersion: null }
            ? EmbeddedUnavailableReason.NoRuntime
            : null;
}
