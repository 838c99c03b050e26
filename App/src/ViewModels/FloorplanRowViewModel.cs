using System.Globalization;
using App.Localization;
using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// One floorplan in the catalogue list, with the open and delete commands for it.
/// </summary>
public sealed class FloorplanRowViewModel : ObservableObject
{
    private readonly FloorplanViewModel _owner;

    internal FloorplanRowViewModel(StoreLayoutRow row, FloorplanViewModel owner)
    {
        Row = row;
        _owner = owner;
        OpenCommand = new RelayCommand(() => _owner.OpenRow(this), () => CanOpen);
        // Delete asks the owner on each query, unlike Open, whose answer depends only on this row.
        DeleteCommand = new RelayCommand(() => _owner.RequestDelete(this), () => _owner.CanDelete(this));
    }

    /// <summary>The row as the service sent it.</summary>
    public StoreLayoutRow Row { get; }

    public string Id => Row.Id;

    /// <summary>The floorplan's name, falling back to its id when it has none.</summary>
    public string Name => string.IsNullOrEmpty(Row.Name) ? Row.Id : Row.Name;

    /// <summary>Only a row with a document opens in the editor.</summary>
    public bool CanOpen => Row.Document != null;

    public bool IsUnreadable => Row.Problem != null;

    public IRelayCommand OpenCommand { get; }
    public IRelayCommand DeleteCommand { get; }

    /// <summary>The "last saved" line - when it was last saved, and by whom if known.
    /// Empty for a row the service could not read.</summary>
    public string MetaText
    {
        get
        {
            // An unreadable row shows only ProblemText.
            if (IsUnreadable) return string.Empty;
            var loc = Localizer.Instance;
            if (Row.UpdatedAt is not { } when) return loc["Floorplan_Row_NoStamp"];
            // "g" gives the short date and short time of the current culture, in local time.
            var whenText = when.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            return string.IsNullOrWhiteSpace(Row.UpdatedBy)
                ? loc.Format("Floorplan_Row_Updated", whenText)
                : loc.Format("Floorplan_Row_UpdatedBy", whenText, Row.UpdatedBy);
        }
    }

    /// <summary>The unreadable row's message: why the service could not read it. Empty for a
    /// row with nothing wrong.</summary>
    public string ProblemText
    {
        get
        {
            if (Row.Problem == null) return string.Empty;
            var loc = Localizer.Instance;
            // Without an id, the message uses a key that omits it.
            var key = string.IsNullOrEmpty(Row.Id) ? "Floorplan_Row_UnreadableNoId" : "Floorplan_Row_Unreadable";
            return loc.Format(key, Row.Problem);
        }
    }

    /// <summary>
    /// RelayCommand does not re-query its conditions by itself; call this whenever the owner's
    /// delete rules change.
    /// </summary>
    internal void NotifyCanExecuteChanged()
    {
        OpenCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// MetaText and ProblemText are computed on every read from Localizer.Instance and the current
    /// culture, so bindings only show new wording after these notifications.
    /// </summary>
    internal void RefreshText()
    {
        OnPropertyChanged(nameof(MetaText));
        OnPropertyChanged(nameof(ProblemText));
    }
}
