#pragma warning disable CA1416
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using App.ViewModels;

namespace App.Views;

public partial class ProductManagerView : UserControl
{
    private partial class ContentBuilder
    {
        // Category card: icon, title with published badge, description, count label, edit and delete buttons.
        public static object BuildLayout(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Resource lookups are live: they resolve when the card joins a tree that defines the
            // key, and they update if that resource changes.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundBrush"));
            card.Bind(Border.BoxShadowProperty, card.GetResourceObservable("CompatibilityCardShadow"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto")
            };
            card.Child = grid;

            var categoryIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Shape,
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(categoryIcon, 0);
            categoryIcon.Bind(TemplatedControl.ForegroundProperty, categoryIcon.GetResourceObservable("TextSecondaryBrush"));
            grid.Children.Add(categoryIcon);

            var textPanel = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            textPanel.Children.Add(headerPanel);

            var titleText = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextBrush"));
            headerPanel.Children.Add(titleText);

            // Sits beside the title in the horizontal header and is shown only while Published is
            // true. The "count" style class gives it the same badge look as the count label.
            var publishedBadge = new Border();
            publishedBadge.Classes.Add("count");
            publishedBadge.Bind(Visual.IsVisibleProperty, new Binding("Published"));
            headerPanel.Children.Add(publishedBadge);

            var publishedText = new TextBlock
            {
                Text = "Published",
                FontSize = 11
            };
            publishedText.Bind(TextBlock.ForegroundProperty, publishedText.GetResourceObservable("TextSecondaryBrush"));
            publishedBadge.Child = publishedText;

            var descriptionText = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextSecondaryBrush"));
            // Hidden when Description is null or empty, so cards without one show no blank line
            // under the title. The ellipsis trimming cuts long text to fit the width of the star
            // column.
            descriptionText.Bind(Visual.IsVisibleProperty, new Binding("Description")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            textPanel.Children.Add(descriptionText);

            // Shows CountLabel as ready-made text; the card does no counting or formatting itself.
            var countBadge = new Border();
            Grid.SetColumn(countBadge, 2);
            countBadge.Classes.Add("count");
            grid.Children.Add(countBadge);

            var countText = new TextBlock
            {
                FontSize = 12
            };
            countText.Bind(TextBlock.TextProperty, new Binding("CountLabel"));
            countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("TextSecondaryBrush"));
            countBadge.Child = countText;

            var editButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            Grid.SetColumn(editButton, 3);
            // The card's DataContext is the item, so this binding climbs to the first ItemsControl
            // ancestor and reads EditCategoryCommand from that control's DataContext. Outside an
            // ItemsControl, no command is found and the button has none.
            editButton.Bind(Button.CommandProperty, new Binding("DataContext.EditCategoryCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
            // The parameter is the item's Model property, not the item itself, so the command
            // handler receives that object.
            editButton.Bind(Button.CommandParameterProperty, new Binding("Model"));
            editButton.Bind(TemplatedControl.PaddingProperty, editButton.GetResourceObservable("SpacingSmall"));
            ToolTip.SetTip(editButton, "Edit");
            grid.Children.Add(editButton);

            var editIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Pencil,
                Width = 18,
                Height = 18
            };
            editIcon.Bind(TemplatedControl.ForegroundProperty, editIcon.GetResourceObservable("PrimaryBrush"));
            editButton.Content = editIcon;

            var deleteButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            Grid.SetColumn(deleteButton, 4);
            // Uses the same ancestor lookup as the edit button, but binds DeleteCategoryCommand
            // and passes the same Model parameter.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCategoryCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
            deleteButton.Bind(Button.CommandParameterProperty, new Binding("Model"));
            deleteButton.Bind(TemplatedControl.PaddingProperty, deleteButton.GetResourceObservable("SpacingSmall"));
            ToolTip.SetTip(deleteButton, "Delete");
            grid.Children.Add(deleteButton);

            var deleteIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.TrashCanOutline,
                Width = 18,
                Height = 18
            };
            deleteIcon.Bind(TemplatedControl.ForegroundProperty, deleteIcon.GetResourceObservable("ErrorBrush"));
            deleteButton.Content = deleteIcon;

            // The bindings stay inert until a DataContext reaches the card, which happens wherever
            // the caller places the returned tree.
            return card;
        }
    }
}
#pragma warning restore CA1416
