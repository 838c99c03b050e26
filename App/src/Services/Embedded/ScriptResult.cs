namespace App.Services.Embedded;

/// <summary>
/// The outcome of one script call: how it ended, the raw text the page returned,
/// and an error detail.
/// </summary>
public readonly record struct ScriptResult(ScriptOutcome Outcome, string? Raw = null, string? Error = null)
{
    /// <summary>
    /// Whether the call ended with <see cref="ScriptOutcome.Completed"/>.
    /// </summary>
    public bool IsCompleted => Outcome == ScriptOutcome.Completed;
}
