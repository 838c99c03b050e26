/*
 * Builds the visual content for the detail view's list rows in code instead of markup. Each
 * builder returns a three-column grid with a leading visual, text bound to the row's data context,
 * and a Remove button. Text and brushes are bound rather than set, so one built template serves
 * every item and follows theme resource changes. Each Remove button reaches back to the enclosing
 * UserControl's data context for its command and passes the row's own item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class DeviceDetailView : UserControl
    {
        private partial class DeviceDetailViewFactory
        {
            /// <summary>
            /// Builds a member row: a round avatar showing Initials, then DisplayName above
            /// Description, then a Remove button wired to RemoveMemberCommand.
            /// </summary>
            public static object BuildDefaultContent(IServiceProvider serviceProvider)
            {
                // With "Auto,*,Auto", the avatar and button columns size to their content and the
                // text column takes whatever width is left.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(0, 2, 0, 2)
                };

                // A corner radius of 14 is half the 28-pixel width and height, which turns the
                // border into a circle.
                var avatar = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(avatar, 0);
                // A dynamic resource is looked up again when resources change, so the avatar
                // follows a theme switch without rebuilding the row.
                avatar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));
                grid.Children.Add(avatar);

                var avatarText = new TextBlock
                {
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Paths with no source resolve against the row's data context, which is the list
                // item.
                avatarText.Bind(TextBlock.TextProperty, new Binding("Initials"));
                avatarText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LegacyWhiteForegroundBrush"));
                avatar.Child = avatarText;

                // Stacks the title over the detail line and centres the pair against the taller
                // avatar.
                var textPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                var titleText = new TextBlock
                {
                    FontSize = 13
                };
                titleText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
                textPanel.Children.Add(titleText);

                var detailText = new TextBlock
                {
                    FontSize = 11
                };
                detailText.Bind(TextBlock.TextProperty, new Binding("Description"));
                detailText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
                textPanel.Children.Add(detailText);

                var removeButton = new Button
                {
                    Content = "Remove",
                    FontSize = 11
                };
                Grid.SetColumn(removeButton, 2);
                // Within the row, the data context is the item, so the binding climbs to the
                // nearest UserControl ancestor and reads RemoveMemberCommand from that control's
                // DataContext.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveMemberCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // A binding with no path yields the data context itself, so the command receives
                // the member item this row shows.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                grid.Children.Add(removeButton);

                return grid;
            }

            /// <summary>
            /// Builds a group row with the same three-column layout: a fixed icon, a single Name
            /// line, and a Remove button wired to RemoveGroupCommand.
            /// </summary>
            public static object BuildIconContent(IServiceProvider serviceProvider)
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(0, 2, 0, 2)
                };

                var icon = new MaterialIcon
                {
                    Kind = (MaterialIconKind)3010,
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(icon, 0);
                icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));
                grid.Children.Add(icon);

                var nameText = new TextBlock
                {
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The name sits directly in the middle column because group rows carry a single
                // line of text.
                Grid.SetColumn(nameText, 1);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
                grid.Children.Add(nameText);

                var removeButton = new Button
                {
                    Content = "Remove",
                    FontSize = 11
                };
                Grid.SetColumn(removeButton, 2);
                // Same ancestor lookup as the member row, but it targets the group removal
                // command.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveGroupCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // Passes the group item shown in this row as the command parameter.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                grid.Children.Add(removeButton);

                return grid;
            }
        }
    }
}
