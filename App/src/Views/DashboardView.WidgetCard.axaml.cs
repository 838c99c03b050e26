/*
 * Builds in code the control tree for one dashboard widget card, whose plain bindings resolve
 * against the widget item that is the card's data context. BuildContent makes an outer button that
 * serves as the whole clickable card and puts a bordered five-row grid inside it: header, body,
 * stretching spacer, separator and footer. CreateStatusBadge supplies the three coloured status
 * pills, and DashboardBinding reaches commands on the data context of the enclosing ItemsControl.
 * Clicking the card, pressing its action button and choosing the context-menu entry all pass the
 * widget item itself as the command parameter. Colours, radii, shadow and padding are looked up by
 * resource key through BindResource rather than set as fixed values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using App.Localization;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Builds one widget card of the dashboard: a clickable card with icon, title,
    /// status badges, description, optional value and an action button.
    /// </summary>
    private partial class DashboardLayoutBuilder
    {
        /// <summary>
        /// Returns the card button typed as object. The serviceProvider is used only to resolve the
        /// localized header of the remove menu item.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var card = new Button();
            card.Bind(Button.CommandProperty, DashboardBinding("OpenWidgetCommand"));
            // An empty Binding yields the card's own DataContext, so the command receives the
            // widget item rather than the dashboard view model.
            card.Bind(Button.CommandParameterProperty, new Binding());
            card.Margin = new Thickness(0, 0, 8, 8);
            card.Padding = new Thickness(0);
            card.Background = Brushes.Transparent;
            card.BorderThickness = new Thickness(0);
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            card.VerticalContentAlignment = VerticalAlignment.Stretch;
            card.Cursor = new Cursor(StandardCursorType.Hand);
            // Turns off the hold gesture on the card, so a long press does not raise a holding
            // event on it.
            InputElement.SetIsHoldingEnabled(card, false);

            var removeItem = new MenuItem();
            removeItem.Bind(MenuItem.HeaderProperty,
                new LocalizeExtension("Dashboard_RemoveFromDashboard_Tab").ProvideValue(serviceProvider));
            // A ContextMenu is shown in a popup outside the card's visual tree, so an ancestor
            // search started from the menu item would not find the ItemsControl. The command is
            // therefore bound onto the card's Tag, where the search works, and the menu item reads
            // it from there through Source = card.
            card.Bind(Control.TagProperty, DashboardBinding("RemoveWidgetCommand"));
            removeItem.Bind(MenuItem.CommandProperty, new Binding("Tag") { Source = card });
            // The context menu takes its DataContext from the card, so this empty binding again
            // passes the widget item to RemoveWidgetCommand.
            removeItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            card.ContextMenu = new ContextMenu { Items = { removeItem } };

            // The minimum size keeps near-empty cards from collapsing. Clipping keeps children
            // inside the border's rounded corners.
            var frame = new Border
            {
                BorderThickness = new Thickness(1),
                MinWidth = 200,
                MinHeight = 160,
                ClipToBounds = true,
            };
            BindResource(frame, Border.BackgroundProperty, "CardBackgroundBrush");
            BindResource(frame, Border.CornerRadiusProperty, "RadiusLarge");
            BindResource(frame, Border.BorderBrushProperty, "CardBorderBrush");
            BindResource(frame, Border.BoxShadowProperty, "CardShadow");
            BindResource(frame, Decorator.PaddingProperty, "SpacingLarge");
            card.Content = frame;

            // Only the third row is star-sized, so it takes any spare height. For example, when
            // the card is held at MinHeight 160 but its content needs less, the separator and
            // footer stay pinned to the bottom edge.
            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };
            frame.Child = layout;

            // Header: icon, title and status badges
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var icon = new MaterialIcon
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 12, 0),
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
            BindResource(icon, MaterialIcon.ForegroundProperty, "TextSecondaryBrush");
            header.Children.Add(icon);

            var title = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            BindResource(title, TextBlock.ForegroundProperty, "TextBrush");
            header.Children.Add(title);

            // All three badges share one Panel cell and differ only in colours. The IsHealthy,
            // IsWarning and IsError flags decide which ones show; if more than one is true they
            // overlap, and the error badge is drawn on top because it is added last.
            var badges = new Panel();
            Grid.SetColumn(badges, 2);
            badges.Children.Add(CreateStatusBadge("IsHealthy", "SuccessBackgroundBrush", "SuccessBrush"));
            badges.Children.Add(CreateStatusBadge("IsWarning", "WarningBackgroundBrush", "WarningBrush"));
            badges.Children.Add(CreateStatusBadge("IsError", "ErrorBackgroundBrush", "ErrorBrush"));
            header.Children.Add(badges);

            // Body: description and optional value
            var body = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            Grid.SetRow(body, 1);
            layout.Children.Add(body);

            var description = new TextBlock
            {
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            BindResource(description, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            body.Children.Add(description);

            var value = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 4, 0, 0),
            };
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            BindResource(value, TextBlock.ForegroundProperty, "TextBrush");
            // Hides the value line when Value is null or empty, so it takes up no space under the
            // description.
            value.Bind(Visual.IsVisibleProperty, new Binding("Value") { Converter = StringConverters.IsNotNullOrEmpty });
            body.Children.Add(value);

            // Empty filler for the star row, which pushes the separator and footer down.
            var spacer = new Panel();
            Grid.SetRow(spacer, 2);
            layout.Children.Add(spacer);

            var separator = new Rectangle
            {
                Height = 1,
                Opacity = 0.5,
                Margin = new Thickness(0, 12, 0, 12),
            };
            Grid.SetRow(separator, 3);
            BindResource(separator, Shape.FillProperty, "BorderBrush");
            layout.Children.Add(separator);

            // Footer: action button
            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            Grid.SetRow(footer, 4);
            layout.Children.Add(footer);

            var actionButton = new Button
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Height = 36,
                Padding = new Thickness(16, 0, 16, 0),
                MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            actionButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            // Adds the "primary" style class, so styles that select Button.primary apply to this
            // button.
            actionButton.Classes.Add("primary");
            BindResource(actionButton, Button.CornerRadiusProperty, "RadiusSmall");
            // Runs the same command with the same item parameter as clicking the card itself.
            actionButton.Bind(Button.CommandProperty, DashboardBinding("OpenWidgetCommand"));
            actionButton.Bind(Button.CommandParameterProperty, new Binding());
            footer.Children.Add(actionButton);

            return card;
        }

        /// <summary>
        /// Creates one status pill. visibilityPath names a boolean property on the widget item that
        /// shows or hides the pill. Every badge displays the same StatusText, and only the
        /// background and text brushes vary by key.
        /// </summary>
        private static Border CreateStatusBadge(string visibilityPath, string backgroundKey, string foregroundKey)
        {
            var badge = new Border { Padding = new Thickness(8, 2, 8, 2) };
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            BindResource(badge, Border.CornerRadiusProperty, "RadiusSmall");
            BindResource(badge, Border.BackgroundProperty, backgroundKey);

            var text = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
            badge.Child = text;

            return badge;
        }

        /// <summary>
        /// Prefixes the path with "DataContext." and resolves it on the nearest ancestor
        /// ItemsControl. For example, "OpenWidgetCommand" becomes
        /// ItemsControl.DataContext.OpenWidgetCommand, which reaches past the card's own item data
        /// context to the dashboard's commands.
        /// </summary>
        private static Binding DashboardBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            };
        }
    }
}
