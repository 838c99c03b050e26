/*
 * Immutable records listing exit gates, each with a status and today's customer and declined
 * counts.
 */
using System.Collections.Generic;

namespace App.Models
{
    public record ExitGatesData(List<ExitGate> Gates);
    public record ExitGate(string Id, string Name, string Group, string Status, int CustomersToday, int DeclinedToday);
}
