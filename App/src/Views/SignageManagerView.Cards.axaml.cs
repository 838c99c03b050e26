/*
 * Builds, in code rather than XAML, two card layouts for the signage manager: a compact card with
 * a name, two chips and an Edit button, and a screen card with an editable name, an online pill,
 * chips, a hint line and an inline delete confirmation. Each card reads its values through
 * bindings on whatever item is its DataContext. Its buttons reach commands on the DataContext of
 * the nearest enclosing ItemsControl and pass the item itself as the command parameter. Pill and
 * CreateChip make the small styled borders the cards share, and their look comes from styles
 * matching the "card", "pill" and "chip" classes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace App.Views;

public partial class SignageManagerView : UserControl
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Builds a compact card for an item exposing Name, ItemCountLabel and Status, with an Edit
        /// button that invokes OpenFlowCommand with that item.
        /// </summary>
        public static object BuildView2(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("card");

            // The star column gives the name and chips all remaining width, while the Auto column
            // sizes the Edit button to its content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            card.Child = grid;

            var infoPanel = new StackPanel { Spacing = 3 };
            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 15
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            infoPanel.Children.Add(nameText);

            var chipPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            infoPanel.Children.Add(chipPanel);

            chipPanel.Children.Add(CreateChip("ItemCountLabel"));
            chipPanel.Children.Add(CreateChip("Status"));

            var editButton = new Button
            {
                Content = "Edit",
                Padding = new Thickness(12, 6, 12, 6)
            };
            Grid.SetColumn(editButton, 1);
            // The card's own DataContext is the list item, so the command is looked up on the
            // DataContext of the nearest ItemsControl ancestor. This resolves only once the card
            // sits in the visual tree under such a control.
            editButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenFlowCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A binding with no path yields the DataContext itself, so the command receives the
            // clicked item.
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            // A dynamic resource keeps the corner radius in step if the RadiusSmall resource is
            // replaced at runtime.
            editButton.Bind(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));
            grid.Children.Add(editButton);

            return card;
        }

        /// <summary>
        /// Builds one screen card: the editable name (saved as typed), online pill, flow, last
        /// contact and telemetry, and the inline delete confirm.
        /// </summary>
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("card");
            var rows = new StackPanel { Spacing = 6 };
            card.Child = rows;

            // The name box takes the remaining width in column 0 by default, and the status pill
            // and Delete button sit in Auto columns to its right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            rows.Children.Add(header);
            var name = new TextBox { Watermark = "Screen name", MaxLength = 120 };
            name.Bind(TextBox.TextProperty, new Binding("EditName"));
            header.Children.Add(name);

            // A Panel stacks its children in one slot. One pill binds to Online and the other to
            // !Online, so for a boolean value only one of them is visible at a time.
            var status = new Panel { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(status, 1);
            status.Children.Add(Pill("Online", "online", "Online"));
            status.Children.Add(Pill("Offline", "offline", "!Online"));
            header.Children.Add(status);

            var delete = new Button { Content = "Delete", Padding = new Thickness(12, 6, 12, 6) };
            Grid.SetColumn(delete, 2);
            delete.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
            // This button only invokes AskDeleteScreenCommand with the item, and removes nothing
            // itself. The confirmation block below shows while the item's IsConfirmingDelete is
            // true.
            delete.Bind(Button.CommandProperty, ParentCommand("AskDeleteScreenCommand"));
            delete.Bind(Button.CommandParameterProperty, new Binding());
            header.Children.Add(delete);

            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            chips.Children.Add(CreateChip("FlowName"));
            chips.Children.Add(CreateChip("LastSeenText"));
            rows.Children.Add(chips);

            var secondary = new TextBlock();
            secondary.Classes.Add("hint");
            secondary.Bind(TextBlock.TextProperty, new Binding("SecondaryLine"));
            rows.Children.Add(secondary);

            // Yes and Cancel both pass the same item, to the list's confirm and cancel commands
            // respectively.
            var confirm = new StackPanel { Spacing = 6 };
            confirm.Bind(Visual.IsVisibleProperty, new Binding("IsConfirmingDelete"));
            var confirmText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            confirmText.Bind(TextBlock.TextProperty, new Binding("DeleteConfirmText"));
            confirm.Children.Add(confirmText);
            var confirmButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var yes = new Button { Content = "Delete", Padding = new Thickness(12, 6, 12, 6) };
            yes.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
            yes.Bind(Button.CommandProperty, ParentCommand("ConfirmDeleteScreenCommand"));
            yes.Bind(Button.CommandParameterProperty, new Binding());
            confirmButtons.Children.Add(yes);
            var no = new Button { Content = "Cancel", Padding = new Thickness(12, 6, 12, 6) };
            no.Bind(Button.CommandProperty, ParentCommand("CancelDeleteScreenCommand"));
            no.Bind(Button.CommandParameterProperty, new Binding());
            confirmButtons.Children.Add(no);
            confirm.Children.Add(confirmButtons);
            rows.Children.Add(confirm);

            return card;
        }

        /// <summary>
        /// Builds a badge with fixed text, tagged "pill" plus statusClass for styling and visible
        /// only while visiblePath is true. For example, Pill("Offline", "offline", "!Online") shows
        /// only when Online is false.
        /// </summary>
        private static Border Pill(string text, string statusClass, string visiblePath)
        {
            var pill = new Border { Child = new TextBlock { Text = text, FontSize = 11 } };
            pill.Classes.Add("pill");
            pill.Classes.Add(statusClass);
            pill.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            return pill;
        }

        /// <summary>The screens list's command, reached through the enclosing ItemsControl.</summary>
        private static Binding ParentCommand(string command) => new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };

        /// <summary>
        /// Builds a small "chip" label whose text is bound to bindingPath on the current item. Both
        /// card layouts use it.
        /// </summary>
        private static Border CreateChip(string bindingPath)
        {
            var chip = new Border();
            chip.Classes.Add("chip");

            var text = new TextBlock { FontSize = 11 };
            text.Bind(TextBlock.TextProperty, new Binding(bindingPath));
            chip.Child = text;

            return chip;
        }
    }
}
