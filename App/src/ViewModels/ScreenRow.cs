/*
 * Wraps a paired screen record for display. The constructor works out the online state, last-seen
 * text, flow name and secondary line once, so they do not change while the row exists. Name
 * editing compares the edit box with the last saved name; MarkNameSaved moves the saved name
 * forward and raises the dependent properties. Delete confirmation state is held in two observable
 * fields.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;

namespace App.ViewModels;

/// <summary>One paired screen, with its telemetry already flattened for display.</summary>
public partial class ScreenRow : ObservableObject
{
    /// <summary>
    /// A screen seen 119 s ago counts as online; one seen 121 s ago does not.
    /// </summary>
    private const int OnlineThresholdSeconds = 120;
    private string? _savedName;

    public ScreenRow(SignageScreen screen, IEnumerable<SignagePlaylist> flows)
    {
        Id = screen.Id;
        DeviceId = screen.DeviceId;
        // With no saved name the edit box starts empty.
        _savedName = screen.Name;
        _editName = screen.Name ?? "";

        var seen = ParseTimestamp(screen.LastSeenAt);
        // A missing or unparseable timestamp means offline.
        Online = seen.HasValue && DateTimeOffset.UtcNow - seen.Value <= TimeSpan.FromSeconds(OnlineThresholdSeconds);
        LastSeenText = FormatRelative(seen, screen.LastSeenAt);

        FlowName = ResolveFlow(screen.PlaylistId, flows);

        var build = screen.Telemetry?.PlayerVersion;
        // The top-level resolution is preferred over the one in telemetry.
        var resolution = screen.ReportedResolution ?? screen.Telemetry?.ReportedResolution;
        SecondaryLine = BuildSecondary(build, resolution);
    }

    public string Id { get; }
    public string? DeviceId { get; }

    /// <summary>The name shown in the table and the Screens page header.</summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(_savedName) ? _savedName! : (string.IsNullOrWhiteSpace(DeviceId) ? "Unnamed screen" : DeviceId!);

    [ObservableProperty]
    private string _editName;

    [ObservableProperty] private bool _isConfirmingDelete;
    [ObservableProperty] private string? _deleteConfirmText;

    /// <summary>True while the edit box holds something different from the saved name.</summary>
    public bool IsNameDirty =>
        !string.IsNullOrWhiteSpace(EditName) && !string.Equals(EditName.Trim(), _savedName?.Trim() ?? "", StringComparison.Ordinal);

    public bool Online { get; }
    public string LastSeenText { get; }
    public string FlowName { get; }
    public string SecondaryLine { get; }

    /// <summary>
    /// If the trimmed edit text equals the new name, the box is set to that name, dropping stray
    /// whitespace; other edits are kept. _savedName is a plain field, so both properties are raised
    /// by hand.
    /// </summary>
    public void MarkNameSaved(string newName)
    {
        _savedName = newName;
        if (string.Equals(EditName.Trim(), newName, StringComparison.Ordinal))
            EditName = newName;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(IsNameDirty));
    }

    /// <summary>
    /// A blank id, no matching flow, or a flow with a blank name all give "No flow".
    /// </summary>
    private static string ResolveFlow(string? playlistId, IEnumerable<SignagePlaylist> flows)
    {
        if (string.IsNullOrWhiteSpace(playlistId)) return "No flow";
        var flow = flows.FirstOrDefault(f => f.Id == playlistId);
        return string.IsNullOrWhiteSpace(flow?.Name) ? "No flow" : flow!.Name!;
    }

    /// <summary>
    /// Build "b7" with resolution "1920x1080" gives "Player b7 · 1920x1080".
    /// </summary>
    private static string BuildSecondary(string? build, string? resolution)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(build)) parts.Add($"Player {build}");
        if (!string.IsNullOrWhiteSpace(resolution)) parts.Add(resolution!);
        return parts.Count > 0 ? string.Join(" · ", parts) : "No telemetry yet";
    }

    /// <summary>
    /// Text without an offset is read as UTC and the result is normalised to UTC; null or
    /// unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;

    /// <summary>
    /// Unparsed raw text is shown as it is, and future times count as 0 s; 100 s gives "1 min ago",
    /// 95 min "1 h ago", 40 h "1 d ago".
    /// </summary>
    private static string FormatRelative(DateTimeOffset? seen, string? raw)
    {
        if (seen is null) return string.IsNullOrWhiteSpace(raw) ? "never seen" : raw!;
        var age = DateTimeOffset.UtcNow - seen.Value;
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalSeconds < 90) return $"{(int)age.TotalSeconds} s ago";
        if (age.TotalMinutes < 90) return $"{(int)age.TotalMinutes} min ago";
        if (age.TotalHours < 36) return $"{(int)age.TotalHours} h ago";
        return $"{(int)age.TotalDays} d ago";
    }

    /// <summary>
    /// Keeps IsNameDirty in step with each edit to the box.
    /// </summary>
    partial void OnEditNameChanged(string value) => OnPropertyChanged(nameof(IsNameDirty));
}
