using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>A type a reference field may point at: its id and the heading shown in the picker.</summary>
public sealed record TypeChoice(string TypeId, string Heading)
{
    public override string ToString() => Heading;
}

/// <summary>
/// One field of a <see cref="DataType"/>, editable in the vocabulary page's table. Format and
/// reference-type choices are handed in by the page.
/// </summary>
public partial class TypeFieldRowViewModel : ObservableObject
{
    private readonly DataField _source;

    public TypeFieldRowViewModel(DataField field, IEnumerable<string> formats,
        IEnumerable<TypeChoice>? types = null)
    {
        _source = field;
        Formats = new ObservableCollection<string>(formats);
        foreach (var type in types ?? Enumerable.Empty<TypeChoice>()) RefTypes.Add(type);
        // A stored ref-type missing from the handed-in types selects nothing, so ToField writes
        // RefType as null.
        _selectedRefType = RefTypes.FirstOrDefault(t => t.TypeId == field.RefType);
        _name = field.Name;
        _label = field.Label ?? "";
        // A field with no format opens as "text".
        _format = string.IsNullOrEmpty(field.Format) ? "text" : field.Format;
        _required = field.Required;
        _isPrivate = field.Private;
        _choices = field.Enum is { Count: > 0 } ? string.Join(", ", field.Enum) : "";
        // Snapshot for ToField's comparison, which is exact. Retyping the same set with different
        // spacing or order counts as a change, and the typed list is written.
        _loadedChoices = _choices;
    }

    /// <summary>
    /// The vocabulary's field-key convention (camel case, 1–40 characters) — stored keys are
    /// case-sensitive and data values are written under them, so the editor rejects what the
    /// convention forbids.
    /// </summary>
    private static readonly Regex KeyShape = new(@"^[a-z][A-Za-z0-9_]{0,39}$");

    /// <summary>
    /// Null gives false. The pattern requires a lower-case first letter and 1 to 40 characters:
    /// "a1" passes, "1a" and "A1" do not.
    /// </summary>
    public static bool IsValidKey(string key) => key != null && KeyShape.IsMatch(key);

    public ObservableCollection<string> Formats { get; }
    public ObservableCollection<TypeChoice> RefTypes { get; } = [];

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string _format = "text";
    [ObservableProperty] private bool _required;
    [ObservableProperty] private bool _isPrivate;
    private readonly string? _loadedChoices;

    /// <summary>
    /// Comma-separated pick-list values (enum formats only). Kept as the editor's own round-trip
    /// string rather than two-way-bound to <see cref="DataField.Enum"/>, which a trailing comma
    /// mid-edit would disturb. While it is unchanged, <see cref="ToField"/> writes the stored set back.
    /// </summary>
    [ObservableProperty] private string _choices = "";

    [ObservableProperty] private TypeChoice? _selectedRefType;

    /// <summary>
    /// True once the Key was edited other than by the Label-derived default, so the derived key stops
    /// writing over it.
    /// </summary>
    private bool _keyTouched;

    /// <summary>Set while code derives the key from the label — not the user touching it.</summary>
    private bool _settingKey;

    partial void OnNameChanged(string value)
    {
        if (!_settingKey) _keyTouched = true;
    }

    /// <summary>
    /// Smart default for the Key: while this is a new field nobody has edited, it follows the Label
    /// as the definer types it (<see cref="FieldKey"/>).
    /// </summary>
    partial void OnLabelChanged(string value)
    {
        // Existing fields never have their key rewritten, because stored data is already written
        // under it. A new field stops following the Label once its key is typed by hand.
        if (!IsNew || _keyTouched) return;
        try
        {
            // Raised before assigning Name so OnNameChanged does not count the derived key as a
            // user edit. Name fires OnNameChanged only when the value actually differs.
            _settingKey = true;
            Name = FieldKey(value);
        }
        finally
        {
            _settingKey = false;
        }
    }

    partial void OnFormatChanged(string value)
    {
        OnPropertyChanged(nameof(IsEnum));
        // Both flags are computed from Format, so a Format change must refresh them or the enum
        // and reference editors stay stale.
        OnPropertyChanged(nameof(IsReferenceField));
    }

    partial void OnIsPrivateChanged(bool value) => OnPropertyChanged(nameof(PrivateHint));

    /// <summary>The tooltip for the Private mark: what "private" means for this field.</summary>
    public string PrivateHint => IsPrivate ? "Hidden from public screens" : "";

    public bool IsEnum => Format == "enum";
    public bool IsReferenceField => Format == "reference";

    /// <summary>
    /// Blank template row (Fields' "+ new"): the name field opens editable so the definer can type
    /// the key. Rows bound to an existing field keep this false and show the computed key read-only.
    /// </summary>
    public bool IsNew => string.IsNullOrEmpty(_source.Name);

    public bool IsExisting => !IsNew;

    /// <summary>
    /// The field's Key derived from a label. Words in the label's own order, first word kept as the
    /// slug gives it, the rest with an upper-cased initial, after the same ASCII step the type slug
    /// uses — so label and key read in the same order ("Etablert dato" → "etablertDato").
    /// </summary>
    public static string FieldKey(string label)
    {
        // Camel-case after the slug's ASCII-cleaning.
        var key = string.Concat(DataVocabulary.Slugify(label).Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select((w, i) => i == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));

        // The convention wants a lower-case letter start, so drop leading characters that aren't;
        // and keep it inside the 1–40 bound.
        while (key.Length > 0 && !char.IsAsciiLetterLower(key[0]))
            key = key[1..];
        // When no character of the camel-cased slug is a lower-case ASCII letter, the key ends up
        // empty, and IsValidKey rejects it. A key of "2ndPlace" becomes "ndPlace".
        return key.Length <= 40 ? key : key[..40];
    }

    /// <summary>The current editor state as the field it represents (for save).</summary>
    public DataField ToField()
    {
        // "enum" choices: the stored set back when the box is unchanged, else the typed box.
        List<string>? enumChoices = !IsEnum ? null
            : _source.Format == "enum" && Choices == _loadedChoices ? _source.Enum
            : string.IsNullOrWhiteSpace(Choices)
                ? null
                : Choices.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .ToList();

        // The existing default survives only while it still holds — setting the Format away from
        // enum dropped the editor's choices, and a dangling default would poison the saved file.
        var keptDefault = _source.Default != null
            && string.Equals(Format, _source.Format, StringComparison.Ordinal)
            && (!IsEnum || enumChoices?.Contains(_source.Default) == true);

        // The with-expression carries every other property of the source unchanged. Name is only
        // trimmed here; IsValidKey is not applied.
        return _source with
        {
            Name = Name.Trim(),
            Label = string.IsNullOrWhiteSpace(Label) ? null : Label.Trim(),
            Format = Format,
            Required = Required,
            Private = IsPrivate,
            Enum = enumChoices,
            RefType = IsReferenceField ? RefType : null,
            Default = keptDefault ? _source.Default : null,
            // DependsOn/OptionsBy of a surviving enum field round-trip untouched; leaving an enum
            // drops both, like Default.
            DependsOn = IsEnum ? _source.DependsOn : null,
            OptionsBy = IsEnum ? _source.OptionsBy : null,
        };
    }

    /// <summary>The ref-type id, or null when no ref-type is selected.</summary>
    public string? RefType => SelectedRefType?.TypeId;

    /// <summary>Whether this row has anything worth keeping (drives "+ new type"'s new row).</summary>
    public bool HasContent =>
        !string.IsNullOrWhiteSpace(Label) || !string.IsNullOrWhiteSpace(Name) ||
        !string.IsNullOrWhiteSpace(Choices) || Format != "text" || SelectedRefType != null;
}
