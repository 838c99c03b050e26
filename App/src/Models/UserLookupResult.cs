/*
 * Immutable record carrying only the user id a lookup returns.
 */
namespace App.Models
{
    public record UserLookupResult
    (
        string UserId
    );
}
