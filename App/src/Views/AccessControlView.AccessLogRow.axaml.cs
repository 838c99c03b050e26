/*
 * Builds a single access-log row in code: a bordered grid with a round shield avatar on the left,
 * a middle column with two lines of bound text, and a right column holding a caption and a status
 * badge. Every text binding is a bare property path with no source, so it resolves against
 * whatever DataContext the returned control inherits. Every colour comes from a resource key
 * through BindResource rather than a fixed brush. The helper methods are called only from Build2.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class AccessControlView : UserControl
{
    private partial class AccessControlViewBuilder
    {
        /// <summary>
        /// Returns the root Border typed as object; the row shows bound values only once a
        /// DataContext is present on it or an ancestor.
        /// </summary>
        public static object Build2(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // A 1-pixel bottom-only border separates stacked rows without doubling the line
            // between neighbours.
            BindResource(root, Border.BorderBrushProperty, "BorderBrush");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,Auto")
            };
            root.Child = grid;

            // A CornerRadius of 18 on a 36 by 36 box is half the side, which turns the border into
            // a circle.
            var avatar = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(avatar, 0);
            BindResource(avatar, Border.BackgroundProperty, "StatusSuccessSubtleBackgroundBrush");

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.ShieldCheck,
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The avatar background and the icon foreground use the paired subtle success brushes,
            // and the badge below uses the same pair.
            BindResource(icon, TemplatedControl.ForegroundProperty, "StatusSuccessSubtleForegroundBrush");
            avatar.Child = icon;
            grid.Children.Add(avatar);

            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            details.Children.Add(titleRow);

            var title = CreateBoundText("DisplayName", 13, "TextBrush");
            title.FontWeight = FontWeight.SemiBold;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            titleRow.Children.Add(title);
            titleRow.Children.Add(CreateSeparator(11));
            titleRow.Children.Add(CreateBoundText("Role", 11, "TextSecondaryBrush"));

            var infoRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            details.Children.Add(infoRow);

            infoRow.Children.Add(CreateBoundText("DeviceName", 10, "TextSecondaryBrush"));
            infoRow.Children.Add(CreateSeparator(10));
            infoRow.Children.Add(CreateBoundText("Permission", 10, "PrimaryBrush"));
            infoRow.Children.Add(CreateSeparator(10));
            infoRow.Children.Add(CreateBoundText("GrantedBy", 10, "TextSecondaryBrush"));

            var statusPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4
            };
            Grid.SetColumn(statusPanel, 2);
            grid.Children.Add(statusPanel);

            // Right alignment keeps the timestamp flush with the badge's right edge inside the
            // Auto-sized column.
            var caption = CreateBoundText("GrantedAt", 10, "TextSecondaryBrush");
            caption.HorizontalAlignment = HorizontalAlignment.Right;
            statusPanel.Children.Add(caption);

            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            BindResource(badge, Border.BackgroundProperty, "StatusSuccessSubtleBackgroundBrush");
            statusPanel.Children.Add(badge);

            var badgeText = CreateBoundText("Status", 10, "StatusSuccessSubtleForegroundBrush");
            badgeText.FontWeight = FontWeight.SemiBold;
            badge.Child = badgeText;

            return root;
        }

        private static TextBlock CreateBoundText(string path, double fontSize, string brushKey)
        {
            var text = new TextBlock { FontSize = fontSize };
            // The Binding has only a path, so its value comes from the control's DataContext, the
            // same way as every other bound text in the row.
            text.Bind(TextBlock.TextProperty, new Binding(path));
            BindResource(text, TextBlock.ForegroundProperty, brushKey);
            return text;
        }

        private static TextBlock CreateSeparator(double fontSize)
        {
            // The separator is a literal middle dot with no binding, so it shows even when the
            // values beside it are empty.
            var text = new TextBlock { Text = "·", FontSize = fontSize };
            BindResource(text, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return text;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // GetResourceObservable looks the key up through the control's resource scopes and
            // publishes again when those resources change, so colours follow a theme or resource
            // swap after the row is built.
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
