namespace App.Services.Cache;

/// <summary>
/// Keyed cache of API reads. Concurrent readers of one key share a single request. A value
/// lives for <see cref="DefaultTtl"/>; a failed read (an exception or a null value) is kept
/// only when the caller gives a failure TTL, and for that long.
/// </summary>
public sealed class ResponseCache
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    // ExpiresAt stays null while the read is in flight.
    private sealed class Entry(Task task)
    {
        public Task Task { get; } = task;
        public DateTimeOffset? ExpiresAt { get; set; }
    }

    public Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> factory, TimeSpan? failureTtl = null)
    {
        TaskCompletionSource<T> source;
        Entry entry;
        lock (_entries)
        {
            if (_entries.TryGetValue(key, out var existing) && existing.Task is Task<T> shared
                && (existing.ExpiresAt is not { } expires || expires > DateTimeOffset.UtcNow))
                return shared;
            source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            entry = new Entry(source.Task);
            _entries[key] = entry;
        }
        return ReadAsync(key, entry, source, factory, failureTtl);
    }

    private async Task<T> ReadAsync<T>(string key, Entry entry, TaskCompletionSource<T> source,
        Func<Task<T>> factory, TimeSpan? failureTtl)
    {
        try
        {
            var value = await factory();
            source.SetResult(value);
            Settle(key, entry, value is null ? failureTtl : DefaultTtl);
            return value;
        }
        catch (Exception ex)
        {
            source.SetException(ex);
            // Observed here, so a failure nobody else awaited is not reported as unobserved.
            _ = source.Task.Exception;
            Settle(key, entry, failureTtl);
            throw;
        }
    }

    private void Settle(string key, Entry entry, TimeSpan? ttl)
    {
        lock (_entries)
        {
            if (ttl is { } keep)
                entry.ExpiresAt = DateTimeOffset.UtcNow + keep;
            else if (_entries.TryGetValue(key, out var current) && current == entry)
                _entries.Remove(key);
        }
    }

    public void Invalidate(string key)
    {
        lock (_entries) _entries.Remove(key);
    }

    public void InvalidatePrefix(string prefix)
    {
        lock (_entries)
            foreach (var key in _entries.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                _entries.Remove(key);
    }

    public void Clear()
    {
        lock (_entries) _entries.Clear();
    }
}
