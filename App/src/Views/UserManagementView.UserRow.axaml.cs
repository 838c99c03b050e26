/*
 * Builds, in code, the visual tree for one user row: a borderless full-width button holding a
 * four-column grid with an avatar, stacked contact details, a pending badge and an actions menu.
 * Text and visibility bind to properties of the row's own DataContext, the user item. Commands and
 * the CanManageUsers flag come through RootBinding from the element named "Root". Colours come
 * through BindResource as dynamic resource lookups.
 */
using System;
using App.Helpers;
using App.Models;
using App.Services;
using App.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml.MarkupExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Material.Icons.Avalonia;
using System.IdentityModel.Tokens.Jwt;

namespace App.Views;

/// <summary>
/// Lists organization users; each row shows the avatar, contact details,
/// membership status and an actions menu.
/// </summary>
public partial class UserManagementView : UserControl
{
    private partial class CalendarViewBuilders
    {
        /// <summary>
        /// Returns the outer Button as object. The caller supplies the service provider, which
        /// RootBinding uses to resolve the "Root" element name for the row command, the actions
        /// button's visibility and each menu command.
        /// </summary>
        public static object BuildView2(IServiceProvider serviceProvider)
        {
            var row = new Button
            {
                Background = new ImmutableSolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            row.Classes.Add("user-row");
            // Clicking anywhere on the row runs SelectUserCommand; the empty Binding on the next
            // line passes the row's whole DataContext, the user item, as the parameter.
            row.Bind(Button.CommandProperty, RootBinding(serviceProvider, "DataContext.SelectUserCommand"));
            row.Bind(Button.CommandParameterProperty, new Binding());

            // Only the bottom edge has thickness, so stacked rows are separated by a single
            // divider line.
            var border = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            BindResource(border, Border.BorderBrushProperty, "RowDividerBrush");
            row.Content = border;

            // Column widths: a fixed 40 for the 36-wide avatar, star for the details so they take
            // leftover width, and Auto for the badge and actions so they shrink to nothing when
            // hidden.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,Auto,Auto")
            };
            border.Child = grid;

            // Avatar: initials underneath, profile picture on top when available.
            var avatar = new Panel
            {
                Width = 36,
                Height = 36,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(avatar, 0);
            // The Panel overlays its children in insertion order, so the initials circle added
            // first sits underneath the picture added later.
            grid.Children.Add(avatar);

            // A corner radius of 18 on a 36 by 36 border makes the shape a full circle.
            var initialsCircle = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18)
            };
            BindResource(initialsCircle, Border.BackgroundProperty, "PrimaryBrush");
            avatar.Children.Add(initialsCircle);

            var initials = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            BindResource(initials, TextBlock.ForegroundProperty, "TextOnPrimaryBrush");
            initialsCircle.Child = initials;

            // Added after the initials circle, so it covers the initials only while
            // HasProfilePicture is true; otherwise the initials show through.
            var pictureCircle = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                ClipToBounds = true
            };
            pictureCircle.Bind(Visual.IsVisibleProperty, new Binding("HasProfilePicture"));
            avatar.Children.Add(pictureCircle);

            var picture = new Image
            {
                Stretch = Stretch.UniformToFill,
                Width = 36,
                Height = 36
            };
            // The picture's source is set through AvatarImage.SourceUrlProperty bound to
            // ProfilePictureUrl, not through Image.Source.
            picture.Bind(AvatarImage.SourceUrlProperty, new Binding("ProfilePictureUrl"));
            pictureCircle.Child = picture;

            // Details
            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            // Column 1 is the star column, so long names, emails and locations are cut with an
            // ellipsis instead of pushing the badge and actions out of view.
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var fullName = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            fullName.Bind(TextBlock.TextProperty, new Binding("FullName"));
            BindResource(fullName, TextBlock.ForegroundProperty, "TextBrush");
            details.Children.Add(fullName);

            var email = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            email.Bind(TextBlock.TextProperty, new Binding("Email"));
            BindResource(email, TextBlock.ForegroundProperty, "MetadataTextBrush");
            details.Children.Add(email);

            var department = new TextBlock { FontSize = 11 };
            department.Bind(TextBlock.TextProperty, new Binding("Department"));
            BindResource(department, TextBlock.ForegroundProperty, "MetadataOrAccentBrush");
            // Visibility comes straight from the Department string: null or empty hides the line,
            // so no blank line is left in the stack.
            department.Bind(Visual.IsVisibleProperty, new Binding("Department")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            details.Children.Add(department);

            var role = new TextBlock { FontSize = 11 };
            role.Bind(TextBlock.TextProperty, new Binding("MembershipRole"));
            BindResource(role, TextBlock.ForegroundProperty, "MetadataTextBrush");
            // Unlike the department line, the role line is hidden through the item's
            // HasMembershipRole flag, not by testing the text.
            role.Bind(Visual.IsVisibleProperty, new Binding("HasMembershipRole"));
            details.Children.Add(role);

            var location = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            // Both icon and text sit in one horizontal panel, so HasCurrentLocation shows or hides
            // them together.
            location.Bind(Visual.IsVisibleProperty, new Binding("HasCurrentLocation"));
            details.Children.Add(location);

            var locationIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.MapMarker,
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(locationIcon, MaterialIcon.ForegroundProperty, "MetadataTextBrush");
            location.Children.Add(locationIcon);

            var locationText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            locationText.Bind(TextBlock.TextProperty, new Binding("CurrentLocation"));
            BindResource(locationText, TextBlock.ForegroundProperty, "MetadataTextBrush");
            location.Children.Add(locationText);

            // Pending badge
            var pendingBadge = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 2 is Auto, so a hidden badge takes no width and the actions button moves up
            // against the details.
            Grid.SetColumn(pendingBadge, 2);
            pendingBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPendingMember"));
            BindResource(pendingBadge, Border.BackgroundProperty, "StatusWarningSoftBackgroundBrush");
            grid.Children.Add(pendingBadge);

            var pendingText = new TextBlock
            {
                Text = "Pending",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            BindResource(pendingText, TextBlock.ForegroundProperty, "StatusWarningSoftForegroundBrush");
            pendingBadge.Child = pendingText;

            // Actions
            var actions = new Button
            {
                Margin = new Thickness(4, 0, 0, 0)
            };
            Grid.SetColumn(actions, 3);
            actions.Classes.Add("row-overflow");
            ToolTip.SetTip(actions, "Actions");
            // Shown only when the view's DataContext reports CanManageUsers; when hidden, column 3
            // collapses and the row has no actions menu.
            actions.Bind(Visual.IsVisibleProperty, RootBinding(serviceProvider, "DataContext.CanManageUsers"));
            grid.Children.Add(actions);

            // The flyout opens below the actions button, with its right edge aligned to the
            // button's right edge.
            var menu = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight
            };

            var editItem = new MenuItem
            {
                Header = "Edit",
                Icon = new MaterialIcon
                {
                    Kind = MaterialIconKind.Pencil,
                    Width = 16,
                    Height = 16
                }
            };
            // Like the row command, the edit command is resolved on the Root DataContext while the
            // empty binding beside it supplies the current DataContext as parameter.
            editItem.Bind(MenuItem.CommandProperty, RootBinding(serviceProvider, "DataContext.EditUserCommand"));
            editItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            menu.Items.Add(editItem);

            menu.Items.Add(new Separator());

            var removeIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.TrashCanOutline,
                Width = 16,
                Height = 16
            };
            // The remove icon and the remove item's text both use DestructiveAccentBrush, setting
            // the destructive entry apart from Edit.
            BindResource(removeIcon, MaterialIcon.ForegroundProperty, "DestructiveAccentBrush");

            var removeItem = new MenuItem
            {
                Header = "Remove from organization",
                Icon = removeIcon
            };
            // This binds AskDeleteUserCommand, which by its name asks before removing; the row
            // itself never removes anything.
            removeItem.Bind(MenuItem.CommandProperty, RootBinding(serviceProvider, "DataContext.AskDeleteUserCommand"));
            removeItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            BindResource(removeItem, MenuItem.ForegroundProperty, "DestructiveAccentBrush");
            menu.Items.Add(removeItem);

            // Attaching the flyout makes a click on the actions button open the menu.
            actions.Flyout = menu;

            var actionsIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.DotsVertical,
                Width = 18,
                Height = 18
            };
            BindResource(actionsIcon, MaterialIcon.ForegroundProperty, "TextSecondaryBrush");
            actions.Content = actionsIcon;

            return row;
        }

        private static ReflectionBinding RootBinding(IServiceProvider serviceProvider, string path)
        {
            // Row-level commands and flags live on the view's DataContext, not on the user item,
            // so these bindings address the element named "Root" instead of the row's own
            // DataContext. The name scope comes from the provider; a null provider still yields a
            // usable binding.
            return serviceProvider is null
                ? new Binding(path) { ElementName = "Root" }
                : new ReflectionBindingExtension(path) { ElementName = "Root" }.ProvideValue(serviceProvider);
        }

        /// <summary>
        /// Binds the property to the resource's observable lookup from the target element, so the
        /// value follows later changes to the resource, such as a theme switch, rather than being
        /// copied once. Every brush in the row is set this way, by key.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
