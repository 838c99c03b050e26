/*
 * Immutable record of one person's identity, grouping, host and photo fields.
 */
namespace App.Models
{
    public record Person(
        string Id,
        string DisplayName,
        string Category,
        string Department,
        string HostName,
        string PhotoUrl
    );
}
