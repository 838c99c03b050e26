/*
 * Builds, in code, the controls for two kinds of item in a device detail view: a label stacked
 * over a smaller value, and a single line of text. Each control's text is bound to a property of
 * the data context it inherits, and its colour comes from a theme resource. The service provider
 * argument is not read.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace App.Views;

public partial class DeviceDetailView : UserControl
{
    private static partial class DeviceDetailViewFactory
    {
        public static object BuildPanelView(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 2, 0, 2)
            };

            var primaryText = new TextBlock
            {
                FontSize = 12
            };
            primaryText.Bind(TextBlock.TextProperty, new Binding("Label"));
            // The brush is found by resource lookup from the control's place in the visual tree,
            // so it resolves once the panel is attached and follows later changes to that
            // resource.
            primaryText.Bind(TextBlock.ForegroundProperty, primaryText.GetResourceObservable("TextBrush"));
            panel.Children.Add(primaryText);

            var secondaryText = new TextBlock
            {
                FontSize = 10
            };
            secondaryText.Bind(TextBlock.TextProperty, new Binding("Value"));
            secondaryText.Bind(TextBlock.ForegroundProperty, secondaryText.GetResourceObservable("TextSecondaryBrush"));
            panel.Children.Add(secondaryText);

            return panel;
        }

        public static object BuildTextView(IServiceProvider serviceProvider)
        {
            var text = new TextBlock
            {
                FontSize = 12
            };
            // This builder reads "DisplayText", while the panel builder reads "Label" and "Value",
            // so the bound item must expose the property that matches its builder.
            text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextBrush"));
            return text;
        }
    }
}
