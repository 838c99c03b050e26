using System.Collections.ObjectModel;
using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// One node in the Data page's Type tree. Types nest under one another (a
/// design is <c>style-guide/design</c>); each node carries its type and,
/// once its subtypes are added, children. Mirrors <c>DataObjectNode</c>.
/// </summary>
public partial class DataTypeNode : ObservableObject
{
    /// <summary>
    /// With no lookup, related type ids and reference targets are shown as the raw ids.
    /// </summary>
    public DataTypeNode(DataType type, Func<string, string>? typeName = null)
    {
        Type = type;
        // Related types are named as type ids ("people"); resolving them
        // to display names needs the whole Schema, so the page hands its
        // lookup in.
        _typeName = typeName ?? (id => id);

        // HasChildren is computed and raises no change itself. Listening to the collection lets
        // the expander appear and disappear as children come and go.
        Children.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasChildren));
    }

    private readonly Func<string, string> _typeName;

    /// <summary>The row's child types (subtypes of this type).</summary>
    public ObservableCollection<DataTypeNode> Children { get; } = new();

    /// <summary>The type this node represents.</summary>
    public DataType Type { get; }

    /// <summary>The node this one is nested under (null at the root).</summary>
    public DataTypeNode? Parent { get; private set; }

    public bool HasChildren => Children.Count > 0;

    /// <summary>The type's path-style heading — its canonical identity
    /// ("style-guide/design").</summary>
    public string Heading => Type.Heading;

    /// <summary>Singular display name, for the tree's second line.</summary>
    public string Title => Type.DisplayName;

    /// <summary>Emoji glyph for the row — the type's own emoji when set,
    /// else the first letter of the name.</summary>
    public string Glyph => DataGlyph.For(Type.Emoji, Type.DisplayName);

    /// <summary>Whether the type is published.</summary>
    public bool IsPublished => Type.Published;

    /// <summary>Field count, preceded by the kind label when the type has a
    /// kind, for the row's detail line.</summary>
    public string Detail
    {
        get
        {
            // A null field list counts as zero. For example, 1 gives "1 field", 0 gives "0
            // fields", and a kinded type gives "KindLabel · 3 fields".
            var count = Type.Fields?.Count ?? 0;
            var fields = count == 1 ? "1 field" : $"{count} fields";
            // Kind decides whether a label is shown, but the text shown is KindLabel.
            return string.IsNullOrEmpty(Type.Kind)
                ? fields
                : $"{Type.KindLabel} · {fields}";
        }
    }

    /// <summary>One line of relational structure — the types this one links
    /// to and the reference fields it carries — for the inspector's detail.</summary>
    public string RelatedText
    {
        get
        {
            // A null Relations or Related list counts as no links.
            var related = (Type.Relations?.Related ?? new List<string>())
                .Select(_typeName).ToList();
            // Only reference fields that name a target type qualify. Each one becomes "Label →
            // TargetName".
            var references = (Type.Fields ?? new List<DataField>())
                .Where(f => f.Format == "reference" && f.RefType != null)
                .Select(f => $"{f.DisplayLabel} → {_typeName(f.RefType!)}")
                .ToList();

            var parts = new List<string>();
            if (related.Count > 0)
                parts.Add("Links to " + string.Join(", ", related));
            if (references.Count > 0) parts.Add(string.Join(", ", references));
            // For example, "Links to People, Places  ·  Author → People". The result is an empty
            // string when both lists are empty, which HasRelated relies on.
            return string.Join("  ·  ", parts);
        }
    }

    public bool HasRelated => !string.IsNullOrEmpty(RelatedText);

    public void AddChild(DataTypeNode child)
    {
        // Parent is set before the add, so the child is linked by the time collection observers
        // run.
        child.Parent = this;
        Children.Add(child);
    }

    public void RemoveChild(DataTypeNode child)
    {
        // Parent is cleared only if the child was actually here. Removing it from the wrong node
        // leaves its link untouched.
        if (Children.Remove(child)) child.Parent = null;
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
    public static IEnumerable<DataTypeNode> Flatten(IEnumerable<DataTypeNode> nodes)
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
