/*
 * Immutable positional records holding a list of safes with cash level and currency.
 */
namespace App.Models;

public record SafesData(List<Safe> Safes);
public record Safe(string Id, string Name, string Status, string LastActivity, double CashLevel, string Currency);
