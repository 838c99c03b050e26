/*
 * Immutable records for parsed description content: styled text runs grouped into blocks that
 * carry a kind and optional list position.
 */
using System.Collections.Generic;

namespace App.Helpers
{
    internal sealed record HtmlDescriptionRun(string Text, bool IsBold, bool IsItalic);

    internal sealed record HtmlDescriptionBlock(
        HtmlDescriptionBlockKind Kind,
        IReadOnlyList<HtmlDescriptionRun> Runs,
        bool IsOrderedListItem = false,
        int ListDepth = 0,
        int? ListNumber = null);
}
