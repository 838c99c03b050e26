/*
 * Builds in code, not markup, the row shown for each node of the product tree: a grid holding an
 * icon, a title with an optional subtitle, a count badge and three action buttons. Each part binds
 * to the node's data context, and IsProduct decides which parts show: categories get a folder icon
 * and a count, while products get a package icon and the buttons. Brushes and padding come from
 * dynamic resources, so they follow runtime resource changes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using App.ViewModels; // 需要引用ViewModels命名空间
using System;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class ProductManagerView : UserControl
    {
        private partial class ContentBuilder
        {
            /// <summary>
            /// Each call makes a fresh grid with its own controls, so every tree row gets its own
            /// instance rather than sharing one.
            /// </summary>
            public static object BuildView(IServiceProvider serviceProvider)
            {
                // Column 0 holds the icons and the star column 1 holds the text, taking leftover
                // width so the count and buttons sit at the right edge. The four Auto columns are
                // count (2), add (3), edit (4) and delete (5).
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
                    Margin = new Thickness(0, 3, 0, 3),
                    MinHeight = 30
                };

                // Category icon
                var categoryIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.Folder,
                    Width = 20,
                    Height = 20,
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(categoryIcon);
                Grid.SetColumn(categoryIcon, 0);
                // Both icons share column 0, and the "!IsProduct" and "IsProduct" bindings make
                // exactly one of them visible for a boolean IsProduct.
                categoryIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsProduct"));
                // A dynamic resource rather than a fixed brush lets the color update when the
                // resource is replaced at runtime.
                categoryIcon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));

                // Product icon
                var productIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.PackageVariant,
                    Width = 20,
                    Height = 20,
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(productIcon);
                Grid.SetColumn(productIcon, 0);
                productIcon.Bind(Visual.IsVisibleProperty, new Binding("IsProduct"));
                productIcon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));

                // Title and subtitle
                var textPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(textPanel);
                Grid.SetColumn(textPanel, 1);

                var titleText = new TextBlock();
                textPanel.Children.Add(titleText);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.VerticalAlignment = VerticalAlignment.Center;
                titleText.FontSize = 14;
                titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));

                var subtitleText = new TextBlock();
                textPanel.Children.Add(subtitleText);
                subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                subtitleText.VerticalAlignment = VerticalAlignment.Center;
                subtitleText.FontSize = 12;
                subtitleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                // A null or empty Subtitle hides this block instead of showing an empty text
                // element beside the title.
                subtitleText.Bind(Visual.IsVisibleProperty, new Binding("Subtitle") { Converter = StringConverters.IsNotNullOrEmpty });

                // Product count of a category
                var countBorder = new Border();
                grid.Children.Add(countBorder);
                Grid.SetColumn(countBorder, 2);
                // No background or padding is set here, so the border's look comes only from
                // styles that match the "count" class.
                countBorder.Classes.Add("count");
                // Only categories show a count. For a product this badge and its ProductCount text
                // stay hidden.
                countBorder.Bind(Visual.IsVisibleProperty, new Binding("!IsProduct"));

                var countText = new TextBlock();
                countBorder.Child = countText;
                countText.Bind(TextBlock.TextProperty, new Binding("ProductCount"));
                countText.FontSize = 12;
                countText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));

                // Action buttons of a product
                Button CreateActionButton(int column, string commandName, string toolTip, MaterialIconKind iconKind, string iconBrushKey)
                {
                    // A local function that adds the button to the captured grid itself, so the
                    // callers below ignore the returned button.
                    var button = new Button();
                    grid.Children.Add(button);
                    Grid.SetColumn(button, column);
                    button.Bind(Visual.IsVisibleProperty, new Binding("IsProduct"));
                    // The row's data context is the tree node, so the command is looked up on the
                    // enclosing TreeView's DataContext, for example
                    // "DataContext.EditProductTypeCommand". It resolves only once the row is
                    // inside a TreeView.
                    button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(TreeView) }
                    });
                    // The node's DeviceTypeKey tells the shared command which product was clicked.
                    button.Bind(Button.CommandParameterProperty, new Binding("DeviceTypeKey"));
                    // With a transparent background and no border, only the icon is visible.
                    button.Background = Brushes.Transparent;
                    button.BorderThickness = new Thickness(0);
                    button.Bind(Button.PaddingProperty, new DynamicResourceExtension("SpacingSmall"));
                    ToolTip.SetTip(button, toolTip);

                    var icon = new MaterialIcon
                    {
                        Kind = iconKind,
                        Width = 18,
                        Height = 18
                    };
                    button.Content = icon;
                    icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension(iconBrushKey));
                    return button;
                }

                // Columns 3 to 5 match the trailing Auto columns. Delete uses ErrorBrush to set it
                // apart from the PrimaryBrush buttons.
                CreateActionButton(3, "AddDocumentForProductCommand", "Add document / picture", MaterialIconKind.FilePlus, "PrimaryBrush");
                CreateActionButton(4, "EditProductTypeCommand", "Edit", MaterialIconKind.Pencil, "PrimaryBrush");
                CreateActionButton(5, "DeleteProductTypeCommand", "Delete", MaterialIconKind.TrashCanOutline, "ErrorBrush");

                return grid;
            }
        }
    }
}
