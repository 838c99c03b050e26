/*
 * Holds one alarm as an immutable positional record, every field, timestamps and priority
 * included, kept as a string.
 */
using System.Text.Json.Serialization;

namespace App.Models
{
    /// <summary>
    /// Optional trailing parameters default to null.
    /// </summary>
    public record Alarm(
        string Id,
        string Name,
        string Message,
        string Priority,    
        string Status,
        string Timestamp,
        string ErrorCode,
        string? OrganizationId = null,
        string? ResolvedBy = null,
        string? ResolvedByName = null,

        string? ResolvedAt = null,
        string? CreatedAt = null,
        string? StoreId = null,
        string? ZoneId = null,
        string? DeviceId = null
    );
}
