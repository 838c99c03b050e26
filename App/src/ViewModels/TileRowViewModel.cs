using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace App.ViewModels;

/// <summary>One editable tile box inside the Layout-editor list. Wraps a
/// <see cref="ConciergeTile"/> so the two-way bindings update only this row.</summary>
public partial class TileRowViewModel : ObservableObject
{
    /// <summary>Sentinel shown as the first item of the icon combobox — selecting
    /// it means "no icon" (<see cref="EffectiveIcon"/> resolves it to
    /// <c>null</c> on save instead of ever sending the literal sentinel).</summary>
    public const string NoIcon = "(none)";

    /// <summary>Icon keys that the icon combobox suggests. This is
    /// discovery only — the field stays free-text.</summary>
    public static readonly string[] KnownIconKeys = new[]
    {
        "kjott", "fisk", "ol", "brus", "brod", "ostmelk",
        "utpadato", "nyheter", "kuponger", "toalett", "tilbud", "hjelp",
        "bank", "basseng", "bil", "billetter", "bok", "bolig", "butikk",
        "bygg", "elektronikk", "fly", "garderobe", "hage", "helse",
        "hotell", "info", "kafe", "kalender", "kantine", "kart", "kino",
        "konferanse", "lab", "lager", "mobler", "mote", "oppskrift",
        "parkering", "produksjon", "resepsjon", "restaurant", "sikkerhet",
        "spa", "trening", "utstilling", "verksted",
    };

    private readonly LayoutEditorViewModel _editor;

    /// <summary>Identifier of the wrapped tile; <c>null</c> for a new tile.</summary>
    public string? TileId { get; }

    /// <summary>Opaque styling object preserved verbatim on save (never
    /// interpreted or edited by this app).</summary>
    public Dictionary<string, object?>? Style { get; }

    /// <summary>All pages in the catalogue — link options for the target-page combobox.</summary>
    public ObservableCollection<ConciergePage> PageOptions { get; }

    /// <summary>Icon combobox choices: <see cref="NoIcon"/> first, then
    /// <see cref="KnownIconKeys"/>; plus, once, any pre-existing value that
    /// isn't one of those so it renders instead of going blank.</summary>
    public IReadOnlyList<string> IconOptions { get; }

    [ObservableProperty] private int _position = 1;
    [ObservableProperty] private string _labelNb = "";
    [ObservableProperty] private string _labelEn = "";
    [ObservableProperty] private string _icon = NoIcon;
    [ObservableProperty] private ConciergePage? _selectedPage;

    public TileRowViewModel(
        LayoutEditorViewModel editor,
        ObservableCollection<ConciergePage> pageOptions,
        ConciergeTile? existing,
        int position)
    {
        _editor = editor;
        PageOptions = pageOptions;
        // The position comes from the caller, not from the tile, so a new row and an existing one
        // are placed the same way.
        Position = position;
        TileId = existing?.Id;
        Style = existing?.Style;

        // The sentinel stays at index 0 so "no icon" is always the first choice.
        var options = new List<string> { NoIcon };
        options.AddRange(KnownIconKeys);
        var existingIcon = existing?.Icon;
        // The check is exact and case-sensitive, so a stored "Kjott" is appended as its own entry
        // beside "kjott".
        if (!string.IsNullOrEmpty(existingIcon) && !options.Contains(existingIcon))
            options.Add(existingIcon);
        IconOptions = options;

        if (existing is not null)
        {
            // A missing label object or language falls back to "" so the text boxes never bind to
            // null.
            LabelNb = existing.Label?.Nb ?? "";
            LabelEn = existing.Label?.En ?? "";
            // A blank or whitespace-only stored icon selects the sentinel so the combobox always
            // shows an item; other values are kept untrimmed and trimmed only by EffectiveIcon.
            Icon = string.IsNullOrWhiteSpace(existing.Icon) ? NoIcon : existing.Icon!;
            // pageId values that aren't in the catalogue leave the combobox on null.
            SelectedPage = string.IsNullOrWhiteSpace(existing.PageId)
                ? null
                : pageOptions.FirstOrDefault(p => p.Id == existing.PageId);
        }
    }

    /// <summary>Icon to persist: <c>null</c> when the combobox is on the
    /// <see cref="NoIcon"/> sentinel or blank.</summary>
    public string? EffectiveIcon =>
        string.IsNullOrWhiteSpace(Icon) || Icon == NoIcon ? null : Icon.Trim();

    /// <summary>
    /// Moves pass a signed step to the owning editor, -1 for up and 1 for down.
    /// </summary>
    [RelayCommand] private void MoveUp() => _editor.MoveTile(this, -1);
    [RelayCommand] private void MoveDown() => _editor.MoveTile(this, 1);
    [RelayCommand] private void Remove() => _editor.RemoveTile(this);
}
