/*
 * Holds one visitor's display values as init-only properties; the avatar text is recomputed from
 * FullName on each read.
 */
namespace App.ViewModels;

/// <summary>A row of the visitor access list.</summary>
public class VisitorAccessListItemModel
{
    public string? FullName { get; init; }
    public string? Company { get; init; }
    public string? Department { get; init; }
    public string? Position { get; init; }
    public string? VisitorType { get; init; }
    public string? Timestamp { get; init; }
    public string? ProfilePhotoBase64 { get; init; }
    public bool IsCheckedIn { get; init; }
    public bool IsCheckedOut { get; init; }
    public bool IsPreRegistered { get; init; }

    /// <summary>Up to two initials from the full name, or "?".</summary>
    public string InitialAvatarText
    {
        get
        {
            // RemoveEmptyEntries drops the gaps from doubled spaces, so "ann  lee" gives two
            // parts.
            var parts = (FullName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var initials = string.Concat(parts.Take(2).Select(p => p[0]));
            // "ann marie lee" yields "AM"; a null, empty or all-space name yields "?".
            return initials.Length > 0 ? initials.ToUpperInvariant() : "?";
        }
    }
}
