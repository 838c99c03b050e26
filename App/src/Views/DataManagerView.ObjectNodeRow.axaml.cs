/*
 * Part of the data manager view. The constructor passes each nonzero width of the view to its view
 * model, and two pointer handlers remember the last pressed tab menu item and stop wheel events
 * over an open view context menu. A nested builder creates, in code, the control tree for one
 * object-node row: a StackPanel that holds a selectable button and an indented ItemsControl of
 * child rows. The row's pieces bind to properties of the node in their DataContext. Colors come
 * from theme resources looked up through a host control, so they follow resource changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using App.Localization;
using App.ViewModels;
using Avalonia.Reactive;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    /// <summary>
    /// A set, so a node added more than once is held only once.
    /// </summary>
    private readonly HashSet<DataObjectNode> _dragVisitedNodes = new();
    private bool _isDraggingSelection;
    private int _activeDragSlot = -1;
    private bool _isClosingRemainingViews;
    private string _lastFittedSignature = "";
    private bool _fitToDataPending;
    private bool _themeSubscribed;

    public DataManagerView()
    {
        InitializeComponent();
        // Avalonia's property observable also delivers the current bounds when subscribed.
        // Zero-width bounds, as before first layout, are skipped, as is a DataContext that is not
        // a DataManagerViewModel. A resize to 640 wide calls UpdateForContentWidth(640).
        this.GetObservable(Avalonia.Visual.BoundsProperty).Subscribe(new AnonymousObserver<Rect>(bounds =>
        {
            if (DataContext is DataManagerViewModel vm && bounds.Width > 0)
                vm.UpdateForContentWidth(bounds.Width);
        }));
    }

    /// <summary>
    /// Only the last pressed tab button is remembered.
    /// </summary>
    private void OnTabButtonPressed(object? sender, PointerPressedEventArgs e)
    {
        // A sender that is not a MenuItem sets the field to null rather than keeping the previous
        // item.
        _lastPressedTabButton = sender as MenuItem;
    }

    private MenuItem? _lastPressedTabButton;
    private MenuItem? _lastOpenedViewMenu;

    private void OnViewMenuMouseWheel(object? sender, PointerWheelEventArgs e)
    {
        // Acts only when the sender is a MenuItem whose direct parent is a ContextMenu that is
        // open; any other wheel event passes on unchanged.
        if (sender is not MenuItem { Parent: ContextMenu contextMenu } || !contextMenu.IsOpen)
            return;

        // The equality test matches Alt alone, so Alt combined with another modifier goes to the
        // later branch.
        if (e.KeyModifiers == KeyModifiers.Alt)
        {
            e.Handled = true;
            return;
        }

        // Marking the event handled keeps the wheel from reaching controls behind the open menu.
        e.Handled = true;
    }

    private static partial class ContentBuilder
    {
        /// <summary>
        /// Builds one top-level row. The returned control sets no DataContext, so every relative
        /// binding below resolves against whatever node the hosting template supplies.
        /// </summary>
        public static Control BuildObjectNodeRow(IServiceProvider serviceProvider)
        {
            var root = new StackPanel();

            var rowButton = new Button();
            root.Children.Add(rowButton);
            rowButton.Classes.Add("data-row");
            // Toggles the "selected" style class with the node's IsSelected value.
            rowButton.BindClass("selected", new Binding("IsSelected"), null);
            // The row's DataContext is the node, so the select command is taken from the enclosing
            // DataManagerView's DataContext through an ancestor search.
            rowButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectObjectNodeCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(DataManagerView)
                }
            });
            // An empty binding path passes the node itself as the command parameter.
            rowButton.Bind(Button.CommandParameterProperty, new Binding());

            var rowBorder = new Border
            {
                Padding = new Thickness(8, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            rowButton.Content = rowBorder;
            // Resources resolve from the border's place in the tree, so the brush appears once the
            // row is attached.
            BindResource(rowBorder, Border.BorderBrushProperty, rowBorder, "RowDividerBrush");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("24,44,*,Auto")
            };
            rowBorder.Child = grid;

            var expandButton = new Button();
            grid.Children.Add(expandButton);
            Grid.SetColumn(expandButton, 0);
            expandButton.Classes.Add("chevron");
            expandButton.Bind(Button.CommandProperty, new Binding("ToggleExpandCommand"));
            // Leaf nodes hide the chevron, leaving column 0 empty but still 24 wide.
            expandButton.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));

            var chevronPanel = new Panel();
            expandButton.Content = chevronPanel;
            // Both icons sit in one Panel, bound to IsExpanded and its negation, so only one shows
            // at a time.
            chevronPanel.Children.Add(CreateIcon(MaterialIconKind.ChevronRight, 16, "TextSecondaryBrush", "!IsExpanded"));
            chevronPanel.Children.Add(CreateIcon(MaterialIconKind.ChevronDown, 16, "TextSecondaryBrush", "IsExpanded"));

            var glyphBorder = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(glyphBorder);
            Grid.SetColumn(glyphBorder, 1);

            // The primary color at 0.12 opacity gives a faint tint. A brush cannot look up
            // resources itself, so glyphBorder serves as the host.
            var glyphBackground = new SolidColorBrush { Opacity = 0.12 };
            BindResource(glyphBackground, SolidColorBrush.ColorProperty, glyphBorder, "PrimaryColor");
            glyphBorder.Background = glyphBackground;

            var glyphPanel = new Panel();
            glyphBorder.Child = glyphPanel;

            var glyphText = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            glyphPanel.Children.Add(glyphText);
            glyphText.Bind(TextBlock.TextProperty, new Binding("Glyph"));
            BindResource(glyphText, TextBlock.ForegroundProperty, glyphText, "PrimaryBrush");
            // The text glyph shows for ordinary nodes and the link icon for links, since their
            // visibility bindings are negations of each other.
            glyphText.Bind(Visual.IsVisibleProperty, new Binding("!IsLink"));

            var linkIcon = CreateIcon(MaterialIconKind.Link, 18, "PrimaryBrush", "IsLink");
            linkIcon.HorizontalAlignment = HorizontalAlignment.Center;
            linkIcon.VerticalAlignment = VerticalAlignment.Center;
            glyphPanel.Children.Add(linkIcon);

            var textPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            };
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 2);

            var titleText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            BindResource(titleText, TextBlock.ForegroundProperty, titleText, "TextBrush");

            var detailText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textPanel.Children.Add(detailText);
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            BindResource(detailText, TextBlock.ForegroundProperty, detailText, "MetadataTextBrush");

            var linkBadge = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(linkBadge);
            Grid.SetColumn(linkBadge, 3);
            linkBadge.Bind(Visual.IsVisibleProperty, new Binding("IsLink"));
            BindResource(linkBadge, Border.BackgroundProperty, linkBadge, "StatusNeutralBackgroundBrush");

            var linkBadgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            linkBadge.Child = linkBadgeText;
            // The serviceProvider parameter exists so the localization extension can produce a
            // binding for the badge text here.
            linkBadgeText.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Link_Badge").ProvideValue(serviceProvider));
            BindResource(linkBadgeText, TextBlock.ForegroundProperty, linkBadgeText, "StatusNeutralForegroundBrush");

            var childItems = new ItemsControl
            {
                Margin = new Thickness(20, 0, 0, 0)
            };
            root.Children.Add(childItems);
            childItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
            // The 20 left margin indents children under their parent. The list shows only while
            // expanded, and its template applies only to DataObjectNode items.
            childItems.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            // Child rows use BuildObjectNodeContent rather than this method.
            childItems.ItemTemplate = new FuncDataTemplate<DataObjectNode>((_, _) => (Control)BuildObjectNodeContent(serviceProvider));

            return root;
        }

        /// <summary>
        /// visibleWhen is a binding path and may carry a leading "!" to negate it, as the chevron
        /// calls do.
        /// </summary>
        private static MaterialIcon CreateIcon(MaterialIconKind kind, double size, string foregroundKey, string visibleWhen)
        {
            var icon = new MaterialIcon
            {
                Kind = kind,
                Width = size,
                Height = size
            };
            BindResource(icon, TemplatedControl.ForegroundProperty, icon, foregroundKey);
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            return icon;
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, Control host, string key)
        {
            // The resource observable pushes a new value whenever the key's resource changes under
            // the host, such as on a theme switch, and the target property follows it.
            target.Bind(property, host.GetResourceObservable(key));
        }
    }
}
