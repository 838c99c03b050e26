/*
 * Builds the visual tree for one list row that shows a bound name, an optional contract number and
 * title, and a coloured status badge, and reacts to taps. The static builder gets the view being
 * loaded through the service provider, so taps on every row it builds go to that view's handler.
 * All text and badge colours come from bindings against the row's data context. Brushes and radii
 * are dynamic resources, so they follow resource changes after the row exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class CustomerManagerView : UserControl
    {
        private partial class CustomerManagerLayoutBuilder
        {
            /// <summary>
            /// Returns the row's outer Border as an object. The provider must expose an
            /// IRootObjectProvider whose root is a CustomerManagerView.
            /// </summary>
            public static object BuildContent3(IServiceProvider serviceProvider)
            {
                // If the service is missing, the cast yields null and reading RootObject throws.
                // If the root is some other type, the cast on the next line throws.
                var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
                var view = (CustomerManagerView)rootProvider.RootObject;

                // A fully transparent background, rather than none, makes the whole padded area
                // hit-testable, so taps between the texts still raise Tapped. The border is 1 only
                // at the bottom, which draws a divider under each row.
                var itemBorder = new Border
                {
                    Padding = new Thickness(16d, 10d, 16d, 10d),
                    BorderThickness = new Thickness(0d, 0d, 0d, 1d),
                    Background = new ImmutableSolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                itemBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
                // Including the bubble route means taps on inner elements such as the icon or the
                // texts also reach OnContractItemTapped.
                itemBorder.AddHandler(InputElement.TappedEvent, view.OnContractItemTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                var grid = new Grid();
                // Column 0 is fixed at 36 pixels to hold the 32-pixel icon tile. Column 2 sizes to
                // the status badge, and column 1 takes the remaining width, so a long name is cut
                // off with an ellipsis instead of pushing the badge out.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(36d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
                };
                itemBorder.Child = grid;

                var iconBorder = new Border
                {
                    Width = 32d,
                    Height = 32d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(iconBorder, 0);
                iconBorder.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusMedium"));
                iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BackgroundBrush"));
                grid.Children.Add(iconBorder);

                var icon = new MaterialIcon
                {
                    Kind = (MaterialIconKind)2863,
                    Width = 18d,
                    Height = 18d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));
                iconBorder.Child = icon;

                var textPanel = new StackPanel
                {
                    Spacing = 2d,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8d, 0d, 8d, 0d)
                };
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                var nameText = new TextBlock
                {
                    FontSize = 13d,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // These bindings name no source, so they resolve against the row's DataContext,
                // the item being shown.
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                textPanel.Children.Add(nameText);

                var contractPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4d
                };
                textPanel.Children.Add(contractPanel);

                var contractNumberText = new TextBlock { FontSize = 10d };
                contractNumberText.Bind(TextBlock.TextProperty, new Binding("ContractNumber"));
                contractNumberText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                // The number is hidden when it is null or empty, so a missing number leaves no gap
                // in the horizontal panel.
                contractNumberText.Bind(Visual.IsVisibleProperty, new Binding("ContractNumber") { Converter = StringConverters.IsNotNullOrEmpty });
                contractPanel.Children.Add(contractNumberText);

                var arrowText = new TextBlock
                {
                    Text = "→",
                    FontSize = 10d
                };
                arrowText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                // The arrow depends on ContractTitle, not ContractNumber. With an empty number and
                // title "A", the row shows "→ A". With number "7" and no title, it shows only "7".
                arrowText.Bind(Visual.IsVisibleProperty, new Binding("ContractTitle") { Converter = StringConverters.IsNotNullOrEmpty });
                contractPanel.Children.Add(arrowText);

                var contractTitleText = new TextBlock { FontSize = 10d };
                contractTitleText.Bind(TextBlock.TextProperty, new Binding("ContractTitle"));
                contractTitleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                contractTitleText.Bind(Visual.IsVisibleProperty, new Binding("ContractTitle") { Converter = StringConverters.IsNotNullOrEmpty });
                contractPanel.Children.Add(contractTitleText);

                var statusBorder = new Border
                {
                    CornerRadius = new CornerRadius(10d, 10d, 10d, 10d),
                    Padding = new Thickness(8d, 3d, 8d, 3d),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(statusBorder, 2);
                // The badge's background here and the text foreground below come from two
                // instances of the same converter, both fed the same Status value, so each status
                // gets one paired set of colours.
                statusBorder.Bind(Border.BackgroundProperty, new Binding("Status") { Converter = global::App.Converters.CustomerManagerStatusBrushConverter.BackgroundInstance });
                grid.Children.Add(statusBorder);

                var statusText = new TextBlock
                {
                    FontSize = 10d,
                    FontWeight = FontWeight.SemiBold
                };
                statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
                statusText.Bind(TextBlock.ForegroundProperty, new Binding("Status") { Converter = global::App.Converters.CustomerManagerStatusBrushConverter.ForegroundInstance });
                statusBorder.Child = statusText;

                // Every element built above hangs from this border, which is the only object
                // handed back.
                return itemBorder;
            }
        }
    }
}
