/*
 * Builds in code one notification row for the debug log: a padded, rounded Border holding a
 * three-by-three Grid. The header row has a severity badge, the category and action text, and an
 * icon. Below it sit the request line and the receive time. Every text and visibility binding
 * reads from the DataContext that reaches the returned root. Colors and corner radius come from
 * dynamic resources, so they follow runtime theme changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class DebugLogView : Avalonia.Controls.UserControl
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Each call creates a new, separate control tree, so every row owns its own controls. The
        /// bindings have no source until a DataContext is set on the root or inherited by it.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(8, 6, 8, 6)
            };
            // A dynamic resource is looked up again whenever the RadiusSmall resource changes,
            // unlike a one-time static lookup.
            root.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));

            // The rows are header, request line and timestamp. The first and last columns size to
            // their content and the middle star column takes the rest of the width, so only the
            // category text gets trimmed in the header.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            root.Child = grid;

            var severityBadge = new Border
            {
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetRow(severityBadge, 0);
            Grid.SetColumn(severityBadge, 0);
            severityBadge.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));
            severityBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));

            var severityText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                FontFamily = new FontFamily("Consolas,Courier New,monospace")
            };
            severityText.Bind(TextBlock.TextProperty, new Binding("Severity"));
            severityText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));
            severityBadge.Child = severityText;
            grid.Children.Add(severityBadge);

            var categoryText = new TextBlock
            {
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(categoryText, 0);
            Grid.SetColumn(categoryText, 1);
            categoryText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            // The two values are joined with a slash. For example, Category "Auth" and Action
            // "Login" display as "Auth/Login".
            categoryText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0}/{1}",
                Bindings =
                {
                    new Binding("Category"),
                    new Binding("Action")
                }
            });
            grid.Children.Add(categoryText);

            // The icon kind is set from a numeric enum value.
            var silentIcon = new MaterialIcon
            {
                Kind = (MaterialIconKind)931,
                Width = 14,
                Height = 14,
                Margin = new Thickness(4, 0, 0, 0)
            };
            Grid.SetRow(silentIcon, 0);
            Grid.SetColumn(silentIcon, 2);
            // The icon shows only while Silent is true. Because its column sizes to content, a
            // hidden icon gives its width to the category text.
            silentIcon.Bind(Visual.IsVisibleProperty, new Binding("Silent"));
            silentIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            grid.Children.Add(silentIcon);

            var requestText = new TextBlock
            {
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(requestText, 1);
            Grid.SetColumn(requestText, 0);
            // Spanning all three columns lets the request line use the full row width instead of
            // only the narrow badge column.
            Grid.SetColumnSpan(requestText, 3);
            requestText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // Two spaces separate the method and the URL. For example, "GET" and "/api/items"
            // display as "GET  /api/items".
            requestText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0}  {1}",
                Bindings =
                {
                    new Binding("Method"),
                    new Binding("Url")
                }
            });
            grid.Children.Add(requestText);

            var timeText = new TextBlock
            {
                FontSize = 10,
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(timeText, 2);
            Grid.SetColumn(timeText, 0);
            Grid.SetColumnSpan(timeText, 3);
            // Only the time of day is shown, in 24-hour form with milliseconds, such as
            // 14:05:09.042.
            timeText.Bind(TextBlock.TextProperty, new Binding("ReceivedAt") { StringFormat = "{0:HH:mm:ss.fff}" });
            timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            grid.Children.Add(timeText);

            return root;
        }
    }
}
