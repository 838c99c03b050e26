/*
 * Builds, in code, the row controls for a page editor's menu-entry and way-step lists, each row a
 * bottom-bordered grid of editors bound to one list item. Row fields bind to the item itself,
 * while option lists and remove commands are reached through the data context of the nearest
 * ancestor ItemsControl, so the same editor view model serves every row. The child-page dropdown
 * renders each option with Build_7. Each remove button sends its own row item as the command
 * parameter, so the command knows which entry to drop.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class PageEditorView : UserControl
{
    private partial class PageEditorViewBuilder
    {
        /// <summary>
        /// Shared by both row builders so menu and way-step remove buttons show the same glyph.
        /// </summary>
        private const MaterialIconKind RemoveIconKind = (MaterialIconKind)6914;

        /// <summary>
        /// Lays out two rows: label, child page and remove button on top, and description and icon
        /// key below, all bound to one menu entry.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8)
            };
            // A resource observable rather than a one-time lookup lets the divider brush follow
            // later resource changes, such as a theme switch.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

            // The first column takes the width left after the fixed 180-unit column and the
            // content-sized button column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,180,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            border.Child = grid;

            var labelBox = new TextBox
            {
                Watermark = "Label (Nye biler)",
                Margin = new Thickness(0, 0, 8, 4)
            };
            Grid.SetRow(labelBox, 0);
            Grid.SetColumn(labelBox, 0);
            labelBox.Bind(TextBox.TextProperty, new Binding("LabelNb"));
            grid.Children.Add(labelBox);

            // The right and bottom margins of 8 and 4 space this box from the button column and
            // from the second row.
            var pageBox = new ComboBox
            {
                PlaceholderText = "Child page…",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 8, 4),
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => (Control)Build_7(serviceProvider))
            };
            Grid.SetRow(pageBox, 0);
            Grid.SetColumn(pageBox, 1);
            // The options come from the editor's context, not the row item, since an entry has no
            // list of pages of its own.
            pageBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("$parent[ItemsControl].DataContext.PageOptions"));
            pageBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPage"));
            grid.Children.Add(pageBox);

            var removeButton = new Button();
            Grid.SetRow(removeButton, 0);
            Grid.SetColumn(removeButton, 2);
            // Spanning both rows keeps one remove button level with the whole entry rather than
            // just its first line.
            Grid.SetRowSpan(removeButton, 2);
            removeButton.Classes.Add("remove");
            removeButton.Bind(Button.CommandProperty, new Binding("$parent[ItemsControl].DataContext.RemoveMenuEntryCommand"));
            // An empty binding passes the row's own data context, meaning the entry to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            var removeIcon = new MaterialIcon
            {
                Kind = RemoveIconKind,
                Width = 18,
                Height = 18
            };
            removeIcon.Bind(TemplatedControl.ForegroundProperty, removeIcon.GetResourceObservable("ErrorBrush"));
            removeButton.Content = removeIcon;
            grid.Children.Add(removeButton);

            var descriptionBox = new TextBox
            {
                Watermark = "Short description (optional)",
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetRow(descriptionBox, 1);
            Grid.SetColumn(descriptionBox, 0);
            descriptionBox.Bind(TextBox.TextProperty, new Binding("DescriptionNb"));
            grid.Children.Add(descriptionBox);

            // A minimum prefix length of 0 lets suggestions open on an empty box, and
            // ContainsOrdinal matches case-sensitive substrings anywhere in an option.
            var iconBox = new AutoCompleteBox
            {
                FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                MinimumPrefixLength = 0,
                MaxDropDownHeight = 260,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetRow(iconBox, 1);
            Grid.SetColumn(iconBox, 1);
            iconBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("$parent[ItemsControl].DataContext.IconOptions"));
            // Two-way mode writes typed or picked text back to IconKey, not just displays it.
            iconBox.Bind(AutoCompleteBox.TextProperty, new Binding("IconKey") { Mode = BindingMode.TwoWay });
            grid.Children.Add(iconBox);

            return border;
        }

        /// <summary>
        /// Takes no item parameter, so the title resolves against the data context the dropdown
        /// gives each generated item.
        /// </summary>
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
            return textBlock;
        }

        /// <summary>
        /// A single-line counterpart of Build_6: one step text box and a remove button bound to the
        /// editor's way-step command.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 8)
            };
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

            // The star column gives the step text all width the content-sized button column
            // leaves.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            border.Child = grid;

            var stepBox = new TextBox
            {
                Watermark = "F.eks. Gå rett frem forbi rulletrappen",
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(stepBox, 0);
            stepBox.Bind(TextBox.TextProperty, new Binding("TextNb"));
            grid.Children.Add(stepBox);

            var removeButton = new Button();
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add("remove");
            // Together with the empty parameter binding below, this removes exactly the step shown
            // in this row.
            removeButton.Bind(Button.CommandProperty, new Binding("$parent[ItemsControl].DataContext.RemoveWayStepCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            var removeIcon = new MaterialIcon
            {
                Kind = RemoveIconKind,
                Width = 18,
                Height = 18
            };
            removeIcon.Bind(TemplatedControl.ForegroundProperty, removeIcon.GetResourceObservable("ErrorBrush"));
            removeButton.Content = removeIcon;
            grid.Children.Add(removeButton);

            return border;
        }
    }
}
