/*
 * Builds in code the visual tree for one debug-log entry: a padded, rounded border around a
 * two-row grid. The first row holds a filled tag with the direction label, then the direction
 * symbol and the message type. The second row spans the grid with the timestamp and detail. Text
 * comes from bindings resolved against the returned control's data context, and colours and radius
 * come from dynamic resources, so theme switches apply without rebuilding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace App.Views;

/// <summary>
/// Diagnostic log panel. Each message entry shows a direction tag, a direction
/// symbol and the message type, with the timestamp and detail on a second line.
/// </summary>
public partial class DebugLogView : UserControl
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Comma-separated fallback list: the first available family is used, shared by the three
        /// monospace text blocks.
        /// </summary>
        private const string MonospaceFonts = "Consolas,Courier New,monospace";

        /// <summary>
        /// The caller must give the returned root a data context exposing DirectionLabel,
        /// DirectionSymbol, MessageType, TimestampText and Detail, since every text binding names
        /// one of these paths.
        /// </summary>
        public static object BuildContent2(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(8, 6, 8, 6)
            };
            // The dynamic resource is resolved once the border is attached to a tree with
            // resources, and it is re-resolved when the resource changes.
            root.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));

            // The tag and symbol columns size to their content, and the star column takes what
            // remains, which bounds the message type so its ellipsis trimming can take effect.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
            };
            root.Child = grid;

            var directionTag = new Border
            {
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetRow(directionTag, 0);
            Grid.SetColumn(directionTag, 0);
            directionTag.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));
            directionTag.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));

            var directionLabel = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                FontFamily = new FontFamily(MonospaceFonts)
            };
            // This binding has no explicit source, so it reads the DataContext inherited from the
            // root.
            directionLabel.Bind(TextBlock.TextProperty, new Binding("DirectionLabel"));
            directionLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));
            directionTag.Child = directionLabel;
            grid.Children.Add(directionTag);

            var directionSymbol = new TextBlock
            {
                FontFamily = new FontFamily(MonospaceFonts),
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetRow(directionSymbol, 0);
            Grid.SetColumn(directionSymbol, 1);
            directionSymbol.Bind(TextBlock.TextProperty, new Binding("DirectionSymbol"));
            directionSymbol.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            grid.Children.Add(directionSymbol);

            var messageType = new TextBlock
            {
                FontFamily = new FontFamily(MonospaceFonts),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(messageType, 0);
            Grid.SetColumn(messageType, 2);
            messageType.Bind(TextBlock.TextProperty, new Binding("MessageType"));
            messageType.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            grid.Children.Add(messageType);

            // Column 0 with a span of 3 lets this second line run under the tag and symbol rather
            // than only under the message type.
            var summary = new TextBlock
            {
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(summary, 1);
            Grid.SetColumn(summary, 0);
            Grid.SetColumnSpan(summary, 3);
            summary.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // Joins both values with two spaces, so a timestamp of "10:15:02" and a detail of
            // "len=4" display as "10:15:02  len=4".
            summary.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0}  {1}",
                Bindings =
                {
                    new Binding("TimestampText"),
                    new Binding("Detail")
                }
            });
            grid.Children.Add(summary);

            return root;
        }
    }
}
