/*
 * Builds, in code, one row of a one-time code list: a round badge with initials, a details column
 * (name, role and detail, expiry and usage) and a column holding a status pill and a Revoke
 * button. Text values bind by path to the row's DataContext, and colours come from theme resources
 * looked up from each control. The Revoke button reaches past the row item to the DataContext of
 * the nearest ancestor ItemsControl for its command, passing the item's Id as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using App.ViewModels;

namespace App.Views;

public partial class AccessControlView : UserControl
{
    private partial class AccessControlViewBuilder
    {
        /// <summary>
        /// Returns the root Border of a fresh control tree on each call, so every row gets its own
        /// controls and bindings.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Only the bottom edge has thickness, so stacked rows are split by a one-pixel line
            // whose colour follows the BorderBrush resource.
            root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("BorderBrush"));

            // The badge and actions columns size to their content, and the star column takes the
            // remaining width; that width cap is what lets the name's CharacterEllipsis trimming
            // engage.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            root.Child = grid;

            // Badge
            var badge = new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                MinWidth = 36,
                MinHeight = 36
            };
            Grid.SetColumn(badge, 0);
            // The colour is bound from the PrimaryColor resource (a Color, not a brush), and the
            // 0.08 opacity on the brush turns it into a faint tint behind the initials.
            var badgeBrush = new SolidColorBrush { Opacity = 0.08 };
            badgeBrush.Bind(SolidColorBrush.ColorProperty, badge.GetResourceObservable("PrimaryColor"));
            badge.Background = badgeBrush;

            var badgeText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                FontFamily = new FontFamily("Consolas,Courier New,monospace"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The monospace font set above keeps initials of different letters close to the same
            // width inside the 36-pixel minimum circle.
            badgeText.Bind(TextBlock.TextProperty, new Binding("Initials"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("PrimaryBrush"));
            badge.Child = badgeText;
            grid.Children.Add(badge);

            // Details
            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            details.Children.Add(nameRow);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextBrush"));
            nameRow.Children.Add(nameText);

            var infoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            details.Children.Add(infoRow);

            var roleText = new TextBlock { FontSize = 11 };
            roleText.Bind(TextBlock.TextProperty, new Binding("RoleDisplay"));
            roleText.Bind(TextBlock.ForegroundProperty, roleText.GetResourceObservable("TextSecondaryBrush"));
            infoRow.Children.Add(roleText);

            var infoSeparator = new TextBlock { Text = "·", FontSize = 11 };
            infoSeparator.Bind(TextBlock.ForegroundProperty, infoSeparator.GetResourceObservable("TextSecondaryBrush"));
            // The dot and the detail text share the same visibility rule, so a null or empty
            // Detail hides both and the line shows only the role, with no trailing dot.
            infoSeparator.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
            infoRow.Children.Add(infoSeparator);

            var detailText = new TextBlock { FontSize = 11 };
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("TextSecondaryBrush"));
            detailText.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
            infoRow.Children.Add(detailText);

            var limitsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            details.Children.Add(limitsRow);

            var expiresText = new TextBlock { FontSize = 10 };
            // StringFormat wraps the bound value, so an ExpiresDisplay of "3 days" shows as
            // "Until: 3 days".
            expiresText.Bind(TextBlock.TextProperty, new Binding("ExpiresDisplay") { StringFormat = "Until: {0}" });
            expiresText.Bind(TextBlock.ForegroundProperty, expiresText.GetResourceObservable("TextSecondaryBrush"));
            limitsRow.Children.Add(expiresText);

            // This separator has no visibility binding, unlike the one in the info row, so it
            // shows between expiry and usage whatever those values are.
            var limitsSeparator = new TextBlock { Text = "·", FontSize = 10 };
            limitsSeparator.Bind(TextBlock.ForegroundProperty, limitsSeparator.GetResourceObservable("TextSecondaryBrush"));
            limitsRow.Children.Add(limitsSeparator);

            var usageText = new TextBlock { FontSize = 10 };
            // With the same wrapping, a UsageDisplay of "2/5" shows as "Usage: 2/5".
            usageText.Bind(TextBlock.TextProperty, new Binding("UsageDisplay") { StringFormat = "Usage: {0}" });
            usageText.Bind(TextBlock.ForegroundProperty, usageText.GetResourceObservable("TextSecondaryBrush"));
            limitsRow.Children.Add(usageText);

            // Status and actions
            var actions = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4
            };
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            var statusBorder = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3)
            };
            // The pill's background and text colour come from the success resources whatever
            // StatusDisplay holds; only the text changes with the item.
            statusBorder.Bind(Border.BackgroundProperty, statusBorder.GetResourceObservable("StatusSuccessSoftBackgroundBrush"));
            actions.Children.Add(statusBorder);

            var statusText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusDisplay"));
            statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("StatusSuccessSoftForegroundBrush"));
            statusBorder.Child = statusText;

            var revokeButton = new Button
            {
                Padding = new Thickness(8, 3, 8, 3),
                CornerRadius = new CornerRadius(10),
                FontSize = 10,
                Content = new TextBlock { Text = "Revoke", FontSize = 10 }
            };
            revokeButton.Bind(Button.BackgroundProperty, revokeButton.GetResourceObservable("DestructiveAccentBrush"));
            revokeButton.Bind(Button.ForegroundProperty, revokeButton.GetResourceObservable("LegacyWhiteForegroundBrush"));
            // The button is shown only while the item's CanRevoke is true.
            revokeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRevoke"));
            // The row's DataContext is the list item, which does not carry the command, so the
            // binding walks up to the nearest ItemsControl and reads RevokeOtcCommand from that
            // control's DataContext. If the row is not inside an ItemsControl, the source is not
            // found and the button gets no command.
            revokeButton.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(AccessControlViewModel.RevokeOtcCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // The item's Id becomes the command parameter, which tells the shared command which
            // code to revoke.
            revokeButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
            actions.Children.Add(revokeButton);

            // The caller receives the tree typed as object; the root Border holds the grid with
            // its three columns.
            return root;
        }
    }
}
