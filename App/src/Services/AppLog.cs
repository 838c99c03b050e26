using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;

namespace App.Services;

/// <summary>
/// App-wide diagnostic log shown on the debug page and exported for bug reports. Safe to call
/// from any thread; the bound collection is only changed on the UI thread.
/// </summary>
public sealed class AppLog
{
    public static AppLog Instance { get; } = new();

    private const int MaxEntries = 1000;

    private readonly List<AppLogEntry> _all = new();
    private readonly object _lock = new();

    /// <summary>Newest first, for binding.</summary>
    public ObservableCollection<AppLogEntry> Entries { get; } = new();

    /// <summary>Raised on the UI thread after an entry is added to <see cref="Entries"/>.</summary>
    public event Action? EntryAdded;

    private AppLog() { }

    public void Info(string tag, string message, Exception? ex = null) => Add(AppLogLevel.Info, tag, message, ex?.ToString());

    public void Warn(string tag, string message, Exception? ex = null) => Add(AppLogLevel.Warn, tag, message, ex?.ToString());

    public void Error(string tag, string message, Exception? ex = null) => Add(AppLogLevel.Error, tag, message, ex?.ToString());

    public void Http(string method, string url, int statusCode, long elapsedMs) =>
        Add(AppLogLevel.Http, "HTTP", $"{method} {url} → {statusCode} ({elapsedMs} ms)", null);

    public void HttpError(string method, string url, int statusCode, long elapsedMs, string? responseBody) =>
        Add(AppLogLevel.Error, "HTTP", $"{method} {url} → {statusCode} ({elapsedMs} ms)", responseBody);

    private void Add(AppLogLevel level, string tag, string message, string? detail)
    {
        var entry = new AppLogEntry(DateTimeOffset.Now, level, tag, message, string.IsNullOrEmpty(detail) ? null : detail);
        lock (_lock)
        {
            _all.Add(entry);
            if (_all.Count > MaxEntries) _all.RemoveAt(0);
        }
        Console.WriteLine(entry.DisplayText);

        try
        {
            if (Dispatcher.UIThread.CheckAccess()) Insert(entry);
            else Dispatcher.UIThread.Post(() => Insert(entry));
        }
        catch
        {
            // No UI thread yet (tests, early start): the entry is still in the export.
        }
    }

    private void Insert(AppLogEntry entry)
    {
        Entries.Insert(0, entry);
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(Entries.Count - 1);
        EntryAdded?.Invoke();
    }

    /// <summary>The whole log as text, oldest first.</summary>
    public string Export()
    {
        AppLogEntry[] snapshot;
        lock (_lock) snapshot = _all.ToArray();

        var sb = new StringBuilder();
        sb.AppendLine($"── App Log — {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} — {snapshot.Length} entries ──");
        foreach (var entry in snapshot)
            sb.AppendLine(entry.DisplayText);
        return sb.ToString();
    }

    public void Clear()
    {
        lock (_lock) _all.Clear();
        Entries.Clear();
    }
}

public enum AppLogLevel
{
    Info,
    Warn,
    Error,
    Http,
}

public record AppLogEntry(
    DateTimeOffset Timestamp,
    AppLogLevel Level,
    string Tag,
    string Message,
    string? Detail)
{
    public string TimestampText => Timestamp.ToString("HH:mm:ss.fff");

    public string LevelLabel => Level switch
    {
        AppLogLevel.Info => "INFO",
        AppLogLevel.Warn => "WARN",
        AppLogLevel.Error => "ERR",
        AppLogLevel.Http => "HTTP",
        _ => "???",
    };

    public string DisplayText => Detail == null
        ? $"{TimestampText} [{LevelLabel}] {Tag}: {Message}"
        : $"{TimestampText} [{LevelLabel}] {Tag}: {Message}\n{Detail}";

    public override string ToString() => DisplayText;
}
