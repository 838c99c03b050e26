/*
 * Immutable supplier record; every field, including check-in time, is a plain string.
 */
namespace App.Models;

public record Supplier(string Id, string Name, string Contact, string Status, string CheckInTime, string Purpose);
