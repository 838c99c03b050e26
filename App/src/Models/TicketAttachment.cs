/*
 * Immutable record for a ticket attachment's file name, URL, length and creator.
 */
namespace App.Models

{

    public record TicketAttachment(string Id, string FileName, string Url, long Length, string CreatedBy, string CreatedDate);

}
