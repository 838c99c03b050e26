/*
 * Builds in code the visual tree for one list row: a rounded card showing an icon, a title with an
 * optional Published badge, an optional description, a count badge, and Edit and Delete icon
 * buttons. Brushes, shadow and padding come from dynamic resources, so the card follows theme or
 * resource changes at runtime. Text and visibility bind to the row's own data context (Title,
 * Published, Description, CountLabel). The buttons bind their commands to EditVendorCommand and
 * DeleteVendorCommand on the DataContext of the nearest ItemsControl ancestor, and pass the row's
 * Model as the parameter, so the list's view model acts on the clicked row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

//--- ProductManagerView ----------------------------------------------------
public partial class ProductManagerView : UserControl
{
    //--- Row template (a rounded card with title, count and Edit / Delete buttons) -----
    private partial class ContentBuilder
    {
        /// <summary>
        /// Each call builds a new, unshared control tree, so every card owns its elements and
        /// bindings. The bindings resolve against whatever data context the returned Border
        /// receives. Because the button commands look up the tree for an ItemsControl, they resolve
        /// only when the card is hosted inside one.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            // The [!Property] = value indexer form binds the property rather than assigning it.
            // Here each DynamicResourceExtension looks up its key from the control's position in
            // the tree and updates when that resource changes. The bottom margin of 8 spaces
            // consecutive cards apart, and the padding is 14 horizontally and 10 vertically.
            return new Border
            {
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackgroundBrush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10),
                Margin = new Thickness(0, 0, 0, 8),
                [!Border.BoxShadowProperty] = new DynamicResourceExtension("CompatibilityCardShadow"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                    Children =
                    {
                        new MaterialIcon
                        {
                            // The grid has five columns, "Auto,*,Auto,Auto,Auto". Column 0 sizes
                            // to this 22×22 icon. The star column 1 takes all remaining width for
                            // the text stack. Columns 2–4 size to their content, which keeps the
                            // count badge and both buttons against the right edge. When the card
                            // narrows, only column 1 shrinks, so the description is cut with an
                            // ellipsis instead of pushing the buttons out.
                            [Grid.ColumnProperty] = 0,
                            Kind = MaterialIconKind.FileDocumentOutline,
                            Width = 22, Height = 22,
                            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(12, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new StackPanel
                                {
                                    // Places the title and the Published badge side by side, 8
                                    // apart. The badge's IsVisible binds straight to Published, so
                                    // that value should be a bool. When it is false the badge is
                                    // hidden and takes no layout space.
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 8,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Title and the later bindings have no source, so they
                                            // read from the card's data context. The description
                                            // line below binds IsVisible through
                                            // StringConverters.IsNotNullOrEmpty. A null or ""
                                            // Description hides that line, and the card collapses
                                            // to the title row alone.
                                            [!TextBlock.TextProperty] = new Binding("Title"),
                                            FontSize = 14,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextBrush"),
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                        new Border
                                        {
                                            Classes = { "count" },
                                            [!Visual.IsVisibleProperty] = new Binding("Published"),
                                            Child = new TextBlock
                                            {
                                                Text = "Published", FontSize = 11,
                                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush"),
                                            },
                                        },
                                    },
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("Description"),
                                    FontSize = 12,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush"),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    [!Visual.IsVisibleProperty] = new Binding("Description")
                                    {
                                        Converter = StringConverters.IsNotNullOrEmpty,
                                    },
                                },
                            },
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "count" },
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CountLabel"),
                                FontSize = 12,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush"),
                            },
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 3,
                            [!Button.CommandProperty] = new Binding("DataContext.EditVendorCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } },
                            [!Button.CommandParameterProperty] = new Binding("Model"),
                            Background = new ImmutableSolidColorBrush(Colors.Transparent),
                            BorderThickness = new Thickness(0),
                            [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("SpacingSmall"),
                            [ToolTip.TipProperty] = "Edit",
                            Content = new MaterialIcon
                            {
                                Kind = MaterialIconKind.Pencil,
                                Width = 18, Height = 18,
                                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("PrimaryBrush"),
                            },
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 4,
                            [!Button.CommandProperty] = new Binding("DataContext.DeleteVendorCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } },
                            [!Button.CommandParameterProperty] = new Binding("Model"),
                            Background = new ImmutableSolidColorBrush(Colors.Transparent),
                            BorderThickness = new Thickness(0),
                            [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("SpacingSmall"),
                            [ToolTip.TipProperty] = "Delete",
                            Content = new MaterialIcon
                            {
                                Kind = MaterialIconKind.TrashCanOutline,
                                Width = 18, Height = 18,
                                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("ErrorBrush"),
                            },
                        },
                    },
                },
            };
        }
    }
}
