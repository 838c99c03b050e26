/*
 * Builds in code the visual tree for one concierge content row: a bordered block with a title and
 * summary, a status badge, and Edit, Publish and Delete buttons. The text and badges bind to the
 * row's own data context (Title, Summary, IsPublished, StatusText). The buttons reach up to an
 * enclosing UserControl's DataContext for their commands and pass the row's data context as the
 * parameter. Colours come from dynamic resources, so built rows follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using App.ViewModels;
using App.Services;
using Material.Icons;

namespace App.Views
{
    public partial class DeviceConciergeContentSection : UserControl
    {
        /// <summary>
        /// Each call creates a new control tree, so every row gets its own instances. Only the root
        /// Border is returned, and the inner controls inherit its DataContext.
        /// </summary>
        private static Control BuildContentItem()
        {
            var item = new Border
            {
                Padding = new Thickness(0, 10, 0, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Only the bottom edge has thickness, so this brush draws a one-pixel separator under
            // each row.
            item.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));

            var content = new StackPanel { Spacing = 6 };
            item.Child = content;

            // The star column takes the remaining width for the texts, and the auto column is
            // sized to the badge.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };
            content.Children.Add(header);

            var texts = new StackPanel { Spacing = 2 };
            Grid.SetColumn(texts, 0);
            header.Children.Add(texts);

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            texts.Children.Add(title);

            var summary = new TextBlock { FontSize = 11 };
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summary.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            texts.Children.Add(summary);

            // A plain Panel puts both badges in the same cell. Their IsVisible bindings are
            // opposites, so for a given IsPublished value only one of them shows.
            var badges = new Panel { VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(badges, 1);
            header.Children.Add(badges);

            var publishedBadge = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                CornerRadius = new CornerRadius(10)
            };
            publishedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPublished"));
            publishedBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("StatusSuccessSoftBackgroundBrush"));
            var publishedText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            // The published badge shows the item's StatusText, while the draft badge below uses
            // fixed text.
            publishedText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            publishedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("StatusSuccessSoftForegroundBrush"));
            publishedBadge.Child = publishedText;
            badges.Children.Add(publishedBadge);

            var draftBadge = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                CornerRadius = new CornerRadius(10)
            };
            // The leading "!" negates the bound value.
            draftBadge.Bind(Visual.IsVisibleProperty, new Binding("!IsPublished"));
            draftBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("StatusNeutralBackgroundBrush"));
            var draftText = new TextBlock
            {
                Text = "Draft",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            draftText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("StatusNeutralForegroundBrush"));
            draftBadge.Child = draftText;
            badges.Children.Add(draftBadge);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            content.Children.Add(actions);

            // For Edit the border and text use different brushes, while Publish and Delete use one
            // brush for both.
            actions.Children.Add(CreateActionButton("Edit", "BorderBrush", "TextBrush", "EditConciergeContentCommand"));
            actions.Children.Add(CreateActionButton("Publish", "PrimaryBrush", "PrimaryBrush", "PublishConciergeContentCommand"));
            actions.Children.Add(CreateActionButton("Delete", "DestructiveAccentBrush", "DestructiveAccentBrush", "DeleteConciergeContentCommand"));

            return item;
        }

        /// <summary>
        /// The border and foreground come from resource keys, and commandName names a property on
        /// the ancestor's DataContext.
        /// </summary>
        private static Button CreateActionButton(string text, string borderBrushKey, string foregroundKey, string commandName)
        {
            var button = new Button
            {
                Content = text,
                FontSize = 11,
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(1)
            };
            button.Bind(Button.BorderBrushProperty, new DynamicResourceExtension(borderBrushKey));
            button.Bind(Button.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
            // The row's DataContext is the content item, so the command is resolved from the
            // nearest UserControl ancestor. For "Publish" the path becomes
            // "DataContext.PublishConciergeContentCommand".
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty Binding yields the current DataContext, so the command receives the row's
            // item.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }
    }
}
