/*
 * Immutable ticket comment record with a numeric id and string dates.
 */
namespace App.Models;

public record TicketComment(long Id, string Text, string CreatedBy, string CreatedDate, string ModifiedDate);
