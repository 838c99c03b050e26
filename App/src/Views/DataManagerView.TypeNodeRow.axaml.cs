/*
 * Builds in code the visual tree for one node of a type hierarchy: a clickable row above an
 * indented list of the node's children. Each part binds to properties of the row's data context,
 * so the tree keeps no state of its own and follows the node as it changes. A click on the row
 * sends the node to a selection command taken from the element named Root. The chevron runs the
 * node's own ToggleExpandCommand, and IsExpanded then switches the chevron icons and shows or
 * hides the child list. Brushes come from resource observables, so resource changes reach the row
 * without rebuilding it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using App.ViewModels;
using App.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    private partial class ContentBuilder
    {
        /// <summary>
        /// The serviceProvider is needed by the ProvideValue calls of the reflection binding and
        /// the localize extension, and it is passed on to the child template. The result is
        /// returned as object.
        /// </summary>
        public static object BuildRootStackPanel(IServiceProvider serviceProvider)
        {
            var root = new StackPanel();

            var rowButton = new Button();
            root.Children.Add(rowButton);
            rowButton.Classes.Add("data-row");
            rowButton.BindClass("selected", new Binding("IsSelected"), null);
            // The command is found on the DataContext of the element named Root, not on the row's
            // own data. Each row therefore reports to one shared selection command.
            rowButton.Bind(Button.CommandProperty, new ReflectionBindingExtension("#Root.DataContext.SelectTypeNodeCommand").ProvideValue(serviceProvider));
            // An empty Binding yields the row's whole DataContext, so the selection command
            // receives the node object itself.
            rowButton.Bind(Button.CommandParameterProperty, new Binding());

            // Only the bottom edge has thickness, which draws a single divider line under each
            // row.
            var rowBorder = new Border
            {
                Padding = new Thickness(8, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            rowButton.Content = rowBorder;
            rowBorder.Bind(Border.BorderBrushProperty, rowBorder.GetResourceObservable("RowDividerBrush"));

            // The columns hold the chevron (24 px), the 36 px glyph circle with spare room (44
            // px), the text, which takes what is left, and the badge, sized to its content. For
            // example, with a 100 px badge the text gets the grid width minus 168 px.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(24, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(44, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            rowBorder.Child = grid;

            // Expand / collapse toggle
            var chevronButton = new Button();
            grid.Children.Add(chevronButton);
            Grid.SetColumn(chevronButton, 0);
            chevronButton.Classes.Add("chevron");
            chevronButton.Bind(Button.CommandProperty, new Binding("ToggleExpandCommand"));
            // Leaf nodes hide the chevron, but column 0 keeps its fixed 24 px, so glyphs stay
            // aligned whether a node has children or not.
            chevronButton.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));

            var chevronPanel = new Panel();
            chevronButton.Content = chevronPanel;

            var collapsedIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.ChevronRight,
                Width = 16,
                Height = 16
            };
            chevronPanel.Children.Add(collapsedIcon);
            collapsedIcon.Bind(MaterialIcon.ForegroundProperty, collapsedIcon.GetResourceObservable("TextSecondaryBrush"));
            // The "!" negates IsExpanded, so exactly one of the two stacked icons is visible at a
            // time.
            collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));

            var expandedIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.ChevronDown,
                Width = 16,
                Height = 16
            };
            chevronPanel.Children.Add(expandedIcon);
            expandedIcon.Bind(MaterialIcon.ForegroundProperty, expandedIcon.GetResourceObservable("TextSecondaryBrush"));
            expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

            // Type glyph
            var glyphBorder = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(glyphBorder);
            Grid.SetColumn(glyphBorder, 1);

            // The Color is bound to the PrimaryColor resource, and the 0.12 opacity turns it into
            // a faint tint behind the glyph text, which is drawn at full strength.
            var glyphBackground = new SolidColorBrush { Opacity = 0.12 };
            glyphBackground.Bind(SolidColorBrush.ColorProperty, glyphBorder.GetResourceObservable("PrimaryColor"));
            glyphBorder.Background = glyphBackground;

            var glyphText = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            glyphBorder.Child = glyphText;
            glyphText.Bind(TextBlock.TextProperty, new Binding("Glyph"));
            glyphText.Bind(TextBlock.ForegroundProperty, glyphText.GetResourceObservable("PrimaryBrush"));

            // Title, detail and related text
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
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextBrush"));

            var detailText = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textPanel.Children.Add(detailText);
            detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("MetadataTextBrush"));

            var relatedText = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            textPanel.Children.Add(relatedText);
            relatedText.Bind(TextBlock.TextProperty, new Binding("RelatedText"));
            relatedText.Bind(TextBlock.ForegroundProperty, relatedText.GetResourceObservable("MetadataTextBrush"));
            // This text wraps instead of trimming, so it can make the row taller. It takes no
            // space when HasRelated is false.
            relatedText.Bind(Visual.IsVisibleProperty, new Binding("HasRelated"));

            // Published badge
            var badgePanel = new Panel { VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(badgePanel);
            // When IsPublished is false the only child is hidden, so this Auto column measures to
            // zero width and the text column gets that room.
            Grid.SetColumn(badgePanel, 3);

            var publishedBorder = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                CornerRadius = new CornerRadius(10)
            };
            badgePanel.Children.Add(publishedBorder);
            publishedBorder.Bind(Visual.IsVisibleProperty, new Binding("IsPublished"));
            publishedBorder.Bind(Border.BackgroundProperty, publishedBorder.GetResourceObservable("StatusSuccessSoftBackgroundBrush"));

            var publishedText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold
            };
            publishedBorder.Child = publishedText;
            // The badge text comes from the localization key, not from the node data.
            publishedText.Bind(TextBlock.TextProperty, new LocalizeExtension("DataManager_Published").ProvideValue(serviceProvider));
            publishedText.Bind(TextBlock.ForegroundProperty, publishedText.GetResourceObservable("StatusSuccessSoftForegroundBrush"));

            // Child nodes
            var childrenControl = new ItemsControl
            {
                Margin = new Thickness(20, 0, 0, 0)
            };
            // The 20 px left margin adds up at each level, so a grandchild row starts 40 px to the
            // right of its root row.
            root.Children.Add(childrenControl);
            childrenControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
            // Children are shown only while the node is expanded.
            childrenControl.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            // Each child row is built by BuildTypeNodeContent with the same service provider rather
            // than by this method, so the children reuse that template's name scope and
            // localization context. Nesting depth is limited only by the Children data.
            childrenControl.ItemTemplate = new FuncDataTemplate<DataTypeNode>(
                (_, _) => (Control)BuildTypeNodeContent(serviceProvider));

            // The StackPanel holds the row button first and the child list under it.
            return root;
        }
    }
}
