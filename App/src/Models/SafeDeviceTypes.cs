/*
 * Decides which devices count as cash safes, from a device type name and a category.
 */
namespace App.Models;

/// <summary>Cash safe device types.</summary>
public static class SafeDeviceTypes
{
    public static readonly string[] All =
    [
        "EverydaySafe",
        "VirtualSafe",
        "SafetyDepositLocker",
        "SafeStoreAutoBox",
    ];

    /// <summary>Generic shelving/bins — not cash safes, even if the type name contains "Box".</summary>
    private static readonly HashSet<string> StorageFixtureTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "GenericRack",
        "GenericShelf",
        "GenericContainer",
        "GenericBoxSmall",
        "GenericBoxMedium",
        "GenericBoxLarge",
        "GenericBoxExtraLarge",
        "GenericBoxCargo",
    };

    public static bool Matches(string? deviceType, string? category)
    {
        // Spaces are removed before the lookup, so "Generic Box Small" is excluded as well; an
        // excluded type returns false even when its category mentions "safe".
        if (!string.IsNullOrWhiteSpace(deviceType) &&
            StorageFixtureTypes.Contains(deviceType.Replace(" ", "").Trim()))
            return false;

        // A device matches if its type equals a listed safe type ignoring case but not spaces, or
        // its category contains "safe" (null type with category "Cash Safe" → true).
        return (!string.IsNullOrWhiteSpace(deviceType) &&
                Array.Exists(All, t => string.Equals(t, deviceType, StringComparison.OrdinalIgnoreCase)))
               || (!string.IsNullOrWhiteSpace(category) &&
                   category.Contains("safe", StringComparison.OrdinalIgnoreCase));
    }
}
