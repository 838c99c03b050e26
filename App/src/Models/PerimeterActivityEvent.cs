/*
 * Immutable record of one perimeter event, with every field, including Time, held as a string.
 */
namespace App.Models
{
    public record PerimeterActivityEvent(string Id, string Time, string Store, string Zone, string Device, string Direction, string EventType, string Result, string Actor);
}
