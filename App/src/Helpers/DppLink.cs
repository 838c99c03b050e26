using System;
using System.Linq;

namespace App.Helpers;

/// <summary>
/// The Digital Product Passport link of a device, <c>{Host}/dpp/{deviceId}</c>: what its QR code
/// and NFC tag carry, and what a scanned tag is read back from.
/// </summary>
public static class DppLink
{
    public const string Host = "https://dpp.api.example";
    private const string PathSegment = "dpp";

    /// <summary>False for an id that cannot stand in a link: blank, or with characters other than letters, digits, '-' and '_'.</summary>
    public static bool TryBuildUrl(string? deviceId, out string url)
    {
        url = "";
        if (!IsLinkable(deviceId)) return false;
        url = $"{Host}/{PathSegment}/{deviceId}";
        return true;
    }

    /// <summary>Reads the device id back from a passport link on this host; anything else is refused.</summary>
    public static bool TryExtractDeviceId(string? message, out string deviceId)
    {
        deviceId = "";
        if (!Uri.TryCreate(message?.Trim(), UriKind.Absolute, out var uri)
            || !Uri.TryCreate(Host, UriKind.Absolute, out var host)
            || !string.Equals(uri.Scheme, host.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, host.Host, StringComparison.OrdinalIgnoreCase))
            return false;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 2 || segments[0] != PathSegment || !IsLinkable(segments[1])) return false;
        deviceId = segments[1];
        return true;
    }

    private static bool IsLinkable(string? id) =>
        !string.IsNullOrEmpty(id) && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
