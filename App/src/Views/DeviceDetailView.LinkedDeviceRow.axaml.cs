/*
 * Builds one linked-device row in code and returns it as a Border card holding a three-column
 * grid. The owning DeviceDetailView is read from the service provider's root object and, when
 * found, receives taps on the card. Text comes from bindings on the row's data context, and every
 * color comes from a resource binding made through BindResource, so the row follows resource
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace App.Views;

public partial class DeviceDetailView : UserControl
{
    /// <summary>
    /// Builds one row of the linked-devices list: an icon circle, the
    /// nickname and serial stacked, and a configuration status badge.
    /// </summary>
    private partial class DeviceDetailViewFactory
    {
        /// <summary>
        /// Each call creates a new, independent tree and returns it typed as object.
        /// </summary>
        public static object BuildDeviceDetailTree(IServiceProvider serviceProvider)
        {
            var rootProvider = serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            // When no root provider is available or the root is not a DeviceDetailView, view stays
            // null and the row is built without a tap handler.
            var view = rootProvider?.RootObject as DeviceDetailView;

            var card = new Border
            {
                Padding = new Thickness(0, 8),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            BindResource(card, card, Border.BorderBrushProperty, "BorderBrush");
            // Direct plus Bubble routing makes the handler run for taps on the card itself and for
            // taps that bubble up from the icon, text or badge inside it.
            if (view != null)
                card.AddHandler(InputElement.TappedEvent,
                    new EventHandler<TappedEventArgs>(view.LinkedDevice_Tapped),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The icon and badge columns size to their content, and the middle names column takes
            // the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            };
            card.Child = grid;

            // Device icon circle
            var iconCircle = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(16),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            grid.Children.Add(iconCircle);
            Grid.SetColumn(iconCircle, 0);
            // The tint is PrimaryColor at 10% opacity. A brush cannot look up resources itself, so
            // the icon circle acts as the resource owner on the next line.
            var iconBackground = new SolidColorBrush { Opacity = 0.1 };
            BindResource(iconCircle, iconBackground, SolidColorBrush.ColorProperty, "PrimaryColor");
            iconCircle.Background = iconBackground;

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.MapMarker,
                Width = 16, Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            iconCircle.Child = icon;
            BindResource(icon, icon, TemplatedControl.ForegroundProperty, "PrimaryBrush");

            // Nickname + serial stacked
            var names = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(names);
            Grid.SetColumn(names, 1);

            var nickname = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
            };
            names.Children.Add(nickname);
            // A null Nickname shows as "Unknown Device" instead of an empty line.
            nickname.Bind(TextBlock.TextProperty, new Binding("Nickname") { TargetNullValue = "Unknown Device" });
            BindResource(nickname, nickname, TextBlock.ForegroundProperty, "TextBrush");

            var serial = new TextBlock
            {
                FontSize = 11,
            };
            names.Children.Add(serial);
            // A null SerialNumber shows as a dash, which keeps the second line of the stack
            // visible.
            serial.Bind(TextBlock.TextProperty, new Binding("SerialNumber") { TargetNullValue = "—" });
            BindResource(serial, serial, TextBlock.ForegroundProperty, "TextSecondaryBrush");

            // Configuration status badge
            var badge = new Border
            {
                Padding = new Thickness(8, 3),
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(badge);
            Grid.SetColumn(badge, 2);
            // This uses the same tint pattern as the icon circle, at 12% opacity.
            var badgeBackground = new SolidColorBrush { Opacity = 0.12 };
            BindResource(badge, badgeBackground, SolidColorBrush.ColorProperty, "PrimaryColor");
            badge.Background = badgeBackground;

            var status = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
            };
            badge.Child = status;
            // StatusText has no TargetNullValue, so a null value leaves the badge empty.
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            BindResource(status, status, TextBlock.ForegroundProperty, "PrimaryBrush");

            return card;
        }

        /// <summary>
        /// The owner resolves the key, and the target receives the value. Keeping the two separate
        /// lets brushes be bound through the control that hosts them.
        /// </summary>
        private static void BindResource(IResourceHost owner, AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, owner.GetResourceObservable(key));
        }
    }
}
