/*
 * Data shapes for the Access Control API: access points, access log entries, one-time codes, lock
 * users and the generate-code reply, each bound to camelCase JSON through JsonPropertyName. Dates
 * and times stay as text, and most fields are nullable so a partial record still deserializes. The
 * only behaviour is in the JsonIgnore properties: display fallbacks for store and zone names, and
 * a one-time code validity check that reads status, usage counters and ValidUntil together.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>A lock or door from AccessControlDB/AccessPoints.</summary>
public class AccessPointRecord
{
    /// <summary>
    /// Defaults to the empty string, so a record whose JSON lacks an id deserializes with "" rather
    /// than null.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("organizationId")]
    public string? OrganizationId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    /// <summary>
    /// DisplayStore shows this id when StoreName is null, empty or whitespace only.
    /// </summary>
    [JsonPropertyName("storeId")]
    public string? StoreId { get; set; }

    [JsonPropertyName("storeName")]
    public string? StoreName { get; set; }

    [JsonPropertyName("zoneId")]
    public string? ZoneId { get; set; }

    [JsonPropertyName("zoneName")]
    public string? ZoneName { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Left false when the JSON has no isLowBattery property.
    /// </summary>
    [JsonPropertyName("isLowBattery")]
    public bool IsLowBattery { get; set; }

    /// <summary>The store name, or its id when the name is missing.</summary>
    [JsonIgnore]
    public string DisplayStore => !string.IsNullOrWhiteSpace(StoreName) ? StoreName! : StoreId ?? "";

    /// <summary>
    /// Same fallback as DisplayStore: a ZoneName of "  " gives ZoneId, and with both missing the
    /// result is "", so the property itself is never null.
    /// </summary>
    [JsonIgnore]
    public string DisplayZone => !string.IsNullOrWhiteSpace(ZoneName) ? ZoneName! : ZoneId ?? "";
}

/// <summary>One access event from AccessControlDB/AccessLogs.</summary>
public class AccessLogRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("organizationId")]
    public string? OrganizationId { get; set; }

    /// <summary>
    /// Only an id and a name copied onto the log entry; nothing here links it to an
    /// AccessPointRecord object.
    /// </summary>
    [JsonPropertyName("accessPointId")]
    public string? AccessPointId { get; set; }

    [JsonPropertyName("accessPointName")]
    public string? AccessPointName { get; set; }

    [JsonPropertyName("storeId")]
    public string? StoreId { get; set; }

    [JsonPropertyName("storeName")]
    public string? StoreName { get; set; }

    [JsonPropertyName("zoneId")]
    public string? ZoneId { get; set; }

    [JsonPropertyName("zoneName")]
    public string? ZoneName { get; set; }

    /// <summary>
    /// Plain text, not an id.
    /// </summary>
    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    [JsonPropertyName("accessType")]
    public string? AccessType { get; set; }

    [JsonPropertyName("method")]
    public string? Method { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>ISO 8601 text; the log query orders by it.</summary>
    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>An issued one-time code from AccessControlDB/OneTimeCodes.</summary>
public class OneTimeCodeRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("organizationId")]
    public string? OrganizationId { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("accessPointId")]
    public string? AccessPointId { get; set; }

    [JsonPropertyName("accessPointName")]
    public string? AccessPointName { get; set; }

    [JsonPropertyName("storeId")]
    public string? StoreId { get; set; }

    [JsonPropertyName("storeName")]
    public string? StoreName { get; set; }

    [JsonPropertyName("zoneId")]
    public string? ZoneId { get; set; }

    [JsonPropertyName("zoneName")]
    public string? ZoneName { get; set; }

    /// <summary>
    /// IssuedTo, IssuedToEmail and IssuedToPhone are separate optional strings; any of them may be
    /// absent.
    /// </summary>
    [JsonPropertyName("issuedTo")]
    public string? IssuedTo { get; set; }

    [JsonPropertyName("issuedToEmail")]
    public string? IssuedToEmail { get; set; }

    [JsonPropertyName("issuedToPhone")]
    public string? IssuedToPhone { get; set; }

    [JsonPropertyName("issuedBy")]
    public string? IssuedBy { get; set; }

    [JsonPropertyName("issuedAt")]
    public string? IssuedAt { get; set; }

    /// <summary>
    /// IsStillValid does not read ValidFrom; only Status, the usage counters and ValidUntil decide
    /// it.
    /// </summary>
    [JsonPropertyName("validFrom")]
    public string? ValidFrom { get; set; }

    /// <summary>
    /// IsStillValid parses this with the invariant culture and reads a value without an offset as
    /// UTC; text that does not parse leaves the code unexpired, and a time equal to now already
    /// counts as expired.
    /// </summary>
    [JsonPropertyName("validUntil")]
    public string? ValidUntil { get; set; }

    /// <summary>0 means no limit.</summary>
    [JsonPropertyName("usageLimit")]
    public int UsageLimit { get; set; }

    /// <summary>
    /// With UsageLimit 3, counts 0, 1 and 2 leave uses and IsStillValid can be true; at 3 it is
    /// false. A negative limit is treated like 0, as no limit, because the check is UsageLimit
    /// &lt;= 0.
    /// </summary>
    [JsonPropertyName("usageCount")]
    public int UsageCount { get; set; }

    /// <summary>active, revoked, used or expired.</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Free text, not read by any check here.
    /// </summary>
    [JsonPropertyName("purpose")]
    public string? Purpose { get; set; }

    /// <summary>
    /// Active, not past ValidUntil and with uses left. A ValidUntil that does not parse does not
    /// expire the code.
    /// </summary>
    [JsonIgnore]
    public bool IsStillValid =>
        string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase)
        && (UsageLimit <= 0 || UsageCount < UsageLimit)
        && !(DateTimeOffset.TryParse(ValidUntil, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var until)
             && until <= DateTimeOffset.UtcNow);
}

/// <summary>A lock user (PIN holder) from AccessControlDB/LockUsers.</summary>
public class LockUserRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("organizationId")]
    public string? OrganizationId { get; set; }

    [JsonPropertyName("userId")]
    public string? UserId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("mobile")]
    public string? Mobile { get; set; }

    [JsonPropertyName("pin")]
    public string? Pin { get; set; }

    /// <summary>
    /// A lock user whose JSON lacks isActive reads as active, because the initializer stays when
    /// the property is absent.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; } = true;
}

/// <summary>The Access Control API's answer to generate-code.</summary>
public record GenerateOtcResponse
{
    /// <summary>
    /// Defaults to "", so a reply without a code gives an empty string rather than null.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; init; } = "";

    [JsonPropertyName("organizationId")]
    public string? OrganizationId { get; init; }

    [JsonPropertyName("validFrom")]
    public string? ValidFrom { get; init; }

    /// <summary>
    /// Kept as text; unlike OneTimeCodeRecord, this record has no validity check.
    /// </summary>
    [JsonPropertyName("validUntil")]
    public string? ValidUntil { get; init; }
}
