using System.Collections.ObjectModel;
using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// One node in the Data page's Object tree: an object, or a child inside one.
/// </summary>
public partial class DataObjectNode : ObservableObject
{
    /// <summary>
    /// With no type, Detail falls back to TypeId and Glyph gets no type emoji.
    /// </summary>
    public DataObjectNode(DataObject o, DataType? type = null, bool isLink = false)
    {
        Object = o;
        Type = type;
        IsLink = isLink;

        // HasChildren is computed, so changes to the collection must raise its notification for
        // the expander to update.
        Children.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasChildren));
    }

    /// <summary>True when this child is reached through a link rather than
    /// as a native child.</summary>
    public bool IsLink { get; }

    /// <summary>The object this node represents.</summary>
    public DataObject Object { get; }

    /// <summary>The object's own type, when known.</summary>
    public DataType? Type { get; }

    /// <summary>The node this one is nested under (null at the root).</summary>
    public DataObjectNode? Parent { get; private set; }

    /// <summary>The row's child objects.</summary>
    public ObservableCollection<DataObjectNode> Children { get; } = new();

    public bool HasChildren => Children.Count > 0;

    /// <summary>The object's title — its <c>title</c>, falling back to its
    /// slug, then its id.</summary>
    public string Title => Object.Title ?? Object.Slug ?? Object.Id;

    /// <summary>The object's path-style heading, prefixed with an arrow
    /// when it's linked rather than a current child.</summary>
    public string Heading => IsLink ? "↔  " + Object.Heading : Object.Heading;

    /// <summary>Emoji glyph for the row — the object's own emoji when set,
    /// else its type's, else the first letter of its title.</summary>
    public string Glyph => DataGlyph.For(Object.Emoji ?? Type?.Emoji, Title);

    /// <summary>The object's type plus its subtitle, for the inspector.</summary>
    public string Detail
    {
        get
        {
            // For example, "Person · Designer". A blank or whitespace subtitle leaves just the
            // type name.
            var type = Type?.DisplayName ?? Object.TypeId;
            return string.IsNullOrWhiteSpace(Object.Subtitle) ? type : $"{type} · {Object.Subtitle}";
        }
    }

    public void AddChild(DataObjectNode child)
    {
        // Parent is set before the add, so the child is linked by the time collection observers
        // run.
        child.Parent = this;
        Children.Add(child);
    }

    /// <summary>
    /// Nodes start expanded, so a freshly built tree shows every level.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private bool _isSelected;

    [RelayCommand]
    private void ToggleExpand() => IsExpanded = !IsExpanded;

    /// <summary>This node followed by every descendant, depth-first —
    /// search results show the whole tree, even with branches collapsed.</summary>
    public static IEnumerable<DataObjectNode> Flatten(IEnumerable<DataObjectNode> nodes)
    {
        // Pre-order and lazy: each node comes before its subtree, and recursion depth equals tree
        // depth.
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var descendant in Flatten(node.Children))
                yield return descendant;
        }
    }
}
