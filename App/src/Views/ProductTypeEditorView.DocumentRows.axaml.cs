/*
 * Builds, in code, the visual trees for two kinds of editable list rows: a document row with type,
 * language, title and URL text boxes, and a regulatory-compliance row with a single name box. Each
 * also gets a remove button. Both builders use two shared helpers. One places a text box in a grid
 * cell and binds its text to a path on the row's data context. The other makes a trash-icon button
 * whose command lives on the enclosing ItemsControl's data context and whose parameter is the row
 * item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace App.Views;

public partial class ProductTypeEditorView : UserControl
{
    private partial class ViewMarkupBuilder
    {
        /// <summary>
        /// Returns a bordered grid with two rows and three columns: Type and Language sit in row 0,
        /// Title and Url in row 1, and the remove button occupies the Auto column.
        /// </summary>
        public static object BuildBorderRoot(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8)
            };
            // Bound rather than assigned, so the bottom divider follows the "BorderBrush" resource
            // as it resolves and whenever it changes.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            border.Child = grid;

            grid.Children.Add(CreateTextBox("Type", "Type (Brochure, UserManual...)", 0, 0, new Thickness(0, 0, 8, 4)));
            grid.Children.Add(CreateTextBox("Language", "Language (en)", 0, 1, new Thickness(0, 0, 8, 4)));

            var removeButton = CreateRemoveButton("RemoveDocumentCommand");
            grid.Children.Add(removeButton);
            Grid.SetRow(removeButton, 0);
            Grid.SetColumn(removeButton, 2);
            // Spanning both rows keeps the button beside the whole two-row entry instead of only
            // the first row.
            Grid.SetRowSpan(removeButton, 2);

            grid.Children.Add(CreateTextBox("Title", "Title", 1, 0, new Thickness(0, 0, 8, 0)));
            grid.Children.Add(CreateTextBox("Url", "URL", 1, 1, new Thickness(0, 0, 8, 0)));

            return border;
        }

        /// <summary>
        /// A single-row layout: the name box stretches in column 0, the remove button sits in the
        /// Auto column 1, and both stay in the default row 0.
        /// </summary>
        public static object BuildGridRoot(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            grid.Children.Add(CreateTextBox("ComplianceName", "e.g. EN 1143-1", 0, 0, new Thickness(0, 0, 8, 0)));

            var removeButton = CreateRemoveButton("RemoveRegulatoryComplianceCommand");
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 1);

            return grid;
        }

        private static TextBox CreateTextBox(string path, string watermark, int row, int column, Thickness margin)
        {
            var textBox = new TextBox
            {
                Watermark = watermark,
                Margin = margin
            };
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, column);
            // The path resolves against the text box's DataContext, so each row reads and writes
            // its own item's property.
            textBox.Bind(TextBox.TextProperty, new Binding(path));
            return textBox;
        }

        private static Button CreateRemoveButton(string commandName)
        {
            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6)
            };
            // The row's DataContext is the item, so the command is sought on the nearest
            // ItemsControl ancestor's DataContext, giving for example
            // "DataContext.RemoveDocumentCommand".
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less binding passes the button's own DataContext, the row item, telling the
            // command which entry to remove.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.TrashCanOutline,
                Width = 18,
                Height = 18
            };
            // Colors the trash icon from the "ErrorBrush" resource, using the same
            // resource-observable binding as the border brush.
            icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("ErrorBrush"));
            button.Content = icon;

            return button;
        }
    }
}
