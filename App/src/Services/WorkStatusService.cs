using System;
using System.Collections.Generic;
using Avalonia.Threading;

namespace App.Services;

public sealed class WorkStatusService
{
    private static WorkStatusService? _instance;
    public static WorkStatusService Instance => _instance ??= new WorkStatusService();

    private readonly object _gate = new();
    private readonly List<WeakReference<Action<string, WorkStatusOrigin>>> _subscribers = new();
    private string _current = "";

    private WorkStatusService() { }

    public string Current
    {
        get { lock (_gate) return _current; }
    }

    /// Holds only a WEAK reference — the subscriber owns its own lifetime, so
    /// this can't retain a page (or anything it references) after navigation.
    public void Subscribe(Action<string, WorkStatusOrigin> handler)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        lock (_gate)
        {
            Prune();
            _subscribers.Add(new WeakReference<Action<string, WorkStatusOrigin>>(handler));
        }
    }

    /// Origin-agnostic + idempotent: publishing the same value twice notifies
    /// subscribers only once. Callers do NOT compare against Current themselves.
    ///
    /// Dispatch: changes always raise on the Avalonia UI thread, even when the
    /// signal arrived on a background thread.
    /// If already on the UI thread, raising is immediate and synchronous.
    public void Publish(string status, WorkStatusOrigin origin)
    {
        // Null is published as "", so null and "" count as the same status.
        var value = status ?? "";
        List<Action<string, WorkStatusOrigin>> live;
        lock (_gate)
        {
            // The comparison is ordinal and case-sensitive: "Busy" and "busy" are different
            // changes.
            if (string.Equals(_current, value, StringComparison.Ordinal)) return;
            _current = value;
            Prune();
            // Live handlers are copied under the lock and invoked after it is released, so no
            // handler runs while holding _gate.
            live = new List<Action<string, WorkStatusOrigin>>(_subscribers.Count);
            foreach (var weak in _subscribers)
                if (weak.TryGetTarget(out var handler)) live.Add(handler);
        }
        AppLog.Instance.Info("WorkStatus", $"→ '{value}' (from {origin})");
        if (Dispatcher.UIThread.CheckAccess())
        {
            Raise(live, value, origin);
            return;
        }
        Dispatcher.UIThread.Post(() => Raise(live, value, origin));
    }

    private static void Raise(
        List<Action<string, WorkStatusOrigin>> handlers, string value, WorkStatusOrigin origin)
    {
        foreach (var h in handlers)
        {
            // A throwing listener is logged, and the remaining listeners still run.
            try { h(value, origin); }
            catch (Exception ex) { AppLog.Instance.Error("WorkStatus", "A work-status listener threw", ex); }
        }
    }

    /// Fresh-install/wipe: clear the mirror WITHOUT notifying, so the next real
    /// change to any value publishes normally (never absorbed as "no change").
    public void Reset()
    {
        lock (_gate) _current = "";
    }

    /// <summary>
    /// Subscribe and Publish both prune, so collected handlers drop out of the list.
    /// </summary>
    private void Prune() =>
        _subscribers.RemoveAll(w => !w.TryGetTarget(out _));
}
