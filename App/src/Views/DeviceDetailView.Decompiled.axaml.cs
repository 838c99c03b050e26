/*
 * Builds a device detail view in code from bindings to data-context properties.
 * InitializeComponent3 either hands the view to a registered initializer or populates it through a
 * fresh root service provider. The nested factory's static methods each return one control. Three
 * of them return single-property text labels. BuildDetailCard assembles a bordered card: a header
 * row with a type label and a date, then a description, then a parts line. Its radius and brushes
 * come from dynamic resources.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using App.Models;
using App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Material.Icons;

namespace App.Views;

public partial class DeviceDetailView : UserControl
{
    private static void InitializeComponent3(DeviceDetailView view)
    {
        // A non-null initializer replaces the default population entirely, and the return stops
        // PopulateComponent from also running on the same view.
        if (initializer != null)
        {
            initializer(view);
            return;
        }
        // Without an initializer, the view is filled using a new root service provider created
        // with no parent provider.
        PopulateComponent(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    private partial class DeviceDetailViewFactory
    {
        /// <summary>
        /// Each label builder returns a bare TextBlock whose text follows one property of whatever
        /// data context it inherits; the service provider argument is not read.
        /// </summary>
        public static object BuildNameLabel(IServiceProvider serviceProvider)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            return label;
        }

        public static object BuildModelLabel(IServiceProvider serviceProvider)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Model"));
            return label;
        }

        /// <summary>
        /// Binds TypeLabel, the same property the card header shows.
        /// </summary>
        public static object BuildStatusLabel(IServiceProvider serviceProvider)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
            return label;
        }

        public static object BuildDetailCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(10, 8, 10, 8)
            };
            // Dynamic resources re-resolve when the theme or resource dictionary changes, unlike
            // fixed values.
            card.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusMedium"));
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BackgroundSecondaryBrush"));

            var content = new StackPanel { Spacing = 2 };
            card.Child = content;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            content.Children.Add(header);

            var typeLabel = new TextBlock();
            header.Children.Add(typeLabel);
            typeLabel.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
            typeLabel.FontSize = 12;
            typeLabel.FontWeight = FontWeight.SemiBold;
            typeLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));

            var dateText = new TextBlock();
            header.Children.Add(dateText);
            dateText.Bind(TextBlock.TextProperty, new Binding("DateText"));
            dateText.FontSize = 11;
            dateText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // Centers the 11-point date against the 12-point type label in the horizontal row.
            dateText.VerticalAlignment = VerticalAlignment.Center;

            var description = new TextBlock();
            content.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.FontSize = 12;
            description.TextWrapping = TextWrapping.Wrap;
            description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));

            var partsText = new TextBlock();
            content.Children.Add(partsText);
            partsText.Bind(TextBlock.TextProperty, new Binding("PartsText"));
            partsText.FontSize = 11;
            partsText.TextWrapping = TextWrapping.Wrap;
            partsText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // The parts line is hidden from layout when HasParts is false, so a card without parts
            // shows no empty line.
            partsText.Bind(Visual.IsVisibleProperty, new Binding("HasParts"));

            return card;
        }
    }
}
