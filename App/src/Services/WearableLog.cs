/*
 * Collects timestamped phone↔watch diagnostic entries in a process-wide singleton for display and
 * copy/paste export. Until MarkReady runs, entries and the latest connection state are buffered
 * under a lock. After that, each entry is dispatched to the Avalonia UI thread, where Insert
 * prepends it to Entries and trims the list to 500. Counters and connection properties update
 * right away on the calling thread, while EntryAdded and ConnectionStateChanged fire through the
 * UI dispatch. WearableLogEntry supplies the one-line text used by the list and by Export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;

namespace App.Services;

/// <summary>
/// Shared diagnostic log for the phone↔watch channel.
/// Records every message sent, received, connection-state change, and error,
/// with timestamps, for copy/paste bug reports.
/// </summary>
public sealed class WearableLog
{
    private static WearableLog? _instance;
    /// <summary>
    /// The instance is created lazily on first access; the private constructor leaves this as the
    /// only way to get one.
    /// </summary>
    public static WearableLog Instance => _instance ??= new WearableLog();

    private const int MaxEntries = 500;

    /// <summary>
    /// Read outside the lock by Log and SetConnectionState to choose between direct dispatch and
    /// buffering.
    /// </summary>
    private volatile bool _uiReady;
    private readonly List<WearableLogEntry> _pendingEntries = new();
    private readonly object _pendingLock = new();
    /// <summary>
    /// Only the most recent state is kept. If "Connecting" and then "Connected" arrive before
    /// ready, only "Connected" is raised at flush.
    /// </summary>
    private string? _pendingState;

    public ObservableCollection<WearableLogEntry> Entries { get; } = new();

    /// <summary>Raised to open a watch-pairing window now (manual re-pair).</summary>
    public event Action? WatchPairRequested;

    public void RequestWatchPairing()
    {
        // The log entry is written before handlers run, so the request is recorded even if no
        // window opens.
        LogSystem("watch-pairing", "Manual pairing requested from the debug tab.");
        WatchPairRequested?.Invoke();
    }

    public string ConnectionState { get; private set; } = "Unknown";
    public string DeviceName { get; private set; } = "(none)";
    public bool IsReachable { get; private set; }
    public int TotalSent { get; private set; }
    public int TotalReceived { get; private set; }

    /// <summary>Fired on the UI thread when a new entry is added.</summary>
    public event Action? EntryAdded;

    /// <summary>Fired on the UI thread when connection state changes.</summary>
    public event Action<string>? ConnectionStateChanged;

    private WearableLog() { }

    /// <summary>
    /// Call once the UI thread has finished wiring up handlers.
    /// Flushes any entries recorded before then and enables direct UI-thread dispatch.
    /// </summary>
    public void MarkReady()
    {
        // The buffer is copied and cleared under the lock, then flushed outside it. Callbacks
        // therefore never run while the lock is held.
        List<WearableLogEntry> entriesToFlush;
        string? stateToFlush;
        lock (_pendingLock)
        {
            _uiReady = true;
            entriesToFlush = new List<WearableLogEntry>(_pendingEntries);
            _pendingEntries.Clear();
            stateToFlush = _pendingState;
            _pendingState = null;
        }

        if (entriesToFlush.Count > 0 || stateToFlush != null)
        {
            DispatchToUI(() =>
            {
                // Buffered entries are inserted oldest first and each goes to index 0. Buffered A
                // then B ends as [B, A], the same newest-first order as live entries.
                foreach (var e in entriesToFlush) Insert(e);
                if (stateToFlush != null) ConnectionStateChanged?.Invoke(stateToFlush);
            });
        }
    }

    public void SetConnectionState(string state, string? deviceName = null, bool? reachable = null)
    {
        ConnectionState = state;
        // A null device name or reachable flag keeps the previous value rather than clearing it.
        if (deviceName != null) DeviceName = deviceName;
        if (reachable.HasValue) IsReachable = reachable.Value;
        Log(WearableDirection.System, "connection",
            $"State → {state}"
            + (deviceName != null ? $"  Device: {deviceName}" : "")
            + (reachable.HasValue ? $"  Reachable: {reachable.Value}" : ""));
        if (_uiReady)
        {
            DispatchToUI(() => ConnectionStateChanged?.Invoke(state));
        }
        else
        {
            lock (_pendingLock) _pendingState = state;
        }
    }

    /// <summary>Routes a watch-originated status change through the one
    /// app-wide WorkStatusService.</summary>
    public void NotifyWorkStatusChanged(string newStatus) =>
        WorkStatusService.Instance.Publish(newStatus, WorkStatusOrigin.Wearable);

    public void LogSent(string messageType, string? detail = null)
    {
        TotalSent++;
        Log(WearableDirection.Sent, messageType, detail);
    }

    public void LogReceived(string messageType, string? detail = null)
    {
        TotalReceived++;
        Log(WearableDirection.Received, messageType, detail);
    }

    public void LogError(string messageType, string error)
    {
        Log(WearableDirection.Error, messageType, error);
    }

    public void LogSystem(string messageType, string? detail = null)
    {
        Log(WearableDirection.System, messageType, detail);
    }

    private void Log(WearableDirection direction, string messageType, string? detail)
    {
        // The timestamp is taken at the call, not at UI insertion, so buffered entries keep their
        // real time. A null detail is stored as "".
        var entry = new WearableLogEntry(DateTimeOffset.Now, direction, messageType, detail ?? "");

        if (_uiReady)
        {
            DispatchToUI(() => Insert(entry));
        }
        else
        {
            lock (_pendingLock) _pendingEntries.Add(entry);
        }
    }

    private static void DispatchToUI(Action action)
    {
        try
        {
            // Runs inline when already on the UI thread, otherwise posts. The catch also swallows
            // exceptions thrown by an inline action, including EntryAdded handlers.
            if (Dispatcher.UIThread.CheckAccess())
                action();
            else
                Dispatcher.UIThread.Post(action);
        }
        catch
        {
            // No Avalonia app available — silently drop
        }
    }

    private void Insert(WearableLogEntry entry)
    {
        Entries.Insert(0, entry);  // newest first
        // Trimming from the end drops the oldest entries. With 500 present, inserting one more
        // removes the last item. EntryAdded fires only after the trim.
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(Entries.Count - 1);
        EntryAdded?.Invoke();
    }

    /// <summary>Returns the full log as a text block for copy/paste.</summary>
    public string Export()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"── Wearable Debug Log — {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} ──");
        sb.AppendLine($"Device: {DeviceName}  |  State: {ConnectionState}  |  Reachable: {IsReachable}");
        sb.AppendLine($"Sent: {TotalSent}  |  Received: {TotalReceived}");
        sb.AppendLine();
        // Entries are written newest first, following the order of Entries.
        foreach (var entry in Entries)
            sb.AppendLine(entry.ToString());
        return sb.ToString();
    }

    public void Clear()
    {
        Entries.Clear();
        // Connection state, device name and reachability are kept. Only the list and the counters
        // reset.
        TotalSent = 0;
        TotalReceived = 0;
        // The pre-ready pending buffer is deliberately preserved: its entries
        // only reach Entries via the flush in MarkReady.
    }
}

public record WearableLogEntry(
    DateTimeOffset Timestamp,
    WearableDirection Direction,
    string MessageType,
    string Detail)
{
    public string TimestampText => Timestamp.ToString("HH:mm:ss.fff");
    public string DirectionSymbol => Direction switch
    {
        WearableDirection.Sent     => "→",
        WearableDirection.Received => "←",
        WearableDirection.Error    => "✕",
        WearableDirection.System   => "●",
        _ => "·",
    };
    public string DirectionLabel => Direction switch
    {
        WearableDirection.Sent     => "SENT",
        WearableDirection.Received => "RECV",
        WearableDirection.Error    => "ERR",
        WearableDirection.System   => "SYS",
        _ => "???",
    };
    /// <summary>
    /// Produces text such as "14:03:07.125  → [SENT] ping  detail", using a 24-hour clock with
    /// milliseconds.
    /// </summary>
    public string DisplayText => $"{TimestampText}  {DirectionSymbol} [{DirectionLabel}] {MessageType}  {Detail}";

    public override string ToString() => DisplayText;
}
