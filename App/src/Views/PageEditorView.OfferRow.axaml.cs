/*
 * Builds, in code, the editor row for one offer item: a bordered grid of text boxes bound to the
 * item's properties, a remove button, and a pair of expiry fields. Item fields bind to the row's
 * own DataContext, while the remove command and the expiry visibility are read from the
 * DataContext of the nearest enclosing ItemsControl. Each call creates a new control tree, so no
 * controls are shared between rows.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class PageEditorView
{
    private partial class PageEditorViewBuilder
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8)
            };
            // Using a dynamic resource lets the bottom divider follow theme or resource changes
            // instead of keeping a one-time lookup.
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));

            // The columns are a flexible field column, two fixed 90-pixel columns and an Auto
            // column for the remove button. Rows 0 to 2 hold the fields and row 3 holds the expiry
            // controls.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,90,90,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
            };
            border.Child = grid;

            grid.Children.Add(CreateField("Name", "Name", 0, 0, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateField("Price", "179,90", 0, 1, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateField("OldPrice", "Old price", 0, 2, new Thickness(0, 0, 8, 4)));

            var removeButton = new Button();
            Grid.SetRow(removeButton, 0);
            Grid.SetColumn(removeButton, 3);
            // Spanning all four rows gives the button the full height of the right-hand column.
            Grid.SetRowSpan(removeButton, 4);
            removeButton.Classes.Add("remove");
            // The row's DataContext is the offer itself, so the command has to come from the
            // ItemsControl's DataContext. The empty Binding below passes the offer as the
            // parameter, so the command knows which item to remove.
            removeButton.Bind(Button.CommandProperty, FromItemsControl("DataContext.RemoveOfferItemCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.TrashCanOutline,
                Width = 18,
                Height = 18
            };
            icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
            removeButton.Content = icon;
            grid.Children.Add(removeButton);

            grid.Children.Add(CreateField("Desc", "Short description", 1, 0, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateField("Unit", "/kg", 1, 1, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateField("Emoji", "🐟", 1, 2, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateField("Place", "Place in store (Fiskedisken)", 2, 0, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateField("Badge", "Badge", 2, 1, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateField("Dept", "Dept slug", 2, 2, new Thickness(0, 0, 8, 4)));

            var expiryGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,188")
            };
            Grid.SetRow(expiryGrid, 3);
            Grid.SetColumn(expiryGrid, 0);
            Grid.SetColumnSpan(expiryGrid, 3);
            // Visibility comes from the list-level DataContext, so every row shows or hides these
            // fields together.
            expiryGrid.Bind(Visual.IsVisibleProperty, FromItemsControl("DataContext.IsExpiryVariant"));
            grid.Children.Add(expiryGrid);

            var bestBefore = new TextBox
            {
                Watermark = "Best before (I dag / I morgen)",
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(bestBefore, 0);
            bestBefore.Bind(TextBox.TextProperty, new Binding("BestBefore"));
            expiryGrid.Children.Add(bestBefore);

            var discount = new TextBox
            {
                Watermark = "−50%",
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(discount, 1);
            discount.Bind(TextBox.TextProperty, new Binding("Discount"));
            expiryGrid.Children.Add(discount);

            // Returning the border rather than the grid keeps the divider and padding in the
            // caller's tree.
            return border;

            // Places a text box at the given cell and binds its Text to the named property of the
            // row's DataContext. For example, ("Price", "179,90", 0, 1, …) puts the price box in
            // the first 90-pixel column of the top row.
            static TextBox CreateField(string path, string watermark, int row, int column, Thickness margin)
            {
                var textBox = new TextBox
                {
                    Watermark = watermark,
                    Margin = margin
                };
                Grid.SetRow(textBox, row);
                Grid.SetColumn(textBox, column);
                textBox.Bind(TextBox.TextProperty, new Binding(path));
                return textBox;
            }

            // The binding walks up from the control to the first ItemsControl ancestor. Until the
            // row is attached beneath one, the binding has no source.
            static Binding FromItemsControl(string path)
            {
                return new Binding(path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                };
            }
        }
    }
}
