using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Services;

/// <summary>
/// One registered surface — "these fields form a unit, so when any of them changes, commit them".
/// A registration, not a prompt: the surface names the fields and hands over its own commit.
/// </summary>
public sealed class AutoSaveSurface(
    string name,
    AutoSaveTrigger trigger,
    IReadOnlyCollection<string> properties,
    Func<bool> isDirty,
    Func<Task> commitAsync,
    Func<string?>? validate)
{
    public string Name { get; } = name;
    public AutoSaveTrigger Trigger { get; } = trigger;

    /// <summary>Observable property names that mean this surface has unsaved work.</summary>
    public IReadOnlyCollection<string> Properties { get; } = properties;

    /// <summary>Whether there is anything to commit right now.</summary>
    public Func<bool> IsDirty { get; } = isDirty;

    /// <summary>Commits the dirty work. Saves silently — no navigation. Never prompts.</summary>
    public Func<Task> CommitAsync { get; } = commitAsync;

    /// <summary>
    /// Why this surface's work can't be committed right now, or <c>null</c> when it's clean to
    /// go. Held <b>unsaved</b>, not rejected — which is the whole difference from the modal
    /// prompt this replaces. (Profile's required and line-length rules.)
    /// </summary>
    public Func<string?>? Validate { get; } = validate;
}

/// <summary>
/// Autosaves an editor's work as its fields change, so that small steps happen automatically
/// and anything <i>major</i> still pauses to ask.
/// </summary>
/// <remarks>
/// An editor hands the coordinator its surfaces — each one, a set of fields that form a unit
/// (Profile's "Your Info" is seven inputs that validate together and travel as one document)
/// and a commit to run over them. When one of those fields changes, or a tab changes, or the
/// editor is deactivated, every dirty surface is committed.
///
/// <b>Saves silently and never navigates.</b> A modal prompt that fired on every tab change is
/// the thing this exists to remove — and removing it is why an editor can now be deactivated
/// without ever being asked "Exit without saving?".
///
/// <b>A failed save holds the edits rather than discarding them.</b> The old Profile exit
/// silently kept the user on the page while their changes sat in memory; here a failure stays
/// pending and is shown, and the commit is retried on the next change or on flush.
///
/// <b>Passes are single-flight.</b> Each pass snapshots the surfaces that are dirty <i>now</i>
/// and commits those, so an edit made while one is running is caught by the next tick rather
/// than dropped. The gate is per coordinator, so two saves of the same profile cannot overlap.
/// </remarks>
// partial so CommunityToolkit.Mvvm.SourceGenerators can emit the RetryCommand property.
public sealed partial class AutoSaveCoordinator : ObservableObject, IHasUnsavedEdits, IDisposable
{
    /// <summary>
    /// The one thread entry point for every commit: runs the action inline when already on the
    /// UI thread, and posts it to the UI thread otherwise, so the behaviour is identical on every
    /// path. Tests replace it to run inline and deterministically.
    /// </summary>
    internal static Action<Action> Dispatch { get; set; } = static action =>
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            action();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(action);
    };

    /// <summary>
    /// The default pause between the last keystroke and the commit. Long enough that typing a
    /// value isn't a stream of round-trips; short enough that "did it save?" never arises.
    /// </summary>
    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(900);

    /// <summary>How long the confirmation lingers before fading.</summary>
    public static readonly TimeSpan SavedLingers = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// How long <see cref="FlushAsync"/> will wait for a load to finish before it gives up and
    /// reports the changes failed-but-held. A real Profile load settles in milliseconds, so
    /// this is a pathological bound and never the common path.
    /// </summary>
    public static readonly TimeSpan SuspensionWait = TimeSpan.FromSeconds(5);

    private readonly ObservableObject _owner;
    private readonly string _logCategory;
    private readonly List<AutoSaveSurface> _surfaces = [];
    /// <summary>
    /// One pass runs at a time across timer ticks, Flush and Retry. A caller that arrives mid-pass
    /// waits here, then takes its own fresh snapshot, so work the earlier pass already committed
    /// isn't committed again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Replaced on every change, so only the latest delay counts. With keystrokes 300 ms apart the
    /// 900 ms debounce never expires, and the commit runs 900 ms after the last one.
    /// </summary>
    private Timer? _debounceTimer;
    private Timer? _savedTimer;

    // An editor sets this while it loads its state in. That load writes through the same
    // properties a user's typing does (Title, Description, the Lanretro pair, the links), so
    // without a suspension the commit path can't tell the two apart and schedules a save of
    // work the user never did. Counted rather than a flag because loads nest — the Lanretro
    // links, the delivery list and the profile update are each suspended on their own.
    private int _suspendDepth;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Set by a tracked change or by Retry, and cleared at the top of each round. While it is true,
    /// HasUnsavedEdits reports work that is queued but not yet dirty-checked.
    /// </summary>
    private bool _passRequested;

    public AutoSaveStatus Status { get; } = new();

    /// <summary>
    /// The pause between the last change and the commit, for tracked properties. A registered
    /// surface may override it with <see cref="AutoSaveTrigger.Immediate"/>.
    /// </summary>
    public TimeSpan Debounce { get; set; } = DefaultDebounce;

    /// <param name="owner">
    /// The editor whose tracked observable properties drive debounced commits. Usually
    /// <c>this</c> at the call site.
    /// </param>
    public AutoSaveCoordinator(ObservableObject owner, string logCategory = "AutoSave")
    {
        _owner = owner;
        _logCategory = logCategory;
        // The owner's event keeps this coordinator reachable until Dispose unsubscribes.
        _owner.PropertyChanged += OnOwnerPropertyChanged;
        // RetryCommand is generated from RetryAsync by [RelayCommand].
        Status.Retry = RetryCommand;
    }

    /// <summary>
    /// Whether anything is dirty or the last save failed — for a deactivation guard's "prompt
    /// only when there's something to lose" check.
    /// </summary>
    public bool HasUnsavedEdits =>
        _passRequested
        || Status.State is AutoSaveState.Pending or AutoSaveState.Failed
        || _surfaces.Any(s => SafeIsDirty(s));

    /// <summary>
    /// Registers a surface. Register them all, then call <see cref="Start"/>.
    /// </summary>
    public AutoSaveCoordinator Track(
        string name,
        AutoSaveTrigger trigger,
        IReadOnlyCollection<string> properties,
        Func<bool> isDirty,
        Func<Task> commitAsync,
        Func<string?>? validate = null)
    {
        // There is no duplicate check, so a surface registered twice commits twice. Within a pass,
        // surfaces commit in registration order.
        _surfaces.Add(new AutoSaveSurface(name, trigger, properties, isDirty, commitAsync, validate));
        return this;
    }

    /// <summary>
    /// Starts committing. The initial load runs <i>before</i> this, so populating the editor
    /// can't look like an edit.
    /// </summary>
    public void Start() => _started = true;

    /// <summary>
    /// Holds commits off while state is loaded into the editor's observables, so the load
    /// isn't mistaken for the user's work. Dispose the returned scope to release.
    /// </summary>
    /// <remarks>
    /// Any change recorded while suspended is dropped, and a pass that was already queued is
    /// deferred until it is released — so anything the user did *around* the load still saves.
    /// </remarks>
    public IDisposable Suspend()
    {
        // Paired with the Interlocked decrement in SuspendScope and the volatile read in
        // IsSuspended, so the depth stays exact when scopes open and close on different threads.
        Interlocked.Increment(ref _suspendDepth);
        return new SuspendScope(this);
    }

    private void ResumeAfterSuspend()
    {
        // Changes made during the load were dropped, so a true flag here means a request that was
        // queued before the load began. It restarts with the normal debounce even if it came from
        // an Immediate surface.
        if (!_started || _disposed || !_passRequested)
            return;

        // A pass came in while we were loading — keep its edits, but don't commit mid-load.
        Schedule(Debounce);
    }

    public bool IsSuspended => Volatile.Read(ref _suspendDepth) > 0;

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_started || IsSuspended || _disposed)
            return;
        var name = e.PropertyName;
        if (name is null)
            return;

        // Any property that doesn't belong to a surface is ignored here — an unrelated
        // property changing must not wake up a save.
        AutoSaveTrigger? schedule = null;
        // Immediate outranks Debounced, so the first Immediate match ends the search. A property
        // shared by surfaces of both kinds commits at once.
        foreach (var s in _surfaces)
        {
            if (!s.Properties.Contains(name))
                continue;
            if (s.Trigger == AutoSaveTrigger.Immediate)
            {
                schedule = AutoSaveTrigger.Immediate;
                break;
            }
            schedule = AutoSaveTrigger.Debounced;
        }
        if (schedule is null)
            return;

        _passRequested = true;
        // Pending is set before the timer starts, so a guard checking HasUnsavedEdits during the
        // pause still sees the edit.
        SetStatus(AutoSaveState.Pending, null);
        // Even Immediate goes through a zero-delay timer and Dispatch, never inline inside the
        // property setter.
        Schedule(schedule is AutoSaveTrigger.Immediate ? TimeSpan.Zero : Debounce);
    }

    private void Schedule(TimeSpan delay)
    {
        _debounceTimer?.Dispose();
        // One-shot, with no period. The callback runs on a pool thread, so the pass is handed to
        // Dispatch. The returned task is discarded, which is why commit errors are caught inside
        // the pass.
        _debounceTimer = new Timer(
            _ => Dispatch(() => _ = RunPassAsync()),
            null,
            delay,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Cancels any pending debounce and commits the dirty work <i>now</i> — what Save Changes
    /// and the navigation guard use to persist work that hasn't settled yet.
    /// </summary>
    /// <remarks>
    /// Waits out any in-flight pass rather than racing it: the gate lets one run at a time, so
    /// after the wait the work is committed — or has been handed back by the pass that owns it.
    /// A load that is mid-suspension can't be committed over, so the flush waits it out
    /// (bounded) and then reports the changes failed rather than dropping them silently.
    /// </remarks>
    public async Task FlushAsync()
    {
        // A flush supersedes the pending tick; left in place, that tick would start a second pass
        // after this one.
        _debounceTimer?.Dispose();
        _debounceTimer = null;

        // Polled every 25 ms against a 5 s deadline, so about 200 checks at most before giving up.
        var waitedOut = DateTime.UtcNow + SuspensionWait;
        while (IsSuspended && !_disposed)
        {
            if (DateTime.UtcNow > waitedOut)
            {
                AppLog.Instance.Error(_logCategory,
                    "Flush gave up waiting for a load to finish; unsaved changes were not committed.");
                // Failed keeps HasUnsavedEdits true, so the guard still treats these edits as at
                // risk.
                SetStatus(AutoSaveState.Failed,
                    "Couldn't save — the page was still loading. Your changes are still here.");
                return;
            }
            await Task.Delay(25);
        }

        // This still returns without committing when Start hasn't run, or after Abandon or
        // Dispose.
        await RunPassAsync();
    }

    /// <summary>
    /// Drops pending work without committing — the caller has decided to leave and the changes
    /// are to be discarded. Stops the commit path too, since after this the editor is being
    /// torn down and a late pass would write against a disposed scope.
    /// </summary>
    public void Abandon()
    {
        // Clearing _started makes any tick already queued, and any later change, return early. The
        // surfaces' own dirty state is left untouched.
        _started = false;
        _passRequested = false;
        _debounceTimer?.Dispose();
        _debounceTimer = null;
        SetStatus(AutoSaveState.Idle, null);
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        // Forces a request even when nothing is flagged; the flush then re-checks every surface.
        _passRequested = true;
        await FlushAsync();
    }

    private async Task RunPassAsync()
    {
        if (_disposed)
            return;
        if (!_started)
            return;
        if (IsSuspended)
            return;

        await _gate.WaitAsync();
        try
        {
            do
            {
                // Cleared before the snapshot. A change that lands while commits are awaited sets
                // it again, and the do-while runs another round.
                _passRequested = false;

                // The snapshot is taken once per round; a surface that turns dirty mid-round is
                // picked up only by the next round.
                var dirty = _surfaces.Where(s => SafeIsDirty(s)).ToList();
                if (dirty.Count == 0)
                {
                    // Nothing is left unsaved, so a Pending or Failed status drops to Idle; a Saved
                    // one is left to fade.
                    if (Status.State is AutoSaveState.Pending or AutoSaveState.Failed)
                        SetStatus(AutoSaveState.Idle, null);
                    return;
                }

                SetStatus(AutoSaveState.Saving, null);

                var problems = new List<string>();
                var blocked = new List<string>();

                foreach (var surface in dirty)
                {
                    // Validation runs for each surface just before its commit. A blocked surface
                    // doesn't stop the others from committing.
                    var blocker = surface.Validate?.Invoke();
                    if (blocker is not null)
                    {
                        // Held unsaved, not rejected — and not reported as a failure either,
                        // since nothing went wrong: the user just has to finish the form.
                        blocked.Add(blocker);
                        continue;
                    }

                    try
                    {
                        await surface.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Instance.Error(_logCategory,
                            $"Auto-save failed for surface '{surface.Name}'", ex);
                        problems.Add($"{surface.Name} ({ex.Message})");
                    }
                }

                // Commit errors outrank validation blockers: when both occur, only the errors are
                // shown. Either way the pass ends without looping, and a request that arrived
                // meanwhile waits for the next change or flush.
                if (problems.Count > 0)
                {
                    // Hold the edits, don't discard them: stay dirty, show it, and let the
                    // next change or retry push the same work again.
                    SetStatus(AutoSaveState.Failed,
                        $"Couldn't save {string.Join("; ", problems)}. Your changes are still here — retry.");
                    return;
                }

                if (blocked.Count > 0)
                {
                    SetStatus(AutoSaveState.Failed, string.Join("; ", blocked));
                    return;
                }
            }
            while (_passRequested);

            // Reached only when a round had no errors, no blockers and no new request.
            SetStatus(AutoSaveState.Saved, null);
            ScheduleSavedFade();
        }
        finally
        {
            _gate.Release();
            // Raised after the gate is released, on every exit path, so a guard re-reads
            // HasUnsavedEdits once the pass is over.
            Dispatch(() => OnPropertyChanged(nameof(HasUnsavedEdits)));
        }
    }

    private bool SafeIsDirty(AutoSaveSurface surface)
    {
        try
        {
            return surface.IsDirty();
        }
        catch (Exception ex)
        {
            // A surface that can't even report its state is treated as dirty — losing a
            // user's changes to a throwing predicate would be the worse failure.
            AppLog.Instance.Error(_logCategory,
                $"Dirty check threw for surface '{surface.Name}'", ex);
            return true;
        }
    }

    private void ScheduleSavedFade()
    {
        _savedTimer?.Dispose();
        // The fade callback runs on a pool thread, and SetStatus routes the change through
        // Dispatch.
        _savedTimer = new Timer(
            _ =>
            {
                // Only fade to Idle if nothing arrived since.
                if (Status.State == AutoSaveState.Saved)
                    SetStatus(AutoSaveState.Idle, null);
            },
            null,
            SavedLingers,
            Timeout.InfiniteTimeSpan);
    }

    private void SetStatus(AutoSaveState state, string? message)
    {
        Dispatch(() =>
        {
            // Message is set before State, so a listener reacting to the state change reads the
            // matching message.
            Status.Message = message;
            Status.State = state;
            // HasUnsavedEdits depends on Status.State, so it can change with every status change.
            OnPropertyChanged(nameof(HasUnsavedEdits));
        });
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Idempotent: a second Dispose does nothing.
        if (_disposed)
            return;
        _disposed = true;
        // Unsubscribing first means no new pass is scheduled while the timers are torn down. A
        // tick already dispatched sees _disposed and returns.
        _owner.PropertyChanged -= OnOwnerPropertyChanged;
        _debounceTimer?.Dispose();
        _savedTimer?.Dispose();
        // A pass still awaiting a commit holds the gate and releases it when the commit ends, so
        // only a free gate is disposed.
        if (_gate.Wait(0))
            _gate.Dispose();
    }

    private sealed class SuspendScope(AutoSaveCoordinator owner) : IDisposable
    {
        private bool _released;

        public void Dispose()
        {
            // Guards against a double Dispose of one scope, which would otherwise decrement the
            // shared depth twice and end another load's suspension.
            if (_released)
                return;
            _released = true;

            // Only the outermost release resumes. Two nested loads take the depth 0→1→2, then 2→1
            // (still suspended), then 1→0, and only then is the deferred pass scheduled.
            if (Interlocked.Decrement(ref owner._suspendDepth) == 0)
                owner.ResumeAfterSuspend();
        }
    }
}
