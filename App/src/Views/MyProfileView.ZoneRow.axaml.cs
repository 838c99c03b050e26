/*
 * Builds one zone row in code: a bordered container holding a three-column grid with a round
 * tinted icon badge, the zone's name and location, and a delete button. BuildContent creates each
 * control, sets its bindings and adds it to its parent, then returns the outer Border as the row
 * root. The text binds by Name and Location against the row's DataContext. Brushes and the delete
 * padding come from dynamic resources, so they follow theme changes. The delete button reaches
 * DeleteZoneCommand on the enclosing ItemsControl's DataContext and passes the zone itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace App.Views;

public partial class MyProfileView : UserControl
{
    private static partial class ProfileLayoutBuilder
    {
        /// <summary>
        /// The service provider is not read here, and each call builds a fresh control tree, so
        /// rows never share controls.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Dynamic resources are looked up again when the theme's resources change.
            root.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));

            // Column 0 is fixed at 40 to hold the 36-wide badge, column 2 sizes to the delete
            // button, and the star column takes what is left, which bounds the text width so the
            // ellipsis trimming below can take effect.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,Auto")
            };
            root.Child = grid;

            // Round tinted badge holding the zone icon
            var badge = new Panel
            {
                Width = 36,
                Height = 36,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            // The 0.12 opacity tints only this background, because the icon is a sibling in the
            // panel rather than a child of it.
            var badgeBackground = new Border
            {
                Opacity = 0.12,
                CornerRadius = new CornerRadius(18),
                Width = 36,
                Height = 36
            };
            badgeBackground.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            badge.Children.Add(badgeBackground);

            // Centered in the 36 by 36 panel, the 18-wide icon sits (36 - 18) / 2 = 9 units in
            // from each edge, inside the circle that an 18 corner radius makes.
            var badgeIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.MapMarkerRadius,
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badgeIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            badge.Children.Add(badgeIcon);

            // Name and location
            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Margin = new Thickness(4, 0, 8, 0)
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var nameText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            details.Children.Add(nameText);

            // Location sits as a smaller secondary line under the name, and both lines cut with an
            // ellipsis when the star column is narrower than the text.
            var locationText = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            locationText.Bind(TextBlock.TextProperty, new Binding("Location"));
            locationText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            details.Children.Add(locationText);

            // Delete action
            var deleteButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(deleteButton, 2);
            grid.Children.Add(deleteButton);
            // The row's DataContext is the zone itself, so the command is taken from the enclosing
            // ItemsControl's DataContext; this binding only resolves when the row sits inside an
            // ItemsControl whose context exposes DeleteZoneCommand.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteZoneCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
            // An empty binding passes the row's own DataContext, the zone, as the command
            // parameter.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            // SpacingSmall is applied as Padding, so the resource must hold a value that fits a
            // Thickness.
            deleteButton.Bind(TemplatedControl.PaddingProperty, new DynamicResourceExtension("SpacingSmall"));

            var deleteIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.DeleteOutline,
                Width = 18,
                Height = 18
            };
            deleteIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
            deleteButton.Content = deleteIcon;

            // The Border is returned rather than the grid, so the padding and the one-unit bottom
            // rule wrap the whole row, separating it from the next one in the list.
            return root;
        }
    }
}
