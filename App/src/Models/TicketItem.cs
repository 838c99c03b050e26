/*
 * Immutable ticket record whose state, priority, tags and dates are stored as strings.
 */
namespace App.Models;

/// <summary>
/// Only Id is a nullable int; all other fields are strings.
/// </summary>
public record TicketItem(int? Id, string Title, string Description, string State, string OrganizationId, string StoreId, string ZoneId, string DeviceId, 
    string CustomerName, string CustomerMail, string CustomerCompany, string Product, string SerialNumber, string AssignedTo, string Tags, 
    string Mood, string Priority, string CreatedDate, string ChangedDate, string ResolvedDate, string ClosedDate);
