/*
 * Builds, in code, the visual tree for one store row: a full-width button containing a bordered
 * three-column grid with a tinted round icon, the store's name and address, and a delete button.
 * Both buttons take their commands from the nearest ItemsControl ancestor's data context and pass
 * the row's own data context as the parameter, so the row is meant to be generated once per item
 * of such a list. Colours and padding come from resource lookups that update when resources
 * change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class MyProfileView : UserControl
{
    private partial class ProfileLayoutBuilder
    {
        public static object BuildLayout(IServiceProvider? serviceProvider)
        {
            var storeButton = new Button();
            // The row's DataContext is the store item, so the command is looked up on the nearest
            // ItemsControl's DataContext rather than on the item itself.
            storeButton.Bind(Button.CommandProperty, new Binding("DataContext.EditStoreCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
            // A path-less Binding yields the whole DataContext, so the command receives the store
            // item being shown.
            storeButton.Bind(Button.CommandParameterProperty, new Binding());
            // Transparent background, zero border, zero padding and stretching hide the button's
            // own chrome so the entire row acts as one click target.
            storeButton.Background = Brushes.Transparent;
            storeButton.BorderThickness = new Thickness(0);
            storeButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            storeButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            storeButton.Padding = new Thickness(0);
            storeButton.CornerRadius = new CornerRadius(0);
            storeButton.Cursor = new Cursor(StandardCursorType.Hand);

            var rowBorder = new Border();
            storeButton.Content = rowBorder;
            rowBorder.Padding = new Thickness(12, 10, 12, 10);
            // GetResourceObservable pushes a new value whenever the resource changes, so the
            // divider colour follows theme switches.
            rowBorder.Bind(Border.BorderBrushProperty, rowBorder.GetResourceObservable("BorderBrush"));
            // Only the bottom edge is drawn, giving a separator line between stacked rows.
            rowBorder.BorderThickness = new Thickness(0, 0, 0, 1);

            var rowGrid = new Grid();
            rowBorder.Child = rowGrid;
            // Column 0 is a fixed 40 for the icon, column 1 (star) takes the remaining width for
            // text, and column 2 sizes to the delete button.
            rowGrid.ColumnDefinitions = new ColumnDefinitions("40,*,Auto");

            var iconPanel = new Panel();
            rowGrid.Children.Add(iconPanel);
            Grid.SetColumn(iconPanel, 0);
            iconPanel.Width = 36;
            iconPanel.Height = 36;
            iconPanel.VerticalAlignment = VerticalAlignment.Center;

            var iconBackground = new Border();
            iconPanel.Children.Add(iconBackground);
            iconBackground.Bind(Border.BackgroundProperty, iconBackground.GetResourceObservable("PrimaryBrush"));
            // Opacity applies to this Border alone, so the primary colour shows as a faint
            // backdrop while the icon drawn above it stays fully opaque.
            iconBackground.Opacity = 0.12;
            // A radius of 18 on a 36 by 36 box is half the side, which makes the backdrop a
            // circle.
            iconBackground.CornerRadius = new CornerRadius(18);
            iconBackground.Width = 36;
            iconBackground.Height = 36;

            var storeIcon = new MaterialIcon();
            iconPanel.Children.Add(storeIcon);
            storeIcon.Kind = MaterialIconKind.Store;
            storeIcon.Width = 18;
            storeIcon.Height = 18;
            storeIcon.HorizontalAlignment = HorizontalAlignment.Center;
            storeIcon.VerticalAlignment = VerticalAlignment.Center;
            storeIcon.Bind(MaterialIcon.ForegroundProperty, storeIcon.GetResourceObservable("TextSecondaryBrush"));

            var textPanel = new StackPanel();
            rowGrid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 1);
            textPanel.VerticalAlignment = VerticalAlignment.Center;
            textPanel.Spacing = 2;
            textPanel.Margin = new Thickness(4, 0, 8, 0);

            var nameText = new TextBlock();
            textPanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontSize = 14;
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextBrush"));
            // Ellipsis trimming keeps a long name inside the star column instead of widening the
            // row.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var addressText = new TextBlock();
            textPanel.Children.Add(addressText);
            addressText.Bind(TextBlock.TextProperty, new Binding("Address"));
            addressText.FontSize = 12;
            addressText.Bind(TextBlock.ForegroundProperty, addressText.GetResourceObservable("TextSecondaryBrush"));
            addressText.TextTrimming = TextTrimming.CharacterEllipsis;

            var deleteButton = new Button();
            rowGrid.Children.Add(deleteButton);
            Grid.SetColumn(deleteButton, 2);
            // Same ancestor lookup as the edit command, but resolving DeleteStoreCommand.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteStoreCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            deleteButton.Background = Brushes.Transparent;
            deleteButton.BorderThickness = new Thickness(0);
            // Padding is taken from the SpacingSmall resource rather than a fixed Thickness.
            deleteButton.Bind(Button.PaddingProperty, deleteButton.GetResourceObservable("SpacingSmall"));
            deleteButton.VerticalAlignment = VerticalAlignment.Center;
            deleteButton.Cursor = new Cursor(StandardCursorType.Hand);

            var deleteIcon = new MaterialIcon();
            deleteButton.Content = deleteIcon;
            deleteIcon.Kind = MaterialIconKind.Delete;
            deleteIcon.Width = 18;
            deleteIcon.Height = 18;
            deleteIcon.Bind(MaterialIcon.ForegroundProperty, deleteIcon.GetResourceObservable("ErrorBrush"));

            // The outer button is the row's root; every other element is reachable only through
            // its Content.
            return storeButton;
        }
    }
}
