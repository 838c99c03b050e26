/*
 * Builds in code the control tree for one dashboard tile: a button whose DataContext is one tab
 * item. The button holds a panel that stacks two cards, a module card and an add-module card, and
 * IsPlaceholder and its negation decide which one shows. Commands are read from the view model of
 * the enclosing ItemsControl through ancestor bindings, and the tab item itself is passed as the
 * command parameter. Brushes, radii, padding and shadows come from dynamic resource lookups, so
 * they follow resource changes without rebuilding the tree. The service provider is used only to
 * resolve the localized header of the remove menu item.
 */
using System;
using App.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class DashboardView
    {
        private partial class DashboardLayoutBuilder
        {
            /// <summary>
            /// Each call builds a new tree that shares no controls with earlier calls, and the root
            /// button is returned typed as object.
            /// </summary>
            public static object BuildLayout(IServiceProvider serviceProvider)
            {
                // Tile button for a single dashboard tab
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(0),
                    Background = new ImmutableSolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // The command resolves against the DataContext of the nearest ItemsControl
                // ancestor, which is the list's owner, not the tile's own item.
                button.Bind(Button.CommandProperty, ParentBinding("OpenTabCommand"));
                // A Binding with no path binds to the current DataContext, so OpenTabCommand
                // receives the whole tab item.
                button.Bind(Button.CommandParameterProperty, new Binding());
                // Turns off the hold gesture for the button, so a long press raises no Holding
                // event on it.
                InputElement.SetIsHoldingEnabled(button, false);
                // The add-module style class is present while IsPlaceholder is true and is removed
                // when it becomes false, so styles can single out placeholder tiles.
                button.BindClass("add-module", new Binding("IsPlaceholder"), null);

                // Context menu for removing the tab
                var contextMenu = new ContextMenu();
                button.ContextMenu = contextMenu;
                // The leading "!" negates the value, so the remove menu is hidden on placeholder
                // tiles.
                contextMenu.Bind(Visual.IsVisibleProperty, new Binding("!IsPlaceholder"));

                var removeItem = new MenuItem();
                contextMenu.Items.Add(removeItem);
                // The header is bound to the localized string for this key, resolved through the
                // given service provider.
                removeItem.Bind(MenuItem.HeaderProperty, new LocalizeExtension("Dashboard_RemoveFromDashboard_Tab").ProvideValue(serviceProvider));
                // The menu item inherits the tile's item DataContext, and its nearest ItemsControl
                // ancestor is the context menu itself, so the lookup walks the logical tree to the
                // second ItemsControl, the one hosting the tile.
                removeItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.RemoveTabFromDashboardCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                        AncestorLevel = 2,
                        Tree = TreeType.Logical
                    }
                });
                // Passing the tile's item tells RemoveTabFromDashboardCommand which tab to remove.
                removeItem.Bind(MenuItem.CommandParameterProperty, new Binding());

                // Both cards share the panel's single cell and overlap. Only one is visible at a
                // time because their IsVisible bindings are exact opposites.
                var panel = new Panel();
                button.Content = panel;

                // Module card
                var card = new Border
                {
                    BorderThickness = new Thickness(1),
                    MinWidth = 140,
                    MinHeight = 96,
                    ClipToBounds = true
                };
                panel.Children.Add(card);
                // Visible only for real modules.
                card.Bind(Visual.IsVisibleProperty, new Binding("!IsPlaceholder"));
                BindResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
                BindResource(card, Border.CornerRadiusProperty, "RadiusLarge");
                BindResource(card, Border.BorderBrushProperty, "CardBorderBrush");
                BindResource(card, Border.BoxShadowProperty, "CardShadow");
                BindResource(card, Decorator.PaddingProperty, "SpacingLarge");

                // Rows: 0 is the header and takes all spare height, 1 is an 8px gap, 2 is the 16px
                // subtitle row, 3 is a 12px gap, 4 is the 1px separator, and 5 is the footer sized
                // to content. Rows 1 and 3 stay empty and only add spacing.
                var cardGrid = new Grid { RowDefinitions = new RowDefinitions("*,8,16,12,1,Auto") };
                card.Child = cardGrid;

                // The icon keeps its natural width, and the metric fills the rest of the row,
                // aligned right.
                var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                Grid.SetRow(headerGrid, 0);
                cardGrid.Children.Add(headerGrid);

                var icon = new MaterialIcon
                {
                    Width = 28,
                    Height = 28,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(icon, 0);
                headerGrid.Children.Add(icon);
                // The bound Icon value sets the MaterialIconKind shown.
                icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
                BindResource(icon, TemplatedControl.ForegroundProperty, "PrimaryBrush");

                var metricText = new TextBlock
                {
                    FontSize = 28,
                    FontWeight = FontWeight.SemiBold,
                    LineHeight = 32,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(metricText, 1);
                headerGrid.Children.Add(metricText);
                metricText.Bind(TextBlock.TextProperty, new Binding("MetricText"));
                BindResource(metricText, TextBlock.ForegroundProperty, "TextBrush");
                // When HasMetric is false the metric is hidden, and the icon stays in its own
                // column.
                metricText.Bind(Visual.IsVisibleProperty, new Binding("HasMetric"));

                var subtitleText = new TextBlock
                {
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The subtitle sits in the fixed 16px row and ends with an ellipsis when it is too
                // long for the card width.
                Grid.SetRow(subtitleText, 2);
                cardGrid.Children.Add(subtitleText);
                subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                BindResource(subtitleText, TextBlock.ForegroundProperty, "TextSecondaryBrush");
                subtitleText.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));

                var separator = new Rectangle
                {
                    Height = 1,
                    Opacity = 0.4
                };
                // A 1px line in row 4 at 40% opacity, dividing the header area from the footer.
                Grid.SetRow(separator, 4);
                cardGrid.Children.Add(separator);
                BindResource(separator, Shape.FillProperty, "BorderBrush");

                // The 12px top margin adds space between the separator and the footer, which sits
                // in a row sized only to its content.
                var footerGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 12, 0, 0)
                };
                Grid.SetRow(footerGrid, 5);
                cardGrid.Children.Add(footerGrid);

                var titleText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // The title takes the star column, so it gets whatever width the badge leaves and
                // trims with an ellipsis when that is not enough.
                Grid.SetColumn(titleText, 0);
                footerGrid.Children.Add(titleText);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                BindResource(titleText, TextBlock.ForegroundProperty, "TextBrush");

                var badge = new Border
                {
                    Padding = new Thickness(8, 2, 8, 2),
                    MinWidth = 72,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(badge, 1);
                footerGrid.Children.Add(badge);
                // When HasBadge is false the badge is hidden and the Auto column shrinks, giving
                // the title the full footer width.
                badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
                BindResource(badge, Border.CornerRadiusProperty, "RadiusSmall");
                BindResource(badge, Border.BackgroundProperty, "BackgroundSecondaryBrush");

                var badgeText = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badge.Child = badgeText;
                badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
                BindResource(badgeText, TextBlock.ForegroundProperty, "TextSecondaryBrush");

                // Placeholder card for adding a module
                var addCard = new Border
                {
                    BorderBrush = new ImmutableSolidColorBrush(Colors.Transparent),
                    MinWidth = 140,
                    MinHeight = 96,
                    ClipToBounds = true
                };
                panel.Children.Add(addCard);
                // Shown only for placeholder items, the mirror image of the module card's
                // visibility.
                addCard.Bind(Visual.IsVisibleProperty, new Binding("IsPlaceholder"));
                // These classes are hooks for styles. The border brush starts transparent, so any
                // visible outline depends on styles that target add-module-card.
                addCard.Classes.Add("add-module-card");
                BindResource(addCard, Border.BackgroundProperty, "AddModuleBackgroundBrush");
                BindResource(addCard, Border.CornerRadiusProperty, "RadiusLarge");
                BindResource(addCard, Border.BorderThicknessProperty, "AddModuleBorderThickness");
                BindResource(addCard, Decorator.PaddingProperty, "SpacingLarge");

                var addStack = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 8
                };
                addCard.Child = addStack;

                var addIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.Plus,
                    Width = 32,
                    Height = 32,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                addIcon.Classes.Add("add-module-foreground");
                addStack.Children.Add(addIcon);
                BindResource(addIcon, TemplatedControl.ForegroundProperty, "AddModuleForegroundBrush");

                var addText = new TextBlock
                {
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                addStack.Children.Add(addText);
                // The placeholder reuses the item's Title as its caption under the plus icon.
                addText.Bind(TextBlock.TextProperty, new Binding("Title"));
                addText.Classes.Add("add-module-foreground");
                BindResource(addText, TextBlock.ForegroundProperty, "AddModuleForegroundBrush");

                return button;
            }

            /// <summary>
            /// Builds a binding to a property on the DataContext of the nearest ItemsControl
            /// ancestor. For example, "OpenTabCommand" becomes the path
            /// "DataContext.OpenTabCommand". Unlike the remove item's binding, it sets no ancestor
            /// level and so takes the closest match.
            /// </summary>
            private static Binding ParentBinding(string propertyName)
            {
                return new Binding("DataContext." + propertyName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                };
            }

            /// <summary>
            /// Binds through a dynamic resource, so the property is looked up by key in the
            /// resource scope and updates whenever that resource changes, such as on a theme
            /// switch.
            /// </summary>
            private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
            {
                target.Bind(property, new DynamicResourceExtension(resourceKey));
            }
        }
    }
}
