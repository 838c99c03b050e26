/*
 * Builds, in code, the visual tree for one customer card row and returns its root. A clickable
 * card holds a three-column grid with a fixed icon tile, a stacked title, subtitle and optional
 * detail text, and a status pill. All data bindings use bare property paths, so they resolve
 * against whatever data context the card inherits. The root object from the service provider
 * supplies the view whose tap handler is attached to each card.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using App.Converters;

namespace App.Views;

public partial class CustomerManagerView : UserControl
{
    private partial class CustomerManagerLayoutBuilder
    {
        // -----------------------------------------------------------------------
        // Customer card row — icon, name / details, status pill
        // -----------------------------------------------------------------------
        public static object BuildContent2(IServiceProvider serviceProvider)
        {
            // The provider must expose an IRootObjectProvider whose root is a CustomerManagerView.
            // If it does not, these two lines throw instead of building a row.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (CustomerManagerView)rootProvider.RootObject;

            // A transparent background, unlike a null one, makes the whole padded area
            // hit-testable, so taps on empty space still reach the card. The bottom-only border
            // draws a separator line between stacked rows.
            var card = new Border
            {
                Padding         = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background      = Brushes.Transparent,
                Cursor          = new Cursor(StandardCursorType.Hand),
            };
            card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
            // Listening on Bubble as well as Direct lets taps on the icon or text bubble up from
            // the child controls to the view's handler.
            card.AddHandler(InputElement.TappedEvent, view.OnCardItemTapped,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // The 36-pixel first column fits the 32-pixel icon tile with room to spare. The star
            // column gives the text all remaining width, and the Auto column sizes to the pill's
            // text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(36, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            card.Child = grid;

            // Icon
            var iconHolder = new Border
            {
                Width             = 32,
                Height            = 32,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(iconHolder, 0);
            iconHolder.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusMedium"));
            iconHolder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BackgroundBrush"));
            grid.Children.Add(iconHolder);

            // An 18-pixel icon centred in the 32-pixel tile leaves 7 pixels on each side.
            var icon = new MaterialIcon
            {
                Kind                = (MaterialIconKind)2203,
                Width               = 18,
                Height              = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            iconHolder.Child = icon;

            // Name and details
            var textStack = new StackPanel
            {
                Spacing           = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(8, 0, 8, 0),
            };
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // The star column bounds the title's width, so long names are cut with an ellipsis
            // rather than pushing the pill aside.
            var title = new TextBlock
            {
                FontSize     = 13,
                FontWeight   = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The path resolves against the inherited data context, which is the item this row
            // shows.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            textStack.Children.Add(title);

            var subtitleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 6,
            };
            textStack.Children.Add(subtitleRow);

            var subtitle = new TextBlock { FontSize = 11 };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            subtitleRow.Children.Add(subtitle);

            var detail = new TextBlock { FontSize = 10 };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // The detail line is hidden when Detail is null or empty, so rows without details take
            // no extra line.
            detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
            textStack.Children.Add(detail);

            // Status pill
            var statusPill = new Border
            {
                CornerRadius      = new CornerRadius(10),
                Padding           = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(statusPill, 2);
            // The background and foreground of the pill both come from Status through two
            // converter instances, so each status value maps to a matching colour pair.
            statusPill.Bind(Border.BackgroundProperty,
                new Binding("Status") { Converter = CustomerManagerStatusBrushConverter.BackgroundInstance });
            grid.Children.Add(statusPill);

            var statusText = new TextBlock
            {
                FontSize   = 10,
                FontWeight = FontWeight.SemiBold,
            };
            // The pill shows the Status value as text through the binding's default string
            // conversion.
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            statusText.Bind(TextBlock.ForegroundProperty,
                new Binding("Status") { Converter = CustomerManagerStatusBrushConverter.ForegroundInstance });
            statusPill.Child = statusText;

            // The card is the row's root, and the caller receives it typed as object.
            return card;
        }
    }
}
