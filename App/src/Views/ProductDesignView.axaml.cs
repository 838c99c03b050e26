/*
 * Builds in code the item templates for two option lists: a wrap panel of colour swatches and a
 * wrap panel of small text buttons. Each button binds to its item, taking Choose as its command
 * and Text as what it shows.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;

namespace App.Views
{
    public partial class ProductDesignView : UserControl
    {
        private class ProductDesignViewBuilders
        {
            // Items panel for the colour swatches.
            public static object BuildWrapPanelRoot(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            // A colour option: a 20×20 swatch filled with the choice's colour text.
            public static object BuildSwatchButton(IServiceProvider serviceProvider)
            {
                var swatch = new Button();
                swatch.Classes.Add("swatch");
                // The swatch shows no text, so the automation name gives screen readers its label
                // from Text.
                swatch.Bind(Button.CommandProperty, new Binding("Choose"));
                swatch.Bind(AutomationProperties.NameProperty, new Binding("Text"));

                var border = new Border();
                swatch.Content = border;
                border.Width  = 20;
                border.Height = 20;
                // The colour text must be a value the binding can convert to a brush, such as
                // "#FF0000".
                border.Bind(Border.BackgroundProperty, new Binding("Text"));
                // Following the resource rather than reading it once keeps the outline in step
                // when the BorderBrush resource changes.
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));
                border.BorderThickness = new Thickness(1);
                return swatch;
            }

            // Items panel for the text options.
            public static object BuildWrapPanelRootAlternate(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            // A text option shown as a small secondary button.
            public static object BuildSecondaryButton(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("secondary");
                // Right and bottom margins only, so wrapped buttons get 6-pixel gaps without an
                // offset at the panel's left or top edge.
                button.Margin   = new Thickness(0, 0, 6, 6);
                button.Padding  = new Thickness(10, 4, 10, 4);
                button.FontSize = 12;
                button.Bind(Button.CommandProperty, new Binding("Choose"));
                button.Bind(ContentControl.ContentProperty, new Binding("Text"));
                return button;
            }
        }
    }
}
