/*
 * Builds, in code, the Avalonia controls that display tree nodes and data rows in the data manager
 * view. The object and type node builders wrap the current data context in a ContentPresenter that
 * uses a template from static resources, looked up through the caller's service provider. The row
 * template creates a fresh button tree for each DataObjectRow. In that tree, child bindings
 * resolve against the row, and brushes follow resource observables so they update when the
 * resources change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using App.ViewModels;

namespace App.Views;

public partial class DataManagerView : UserControl
{
    private static partial class ContentBuilder
    {
        public static object BuildObjectNodeContent(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter();
            // An empty Binding passes the inherited DataContext itself as the content, so the node
            // template renders the node object.
            presenter.Bind(ContentPresenter.ContentProperty, new Binding());
            // The `as` cast leaves ContentTemplate null when the resource is not an IDataTemplate.
            presenter.ContentTemplate = new StaticResourceExtension("ObjectNodeTemplate").ProvideValue(serviceProvider) as IDataTemplate;
            return presenter;
        }

        public static object BuildDataRowTemplate(IServiceProvider serviceProvider)
        {
            // Both lambda arguments are ignored, so each realized row gets its own new control
            // tree from BuildDataRowButton2, bound through its inherited DataContext.
            return new FuncDataTemplate<DataObjectRow>((_, _) => (Control)BuildDataRowButton2(serviceProvider));
        }

        public static object BuildDataRowButton2(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("data-row");
            // The command comes from the DataContext of the element named Root, not from the row,
            // while the parameter is the row's Object property.
            button.Bind(Button.CommandProperty, new Binding("#Root.DataContext.OpenObjectCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding("Object"));

            var rowBorder = new Border();
            button.Content = rowBorder;
            rowBorder.Padding = new Thickness(4, 8, 4, 8);
            rowBorder.Bind(Border.BorderBrushProperty, rowBorder.GetResourceObservable("RowDividerBrush"));
            rowBorder.BorderThickness = new Thickness(0, 0, 0, 1);

            var grid = new Grid();
            rowBorder.Child = grid;
            // A fixed 40-pixel column holds the 32-pixel icon, leaving 8 pixels of spacing; the
            // star column takes the remaining width.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(40, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };

            var iconBorder = new Border();
            grid.Children.Add(iconBorder);
            Grid.SetColumn(iconBorder, 0);
            iconBorder.Width = 32;
            iconBorder.Height = 32;
            // A corner radius of 16, half of the 32-pixel size, makes the icon border a circle.
            iconBorder.CornerRadius = new CornerRadius(16);
            iconBorder.VerticalAlignment = VerticalAlignment.Center;

            var iconBackground = new SolidColorBrush();
            iconBackground.Bind(SolidColorBrush.ColorProperty, iconBorder.GetResourceObservable("PrimaryColor"));
            // Setting opacity on the brush rather than the border tints only the background,
            // leaving the glyph fully opaque.
            iconBackground.Opacity = 0.12;
            iconBorder.Background = iconBackground;

            var glyph = new TextBlock();
            iconBorder.Child = glyph;
            glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
            glyph.FontSize = 14;
            glyph.FontWeight = FontWeight.SemiBold;
            glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable("PrimaryBrush"));
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;

            var textPanel = new StackPanel();
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 1);
            textPanel.Spacing = 2;
            textPanel.VerticalAlignment = VerticalAlignment.Center;
            textPanel.Margin = new Thickness(4, 0, 0, 0);

            var title = new TextBlock();
            textPanel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 13;
            title.FontWeight = FontWeight.SemiBold;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextBrush"));
            // Ellipsis trimming works because the star column bounds the text width; an unbounded
            // column would let long titles grow instead.
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            var detail = new TextBlock();
            textPanel.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.FontSize = 11;
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("MetadataTextBrush"));
            detail.TextTrimming = TextTrimming.CharacterEllipsis;

            return button;
        }

        public static object BuildTypeNodeContent(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter();
            presenter.Bind(ContentPresenter.ContentProperty, new Binding());
            presenter.ContentTemplate = new StaticResourceExtension("TypeNodeTemplate").ProvideValue(serviceProvider) as IDataTemplate;
            return presenter;
        }
    }
}
