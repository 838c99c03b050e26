using App.Models;

namespace App.ViewModels;

public enum DesignerOpenItemKind { New, PageSlide, MediaSlide, LibraryPage }

/// <summary>
/// One row in the open picker (blank page, library screen, or on-screen image).
/// </summary>
public sealed class DesignerOpenItem
{
    public required DesignerOpenItemKind Kind { get; init; }
    public required string Label { get; init; }
    public string? PageId { get; init; }
    public string? SlideId { get; init; }
    /// <summary>Library media URL for <see cref="DesignerOpenItemKind.MediaSlide"/>.</summary>
    public string? MediaUrl { get; init; }
    public int DurationS { get; init; }
    public int Position { get; init; }

    /// <summary>
    /// Every kind other than New, PageSlide and MediaSlide falls through to "library", so a kind
    /// without its own arm still gets a label.
    /// </summary>
    public string KindLabel => Kind switch
    {
        DesignerOpenItemKind.New => "blank",
        DesignerOpenItemKind.PageSlide => "on this screen",
        DesignerOpenItemKind.MediaSlide => "on this screen · image",
        _ => "library",
    };
}

/// <summary>
/// PageUpdated defaults to false, so a caller that omits it reports no page update.
/// </summary>
public sealed record SignageDesignerSaveResult(
    SignagePage Page,
    SignagePlaylist Playlist,
    string PlaylistId,
    bool FlowCreated,
    int? ScreenConfigVersion,
    bool PageUpdated = false);
