namespace App.Services.Embedded;

/// <summary>How one script call on an embedded web view ended.</summary>
public enum ScriptOutcome
{
    Completed,
    NotReady,
    NoResultChannel,
    TimedOut,
    Detached,
    Cancelled,
    Faulted
}

/// <summary>Where the embedded web view host stands.</summary>
public enum EmbeddedHostState
{
    Creating,
    Created,
    Unavailable,
    Detached
}

/// <summary>Why the embedded web view cannot be used; None when it can.</summary>
public enum EmbeddedUnavailableReason
{
    None,
    Browser,
    UnsupportedHead,
    NoRuntime,
    NoBackend,
    CreationFailed,
    PageAssetMissing,
    PageTooLarge
}

/// <summary>
/// Runs scripts in an embedded page, one at a time, each bounded by its timeout; every call ends
/// with a labelled <see cref="ScriptResult"/> rather than an exception.
/// </summary>
public interface IEmbeddedScriptRunner
{
    Task<ScriptResult> RunAsync(string script, TimeSpan timeout, CancellationToken ct = default);
}
