using System.Reflection;
using Avalonia.Threading;

namespace App.Services.Embedded;

/// <summary>
/// The bounded script-result channel the map seam gives callers (head-neutral: only the
/// delegate the concrete heads build differs). Three rules the engine cannot keep:
/// <para>
/// 1. MANY IN FLIGHT, ONE AT A TIME ON THE WIRE. Every evaluation queues behind its
/// predecessor and goes out only after the previous one has ANSWERED (or timed out):
/// one result channel cannot carry two in-flight queries. A caller that gives up while
/// queued resolves Cancelled without reordering the calls behind it.
/// </para>
/// <para>
/// 2. EVERY CALL ENDS. Every path returns a labelled outcome, bounded by the caller's
/// timeout (<c>TimedOut</c>), and engine errors are classified rather than thrown.
/// </para>
/// <para>
/// 3. DETACH. After <c>MarkDetached</c>, new calls and queued calls that reach their
/// turn resolve <c>Detached</c> without executing.
/// </para>
/// </summary>
public sealed class HostScriptRunner : IEmbeddedScriptRunner
{
    /// <summary>Well above a realistic page snapshot, far below what a misbehaving page could return.</summary>
    public const int MaxResultChars = 16_000_000;

    /// <summary>
    /// Classify matches this at the start of an InvalidOperationException message, ordinally, so
    /// editing it changes which errors read NotReady.
    /// </summary>
    internal const string NoPageYetMessage = "Unable to invoke script before any page was loaded";

    private readonly Func<string, Task<string?>> _raw;
    private readonly Func<Func<Task<string?>>, Task<string?>> _marshal;
    private readonly Action<string>? _log;
    private readonly string _backend;
    /// <summary>
    /// Volatile: MarkDetached may run on one thread while queued turns read the flag on others.
    /// </summary>
    private volatile bool _detached;
    /// <summary>
    /// The last failure outcome logged, so a run of identical failures is logged once.
    /// </summary>
    private ScriptOutcome? _lastLogged;

    // The serial chain (rule 1). _gate guards the tail pointer; the evaluation
    // itself runs OUTSIDE the lock on its predecessor's completion, in arrival order.
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    /// <param name="raw">executes the script and returns the raw result string (null = no answer this time)</param>
    /// <param name="marshal">Runs the head's call on the thread its control demands;
    /// every call goes through here. Defaults to the Avalonia dispatcher rule when
    /// omitted.</param>
    public HostScriptRunner(Func<string, Task<string?>> raw, string backend, Action<string>? log = null,
                            Func<Func<Task<string?>>, Task<string?>>? marshal = null)
    {
        _raw = raw ?? throw new ArgumentNullException(nameof(raw));
        _backend = backend;
        _log = log;
        _marshal = marshal ?? MarshalToUiThread;
    }

    /// <summary>A marshal that runs the call on the caller's own thread.</summary>
    public static Task<string?> Inline(Func<Task<string?>> call) => call();

    /// <summary>Default marshal: a caller already on the UI thread runs the call
    /// directly (no extra loop turn), while any other thread hops through the
    /// dispatcher.</summary>
    private static Task<string?> MarshalToUiThread(Func<Task<string?>> call)
        => Dispatcher.UIThread.CheckAccess() ? call() : Dispatcher.UIThread.InvokeAsync(call);

    public bool IsAttached => !_detached;

    /// <summary>Detach the seam: new calls, and queued calls that reach their turn,
    /// resolve <c>Detached</c> without executing.</summary>
    public void MarkDetached() => _detached = true;

    public Task<ScriptResult> RunAsync(string script, TimeSpan timeout,
                                       CancellationToken ct = default)
    {
        if (_detached)
            return Task.FromResult(new ScriptResult(ScriptOutcome.Detached, null, null));
        if (ct.IsCancellationRequested)
            return Task.FromResult(new ScriptResult(ScriptOutcome.Cancelled, null, null));

        // Asynchronous continuations keep a caller's await from running inline inside TurnAsync
        // before the turn's end is signalled.
        var result = new TaskCompletionSource<ScriptResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var turnEnd = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (_gate)
        {
            previous = _tail;
            _tail = turnEnd.Task;          // completes at this turn's END, so followers run after it
        }
        // Not awaited: TurnAsync catches every failure and always completes both sources.
        _ = TurnAsync(previous, script, timeout, ct, result, turnEnd);
        return result.Task;
    }

    private async Task TurnAsync(Task previous, string script, TimeSpan timeout,
                                 CancellationToken ct, TaskCompletionSource<ScriptResult> done,
                                 TaskCompletionSource turnEnd)
    {
        ScriptResult outcome;
        try
        {
            // Wait for the previous call to FINISH (it never faults: TurnAsync catches),
            // but stop waiting the moment this call's caller gives up.
            var cancelledWhileQueued = false;
            // WaitAsync(ct) stops only this wait; the predecessor keeps running.
            try { await previous.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { cancelledWhileQueued = true; }
            catch { /* a faulted predecessor is still the predecessor's turn to report */ }
            if (cancelledWhileQueued)
            {
                // The caller is answered at once, though this turn's end still waits below.
                done.TrySetResult(outcome = new ScriptResult(ScriptOutcome.Cancelled, null, null));
                // Keep the PREVIOUS turn's own end inside THIS turn, so followers
                // queued behind us still run strictly after it.
                try { await previous.ConfigureAwait(false); } catch { /* reported on its own turn */ }
                turnEnd.TrySetResult();
                return;
            }
            // A seam detached while this call waited resolves Detached rather than executing.
            if (_detached)
                outcome = new ScriptResult(ScriptOutcome.Detached, null, null);
            else if (ct.IsCancellationRequested)
                outcome = new ScriptResult(ScriptOutcome.Cancelled, null, null);
            else
                outcome = await ExecuteAsync(script, timeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            outcome = new ScriptResult(ScriptOutcome.Faulted, null,
                                       ex.GetBaseException().Message);
        }
        // Logged before the caller or the next turn resumes, so log lines follow queue order.
        Log(outcome);
        done.TrySetResult(outcome);
        turnEnd.TrySetResult();
    }

    private async Task<ScriptResult> ExecuteAsync(string script, TimeSpan timeout,
                                                  CancellationToken ct)
    {
        // The call is started through the seam's marshal delegate (the thread contract
        // in one place); a seam detached by then refuses the call.
        Task<string?> task;
        try
        {
            // The detached check runs inside the marshalled call, so a detach between queueing and
            // dispatch still refuses; the ObjectDisposedException classifies as Detached.
            task = _marshal(() => _detached
                ? Task.FromException<string?>(new ObjectDisposedException(nameof(HostScriptRunner), "the web view was detached"))
                : _raw(script));
        }
        catch (Exception ex) { return Classify(ex); }
        // A marshal delegate returning null instead of a task reads as NotReady.
        if (task is null)
            return new ScriptResult(ScriptOutcome.NotReady, null, "the control returned no task");

        // Linked to the caller's token, so cancelling either ends the delay.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var timeoutTask = Task.Delay(timeout, timer.Token);
        try
        {
            var completed = await Task.WhenAny(task, timeoutTask).ConfigureAwait(false);
            // The script task is abandoned, not stopped; it may still finish in the page.
            if (completed != task)
            {
                // Observe the abandoned query's failure so it never goes unobserved.
                _ = task.ContinueWith(t => t.Exception,
                                      CancellationToken.None,
                                      TaskContinuationOptions.NotOnRanToCompletion |
                                      TaskContinuationOptions.NotOnCanceled |
                                      TaskContinuationOptions.ExecuteSynchronously,
                                      TaskScheduler.Default);
                // A cancel and a timeout both end the delay early; the caller's token decides the
                // label. A 5000 ms timeout reads "no answer within 5000 ms (...)".
                return ct.IsCancellationRequested
                    ? new ScriptResult(ScriptOutcome.Cancelled, null, null)
                    : new ScriptResult(ScriptOutcome.TimedOut, null,
                        $"no answer within {timeout.TotalMilliseconds:0} ms ({_backend})");
            }
            timer.Cancel();
            // Awaiting rethrows the script's own failure for Classify to label.
            try { return Interpret(await task.ConfigureAwait(false)); }
            catch (Exception ex) { return Classify(ex); }
        }
        finally
        {
            timer?.Dispose();
        }
    }

    /// <summary>Raw result string to answer (null/empty → labelled outcomes).</summary>
    internal static ScriptResult Interpret(string? raw)
    {
        if (raw is null)
            return new ScriptResult(ScriptOutcome.NotReady, null,
                "the control returned null (not initialised yet, or the script threw)");
        if (raw.Length == 0)
            return new ScriptResult(ScriptOutcome.NoResultChannel, null,
                "the control returned an empty string for every script");
        // 16,000,001 characters is Faulted; exactly 16,000,000 still completes.
        if (raw.Length > MaxResultChars)
            return new ScriptResult(ScriptOutcome.Faulted, null,
                $"result too large ({raw.Length} characters)");
        return new ScriptResult(ScriptOutcome.Completed, raw, null);
    }

    /// <summary>Exceptions from the head's raw call (typed first, text as fallback).</summary>
    internal static ScriptResult Classify(Exception exception)
    {
        var ex = Unwrap(exception);
        if (ex is NotImplementedException)
            return new ScriptResult(ScriptOutcome.NoResultChannel, null,
                                    "this head has no script result channel");
        if (ex is ObjectDisposedException)
            return new ScriptResult(ScriptOutcome.Detached, null, ex.Message);
        if (ex is InvalidOperationException && ex.Message.StartsWith(NoPageYetMessage, StringComparison.Ordinal))
            return new ScriptResult(ScriptOutcome.NotReady, null, ex.Message);
        return new ScriptResult(ScriptOutcome.Faulted, null, ex.GetType().Name + ": " + ex.Message);
    }

    // Heads and the marshal may wrap the real error in reflection or task-style
    // containers; classify the single inner error they carry.
    private static Exception Unwrap(Exception ex)
    {
        while (true)
        {
            // A wrapper with no inner error is classified as itself.
            if (ex is TargetInvocationException tie && tie.InnerException is { } inner)
            { ex = inner; continue; }
            // An AggregateException carrying several errors stays whole and reads Faulted.
            if (ex is AggregateException ae && ae.InnerExceptions is { Count: 1 })
            { ex = ae.InnerExceptions[0]; continue; }
            break;
        }
        return ex;
    }

    private void Log(ScriptResult result)
    {
        if (_log is null) return;
        // A success clears the memory, so the next failure is logged even if it repeats the last
        // one.
        if (result.Outcome == ScriptOutcome.Completed) { _lastLogged = null; return; }
        if (_lastLogged == result.Outcome) return;
        _lastLogged = result.Outcome;
        try { _log($"script call on the {_backend} route: {result.Outcome}" +
                   (result.Error is null ? "" : " - " + result.Error)); }
        catch { /* a broken log sink must never break a map call */ }
    }
}
