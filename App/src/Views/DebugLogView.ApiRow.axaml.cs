/*
 * Builds the Avalonia controls for a debug log entry in code. BuildLogText gives a single wrapping
 * monospace line bound to DisplayText. BuildLogPanel gives a two-row card showing Method,
 * ShortUrl, StatusCode and TimestampSummary. Every binding is a path with no source, so values
 * come from the DataContext the returned control inherits where it is placed. Colors and corner
 * radii are bound through BindResource to named resources rather than fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace App.Views;

public partial class DebugLogView : UserControl
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Returns the TextBlock typed as object. Only its Text and Foreground are bound; font,
        /// size, wrapping and padding are fixed here.
        /// </summary>
        public static object BuildLogText(IServiceProvider serviceProvider)
        {
            var logText = new TextBlock
            {
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                FontSize = 11d,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(4d, 2d, 4d, 2d)
            };
            logText.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            BindResource(logText, TextBlock.ForegroundProperty, "TextBrush");
            return logText;
        }

        public static object BuildLogPanel(IServiceProvider serviceProvider)
        {
            var panel = new Border
            {
                Padding = new Thickness(8d, 6d, 8d, 6d)
            };
            BindResource(panel, Border.CornerRadiusProperty, "RadiusSmall");

            // Row 0 holds the method badge in column 0, the URL in column 1 and the status code in
            // column 2. The star column gives the URL whatever width the two Auto columns leave.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            panel.Child = grid;

            // The badge's right margin of 8 separates it from the URL, and its primary-colored
            // background is paired with TextOnPrimaryBrush on the text inside it.
            var methodBadge = new Border
            {
                Padding = new Thickness(6d, 2d, 6d, 2d),
                Margin = new Thickness(0d, 0d, 8d, 0d)
            };
            Grid.SetRow(methodBadge, 0);
            Grid.SetColumn(methodBadge, 0);
            BindResource(methodBadge, Border.CornerRadiusProperty, "RadiusSmall");
            BindResource(methodBadge, Border.BackgroundProperty, "PrimaryBrush");
            grid.Children.Add(methodBadge);

            var methodText = new TextBlock
            {
                FontSize = 10d,
                FontWeight = FontWeight.Bold,
                FontFamily = new FontFamily("Consolas,Courier New,monospace")
            };
            methodText.Bind(TextBlock.TextProperty, new Binding("Method"));
            BindResource(methodText, TextBlock.ForegroundProperty, "TextOnPrimaryBrush");
            methodBadge.Child = methodText;

            // Because its column is star-sized, a long URL is cut with an ellipsis instead of
            // pushing the status code out of view.
            var urlText = new TextBlock
            {
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                FontSize = 11d,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(urlText, 0);
            Grid.SetColumn(urlText, 1);
            urlText.Bind(TextBlock.TextProperty, new Binding("ShortUrl"));
            BindResource(urlText, TextBlock.ForegroundProperty, "TextBrush");
            grid.Children.Add(urlText);

            var statusText = new TextBlock
            {
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                FontSize = 11d,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8d, 0d, 0d, 0d)
            };
            Grid.SetRow(statusText, 0);
            Grid.SetColumn(statusText, 2);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusCode"));
            BindResource(statusText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            grid.Children.Add(statusText);

            var timestampText = new TextBlock
            {
                FontSize = 10d,
                Margin = new Thickness(0d, 2d, 0d, 0d)
            };
            Grid.SetRow(timestampText, 1);
            Grid.SetColumn(timestampText, 0);
            // Spanning columns 0 and 1 lets the timestamp run under both the badge and the URL
            // while leaving the status column free.
            Grid.SetColumnSpan(timestampText, 2);
            timestampText.Bind(TextBlock.TextProperty, new Binding("TimestampSummary"));
            BindResource(timestampText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            grid.Children.Add(timestampText);

            return panel;
        }

        /// <summary>
        /// Binds the property to the resource lookup instead of reading the value once, so the
        /// target follows the resource if it changes after the control is built.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
        {
            target.Bind(property, target.GetResourceObservable(resourceKey));
        }
    }
}
