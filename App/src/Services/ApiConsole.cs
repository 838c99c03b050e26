/*
 * Keeps a capped, newest-first list of logged HTTP calls behind one shared instance. Log builds an
 * entry, cutting each body to a fixed length and re-indenting it when it parses as JSON, then
 * hands it to Insert on the UI thread. Insert adds the entry at the front, drops the oldest past
 * the cap, then raises EntryAdded.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;

namespace App.Services;

/// <summary>
/// Singleton, in-memory log of HTTP requests.
/// </summary>
public sealed class ApiConsole
{
    private static ApiConsole? _instance;
    /// <summary>
    /// Created on first read; the private constructor leaves this as the way to reach it.
    /// </summary>
    public static ApiConsole Instance => _instance ??= new ApiConsole();

    /// <summary>
    /// With 200 entries held, the next insert removes the oldest one.
    /// </summary>
    private const int MaxEntries = 200;
    private const int MaxBodyLength = 50_000;

    private static readonly JsonSerializerOptions PrettyOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public event Action? EntryAdded;

    public ObservableCollection<ApiConsoleEntry> Entries { get; } = new();

    private ApiConsole() { }

    public void Log(
        string method,
        string url,
        int statusCode,
        long elapsedMs,
        string? requestBody,
        string? responseBody)
    {
        var entry = new ApiConsoleEntry
        {
            Timestamp = DateTimeOffset.Now,
            Method = method,
            Url = url,
            StatusCode = statusCode,
            ElapsedMs = elapsedMs,
            RequestBody = Prettify(Truncate(requestBody)),
            ResponseBody = Prettify(Truncate(responseBody)),
        };

        // Log may run off the UI thread; Post queues the insert there and returns at once, so the
        // entry appears later, in posting order.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Insert(entry);
        }
        else
        {
            Dispatcher.UIThread.Post(() => Insert(entry));
        }
    }

    private void Insert(ApiConsoleEntry entry)
    {
        Entries.Insert(0, entry);
        while (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(Entries.Count - 1);
        }
        EntryAdded?.Invoke();
    }

    public void Clear() => Entries.Clear();

    private static string? Prettify(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        // Bodies cut by Truncate end in a marker after the JSON, so parsing throws and they are
        // shown raw, as is any non-JSON text.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return JsonSerializer.Serialize(doc, PrettyOptions);
        }
        catch
        {
            return raw;
        }
    }

    private static string? Truncate(string? s)
    {
        if (s == null) return null;
        if (s.Length > MaxBodyLength)
        {
            return s[..MaxBodyLength] + "\n… (truncated)";
        }
        return s;
    }
}

public class ApiConsoleEntry
{
    public DateTimeOffset Timestamp { get; init; }
    public string Method { get; init; } = "";
    public string Url { get; init; } = "";
    public int StatusCode { get; init; }
    public long ElapsedMs { get; init; }
    public string? RequestBody { get; init; }
    public string? ResponseBody { get; init; }

    public string TimestampText => Timestamp.ToString("HH:mm:ss.fff");
    public string TimestampSummary => $"{TimestampText}  ·  {ElapsedMs}ms";
    public string Summary => $"{Method} {StatusCode} {ElapsedMs}ms";
    public string ShortUrl
    {
        get
        {
            try
            {
                var uri = new Uri(Url);
                return uri.PathAndQuery.Length > 80
                    ? uri.PathAndQuery[..77] + "…"
                    : uri.PathAndQuery;
            }
            catch
            {
                return Url;
            }
        }
    }
    public bool IsError => StatusCode >= 400;
}
