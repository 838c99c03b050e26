/*
 * Builds one access-point list row entirely in code: a bordered Grid with a circular icon badge, a
 * details stack and a status pill. Every data value comes from a source-less Binding, so it reads
 * from whatever DataContext the returned row inherits. Every colour goes through BindResource or a
 * resource observable, so brushes are looked up by key from the element's place in the tree rather
 * than fixed at build time. The elements are nested first, and the Grid children are added left to
 * right to match the column settings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class AccessControlView : UserControl
{
    private partial class AccessControlViewBuilder
    {
        /// <summary>
        /// The result is typed as object but is always the root Border, already filled with the
        /// grid and all bound children.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // A bottom-only border thickness of 1 plus the themed brush draws a divider line under
            // each row when rows are stacked.
            BindResource(root, Border.BorderBrushProperty, "BorderBrush");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,Auto")
            };
            root.Child = grid;

            // Icon badge
            var badge = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 0);
            // A CornerRadius of 18, half of the 36 px size, makes the badge a circle. The selector
            // turns the PrimaryColor resource into a brush at 0.12 opacity, giving a faint tint of
            // the primary colour. Any value that is not a Color yields null, which leaves the
            // badge with no background.
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("PrimaryColor",
                value => value is Color color ? new SolidColorBrush(color, 0.12) : null));

            var icon = new MaterialIcon
            {
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
            BindResource(icon, MaterialIcon.ForegroundProperty, "PrimaryBrush");
            badge.Child = icon;
            grid.Children.Add(badge);

            // Details
            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            Grid.SetColumn(details, 1);

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            BindResource(name, TextBlock.ForegroundProperty, "TextBrush");
            details.Children.Add(name);

            var infoRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var category = new TextBlock { FontSize = 11 };
            category.Bind(TextBlock.TextProperty, new Binding("Category"));
            BindResource(category, TextBlock.ForegroundProperty, "PrimaryBrush");
            infoRow.Children.Add(category);

            var infoSeparator = new TextBlock { Text = "·", FontSize = 11 };
            BindResource(infoSeparator, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            infoRow.Children.Add(infoSeparator);

            var accessLevel = new TextBlock { FontSize = 11 };
            accessLevel.Bind(TextBlock.TextProperty, new Binding("AccessLevel"));
            BindResource(accessLevel, TextBlock.ForegroundProperty, "StatusInfoSoftForegroundBrush");
            infoRow.Children.Add(accessLevel);

            details.Children.Add(infoRow);

            var metaRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var uid = new TextBlock { FontSize = 10 };
            uid.Bind(TextBlock.TextProperty, new Binding("Uid"));
            BindResource(uid, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            metaRow.Children.Add(uid);

            var metaSeparator = new TextBlock { Text = "·", FontSize = 10 };
            BindResource(metaSeparator, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // The separator and the subtitle use the same IsNotNullOrEmpty test. When Subtitle is
            // null or "", both hide, so the meta row shows only the Uid with no dangling dot.
            metaSeparator.Bind(Visual.IsVisibleProperty, new Binding("Subtitle") { Converter = StringConverters.IsNotNullOrEmpty });
            metaRow.Children.Add(metaSeparator);

            var subtitle = new TextBlock { FontSize = 10 };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            BindResource(subtitle, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            subtitle.Bind(Visual.IsVisibleProperty, new Binding("Subtitle") { Converter = StringConverters.IsNotNullOrEmpty });
            metaRow.Children.Add(subtitle);

            details.Children.Add(metaRow);
            grid.Children.Add(details);

            // Status pill
            var statusPill = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusPill, 2);
            // The pill's background and foreground always use the success resources. Only the text
            // follows StatusText, so a different status keeps the same colours.
            BindResource(statusPill, Border.BackgroundProperty, "StatusSuccessSubtleBackgroundBrush");

            var statusText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            BindResource(statusText, TextBlock.ForegroundProperty, "StatusSuccessSubtleForegroundBrush");
            statusPill.Child = statusText;
            grid.Children.Add(statusPill);

            return root;
        }

        /// <summary>
        /// This wraps Bind around GetResourceObservable, so the property takes the value stored
        /// under the key as resolved from the target element. It then follows later changes to that
        /// resource, such as a theme switch.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
