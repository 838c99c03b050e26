/*
 * Builds in code the visual for one event row: a bordered Grid of eight columns whose cells bind
 * to properties of the row's data context. Most columns are text cells made by CreateEventCell,
 * while column 6 holds a badge wrapping the Result text. Brushes, padding and corner radius are
 * bound as dynamic resources, so they follow resource changes at runtime.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace App.Views
{
    public partial class PerimeterProtectionView : UserControl
    {
        private partial class ViewBuilders
        {
            public static object BuildViewContent(IServiceProvider serviceProvider)
            {
                // Only the bottom edge has thickness, so stacked rows are split by one thin line.
                var eventRow = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                BindDynamicResource(eventRow, Decorator.PaddingProperty, "SpacingInput");
                BindDynamicResource(eventRow, Border.BorderBrushProperty, "BorderBrush");

                var columns = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("80,80,100,*,60,100,70,80")
                };
                eventRow.Child = columns;

                columns.Children.Add(CreateEventCell(0, "Time", "TextBrush", true));
                columns.Children.Add(CreateEventCell(1, "Store", "TextSecondaryBrush", true));
                columns.Children.Add(CreateEventCell(2, "Zone", "TextSecondaryBrush", true));
                columns.Children.Add(CreateEventCell(3, "Device", "TextBrush", true));
                // Direction is the only cell without trimming, so text wider than its 60-pixel
                // column gets no ellipsis.
                columns.Children.Add(CreateEventCell(4, "Direction", "TextSecondaryBrush", false));
                columns.Children.Add(CreateEventCell(5, "EventType", "PrimaryBrush", true));

                var resultBadge = new Border
                {
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Grid.SetColumn(resultBadge, 6);
                BindDynamicResource(resultBadge, Border.CornerRadiusProperty, "RadiusMedium");
                // The badge colors come from the success resources whatever the Result value is.
                BindDynamicResource(resultBadge, Border.BackgroundProperty, "StatusSuccessSubtleBackgroundBrush");

                var resultText = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold
                };
                // With no Source set, the path resolves against the inherited DataContext, as in
                // the other cells.
                resultText.Bind(TextBlock.TextProperty, new Binding("Result"));
                BindDynamicResource(resultText, TextBlock.ForegroundProperty, "StatusSuccessSubtleForegroundBrush");
                resultBadge.Child = resultText;
                columns.Children.Add(resultBadge);

                columns.Children.Add(CreateEventCell(7, "Actor", "TextSecondaryBrush", true));

                return eventRow;
            }

            /// <summary>
            /// Places a size-11 TextBlock in the given column, binds its text to the path and its
            /// foreground to the resource key, and adds ellipsis trimming only when asked.
            /// </summary>
            private static TextBlock CreateEventCell(int column, string path, string foregroundKey, bool trimText)
            {
                var cell = new TextBlock
                {
                    FontSize = 11
                };
                Grid.SetColumn(cell, column);
                cell.Bind(TextBlock.TextProperty, new Binding(path));
                BindDynamicResource(cell, TextBlock.ForegroundProperty, foregroundKey);
                if (trimText)
                {
                    cell.TextTrimming = TextTrimming.CharacterEllipsis;
                }
                return cell;
            }

            private static void BindDynamicResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
            {
                target.Bind(property, new DynamicResourceExtension(resourceKey));
            }
        }
    }
}
