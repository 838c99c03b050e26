/*
 * Builds the signage manager screen in code with Avalonia: a tinted error banner, a status banner,
 * and a three-tab control for pages, flows and screens. Every changing value comes from a binding
 * that is resolved by name against the view's DataContext, so the property and command names here
 * must match the view model's members exactly. A misspelt name is not caught at compile time; the
 * binding simply finds nothing. Repeated item rows come from ViewBuilder methods wrapped by
 * Template, and each of them receives the IServiceProvider that BuildContent passes down. Colours
 * and corner radii are dynamic resources, so they follow resource changes at runtime.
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
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class SignageManagerView : UserControl
{
    /// <summary>
    /// The constructor only calls PopulateView with this instance; no other setup happens here.
    /// </summary>
    public SignageManagerView() => PopulateView(this);

    /// <summary>
    /// Static, and it receives the view as an argument, so it touches nothing except that view. The
    /// service provider is passed unchanged to each tab builder, and from there into every item
    /// template, so one provider serves the whole tree built here.
    /// </summary>
    private static void BuildContent(IServiceProvider serviceProvider, SignageManagerView view)
    {
        // The scope is created first but attached to the view only once the content tree is
        // complete.
        var nameScope = new NameScope();

        // The indexer with the ! operator binds the property instead of setting it once. The brush
        // is looked up through the view's resources and is replaced whenever the resource behind
        // BackgroundSecondaryBrush changes.
        view[!TemplatedControl.BackgroundProperty] = Resource("BackgroundSecondaryBrush");

        // Styles added to the view apply to every descendant, including the controls the item
        // templates create, so any Border with the card class inside this view gets them. OfType
        // matches the exact type Border, not types derived from it.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("BackgroundBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(14)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            }
        });
        // Chips are smaller and rounder than cards, with 8 px of padding on each side and 1 px
        // above and below, and they centre vertically inside the row that holds them.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("chip"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("BackgroundSecondaryBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 1, 8, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // The base pill style sets no background, so a pill without the online or offline class
        // keeps the Border default and has no fill of its own.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("pill"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // These selectors need both classes, so a Border with the classes pill and online gets the
        // pill shape from the style above and this success background on top of it.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("online"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("SuccessBackgroundBrush")),
            }
        });
        // Mirrors the online rule with the warning brush. Nothing here stops a Border from
        // carrying both online and offline; when it does, both rules set Background.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("offline"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("WarningBackgroundBrush")),
            }
        });
        // The hint style is reused on every explanatory text in all three tabs. It sets 12 px text
        // at 70 % opacity with wrapping, so a long hint breaks across lines inside its column
        // instead of being clipped.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hint"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Visual.OpacityProperty, 0.7),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });

        // Rows 0 and 1 size to their banners and collapse to nothing while those banners are
        // hidden, so the tabs in row 2 take all remaining height. The tab control's SelectedIndex
        // binds to SelectedTab, which Avalonia binds both ways by default. Index 0 is Pages, 1 is
        // Flows and 2 is Screens, in the order the items are added.
        view.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children =
            {
                new Panel
                {
                    // Both children of this Panel fill the same cell, so the Border draws as a
                    // backdrop behind the message. IsVisible follows HasError, so ErrorMessage
                    // shows only while that flag is true.
                    [Grid.RowProperty] = 0,
                    Margin = new Thickness(16, 8, 16, 0),
                    [!Visual.IsVisibleProperty] = new Binding("HasError"),
                    Children =
                    {
                        new Border
                        {
                            // The opacity is set on the backdrop Border alone. The error brush
                            // therefore appears as a 15 % tint, while the message text above it
                            // keeps the full ErrorBrush colour.
                            [!Border.BackgroundProperty] = Resource("ErrorBrush"),
                            Opacity = 0.15,
                            [!Border.CornerRadiusProperty] = Resource("RadiusMedium"),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                            [!TextBlock.ForegroundProperty] = Resource("ErrorBrush"),
                            FontSize = 14,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(16, 10, 16, 10),
                        },
                    },
                },
                new Panel
                {
                    [Grid.RowProperty] = 1,
                    Margin = new Thickness(16, 8, 16, 0),
                    [!Visual.IsVisibleProperty] = new Binding("HasStatus"),
                    Children =
                    {
                        new Border
                        {
                            // The status banner uses the same layering as the error banner, with
                            // the primary brush at 12 % opacity, and is shown only while HasStatus
                            // is true. Its text has no foreground binding, so it uses the
                            // inherited colour.
                            [!Border.BackgroundProperty] = Resource("PrimaryBrush"),
                            Opacity = 0.12,
                            [!Border.CornerRadiusProperty] = Resource("RadiusMedium"),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                            FontSize = 13,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(16, 10, 16, 10),
                        },
                    },
                },
                new TabControl
                {
                    [Grid.RowProperty] = 2,
                    [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedTab"),
                    Margin = new Thickness(8, 4, 8, 0),
                    Items =
                    {
                        new TabItem { Header = "Pages", Content = BuildPagesTab(serviceProvider) },
                        new TabItem { Header = "Flows", Content = BuildFlowsTab(serviceProvider) },
                        new TabItem { Header = "Screens", Content = BuildScreensTab(serviceProvider) },
                    },
                },
            },
        };

        // The scope is attached after Content is assigned, so the finished tree sits under it.
        NameScope.SetNameScope(view, nameScope);
        // Marks the scope complete once the tree is built.
        nameScope.Complete();
    }

    /// <summary>
    /// Two star columns split the width evenly, and a Grid shares star space regardless of content.
    /// The list on the left therefore keeps half the width even while the editor on the right is
    /// hidden by IsPageOpen.
    /// </summary>
    private static Control BuildPagesTab(IServiceProvider serviceProvider) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,*"),
        Margin = new Thickness(8),
        Children =
        {
            new Grid
            {
                // The left column stacks a hint, the New page card and a scrolling list. The list
                // sits in the star row, so it gets a bounded height and scrolls instead of pushing
                // the layout taller.
                [Grid.ColumnProperty] = 0,
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    new TextBlock
                    {
                        // Row 0 holds only this hint, sized to its text, with a 10 px gap below it
                        // before the New page card.
                        [Grid.RowProperty] = 0,
                        Text = "Design a page once and reuse it on any screen.",
                        Classes = { "hint" },
                        Margin = new Thickness(2, 0, 2, 10),
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        Classes = { "card" },
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock { Text = "New page", FontWeight = FontWeight.SemiBold },
                                new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding("NewPageName"),
                                    Watermark = "Page name, e.g. Lunch menu",
                                },
                                new ComboBox
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Templates"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTemplate"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    PlaceholderText = "Start from a template…",
                                    ItemTemplate = Template(ViewBuilder.BuildTitleAndHint, serviceProvider),
                                },
                                PrimaryButton("CreatePageCommand", MaterialIconKind.Plus, "Create page"),
                            },
                        },
                    },
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 2,
                        Content = new StackPanel
                        {
                            Children =
                            {
                                new Border
                                {
                                    // The designer card is the first child inside the scrolling
                                    // StackPanel, so it scrolls together with the Pages list
                                    // rather than staying fixed. Its button binds
                                    // OpenDesignerCommand.
                                    Classes = { "card" },
                                    Child = new StackPanel
                                    {
                                        Spacing = 8,
                                        Children =
                                        {
                                            new TextBlock { Text = "Design your own", FontWeight = FontWeight.SemiBold },
                                            new TextBlock
                                            {
                                                Classes = { "hint" },
                                                Text = "Drag text and images onto a blank page in the built-in designer, then save it straight into this list.",
                                            },
                                            new Button
                                            {
                                                [!Button.CommandProperty] = new Binding("OpenDesignerCommand"),
                                                HorizontalAlignment = HorizontalAlignment.Left,
                                                [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                                                Padding = new Thickness(14, 8, 14, 8),
                                                Content = IconLabel(MaterialIconKind.Pencil, "Open designer"),
                                            },
                                        },
                                    },
                                },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Pages"),
                                    ItemTemplate = Template(ViewBuilder.BuildCardWithActions, serviceProvider),
                                },
                            },
                        },
                    },
                },
            },
            new Border
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "card" },
                [!Visual.IsVisibleProperty] = new Binding("IsPageOpen"),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // The editor header sits in an Auto row above the scrolling field
                            // area. The Close and Delete row is also Auto, so those buttons stay
                            // visible however many fields a page has.
                            [Grid.RowProperty] = 0,
                            Spacing = 4,
                            Margin = new Thickness(0, 0, 0, 10),
                            Children =
                            {
                                new TextBlock
                                {
                                    // The dotted path reads Name from SelectedPage, and the title
                                    // is empty while SelectedPage is null.
                                    [!TextBlock.TextProperty] = new Binding("SelectedPage.Name"),
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 17,
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    Text = "Fill in the text this page shows — it is kept as you type, and screens showing it update within a minute. A flow can override any of it per screen.",
                                },
                            },
                        },
                        new ScrollViewer
                        {
                            [Grid.RowProperty] = 1,
                            Content = new StackPanel
                            {
                                Spacing = 10,
                                Children =
                                {
                                    new ItemsControl
                                    {
                                        // Each field row is built by ViewBuilder.BuildFieldEditor
                                        // and takes its data from the item's inherited
                                        // DataContext, not from this call.
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("PageFields"),
                                        ItemTemplate = Template(ViewBuilder.BuildFieldEditor, serviceProvider),
                                    },
                                    new StackPanel
                                    {
                                        Spacing = 4,
                                        [!Visual.IsVisibleProperty] = new Binding("LiveFields.Count"),
                                        Children =
                                        {
                                            new TextBlock { Text = "Live fields", FontWeight = FontWeight.SemiBold, FontSize = 13 },
                                            new TextBlock
                                            {
                                                Classes = { "hint" },
                                                Text = "Filled by the platform and kept current on the screen. Enable the matching sources on each display.",
                                            },
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("LiveFields"),
                                                ItemTemplate = Template(ViewBuilder.BuildChip, serviceProvider),
                                            },
                                        },
                                    },
                                },
                            },
                        },
                        new StackPanel
                        {
                            [Grid.RowProperty] = 2,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(0, 12, 0, 0),
                            Children =
                            {
                                new Button
                                {
                                    // Close and Delete bind separate commands. Delete is told
                                    // apart only by its ErrorBrush text, and this view adds no
                                    // confirmation step before the command runs.
                                    [!Button.CommandProperty] = new Binding("ClosePageCommand"),
                                    Content = "Close",
                                    [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                                    Padding = new Thickness(16, 8, 16, 8),
                                },
                                new Button
                                {
                                    [!Button.CommandProperty] = new Binding("DeletePageCommand"),
                                    Content = "Delete",
                                    [!TemplatedControl.ForegroundProperty] = Resource("ErrorBrush"),
                                    [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                                    Padding = new Thickness(16, 8, 16, 8),
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// The Flows tab follows the Pages layout: a creation card and list in the left half, and an
    /// editor in the right half that IsFlowOpen shows or hides. Flow rows come from
    /// ViewBuilder.BuildView2.
    /// </summary>
    private static Control BuildFlowsTab(IServiceProvider serviceProvider) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,*"),
        Margin = new Thickness(8),
        Children =
        {
            new Grid
            {
                // Row 0 holds the hint, row 1 the New flow card and row 2 the scrolling Flows
                // list, which takes the remaining height.
                [Grid.ColumnProperty] = 0,
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    new TextBlock
                    {
                        // The hint sits in row 0 with the same margins as the Pages tab hint, so
                        // both tabs line up.
                        [Grid.RowProperty] = 0,
                        Classes = { "hint" },
                        Margin = new Thickness(2, 0, 2, 10),
                        Text = "A flow decides what shows, in what order and for how long.",
                    },
                    new Border
                    {
                        [Grid.RowProperty] = 1,
                        Classes = { "card" },
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new TextBlock { Text = "New flow", FontWeight = FontWeight.SemiBold },
                                new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding("NewFlowName"),
                                    Watermark = "Flow name, e.g. Lobby weekdays",
                                },
                                PrimaryButton("CreateFlowCommand", MaterialIconKind.Plus, "Create flow"),
                            },
                        },
                    },
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 2,
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Flows"),
                            ItemTemplate = Template(ViewBuilder.BuildView2, serviceProvider),
                        },
                    },
                },
            },
            new Border
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "card" },
                [!Visual.IsVisibleProperty] = new Binding("IsFlowOpen"),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // The editor uses four rows: the header, the add button, the slide
                            // list in the star row that scrolls, and the action buttons. Only the
                            // slide list grows with content.
                            [Grid.RowProperty] = 0,
                            Spacing = 4,
                            Margin = new Thickness(0, 0, 0, 10),
                            Children =
                            {
                                new TextBlock
                                {
                                    // The title shows SelectedFlow.Name and is empty while
                                    // SelectedFlow is null.
                                    [!TextBlock.TextProperty] = new Binding("SelectedFlow.Name"),
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 17,
                                },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    Text = "Add pages, set how long each is shown, and personalise the text for this flow. The running order is kept as you change it; Publish is what states it is ready to run.",
                                },
                            },
                        },
                        new Button
                        {
                            [Grid.RowProperty] = 1,
                            [!Button.CommandProperty] = new Binding("AddPageToFlowCommand"),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 0, 0, 10),
                            [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                            Padding = new Thickness(12, 6, 12, 6),
                            Content = IconLabel(MaterialIconKind.Plus, "Add the selected page"),
                        },
                        new ScrollViewer
                        {
                            [Grid.RowProperty] = 2,
                            Content = new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("FlowSlides"),
                                ItemTemplate = Template(ViewBuilder.BuildContent, serviceProvider),
                            },
                        },
                        new StackPanel
                        {
                            [Grid.RowProperty] = 3,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(0, 12, 0, 0),
                            Children =
                            {
                                new Button
                                {
                                    // Publish is styled like PrimaryButton but is built inline,
                                    // because it has no icon and does not align left.
                                    [!Button.CommandProperty] = new Binding("PublishFlowCommand"),
                                    Content = "Publish",
                                    [!TemplatedControl.BackgroundProperty] = Resource("PrimaryBrush"),
                                    [!TemplatedControl.ForegroundProperty] = Resource("TextOnPrimaryBrush"),
                                    [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                                    Padding = new Thickness(16, 8, 16, 8),
                                },
                                new Button
                                {
                                    [!Button.CommandProperty] = new Binding("CloseFlowCommand"),
                                    Content = "Close",
                                    [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                                    Padding = new Thickness(16, 8, 16, 8),
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// A header row with a hint and a Refresh button sits above a single cell that holds three
    /// overlapping states. The screens list scrolls inside the star row.
    /// </summary>
    private static Control BuildScreensTab(IServiceProvider serviceProvider) => new Grid
    {
        RowDefinitions = new RowDefinitions("Auto,*"),
        Margin = new Thickness(8),
        Children =
        {
            new Grid
            {
                // The star column lets the hint wrap within the remaining width, and the Auto
                // column keeps the Refresh button at its natural size on the right.
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 10),
                Children =
                {
                    new TextBlock
                    {
                        // Both header items are centred vertically, so a wrapped hint several
                        // lines tall keeps the button in the middle of the row.
                        [Grid.ColumnProperty] = 0,
                        Classes = { "hint" },
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = "Every screen in this tenant — whether it's alive right now, what it's showing, and its name. A name you type here is kept, and the screen shows it within a minute.",
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        [!Button.CommandProperty] = new Binding("RefreshScreensCommand"),
                        [!InputElement.IsEnabledProperty] = new Binding("!IsScreensLoading"),
                        [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                        Padding = new Thickness(12, 6, 12, 6),
                        VerticalAlignment = VerticalAlignment.Center,
                        Content = IconLabel(MaterialIconKind.Refresh, "Refresh"),
                    },
                },
            },
            new Grid
            {
                [Grid.RowProperty] = 1,
                Children =
                {
                    new Border
                    {
                        // The error card, the empty card and the list have no row or column set,
                        // so all three fill the same cell. Each has its own visibility flag
                        // (HasScreensError, ShowScreensEmpty, ShowScreensList); if more than one
                        // is true at once they draw over each other. The two cards align to the
                        // top so they do not stretch over the whole area.
                        [!Visual.IsVisibleProperty] = new Binding("HasScreensError"),
                        Classes = { "card" },
                        VerticalAlignment = VerticalAlignment.Top,
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The message binds to ScreensErrorMessage, not the top-level
                                    // ErrorMessage, so a screens failure shows inside this tab.
                                    // The Try again button reuses RefreshScreensCommand, but
                                    // unlike the header Refresh button it is not tied to
                                    // IsScreensLoading.
                                    [!TextBlock.TextProperty] = new Binding("ScreensErrorMessage"),
                                    [!TextBlock.ForegroundProperty] = Resource("ErrorBrush"),
                                    FontSize = 14,
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new Button
                                {
                                    [!Button.CommandProperty] = new Binding("RefreshScreensCommand"),
                                    Content = "Try again",
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
                                    Padding = new Thickness(16, 8, 16, 8),
                                },
                            },
                        },
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ShowScreensEmpty"),
                        Classes = { "card" },
                        VerticalAlignment = VerticalAlignment.Top,
                        Child = new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock { Text = "No screens yet", FontWeight = FontWeight.SemiBold, FontSize = 15 },
                                new TextBlock
                                {
                                    Classes = { "hint" },
                                    Text = "No signage panels have registered in this tenant. A screen appears here the first time it powers on and polls the platform.",
                                },
                            },
                        },
                    },
                    new ScrollViewer
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ShowScreensList"),
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Screens"),
                            ItemTemplate = Template(ViewBuilder.BuildView, serviceProvider),
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Takes the command by name and creates the binding from that string, so the name must match a
    /// view-model member exactly. It is used for Create page and Create flow; both get the primary
    /// fill, left alignment and an icon label.
    /// </summary>
    private static Button PrimaryButton(string command, MaterialIconKind icon, string text) => new Button
    {
        [!Button.CommandProperty] = new Binding(command),
        HorizontalAlignment = HorizontalAlignment.Left,
        [!TemplatedControl.BackgroundProperty] = Resource("PrimaryBrush"),
        [!TemplatedControl.ForegroundProperty] = Resource("TextOnPrimaryBrush"),
        [!TemplatedControl.CornerRadiusProperty] = Resource("RadiusSmall"),
        Padding = new Thickness(16, 8, 16, 8),
        Content = IconLabel(icon, text),
    };

    /// <summary>
    /// The icon is fixed at 16 by 16 pixels with 6 pixels before the text, so every icon button
    /// built here has the same spacing.
    /// </summary>
    private static StackPanel IconLabel(MaterialIconKind icon, string text) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new MaterialIcon { Kind = icon, Width = 16, Height = 16 },
            new TextBlock { Text = text },
        },
    };

    /// <summary>
    /// A new extension is created on each call, and it names its key without resolving it. Each
    /// control looks up the key through its own resources when the binding applies, and again
    /// whenever that resource changes.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// The template ignores both the item and the name scope it is given and calls build with the
    /// captured provider each time content is needed. The item reaches the control only through the
    /// DataContext that the items control assigns. The cast throws InvalidCastException if build
    /// returns something that is not a Control.
    /// </summary>
    private static FuncDataTemplate<object> Template(Func<IServiceProvider, object> build, IServiceProvider serviceProvider) =>
        new FuncDataTemplate<object>((_, _) => (Control)build(serviceProvider));
}
