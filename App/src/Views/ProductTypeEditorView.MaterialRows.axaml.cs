/*
 * Builds in code the row layouts for two editable lists in the product type editor: quality
 * certifications and materials. Each builder returns a new Grid, so no controls or state are
 * shared between rows. The row's text boxes bind to properties of the item that becomes the row's
 * DataContext. The remove button looks up to the enclosing ItemsControl and runs a command from
 * that control's data context, passing the row's own item so the command knows which entry to
 * drop.
 */
namespace App.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Material.Icons;
    using Material.Icons.Avalonia;

    public partial class ProductTypeEditorView : UserControl
    {
        private partial class ViewMarkupBuilder
        {
            /// <summary>
            /// Makes one certification row: a name box and a remove button. The serviceProvider
            /// argument is not read.
            /// </summary>
            public static object BuildCertificationRow(IServiceProvider serviceProvider)
            {
                // The star column gives the name box all width left over after the auto-sized
                // button column.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Margin = new Thickness(0, 2, 0, 2)
                };

                var nameBox = new TextBox
                {
                    Watermark = "e.g. ISO 9001",
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(nameBox, 0);
                // The relative path resolves against the row item only after the grid is attached
                // and inherits its DataContext.
                nameBox.Bind(TextBox.TextProperty, new Binding("CertificationName"));
                grid.Children.Add(nameBox);

                var removeButton = new Button
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(6)
                };
                Grid.SetColumn(removeButton, 1);
                // The row's own DataContext is the list item, which lacks the command, so the
                // binding walks up the logical tree to the nearest ItemsControl and reads the
                // command from that control's DataContext.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveQualityCertificationCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                        Tree = TreeType.Logical
                    }
                });
                // A binding with no path yields the DataContext itself, so the command receives
                // the certification item for this row.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());

                var removeIcon = new MaterialIcon
                {
                    Kind = (MaterialIconKind)6914,
                    Width = 18,
                    Height = 18
                };
                // A dynamic resource keeps the icon colour in step if the ErrorBrush resource is
                // replaced at runtime, such as on a theme change.
                removeIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
                removeButton.Content = removeIcon;
                grid.Children.Add(removeButton);

                return grid;
            }

            /// <summary>
            /// Makes one material row with type, proportion, hazardous-substances and remove
            /// controls, wired the same way as the certification row.
            /// </summary>
            public static object BuildMaterialRow(IServiceProvider serviceProvider)
            {
                // The two star columns split the spare width evenly between the type and hazardous
                // boxes. For example, with 400 pixels left after the auto columns, each box gets
                // 200.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Margin = new Thickness(0, 2, 0, 2)
                };

                var typeBox = new TextBox
                {
                    Watermark = "Material (Steel...)",
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(typeBox, 0);
                typeBox.Bind(TextBox.TextProperty, new Binding("Type"));
                grid.Children.Add(typeBox);

                // The fixed 80-pixel width sizes the auto column, so the proportion box stays
                // narrow at any window width.
                var proportionBox = new TextBox
                {
                    Watermark = "% ",
                    Width = 80,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(proportionBox, 1);
                proportionBox.Bind(TextBox.TextProperty, new Binding("Proportion"));
                grid.Children.Add(proportionBox);

                var hazardousBox = new TextBox
                {
                    Watermark = "Hazardous substances",
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(hazardousBox, 2);
                hazardousBox.Bind(TextBox.TextProperty, new Binding("HazardousSubstances"));
                grid.Children.Add(hazardousBox);

                var removeButton = new Button
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(6)
                };
                Grid.SetColumn(removeButton, 3);
                // The command is resolved the same way as in the certification row, from the
                // ItemsControl that hosts this row.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveMaterialCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                        Tree = TreeType.Logical
                    }
                });
                // The command receives the material item bound to this row.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());

                var removeIcon = new MaterialIcon
                {
                    Kind = (MaterialIconKind)6914,
                    Width = 18,
                    Height = 18
                };
                removeIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
                removeButton.Content = removeIcon;
                grid.Children.Add(removeButton);

                return grid;
            }
        }
    }
}
