namespace App.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// As a record, equality compares DeviceLinks by list reference, so two records with equal but
/// separate link lists are not equal.
/// </summary>
public record DeviceRecord(
    string Id,
    string DeviceName,
    string DeviceType,
    string Vendor,
    string Status,
    string StoreId,
    string ZoneId,
    string OrganizationId,
    string FirmwareVersion,
    string IpAddress,
    bool? IsOnline,
    List<DeviceLinkRecord>? DeviceLinks = null,
    string? DeviceStatus = null)
{
    public string? SerialNumber { get; init; }
    public string? Product { get; init; }
    public string? Category { get; init; }
    public string? ProductLine { get; init; }
    public string? Model { get; init; }
    public string? DeviceId { get; init; }
    public string? IoTDeviceId { get; init; }
    public bool Connected { get; init; }
    public string? IoTPrimaryConnectionString { get; init; }
    public string? Certificate { get; init; }
    public string? InstalledAt { get; init; }
    public string? DeviceIlustrationUrl { get; init; }
    public string? EntryUUID { get; init; }
    public string? ExitUUID { get; init; }
    public string? EncodedDeviceData { get; init; }
    public JsonElement? NetworkInfo { get; init; }
    public JsonElement? ServiceContractInfo { get; init; }
    public JsonElement? DeviceScripts { get; init; }
    public JsonElement? DeviceScriptTriggers { get; init; }
    public JsonElement? DeviceSchema { get; init; }
    public JsonElement? DeviceUiSchema { get; init; }
    public JsonElement? DesiredProperties { get; init; }
    public JsonElement? ReportedProperties { get; init; }
    public JsonElement? TwinData { get; init; }

    /// <summary>
    /// Hardware / asset type from Cosmos <c>deviceType</c> (e.g. printer_cutter) or legacy <c>product</c>.
    /// </summary>
    public string DisplayDeviceType => DeviceType ?? Product ?? "—";

    /// <summary>
    /// Connectivity label from <c>connected</c>: the reported status, or Not Connected when false.
    /// </summary>
    public string ConnectivityStatus
    {
        get
        {
            // This reads only Connected, so unlike IsNotConnected it shows Not Connected for
            // kiosks and for devices with a known status.
            if (!Connected)
                return Localization.Localizer.Instance["Device_NotConnected"];
            // A null Status gives Unknown, but an empty string is returned as is.
            return Status ?? "Unknown";
        }
    }

    /// <summary>True when <c>connected = false</c>, the device is no kiosk and it has no known status.</summary>
    public bool IsNotConnected =>
        IsNotConnectedStatus(Connected, IsKioskDevice, DeviceStatus);

    /// <summary>
    /// Connected=false, non-kiosk, and no normalizable operational status.
    /// </summary>
    public static bool IsNotConnectedStatus(bool connected, bool isKiosk, string? deviceStatus)
        => !connected && !isKiosk
           && Services.DeviceStatusVocabulary.Normalize(deviceStatus) == "Unknown";

    /// <summary>
    /// Canonical operational status from <c>deviceStatus</c>:
    /// Online, Offline, Error, Maintenance, or Unknown.
    /// </summary>
    public string OperationalStatus => NormalizeOperationalStatus(DeviceStatus);

    /// <summary>True when the device type, category or product marks the device as a kiosk.</summary>
    public bool IsKioskDevice => Services.KioskDeviceStatus.IsKioskDevice(DeviceType, Category, Product);

    /// <summary>
    /// Primary UI label: Not Connected when <see cref="IsNotConnected"/>; otherwise operational status.
    /// </summary>
    public string DisplayStatus
    {
        get
        {
            // IsNotConnected already excludes kiosks, so kiosks always reach the kiosk branch
            // below.
            if (IsNotConnected)
                return Localization.Localizer.Instance["Device_NotConnected"];
            if (IsKioskDevice)
                return Services.KioskDeviceStatus.EffectiveStatus(DeviceStatus);

            // With no DeviceStatus, the IsOnline flag decides, and a null IsOnline counts as
            // Offline.
            var raw = DeviceStatus ?? (IsOnline == true ? "Online" : "Offline");
            return NormalizeOperationalStatus(raw);
        }
    }

    /// <summary>
    /// Only the first character is taken, so a name starting with a space gives a blank initial.
    /// </summary>
    public string Initials => !string.IsNullOrEmpty(DeviceName) ? DeviceName[..1].ToUpper() : "?";

    public bool IsDeviceOnline => !IsNotConnected && DisplayStatus.Equals("Online", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unknown is grouped with Offline. The IsNotConnected guard keeps not-connected devices out
    /// whatever the localized label says.
    /// </summary>
    public bool IsDeviceOffline => !IsNotConnected && (DisplayStatus.Equals("Offline", StringComparison.OrdinalIgnoreCase) ||
                                                       DisplayStatus.Equals("Unknown", StringComparison.OrdinalIgnoreCase));
    public bool IsDeviceError => DisplayStatus.Equals("Error", StringComparison.OrdinalIgnoreCase);
    public bool IsDeviceMaintenance => DisplayStatus.Equals("Maintenance", StringComparison.OrdinalIgnoreCase);

    /// <summary>Canonical operational vocabulary: Online | Offline | Error | Maintenance | Unknown.</summary>
    private static string NormalizeOperationalStatus(string? raw)
        => Services.DeviceStatusVocabulary.Normalize(raw);

    /// <summary>
    /// Link types match case-insensitively, so "Parent" and "PARENT" both count.
    /// </summary>
    public bool HasParent => DeviceLinks?.Any(l => string.Equals(l.LinkType, "parent", StringComparison.OrdinalIgnoreCase)) == true;
    /// <summary>
    /// This is the first parent link only, and unlike ParentDeviceIds it can return a blank or null
    /// id.
    /// </summary>
    public string? ParentDeviceId => DeviceLinks?.FirstOrDefault(l => string.Equals(l.LinkType, "parent", StringComparison.OrdinalIgnoreCase))?.LinkedDeviceId;

    /// <summary>Distinct parent <c>linkedDeviceId</c> values (multi-parent supported).</summary>
    public List<string> ParentDeviceIds =>
        DeviceLinks?
            .Where(l => string.Equals(l.LinkType, "parent", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(l.LinkedDeviceId))
            .Select(l => l.LinkedDeviceId!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
        ?? [];

    /// <summary>Child device ids where link type is <c>child</c> (this device is the parent).</summary>
    public List<string> ChildDeviceIds =>
        DeviceLinks?
            .Where(l => string.Equals(l.LinkType, "child", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(l.LinkedDeviceId))
            .Select(l => l.LinkedDeviceId!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
        ?? [];

    /// <summary>
    /// Related links are returned whole, with no blank-id or duplicate filtering.
    /// </summary>
    public List<DeviceLinkRecord> RelatedLinks =>
        DeviceLinks?.Where(l => string.Equals(l.LinkType, "related", StringComparison.OrdinalIgnoreCase)).ToList()
        ?? [];

    /// <summary>
    /// Links of any type count here, including types other than parent, child and related.
    /// </summary>
    public bool HasLinks => DeviceLinks is { Count: > 0 };
    public int LinkCount => DeviceLinks?.Count ?? 0;
}
