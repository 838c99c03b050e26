/*
 * Static factories that build Avalonia control trees in code, each taking the template's service
 * provider and returning a new root control. Bindings without a source resolve against whatever
 * data context the returned control receives. Only two builders read the service provider: the
 * templated presenter looks up the "ObjectNodeTemplate" resource, and the row button finds the
 * element named Root. The plain-named and "Copy" or "Plain" builders produce identical trees.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using App.Converters;
using App.Services;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    private partial class ContentBuilder
    {
        public static object BuildFormattedHeadingLabel(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The binding has no path, so the converter receives the whole data context rather
            // than one property of it.
            textBlock.Bind(TextBlock.TextProperty, new Binding
            {
                Converter = DataFormatLabelConverter.Instance
            });
            return textBlock;
        }

        public static object BuildHeadingLabel(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Heading"));
            return textBlock;
        }

        public static object BuildHorizontalWrapPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        /// <summary>
        /// IsChecked binds two-way by default in Avalonia, so ticking the box writes back to the
        /// item's IsSelected.
        /// </summary>
        public static object BuildSelectableHeadingCheckBox(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox
            {
                FontSize = 12,
                Margin = new Thickness(0, 0, 16, 0)
            };
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Heading"));
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
            return checkBox;
        }

        public static object BuildHorizontalWrapPanelCopy(IServiceProvider serviceProvider)
        {
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        public static object BuildSelectableHeadingCheckBoxCopy(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox
            {
                FontSize = 12,
                Margin = new Thickness(0, 0, 16, 0)
            };
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Heading"));
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
            return checkBox;
        }

        public static object BuildTemplatedContentPresenter(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter();
            // The empty Binding makes the presenter's content the data context item itself.
            presenter.Bind(ContentPresenter.ContentProperty, new Binding());
            var template = new StaticResourceExtension("ObjectNodeTemplate").ProvideValue(serviceProvider);
            // If the resource is not an IDataTemplate, the cast yields null and no explicit
            // template is set.
            presenter.ContentTemplate = template as IDataTemplate;
            return presenter;
        }

        public static object BuildDataRowButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("data-row");

            // The "#Root" path names an element, so the binding takes the name scope from the
            // template's service provider to find it.
            // The command comes from Root's data context rather than the row item, so every row
            // calls the same ChooseNewTypeCommand.
            button.Bind(Button.CommandProperty, new ReflectionBindingExtension("#Root.DataContext.ChooseNewTypeCommand").ProvideValue(serviceProvider));
            // The parameter is the row's own item, so the shared command can tell which entry was
            // clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var rowBorder = new Border
            {
                Padding = new Thickness(4, 10, 4, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            button.Content = rowBorder;
            // GetResourceObservable pushes a new value whenever the resource changes, for example
            // on a theme switch, instead of reading it once.
            rowBorder.Bind(Border.BorderBrushProperty, rowBorder.GetResourceObservable("RowDividerBrush"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("44,*")
            };
            rowBorder.Child = grid;

            var iconBorder = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            // At 0.12 opacity the primary colour gives only a faint tint behind the glyph, which
            // itself uses the full-strength PrimaryBrush.
            var iconBackground = new SolidColorBrush
            {
                Opacity = 0.12
            };
            // Binding the colour rather than swapping in a brush keeps this brush's 0.12 opacity
            // while following the PrimaryColor resource.
            iconBackground.Bind(SolidColorBrush.ColorProperty, iconBorder.GetResourceObservable("PrimaryColor"));
            iconBorder.Background = iconBackground;

            var glyph = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconBorder.Child = glyph;
            glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
            glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable("PrimaryBrush"));

            var labels = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            };
            Grid.SetColumn(labels, 1);
            grid.Children.Add(labels);

            var displayName = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            labels.Children.Add(displayName);
            displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            displayName.Bind(TextBlock.ForegroundProperty, displayName.GetResourceObservable("TextBrush"));

            // The kind label is smaller than the 13-point display name and uses the metadata
            // brush, so it reads as secondary text.
            var kindLabel = new TextBlock
            {
                FontSize = 11
            };
            labels.Children.Add(kindLabel);
            kindLabel.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
            kindLabel.Bind(TextBlock.ForegroundProperty, kindLabel.GetResourceObservable("MetadataTextBrush"));

            return button;
        }

        public static object BuildHeadingLabelPlain(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Heading"));
            return textBlock;
        }
    }
}
