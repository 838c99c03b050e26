/*
 * Hands out refresh leases that pair a generation number with a cancellation token, so a refresh
 * can check before committing that no restart, stop or disposal has happened since it began.
 * Restart swaps in a new token source and bumps the generation, TryCapture copies the current
 * pair, and IsCurrent compares a lease against it. Stop and Dispose drop the source. Every field
 * is read and written under one lock, while the replaced source is cancelled and disposed outside
 * it.
 */
namespace App.Models;

internal readonly record struct DashboardRefreshLease(
    long Generation,
    CancellationToken CancellationToken);

internal sealed class DashboardRefreshLifecycle : IDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// Starts active with a live source at generation 1, so TryCapture succeeds before any Restart.
    /// </summary>
    private CancellationTokenSource? _cancellation = new();
    private long _generation = 1;
    private bool _isActive = true;
    private bool _isDisposed;
    private int _disposedCancellationSourceCount;

    internal int DisposedCancellationSourceCountForTesting
    {
        get
        {
            lock (_sync) return _disposedCancellationSourceCount;
        }
    }

    public DashboardRefreshLease Restart()
    {
        CancellationTokenSource? previous;
        DashboardRefreshLease lease;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            previous = _cancellation;
            _cancellation = new CancellationTokenSource();
            _generation++;
            _isActive = true;
            lease = new DashboardRefreshLease(_generation, _cancellation.Token);
        }
        // Cancelling after the lock is released lets callbacks registered on the old token run
        // without _sync held.
        CancelAndDispose(previous);
        return lease;
    }

    public bool TryCapture(out DashboardRefreshLease lease)
    {
        lock (_sync)
        {
            if (_isDisposed || !_isActive || _cancellation is null || _cancellation.IsCancellationRequested)
            {
                lease = default;
                return false;
            }
            lease = new DashboardRefreshLease(_generation, _cancellation.Token);
            return true;
        }
    }

    public bool IsCurrent(DashboardRefreshLease lease)
    {
        lock (_sync)
        {
            // Both generation and token must match, so a lease taken at generation 2 fails once a
            // Restart moves it to 3.
            return !_isDisposed &&
                _isActive &&
                _cancellation is not null &&
                lease.Generation == _generation &&
                lease.CancellationToken == _cancellation.Token &&
                !_cancellation.IsCancellationRequested;
        }
    }

    public void Stop()
    {
        CancellationTokenSource? previous;
        lock (_sync)
        {
            // A second Stop is a no-op; a later Restart reactivates with a new source.
            if (_isDisposed || (!_isActive && _cancellation is null)) return;
            _isActive = false;
            previous = _cancellation;
            _cancellation = null;
        }
        CancelAndDispose(previous);
    }

    public void Dispose()
    {
        CancellationTokenSource? previous;
        lock (_sync)
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _isActive = false;
            previous = _cancellation;
            _cancellation = null;
        }
        CancelAndDispose(previous);
    }

    private void CancelAndDispose(CancellationTokenSource? source)
    {
        if (source is null) return;
        try
        {
            source.Cancel();
        }
        finally
        {
            source.Dispose();
            // Sits in finally, so the count rises even when Cancel throws.
            lock (_sync) _disposedCancellationSourceCount++;
        }
    }
}
