/*
 * Holds at most one operation reference behind a lock. TrySet claims an empty slot, TakeCurrent
 * empties it and returns what it held, and ClearIfCurrent empties it only if it still holds that
 * exact reference, so a stale operation cannot clear a newer one.
 */
using System;

namespace App.Services;

/// <summary>Tracks exactly one in-flight native operation (browser fullscreen or Android local job).</summary>
internal sealed class NativeOperationSlot<T> where T : class
{
    private readonly object _gate = new();
    private T? _current;

    public bool TrySet(T operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_gate)
        {
            // An occupied slot rejects the new operation instead of replacing it.
            if (_current is not null)
                return false;
            _current = operation;
            return true;
        }
    }

    public T? TakeCurrent()
    {
        lock (_gate)
        {
            // Returns null when the slot is already empty.
            var current = _current;
            _current = null;
            return current;
        }
    }

    public bool ClearIfCurrent(T operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_gate)
        {
            if (!ReferenceEquals(_current, operation))
                return false;
            _current = null;
            return true;
        }
    }
}
