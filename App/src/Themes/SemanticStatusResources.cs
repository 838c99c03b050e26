/*
 * Turns a free-text status or severity string into a pair of resource keys, one for the background
 * brush and one for the foreground. Matching is case-insensitive, ignores surrounding whitespace,
 * and falls back to the neutral pair.
 */
namespace App.Themes
{
    public readonly record struct SemanticStatusResourcePair(
        string BackgroundKey,
        string ForegroundKey);

    public static class SemanticStatusPalette
    {
        public static SemanticStatusResourcePair Resolve(string? value)
        {
            // Null becomes empty, then it is trimmed and lowercased; " MEDIUM " becomes "medium"
            // and gets the warning pair, while null, empty or unknown text gets the neutral pair.
            // Only key names are returned, and nothing here checks that those resources exist.
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "high" or "critical" or "error" or "offline" or "danger" => new SemanticStatusResourcePair(
                    "StatusErrorSoftBackgroundBrush",
                    "StatusErrorSoftForegroundBrush"),
                "warning" or "medium" => new SemanticStatusResourcePair(
                    "StatusWarningSoftBackgroundBrush",
                    "StatusWarningSoftForegroundBrush"),
                "resolved" or "online" or "active" or "closed" => new SemanticStatusResourcePair(
                    "StatusSuccessSoftBackgroundBrush",
                    "StatusSuccessSoftForegroundBrush"),
                "info" or "maintenance" or "information" => new SemanticStatusResourcePair(
                    "StatusMaintenanceBackgroundBrush",
                    "StatusMaintenanceForegroundBrush"),
                _ => new SemanticStatusResourcePair(
                    "StatusNeutralBackgroundBrush",
                    "StatusNeutralForegroundBrush")
            };
        }
    }
}
