using App.Models;

namespace App.ViewModels;

/// <summary>
/// One object for the Data page's object list, paired with its
/// type. The row shows the object's title, subtitle, and emoji.
/// </summary>
/// <param name="Object">The object.</param>
/// <param name="Type">The object's type.</param>
public sealed record DataObjectRow(DataObject Object, DataType Type)
{
    /// <summary>The object's title — its <c>title</c>, falling back to its
    /// slug, then its id.</summary>
    public string Title => Object.Title ?? Object.Slug ?? Object.Id;

    /// <summary>Emoji glyph for the row — the object's own emoji when set,
    /// else its type's, else the first letter of its title.</summary>
    public string Glyph => DataGlyph.For(Object.Emoji ?? Type?.Emoji, Title);

    /// <summary>The type display name plus the object's subtitle, when it
    /// has one.</summary>
    public string Detail =>
        string.IsNullOrWhiteSpace(Object.Subtitle)
            ? (Type?.DisplayName ?? Object.TypeId)
            : $"{Type?.DisplayName ?? Object.TypeId} · {Object.Subtitle}";
}
