/*
 * Builds one row of a store group list in code: a bordered three-column grid holding an icon, the
 * group's name, region and manager, and a delete button. The text fields bind to Name, Region and
 * Manager on the row's inherited data context. Colours and padding come from dynamic resources, so
 * they follow resource and theme changes. The delete button takes its command from the nearest
 * ItemsControl ancestor and passes the row's own data context as the parameter, so the row only
 * works when it is hosted inside such a list.
 */
#pragma warning disable 0219, 1591

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

partial class MyProfileView : global::Avalonia.Controls.UserControl
{
    private partial class ProfileLayoutBuilder
    {
        /// <summary>
        /// Creates a new control tree on every call and returns its root Border typed as object;
        /// the shown body never reads serviceProvider.
        /// </summary>
        public static object BuildView(global::System.IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Only the bottom edge has a thickness of 1, so this brush draws a separator line
            // under each row rather than a full box.
            root.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));

            // Columns: a fixed 40 for the 36-wide icon, a star column that takes the remaining
            // width for the text, and Auto for the delete button sized to its content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,Auto")
            };
            root.Child = grid;

            var iconPanel = new Panel
            {
                Width = 36,
                Height = 36,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconPanel, 0);
            grid.Children.Add(iconPanel);

            // A CornerRadius of 18 is half of the 36 size, which makes a circle; at 0.12 opacity
            // the primary brush gives a faint tint. The icon is added to the same Panel
            // afterwards, so it draws on top of this background.
            var iconBackground = new Border
            {
                Opacity = 0.12,
                CornerRadius = new CornerRadius(18),
                Width = 36,
                Height = 36
            };
            iconBackground.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            iconPanel.Children.Add(iconBackground);

            var groupIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.StoreOutline,
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            groupIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            iconPanel.Children.Add(groupIcon);

            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Margin = new Thickness(4, 0, 8, 0)
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var nameText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            details.Children.Add(nameText);

            // Region and manager sit side by side, 8 apart, beneath the name.
            var infoRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            details.Children.Add(infoRow);

            var regionText = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            regionText.Bind(TextBlock.TextProperty, new Binding("Region"));
            regionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            infoRow.Children.Add(regionText);

            var managerText = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            managerText.Bind(TextBlock.TextProperty, new Binding("Manager"));
            managerText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            infoRow.Children.Add(managerText);

            var deleteButton = new Button
            {
                Background = new ImmutableSolidColorBrush(16777215U),
                BorderThickness = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(deleteButton, 2);
            grid.Children.Add(deleteButton);
            // FindAncestor walks up to the nearest ItemsControl, and the path is evaluated on that
            // control. The command therefore comes from the list's DataContext rather than the
            // row's. If no ItemsControl ancestor exists, the binding produces no command.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteStoreGroupCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A Binding with no path yields the DataContext itself, so the command receives the
            // item object of the row that was clicked.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            deleteButton.Bind(TemplatedControl.PaddingProperty, new DynamicResourceExtension("SpacingSmall"));

            var deleteIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.DeleteOutline,
                Width = 18,
                Height = 18
            };
            deleteIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ErrorBrush"));
            deleteButton.Content = deleteIcon;

            return root;
        }
    }
}
