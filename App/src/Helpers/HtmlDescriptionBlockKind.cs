namespace App.Helpers;

/// <summary>The kind of a block read from an HTML product description.</summary>
internal enum HtmlDescriptionBlockKind
{
    Paragraph,
    Heading,
    ListItem,
}
