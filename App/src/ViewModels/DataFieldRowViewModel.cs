using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;

namespace App.ViewModels;

/// <summary>
/// A pick-list entry. The selected value goes on the wire unchanged; the label is your vocabulary's
/// display name for it — what the dropdown shows — and falls back to the value itself.
/// </summary>
public sealed class ChoiceOption
{
    public ChoiceOption(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }

    public override string ToString() => Label;
}

/// <summary>One editable field of a <see cref="DataObject"/>, bound to a generated form row.</summary>
public partial class DataFieldRowViewModel : ObservableObject
{
    public DataFieldRowViewModel(DataField field, object? value)
    {
        Field = field;
        var text = value?.ToString() ?? "";

        // bool.TryParse ignores case, so "True" and "true" give true; null, empty or any other
        // text gives false.
        if (IsBoolean)
            _boolValue = bool.TryParse(text, out var b) && b;
        else
            _textValue = text;

        if (IsEnum)
        {
            foreach (var option in field.Enum ?? [])
                Options.Add(option);
            // Keep the current value selectable even if the vocabulary is missing it.
            _selectedOption = string.IsNullOrEmpty(text) ? field.Default : text;
            // The Adds above ran before the CollectionChanged handler was attached, so this single
            // rebuild is the only one they get.
            SyncOptionItems();
        }

        // Narrowing a parent or an availability change adds/removes options; keep the picker consistent.
        Options.CollectionChanged += (_, _) => SyncOptionItems();
    }

    // The ComboBox binds two ways between Options (plain strings — what's on the wire) and
    // OptionItems (value + label): labels are display only, so storage stays the raw value.
    private bool _syncingItems;

    /// <summary>The dropdown choices, value and display label.</summary>
    public ObservableCollection<ChoiceOption> OptionItems { get; } = [];

    /// <summary>The choice as its display option — setting it updates <see cref="SelectedOption"/> (the value).</summary>
    [ObservableProperty] private ChoiceOption? _selectedOptionItem;

    /// <summary>Rebuilds <see cref="OptionItems"/> from <see cref="Options"/> and reselects the current value.</summary>
    private void SyncOptionItems()
    {
        _syncingItems = true;
        try
        {
            // Clear BEFORE rebuilding: the ComboBox watches Options' collection changes, and rebuilding
            // with a selection in place makes it clear that selection itself — wiping the value the
            // user just made.
            SelectedOptionItem = null;
            OptionItems.Clear();
            foreach (var value in Options)
                OptionItems.Add(new ChoiceOption(value, DataVocabulary.ChoiceLabel(Field, value)));
            // A value absent from Options (an off-vocabulary default or stored value) leaves no
            // display item selected, but SelectedOption itself is kept.
            SelectedOptionItem = OptionItems.FirstOrDefault(i => i.Value == SelectedOption);
        }
        finally { _syncingItems = false; }
    }

    public DataField Field { get; }
    [ObservableProperty] private string _textValue = "";
    [ObservableProperty] private bool _boolValue;

    /// <summary>The dropdown choices. Narrowing (<c>dependsOn</c>) rewrites this from the parents.</summary>
    public ObservableCollection<string> Options { get; } = [];
    [ObservableProperty] private string? _selectedOption;

    /// <summary>Selected target for a reference field; null selectable means "not linked".</summary>
    [ObservableProperty] private DataObject? _selectedTarget;

    /// <summary>
    /// Objects this field may point at — every candidate whose type is the field's ref-type. Set by
    /// the screen via <see cref="BindTargets"/>.
    /// </summary>
    public ObservableCollection<DataObject> Targets { get; } = [];
    public string Label => Field.DisplayLabel;
    public bool IsRequired => Field.Required;

    /// <summary>True for the fields the vocabulary marks <c>core</c>.</summary>
    public bool IsCore => Field.Core;

    /// <summary>True for fields marked <c>private</c> — set but never on public screens.</summary>
    public bool IsPrivate => Field.Private;

    public string Hint => Field.Private ? "Not shown on public screens" : "";
    /// <summary>The vocabulary's own per-field hint, shown as a wrapped block under the field;
    /// empty when the vocabulary omits it.</summary>
    public string FieldHint => DataVocabulary.FieldHint(Field);
    public bool HasFieldHint => FieldHint.Length > 0;
    public bool IsEnum => Field.Format == "enum";
    public bool IsReference => Field.Format == "reference";
    public bool IsBoolean => Field.Format == "boolean";
    public bool IsMultiline => Field.Format == "longtext";

    /// <summary>True for the vocabulary's number formats — rendered right-aligned, the tabular cell
    /// norm.</summary>
    public bool IsNumber => Field.Format is "integer" or "decimal";

    /// <summary>True for the free-text formats rendered as a single-line text box.</summary>
    public bool IsPlainText => !IsEnum && !IsBoolean && !IsMultiline && !IsReference;

    #region Clear (X) button

    // The trailing X — "wipe this". Always shown, disabled when there is no value to remove; it never
    // rewrites the vocabulary, and re-picking a choice afterwards is untouched. Required fields can't
    // be cleared.

    /// <summary>True while there is a value the X would remove.</summary>
    public bool CanClear =>
        !IsRequired && ((IsEnum && SelectedOption != null) || (IsReference && SelectedTarget != null));

    [RelayCommand]
    private void ClearValue()
    {
        // Going through the properties runs their change handlers, which clear the display item
        // and refresh CanClear.
        if (IsEnum) SelectedOption = null;
        if (IsReference) SelectedTarget = null;
    }

    partial void OnSelectedOptionItemChanged(ChoiceOption? value)
    {
        // The ComboBox selected (not an ItemsControl's re-render — those must not clobber the value)
        // sets the wire-level selection.
        if (!_syncingItems)
            SelectedOption = value?.Value;
    }

    partial void OnSelectedOptionChanged(string? value)
    {
        // Sync the display item from a value change (possibly external — composition).
        // Guarded, or it re-enters OnSelectedOptionItemChanged and multiplies the overwrite.
        if (!_syncingItems)
        {
            _syncingItems = true;
            try { SelectedOptionItem = OptionItems.FirstOrDefault(i => i.Value == value); }
            finally { _syncingItems = false; }
        }
        // Raised outside the guard so the X button's state follows every value change, including
        // ones made during a rebuild.
        OnPropertyChanged(nameof(CanClear));
    }
    partial void OnSelectedTargetChanged(DataObject? value) => OnPropertyChanged(nameof(CanClear));

    #endregion

    /// <summary>Entry UX hint for plain-text fields, by format — greyed example text in the field.</summary>
    public string FormatHint => Field.Format switch
    {
        "date" => "YYYY-MM-DD",
        "time" => "HH:MM",
        "datetime" => "YYYY-MM-DD HH:MM",
        "url" => "https://…",
        "image" => "https://… (a link to the image)",
        "email" => "name@example.com",
        "color" => "#1a7a50",
        "phone" => "+47 …",
        _ => ""
    };

    /// <summary>
    /// Populates <see cref="Targets"/> from every candidate whose type is the field's ref-type — this
    /// method only does the ref-type filter + selection — and keeps <paramref name="currentId"/> selected.
    /// </summary>
    public void BindTargets(IEnumerable<DataObject> candidates, string? currentId)
    {
        Targets.Clear();
        foreach (var candidate in candidates.Where(o => o.TypeId == Field.RefType)) Targets.Add(candidate);
        // An id that no remaining candidate has leaves the field unlinked, and CurrentValue then
        // saves null for it.
        SelectedTarget = Targets.FirstOrDefault(o => o.Id == currentId);
    }

    /// <summary>
    /// Makes this field's choices follow another field's current value per the vocabulary's
    /// <c>optionsBy</c>: the choices are rebuilt whenever the parent changes, and the current choice
    /// is kept only while it is still allowed.
    /// </summary>
    public void BindSource(DataFieldRowViewModel source)
    {
        source.PropertyChanged += (_, e) =>
        {
            // Both rows are the same type, so these names match the parent's properties. An enum
            // parent narrows by its selection, and any other parent by its text.
            if (e.PropertyName is nameof(SelectedOption) or nameof(TextValue))
                Refilter();
        };
        Refilter();

        void Refilter()
        {
            var parent = source.IsEnum ? source.SelectedOption : source.TextValue;
            // No parent value, no optionsBy map, or a parent value missing from the map all leave
            // the field with no choices, and any current selection is then dropped.
            List<string> allowed = parent != null && Field.OptionsBy != null &&
                                   Field.OptionsBy.TryGetValue(parent, out var narrowed) ? narrowed : [];

            var current = SelectedOption;
            // Each Clear and Add fires the CollectionChanged handler, so OptionItems is fully
            // rebuilt once per allowed option. The value was read beforehand and is reapplied
            // after the loop.
            Options.Clear();
            foreach (var option in allowed) Options.Add(option);
            // Re-selecting the (valid) current value makes updated bindings show it immediately.
            SelectedOption = current != null && allowed.Contains(current) ? current : null;
        }
    }

    /// <summary>
    /// The value to save, by format: <c>integer</c> as a whole number, <c>decimal</c> as a
    /// floating-point number, <c>enum</c> as the vocabulary's exact string. Returns <c>null</c> when
    /// empty; a number field holding text that doesn't parse returns the trimmed text as-is.
    /// </summary>
    public object? CurrentValue()
    {
        // A boolean always saves true or false, never null, even when nothing was ever set.
        if (IsBoolean) return BoolValue;
        if (IsReference) return SelectedTarget?.Id;
        if (IsEnum) return string.IsNullOrWhiteSpace(SelectedOption) ? null : SelectedOption;
        if (string.IsNullOrWhiteSpace(TextValue)) return null;

        var t = TextValue.Trim();
        if (Field.Format == "integer")
            return long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l) ? l : t;
        if (Field.Format == "decimal")
            return TryParseDecimal(t, out var d) ? d : t;

        return t; // plain text (and anything else, e.g. url)
    }

    /// <summary>
    /// Parses a number: invariant first (1.5), then with a comma decimal separator (1,5) when that's
    /// its only one.
    /// </summary>
    internal static bool TryParseDecimal(string text, out double value)
    {
        var t = text.Trim();
        // A comma becomes the decimal point only when it is the sole separator: "1,5" parses as
        // 1.5. "1,234.5" keeps its comma, and "1,2,3" keeps its commas. Neither parses, because
        // thousands separators are not allowed.
        if (t.Count(c => c == ',') == 1 && !t.Contains('.'))
            t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out value);
    }
}
