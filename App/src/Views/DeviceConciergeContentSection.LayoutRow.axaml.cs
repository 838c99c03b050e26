/*
 * Builds in code the controls for one row of the device's layout list: a header with the title and
 * a badge, and a details line with the summary and publish state. Every value comes from a path
 * binding on the row's data context, so that context must expose DisplayTitle, IsRunningHere,
 * GridLabel, TileCountLabel, IsPublished and Version. Brushes are dynamic resources, so they
 * follow theme changes. Fixed text comes from localization keys resolved through the service
 * provider passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using App.Localization;

namespace App.Views;

/// <summary>
/// Lists the content layouts of a device: title, a "running here" badge,
/// grid and tile summary, and the published version or a draft marker.
/// </summary>
public partial class DeviceConciergeContentSection : UserControl
{
    /// <summary>
    /// Builds the visual tree for one layout entry.
    /// </summary>
    private partial class ViewBuilder
    {
        /// <summary>
        /// The services argument is handed to each LocalizeExtension.ProvideValue call, which needs
        /// it to produce a bindable value.
        /// </summary>
        public static object BuildTree(IServiceProvider services)
        {
            var root = new StackPanel { Spacing = 1 };

            // Header: title on the left, badge on the right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // The "*,Auto" columns let the title take the leftover width and trim with an
            // ellipsis, while the badge keeps its natural size.
            root.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            header.Children.Add(title);

            var badge = new Border
            {
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(6, 1, 6, 1),
                CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(badge, 1);
            // The badge is hidden unless IsRunningHere is true, and the title's star column then
            // fills the header.
            badge.Bind(Border.IsVisibleProperty, new Binding("IsRunningHere"));
            badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            header.Children.Add(badge);

            var badgeText = new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
            };
            badgeText.Bind(TextBlock.TextProperty, new LocalizeExtension("ConciergeContent_RunningHere").ProvideValue(services));
            badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));
            badge.Child = badgeText;

            // Details row: grid and tile summary, then publish state.
            var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            root.Children.Add(details);

            var summary = SecondaryText();
            // The trailing separator leads into the publish state that follows, e.g. GridLabel
            // "4×3" and TileCountLabel "12 tiles" give "4×3 · 12 tiles ·".
            var summaryBinding = new MultiBinding { StringFormat = "{0} · {1} ·" };
            summaryBinding.Bindings.Add(new Binding("GridLabel"));
            summaryBinding.Bindings.Add(new Binding("TileCountLabel"));
            summary.Bind(TextBlock.TextProperty, summaryBinding);
            details.Children.Add(summary);

            var published = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            published.Bind(StackPanel.IsVisibleProperty, new Binding("IsPublished"));
            details.Children.Add(published);

            var publishedLabel = SecondaryText();
            publishedLabel.Bind(TextBlock.TextProperty, new LocalizeExtension("ConciergeContent_Published").ProvideValue(services));
            published.Children.Add(publishedLabel);

            var version = SecondaryText();
            // A Version of 3 shows as "v3" after the localized published label.
            version.Bind(TextBlock.TextProperty, new Binding("Version") { StringFormat = "v{0}" });
            published.Children.Add(version);

            var draft = SecondaryText();
            draft.Bind(TextBlock.TextProperty, new LocalizeExtension("ConciergeContent_Draft").ProvideValue(services));
            // The "!" negates the same IsPublished value that shows the published panel, so the
            // draft text and the published panel appear one at a time.
            draft.Bind(TextBlock.IsVisibleProperty, new Binding("!IsPublished"));
            details.Children.Add(draft);

            return root;
        }

        /// <summary>
        /// Shared style for the smaller muted text in the details row.
        /// </summary>
        private static TextBlock SecondaryText()
        {
            var text = new TextBlock { FontSize = 10 };
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            return text;
        }
    }
}
