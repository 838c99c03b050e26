/*
 * Builds, in code rather than markup, the visual tree for one customer row. The row is a
 * bottom-bordered grid holding an icon tile, a stack with the name and detail lines, and a status
 * badge. BuildView creates each control and wires its bindings. Text binds to Name, Detail and
 * Status on the row's data context. Brushes and the corner radius come from named resources
 * through BindResource, and the badge colours run Status through two converter instances.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using App.Converters;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace App.Views;

public partial class CustomerManagerView : UserControl
{
    private partial class CustomerManagerLayoutBuilder
    {
        /// <summary>
        /// Fixed icon shown in every row's tile, given as a numeric MaterialIconKind value.
        /// </summary>
        private const MaterialIconKind CustomerIconKind = (MaterialIconKind)4340;

        public static object BuildView(IServiceProvider serviceProvider)
        {
            // Only the bottom edge has thickness, so stacked rows are split by a single 1-pixel
            // line.
            var root = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            BindResource(root, Border.BorderBrushProperty, "BorderBrush");

            // The 36-pixel first column fits the 32-pixel icon tile, the star column takes the
            // leftover width and the auto column fits the badge. For example, a 400-pixel row
            // minus 32 pixels of padding leaves 368, and a 60-pixel badge leaves 272 for the text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(36, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            root.Child = grid;

            var iconHost = new Border
            {
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconHost, 0);
            BindResource(iconHost, Border.CornerRadiusProperty, "RadiusMedium");
            BindResource(iconHost, Border.BackgroundProperty, "BackgroundBrush");
            grid.Children.Add(iconHost);

            var icon = new MaterialIcon
            {
                Kind = CustomerIconKind,
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(icon, MaterialIcon.ForegroundProperty, "PrimaryBrush");
            iconHost.Child = icon;

            var textPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            // Ellipsis trimming keeps a long name inside the star column so it cannot push the
            // badge out of view.
            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            textPanel.Children.Add(nameText);

            var detailText = new TextBlock
            {
                FontSize = 11
            };
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            BindResource(detailText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            textPanel.Children.Add(detailText);

            var statusBadge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusBadge, 2);
            // Background and label colour come from the same Status value through separate
            // converters, so a status change restyles the badge as a whole.
            statusBadge.Bind(Border.BackgroundProperty, new Binding("Status")
            {
                Converter = CustomerManagerStatusBrushConverter.BackgroundInstance
            });
            grid.Children.Add(statusBadge);

            var statusText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            // The Status value itself is the badge label, with no converter.
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("Status")
            {
                Converter = CustomerManagerStatusBrushConverter.ForegroundInstance
            });
            statusBadge.Child = statusText;

            // Bindings without a source resolve against the DataContext that the root inherits
            // from wherever the caller places it.
            return root;
        }

        /// <summary>
        /// Binds the property to the resource observable for the key, so the value follows the
        /// resource when it is found or replaced in scope.
        /// </summary>
        private static void BindResource<T>(StyledElement target, StyledProperty<T> property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
