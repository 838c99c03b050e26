/*
 * Defines the assist section control, whose constructor loads its markup, and a nested builder
 * that creates a highlight editor row in code instead of markup. BuildTree returns a bordered
 * two-row grid. The top row holds name, price, old price and unit fields. The bottom row holds
 * description, emoji and badge fields. A remove button spans both rows. Every field binds to the
 * row's inherited DataContext, so the row edits whatever item it is given. The remove button
 * reaches up to the enclosing ItemsControl to find its command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using Material.Icons.Avalonia;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;

namespace App.Views;

/// <summary>The assist page's services and FAQ rows (PageEditorView.AssistSection.axaml), hosted by the page editor.</summary>
public partial class PageEditorAssistSection : UserControl
{
    /// <summary>
    /// Loads the companion markup; controls declared there exist only after this call.
    /// </summary>
    public PageEditorAssistSection() => InitializeComponent();
}

public partial class PageEditorView : UserControl
{
    /// <summary>
    /// Builds the editor row for a single weekly highlight.
    /// </summary>
    private static partial class PageEditorViewBuilder
    {
        /// <summary>
        /// The row only removes items when it sits inside an ItemsControl whose DataContext exposes
        /// RemoveHighlightCommand; otherwise the button's command binding stays unresolved.
        /// </summary>
        public static object BuildTree(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8),
            };
            // Binding to the resource observable rather than reading it once lets the separator
            // brush follow theme changes once the border joins the visual tree.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

            // One flexible column for the name, three fixed 90-pixel columns, and an Auto column
            // sized to the remove button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,90,90,90,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
            };
            border.Child = grid;

            // The right margin of 8 spaces the columns, and the extra 4 below the top row
            // separates the two rows.
            var topMargin = new Thickness(0, 0, 8, 4);
            var bottomMargin = new Thickness(0, 0, 8, 0);

            grid.Children.Add(CreateField("Name", "Name", 0, 0, topMargin));
            grid.Children.Add(CreateField("Price", "299,90", 0, 1, topMargin));
            grid.Children.Add(CreateField("OldPrice", "Old price", 0, 2, topMargin));
            grid.Children.Add(CreateField("Unit", "/kg", 0, 3, topMargin));

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetRow(removeButton, 0);
            Grid.SetColumn(removeButton, 4);
            Grid.SetRowSpan(removeButton, 2);
            removeButton.Classes.Add("remove");
            removeButton.Bind(
                Button.CommandProperty,
                new Binding("DataContext.RemoveHighlightCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                    },
                }
            );
            // An empty Binding passes the row's own DataContext, the highlight item itself, as the
            // command parameter.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.TrashCanOutline,
                Width = 18,
                Height = 18,
            };
            removeButton.Content = icon;
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("ErrorBrush"));

            grid.Children.Add(CreateField("Desc", "Short description", 1, 0, bottomMargin));
            grid.Children.Add(CreateField("Emoji", "🥩", 1, 1, bottomMargin));

            // Row 1 has only three fields, so the badge spans columns 2 and 3 to fill the space
            // under old price and unit.
            var badge = CreateField("Badge", "Badge (Ukens kupp)", 1, 2, bottomMargin);
            Grid.SetColumnSpan(badge, 2);
            grid.Children.Add(badge);

            return border;
        }

        /// <summary>
        /// Because TextBox.Text binds two-way by default, edits write back to the named property of
        /// the row's item.
        /// </summary>
        private static TextBox CreateField(
            string path,
            string watermark,
            int row,
            int column,
            Thickness margin
        )
        {
            var textBox = new TextBox { Watermark = watermark, Margin = margin };
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, column);
            textBox.Bind(TextBox.TextProperty, new Binding(path));
            return textBox;
        }
    }
}
