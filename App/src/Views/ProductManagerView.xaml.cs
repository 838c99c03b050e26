/*
 * Builds the product manager view entirely in code: a theme-bound background, two styles, an error
 * banner and a six-tab control, all bound by path to the inherited DataContext. PopulateView
 * assembles the tree, and each Build*Tab method returns one tab body built from the shared Create*
 * helpers. List and tree items get their visuals from ContentBuilder delegates that DeferTemplate
 * wraps, so every realized item gets fresh controls. Colours, radii and spacing come from
 * Resource, so a change to those resources updates the live view.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class ProductManagerView
    {
        /// <summary>
        /// Wraps construction in BeginInit/EndInit so the property and style changes are applied as
        /// one batch rather than one by one. The name scope is attached and marked complete only
        /// after EndInit, so no names can be registered in it once the view is built.
        /// </summary>
        private static void PopulateView(IServiceProvider serviceProvider, ProductManagerView view)
        {
            var nameScope = new NameScope();
            view.BeginInit();
            view.Bind(TemplatedControl.BackgroundProperty, Resource("BackgroundSecondaryBrush"));

            // The style applies to any Border with the "count" class anywhere under the view,
            // including Borders created inside item templates, because view styles reach templated
            // descendants.
            var countStyle = new Style(x => x.OfType<Border>().Class("count"));
            countStyle.Setters.Add(new Setter(Border.BackgroundProperty, Resource("BackgroundSecondaryBrush")));
            countStyle.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)));
            countStyle.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(8, 1, 8, 1)));
            countStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            view.Styles.Add(countStyle);

            var treeItemStyle = new Style(x => x.OfType<TreeViewItem>());
            // Two-way binding ties each node's expansion to the IsExpanded property of its data
            // item. A user expanding or collapsing a node writes back to the item, and a change on
            // the item opens or closes the node.
            treeItemStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
            view.Styles.Add(treeItemStyle);

            // Row 0 is sized to the error banner and collapses when the banner is hidden. Row 1
            // takes all remaining height for the tabs.
            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            view.Content = root;

            var errorPanel = new Panel { Margin = new Thickness(16, 8, 16, 0) };
            Grid.SetRow(errorPanel, 0);
            // The banner shows only when ErrorMessage is neither null nor empty, so setting it to
            // "" hides it just as null does.
            errorPanel.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
            // The Border and the TextBlock share a Panel, so the Border fills the area behind the
            // text. The text's margin then acts as the banner's inner padding.
            var errorBorder = new Border();
            errorBorder.Bind(Border.BackgroundProperty, Resource("ErrorPanelBackgroundBrush"));
            errorBorder.Bind(Border.CornerRadiusProperty, Resource("RadiusMedium"));
            errorPanel.Children.Add(errorBorder);
            var errorText = new TextBlock();
            errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            errorText.Bind(TextBlock.ForegroundProperty, Resource("ErrorPanelForegroundBrush"));
            errorText.FontSize = 14;
            errorText.TextWrapping = TextWrapping.Wrap;
            errorText.Margin = new Thickness(16, 10, 16, 10);
            errorPanel.Children.Add(errorText);
            root.Children.Add(errorPanel);

            var tabs = new TabControl();
            Grid.SetRow(tabs, 1);
            // SelectedTab is an index into the tabs in the order of the Add calls below: Products
            // is 0, Vendors 1, Settings 2, Documents 3, Accessories 4 and Tags 5. Reordering or
            // inserting an Add changes which tab a given SelectedTab value selects.
            tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTab"));
            tabs.Margin = new Thickness(8, 4, 8, 0);
            root.Children.Add(tabs);

            tabs.Items.Add(CreateTab("Products", BuildProductsTab(serviceProvider)));
            // Both records tabs share one layout and differ only in their text, command path,
            // items path and item builder. The Settings tab lists the Categories collection.
            tabs.Items.Add(CreateTab("Vendors", BuildRecordsTab(
                "Vendor / manufacturer records. Counts show products using each vendor.",
                "NewVendorCommand", "Vendors", ContentBuilder.BuildContent, serviceProvider)));
            tabs.Items.Add(CreateTab("Settings", BuildRecordsTab(
                "Category records. Counts show products using each category.",
                "NewCategoryCommand", "Categories", ContentBuilder.BuildLayout, serviceProvider)));
            tabs.Items.Add(CreateTab("Documents", BuildDocumentsTab(serviceProvider)));
            tabs.Items.Add(CreateTab("Accessories", BuildAccessoriesTab(serviceProvider)));

            // The tab hosts whatever object Tags holds. How it is displayed depends on a data
            // template being resolved for that object's type.
            var tagsHost = new ContentControl();
            tagsHost.Bind(ContentControl.ContentProperty, new Binding("Tags"));
            tabs.Items.Add(CreateTab("Tags", tagsHost));

            view.EndInit();
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Lays out a search box with a New button above a body in which a loading indicator and a
        /// tree of products occupy the same Panel cell.
        /// </summary>
        private static Control BuildProductsTab(IServiceProvider serviceProvider)
        {
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(8, 8, 8, 4) };
            Grid.SetRow(header, 0);
            var search = new TextBox();
            Grid.SetColumn(search, 0);
            search.Bind(TextBox.TextProperty, new Binding("SearchText"));
            search.Watermark = "Search products, vendors, categories...";
            search.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(search);
            // Column 1 sits after the search box, so the button takes a leading margin to separate
            // them.
            header.Children.Add(CreateNewButton("NewProductTypeCommand", 1, true));
            grid.Children.Add(header);

            var body = new Panel();
            Grid.SetRow(body, 1);

            var loading = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8
            };
            // Only the loading stack is bound to IsLoading. The tree has no visibility binding of
            // its own.
            loading.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            var spinner = new MaterialIcon { Kind = MaterialIconKind.Loading, Width = 36, Height = 36 };
            spinner.Classes.Add("loading-spinner");
            spinner.Bind(TemplatedControl.ForegroundProperty, Resource("PrimaryBrush"));
            spinner.HorizontalAlignment = HorizontalAlignment.Center;
            loading.Children.Add(spinner);
            var loadingText = CreateSecondaryText(14);
            loadingText.Text = "Loading products…";
            loadingText.HorizontalAlignment = HorizontalAlignment.Center;
            loading.Children.Add(loadingText);
            body.Children.Add(loading);

            var tree = new TreeView();
            tree.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tree"));
            tree.Margin = new Thickness(8, 4, 8, 8);
            // The alpha byte of this ARGB value is zero, so the brush is transparent white. Unlike
            // a null background, a transparent brush still lets the tree receive pointer hits on
            // its empty area.
            tree.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            tree.BorderThickness = new Thickness(0, 0, 0, 0);
            // Each node's children are read from its own Children property, so the tree can be any
            // depth. Every level uses the same deferred item content.
            tree.ItemTemplate = new TreeDataTemplate
            {
                ItemsSource = new Binding("Children"),
                Content = DeferTemplate(ContentBuilder.BuildView, serviceProvider)
            };
            body.Children.Add(tree);

            grid.Children.Add(body);
            return grid;
        }

        /// <summary>
        /// The description header occupies row 0 and the scrolling list row 1. The New button is
        /// placed in column 1 with no leading margin, because the description text fills column 0.
        /// </summary>
        private static Control BuildRecordsTab(string description, string commandPath, string itemsPath, Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
        {
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            grid.Children.Add(CreateDescriptionHeader(description, CreateNewButton(commandPath, 1, false)));

            var list = CreateItemsList(itemsPath, build, serviceProvider);
            Grid.SetRow(list, 1);
            grid.Children.Add(list);
            return grid;
        }

        private static Control BuildDocumentsTab(IServiceProvider serviceProvider)
        {
            // Three rows: a header with search, kind filter and New button, then a counts line,
            // then the body.
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(8, 8, 8, 4) };
            Grid.SetRow(header, 0);
            var search = new TextBox();
            Grid.SetColumn(search, 0);
            search.Bind(TextBox.TextProperty, new Binding("DocumentSearchText"));
            search.Watermark = "Search documents, products, vendors...";
            search.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(search);

            // SelectedDocumentKind receives the selected item itself rather than its index, so it
            // must hold an element of DocumentKinds to show as selected.
            var kinds = new ComboBox();
            Grid.SetColumn(kinds, 1);
            kinds.Bind(ItemsControl.ItemsSourceProperty, new Binding("DocumentKinds"));
            kinds.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedDocumentKind"));
            kinds.Margin = new Thickness(8, 0, 0, 0);
            kinds.MinWidth = 150;
            kinds.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(kinds);

            header.Children.Add(CreateNewButton("NewDocumentCommand", 2, true));
            grid.Children.Add(header);

            var counts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(14, 2, 14, 6) };
            Grid.SetRow(counts, 1);
            // The counts line is hidden until DocumentsLoaded is true, so the counts are not shown
            // before loading has finished.
            counts.Bind(Visual.IsVisibleProperty, new Binding("DocumentsLoaded"));
            // StringFormat inserts the bound value at {0}. For example, a PictureCount of 3 is
            // shown as "3 pictures".
            counts.Children.Add(CreateCountText("PictureCount", "{0} pictures"));
            counts.Children.Add(CreateSeparator());
            counts.Children.Add(CreateCountText("BrochureCount", "{0} brochures"));
            counts.Children.Add(CreateSeparator());
            counts.Children.Add(CreateCountText("ManualCount", "{0} manuals"));
            counts.Children.Add(CreateSeparator());
            counts.Children.Add(CreateCountText("OtherDocumentCount", "{0} other"));
            grid.Children.Add(counts);

            // The loading text, the empty-state panel and the documents list all share one Panel
            // cell. Only the first two have visibility bindings.
            var body = new Panel();
            Grid.SetRow(body, 2);

            var loadingText = new TextBlock();
            loadingText.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            loadingText.Text = "Loading documents…";
            loadingText.HorizontalAlignment = HorizontalAlignment.Center;
            loadingText.VerticalAlignment = VerticalAlignment.Center;
            loadingText.FontSize = 14;
            loadingText.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            body.Children.Add(loadingText);

            var empty = new StackPanel();
            empty.Bind(Visual.IsVisibleProperty, new Binding("HasNoDocuments"));
            empty.Spacing = 8;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.VerticalAlignment = VerticalAlignment.Center;
            var emptyIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.File,
                Width = 40,
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            emptyIcon.Bind(TemplatedControl.ForegroundProperty, Resource("TextSecondaryBrush"));
            empty.Children.Add(emptyIcon);
            var emptyText = new TextBlock
            {
                Text = "No documents or pictures found.",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14
            };
            emptyText.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            empty.Children.Add(emptyText);
            body.Children.Add(empty);

            body.Children.Add(CreateItemsList("Documents", ContentBuilder.BuildView2, serviceProvider));

            grid.Children.Add(body);
            return grid;
        }

        /// <summary>
        /// The category filter is passed to CreateDescriptionHeader as its trailing control. The
        /// header does not set a column, so the filter's column 1 is set here first; without it the
        /// filter would overlap the description in column 0.
        /// </summary>
        private static Control BuildAccessoriesTab(IServiceProvider serviceProvider)
        {
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

            var filter = new ComboBox();
            // Its column must be set before the call below, because the header adds the control as
            // given.
            Grid.SetColumn(filter, 1);
            filter.Bind(ItemsControl.ItemsSourceProperty, new Binding("MajorCategoryFilters"));
            filter.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMajorCategoryFilter"));
            filter.MinWidth = 150;
            filter.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(CreateDescriptionHeader(
                "Webshop products. Classify each entry and link accessories / locks to products.", filter));

            // This list binds the Products collection, which is a different path from the Tree
            // collection used by the Products tab.
            var list = CreateItemsList("Products", ContentBuilder.BuildView3, serviceProvider);
            Grid.SetRow(list, 1);
            grid.Children.Add(list);
            return grid;
        }

        private static TabItem CreateTab(string header, Control content)
        {
            return new TabItem { Header = header, Content = content };
        }

        /// <summary>
        /// The header is always placed in row 0, and the description text always in column 0. The
        /// caller must assign the trailing control's column, normally 1, because this method adds
        /// the control unchanged.
        /// </summary>
        private static Grid CreateDescriptionHeader(string description, Control trailing)
        {
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 10, 8, 4) };
            Grid.SetRow(header, 0);

            var text = CreateSecondaryText(12);
            Grid.SetColumn(text, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Text = description;
            header.Children.Add(text);

            header.Children.Add(trailing);
            return header;
        }

        /// <summary>
        /// The command is bound by path, so the button follows the command's CanExecute for its
        /// enabled state. leadingMargin adds an 8-unit left gap for headers where the button
        /// follows another control.
        /// </summary>
        private static Button CreateNewButton(string commandPath, int column, bool leadingMargin)
        {
            var button = new Button();
            Grid.SetColumn(button, column);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            if (leadingMargin)
            {
                button.Margin = new Thickness(8, 0, 0, 0);
            }
            button.Classes.Add("primary");
            button.Bind(TemplatedControl.CornerRadiusProperty, Resource("RadiusSmall"));
            button.Padding = new Thickness(16, 8, 16, 8);
            button.Height = 36;

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 18, Height = 18 });
            content.Children.Add(new TextBlock { Text = "New", VerticalAlignment = VerticalAlignment.Center });
            button.Content = content;
            return button;
        }

        /// <summary>
        /// The list items are resolved against the DataContext at itemsPath, and each item is
        /// rendered through the deferred builder. The ItemsControl is wrapped in a ScrollViewer
        /// because ItemsControl does not scroll by itself.
        /// </summary>
        private static ScrollViewer CreateItemsList(string itemsPath, Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
        {
            var items = new ItemsControl();
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            // The margin comes from the SpacingChip resource, so it must resolve to a Thickness
            // for the layout to use it.
            items.Bind(Layoutable.MarginProperty, Resource("SpacingChip"));
            items.ItemTemplate = new DataTemplate { Content = DeferTemplate(build, serviceProvider) };
            return new ScrollViewer { Content = items };
        }

        private static TextBlock CreateCountText(string path, string format)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
            text.FontSize = 12;
            text.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            return text;
        }

        /// <summary>
        /// The separator uses the same secondary colour and 12-point size as the count texts it
        /// sits between.
        /// </summary>
        private static TextBlock CreateSeparator()
        {
            var text = CreateSecondaryText(12);
            text.Text = "·";
            return text;
        }

        private static TextBlock CreateSecondaryText(double fontSize)
        {
            var text = new TextBlock { FontSize = fontSize };
            text.Bind(TextBlock.ForegroundProperty, Resource("TextSecondaryBrush"));
            return text;
        }

        /// <summary>
        /// A dynamic resource lookup re-applies the value whenever the resource under that key
        /// changes, for example on a theme switch. A key that is not found leaves the property
        /// unset rather than failing.
        /// </summary>
        private static DynamicResourceExtension Resource(string key)
        {
            return new DynamicResourceExtension(key);
        }

        /// <summary>
        /// The returned function ignores the provider it is given and calls build with the captured
        /// serviceProvider instead. Each call creates new controls with their own NameScope, so
        /// realized items never share control instances. The cast throws if build returns anything
        /// that is not a Control.
        /// </summary>
        private static Func<IServiceProvider, object> DeferTemplate(Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
        {
            return _ => new TemplateResult<Control>((Control)build(serviceProvider), new NameScope());
        }
    }
}
