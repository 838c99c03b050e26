/*
 * Static builders create fresh Avalonia controls whose text binds by path to "Label" or "Value" on
 * whatever data context they inherit. None of them reads the provider argument. The first two
 * build identical 12-point label text blocks.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace App.Views;

public partial class SignageManagerView : UserControl
{
    private partial class ViewBuilder
    {
        public static object BuildLabelTextBlock(IServiceProvider provider)
        {
            var labelText = new TextBlock();
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelText.FontSize = 12.0;
            return labelText;
        }

        public static object BuildLabelTextBlockCopy(IServiceProvider provider)
        {
            var captionText = new TextBlock();
            captionText.Bind(TextBlock.TextProperty, new Binding("Label"));
            captionText.FontSize = 12.0;
            return captionText;
        }

        /// <summary>
        /// Returns the label stacked above an editable box, 3 units apart, with 6 units of margin
        /// below the pair.
        /// </summary>
        public static object BuildLabelAndValueStack(IServiceProvider provider)
        {
            var stack = new StackPanel
            {
                Spacing = 3.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
            };

            var label = new TextBlock();
            stack.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.FontSize = 12.0;
            // At 0.75 opacity the label is dimmed relative to the value box.
            label.Opacity = 0.75;

            var valueBox = new TextBox();
            stack.Children.Add(valueBox);
            // TextBox.Text binds two-way by default in Avalonia, so typing writes back to Value.
            valueBox.Bind(TextBox.TextProperty, new Binding("Value"));

            return stack;
        }
    }
}
