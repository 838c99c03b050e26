/*
 * Holds the customer, card, contract and container-unit counts returned by the API, mapped from
 * camelCase JSON keys through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// DTO for customer statistics from API
/// </summary>
public class CustomerStatisticsDto
{
    /// <summary>
    /// Each JsonPropertyName fixes the wire name, so renaming a C# property leaves the JSON
    /// contract unchanged; a key absent from the payload leaves its int at zero.
    /// </summary>
    [JsonPropertyName("totalCustomers")]
    public int TotalCustomers { get; set; }

    [JsonPropertyName("activeCustomers")]
    public int ActiveCustomers { get; set; }

    [JsonPropertyName("pendingKycCustomers")]
    public int PendingKycCustomers { get; set; }

    [JsonPropertyName("blockedCustomers")]
    public int BlockedCustomers { get; set; }

    [JsonPropertyName("totalCards")]
    public int TotalCards { get; set; }

    [JsonPropertyName("activeCards")]
    public int ActiveCards { get; set; }

    /// <summary>
    /// One combined count covers both blocked and lost cards.
    /// </summary>
    [JsonPropertyName("blockedOrLostCards")]
    public int BlockedOrLostCards { get; set; }

    [JsonPropertyName("totalContracts")]
    public int TotalContracts { get; set; }

    [JsonPropertyName("activeContracts")]
    public int ActiveContracts { get; set; }

    [JsonPropertyName("expiringContracts")]
    public int ExpiringContracts { get; set; }

    [JsonPropertyName("totalContainerUnits")]
    public int TotalContainerUnits { get; set; }

    [JsonPropertyName("occupiedUnits")]
    public int OccupiedUnits { get; set; }

    /// <summary>
    /// Stored as a double exactly as received; nothing here derives it from OccupiedUnits and
    /// TotalContainerUnits.
    /// </summary>
    [JsonPropertyName("unitOccupancyPercent")]
    public double UnitOccupancyPercent { get; set; }
}
