using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using App.Services;

namespace App.Helpers;

/// <summary>
/// <c>AvatarImage.SourceUrl</c> on an <see cref="Image"/> downloads the picture at that URL and
/// shows it. Pictures are cached by URL; <see cref="Invalidate"/> drops a URL and its versioned
/// forms (<c>?v=</c>/<c>&amp;v=</c>) after the file behind it was replaced.
/// </summary>
public static class AvatarImage
{
    public static readonly AttachedProperty<string?> SourceUrlProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("SourceUrl", typeof(AvatarImage));

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> Cache = new(StringComparer.Ordinal);

    static AvatarImage()
    {
        SourceUrlProperty.Changed.AddClassHandler<Image>((image, e) => _ = ShowAsync(image, e.NewValue as string));
    }

    public static string? GetSourceUrl(Image image) => image.GetValue(SourceUrlProperty);

    public static void SetSourceUrl(Image image, string? value) => image.SetValue(SourceUrlProperty, value);

    public static void Invalidate(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        foreach (var key in Cache.Keys)
        {
            if (key == url || (key.StartsWith(url, StringComparison.Ordinal) && key[url.Length] is '?' or '&'))
                Cache.TryRemove(key, out _);
        }
    }

    private static async Task ShowAsync(Image image, string? url)
    {
        image.Source = null;
        if (string.IsNullOrWhiteSpace(url)) return;
        // The property changes on the UI thread, so the continuation comes back to it.
        var bitmap = await Cache.GetOrAdd(url, LoadAsync);
        // A newer URL may have been set while this one was loading.
        if (bitmap is null || GetSourceUrl(image) != url) return;
        image.Source = bitmap;
    }

    private static async Task<Bitmap?> LoadAsync(string url)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            return new Bitmap(new MemoryStream(bytes));
        }
        catch (Exception ex)
        {
            AppLog.Instance.Warn("Avatar", $"Could not load the picture at {url}: {ex.Message}");
            // Not cached, so the next show tries again.
            Cache.TryRemove(url, out _);
            return null;
        }
    }
}
