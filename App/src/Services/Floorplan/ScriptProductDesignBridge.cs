using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using App.Services.Embedded;
using App.Themes;

namespace App.Services.Floorplan;

/// <summary>
/// A <see cref="IProductDesignBridge"/> that speaks through any <see cref="IEmbeddedScriptRunner"/>.
///
/// It never names a control: the page's <c>floorplan:call</c> listener is the one contract both sides
/// keep (ADR-044), and a web view that is still loading simply does not find it yet: the call
/// completes nothing, and the timeout says so (ADR-040, 'ready' comes from the result).
/// </summary>
public sealed class ScriptProductDesignBridge : IProductDesignBridge
{
    private readonly BridgeOptions _options;

    private IEmbeddedScriptRunner? _runner;
    private CancellationTokenSource? _attachCts;
    /// <summary>
    /// Every Attach and Detach bumps this counter. A handshake or call compares the value it
    /// captured, so the outcome of a superseded attachment never changes the status.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Lets a call without a runner say Detached after a Detach, and NoRunner before any Attach.
    /// </summary>
    private bool _detachedOnce;

    /// <summary>
    /// Replaced on each Attach. Completed by the first Ready or Unavailable, or by Detach, and not
    /// changed by later status changes in the same attachment.
    /// </summary>
    private TaskCompletionSource<BridgeStatus> _settled = NewSettled();

    public ScriptProductDesignBridge(BridgeOptions? options = null)
    {
        _options = options ?? new BridgeOptions();
    }

    public BridgeStatus Status { get; private set; } = BridgeStatus.NotAttached;
    public BridgeUnavailableReason UnavailableReason { get; private set; } = BridgeUnavailableReason.None;
    public string? UnavailableDetail { get; private set; }
    public EditorInfo? Info { get; private set; }

    public event EventHandler? StatusChanged;

    public void Attach(IEmbeddedScriptRunner runner)
    {
        ArgumentNullException.ThrowIfNull(runner);

        // Attaching the runner that is already driving keeps its readiness: a second handshake against
        // the same web view would only re-ask 'ping' of a page that already answered.
        if (ReferenceEquals(_runner, runner) && Status != BridgeStatus.NotAttached)
        {
            return;
        }

        StopCurrent();

        var cancellation = new CancellationTokenSource();
        _attachCts = cancellation;
        _runner = runner;
        _detachedOnce = false;
        Info = null;
        _settled = NewSettled();

        // Taken after StopCurrent has already incremented, so the previous handshake sees a
        // mismatch at its next check.
        var generation = ++_generation;
        SetStatus(BridgeStatus.Connecting);
        // Not awaited. HandshakeAsync catches its own exceptions, so the discarded task does not
        // fault.
        _ = HandshakeAsync(runner, generation, cancellation.Token);
    }

    public void Detach()
    {
        // A Detach on a bridge that was never attached raises no StatusChanged.
        var wasAlive = _runner is not null || Status != BridgeStatus.NotAttached;
        StopCurrent();

        _runner = null;
        _detachedOnce = true;
        Info = null;
        if (wasAlive)
        {
            SetStatus(BridgeStatus.NotAttached);
        }

        // Releases anyone waiting on a handshake that will now never finish. It is a no-op if the
        // attachment had already settled.
        _settled.TrySetResult(BridgeStatus.NotAttached);
    }

    public Task<BridgeStatus> WhenSettledAsync() => _settled.Task;

    private void StopCurrent()
    {
        // Incremented before Cancel, so any continuation that cancellation runs already sees its
        // generation as stale.
        _generation++;
        var cancellation = _attachCts;
        _attachCts = null;
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed: there is nothing left to cancel.
        }
    }

    private static TaskCompletionSource<BridgeStatus> NewSettled()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void SetStatus(BridgeStatus status,
        BridgeUnavailableReason reason = BridgeUnavailableReason.None, string? detail = null)
    {
        // A change of reason alone still raises the event. A change of detail alone does not.
        var changed = Status != status || UnavailableReason != reason;
        Status = status;
        // Reason and detail only mean something while Unavailable, and are cleared for every other
        // status.
        UnavailableReason = status == BridgeStatus.Unavailable ? reason : BridgeUnavailableReason.None;
        UnavailableDetail = status == BridgeStatus.Unavailable ? detail : null;

        if (changed)
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        // Connecting and NotAttached leave _settled pending. TrySetResult keeps the first settled
        // value.
        if (status is BridgeStatus.Ready or BridgeStatus.Unavailable)
        {
            _settled.TrySetResult(status);
        }
    }

    // One handshake per (web view, generation): 'ping' until the page answers, or until the deadline
    // says it cannot be reached (ADR-040). Superseded by a later Attach or Detach.
    private async Task HandshakeAsync(IEmbeddedScriptRunner runner, int generation, CancellationToken ct)
    {
        try
        {
            var started = _options.Time.GetTimestamp();
            string? lastError = null;

            while (!ct.IsCancellationRequested && generation == _generation)
            {
                var result = await ExecuteAsync(runner, "ping", "{}",
                    TimeoutFor("ping"), ct);
                var info = result.IsOk ? ParseInfo(result.Value) : BridgeResult<EditorInfo>.Fail(result.Failure,
                    result.Error, result.Code);

                // Re-checked after the await. An Attach or Detach that happened during the ping
                // now owns the status, so this result is dropped.
                if (ct.IsCancellationRequested || generation != _generation)
                {
                    return;
                }

                switch (info.Failure)
                {
                    case BridgeFailure.None:
                        Info = info.Value;
                        // Info is kept even on a mismatch, so the page's version stays readable.
                        // The mismatch is final and is not retried.
                        if (info.Value.Protocol != 1)
                        {
                            SetStatus(BridgeStatus.Unavailable, BridgeUnavailableReason.ProtocolMismatch,
                                $"the page speaks protocol {info.Value.Protocol}, the app speaks 1");
                        }
                        else
                        {
                            SetStatus(BridgeStatus.Ready);
                        }

                        return;

                    // The page answered, but its script end is not there (ADR-043 'unavailable after a
                    // reload'): it is not going to become ready in this web view's lifetime.
                    case BridgeFailure.NoResultChannel:
                        SetStatus(BridgeStatus.Unavailable, BridgeUnavailableReason.NoResultChannel, info.Error);
                        return;

                    // The web view tore down mid-call: the next Attach starts a fresh handshake.
                    case BridgeFailure.Detached:
                    case BridgeFailure.Cancelled:
                        return;
                }

                // Every other failure, such as NotReady, TimedOut, Page or Malformed, is retried.
                // The deadline is only checked after a failed ping, so the whole wait can exceed
                // ConnectTimeout by up to one ping timeout.
                lastError = $"{info.Failure}{(info.Error is null ? "" : ": " + info.Error)}";
                if (_options.Time.GetElapsedTime(started) >= _options.ConnectTimeout)
                {
                    SetStatus(BridgeStatus.Unavailable, BridgeUnavailableReason.StartTimeout, lastError);
                    return;
                }

                // Cancelling during the wait throws OperationCanceledException, which is caught
                // below.
                await Task.Delay(_options.PingInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded or detached: the newer state owns the status.
        }
        catch (Exception exception)
        {
            // A crash in the poll must not leave the UI waiting forever; but a cancelled attachment owns
            // its own status, so only a current one may be marked dead.
            if (generation == _generation)
            {
                SetStatus(BridgeStatus.Unavailable, BridgeUnavailableReason.StartTimeout,
                    exception.GetType().Name + ": " + exception.Message);
            }
        }
    }

    // -- commands ------------------------------------------------------------

    public async Task<BridgeResult> ConfigureAsync(IReadOnlyDictionary<string, object> theme,
        IReadOnlyDictionary<string, string> strings, string? lang, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(strings);

        // Gives the keys theme, strings and lang. A null lang is still sent, as JSON null.
        var args = JsonSerializer.Serialize(new { theme, strings, lang }, ArgsJson);
        var result = await CallAsync("configure", args, ct);
        return result.Plain();
    }

    public async Task<BridgeResult> SetModeAsync(string mode, CancellationToken ct = default)
    {
        // Only null and empty are refused here. The value itself is passed to the page unchecked.
        ArgumentException.ThrowIfNullOrEmpty(mode);

        var args = JsonSerializer.Serialize(new { mode }, ArgsJson);
        var result = await CallAsync("setMode", args, ct);
        return result.Plain();
    }

    public async Task<BridgeResult> ShowDesignAsync(FloorplanAsset entry, bool fit = false, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The same encoder FloorplanMessage uses, or the entry would reach the page twice with two
        // different id spellings (ADR-043).
        var args = new StringBuilder("{\"entry\":").Append(FloorplanAssetPayload.SerializeEntry(entry));
        // fit is left out when false rather than sent as false.
        if (fit)
        {
            args.Append(",\"fit\":true");
        }

        args.Append('}');

        // Any answer other than an object whose accepted is exactly true becomes Malformed, for
        // example {} or {"accepted":"true"}.
        var result = await CallAsync("showDesign", args.ToString(), ct,
            data => data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("accepted", out var accepted)
                    && accepted.ValueKind == JsonValueKind.True
                ? null
                : "showDesign: the page did not answer {accepted:true}");

        return result.Plain();
    }

    public async Task<BridgeResult<DesignState>> GetDesignStateAsync(CancellationToken ct = default)
    {
        // The parse runs inside CallAsync, so a malformed answer comes back as a Malformed failure like
        // any other (the same contract showDesign has).
        var parsed = default(BridgeResult<DesignState>);
        var result = await CallAsync("getState", "{}", ct, data =>
        {
            parsed = ParseDesignState(data);
            return parsed.IsOk ? null : parsed.Error;
        });

        // parsed is only read when result is Ok, which means the validator ran and succeeded.
        return result.IsOk ? parsed : BridgeResult<DesignState>.Fail(result.Failure, result.Error, result.Code);
    }

    private TimeSpan TimeoutFor(string call) => _options.TimeoutFor?.Invoke(call) ?? FloorplanEditorCalls.DefaultTimeout(call);

    // -- the box -------------------------------------------------------------

    // One call: direction and interpretation with the script, method names from the one allow-list, the
    // transport from the runner.
    private async Task<BridgeResult<JsonElement>> CallAsync(string name, string argsJson,
        CancellationToken ct, Func<JsonElement, string?>? validate = null)
    {
        // A local copy, so a Detach during the await does not change which runner this call uses.
        var runner = _runner;
        if (runner is null)
        {
            return BridgeResult<JsonElement>.Fail(_detachedOnce ? BridgeFailure.Detached : BridgeFailure.NoRunner,
                "no runner attached");
        }

        // Commands are refused, not queued, until the handshake has reached Ready.
        if (Status != BridgeStatus.Ready)
        {
            return BridgeResult<JsonElement>.Fail(BridgeFailure.NotReady, $"the design bridge is {Status}");
        }

        // Captured so that a NoResultChannel from an older web view cannot mark a newer attachment
        // Unavailable.
        var generation = _generation;
        var result = await ExecuteAsync(runner, name, argsJson, TimeoutFor(name), ct);

        // Validation runs only on a page success. A validation error replaces it as Malformed and
        // carries no code.
        if (result.IsOk && validate is not null)
        {
            var error = validate(result.Value);
            if (error is not null)
            {
                result = BridgeResult<JsonElement>.Fail(BridgeFailure.Malformed, error);
            }
        }

        // The page failed to return answers for a call it just accepted: it is not going to become ready
        // in this web view's lifetime (ADR-043 'unavailable after a reload').
        if (result.Failure == BridgeFailure.NoResultChannel && generation == _generation)
        {
            SetStatus(BridgeStatus.Unavailable, BridgeUnavailableReason.NoResultChannel, result.Error);
        }

        return result;
    }

    private async Task<BridgeResult<JsonElement>> ExecuteAsync(IEmbeddedScriptRunner runner, string name,
        string argsJson, TimeSpan timeout, CancellationToken ct)
    {
        // A name the page does not know never becomes script text (ADR-045).
        var script = ScriptCallBuilder.Build(name, argsJson, FloorplanEditorCalls.AllSet);
        // Checked on the finished script text, in UTF-16 characters, before the runner is asked to
        // run anything.
        if (script.Length > _options.MaxScriptChars)
        {
            return BridgeResult<JsonElement>.Fail(BridgeFailure.TooLarge,
                $"{name}: the script is {script.Length:N0} characters, the limit is {_options.MaxScriptChars:N0}");
        }

        var run = await runner.RunAsync(script, timeout, ct);
        switch (run.Outcome)
        {
            case ScriptOutcome.Completed:
                if (!EnvelopeParser.TryParse(run.Raw, out var envelope, out var malformed))
                {
                    return BridgeResult<JsonElement>.Fail(BridgeFailure.Malformed, $"{name}: {malformed}");
                }

                // TryParse returning true is taken to mean envelope is not null.
                return envelope!.Ok
                    ? BridgeResult<JsonElement>.Success(envelope.Data)
                    : BridgeResult<JsonElement>.Fail(BridgeFailure.Page, envelope.Error ?? "the page gave no reason",
                        envelope.Code);

            case ScriptOutcome.NotReady:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.NotReady, run.Error);
            case ScriptOutcome.NoResultChannel:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.NoResultChannel, run.Error);
            case ScriptOutcome.TimedOut:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.TimedOut, run.Error);
            case ScriptOutcome.Detached:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.Detached, run.Error);
            case ScriptOutcome.Cancelled:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.Cancelled, run.Error);
            // Any outcome not listed above is reported as Faulted.
            default:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.Faulted, run.Error);
        }
    }

    // -- answers -------------------------------------------------------------

    private static BridgeResult<T> Malformed<T>(string error) => BridgeResult<T>.Fail(BridgeFailure.Malformed, error);

    // The minimum the protocol promises (login.html ping, ADR-044): protocol and editorVersion. The
    // webgl mode is best-effort, because an old addon must not look broken for it.
    private static BridgeResult<EditorInfo> ParseInfo(JsonElement data)
    {
        // TryGetInt32 rejects fractions such as 1.5 and numbers outside the int range.
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("protocol", out var protocol)
            || protocol.ValueKind != JsonValueKind.Number
            || !protocol.TryGetInt32(out var number))
        {
            return Malformed<EditorInfo>("ping: \"protocol\" is missing or not an integer");
        }

        // Stays "unknown" when webgl is absent, is not an object, or has no string mode.
        var mode = "unknown";
        string? reason = null;
        if (data.TryGetProperty("webgl", out var webgl) && webgl.ValueKind == JsonValueKind.Object)
        {
            mode = OptionalString(webgl, "mode") ?? mode;
            reason = OptionalString(webgl, "reason");
        }

        // A missing editorVersion becomes "", never null.
        return BridgeResult<EditorInfo>.Success(new EditorInfo(number, OptionalString(data, "editorVersion") ?? "", mode,
            reason));
    }

    private static string? OptionalString(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    // login.html getState: design.{platform,webgl,mode,ready,error,entryId,measured}. Only mode and ready
    // are required; the rest are per-model (ADR-043): what the page did not say is null, not a guess.
    private static BridgeResult<DesignState> ParseDesignState(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("design", out var design)
            || design.ValueKind != JsonValueKind.Object)
        {
            return Malformed<DesignState>(
                "getState: \"design\" is missing (the page is not in design mode, or does not know it)");
        }

        if (OptionalString(design, "mode") is not { } mode)
        {
            return Malformed<DesignState>("getState: design.mode is missing or not a string");
        }

        if (!design.TryGetProperty("ready", out var ready)
            || ready.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return Malformed<DesignState>("getState: design.ready is missing or not a boolean");
        }

        string? error = null;
        // Absent and null both become null. Any other non-string rejects the whole state.
        if (design.TryGetProperty("error", out var errorValue) && errorValue.ValueKind != JsonValueKind.Null)
        {
            if (errorValue.ValueKind != JsonValueKind.String)
            {
                return Malformed<DesignState>("getState: design.error is not a string");
            }

            error = errorValue.GetString();
        }

        string? entryId = null;
        if (design.TryGetProperty("entryId", out var id) && id.ValueKind != JsonValueKind.Null)
        {
            if (id.ValueKind != JsonValueKind.String)
            {
                return Malformed<DesignState>("getState: design.entryId is not a string");
            }

            entryId = id.GetString();
        }

        DesignMeasured? measured = null;
        if (design.TryGetProperty("measured", out var m) && m.ValueKind != JsonValueKind.Null)
        {
            // All three values must pass, or the whole measurement is rejected. For example,
            // {w:2.4, d:0.6, h:0} fails on h.
            if (!TryMetres(m, "w", out var w) || !TryMetres(m, "d", out var d) || !TryMetres(m, "h", out var h))
            {
                return Malformed<DesignState>("getState: design.measured must be {w, d, h}: finite numbers of metres above 0");
            }

            measured = new DesignMeasured(w, d, h);
        }

        return BridgeResult<DesignState>.Success(
            new DesignState(mode, ready.ValueKind == JsonValueKind.True, error, entryId, measured));
    }

    // A bounding-box measurement owns no model until it teaches one (ADR-043): a non-metric unit, a
    // sideways up-axis, or a zero-height pull-out cannot be described in metres, and a missing value
    // is not zero.
    private static bool TryMetres(JsonElement owner, string name, out double value)
    {
        value = 0;
        // Callers only use value when this returns true.
        return owner.ValueKind == JsonValueKind.Object
               && owner.TryGetProperty(name, out var e)
               && e.ValueKind == JsonValueKind.Number
               && e.TryGetDouble(out value)
               && double.IsFinite(value)
               && value > 0;
    }

    // Keys are written in camelCase ("lang", "strings"), as the page expects them. Strings are UTF-8
    // as-is: the page must not fix them up.
    private static readonly JsonSerializerOptions ArgsJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
