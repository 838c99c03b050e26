using System.Globalization;
using System.Text;
using System.Text.Json;

namespace App.Models;

/// <summary>
/// Wording and identifiers for the Data Manager: kind nouns, choice labels and field hints
/// from the vocabulary, and the short ids (slugs) types and entries are linked by.
/// </summary>
public static class DataVocabulary
{
    /// <summary>The kind id as a noun: "appointment" gives "Appointment", "access_type" "Access type".</summary>
    public static string KindLabel(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return "";
        var words = kind.Trim().Replace('_', ' ').Replace('-', ' ');
        return char.ToUpper(words[0], CultureInfo.InvariantCulture) + words[1..];
    }

    /// <summary>
    /// The label the field's vocabulary gives a choice (its "enumLabels" map), or the value itself.
    /// </summary>
    public static string ChoiceLabel(DataField field, string value)
    {
        if (field.Extra is { } extra
            && extra.TryGetValue("enumLabels", out var labels)
            && labels.ValueKind == JsonValueKind.Object
            && labels.TryGetProperty(value, out var label)
            && label.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(label.GetString()))
            return label.GetString()!;
        return value;
    }

    /// <summary>The field's own "hint" text from the vocabulary; "" when it has none.</summary>
    public static string FieldHint(DataField field) =>
        field.Extra is { } extra
        && extra.TryGetValue("hint", out var hint)
        && hint.ValueKind == JsonValueKind.String
            ? hint.GetString()!.Trim()
            : "";

    /// <summary>
    /// Lower-case ASCII letters, digits and single hyphens: "Etablert dato" gives "etablert-dato",
    /// "Blåbær" gives "blabaer". Slugifying a slug leaves it as it is.
    /// </summary>
    public static string Slugify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var folded = text.Trim().ToLowerInvariant()
            .Replace("æ", "ae").Replace("ø", "o").Replace("å", "a").Replace("ß", "ss")
            .Normalize(NormalizationForm.FormD);
        var slug = new StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
                slug.Append(c);
            else if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            else if (slug.Length > 0 && slug[^1] != '-')
                slug.Append('-');
        }
        return slug.ToString().TrimEnd('-');
    }

    /// <summary>The slug, or the first of slug-2, slug-3 … that is not taken (compared ordinally).</summary>
    public static string UniqueSlug(string slug, IEnumerable<string?> taken)
    {
        if (string.IsNullOrEmpty(slug)) return slug;
        var used = new HashSet<string>(taken.OfType<string>(), StringComparer.Ordinal);
        if (!used.Contains(slug)) return slug;
        for (var n = 2; ; n++)
        {
            var candidate = $"{slug}-{n}";
            if (!used.Contains(candidate)) return candidate;
        }
    }
}
