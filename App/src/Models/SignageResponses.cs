/*
 * Records that carry signage API replies. Apart from the screen-mutation reply, each wraps its
 * payload under one JSON property: screens, playlists, templates, pages, playlist or page. Absent
 * properties read as null, not as empty lists.
 */
using System.Text.Json.Serialization;

namespace App.Models;

public record SignageScreenListResponse
{
    [JsonPropertyName("screens")]
    public List<SignageScreen>? Screens { get; init; }
}

/// <summary>The answer to a screen PATCH: the screen's new config version.</summary>
public record SignageScreenMutationResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    /// <summary>
    /// A missing config_version reads as 0, so a zero cannot be told apart from an absent value.
    /// </summary>
    [JsonPropertyName("config_version")]
    public int ConfigVersion { get; init; }
}

public record SignagePlaylistListResponse
{
    [JsonPropertyName("playlists")]
    public List<SignagePlaylist>? Playlists { get; init; }
}

public record SignagePlaylistResponse
{
    [JsonPropertyName("playlist")]
    public SignagePlaylist? Playlist { get; init; }
}

public record SignagePageTemplateListResponse
{
    [JsonPropertyName("templates")]
    public List<SignagePageTemplate>? Templates { get; init; }
}

public record SignagePageListResponse
{
    [JsonPropertyName("pages")]
    public List<SignagePage>? Pages { get; init; }
}

public record SignagePageResponse
{
    [JsonPropertyName("page")]
    public SignagePage? Page { get; init; }
}
