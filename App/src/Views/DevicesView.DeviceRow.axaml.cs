/*
 * Builds one device row of the devices tree in code, with no XAML, and returns a StackPanel. The
 * panel holds a clickable row and, under it, an indented list of child nodes. Text and visibility
 * come from reflection bindings on the row's DataContext. Select, Edit and Delete go through
 * commands on the DataContext of the element named Root, each passing the row's own DataContext as
 * its parameter. Colours and radii are bound to named resources, so they follow later resource
 * changes. Each child item's control is built by BuildNodeContentPresenter with the same service
 * provider, so nested levels are built the same way.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using App.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class DevicesView : UserControl
{
    private partial class DeviceViewClosures
    {
        /// <summary>
        /// Lays out the controls for one row in order and returns the outer StackPanel typed as
        /// object. The caller's serviceProvider is kept by the local helpers and passed on to each
        /// child template.
        /// </summary>
        public static object BuildLayout(IServiceProvider serviceProvider)
        {
            // Returns a ReflectionBinding resolved through the caller's serviceProvider. With no
            // path it binds to the DataContext itself, which is how rows pass themselves as
            // command parameters. A path starting with "#Root" reaches the named Root element, and
            // "!IsExpanded" binds the negated value.
            ReflectionBinding Reflect(string? path = null) =>
                (path is null ? new ReflectionBindingExtension() : new ReflectionBindingExtension(path)).ProvideValue(serviceProvider);

            // Binds the property to a resource lookup that starts at target. Because the value is
            // tracked rather than read once, the property picks up any later change to that
            // resource.
            void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
                target.Bind(property, target.GetResourceObservable(key));

            // Creates a rounded badge whose IsVisible follows visibilityPath and adds it to panel.
            // The caller's label is styled and placed inside it, so the label's text, fixed or
            // bound, is set before the call.
            void AddStatusBadge(Panel panel, string visibilityPath, string backgroundKey, TextBlock label, string foregroundKey)
            {
                var badge = new Border
                {
                    Padding = new Thickness(8, 3),
                    CornerRadius = new CornerRadius(10)
                };
                badge.Bind(Visual.IsVisibleProperty, Reflect(visibilityPath));
                BindResource(badge, Border.BackgroundProperty, backgroundKey);
                panel.Children.Add(badge);

                label.FontSize = 10;
                BindResource(label, TextBlock.ForegroundProperty, foregroundKey);
                label.FontWeight = FontWeight.SemiBold;
                badge.Child = label;
            }

            // The outer StackPanel stacks the row button on top of the children list, so expanded
            // children appear directly under their parent row.
            var root = new StackPanel();

            var rowButton = new Button();
            root.Children.Add(rowButton);
            // The command comes from the Root element's DataContext, not from the row, so one
            // shared SelectDeviceCommand handles every row. Reflect() with no path passes this
            // row's item as the parameter.
            rowButton.Bind(Button.CommandProperty, Reflect("#Root.DataContext.SelectDeviceCommand"));
            rowButton.Classes.Add("device-row");
            rowButton.Bind(Button.CommandParameterProperty, Reflect());
            rowButton.Background = Brushes.Transparent;
            rowButton.BorderThickness = new Thickness(0);
            rowButton.Padding = new Thickness(0);
            rowButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            rowButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            rowButton.Cursor = new Cursor(StandardCursorType.Hand);

            // The bottom-only border, thickness 0,0,0,1, draws a divider line between consecutive
            // rows.
            var rowBorder = new Border { Padding = new Thickness(12, 10) };
            rowButton.Content = rowBorder;
            BindResource(rowBorder, Border.BorderBrushProperty, "RowDividerBrush");
            rowBorder.BorderThickness = new Thickness(0, 0, 0, 1);

            // The columns are: 0 expander, 1 a fixed 40-wide avatar slot, 2 details taking the
            // remaining width, 3 status badge, 4 actions button.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,40,*,Auto,Auto") };
            rowBorder.Child = grid;

            // The width is fixed at 24, so rows without children keep the same avatar position as
            // rows that show a chevron.
            var expanderPanel = new Panel { Width = 24, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(expanderPanel, 0);
            grid.Children.Add(expanderPanel);

            var expandButton = new Button();
            expanderPanel.Children.Add(expandButton);
            expandButton.Bind(Button.CommandProperty, Reflect("ToggleExpandCommand"));
            expandButton.Background = Brushes.Transparent;
            expandButton.BorderThickness = new Thickness(0);
            expandButton.Padding = new Thickness(0);
            expandButton.Cursor = new Cursor(StandardCursorType.Hand);
            // The expand button is hidden when HasChildren is false. Its 24-wide panel still
            // reserves the column.
            expandButton.Bind(Visual.IsVisibleProperty, Reflect("HasChildren"));

            var chevronPanel = new Panel();
            expandButton.Content = chevronPanel;

            var collapsedIcon = new MaterialIcon { Kind = MaterialIconKind.ChevronRight, Width = 16, Height = 16 };
            chevronPanel.Children.Add(collapsedIcon);
            BindResource(collapsedIcon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
            // Both chevrons share one Panel and bind to IsExpanded and its negation. Exactly one
            // of them shows at a time: right when collapsed, down when expanded.
            collapsedIcon.Bind(Visual.IsVisibleProperty, Reflect("!IsExpanded"));

            var expandedIcon = new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 16, Height = 16 };
            chevronPanel.Children.Add(expandedIcon);
            BindResource(expandedIcon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
            expandedIcon.Bind(Visual.IsVisibleProperty, Reflect("IsExpanded"));

            // A 36x36 box with corner radius 18, half its size, renders as a circle inside the
            // 40-wide column.
            var avatar = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18)
            };
            Grid.SetColumn(avatar, 1);
            grid.Children.Add(avatar);
            BindResource(avatar, Border.BackgroundProperty, "PrimaryBrush");
            avatar.VerticalAlignment = VerticalAlignment.Center;

            var initials = new TextBlock();
            avatar.Child = initials;
            BindResource(initials, TextBlock.ForegroundProperty, "LegacyWhiteForegroundBrush");
            initials.FontWeight = FontWeight.SemiBold;
            initials.FontSize = 13;
            initials.HorizontalAlignment = HorizontalAlignment.Center;
            initials.VerticalAlignment = VerticalAlignment.Center;
            initials.Bind(TextBlock.TextProperty, Reflect("Initials"));

            var detailsPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            Grid.SetColumn(detailsPanel, 2);
            grid.Children.Add(detailsPanel);

            var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            detailsPanel.Children.Add(titleLine);

            var deviceName = new TextBlock();
            titleLine.Children.Add(deviceName);
            deviceName.Bind(TextBlock.TextProperty, Reflect("DeviceName"));
            deviceName.FontSize = 13;
            deviceName.FontWeight = FontWeight.SemiBold;
            BindResource(deviceName, TextBlock.ForegroundProperty, "TextBrush");
            deviceName.TextTrimming = TextTrimming.CharacterEllipsis;

            var childCountBadge = new Border();
            titleLine.Children.Add(childCountBadge);
            // This badge is visible only when HasChildren is true. It shows ChildCount inside a
            // pill whose radius comes from the RadiusMedium resource.
            BindResource(childCountBadge, Border.CornerRadiusProperty, "RadiusMedium");
            childCountBadge.Padding = new Thickness(5, 1);
            childCountBadge.VerticalAlignment = VerticalAlignment.Center;
            childCountBadge.Bind(Visual.IsVisibleProperty, Reflect("HasChildren"));

            // A separate brush is used so its Color can track the PrimaryColor resource while
            // Opacity 0.12 tints the background faintly. A brush is not a StyledElement, so the
            // lookup runs from childCountBadge instead.
            var childCountBrush = new SolidColorBrush();
            childCountBrush.Bind(SolidColorBrush.ColorProperty, childCountBadge.GetResourceObservable("PrimaryColor"));
            childCountBrush.Opacity = 0.12;
            childCountBadge.Background = childCountBrush;

            var childCount = new TextBlock();
            childCountBadge.Child = childCount;
            childCount.Bind(TextBlock.TextProperty, Reflect("ChildCount"));
            childCount.FontSize = 10;
            BindResource(childCount, TextBlock.ForegroundProperty, "PrimaryBrush");
            childCount.FontWeight = FontWeight.SemiBold;

            var metadataLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            detailsPanel.Children.Add(metadataLine);

            var deviceType = new TextBlock();
            metadataLine.Children.Add(deviceType);
            deviceType.Bind(TextBlock.TextProperty, Reflect("DisplayDeviceType"));
            deviceType.FontSize = 11;
            BindResource(deviceType, TextBlock.ForegroundProperty, "PrimaryBrush");

            // The fixed middle dot separates DisplayDeviceType from Vendor on the metadata line.
            var separatorDot = new TextBlock { Text = "·", FontSize = 11 };
            metadataLine.Children.Add(separatorDot);
            BindResource(separatorDot, TextBlock.ForegroundProperty, "TextSecondaryBrush");

            var vendor = new TextBlock();
            metadataLine.Children.Add(vendor);
            vendor.Bind(TextBlock.TextProperty, Reflect("Vendor"));
            vendor.FontSize = 11;
            BindResource(vendor, TextBlock.ForegroundProperty, "MetadataTextBrush");

            // A plain Panel places every badge in the same spot. Which one shows is decided only
            // by the visibility bindings, and if more than one flag is true the badges overlap.
            var statusPanel = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(statusPanel, 3);
            grid.Children.Add(statusPanel);

            // Each of these four badges has a fixed label. The view model's IsDeviceOnline,
            // IsDeviceOffline, IsDeviceError and IsDeviceMaintenance flags choose which one
            // appears.
            AddStatusBadge(statusPanel, "IsDeviceOnline", "StatusSuccessSoftBackgroundBrush",
                new TextBlock { Text = "Online" }, "StatusSuccessSoftForegroundBrush");
            AddStatusBadge(statusPanel, "IsDeviceOffline", "DeviceErrorBadgeBackgroundBrush",
                new TextBlock { Text = "Offline" }, "DeviceErrorBadgeForegroundBrush");
            AddStatusBadge(statusPanel, "IsDeviceError", "StatusErrorSoftBackgroundBrush",
                new TextBlock { Text = "Error" }, "StatusErrorSoftForegroundBrush");
            AddStatusBadge(statusPanel, "IsDeviceMaintenance", "StatusInfoSoftBackgroundBrush",
                new TextBlock { Text = "Maintenance" }, "StatusInfoSoftForegroundBrush");

            // The last badge shows the bound DisplayStatus text, not a fixed word, when
            // IsNotConnected is true.
            var displayStatus = new TextBlock();
            displayStatus.Bind(TextBlock.TextProperty, Reflect("DisplayStatus"));
            AddStatusBadge(statusPanel, "IsNotConnected", "StatusNeutralBackgroundBrush",
                displayStatus, "StatusNeutralForegroundBrush");

            var actionsButton = new Button();
            Grid.SetColumn(actionsButton, 4);
            grid.Children.Add(actionsButton);
            actionsButton.Classes.Add("row-overflow");
            actionsButton.Margin = new Thickness(4, 0, 0, 0);
            ToolTip.SetTip(actionsButton, "Actions");

            // The menu opens below the dots button, aligned to its right edge, so it stays inside
            // the rightmost column.
            var actionsFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

            var editItem = new MenuItem { Header = "Edit" };
            actionsFlyout.Items.Add(editItem);
            editItem.Bind(MenuItem.CommandProperty, Reflect("#Root.DataContext.EditDeviceCommand"));
            // Like row selection, Edit and Delete use commands on Root's DataContext with this
            // row's item as the parameter. Delete invokes AskDeleteDeviceCommand.
            editItem.Bind(MenuItem.CommandParameterProperty, Reflect());
            editItem.Icon = new MaterialIcon { Kind = MaterialIconKind.Pencil, Width = 16, Height = 16 };

            actionsFlyout.Items.Add(new Separator());

            var deleteItem = new MenuItem { Header = "Delete" };
            actionsFlyout.Items.Add(deleteItem);
            deleteItem.Bind(MenuItem.CommandProperty, Reflect("#Root.DataContext.AskDeleteDeviceCommand"));
            deleteItem.Bind(MenuItem.CommandParameterProperty, Reflect());
            // The Delete item and its icon both bind DestructiveAccentBrush, so the destructive
            // action stands out from Edit.
            BindResource(deleteItem, TemplatedControl.ForegroundProperty, "DestructiveAccentBrush");

            var deleteIcon = new MaterialIcon { Kind = MaterialIconKind.TrashCanOutline, Width = 16, Height = 16 };
            deleteItem.Icon = deleteIcon;
            BindResource(deleteIcon, TemplatedControl.ForegroundProperty, "DestructiveAccentBrush");

            actionsButton.Flyout = actionsFlyout;

            var actionsIcon = new MaterialIcon { Kind = MaterialIconKind.DotsVertical, Width = 18, Height = 18 };
            actionsButton.Content = actionsIcon;
            BindResource(actionsIcon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");

            // The children list binds its items to Children and shows only while IsExpanded is
            // true. It is indented 24, which matches the expander column width.
            var childrenList = new ItemsControl();
            root.Children.Add(childrenList);
            childrenList.Bind(ItemsControl.ItemsSourceProperty, Reflect("Children"));
            childrenList.Bind(Visual.IsVisibleProperty, Reflect("IsExpanded"));
            childrenList.Margin = new Thickness(24, 0, 0, 0);
            // Items of type DeviceNode get a control from BuildNodeContentPresenter, built with
            // the same serviceProvider so their bindings resolve in the same context.
            childrenList.ItemTemplate = new FuncDataTemplate<DeviceNode>(
                (_, _) => (Control?)BuildNodeContentPresenter(serviceProvider));

            return root;
        }
    }
}
