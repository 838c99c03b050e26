using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace App.Views;

public partial class PerimeterProtectionView : UserControl
{
    private partial class ViewBuilders
    {
        /// <summary>
        /// Builds a horizontal row with 6-pixel spacing between children and 12-pixel left and
        /// right margins, returned as object.
        /// </summary>
        public static object BuildHorizontalPanel(IServiceProvider serviceProvider)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(12, 0, 12, 0)
            };
        }

        public static object BuildCommandButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            // A Binding with no path binds to the DataContext itself, so the button shows the item
            // it is generated for.
            button.Bind(ContentControl.ContentProperty, new Binding());
            button.Padding = new Thickness(12, 6, 12, 6);
            button.CornerRadius = new CornerRadius(16);
            button.FontSize = 13;
            button.FontWeight = FontWeight.SemiBold;
            // The button's own DataContext is that item, so the command is found by walking up to
            // the nearest ItemsControl ancestor and reading AddCameraCommand from that control's
            // DataContext; with no ItemsControl above the button, the command stays unset.
            button.Bind(Button.CommandProperty, new Binding("DataContext.AddCameraCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // Passes the item itself as the command argument, so the command receives the entry
            // that was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// Builds the same row layout as BuildHorizontalPanel, using property assignments instead
        /// of an initializer.
        /// </summary>
        public static object BuildHorizontalPanelCopy(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            panel.Spacing = 6;
            panel.Margin = new Thickness(12, 0, 12, 0);
            return panel;
        }

        /// <summary>
        /// Matches BuildCommandButton in content, padding, corner radius and font; only the bound
        /// command differs.
        /// </summary>
        public static object BuildCommandButtonCopy(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Bind(ContentControl.ContentProperty, new Binding());
            button.Padding = new Thickness(12, 6, 12, 6);
            button.CornerRadius = new CornerRadius(16);
            button.FontSize = 13;
            button.FontWeight = FontWeight.SemiBold;
            var ancestor = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            };
            // Resolves RemoveCameraCommand from the enclosing ItemsControl's DataContext, and the
            // item is again passed as the parameter below.
            button.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCameraCommand")
            {
                RelativeSource = ancestor
            });
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }
    }
}
