/*
 * Mutable per-safe records, each tagged with organization and safe ids, with defaults set on every
 * property so a new instance never holds null strings. Two computed properties derive display
 * text: initials from a user's full name, and a local-time string from an activity timestamp.
 */
namespace App.Models;

public sealed class EverydaySafeUser
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string SafeId { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Role { get; set; } = "RESIDENT";

    public string Initials
    {
        get
        {
            // Null, empty or whitespace-only names give "?"; otherwise the name is split on spaces
            // with empty entries dropped, so at least one part remains.
            if (string.IsNullOrWhiteSpace(FullName)) return "?";
            var parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // One part takes its first letter ("plato" → "P"); several take the first letters of
            // the first and last parts ("Ada Byron King" → "AK"), then upper-case them.
            return (parts.Length == 1
                ? parts[0][..1]
                : parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
        }
    }
}

public sealed class SafeActivity
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string SafeId { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>
    /// A parsable timestamp is shifted to local time and shown in the current culture's short
    /// date-and-time pattern; an unparsable or empty one is returned unchanged.
    /// </summary>
    public string TimeText =>
        DateTimeOffset.TryParse(Timestamp, out var dt) ? dt.LocalDateTime.ToString("g") : Timestamp;
}

public sealed class SafeFingerprint
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string SafeId { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class SafeFirmware
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string SafeId { get; set; } = "";
    public string CurrentVersion { get; set; } = "1.0.0";
    public string AvailableVersion { get; set; } = "1.0.0";
    public bool UpdateAvailable { get; set; } = false;
}

public sealed class SafeVibration
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string SafeId { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A new record starts enabled at a sensitivity of 50.
    /// </summary>
    public int Sensitivity { get; set; } = 50;
}

public sealed class SafeWifi
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string SafeId { get; set; } = "";
    public string ConnectedSsid { get; set; } = "";
}

public sealed class SafeSettingsRecord
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string SafeId { get; set; } = "";
    public string Pin { get; set; } = "";
    public string Currency { get; set; } = "NOK";
    public bool IsTwoFactorEnabled { get; set; }
    public double CashLevel { get; set; }
}
