/*
 * Builds small Avalonia controls whose properties are bound by path to the inherited data context:
 * text blocks that show "Label" or "Heading", a horizontal wrap panel, and a checkbox that shows
 * "Heading" and is tied to "IsSelected". Each builder ignores its service provider and returns a
 * new control as object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    private partial class ContentBuilder
    {
        public static object BuildLabelText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The path is resolved against the TextBlock's inherited DataContext when the control
            // is attached.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            return textBlock;
        }

        public static object BuildHeadingText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Heading"));
            return textBlock;
        }

        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            // Horizontal orientation places children left to right and starts a new row when width
            // runs out.
            var wrapPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            return wrapPanel;
        }

        public static object BuildSelectionCheckBox(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox();
            // IsChecked binds two-way by default, so ticking the box writes back to IsSelected.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Heading"));
            checkBox.FontSize = 12;
            // The margin is only on the right, so neighbouring items sit 16 units apart with no
            // gap before the first one.
            checkBox.Margin = new Thickness(0, 0, 16, 0);
            return checkBox;
        }
    }
}
