/*
 * Builds one supplier row in code: a grid with text boxes for the name and certification status,
 * plus a remove button. The row's fields bind to the item in its DataContext. The button's command
 * binds to the enclosing ItemsControl's DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class ProductTypeEditorView : UserControl
{
    private partial class ViewMarkupBuilder
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            // "*,*,Auto" splits leftover width equally between the two text columns, and the
            // button column sizes to its content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var nameBox = new TextBox
            {
                Watermark = "Supplier name",
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(nameBox, 0);
            // Relative bindings resolve against the row's DataContext, so each row must receive an
            // item exposing Name and CertificationStatus.
            nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
            grid.Children.Add(nameBox);

            var certificationBox = new TextBox
            {
                Watermark = "Certification status",
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(certificationBox, 1);
            certificationBox.Bind(TextBox.TextProperty, new Binding("CertificationStatus"));
            grid.Children.Add(certificationBox);

            var removeButton = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6)
            };
            Grid.SetColumn(removeButton, 2);
            // The row's DataContext is the item, so the command is looked up on the ItemsControl
            // ancestor's DataContext instead.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveSupplierCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty Binding passes the row's own DataContext, telling the command which item to
            // remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            var removeIcon = new MaterialIcon
            {
                Kind = (MaterialIconKind)6914,
                Width = 18,
                Height = 18
            };
            // A dynamic resource reference lets the icon colour follow runtime resource changes.
            removeIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
            removeButton.Content = removeIcon;

            grid.Children.Add(removeButton);

            return grid;
        }
    }
}
