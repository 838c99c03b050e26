using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.ViewModels;

/// <summary>
/// One passport section of <see cref="App.Views.ProductTypeEditorView"/>. It shows the section of
/// <see cref="VM"/> when one is set, otherwise of the inherited DataContext
/// (<see cref="ProductTypeEditorViewModel"/>), whose Add/Remove commands edit the rows.
/// </summary>
public abstract class SectionEditor : UserControl
{
    public static readonly StyledProperty<double> ListHeightProperty =
        AvaloniaProperty.Register<SectionEditor, double>(nameof(ListHeight), double.PositiveInfinity);

    private object? _vm;

    /// <summary>Caps the height of the row list; it scrolls beyond that.</summary>
    public double ListHeight
    {
        get => GetValue(ListHeightProperty);
        set => SetValue(ListHeightProperty, value);
    }

    public object? VM
    {
        get => _vm;
        set
        {
            _vm = value;
            if (value is null) ClearValue(DataContextProperty);
            else DataContext = value;
        }
    }

    protected static Button AddButton(string text, string commandPath)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 0, 6) };
        button.Classes.Add("secondary");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    protected Control RowList(string itemsPath, string removeCommand, params (string Path, string Watermark, double Width)[] fields)
    {
        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => Row(removeCommand, fields))
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        var scroller = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroller.Bind(MaxHeightProperty, this.GetObservable(ListHeightProperty));
        return scroller;
    }

    /// <summary>Text columns share the width unless given one; the remove button comes last.</summary>
    private static Grid Row(string removeCommand, (string Path, string Watermark, double Width)[] fields)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        for (var i = 0; i < fields.Length; i++)
        {
            var (path, watermark, width) = fields[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition(width > 0 ? GridLength.Auto : GridLength.Star));
            var box = new TextBox { PlaceholderText = watermark, Margin = new Thickness(0, 0, 8, 0) };
            if (width > 0) box.Width = width;
            box.Bind(TextBox.TextProperty, new Binding(path));
            Grid.SetColumn(box, i);
            grid.Children.Add(box);
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var remove = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6) };
        // The row's DataContext is the item; the command lives on the list's DataContext.
        remove.Bind(Button.CommandProperty, new Binding("DataContext." + removeCommand)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        remove.Bind(Button.CommandParameterProperty, new Binding());
        var icon = new MaterialIcon { Kind = MaterialIconKind.Delete, Width = 18, Height = 18 };
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("ErrorBrush"));
        remove.Content = icon;
        Grid.SetColumn(remove, fields.Length);
        grid.Children.Add(remove);
        return grid;
    }

    protected static StackPanel Stack(params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.Children.AddRange(children);
        return panel;
    }
}

/// <summary>Suppliers (makers) of the product.</summary>
public sealed class MakersEditor : SectionEditor
{
    public MakersEditor() => Content = Stack(
        AddButton("Add supplier", "AddSupplierCommand"),
        RowList("Suppliers", "RemoveSupplierCommand",
            ("Name", "Supplier name", 0), ("CertificationStatus", "Certification status", 0)));
}

/// <summary>Quality certifications.</summary>
public sealed class CertificationsEditor : SectionEditor
{
    public CertificationsEditor() => Content = Stack(
        AddButton("Add certification", "AddQualityCertificationCommand"),
        RowList("QualityCertifications", "RemoveQualityCertificationCommand",
            ("CertificationName", "e.g. ISO 9001", 0)));
}

/// <summary>Adds environmental impacts; <see cref="KeyValuesEditor"/> lists them.</summary>
public sealed class EnvironmentalImpactsEditor : SectionEditor
{
    public EnvironmentalImpactsEditor() => Content = AddButton("Add environmental impact", "AddEnvironmentalImpactCommand");
}

/// <summary>The environmental impact rows: type, description and value.</summary>
public sealed class KeyValuesEditor : SectionEditor
{
    public KeyValuesEditor() => Content = RowList("EnvironmentalImpacts", "RemoveEnvironmentalImpactCommand",
        ("Type", "Type (ClimateChangeFossil...)", 0), ("Description", "Description", 0), ("Value", "Value", 90));
}

/// <summary>Adds end-of-life options; <see cref="EndOfLifeEditor"/> lists them.</summary>
public sealed class EndOfLifeOptionsEditor : SectionEditor
{
    public EndOfLifeOptionsEditor() => Content = AddButton("Add end-of-life option", "AddEndOfLifeOptionCommand");
}

/// <summary>The end-of-life option rows.</summary>
public sealed class EndOfLifeEditor : SectionEditor
{
    public EndOfLifeEditor() => Content = RowList("EndOfLifeOptions", "RemoveEndOfLifeOptionCommand",
        ("Type", "Type (recycling...)", 0), ("Description", "Description", 0));
}

/// <summary>
/// A product type's section editors, as <see cref="App.Views.ProductTypeEditorView"/> hands
/// them over: each slot holds the view model its editor shows.
/// </summary>
public sealed class ProductTypeViewModel
{
    public SectionEditorSlot ItemsEditor { get; } = new();
    public SectionEditorSlot CertItemsEditor { get; } = new();
    public SectionEditorSlot EIModelEditor { get; } = new();
    public SectionEditorSlot EiItemsEditor { get; } = new();
    public SectionEditorSlot EolOpModelEditor { get; } = new();
    public SectionEditorSlot EolItemsEditor { get; } = new();

    public void SetItemsEditor(object? vm) => ItemsEditor.VM = vm;
}

public sealed class SectionEditorSlot
{
    public object? VM { get; set; }
}
