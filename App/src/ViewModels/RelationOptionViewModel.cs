using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>
/// One row in the new-type dialog's relations checklist: a type id with its
/// heading and a checkbox to include it as a relation.
/// </summary>
public partial class RelationOptionViewModel : ObservableObject
{
    public RelationOptionViewModel(DataType type, bool selected)
    {
        // Id and heading are captured once, so later reassignments on the type are not seen.
        TypeId = type.TypeId;
        Heading = type.Heading;
        // Writing the backing field sets the initial check state without raising a change
        // notification.
        _isSelected = selected;
    }

    /// <summary>The stable type id.</summary>
    public string TypeId { get; }

    /// <summary>The heading shown in the dialog.</summary>
    public string Heading { get; }

    [ObservableProperty]
    private bool _isSelected;
}
