/*
 * Immutable positional records holding a list of deliveries and each delivery's details.
 */
namespace App.Models;

public record DeliveriesData(List<Delivery> Deliveries);
public record Delivery(string Id, string OrderNumber, string CustomerName, string SpotNumber, string Status, string Eta, int Items);
