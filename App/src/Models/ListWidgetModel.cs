/*
 * Models a list widget whose entries carry string-coded icon and tag colours, each turned into
 * boolean flags. Items has no setter, so entries are added or cleared in place on the same
 * collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Models;

public class ListWidgetModel
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public ObservableCollection<ListWidgetEntry> Items { get; } = new();
}

public record ListWidgetEntry(
    Material.Icons.MaterialIconKind IconKind,
    string IconColorType,   // "normal", "warning", "error"
    string Title,
    string Timestamp,
    string? Tag = null,
    string? TagColorType = null  // "primary", "success", "warning", "error", "outline"
)
{
    /// <summary>
    /// An empty Tag counts as having no tag.
    /// </summary>
    public bool HasTag => !string.IsNullOrEmpty(Tag);
    public bool IsIconWarning => IconColorType == "warning";
    public bool IsIconError => IconColorType == "error";
    /// <summary>
    /// Any IconColorType besides "warning" or "error", including an unrecognised value, counts as
    /// normal.
    /// </summary>
    public bool IsIconNormal => !IsIconWarning && !IsIconError;

    public bool IsTagWarning => TagColorType == "warning";
    public bool IsTagError => TagColorType == "error";
    public bool IsTagSuccess => TagColorType == "success";
    public bool IsTagOutline => TagColorType == "outline";
    /// <summary>
    /// A null or unrecognised TagColorType leaves every tag flag false.
    /// </summary>
    public bool IsTagPrimary => TagColorType == "primary" && !IsTagOutline;
}
