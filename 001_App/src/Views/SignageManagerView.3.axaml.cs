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
        /// Builds one item card; bindings resolve against whatever DataContext the card later
        /// receives, and serviceProvider is not used here.
        /// </summary>
        public static object BuildView2(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("card");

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
            // The card's DataContext is the signage item, so the command is looked up on the
            // enclosing ItemsControl's DataContext (the screen's view model); outside an
            // ItemsControl the binding finds no source and the button stays without a command.
            editButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenFlowCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A path-less binding passes the card's own DataContext, so the command receives the
            // item being edited.
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            // DynamicResource keeps the corner radius in step with "RadiusSmall" if the theme
            // replaces that resource at runtime.
            editButton.Bind(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));
            grid.Children.Add(editButton);

            return card;
        }

        /// <summary>
        /// Each chip binds its text by path name, so a missing property simply leaves the chip
        /// empty.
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
