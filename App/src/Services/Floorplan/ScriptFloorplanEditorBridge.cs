/*
 * Drives an embedded editor page by running one named command per script through a runner and
 * turning each reply envelope into a typed result. Attach starts a generation-stamped handshake
 * that pings until the page answers, the result channel is lost, or the connect timeout passes.
 * Commands are refused unless the status is Ready or Unresponsive. Each one goes from CallAsync to
 * ExecuteAsync, which builds and size-checks the script and maps the outcome, and then to
 * NoteTransport, which moves the status between Ready, Unresponsive and Unavailable. Polling reads
 * the state, raises SnapshotChanged and pulls drafts at a throttled rate. Exports run a
 * begin/status/take loop, and store loads are split into calls that fit both size limits.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

using App.Services.Embedded;

namespace App.Services.Floorplan;

/// <summary>
/// Drives the embedded floor plan editor page through
/// <see cref="IEmbeddedScriptRunner.RunAsync"/>, one command at a time - the editor's
/// state is polled, never subscribed to.
/// </summary>
public sealed class ScriptFloorplanEditorBridge : IFloorplanEditorBridge
{
    /// <summary>
    /// Caps both RegisterDevicesAsync and RegisterZonesAsync; a longer list throws
    /// ArgumentException before anything is serialized or sent.
    /// </summary>
    public const int MaxDevicesPerCall = 2000;
    public const int MaxStoreArgsChars = 4000000;
    /// <summary>
    /// StoreNameForPage cuts longer names to this length, for example a 250-character store name is
    /// sent as its first 200 characters, or 199 when the 200th is a high surrogate.
    /// </summary>
    public const int MaxStoreNameChars = 200;

    /// <summary>The part name a store-plan save marks as saved.</summary>
    internal const string StorePlanPart = "storePlan";

    // The first loadStore call replaces the store context, every following one appends to it.
    const string AppendPrefix = "{\"parts\":[";
    /// <summary>
    /// Closes the parts array that FirstPrefix opens; with "append":false the page replaces its
    /// store context.
    /// </summary>
    const string FirstSuffix = "],\"append\":false}";
    /// <summary>
    /// Pairs with AppendPrefix for the second and every later loadStore call of one store load.
    /// </summary>
    const string AppendSuffix = "],\"append\":true}";

    /// <summary>
    /// Fixed at construction; supplies the time source, timeouts, intervals, the failure threshold
    /// and the size limits.
    /// </summary>
    readonly BridgeOptions _options;
    /// <summary>
    /// Null until Attach and again after Detach; CallAsync and PingAsync read it once per call, so
    /// a detach mid-call does not swap the runner under a running command.
    /// </summary>
    IEmbeddedScriptRunner? _runner;
    /// <summary>
    /// Cancels the running handshake's pings and delays when StopCurrent runs.
    /// </summary>
    CancellationTokenSource? _attachCts;
    /// <summary>
    /// Bumped by every StopCurrent and again by Attach; the handshake and CallAsync keep a copy,
    /// and a result whose copy no longer matches changes neither status nor failure counts.
    /// </summary>
    int _generation;
    /// <summary>
    /// Completed with the first Ready or Unavailable of the current attach, or with NotAttached by
    /// Detach; replaced on every Attach.
    /// </summary>
    TaskCompletionSource<BridgeStatus> _settled = NewSettled();
    /// <summary>
    /// Lets a call made without a runner report Detached after a Detach and NotReady before any
    /// attach.
    /// </summary>
    bool _detachedOnce;
    /// <summary>
    /// Failures counted by CountFailure since the last healthy reply; compared against
    /// UnresponsiveAfter.
    /// </summary>
    int _consecutiveFailures;
    /// <summary>
    /// The last trouble text written to the log, so a repeating failure is logged once until it
    /// changes or a healthy reply clears it.
    /// </summary>
    string? _lastTrouble;
    /// <summary>
    /// The rev of the last pulled draft; -1 means none, so any dirty revision differs from it.
    /// </summary>
    int _lastDraftRev = -1;
    /// <summary>
    /// Timestamp from the options' time source taken at the start of the last GetDraftAsync,
    /// successful or not.
    /// </summary>
    long _lastDraftAttempt;
    /// <summary>
    /// False until the first draft pull, which is therefore due at once regardless of the
    /// timestamp.
    /// </summary>
    bool _draftAttempted;

    public ScriptFloorplanEditorBridge(BridgeOptions? options = null)
    {
        // Without options the defaults of BridgeOptions apply.
        _options = options ?? new BridgeOptions();
    }

    /// <summary>
    /// Starts NotAttached; only SetStatus changes it.
    /// </summary>
    public BridgeStatus Status { get; private set; } = BridgeStatus.NotAttached;

    /// <summary>
    /// Meaningful only while Unavailable; SetStatus resets it to None for every other status.
    /// </summary>
    public BridgeUnavailableReason UnavailableReason { get; private set; } = BridgeUnavailableReason.None;

    /// <summary>
    /// Like the reason, cleared to null by SetStatus whenever the status is not Unavailable.
    /// </summary>
    public string? UnavailableDetail { get; private set; }

    /// <summary>
    /// Set by the handshake on any successful ping, including one whose protocol is refused, so the
    /// page's version stays readable.
    /// </summary>
    public EditorInfo? Info { get; private set; }

    /// <summary>
    /// Replaced by each successful GetStateAsync and cleared on Attach; also the baseline for
    /// deciding whether SnapshotChanged is raised.
    /// </summary>
    public EditorSnapshot? LastSnapshot { get; private set; }

    /// <summary>
    /// Set by GetDraftAsync and cleared when a snapshot shows a saved layout.
    /// </summary>
    public Draft? LastDraft { get; private set; }

    /// <summary>
    /// Raised only when the status or the unavailable reason changes; a new detail alone raises
    /// nothing.
    /// </summary>
    public event EventHandler? StatusChanged;

    /// <summary>
    /// Raised from GetStateAsync for a first snapshot, a changed one, or one that carries notices.
    /// </summary>
    public event EventHandler<EditorSnapshot>? SnapshotChanged;

    /// <summary>Wire a runner and start the handshake: the editor is pinged until it
    /// answers or <see cref="BridgeOptions.ConnectTimeout"/> has passed. Attaching the
    /// same runner again is a no-op; a different one starts over.</summary>
    public void Attach(IEmbeddedScriptRunner runner)
    {
        // A null runner throws before any state is touched.
        ArgumentNullException.ThrowIfNull(runner);
        // Re-attaching the current runner returns without restarting, whatever status it has
        // reached, including Unavailable.
        if (ReferenceEquals(_runner, runner) && Status != BridgeStatus.NotAttached) return;

        // Cancels the old handshake and bumps the generation before any new state is set, so the
        // old handshake's results are discarded.
        StopCurrent();
        var cts = new CancellationTokenSource();
        _attachCts = cts;
        _runner = runner;
        // Per-attach counters and the draft bookkeeping start over, so the first poll of the new
        // page can pull a draft at once.
        _detachedOnce = false;
        _consecutiveFailures = 0;
        _lastTrouble = null;
        _lastDraftRev = -1;
        _draftAttempted = false;
        Info = null;
        LastSnapshot = null;
        // The settled task is per attach: the previous outcome says nothing about this one.
        _settled = NewSettled();
        // The handshake keeps this number; any later Attach or Detach makes it stale.
        var generation = ++_generation;

        // Connecting goes out before the handshake starts, so subscribers see it first; it does
        // not complete the settled task.
        SetStatus(BridgeStatus.Connecting);
        // Not awaited; HandshakeAsync catches its own exceptions and reports them through the
        // status.
        _ = HandshakeAsync(runner, generation, cts.Token);
    }

    /// <summary>Stop everything and forget the editor's info.</summary>
    public void Detach()
    {
        // Remembers whether anything had started, so a Detach on a never-attached bridge raises no
        // status event.
        var hadStarted = _runner is not null || Status != BridgeStatus.NotAttached;
        StopCurrent();
        _runner = null;
        _detachedOnce = true;
        Info = null;
        _consecutiveFailures = 0;
        // SetStatus raises StatusChanged only when the status really changes.
        if (hadStarted) SetStatus(BridgeStatus.NotAttached);
        // Releases WhenSettledAsync waiters of a handshake that never finished; if the attach had
        // already settled, TrySetResult leaves the first outcome in place.
        _settled.TrySetResult(BridgeStatus.NotAttached);
    }

    /// <summary>
    /// Returns the task of the current attach; a task fetched before Attach belongs to the source
    /// that Attach replaces, and only a later Detach would complete it.
    /// </summary>
    public Task<BridgeStatus> WhenSettledAsync() => _settled.Task;

    void StopCurrent()
    {
        // Incrementing first makes any in-flight handshake loop or call ignore its own result.
        _generation++;
        var cts = _attachCts;
        _attachCts = null;
        // The source is taken out of the field before Cancel, so the next Attach installs a fresh
        // one; an already disposed source is ignored.
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Continuations run asynchronously so WhenSettledAsync awaiters do not run inline inside
    /// SetStatus or Detach.
    /// </summary>
    static TaskCompletionSource<BridgeStatus> NewSettled() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    void SetStatus(BridgeStatus status,
        BridgeUnavailableReason reason = BridgeUnavailableReason.None,
        string? detail = null)
    {
        // Compared before the properties are overwritten; only status or reason changes count as a
        // change.
        var changed = Status != status || UnavailableReason != reason;
        Status = status;
        UnavailableReason = status == BridgeStatus.Unavailable
            ? reason : BridgeUnavailableReason.None;
        UnavailableDetail = status == BridgeStatus.Unavailable ? detail : null;
        if (changed) StatusChanged?.Invoke(this, EventArgs.Empty);
        // Only the two final outcomes settle the attach; Connecting, Unresponsive and NotAttached
        // (apart from Detach) leave it pending, and later outcomes cannot overwrite the first.
        if (status is BridgeStatus.Ready or BridgeStatus.Unavailable)
            _settled.TrySetResult(status);
    }

    // ---- Handshake / status ---------------------------------------------------

    async Task HandshakeAsync(IEmbeddedScriptRunner runner, int generation, CancellationToken ct)
    {
        try
        {
            // The connect timeout is measured from here, across all pings and pauses.
            var started = _options.Time.GetTimestamp();
            string? lastTrouble = null;

            // Each pass re-checks both the token and the generation, so a superseded handshake
            // stops without touching status.
            while (!ct.IsCancellationRequested && generation == _generation)
            {
                // Goes straight to ExecuteAsync and not through CallAsync, so the Connecting
                // status does not refuse the ping and its failures are not counted toward
                // Unresponsive.
                var result = await PingCoreAsync(runner, ct);
                // Checked again after the await, because a Detach or new Attach may have happened
                // while the ping ran.
                if (ct.IsCancellationRequested || generation != _generation) return;

                switch (result.Failure)
                {
                    case BridgeFailure.None:
                        // Recorded before the protocol check so a refused page still exposes its
                        // version and WebGL mode.
                        Info = result.Value!;
                        // Only protocol 1 is accepted; a page answering 2 ends Unavailable with
                        // ProtocolMismatch and a detail naming both numbers.
                        if (result.Value!.Protocol != 1)
                        {
                            SetStatus(BridgeStatus.Unavailable,
                                BridgeUnavailableReason.ProtocolMismatch,
                                $"the page speaks protocol {result.Value.Protocol}, the app speaks 1");
                            return;
                        }
                        SetStatus(BridgeStatus.Ready);
                        return;
                    // A lost result channel ends the handshake at once; no retry can bring it
                    // back.
                    case BridgeFailure.NoResultChannel:
                        SetStatus(BridgeStatus.Unavailable,
                            BridgeUnavailableReason.NoResultChannel, result.Error);
                        return;
                    // These end the handshake quietly: the status stays as it is, and only a
                    // Detach settles the attach.
                    case BridgeFailure.Detached:
                    case BridgeFailure.Cancelled:
                        return;
                    // Any other failure is retried; for example, with a ten-second connect timeout
                    // and pings failing every second, the check after the failure that passes the
                    // ten-second mark ends Unavailable with StartTimeout and the last trouble as
                    // detail.
                    default:
                        lastTrouble = $"{result.Failure}{(result.Error == null ? "" : ": " + result.Error)}";
                        if (_options.Time.GetElapsedTime(started) >= _options.ConnectTimeout)
                        {
                            SetStatus(BridgeStatus.Unavailable,
                                BridgeUnavailableReason.StartTimeout, lastTrouble);
                            return;
                        }
                        // The pause observes the token; a detach during it throws
                        // OperationCanceledException, handled below.
                        await Task.Delay(_options.PingInterval, ct);
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Detached or replaced mid-wait - the new state was already published.
        }
        catch (Exception ex)
        {
            // A misbehaving runner ends the handshake as unavailable rather than unobserved.
            if (generation == _generation)
                SetStatus(BridgeStatus.Unavailable,
                    BridgeUnavailableReason.StartTimeout, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Shared by the handshake and PingAsync; the ping's timeout comes from TimeoutFor.
    /// </summary>
    async Task<BridgeResult<EditorInfo>> PingCoreAsync(IEmbeddedScriptRunner runner, CancellationToken ct)
    {
        var call = await ExecuteAsync(runner, "ping", "{}",
            TimeoutFor("ping"), ct);
        // A reply is turned into EditorInfo; a failure keeps its kind, text and page code.
        return call.IsOk ? ParseInfo(call.Value!) : BridgeResult<EditorInfo>.Fail(call.Failure, call.Error!, call.Code);
    }

    /// <inheritdoc />
    public async Task<BridgeResult<EditorInfo>> PingAsync(CancellationToken ct = default)
    {
        // Works in any status as long as a runner is attached, and never changes status or
        // counters.
        var runner = _runner;
        if (runner is null)
            return BridgeResult<EditorInfo>.Fail(
                _detachedOnce ? BridgeFailure.Detached : BridgeFailure.NotReady,
                "no runner attached");
        return await PingCoreAsync(runner, ct);
    }

    // ---- Commands --------------------------------------------------------------

    /// <inheritdoc />
    public async Task<BridgeResult> ConfigureAsync(
        IReadOnlyDictionary<string, object?> theme,
        IReadOnlyDictionary<string, string> strings,
        string? lang,
        CancellationToken ct = default)
    {
        // Theme and strings are required; lang may be null and is then sent as JSON null.
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(strings);
        // The anonymous object becomes camel-case members theme, strings and lang.
        var args = JsonSerializer.Serialize(
            new { theme, strings, lang }, ArgsJson);
        var call = await CallAsync("configure", args, ct);
        // Plain keeps success or failure and drops the reply's data.
        return call.Plain();
    }

    /// <inheritdoc />
    public async Task<BridgeResult<RegisterReport>> RegisterAssetsAsync(
        IReadOnlyList<FloorplanAsset> assets, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(assets);

        // Batches keep one call's JSON inside the script limit.
        var batches = FloorplanAssetPayload.Batches(assets);

        var registered = 0;
        var pending = 0;
        var rejected = new List<RejectedAsset>();
        // Batches go out in order; registered counts and rejections add up across batches.
        for (var i = 0; i < batches.Count; i++)
        {
            var call = await CallAsync("registerAssets", batches[i].ArgsJson, ct);
            if (!call.IsOk)
            {
                // The batch position is logged only when there are several, to tell which one
                // failed.
                if (batches.Count > 1)
                    AppLog.Instance.Warn("FloorplanBridge", $"registerAssets call {i + 1} of {batches.Count} " +
                        $"({batches[i].Count} device types) failed: {call.Failure}" +
                        $"{(call.Error == null ? "" : " - " + call.Error)}");
                // The first failing batch ends the method; batches already accepted by the page
                // are not reported back.
                return BridgeResult<RegisterReport>.Fail(call.Failure, call.Error!, call.Code);
            }
            var parsed = ParseRegisterReport(call.Value!);
            // A malformed report stops the remaining batches as well.
            if (!parsed.IsOk) return parsed;

            registered += parsed.Value!.Registered;
            rejected.AddRange(parsed.Value.Rejected);
            // Pending is the last batch's figure, not a sum: batches reporting 5 then 2 pending
            // give 2.
            pending = parsed.Value.Pending;
        }
        return BridgeResult<RegisterReport>.Success(new RegisterReport(registered, rejected, pending));
    }

    /// <inheritdoc />
    public async Task<BridgeResult<DeviceRegisterReport>> RegisterDevicesAsync(
        IReadOnlyList<FloorplanDevice> devices, bool canCreate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Checked before serialization, so an oversize list never reaches the page.
        if (devices.Count > MaxDevicesPerCall)
            throw new ArgumentException(
                $"registerDevices takes at most {MaxDevicesPerCall} devices ({devices.Count} given).",
                nameof(devices));

        // Sent as members devices and canCreate.
        var args = JsonSerializer.Serialize(new { devices, canCreate }, ArgsJson);
        var call = await CallAsync("registerDevices", args, ct);
        return call.IsOk
            ? ParseDeviceRegisterReport(call.Value!)
            : BridgeResult<DeviceRegisterReport>.Fail(call.Failure, call.Error!, call.Code);
    }

    /// <inheritdoc />
    public async Task<BridgeResult<DevicePlan>> GetDevicePlanAsync(CancellationToken ct = default)
    {
        var call = await CallAsync("getDevicePlan", "{}", ct);
        return call.IsOk
            ? ParseDevicePlan(call.Value!)
            : BridgeResult<DevicePlan>.Fail(call.Failure, call.Error!, call.Code);
    }

    /// <inheritdoc />
    public async Task<BridgeResult<LinkReport>> LinkDevicesAsync(
        IReadOnlyList<DeviceLink> links, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(links);
        // An empty list returns an empty report without a call, so the page and the status are
        // untouched.
        if (links.Count == 0)
            return BridgeResult<LinkReport>.Success(new LinkReport(0, Array.Empty<RejectedLink>()));

        var args = JsonSerializer.Serialize(new { links }, ArgsJson);
        var call = await CallAsync("linkDevices", args, ct);
        return call.IsOk
            ? ParseLinkReport(call.Value!)
            : BridgeResult<LinkReport>.Fail(call.Failure, call.Error!, call.Code);
    }

    /// <inheritdoc />
    public async Task<BridgeResult<int>> NewLayoutAsync(CancellationToken ct = default)
    {
        var call = await CallAsync("newLayout", "{}", ct);
        if (!call.IsOk) return BridgeResult<int>.Fail(call.Failure, call.Error!, call.Code);

        // The reply's rev is the new layout's revision; a missing or non-integer rev is malformed.
        return TryInt(call.Value!, "rev", out var rev)
            ? BridgeResult<int>.Success(rev)
            : Malformed<int>("newLayout: \"rev\" is missing or not an integer");
    }

    /// <inheritdoc />
    public async Task<BridgeResult<LoadReport>> LoadLayoutFromGlbAsync(
        string glbBase64, string? draftJson = null, CancellationToken ct = default)
    {
        // The GLB text must be non-empty; null or empty throws.
        ArgumentException.ThrowIfNullOrEmpty(glbBase64);
        // The draft member is left out when there is no draft to carry.
        var args = draftJson is null
            ? JsonSerializer.Serialize(new { glbBase64 }, ArgsJson)
            : JsonSerializer.Serialize(new { glbBase64, draft = draftJson }, ArgsJson);
        // The draft, when present, is sent as a JSON string member, not as a nested object.
        return await LoadAsync(args, ct);
    }

    /// <inheritdoc />
    public async Task<BridgeResult<LoadReport>> RestoreDraftOverNewLayoutAsync(
        string draftJson, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(draftJson);

        // Reset to a new layout, read that layout back and load it with the draft over it.
        var fresh = await CallAsync("newLayout", "{}", ct);
        // A failure here returns before anything else is sent.
        if (!fresh.IsOk) return BridgeResult<LoadReport>.Fail(fresh.Failure, fresh.Error!, fresh.Code);

        // Calls getDraft directly, not through GetDraftAsync, so LastDraft and the draft throttle
        // are left alone.
        var modelLayout = await CallAsync("getDraft", "{}", ct);
        if (!modelLayout.IsOk)
            return BridgeResult<LoadReport>.Fail(modelLayout.Failure, modelLayout.Error!, modelLayout.Code);
        // An empty layoutJson is refused; by this point the editor already shows the fresh layout.
        if (!TryString(modelLayout.Value!, "layoutJson", out var baseline) || baseline.Length == 0)
            return Malformed<LoadReport>("getDraft: \"layoutJson\" is missing or empty");

        // Both the fresh layout and the caller's draft travel as JSON strings in one loadLayout
        // call.
        var args = JsonSerializer.Serialize(new { layoutJson = baseline, draft = draftJson }, ArgsJson);
        return await LoadAsync(args, ct);
    }

    /// <summary>
    /// Shared by both load paths: one loadLayout call whose reply becomes a LoadReport.
    /// </summary>
    async Task<BridgeResult<LoadReport>> LoadAsync(string args, CancellationToken ct)
    {
        var call = await CallAsync("loadLayout", args, ct);
        return call.IsOk ? ParseLoadReport(call.Value!) : BridgeResult<LoadReport>.Fail(call.Failure, call.Error!, call.Code);
    }

    // ---- Polling ---------------------------------------------------------------

    /// <inheritdoc />
    public async Task<BridgeResult<EditorSnapshot>> GetStateAsync(CancellationToken ct = default)
    {
        // Filled by the validator below, which runs only when the call itself succeeded.
        BridgeResult<EditorSnapshot> parsed = default!;
        // Validating inside CallAsync puts a malformed snapshot through NoteTransport as
        // Malformed, so it counts toward Unresponsive.
        var call = await CallAsync("getState", "{}", ct, d =>
        {
            parsed = ParseSnapshot(d);
            // Null tells CallAsync the reply is valid; the error text otherwise becomes the
            // Malformed failure.
            return parsed.IsOk ? null : parsed.Error;
        });
        if (!call.IsOk) return BridgeResult<EditorSnapshot>.Fail(call.Failure, call.Error!, call.Code);

        // The call only succeeds if the validator returned null, so parsed holds a snapshot here.
        var snapshot = parsed.Value!;
        // The previous snapshot is kept before replacing it, for the change check below.
        var previous = LastSnapshot;
        LastSnapshot = snapshot;

        // Saved: the remembered draft is no longer current.
        if (!snapshot.Dirty && snapshot.HasLayout) { LastDraft = null; _lastDraftRev = -1; }

        // Only a changed state, or one that carries notices, is raised.
        if (previous is null || !SameState(previous, snapshot) || snapshot.Notices.Count > 0)
            SnapshotChanged?.Invoke(this, snapshot);

        // The same success result the validator produced.
        return parsed;
    }

    /// <inheritdoc />
    public Task<BridgeResult<EditorSnapshot>> PollAsync(CancellationToken ct = default) =>
        PollOnceAsync(ct);

    internal async Task<BridgeResult<EditorSnapshot>> PollOnceAsync(CancellationToken ct = default)
    {
        // Any failure of the state read is returned as is, without a draft attempt.
        var state = await GetStateAsync(ct);
        if (!state.IsOk) return state;

        // A dirty snapshot whose rev differs from the last pulled draft triggers a pull; a clean
        // one or an already pulled rev does not.
        var snapshot = state.Value!;
        // A changed revision with unsaved content: fetch the draft, but no more than
        // once per minimum interval.
        if (snapshot.Dirty && snapshot.Rev != _lastDraftRev && DraftPullDue())
        {
            // A draft failure is returned together with the snapshot: the result carries the
            // snapshot as value plus the draft's failure, error and code.
            var dr = await GetDraftAsync(ct);
            return dr.IsOk ? state : new BridgeResult<EditorSnapshot>(snapshot, dr.Failure, dr.Error!, dr.Code);
        }
        return state;
    }

    /// <summary>
    /// Example: with a five-second minimum interval and the last attempt three seconds ago, no pull
    /// happens until two more seconds pass; the very first pull is always due.
    /// </summary>
    bool DraftPullDue() =>
        !_draftAttempted || _options.Time.GetElapsedTime(_lastDraftAttempt) >= _options.DraftMinInterval;

    /// <inheritdoc />
    public async Task<BridgeResult<Draft>> GetDraftAsync(
        CancellationToken ct = default, bool pin = false)
    {
        // Stamped before the call, so failed pulls are throttled as well as successful ones.
        _draftAttempted = true;
        _lastDraftAttempt = _options.Time.GetTimestamp();

        // With pin set, the arguments carry "pin":true; otherwise they are empty.
        var call = await CallAsync("getDraft",
            pin ? "{\"pin\":true}" : "{}", ct);
        if (!call.IsOk) return BridgeResult<Draft>.Fail(call.Failure, call.Error!, call.Code);

        // Both layoutJson (a string) and rev (an integer) are required.
        if (!TryString(call.Value!, "layoutJson", out var json)
            || !TryInt(call.Value!, "rev", out var rev))
            return Malformed<Draft>("getDraft: \"layoutJson\" or \"rev\" is missing or has the wrong type");

        // The store plan's text: absent or null when there is none, never empty.
        if (!TryOptionalText(call.Value!, "storePlanJson", out var storePlan)
            || storePlan is { Length: 0 })
            return Malformed<Draft>("getDraft: \"storePlanJson\" is neither the store plan's text nor null");

        // Remembering the rev stops PollOnceAsync from pulling the same revision again.
        var draft = new Draft(json, rev, storePlan);
        LastDraft = draft;
        _lastDraftRev = rev;
        return BridgeResult<Draft>.Success(draft);
    }

    /// <inheritdoc />
    public async Task<BridgeResult<bool>> MarkSavedAsync(int rev, CancellationToken ct = default)
    {
        // Sent as the single member rev.
        var args = JsonSerializer.Serialize(new { rev }, ArgsJson);
        var call = await CallAsync("markSaved", args, ct);
        if (!call.IsOk) return BridgeResult<bool>.Fail(call.Failure, call.Error!, call.Code);

        // The result is the page's dirty flag after marking; a missing or non-boolean flag is
        // malformed.
        return TryBool(call.Value!, "dirty", out var dirty)
            ? BridgeResult<bool>.Success(dirty)
            : Malformed<bool>("markSaved: \"dirty\" is missing or not a boolean");
    }

    /// <inheritdoc />
    public async Task<BridgeResult<ExportedLayout>> ExportAsync(
        string name, CancellationToken ct = default, bool requireRoomZones = false)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The linked source stops the export on either the caller's token or the overall timeout;
        // it is disposed in the finally block.
        var overall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // One budget covers beginExport, every status poll and pause, and takeExport.
            overall.CancelAfter(_options.ExportOverallTimeout);
            var token = overall.Token;

            // Sent as name and requireRoomZones.
            var beginArgs = JsonSerializer.Serialize(new { name, requireRoomZones }, ArgsJson);
            var begin = await CallAsync("beginExport", beginArgs, token);
            if (!begin.IsOk)
                return NormalizeExport(BridgeResult<ExportedLayout>.Fail(begin.Failure, begin.Error!, begin.Code), ct, overall);
            // The job id identifies the export in the later calls, and the rev is kept to check
            // the taken result.
            if (!TryString(begin.Value!, "jobId", out var jobId) || !TryInt(begin.Value!, "rev", out var beginRev))
                return Malformed<ExportedLayout>("beginExport: \"jobId\" or \"rev\" is missing or has the wrong type");

            // The same job-id arguments serve exportStatus and takeExport.
            var statusArgs = JsonSerializer.Serialize(new { jobId }, ArgsJson);
            // The loop only leaves by break on "done"; every other way out returns.
            while (true)
            {
                var status = await CallAsync("exportStatus", statusArgs, token);
                if (!status.IsOk)
                    return NormalizeExport(BridgeResult<ExportedLayout>.Fail(status.Failure, status.Error!, status.Code), ct, overall);

                if (!TryString(status.Value!, "status", out var state))
                    return Malformed<ExportedLayout>("exportStatus: \"status\" is missing or not a string");
                // "done" ends polling; "error" becomes a Page failure with code export-failed;
                // "running" waits and polls again.
                if (state == "done") break;
                if (state == "error")
                {
                    var why = TryString(status.Value!, "error", out var w) ? w : "the page gave no reason";
                    // Without an error text from the page a fixed reason is used.
                    return BridgeResult<ExportedLayout>.Fail(BridgeFailure.Page, why, "export-failed");
                }
                // Any status other than the three known ones is malformed, e.g. "queued".
                if (state != "running")
                    return Malformed<ExportedLayout>($"exportStatus: unknown status '{state}'");

                // The pause observes the combined token, so either cancellation ends the wait.
                try { await Task.Delay(_options.ExportPollInterval, token); }
                catch (OperationCanceledException)
                {
                    // Normalized so an overall timeout during the pause reads as TimedOut.
                    return NormalizeExport(BridgeResult<ExportedLayout>.Fail(BridgeFailure.Cancelled), ct, overall);
                }
            }

            // Reads the finished bytes and their rev.
            var taken = await CallAsync("takeExport", statusArgs, token);
            if (!taken.IsOk)
                return NormalizeExport(BridgeResult<ExportedLayout>.Fail(taken.Failure, taken.Error!, taken.Code), ct, overall);

            // ParseExport also checks that the taken rev matches the one beginExport reported.
            return ParseExport(taken.Value!, beginRev);
        }
        finally
        {
            // Disposing also stops the CancelAfter timer.
            overall.Dispose();
        }
    }

    /// <summary>An export that ran out of <see cref="BridgeOptions.ExportOverallTimeout"/> is not the
    /// caller's cancellation - say which one it was.</summary>
    BridgeResult<T> NormalizeExport<T>(BridgeResult<T> result, CancellationToken caller, CancellationTokenSource overall)
    {
        // Example: the caller's token is untouched but the overall source fired after a 120-second
        // budget, so Cancelled becomes TimedOut, "did not finish within 120 s"; a caller
        // cancellation stays Cancelled.
        if (result.Failure == BridgeFailure.Cancelled && !caller.IsCancellationRequested && overall.IsCancellationRequested)
            return BridgeResult<T>.Fail(BridgeFailure.TimedOut,
                $"the export did not finish within {_options.ExportOverallTimeout.TotalSeconds:0} s");
        return result;
    }

    /// <summary>
    /// A per-call override from the options wins; when it is absent or returns null, the command's
    /// default timeout applies.
    /// </summary>
    TimeSpan TimeoutFor(string call) =>
        _options.TimeoutFor?.Invoke(call) ?? FloorplanEditorCalls.DefaultTimeout(call);

    async Task<BridgeResult<JsonElement>> CallAsync(string name, string argsJson, CancellationToken ct,
        Func<JsonElement, string?>? validate = null)
    {
        // Read once so a concurrent Detach cannot swap the runner mid-call.
        var runner = _runner;
        if (runner is null)
            return BridgeResult<JsonElement>.Fail(
                _detachedOnce ? BridgeFailure.Detached : BridgeFailure.NotReady,
                "no runner attached");

        // Connecting, NotAttached and Unavailable refuse before any script runs; these refusals
        // skip NoteTransport and are not counted.
        if (Status is not (BridgeStatus.Ready or BridgeStatus.Unresponsive))
            return BridgeResult<JsonElement>.Fail(
                BridgeFailure.NotReady, $"the editor bridge is {Status}");

        // Captured before the await; if the bridge is re-attached or detached meanwhile, the
        // result still returns but does not touch the new attach's status.
        var generation = _generation;
        var result = await ExecuteAsync(runner, name, argsJson, TimeoutFor(name), ct);

        // A reply the validator rejects counts as malformed.
        if (result.IsOk && validate is not null)
        {
            // The validator sees only successful replies; its error text replaces success with
            // Malformed.
            var error = validate(result.Value!);
            if (error is not null)
                result = BridgeResult<JsonElement>.Fail(BridgeFailure.Malformed, error);
        }

        // Only a result from the current generation feeds the failure counter and status.
        if (generation == _generation) NoteTransport(result);
        return result;
    }

    /// <summary>One command over the runner and its reply envelope: no status, no
    /// counting, nothing observable.</summary>
    async Task<BridgeResult<JsonElement>> ExecuteAsync(IEmbeddedScriptRunner runner,
        string name, string argsJson, TimeSpan timeout, CancellationToken ct)
    {
        // The script is built from the command name, its arguments and the allowed command set.
        var script = ScriptCallBuilder.Build(name, argsJson, FloorplanEditorCalls.AllSet);
        // Oversized scripts are refused before running, as TooLarge, with both sizes formatted
        // with thousands separators.
        if (script.Length > _options.MaxScriptChars)
            return BridgeResult<JsonElement>.Fail(BridgeFailure.TooLarge,
                $"{name}: the script is {script.Length:N0} characters, the limit is {_options.MaxScriptChars:N0}");

        // The runner applies the timeout and the token itself and reports the outcome instead of
        // throwing.
        var result = await runner.RunAsync(script, timeout, ct);

        switch (result.Outcome)
        {
            case ScriptOutcome.Completed:
                // A completed script's raw text must parse as an envelope; otherwise the reply is
                // Malformed with the command name prefixed.
                if (!EnvelopeParser.TryParse(result.Raw, out var envelope, out var error))
                    return BridgeResult<JsonElement>.Fail(BridgeFailure.Malformed, name + ": " + error);
                // An ok envelope yields its data; a refusal becomes a Page failure carrying the
                // page's error and code.
                return envelope!.Ok
                    ? BridgeResult<JsonElement>.Success(envelope.Data)
                    : BridgeResult<JsonElement>.Fail(BridgeFailure.Page,
                        envelope.Error ?? "the page gave no reason", envelope.Code);

            case ScriptOutcome.NotReady:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.NotReady, result.Error!);
            case ScriptOutcome.NoResultChannel:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.NoResultChannel, result.Error!);
            case ScriptOutcome.TimedOut:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.TimedOut, result.Error!);
            case ScriptOutcome.Detached:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.Detached, result.Error!);
            case ScriptOutcome.Cancelled:
                return BridgeResult<JsonElement>.Fail(BridgeFailure.Cancelled, result.Error!);
            default:
                // Any outcome not named above is treated as Faulted.
                return BridgeResult<JsonElement>.Fail(BridgeFailure.Faulted, result.Error!);
        }
    }

    /// <summary>Folds a command result into the bridge's status: a lost result channel
    /// makes it unavailable, a run of countable failures makes it unresponsive, anything
    /// else the page answered clears both.</summary>
    void NoteTransport(BridgeResult<JsonElement> result)
    {
        switch (result.Failure)
        {
            // A lost channel makes the bridge Unavailable; the gate in CallAsync then refuses
            // every command, so nothing can bring it back short of a new Attach.
            case BridgeFailure.NoResultChannel:
                SetStatus(BridgeStatus.Unavailable,
                    BridgeUnavailableReason.NoResultChannel, result.Error);
                break;

            // These neither count as failures nor reset the counter.
            case BridgeFailure.Detached:
            case BridgeFailure.TooLarge:
            case BridgeFailure.Cancelled:
                // Says nothing about the page.
                break;

            // Transport-level failures count toward Unresponsive.
            case BridgeFailure.NotReady:
            case BridgeFailure.TimedOut:
            case BridgeFailure.Faulted:
            case BridgeFailure.Malformed:
                CountFailure(result);
                break;

            // A page reply says the page is alive, unless it carries one of its fault codes.
            case BridgeFailure.Page when result.Code is "not-loaded" or "bad-return" or "exception":
                CountFailure(result);
                break;

            // A success, or a page refusal with another code, resets the counter and the log
            // suppression and lifts Unresponsive back to Ready.
            default:
                _consecutiveFailures = 0;
                _lastTrouble = null;
                if (Status == BridgeStatus.Unresponsive)
                    SetStatus(BridgeStatus.Ready);
                break;
        }
    }

    /// <summary>Logs once per kind of trouble, not per failed call, and marks the page
    /// unresponsive after enough failures in a row.</summary>
    void CountFailure(BridgeResult<JsonElement> result)
    {
        // The trouble text joins kind, optional code and error, for example "Page/not-loaded: ..."
        // or "TimedOut: ...".
        var trouble = $"{result.Failure}{(result.Code == null ? "" : "/" + result.Code)}: {result.Error}";
        // Logged only when the text differs from the last logged one, so a stream of identical
        // timeouts writes one warning.
        if (!string.Equals(_lastTrouble, trouble, StringComparison.Ordinal))
        {
            _lastTrouble = trouble;
            AppLog.Instance.Warn("FloorplanBridge", "The editor page did not answer properly - " + trouble);
        }

        // Keeps counting while Unresponsive; with UnresponsiveAfter at 3, the third failure in a
        // row moves Ready to Unresponsive, and only Ready can be moved.
        _consecutiveFailures++;
        if (_consecutiveFailures >= _options.UnresponsiveAfter && Status == BridgeStatus.Ready)
            SetStatus(BridgeStatus.Unresponsive);
    }

    /// <summary>
    /// Every parse error below is reported as Malformed with a text naming the command and member.
    /// </summary>
    static BridgeResult<T> Malformed<T>(string error) =>
        BridgeResult<T>.Fail(BridgeFailure.Malformed, error);

    // ---- Result parsing ----------------------------------------------------------

    static bool TryInt(JsonElement e, string name, out int value)
    {
        // Only a JSON number that fits Int32 succeeds: 3.5, 1e10, "3" and a non-object owner all
        // fail with value 0.
        value = 0;
        return e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out value);
    }

    static bool TryBool(JsonElement e, string name, out bool value)
    {
        // Only true or false count; 0, 1 and strings fail.
        value = false;
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)) return false;
        if (p.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        value = p.ValueKind == JsonValueKind.True;
        return true;
    }

    static bool TryString(JsonElement e, string name, out string value)
    {
        // On failure value is empty; a matched string is returned as the reader decodes it.
        value = "";
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)
            || p.ValueKind != JsonValueKind.String)
            return false;
        value = p.GetString() ?? "";
        return true;
    }

    /// <summary>A string member, or null when it is absent or not a string.</summary>
    static string? OptionalString(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;

    /// <summary>An integer member, or 0 when it is absent or not an integer.</summary>
    static int OptionalInt(JsonElement e, string name) => TryInt(e, name, out var count) ? count : 0;

    /// <summary>
    /// Absent, null or non-boolean members read as false.
    /// </summary>
    static bool OptionalBool(JsonElement e, string name) =>
        TryBool(e, name, out var b) && b;

    static BridgeResult<EditorInfo> ParseInfo(JsonElement d)
    {
        // The protocol number is the only required member of a ping reply.
        if (!TryInt(d, "protocol", out var protocol))
            return Malformed<EditorInfo>("ping: \"protocol\" is missing or not an integer");

        var mode = "unknown";
        string? reason = null;
        // TryInt above already proved d is an object, so TryGetProperty can be called directly.
        if (d.TryGetProperty("webgl", out var webgl) && webgl.ValueKind == JsonValueKind.Object)
        {
            mode = OptionalString(webgl, "mode") ?? mode;
            reason = OptionalString(webgl, "reason");
        }
        // A missing editorVersion becomes an empty string; a missing mode stays "unknown".
        return BridgeResult<EditorInfo>.Success(
            new EditorInfo(protocol, OptionalString(d, "editorVersion") ?? "", mode, reason));
    }

    static BridgeResult<RegisterReport> ParseRegisterReport(JsonElement d)
    {
        if (!TryInt(d, "registered", out var registered))
            return Malformed<RegisterReport>("registerAssets: \"registered\" is missing or not an integer");

        // An absent or null "pending" is 0, not an error.
        var pending = 0;
        // Example: "pending": -1, 2.5 or "2" is malformed; absent or null leaves 0.
        if (d.TryGetProperty("pending", out var p) && p.ValueKind != JsonValueKind.Null &&
            (p.ValueKind != JsonValueKind.Number || !p.TryGetInt32(out pending) || pending < 0))
            return Malformed<RegisterReport>("registerAssets: \"pending\" is not a count");

        var rejected = new List<RejectedAsset>();
        // A rejected member that is not an array is ignored here, unlike the device and link
        // reports.
        if (d.TryGetProperty("rejected", out var r) && r.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in r.EnumerateArray())
            {
                // Each rejection needs a string id; its error text is optional and defaults to
                // empty.
                if (!TryString(item, "id", out var id))
                    return Malformed<RegisterReport>("registerAssets: a rejected entry has no \"id\"");
                rejected.Add(new RejectedAsset(id, OptionalString(item, "error") ?? ""));
            }
        }
        return BridgeResult<RegisterReport>.Success(new RegisterReport(registered, rejected, pending));
    }

    static BridgeResult<DeviceRegisterReport> ParseDeviceRegisterReport(JsonElement d)
    {
        // A negative registered count is refused as well as a missing one.
        if (!TryInt(d, "registered", out var registered) || registered < 0)
            return Malformed<DeviceRegisterReport>("registerDevices: \"registered\" is missing or not a count");

        var rejected = new List<RejectedDevice>();
        // Absent or null means no rejections; any other non-array value is malformed.
        if (d.TryGetProperty("rejected", out var r) && r.ValueKind != JsonValueKind.Null)
        {
            if (r.ValueKind != JsonValueKind.Array)
                return Malformed<DeviceRegisterReport>("registerDevices: \"rejected\" is not a list of {id,error}");
            foreach (var item in r.EnumerateArray())
            {
                if (!TryString(item, "id", out var id))
                    return Malformed<DeviceRegisterReport>("registerDevices: a rejected entry has no \"id\"");
                rejected.Add(new RejectedDevice(id, OptionalString(item, "error") ?? ""));
            }
        }
        return BridgeResult<DeviceRegisterReport>.Success(new DeviceRegisterReport(registered, rejected));
    }

    static BridgeResult<DevicePlan> ParseDevicePlan(JsonElement d)
    {
        // TryBool also requires d to be an object, so a non-object reply fails here.
        if (!TryBool(d, "canCreate", out var canCreate))
            return Malformed<DevicePlan>("getDevicePlan: \"canCreate\" is missing or not a boolean");
        if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty("unlinked", out var u)
            || u.ValueKind != JsonValueKind.Array)
            return Malformed<DevicePlan>("getDevicePlan: \"unlinked\" is missing or not a list");

        var unlinked = new List<UnlinkedObject>();
        foreach (var item in u.EnumerateArray())
        {
            if (!TryString(item, "objectId", out var objectId) || !TryString(item, "asset", out var asset))
                return Malformed<DevicePlan>("getDevicePlan: an unlinked entry has no \"objectId\" or \"asset\"");
            // Without an assetName, the asset id doubles as the display name.
            unlinked.Add(new UnlinkedObject(objectId, asset, OptionalString(item, "assetName") ?? asset));
        }
        return BridgeResult<DevicePlan>.Success(new DevicePlan(canCreate, unlinked));
    }

    static BridgeResult<LinkReport> ParseLinkReport(JsonElement d)
    {
        // The linked count must be present and non-negative.
        if (!TryInt(d, "linked", out var linked) || linked < 0)
            return Malformed<LinkReport>("linkDevices: \"linked\" is missing or not a count");

        var rejected = new List<RejectedLink>();
        if (d.TryGetProperty("rejected", out var r) && r.ValueKind != JsonValueKind.Null)
        {
            if (r.ValueKind != JsonValueKind.Array)
                return Malformed<LinkReport>("linkDevices: \"rejected\" is not a list of {objectId,error}");
            foreach (var item in r.EnumerateArray())
            {
                if (!TryString(item, "objectId", out var objectId))
                    return Malformed<LinkReport>("linkDevices: a rejected entry has no \"objectId\"");
                rejected.Add(new RejectedLink(objectId, OptionalString(item, "error") ?? ""));
            }
        }
        return BridgeResult<LinkReport>.Success(new LinkReport(linked, rejected));
    }

    /// <summary>The devices block: absent or null is none; present, both counts must be
    /// non-negative integers.</summary>
    static bool TryDevicesBlock(JsonElement d, out int count, out int unlinked)
    {
        count = 0;
        unlinked = 0;
        // Example: {"devices":{"count":4}} gives 4 and 0; {"devices":[]} fails; no devices member
        // gives 0 and 0.
        return !d.TryGetProperty("devices", out var b) || b.ValueKind == JsonValueKind.Null
            || (b.ValueKind == JsonValueKind.Object
                && TryCount(b, "count", out count) && TryCount(b, "unlinked", out unlinked));
    }

    /// <summary>A count member: absent or null is 0; present, it must be a non-negative
    /// integer.</summary>
    static bool TryCount(JsonElement owner, string name, out int value)
    {
        value = 0;
        // Example: absent or null gives 0 and succeeds; -2 or 1.5 fails.
        return !owner.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null
            || (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out value) && value >= 0);
    }

    /// <summary>The assets block (see <see cref="TryDevicesBlock"/> for absent-or-null).</summary>
    static bool TryAssetsBlock(JsonElement d, out int pending, out List<RejectedAsset> failed)
    {
        pending = 0;
        failed = new List<RejectedAsset>();
        // No assets member, or null, means nothing pending and nothing failed.
        if (!d.TryGetProperty("assets", out var b) || b.ValueKind == JsonValueKind.Null) return true;
        if (b.ValueKind != JsonValueKind.Object) return false;
        // Pending follows the same rule as the register report: absent or null is 0, anything but
        // a non-negative integer fails.
        if (b.TryGetProperty("pending", out var p) && p.ValueKind != JsonValueKind.Null
            && (p.ValueKind != JsonValueKind.Number || !p.TryGetInt32(out pending) || pending < 0))
            return false;
        // Each failed entry needs a string id; its error defaults to empty.
        if (b.TryGetProperty("failed", out var f) && f.ValueKind != JsonValueKind.Null)
        {
            if (f.ValueKind != JsonValueKind.Array) return false;
            foreach (var item in f.EnumerateArray())
            {
                if (!TryString(item, "id", out var id)) return false;
                failed.Add(new RejectedAsset(id, OptionalString(item, "error") ?? ""));
            }
        }
        return true;
    }

    /// <summary>The load warnings - absent or null means none.</summary>
    static bool TryWarnings(JsonElement d, out List<LoadWarning> warnings)
    {
        // Empty when absent or null; a non-array or an entry without text fails the whole reply.
        warnings = new List<LoadWarning>();
        if (!d.TryGetProperty("warnings", out var w) || w.ValueKind == JsonValueKind.Null) return true;
        if (w.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in w.EnumerateArray())
        {
            if (!TryString(item, "text", out var text)) return false;
            // The code is optional and defaults to empty; the text is required.
            warnings.Add(new LoadWarning(OptionalString(item, "code") ?? "", text));
        }
        return true;
    }

    static BridgeResult<LoadReport> ParseLoadReport(JsonElement d)
    {
        // A load reply needs an integer rev; its warnings are checked after.
        if (!TryInt(d, "rev", out var rev))
            return Malformed<LoadReport>("loadLayout: \"rev\" is missing or not an integer");
        return TryWarnings(d, out var warnings)
            ? BridgeResult<LoadReport>.Success(new LoadReport(rev, warnings))
            : Malformed<LoadReport>("loadLayout: \"warnings\" is not a list of {code,text}");
    }

    static BridgeResult<EditorSnapshot> ParseSnapshot(JsonElement d)
    {
        // All six core members are required with exact types; one missing or mistyped member
        // refuses the whole snapshot.
        if (!TryInt(d, "rev", out var rev) || !TryInt(d, "savedRev", out var savedRev)
            || !TryBool(d, "dirty", out var dirty) || !TryBool(d, "canUndo", out var canUndo)
            || !TryBool(d, "canRedo", out var canRedo) || !TryBool(d, "locked", out var locked))
            return Malformed<EditorSnapshot>(
                "getState: rev, savedRev, dirty, canUndo, canRedo or locked is missing or has the wrong type");

        var selectionCount = 0;
        string? selectionKind = null;
        // Selection is optional; a bad count reads as 0 rather than refusing the snapshot.
        if (d.TryGetProperty("selection", out var sel) && sel.ValueKind == JsonValueKind.Object)
        {
            selectionCount = OptionalInt(sel, "count");
            selectionKind = OptionalString(sel, "kind");
        }

        var walls = 0;
        var rooms = 0;
        var objects = 0;
        // The counts block is equally lenient: absent or non-integer counts read as 0.
        if (d.TryGetProperty("counts", out var c) && c.ValueKind == JsonValueKind.Object)
        {
            walls = OptionalInt(c, "walls");
            rooms = OptionalInt(c, "rooms");
            objects = OptionalInt(c, "objects");
        }

        // Without a WebGL block, or without a mode in it, the mode is "unknown".
        var webglMode = "unknown";
        if (d.TryGetProperty("webgl", out var webgl) && webgl.ValueKind == JsonValueKind.Object)
            webglMode = OptionalString(webgl, "mode") ?? webglMode;

        var notices = new List<EditorNotice>();
        // A notices member that is not an array is ignored, but an entry without text refuses the
        // snapshot; the level defaults to "info".
        if (d.TryGetProperty("notices", out var nots) && nots.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in nots.EnumerateArray())
            {
                if (!TryString(item, "text", out var text))
                    return Malformed<EditorSnapshot>("getState: a notice has no \"text\"");
                notices.Add(new EditorNotice(OptionalString(item, "level") ?? "info", text));
            }
        }

        // A missing "hasLayout" key counts as true.
        var hasLayout = !TryBool(d, "hasLayout", out var hasLayoutFlag) || hasLayoutFlag;

        // The assets and devices blocks: absent or null count as none.
        if (!TryAssetsBlock(d, out var assetsPending, out var assetsFailed))
            return Malformed<EditorSnapshot>(
                "getState: \"assets\" must be {count, pending, failed:[{id,error}]} with a non-negative integer pending");
        // A devices block that is present but mistyped refuses the snapshot.
        if (!TryDevicesBlock(d, out var devicesCount, out var devicesUnlinked))
            return Malformed<EditorSnapshot>(
                "getState: \"devices\" must be {count, unlinked} with non-negative integers");

        // The store-plan members: absent or null on a page without a store plan.
        if (!TryLayoutDirty(d, dirty, out var layoutDirty))
            return Malformed<EditorSnapshot>("getState: \"layoutDirty\" must be a boolean");
        // A store block that is present but mistyped refuses the snapshot; an absent one leaves
        // Store null.
        if (!TryStoreBlock(d, out var store))
            return Malformed<EditorSnapshot>(
                "getState: \"store\" must be {loaded, scope, activeId, parts, problems, pins, routes, " +
                "dirty} with booleans, texts and non-negative integers");

        // hasFocus is read leniently, with anything but true meaning false.
        return BridgeResult<EditorSnapshot>.Success(new EditorSnapshot(
            rev, savedRev, dirty, canUndo, canRedo,
            OptionalBool(d, "hasFocus"), selectionCount, selectionKind,
            walls, rooms, objects, locked, webglMode, notices, hasLayout)
        {
            AssetsPending = assetsPending,
            AssetsFailed = assetsFailed,
            DevicesCount = devicesCount,
            DevicesUnlinked = devicesUnlinked,
            LayoutDirty = layoutDirty,
            Store = store
        });
    }

    /// <summary>
    /// Every member except Notices takes part, so a notice-only change is handled by the separate
    /// notice check in GetStateAsync.
    /// </summary>
    static bool SameState(EditorSnapshot a, EditorSnapshot b) =>
        a.Rev == b.Rev && a.SavedRev == b.SavedRev && a.Dirty == b.Dirty
        && a.CanUndo == b.CanUndo && a.CanRedo == b.CanRedo
        && a.HasFocus == b.HasFocus && a.SelectionCount == b.SelectionCount
        && a.SelectionKind == b.SelectionKind
        && a.Walls == b.Walls && a.Rooms == b.Rooms && a.Objects == b.Objects
        && a.Locked == b.Locked && a.WebGlMode == b.WebGlMode
        && a.HasLayout == b.HasLayout
            // The store-plan members are observable state too.
            && a.LayoutDirty == b.LayoutDirty && Equals(a.Store, b.Store)
            && a.AssetsPending == b.AssetsPending
            && a.AssetsFailed.SequenceEqual(b.AssetsFailed)
            && a.DevicesCount == b.DevicesCount
            && a.DevicesUnlinked == b.DevicesUnlinked;

    static BridgeResult<ExportedLayout> ParseExport(JsonElement d, int beginRev)
    {
        // The GLB text and an integer rev are both required.
        if (!TryString(d, "glbBase64", out var glb) || !TryInt(d, "rev", out var rev))
            return Malformed<ExportedLayout>("takeExport: \"glbBase64\" or \"rev\" is missing or has the wrong type");

        byte[] bytes;
        // Text that is not valid base64 is reported as Malformed instead of throwing.
        try { bytes = Convert.FromBase64String(glb); }
        catch (FormatException) { return Malformed<ExportedLayout>("takeExport: \"glbBase64\" is not valid base64"); }

        // glbBytes is optional; when present it must equal the decoded length, e.g. a declared
        // 2048 against 2040 decoded bytes is refused.
        if (TryInt(d, "glbBytes", out var declared) && declared != bytes.Length)
            return Malformed<ExportedLayout>($"takeExport: the page said {declared} bytes, {bytes.Length} arrived");

        // A binary glTF starts with a 12-byte header whose magic is "glTF".
        if (bytes.Length < 12 || bytes[0] != (byte)'g' || bytes[1] != (byte)'l'
            || bytes[2] != (byte)'T' || bytes[3] != (byte)'F')
            return Malformed<ExportedLayout>("takeExport: the data is not a binary glTF (no \"glTF\" header)");

        // Example: an export begun at rev 12 and taken at rev 13 is refused.
        if (rev != beginRev)
            return Malformed<ExportedLayout>($"takeExport: revision {rev} differs from the revision {beginRev} the export was pinned to");

        // Warnings follow the same absent-or-list rule as loadLayout.
        if (!TryWarnings(d, out var warnings))
            return Malformed<ExportedLayout>("takeExport: \"warnings\" is not a list of {code,text}");

        return BridgeResult<ExportedLayout>.Success(new ExportedLayout(bytes, rev, warnings));
    }

    // ---- Store load ------------------------------------------------------------

    /// <inheritdoc />
    public async Task<BridgeResult<StoreLoadReport>> LoadStoreAsync(
        StoreLoad load, CancellationToken ct = default)
    {
        // Validation and splitting happen before any call; an invalid load throws
        // ArgumentException without touching the page.
        var plan = PlanStoreCalls(load, _options.MaxStoreArgsChars, _options.MaxScriptChars);

        // A floor plan that fits no call never reaches the editor; it is logged and reported.
        foreach (var skipped in plan.Skipped)
            AppLog.Instance.Warn("FloorplanBridge",
                $"loadStore: floor plan {skipped.Id} is not sent: {skipped.Error}");

        // Parts skipped for size are listed first; the page's own problems follow in call order.
        var problems = new List<StoreProblem>(plan.Skipped);
        var warnings = new List<LoadWarning>();
        // Non-null after the loop whenever every call succeeded, because PlanStoreCalls always
        // returns at least one call, even for an empty parts list.
        StoreLoadReport? last = null;
        // The first call replaces the store context and every later one appends, so they must run
        // in this order.
        for (var i = 0; i < plan.Calls.Count; i++)
        {
            var call = plan.Calls[i];

            // Each call goes through CallAsync, so each counts toward the failure threshold on its
            // own.
            var result = await CallAsync("loadStore", call.ArgsJson, ct);
            if (!result.IsOk)
            {
                // The call position is logged only when the load took several calls.
                if (plan.Calls.Count > 1)
                    AppLog.Instance.Warn("FloorplanBridge",
                        $"loadStore call {i + 1} of {plan.Calls.Count} ({call.Parts} floor plans) " +
                        $"failed: {result.Failure}{(result.Code == null ? "" : "/" + result.Code)}" +
                        $"{(result.Error == null ? "" : " - " + result.Error)}");
                // The first failing call ends the load; parts carried by earlier calls are already
                // on the page.
                return BridgeResult<StoreLoadReport>.Fail(result.Failure, result.Error!, result.Code);
            }
            // A malformed reply also stops the remaining calls.
            var parsed = ParseStoreLoadReport(result.Value!);
            if (!parsed.IsOk) return parsed;

            // Problems and warnings add up over all calls; rev and the counts are overwritten by
            // each call.
            last = parsed.Value!;
            problems.AddRange(last.Problems);
            warnings.AddRange(last.Warnings);
        }

        // rev and the counts are the last call's.
        return BridgeResult<StoreLoadReport>.Success(new StoreLoadReport(
            last!.Rev, last.Parts, problems, warnings, last.Pins, last.Routes));
    }

    /// <inheritdoc />
    public async Task<BridgeResult<bool>> MarkStorePlanSavedAsync(
        int rev, CancellationToken ct = default)
    {
        // The part member marks the store plan rather than the layout; the reply has the same
        // shape as MarkSavedAsync's.
        var args = JsonSerializer.Serialize(new { rev, part = StorePlanPart }, ArgsJson);
        var call = await CallAsync("markSaved", args, ct);
        if (!call.IsOk) return BridgeResult<bool>.Fail(call.Failure, call.Error!, call.Code);

        // The result is the page's dirty flag after marking.
        return TryBool(call.Value!, "dirty", out var dirty)
            ? BridgeResult<bool>.Success(dirty)
            : Malformed<bool>("markSaved: \"dirty\" is missing or not a boolean");
    }

    /// <summary>The calls a store load becomes, with what did not fit set aside.
    /// Internal so its fit policy is testable without a runner.</summary>
    /// <remarks>Every call must fit both the arguments limit and the script limit, the
    /// script wrapper included; a floor plan too large for a call of its own is skipped.</remarks>
    internal static StoreCallPlan PlanStoreCalls(StoreLoad load, int maxArgsChars, int maxScriptChars)
    {
        // Throws on invalid input before any sizing is done.
        ValidateStoreLoad(load);

        // The script wrapper around the arguments is the same for every call.
        var wrapperChars = ScriptCallBuilder.Build("loadStore", "", FloorplanEditorCalls.AllSet).Length;

        var calls = new List<StoreCall>();
        var skipped = new List<StoreProblem>();

        // The first call opens with the plan, draft, active plan and names; even a load with no
        // parts produces this call with an empty parts list.
        var current = new CallBuilder(FirstPrefix(load), FirstSuffix, wrapperChars);
        foreach (var part in load.Parts)
        {
            // Each part becomes an object of id, name and layoutJson; its script length is counted
            // as the JSON quoted into a string literal.
            var element = JsonSerializer.Serialize(new { id = part.Id, name = part.Name, layoutJson = part.LayoutJson }, ArgsJson);
            var piece = new Piece(element, LiteralChars(element));

            // A fresh append call is used to test whether the part fits alone, since every later
            // call starts as one of these.
            var appending = new CallBuilder(AppendPrefix, AppendSuffix, wrapperChars);
            // A part that cannot fit even as the only part of an append call is never sent.
            if (!appending.Fits(piece, maxArgsChars, maxScriptChars))
            {
                // Too big even alone: set aside as a problem.
                skipped.Add(new StoreProblem(part.Id, part.Name,
                    TooLarge(appending, piece, maxArgsChars, maxScriptChars)));
                continue;
            }

            // Example: an arguments limit of 100 with 60 used and a 45-character part gives 60 + 1
            // comma + 45 = 106, so the current call is closed and the part starts a new one.
            if (!current.Fits(piece, maxArgsChars, maxScriptChars))
            {
                // When even the first part cannot join the longer first prefix, the first call is
                // still emitted with an empty parts list, so the replacing call always comes
                // first.
                calls.Add(current.Build());
                // The builder already created for the fit test becomes the next call.
                current = appending;
            }
            current.Add(piece);
        }
        // The last open builder is always emitted, which is why the plan is never empty.
        calls.Add(current.Build());

        return new StoreCallPlan(calls, skipped);
    }

    /// <summary>The store load's preconditions, checked before anything reaches the page.</summary>
    internal static void ValidateStoreLoad(StoreLoad load)
    {
        ArgumentNullException.ThrowIfNull(load);
        // An empty list is allowed; only a missing list is refused.
        if (load.Parts is null)
            throw new ArgumentException(
                $"A store load needs its list of floor plans (it may be empty).", nameof(load));
        // An active name without an active id is refused.
        if (load.ActiveId is null && load.ActiveName is not null)
            throw new ArgumentException(
                $"The store view opened from the list has no open floor plan to name.", nameof(load));

        // Floor plan ids are unique within a store load, and the open one is not among them.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Checked part by part; the first bad part throws and stops the check.
        foreach (var part in load.Parts)
        {
            // Every part needs an id, a name and layout JSON; a null part itself fails too.
            if (part is null || part.Id is null || part.Name is null || part.LayoutJson is null)
                throw new ArgumentException(
                    $"Every floor plan of a store load needs an id, a name and its layout JSON.", nameof(load));
            // The active plan's id compared ordinally; its own layout cannot be sent as one of the
            // parts.
            if (load.ActiveId is not null && string.Equals(part.Id, load.ActiveId, StringComparison.Ordinal))
                throw new ArgumentException(
                    $"Floor plan '{part.Id}' is the open one: it is not part of its own store context.", nameof(load));
            // Ordinal comparison, so ids differing only in case both pass.
            if (!seen.Add(part.Id))
                throw new ArgumentException(
                    $"Floor plan '{part.Id}' is in the store load twice.", nameof(load));
        }
    }

    static string FirstPrefix(StoreLoad load)
    {
        // Built by hand so its length can be measured before parts are added; plan is JSON null
        // when absent.
        var prefix = new System.Text.StringBuilder("{\"plan\":");
        prefix.Append(load.PlanJson == null ? "null" : Quote(load.PlanJson));

        // The open model's unsaved work, when there is any.
        if (load.PlanDraftJson != null)
            prefix.Append(",\"planDraft\":").Append(Quote(load.PlanDraftJson));

        // activeId is always written, as null when none; planDraft, activeName and storeName are
        // left out when null.
        prefix.Append(",\"activeId\":").Append(load.ActiveId == null ? "null" : Quote(load.ActiveId));

        // Names longer than the page's limit are cut before they are sent.
        var activeName = StoreNameForPage(load.ActiveName);
        if (activeName != null) prefix.Append(",\"activeName\":").Append(Quote(activeName));

        var storeName = StoreNameForPage(load.StoreName);
        if (storeName != null) prefix.Append(",\"storeName\":").Append(Quote(storeName));

        // Ends with the parts array open; FirstSuffix closes it.
        return prefix.Append(",\"parts\":[").ToString();
    }

    /// <summary>The store name as the page receives it: unchanged inside
    /// <see cref="MaxStoreNameChars"/>, and past it cut to that length without splitting a
    /// surrogate pair. Internal so the boundary case is testable without a runner.</summary>
    internal static string? StoreNameForPage(string? name)
    {
        // Null and names within the limit pass through unchanged.
        if (name is null || name.Length <= MaxStoreNameChars) return name;
        var cut = MaxStoreNameChars;
        // Example: a 201-character name whose 200th character is a high surrogate is cut to 199,
        // keeping the surrogate pair whole.
        if (char.IsHighSurrogate(name[cut - 1])) cut--;
        return name[..cut];
    }

    /// <summary>
    /// Uses the same relaxed escaping as the command arguments, so hand-built prefixes match the
    /// serialized parts.
    /// </summary>
    static string Quote(string text) => JsonSerializer.Serialize(text, ArgsJson);

    /// <summary>The length of a text once quoted as a JSON string literal, without the quotes.</summary>
    static long LiteralChars(string text) => JsonSerializer.Serialize(text).Length - 2;

    /// <summary>
    /// If the arguments fit, the script limit is what failed; otherwise the arguments size is
    /// reported.
    /// </summary>
    static string TooLarge(CallBuilder alone, Piece piece, int maxArgsChars, int maxScriptChars)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The size of an append call carrying only this part, without a separator.
        var args = alone.Args + piece.Args;
        return args <= maxArgsChars
            ? $"the floor plan is too large to hand to the editor " +
              $"({(alone.Script + piece.Script).ToString("N0", inv)} characters of script; " +
              $"the limit is {maxScriptChars.ToString("N0", inv)})"
            : $"the floor plan is too large to hand to the editor " +
              $"({args.ToString("N0", inv)} characters; one call carries at most " +
              $"{maxArgsChars.ToString("N0", inv)})";
    }

    /// <summary>
    /// A store load reply needs an integer rev; everything else is optional.
    /// </summary>
    static BridgeResult<StoreLoadReport> ParseStoreLoadReport(JsonElement d)
    {
        // Absent or null counts are zero; a count that is present but not a non-negative
        // integer is refused.
        if (!TryInt(d, "rev", out var rev))
            return Malformed<StoreLoadReport>("loadStore: \"rev\" is missing or not an integer");
        // Example: "pins": null reads as 0, "routes": -1 refuses the reply.
        if (!TryCount(d, "parts", out var parts)
            || !TryCount(d, "pins", out var pins)
            || !TryCount(d, "routes", out var routes))
            return Malformed<StoreLoadReport>(
                "loadStore: \"parts\", \"pins\" or \"routes\" is not a count");

        // Absent or null problems mean none; anything else must be a list.
        if (!TryStoreProblems(d, out var problems))
            return Malformed<StoreLoadReport>("loadStore: \"problems\" is not a list of {id,name,error}");

        return TryWarnings(d, out var warnings)
            ? BridgeResult<StoreLoadReport>.Success(new StoreLoadReport(rev, parts, problems, warnings, pins, routes))
            : Malformed<StoreLoadReport>("loadStore: \"warnings\" is not a list of {code,text}");
    }

    /// <summary>The floor plans whose loading failed, as { id, name?, error? } - absent or
    /// null means none.</summary>
    static bool TryStoreProblems(JsonElement d, out List<StoreProblem> problems)
    {
        // Empty unless the reply lists problems.
        problems = new List<StoreProblem>();
        if (!d.TryGetProperty("problems", out var p) || p.ValueKind == JsonValueKind.Null) return true;
        if (p.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in p.EnumerateArray())
        {
            // The id must be present text; name and error may be absent or null but not mistyped.
            if (!TryOptionalText(item, "id", out var id) || id is null
                || !TryOptionalText(item, "name", out var problemName)
                || !TryOptionalText(item, "error", out var error))
                return false;
            // Missing name and error become empty strings.
            problems.Add(new StoreProblem(id, problemName ?? "", error ?? ""));
        }
        return true;
    }

    /// <summary>layoutDirty as <c>getState</c> sends it: a boolean, absent or null meaning
    /// the same as dirty. Any other value refuses the whole snapshot.</summary>
    static bool TryLayoutDirty(JsonElement d, bool dirty, out bool layoutDirty)
    {
        // Defaults to the snapshot's dirty flag, so a page without the member reports layout and
        // snapshot dirty alike.
        layoutDirty = dirty;
        if (!d.TryGetProperty("layoutDirty", out var p) || p.ValueKind == JsonValueKind.Null)
            return true;

        // Only booleans are accepted; "true" as a string or 1 refuses the snapshot.
        if (p.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        layoutDirty = p.ValueKind == JsonValueKind.True;
        return true;
    }

    /// <summary>The store block: counts and display identity only. Absent or null means no
    /// store; present, the flags must be booleans, scope and activeId texts, and
    /// parts/problems/pins/routes non-negative integers.</summary>
    static bool TryStoreBlock(JsonElement d, out EditorStoreState? store)
    {
        // Null unless a valid store block is present.
        store = null;
        if (!d.TryGetProperty("store", out var b) || b.ValueKind == JsonValueKind.Null)
            return true;

        // A store member that is neither null nor an object refuses the snapshot.
        if (b.ValueKind != JsonValueKind.Object) return false;
        // Each member has its own rule; the first one broken refuses the block.
        if (!TryOptionalFlag(b, "loaded", out var loaded)
            || !TryOptionalFlag(b, "dirty", out var dirty)
            || !TryOptionalText(b, "scope", out var scope)
            || !TryOptionalText(b, "activeId", out var activeId)
            || !TryCountOrList(b, "parts", out var parts)
            || !TryCountOrList(b, "problems", out var problems)
            || !TryCount(b, "pins", out var pins)
            || !TryCount(b, "routes", out var routes))
            return false;

        // An absent scope reads as "zone"; an absent activeId stays null.
        store = new EditorStoreState(loaded, scope ?? "zone", activeId,
            parts, problems, pins, routes, dirty);
        return true;
    }

    /// <summary>An optional text member: absent or null is none; only a string is text.</summary>
    static bool TryOptionalText(JsonElement owner, string name, out string? value)
    {
        // Value stays null both for absent members and on refusal.
        value = null;
        // A non-object owner is refused.
        if (owner.ValueKind != JsonValueKind.Object) return false;
        // Absent or null is accepted with no text.
        if (!owner.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null) return true;
        // A number or boolean is refused, not converted.
        if (p.ValueKind != JsonValueKind.String) return false;
        // A JSON string whose escapes decode to an unpaired surrogate is refused instead of
        // letting the exception reach the caller.
        try { value = p.GetString(); }
        catch (InvalidOperationException) { return false; }
        // True only with decoded text.
        return value is not null;
    }

    /// <summary>An optional flag: absent or null is false, a non-boolean is malformed.</summary>
    static bool TryOptionalFlag(JsonElement owner, string name, out bool value)
    {
        // Absent or null reads as false and is accepted.
        value = false;
        if (!owner.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null) return true;
        // A number or string is refused, not converted.
        if (p.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        value = p.ValueKind == JsonValueKind.True;
        return true;
    }

    /// <summary>parts (and problems) come as counts or as lists; a list counts as its
    /// length, its contents are not parsed here.</summary>
    static bool TryCountOrList(JsonElement owner, string name, out int value)
    {
        // Example: a list of three entries counts as 3 and its entries are not checked.
        if (owner.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array)
        {
            // Any array is accepted, whatever its entries.
            value = p.GetArrayLength();
            return true;
        }
        // Otherwise the member follows the plain count rule.
        return TryCount(owner, name, out value);
    }

    // ---- Room zones --------------------------------------------------------------

    /// <inheritdoc />
    public async Task<BridgeResult<int>> RegisterZonesAsync(
        IReadOnlyList<FloorplanZone> zones, bool canCreate, bool ready = true,
        CancellationToken ct = default)
    {
        // Shares the device cap; the message's 2,000 matches MaxDevicesPerCall.
        if (zones.Count > MaxDevicesPerCall)
            throw new ArgumentException(
                "At most 2,000 zones can be offered.", nameof(zones));

        // Sent as members zones, canCreate and ready.
        var args = JsonSerializer.Serialize(new { zones, canCreate, ready }, ArgsJson);
        var call = await CallAsync("registerZones", args, ct);
        if (!call.IsOk)
            return BridgeResult<int>.Fail(call.Failure, call.Error!, call.Code);
        // The page must register exactly the offered number, e.g. 10 offered and 9 registered is
        // malformed.
        return call.Value!.ValueKind == JsonValueKind.Object
            && call.Value.TryGetProperty("registered", out var registered)
            && registered.ValueKind == JsonValueKind.Number
            && registered.TryGetInt32(out var count)
            && count == zones.Count
                ? BridgeResult<int>.Success(count)
                : Malformed<int>("registerZones did not accept the complete zone directory.");
    }

    /// <inheritdoc />
    public async Task<BridgeResult<RoomZonePlan>> GetRoomZonePlanAsync(
        CancellationToken ct = default)
    {
        // A reply without a room list, or with a non-object root, is malformed.
        var call = await CallAsync("getRoomZonePlan", "{}", ct);
        if (!call.IsOk)
            return BridgeResult<RoomZonePlan>.Fail(call.Failure, call.Error!, call.Code);
        var root = call.Value!;
        // More than 30 rooms refuses the whole plan.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("rooms", out var rooms)
            || rooms.ValueKind != JsonValueKind.Array || rooms.GetArrayLength() > 30)
            return Malformed<RoomZonePlan>("getRoomZonePlan did not return the room list.");
        var parsed = new List<RoomZone>();
        // Room ids must be unique by exact match, while creation ids collide ignoring case, so
        // "Kitchen-1" and "kitchen-1" are duplicates.
        var roomIds = new HashSet<string>(StringComparer.Ordinal);
        var creationIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in rooms.EnumerateArray())
        {
            // Each room needs a string room id and name that pass the shared validators, and the
            // room id must not repeat.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("roomId", out var room)
                || room.ValueKind != JsonValueKind.String
                || !item.TryGetProperty("name", out var name)
                || name.ValueKind != JsonValueKind.String
                || !FloorplanZoneService.ValidName(name.GetString())
                || !ApiService.IsSafeId(room.GetString())
                || !roomIds.Add(room.GetString()!))
                return Malformed<RoomZonePlan>("getRoomZonePlan returned an invalid room.");
            string? zoneId = null;
            // A zone id is optional; when present and not null it must be a string that passes the
            // id check.
            if (item.TryGetProperty("zoneId", out var linked) && linked.ValueKind != JsonValueKind.Null)
            {
                if (linked.ValueKind != JsonValueKind.String || !ApiService.IsSafeId(linked.GetString()))
                    return Malformed<RoomZonePlan>("getRoomZonePlan returned an invalid zone id.");
                zoneId = linked.GetString();
            }
            string? creationId = null;
            // A creation id is optional, must pass its validator and must be unique ignoring case.
            if (item.TryGetProperty("creationId", out var plannedId) && plannedId.ValueKind != JsonValueKind.Null)
            {
                if (plannedId.ValueKind != JsonValueKind.String
                    || !FloorplanZoneService.ValidCreationId(plannedId.GetString())
                    || !creationIds.Add(plannedId.GetString()!))
                    return Malformed<RoomZonePlan>("getRoomZonePlan returned an invalid or duplicate zone creation identity.");
                creationId = plannedId.GetString();
            }
            // Each room must be linked to a zone, carry a creation identity, or both.
            if (zoneId == null && creationId == null)
                return Malformed<RoomZonePlan>("An unlinked room has no zone creation identity.");
            // Only fully validated rooms reach the plan.
            parsed.Add(new RoomZone(room.GetString()!, zoneId, name.GetString()!, creationId));
        }
        return BridgeResult<RoomZonePlan>.Success(new RoomZonePlan(parsed));
    }

    /// <inheritdoc />
    public async Task<BridgeResult<RoomZoneLinkReport>> LinkRoomZonesAsync(
        IReadOnlyList<RoomZoneLink> links, CancellationToken ct = default)
    {
        // Sent as the single member links.
        var args = JsonSerializer.Serialize(new { links }, ArgsJson);
        var call = await CallAsync("linkRoomZones", args, ct);
        if (!call.IsOk)
            return BridgeResult<RoomZoneLinkReport>.Fail(call.Failure, call.Error!, call.Code);
        try
        {
            // Deserialized with the camel-case options, so reply member names map onto the
            // report's properties.
            var report = JsonSerializer.Deserialize<RoomZoneLinkReport>(call.Value!.GetRawText(), ArgsJson);
            // Every link must be accounted for: with 5 links, 3 linked and 2 rejected succeeds,
            // while 3 and 1 is malformed.
            return report != null && report.Rejected != null && report.Linked >= 0
                && report.Linked + report.Rejected.Count == links.Count
                    ? BridgeResult<RoomZoneLinkReport>.Success(report)
                    : Malformed<RoomZoneLinkReport>("linkRoomZones returned an incomplete link report.");
        }
        catch (JsonException exception)
        {
            // A reply that fails to deserialize becomes Malformed with the serializer's message.
            return Malformed<RoomZoneLinkReport>("linkRoomZones: " + exception.Message);
        }
    }

    // Command arguments: camel-case JSON with relaxed escaping.
    static readonly JsonSerializerOptions ArgsJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>One loadStore call's arguments.</summary>
    /// <param name="Parts">The floor plans carried by this call.</param>
    internal sealed record StoreCall(string ArgsJson, int Parts);

    /// <summary>Store-load calls plus any floor plan that fitted no call.</summary>
    /// <param name="Calls">Ordered calls: the first replaces the store context, every
    /// following one appends.</param>
    /// <param name="Skipped">The floor plans no call can carry.</param>
    internal sealed record StoreCallPlan(IReadOnlyList<StoreCall> Calls, IReadOnlyList<StoreProblem> Skipped);

    /// <summary>One floor plan's JSON and its length once quoted inside the script.</summary>
    readonly record struct Piece(string Json, long Script)
    {
        /// <summary>
        /// The arguments length is the raw JSON length; the script length is the separately
        /// measured quoted length.
        /// </summary>
        public long Args => Json.Length;
    }

    /// <summary>Accumulates one call's JSON arguments while separately accounting for the
    /// script they end up in.</summary>
    sealed class CallBuilder
    {
        /// <summary>
        /// Fixed per call: the first call's prefix or the append prefix, with the matching suffix.
        /// </summary>
        readonly string _prefix;
        readonly string _suffix;
        /// <summary>
        /// The part objects joined by commas, without prefix or suffix.
        /// </summary>
        readonly System.Text.StringBuilder _parts = new();
        /// <summary>
        /// Parts added so far; it decides whether the next part needs a comma.
        /// </summary>
        int _count;

        /// <summary>
        /// Starting sizes already include prefix and suffix, and for the script also the wrapper
        /// around the arguments.
        /// </summary>
        public CallBuilder(string prefix, string suffix, int wrapperChars)
        {
            _prefix = prefix;
            _suffix = suffix;
            Args = prefix.Length + suffix.Length;
            Script = wrapperChars + LiteralChars(prefix) + LiteralChars(suffix);
        }

        public long Args { get; private set; }
        public long Script { get; private set; }

        public bool Fits(Piece piece, int maxArgsChars, int maxScriptChars)
        {
            // Every part after the first costs one extra character for its comma, in both
            // measures.
            var separator = _count == 0 ? 0 : 1;
            // Both limits must hold; equal to a limit still fits.
            return Args + separator + piece.Args <= maxArgsChars
                && Script + separator + piece.Script <= maxScriptChars;
        }

        public void Add(Piece piece)
        {
            // Adds the same sizes that Fits tested, so the totals stay exact.
            var separator = _count == 0 ? 0 : 1;
            if (separator == 1) _parts.Append(',');
            _parts.Append(piece.Json);
            Args += separator + piece.Args;
            Script += separator + piece.Script;
            _count++;
        }

        /// <summary>
        /// The part count goes into the StoreCall for logging failed calls.
        /// </summary>
        public StoreCall Build()
            => new(_prefix + _parts + _suffix, _count);
    }
}
