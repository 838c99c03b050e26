/*
 * Builds one visitor row in code: a flat button holding a bordered three-column grid with a round
 * avatar, stacked text details and status badges. Texts and visibility are bound to properties of
 * the row's data context, a VisitorAccessListItemModel. Colours come from dynamic resources, so a
 * theme change reaches rows already built. Clicking a row runs the CheckInCommand found on the
 * nearest ItemsControl's DataContext and passes the row's item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using App.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class VisitorManagerView : UserControl
    {
        private partial class ViewBuildClosure
        {
            /// <summary>
            /// Each call creates a new, independent tree and returns its root button, so one call
            /// is needed per row. The service provider is used only to find a VisitorManagerView
            /// for resource lookup.
            /// </summary>
            public static object BuildView(IServiceProvider serviceProvider)
            {
                // The `as` cast gives null instead of throwing when no view is registered or the
                // service has another type; the lookup below then falls back to application
                // resources.
                var rootInstance = serviceProvider.GetService(typeof(VisitorManagerView)) as VisitorManagerView;
                // The converter is looked up once, when the row is built, and is not a dynamic
                // resource. Replacing "Base64ToImage" later does not affect rows already built. If
                // neither the view nor the application has it, this is null and the photo binding
                // runs without a converter.
                var photoConverter = (rootInstance?.FindResource("Base64ToImage") as IValueConverter)
                    ?? (Application.Current?.FindResource("Base64ToImage") as IValueConverter);

                // Zero padding, corner radius and border let the row border fill the button edge
                // to edge, so the button's own frame does not show around each row.
                var button = new Button
                {
                    Background = new ImmutableSolidColorBrush(16777215u),
                    Padding = new Thickness(0, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    CornerRadius = new CornerRadius(0, 0, 0, 0),
                    BorderThickness = new Thickness(0, 0, 0, 0)
                };
                // The row's own DataContext is the list item, not the view model. The binding
                // therefore climbs to the nearest ItemsControl and reads the command from that
                // control's DataContext.
                button[!Button.CommandProperty] = new Binding("DataContext." + nameof(VisitorManagerViewModel.CheckInCommand))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                };
                // A path-less Binding targets the DataContext itself, so the command receives the
                // whole list item rather than one of its properties.
                button[!Button.CommandParameterProperty] = new Binding();

                var rowBorder = new Border
                {
                    Padding = new Thickness(12, 10, 12, 10),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                // Only the bottom edge is one pixel thick, so rows stacked in a list share a
                // single divider line between them.
                rowBorder[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderBrush");
                button.Content = rowBorder;

                // The columns are a fixed 40-pixel avatar column, a star column for details that
                // takes the remaining width, and an auto column sized to the visible badge.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(40, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                    }
                };
                rowBorder.Child = grid;

                // Avatar: initials underneath, photo on top
                var avatarPanel = new Panel
                {
                    Width = 36d,
                    Height = 36d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A Panel layers its children in the same space, and add order sets the z-order.
                // The initials are added first and the photo second, so a shown photo covers the
                // initials.
                Grid.SetColumn(avatarPanel, 0);
                grid.Children.Add(avatarPanel);

                // A corner radius of 18 on a 36 by 36 box, half the side, turns the border into a
                // circle.
                var initialsBorder = new Border
                {
                    Width = 36d,
                    Height = 36d,
                    CornerRadius = new CornerRadius(18, 18, 18, 18)
                };
                initialsBorder[!Border.BackgroundProperty] = new DynamicResourceExtension("PrimaryBrush");
                avatarPanel.Children.Add(initialsBorder);

                var initialsText = new TextBlock
                {
                    FontSize = 14d,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                initialsText[!TextBlock.TextProperty] = new Binding(nameof(VisitorAccessListItemModel.InitialAvatarText));
                // The white foreground is a dynamic resource, like the PrimaryBrush circle behind
                // it, so both follow theme changes together.
                initialsText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LegacyWhiteForegroundBrush");
                initialsBorder.Child = initialsText;

                // ClipToBounds together with the 18 corner radius cuts the image to the same
                // circle as the initials.
                var photoBorder = new Border
                {
                    Width = 36d,
                    Height = 36d,
                    CornerRadius = new CornerRadius(18, 18, 18, 18),
                    ClipToBounds = true
                };
                // When this border is not visible, the initials circle beneath it is what the user
                // sees.
                photoBorder[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.ProfilePhotoBase64));
                avatarPanel.Children.Add(photoBorder);

                var photo = new Image
                {
                    Stretch = Stretch.UniformToFill,
                    Width = 36d,
                    Height = 36d
                };
                // UniformToFill scales the picture to cover all 36 by 36 pixels and crops the
                // overflow, so photos that are not square are not distorted.
                photo[!Image.SourceProperty] = new Binding(nameof(VisitorAccessListItemModel.ProfilePhotoBase64))
                {
                    Converter = photoConverter
                };
                photoBorder.Child = photo;

                // Details
                var detailsPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 8, 0),
                    Spacing = 2d
                };
                // The 4-pixel left margin adds to the gap left by the 36-pixel avatar in its
                // 40-pixel column. The 8-pixel right margin keeps the text clear of the badges.
                Grid.SetColumn(detailsPanel, 1);
                grid.Children.Add(detailsPanel);

                var nameText = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13d
                };
                nameText[!TextBlock.TextProperty] = new Binding(nameof(VisitorAccessListItemModel.FullName));
                detailsPanel.Children.Add(nameText);

                // Company, a dot separator and department sit on one horizontal line beneath the
                // name.
                var organisationPanel = new StackPanel
                {
                    Spacing = 6d,
                    Orientation = Orientation.Horizontal
                };
                detailsPanel.Children.Add(organisationPanel);

                var companyText = new TextBlock
                {
                    FontSize = 11d,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                companyText[!TextBlock.TextProperty] = new Binding(nameof(VisitorAccessListItemModel.Company));
                companyText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
                // IsNotNullOrEmpty returns false for null and for "", so the company text drops
                // out of layout when there is no company.
                companyText[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.Company))
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                };
                organisationPanel.Children.Add(companyText);

                var separatorText = new TextBlock
                {
                    Text = "·",
                    FontSize = 11d
                };
                separatorText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
                // The separator's visibility is bound to Company, not Department, so the dot
                // appears exactly when the company text does. The department line has no
                // visibility binding and stays in layout even when empty.
                separatorText[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.Company))
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                };
                organisationPanel.Children.Add(separatorText);

                var departmentText = new TextBlock
                {
                    FontSize = 11d
                };
                departmentText[!TextBlock.TextProperty] = new Binding(nameof(VisitorAccessListItemModel.Department));
                departmentText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
                organisationPanel.Children.Add(departmentText);

                var positionText = new TextBlock
                {
                    FontSize = 11d,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                positionText[!TextBlock.TextProperty] = new Binding(nameof(VisitorAccessListItemModel.Position));
                positionText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
                // Position and visitor type each sit on their own line, and each line collapses
                // when its value is null or empty.
                positionText[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.Position))
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                };
                detailsPanel.Children.Add(positionText);

                var visitorTypeText = new TextBlock
                {
                    FontSize = 11d,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                visitorTypeText[!TextBlock.TextProperty] = new Binding(nameof(VisitorAccessListItemModel.VisitorType));
                // Visitor type uses PrimaryBrush instead of the secondary text brush used by the
                // other detail lines, which makes it stand out.
                visitorTypeText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryBrush");
                visitorTypeText[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.VisitorType))
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                };
                detailsPanel.Children.Add(visitorTypeText);

                var timestampPanel = new StackPanel
                {
                    Spacing = 4d,
                    Orientation = Orientation.Horizontal
                };
                // Visibility is set on the container, so the clock icon and the timestamp text
                // appear or disappear together, driven only by Timestamp.
                timestampPanel[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.Timestamp))
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                };
                detailsPanel.Children.Add(timestampPanel);

                var clockIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.ClockOutline,
                    Width = 12d,
                    Height = 12d
                };
                // MaterialIcon is a templated control, so its colour is set through
                // TemplatedControl.ForegroundProperty.
                clockIcon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
                timestampPanel.Children.Add(clockIcon);

                var timestampText = new TextBlock
                {
                    FontSize = 10d,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                timestampText[!TextBlock.TextProperty] = new Binding(nameof(VisitorAccessListItemModel.Timestamp));
                timestampText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
                timestampPanel.Children.Add(timestampText);

                // Status badges
                var statusPanel = new Panel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The badges share one Panel. If more than one of IsCheckedIn, IsCheckedOut and
                // IsPreRegistered is true, the visible badges overlap in the same spot, and
                // later-added ones draw over earlier ones.
                Grid.SetColumn(statusPanel, 2);
                grid.Children.Add(statusPanel);

                var checkedInBadge = new Border
                {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(8, 3, 8, 3)
                };
                // The flag is bound straight to IsVisible, and the badge label is fixed text, so
                // only the flag decides whether "Checked In" appears.
                checkedInBadge[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.IsCheckedIn));
                checkedInBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("StatusSuccessSolidBackgroundBrush");
                statusPanel.Children.Add(checkedInBadge);

                var checkedInText = new TextBlock
                {
                    Text = "Checked In",
                    FontSize = 10d,
                    FontWeight = FontWeight.SemiBold
                };
                checkedInText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("StatusSuccessSolidForegroundBrush");
                checkedInBadge.Child = checkedInText;

                var checkedOutBadge = new Border
                {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(8, 3, 8, 3)
                };
                // The checked-out badge uses the warning brushes, and the checked-in badge uses
                // the success brushes.
                checkedOutBadge[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.IsCheckedOut));
                checkedOutBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("StatusWarningSolidBackgroundBrush");
                statusPanel.Children.Add(checkedOutBadge);

                var checkedOutText = new TextBlock
                {
                    Text = "Checked Out",
                    FontSize = 10d,
                    FontWeight = FontWeight.SemiBold
                };
                checkedOutText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("StatusWarningSolidForegroundBrush");
                checkedOutBadge.Child = checkedOutText;

                var preRegisteredBadge = new Border
                {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(8, 3, 8, 3)
                };
                preRegisteredBadge[!Visual.IsVisibleProperty] = new Binding(nameof(VisitorAccessListItemModel.IsPreRegistered));
                // The pre-registered badge takes neutral background and secondary text brushes
                // instead of a status colour pair.
                preRegisteredBadge[!Border.BackgroundProperty] = new DynamicResourceExtension("BackgroundSecondaryBrush");
                statusPanel.Children.Add(preRegisteredBadge);

                var preRegisteredText = new TextBlock
                {
                    Text = "Pre-Registered",
                    FontSize = 10d,
                    FontWeight = FontWeight.SemiBold
                };
                preRegisteredText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
                preRegisteredBadge.Child = preRegisteredText;

                // The button is the root of the tree and is returned as object. Bindings inside it
                // resolve once the caller assigns a DataContext, normally the list item.
                return button;
            }
        }
    }
}
