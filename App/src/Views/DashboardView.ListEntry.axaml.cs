/*
 * Builds the visual tree of one dashboard list row in code: a status icon, a title and subtitle,
 * and a status badge laid out across three grid columns. Every displayed value and visibility
 * comes from bindings to property paths on the row's data context, so the same tree works for any
 * item. Colours and the badge corner radius are dynamic resources, so they follow theme changes
 * without rebuilding the row. Alternative icons and badges are stacked in shared panels, and bound
 * flags decide which ones show.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class DashboardView : UserControl
{
    private partial class DashboardLayoutBuilder
    {
        /// <summary>
        /// The service provider is not used; the method returns the row's root Border as an object,
        /// and its bindings resolve only once a data context is inherited.
        /// </summary>
        public static object BuildContent2(IServiceProvider serviceProvider)
        {
            // Each icon binds its Kind to IconKind, so the stacked variants differ only in colour
            // and the flag that shows them.
            MaterialIcon CreateIcon(string visibilityPath, string brushKey)
            {
                var icon = new MaterialIcon();
                icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
                icon.Width = 24;
                icon.Height = 24;
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(brushKey));
                icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                return icon;
            }

            // The badge text always comes from StatusTitle; only the flag that shows it and its
            // two brush keys differ between badges.
            Border CreateBadge(string visibilityPath, string backgroundKey, string foregroundKey)
            {
                var badge = new Border();
                badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                badge.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall"));
                badge.Padding = new Thickness(8, 2, 8, 2);
                badge.MinWidth = 72;
                badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension(backgroundKey));

                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("StatusTitle"));
                text.FontSize = 12;
                text.FontWeight = FontWeight.SemiBold;
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
                text.HorizontalAlignment = HorizontalAlignment.Center;
                text.VerticalAlignment = VerticalAlignment.Center;
                badge.Child = text;
                return badge;
            }

            // The fully transparent (alpha 0) background still paints the row's whole area, so
            // pointer input anywhere in the padding hits the row, not only the text and icons.
            var root = new Border
            {
                Padding = new Thickness(16, 0, 16, 0),
                MinHeight = 56,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
            };

            // Auto columns size to the icon and badge host, and the star column gives the text
            // whatever width is left.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Child = grid;

            // A Panel overlaps its children, so the three icons share one 24 by 24 slot. If more
            // than one flag is true, later icons draw over earlier ones.
            var iconPanel = new Panel
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(iconPanel, 0);
            grid.Children.Add(iconPanel);
            iconPanel.Children.Add(CreateIcon("ShowDefaultIcon", "TextSecondaryBrush"));
            iconPanel.Children.Add(CreateIcon("ShowWarningIcon", "WarningBrush"));
            iconPanel.Children.Add(CreateIcon("ShowErrorIcon", "ErrorBrush"));

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 8)
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 14;
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            // A long title is cut to one line with an ellipsis; the subtitle below has no trimming
            // and can wrap or overflow.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.MaxLines = 1;
            textPanel.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.FontSize = 12;
            subtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            subtitle.Margin = new Thickness(0, 2, 0, 0);
            textPanel.Children.Add(subtitle);

            // The fixed 88 width keeps the text column the same width on every row. When HasAction
            // is false the host is hidden, and the Auto column collapses to zero.
            var badgeHost = new Border
            {
                Width = 88,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(badgeHost, 2);
            badgeHost.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
            grid.Children.Add(badgeHost);

            // Right alignment pins the badges to the row's edge. Each badge's MinWidth of 72 fits
            // inside the 88 host, so short titles still give badges a common width.
            var badgePanel = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };
            badgeHost.Child = badgePanel;

            badgePanel.Children.Add(CreateBadge("IsError", "ErrorBackgroundBrush", "ErrorBrush"));
            badgePanel.Children.Add(CreateBadge("IsWarning", "WarningBackgroundBrush", "WarningBrush"));
            badgePanel.Children.Add(CreateBadge("IsSuccess", "SuccessBackgroundBrush", "SuccessBrush"));
            badgePanel.Children.Add(CreateBadge("IsInfo", "InfoBackgroundBrush", "InfoBrush"));

            // The low-risk badge is the only one with a 1-pixel border; it is added last, so it
            // draws above the others if several flags are true.
            var lowRiskBadge = CreateBadge("IsLowRisk", "StatusLowBackgroundBrush", "StatusLowForegroundBrush");
            lowRiskBadge.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("StatusLowBorderBrush"));
            lowRiskBadge.BorderThickness = new Thickness(1, 1, 1, 1);
            badgePanel.Children.Add(lowRiskBadge);

            return root;
        }
    }
}
