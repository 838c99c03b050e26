/*
 * Immutable positional records holding a list of smart locks with their status and battery.
 */
namespace App.Models;
public record LocksData(List<SmartLock> Locks);
public record SmartLock(
    string Id,
    string Name,
    string Type,
    string Status,
    int Battery,
    string LastEvent
);
