using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>
/// One object row shown in the new-relation dialog, with a checkbox
/// for selecting it.
/// </summary>
public partial class ObjectLinkViewModel : ObservableObject
{
    public ObjectLinkViewModel(DataObject o, DataType? type, bool selected)
    {
        Object = o;
        Type = type;
        // Writing the backing field sets the initial check state without raising a change
        // notification.
        _isSelected = selected;
    }

    /// <summary>The object.</summary>
    public DataObject Object { get; }

    /// <summary>The object's own type, when known.</summary>
    public DataType? Type { get; }

    /// <summary>The object's path-style heading (its canonical identity).</summary>
    public string Heading => Object.Heading;

    /// <summary>The type's display name, shown under the heading.</summary>
    public string Detail => Type?.DisplayName ?? Object.TypeId;

    /// <summary>
    /// The generated IsSelected is the checkbox's two-way binding.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
