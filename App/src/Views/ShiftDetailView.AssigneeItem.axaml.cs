/*
 * Builds, in code, the row that a list shows for each item: a round avatar holding the item's
 * initials, its name, and a remove button. One shared template calls the builder for every item.
 * Text bindings read the item as the row's DataContext. The button instead takes its command from
 * the enclosing list's DataContext and passes the item along.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using App.ViewModels;
using App.Models;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class ShiftDetailView : UserControl
{
    private const MaterialIconKind RemoveIconKind = (MaterialIconKind)1891;

    /// <summary>
    /// One static template serves every list. Its lambda ignores the item and scope it receives and
    /// builds a fresh control tree on each call, so rows never share controls.
    /// </summary>
    private static readonly FuncDataTemplate<object> AssigneeItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildAssigneeItem());

    private static Control BuildAssigneeItem()
    {
        var root = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Brushes come from resource observables rather than fixed values, so they resolve through
        // the control's resource lookup and update when those resources change, for example on a
        // theme switch.
        root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("BorderBrush"));

        // Auto,*,Auto lets the avatar and button keep their natural widths while the name takes
        // all remaining space.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        root.Child = grid;

        // A corner radius of 14 is half of the 28 width and height, which turns the border into a
        // circle.
        var avatar = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(avatar, 0);
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("PrimaryBrush"));

        var initials = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Bind(TextBlock.ForegroundProperty, initials.GetResourceObservable("TextOnPrimaryBrush"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextBrush"));
        grid.Children.Add(name);

        var removeButton = new Button
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(removeButton, 2);
        // The command lives on the DataContext of the nearest ancestor ItemsControl, since the
        // row's own DataContext is the item. Without such an ancestor the binding has no source
        // and the button gets no command.
        removeButton.Bind(Button.CommandProperty, new Binding($"DataContext.RemoveAssigneeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding yields the row's DataContext itself, so the command receives the item
        // to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        var icon = new MaterialIcon
        {
            Kind = RemoveIconKind,
            Width = 14,
            Height = 14
        };
        icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("TextSecondaryBrush"));
        removeButton.Content = icon;
        grid.Children.Add(removeButton);

        return root;
    }
}
