/*
 * Builds the visual tree for one shift row in code: a tinted icon bubble, a middle column with the
 * title, date and time range, and store and zone, and a right-hand column with the assignment
 * label and a recurrence badge. All text except the dot separators comes from bindings on the
 * inherited data context. Every brush it sets comes from a theme resource binding, so the row
 * follows both data and theme changes. When the service provider's root object is a
 * UserManagementView, taps on the row go to that view's OnShiftItemTapped.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Material.Icons.Avalonia;
using App.Services;
using App.ViewModels;

namespace App.Views;

public partial class UserManagementView : UserControl
{
    private partial class CalendarViewBuilders
    {
        // Builds the row shown for a single shift in the shift list.
        public static object BuildView(IServiceProvider serviceProvider)
        {
            // Binds the property to the resource observable instead of reading the resource once.
            // The brush then resolves from the target's place in the tree and updates when the
            // resource changes, for example on a theme switch.
            static void BindResource(StyledElement target, AvaloniaProperty property, string key)
                => target.Bind(property, target.GetResourceObservable(key));

            // The root object is the markup object that owns this content. If it is absent, or is
            // not a UserManagementView, view stays null and the row is built without a tap
            // handler.
            var rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            var view = rootProvider?.RootObject as UserManagementView;

            var row = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            BindResource(row, Border.BorderBrushProperty, "BorderBrush");
            if (view != null)
            {
                // Listening for Bubble as well as Direct lets taps on any child, such as the text
                // or the icon, reach the row's handler.
                row.AddHandler(InputElement.TappedEvent, view.OnShiftItemTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }

            // Three columns: a fixed 40-pixel column for the 36-pixel bubble, a star column that
            // takes the leftover width so long text trims, and an auto column sized to the
            // assignment side.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(40, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            row.Child = grid;

            // Icon bubble
            var iconBubble = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconBubble, 0);
            // The Opacity of 0.12 makes the primary color a faint tint behind the icon. The color
            // is looked up through iconBubble, so it resolves once the bubble is in the tree.
            var bubbleBrush = new SolidColorBrush { Opacity = 0.12 };
            bubbleBrush.Bind(SolidColorBrush.ColorProperty, iconBubble.GetResourceObservable("PrimaryColor"));
            iconBubble.Background = bubbleBrush;

            var shiftIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.CalendarClock,
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(shiftIcon, TemplatedControl.ForegroundProperty, "PrimaryBrush");
            iconBubble.Child = shiftIcon;
            grid.Children.Add(iconBubble);

            // Details
            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Bindings without a source resolve against the data context the row inherits, so
            // every bound name here must exist on the item placed in this row.
            title.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
            details.Children.Add(title);

            var timeLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            details.Children.Add(timeLine);

            var date = new TextBlock { FontSize = 11 };
            date.Bind(TextBlock.TextProperty, new Binding("Date"));
            BindResource(date, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            timeLine.Children.Add(date);

            var timeSeparator = new TextBlock { Text = "·", FontSize = 11 };
            BindResource(timeSeparator, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            timeLine.Children.Add(timeSeparator);

            var timeRange = new TextBlock { FontSize = 11 };
            BindResource(timeRange, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // The two values are formatted into one string, so StartTime 09:00 and EndTime 17:00
            // appear as "09:00 – 17:00".
            timeRange.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} – {1}",
                Bindings =
                {
                    new Binding("StartTime"),
                    new Binding("EndTime")
                }
            });
            timeLine.Children.Add(timeRange);

            var placeLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            details.Children.Add(placeLine);

            var store = new TextBlock
            {
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            store.Bind(TextBlock.TextProperty, new Binding("DisplayStore"));
            BindResource(store, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            placeLine.Children.Add(store);

            var zoneSeparator = new TextBlock { Text = "·", FontSize = 10 };
            BindResource(zoneSeparator, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // The separator uses the same IsNotNullOrEmpty test as the zone text. When ZoneName is
            // null or empty, both are hidden, and the store name shows without a dangling dot.
            zoneSeparator.Bind(Visual.IsVisibleProperty, new Binding("ZoneName") { Converter = StringConverters.IsNotNullOrEmpty });
            placeLine.Children.Add(zoneSeparator);

            var zone = new TextBlock
            {
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            zone.Bind(TextBlock.TextProperty, new Binding("ZoneName"));
            BindResource(zone, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // Hiding the zone text as well keeps the StackPanel's 6-pixel spacing from leaving a
            // gap after the store when there is no zone.
            zone.Bind(Visual.IsVisibleProperty, new Binding("ZoneName") { Converter = StringConverters.IsNotNullOrEmpty });
            placeLine.Children.Add(zone);

            // Assignment and recurrence
            var side = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(side, 2);
            grid.Children.Add(side);

            var assigned = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            assigned.Bind(TextBlock.TextProperty, new Binding("DisplayAssigned"));
            BindResource(assigned, TextBlock.ForegroundProperty, "PrimaryBrush");
            side.Children.Add(assigned);

            var recurrenceBadge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The whole badge, icon included, shows only while ShowRecurrenceBadge is true. This
            // relies on the bound value being a boolean.
            recurrenceBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowRecurrenceBadge"));
            BindResource(recurrenceBadge, Border.BackgroundProperty, "AccentBrush");

            var recurrenceIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Repeat,
                Width = 12,
                Height = 12
            };
            BindResource(recurrenceIcon, TemplatedControl.ForegroundProperty, "TextOnPrimaryBrush");
            recurrenceBadge.Child = recurrenceIcon;
            side.Children.Add(recurrenceBadge);

            // The outer Border is returned as the row's root. Its tap handler and the inherited
            // data context both attach at this level.
            return row;
        }
    }
}
