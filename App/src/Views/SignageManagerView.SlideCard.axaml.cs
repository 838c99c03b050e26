/*
 * Builds, entirely in code, the control tree for one slide card in the signage manager view: a
 * header with the title, a kind chip and up, down and remove buttons, a duration spinner, a
 * weather condition row with its summary chip, and a list of the slide's values. Every displayed
 * or edited field is a binding against the card's own DataContext, the slide item. The three
 * buttons send their commands to the DataContext of the nearest enclosing ItemsControl and pass
 * that slide as the parameter. Nothing is cached, so each call returns a new, independent tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace App.Views;

public partial class SignageManagerView : UserControl
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// Returns a fresh Border each time it is called, so no two cards share controls. The
        /// serviceProvider argument is never read here; it is only handed on to the item-template
        /// helpers, which run again for every item they render. Callers get an object, not a
        /// Control, and must cast it if they need control members.
        /// </summary>
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            // The "card" and "chip" classes carry no styling of their own here; their look comes
            // from whatever styles in scope target those class names. Padding and the remove
            // button's foreground use DynamicResourceExtension, so they follow later changes to
            // the SpacingChip and ErrorBrush resources, such as a theme switch.
            return new Border
            {
                Classes = { "card" },
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new Grid
                        {
                            // The first column is star-sized and takes all width the three Auto
                            // button columns leave over. On a 400-pixel card with buttons
                            // measuring 30, 38 and 70 pixels, the title area gets the remaining
                            // 262. Long titles therefore squeeze into that space rather than
                            // pushing the buttons off the card. The down button's 4-pixel side
                            // margins keep it apart from its neighbours.
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                            Children =
                            {
                                new StackPanel
                                {
                                    // The indexer with an attached property sets Grid.Column on
                                    // the child. Children left without it would all fall into
                                    // column 0 and overlap the title.
                                    [Grid.ColumnProperty] = 0,
                                    Spacing = 2,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The ! indexer turns the Binding into a
                                            // one-way-by-default link on TextProperty, resolved
                                            // against the slide item. Title and KindLabel refresh
                                            // only if the item raises change notifications. The
                                            // buttons below differ: their command bindings use a
                                            // FindAncestor RelativeSource, so they resolve only
                                            // once the card sits inside an ItemsControl. The empty
                                            // Binding() for CommandParameter passes the whole
                                            // slide item, telling the shared command which slide
                                            // to move or remove.
                                            [!TextBlock.TextProperty] = new Binding("Title"),
                                            FontWeight = FontWeight.SemiBold,
                                        },
                                        new Border
                                        {
                                            Classes = { "chip" },
                                            HorizontalAlignment = HorizontalAlignment.Left,
                                            Child = new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("KindLabel"),
                                                FontSize = 11,
                                            },
                                        },
                                    },
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Content = "↑",
                                    [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("SpacingChip"),
                                    [!Button.CommandProperty] = new Binding("DataContext.MoveSlideUpCommand")
                                    {
                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                                    },
                                    [!Button.CommandParameterProperty] = new Binding(),
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Content = "↓",
                                    [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("SpacingChip"),
                                    Margin = new Thickness(4, 0, 4, 0),
                                    [!Button.CommandProperty] = new Binding("DataContext.MoveSlideDownCommand")
                                    {
                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                                    },
                                    [!Button.CommandParameterProperty] = new Binding(),
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 3,
                                    Content = "Remove",
                                    [!TemplatedControl.PaddingProperty] = new DynamicResourceExtension("SpacingChip"),
                                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("ErrorBrush"),
                                    [!Button.CommandProperty] = new Binding("DataContext.RemoveSlideCommand")
                                    {
                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                                    },
                                    [!Button.CommandParameterProperty] = new Binding(),
                                },
                            },
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The spinner limits the duration to whole steps between 1 and
                                    // 3600 seconds, so a slide shows for at most one hour. The
                                    // binding converts between the spinner's decimal value and
                                    // DurationS, whatever its declared type.
                                    Text = "Seconds",
                                    VerticalAlignment = VerticalAlignment.Center,
                                    FontSize = 12,
                                    Opacity = 0.75,
                                },
                                new NumericUpDown
                                {
                                    [!NumericUpDown.ValueProperty] = new Binding("DurationS"),
                                    Minimum = 1m,
                                    Maximum = 3600m,
                                    Increment = 1m,
                                    Width = 110,
                                },
                            },
                        },
                        new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                new StackPanel
                                {
                                    // This row edits the slide's weather trigger. The kind
                                    // selector is always shown. The comparison selector and the
                                    // threshold spinner appear only while IsTemperatureCondition
                                    // is true, so non-temperature kinds show just the first combo.
                                    // Each combo's item template ignores its item and namescope
                                    // arguments, so what a template row displays depends entirely
                                    // on bindings inside the control the helper builds.
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The threshold spinner allows −90 to 90 in steps of
                                            // 1. FormatString "0.#" shows at most one decimal: 20
                                            // appears as "20", 21.5 as "21.5" and 21.55 as "21.6".
                                            // The "°C" watermark only shows while the value is
                                            // empty. The summary chip beneath is hidden unless
                                            // HasWeatherCondition is true, and the final
                                            // ItemsControl renders each entry of Values through
                                            // BuildLabelAndValueStack.
                                            Text = "Plays when",
                                            VerticalAlignment = VerticalAlignment.Center,
                                            FontSize = 12,
                                            Opacity = 0.75,
                                        },
                                        new ComboBox
                                        {
                                            Width = 150,
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("WeatherKindOptions"),
                                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedWeatherKind"),
                                            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildLabelTextBlock(serviceProvider)),
                                        },
                                        new ComboBox
                                        {
                                            Width = 110,
                                            [!Visual.IsVisibleProperty] = new Binding("IsTemperatureCondition"),
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("WeatherComparisonOptions"),
                                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedWeatherComparison"),
                                            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildLabelTextBlockCopy(serviceProvider)),
                                        },
                                        new NumericUpDown
                                        {
                                            Width = 130,
                                            [!Visual.IsVisibleProperty] = new Binding("IsTemperatureCondition"),
                                            [!NumericUpDown.ValueProperty] = new Binding("WeatherThreshold"),
                                            Increment = 1m,
                                            Minimum = -90m,
                                            Maximum = 90m,
                                            FormatString = "0.#",
                                            Watermark = "°C",
                                        },
                                    },
                                },
                                new Border
                                {
                                    Classes = { "chip" },
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    [!Visual.IsVisibleProperty] = new Binding("HasWeatherCondition"),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("WeatherSummary"),
                                        FontSize = 11,
                                    },
                                },
                            },
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Values"),
                            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildLabelAndValueStack(serviceProvider)),
                        },
                    },
                },
            };
        }
    }
}
