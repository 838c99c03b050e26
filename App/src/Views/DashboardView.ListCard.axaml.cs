/*
 * Builds the dashboard's card layout in code rather than markup: a uniform grid for the cards and
 * one card per list widget. Each card has a header holding a title and a localized view-all
 * button, a divider, and a list of entries. Bindings resolve against the DataContext each card
 * receives, and some reach up the visual tree for shared values and commands. Theme values come
 * through dynamic resources, so the visuals follow resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using App.Localization;
using App.Models;
using App.ViewModels;

namespace App.Views;

public partial class DashboardView : UserControl
{
    private partial class DashboardLayoutBuilder
    {
        public static object BuildRootGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Column count comes from the DataContext of the nearest ancestor UserControl, so the
            // grid reflows whenever that ColumnCount value changes.
            grid.Bind(UniformGrid.ColumnsProperty, new Binding("DataContext.ColumnCount")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            return grid;
        }

        /// <summary>
        /// The card's own DataContext must carry Title and Items, since both bindings below are
        /// relative to it.
        /// </summary>
        public static object BuildCardBorder(IServiceProvider serviceProvider)
        {
            // ClipToBounds keeps child content from drawing past the card's edges.
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                MinWidth = 240,
                MinHeight = 160,
                Margin = new Thickness(0, 0, 8, 8),
                ClipToBounds = true
            };
            // Dynamic resource bindings re-resolve when the resource changes, so switching themes
            // restyles cards that already exist.
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
            card.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusLarge"));
            card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush"));
            card.Bind(Border.BoxShadowProperty, new DynamicResourceExtension("CardShadow"));

            // Row 0 auto-sizes to the header, and row 1 gives all remaining height to the entry
            // list.
            var content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            card.Child = content;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(16, 12, 16, 12)
            };
            Grid.SetRow(header, 0);
            content.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            header.Children.Add(title);

            var viewAllButton = new Button
            {
                FontSize = 12,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 2, 4, 2),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(viewAllButton, 1);
            // ProvideValue needs the service provider passed in, which is why the factory method
            // takes it.
            viewAllButton.Bind(ContentControl.ContentProperty, new LocalizeExtension("Dashboard_ViewAll").ProvideValue(serviceProvider));
            viewAllButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            // The command lives on the enclosing ItemsControl's DataContext, not on the card, so
            // the binding searches ancestors. The path-less binding on the next statement passes
            // the card's own DataContext as the command parameter.
            viewAllButton.Bind(Button.CommandProperty, new Binding("DataContext.ViewAllCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            viewAllButton.Bind(Button.CommandParameterProperty, new Binding());
            header.Children.Add(viewAllButton);

            // The divider shares row 0 with the header and is bottom-aligned, so it draws along
            // the header's lower edge.
            var divider = new Rectangle
            {
                Height = 1,
                Opacity = 0.5,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(16, 0, 16, 0)
            };
            Grid.SetRow(divider, 0);
            divider.Bind(Shape.FillProperty, new DynamicResourceExtension("BorderBrush"));
            content.Children.Add(divider);

            // Each ListWidgetEntry gets a new control from BuildContent2, built with the same
            // service provider.
            var entries = new ItemsControl
            {
                Margin = new Thickness(0, 0, 0, 4),
                ItemTemplate = new FuncDataTemplate<ListWidgetEntry>((_, _) => (Control)BuildContent2(serviceProvider))
            };
            Grid.SetRow(entries, 1);
            entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            content.Children.Add(entries);

            return card;
        }
    }
}
