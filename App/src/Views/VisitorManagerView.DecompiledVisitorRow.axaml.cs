/*
 * Builds in code the visual tree for one visitor row and returns it as a borderless button. The
 * button's command comes from the VisitorManagerViewModel that is the DataContext of the nearest
 * ItemsControl ancestor, and its parameter is the row's own data context. Inside is a three-column
 * grid: an avatar that layers a photo over an initials circle, a stack of name and detail lines,
 * and overlapping status badges. Local helpers create compiled bindings to the row's data, dynamic
 * resource bindings, text lines that can hide when empty, and badges. The serviceProvider is only
 * used to resolve the Base64ToImage converter.
 */
using System;
using App.ViewModels;
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views
{
    public partial class VisitorManagerView : UserControl
    {
        private partial class ViewBuildClosure
        {
            public static object BuildContent(IServiceProvider serviceProvider)
            {
                // Builds a one-step compiled binding to an INPC property on the row's data
                // context; a null converter passes the value through unchanged.
                static CompiledBindingExtension BindTo(IPropertyInfo property, IValueConverter converter = null) =>
                    new CompiledBindingExtension(new CompiledBindingPathBuilder()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build())
                    {
                        Converter = converter
                    };

                // A dynamic resource binding follows resource changes at runtime, such as a theme
                // switch, instead of copying the brush once at build time.
                static void UseResource(Control control, AvaloniaProperty property, string key) =>
                    control.Bind(property, new DynamicResourceExtension(key));

                // With hideWhenEmpty, IsVisible is bound to the same property through
                // IsNotNullOrEmpty, so a null or empty value takes the block out of layout and the
                // surrounding StackPanel spacing closes up.
                static TextBlock CreateBoundText(IPropertyInfo property, double fontSize, string brushKey, bool trimmed, bool hideWhenEmpty)
                {
                    var text = new TextBlock { FontSize = fontSize };
                    text.Bind(TextBlock.TextProperty, BindTo(property));
                    UseResource(text, TextBlock.ForegroundProperty, brushKey);
                    if (trimmed)
                        text.TextTrimming = TextTrimming.CharacterEllipsis;
                    if (hideWhenEmpty)
                        text.Bind(Visual.IsVisibleProperty, BindTo(property, StringConverters.IsNotNullOrEmpty));
                    return text;
                }

                // The badge's IsVisible is bound straight to visibleWhen with no converter, so
                // that property must supply a bool; the label text is fixed rather than bound.
                static Border CreateBadge(IPropertyInfo visibleWhen, string backgroundKey, string label, string foregroundKey)
                {
                    var badge = new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(8, 3, 8, 3)
                    };
                    badge.Bind(Visual.IsVisibleProperty, BindTo(visibleWhen));
                    UseResource(badge, Border.BackgroundProperty, backgroundKey);

                    var text = new TextBlock
                    {
                        Text = label,
                        FontSize = 10,
                        FontWeight = FontWeight.SemiBold
                    };
                    UseResource(text, TextBlock.ForegroundProperty, foregroundKey);
                    badge.Child = text;
                    return badge;
                }

                var button = new Button
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    CornerRadius = new CornerRadius(0),
                    BorderThickness = new Thickness(0)
                };
                // The row's own DataContext is the item, not the view model. The path therefore
                // climbs to the first ItemsControl ancestor, index 0, reads its DataContext and
                // casts it to VisitorManagerViewModel before reading the command property.
                button.Bind(Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<VisitorManagerViewModel>()
                    .Property(XamlIlHelpers.vcm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
                // An empty binding path binds to the DataContext itself, so the command receives
                // the row's item as its parameter.
                button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

                var rowBorder = new Border
                {
                    Padding = new Thickness(12, 10, 12, 10),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                // Only the bottom edge has thickness 1, which draws a divider line between
                // consecutive rows.
                UseResource(rowBorder, Border.BorderBrushProperty, "BorderBrush");
                button.Content = rowBorder;

                // The 40-pixel first column fits the 36-pixel avatar. The star column takes the
                // remaining width, and Auto sizes the last column to its badge. Because the star
                // column's width is bounded, text trimming in the details column can take effect.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,Auto") };
                rowBorder.Child = grid;

                // A Panel draws its children on top of one another in the order they are added.
                // The photo circle is added after the initials circle, so when the photo is
                // visible it covers the initials.
                var avatar = new Panel
                {
                    Width = 36,
                    Height = 36,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(avatar, 0);
                grid.Children.Add(avatar);

                // A corner radius of 18 on a 36 by 36 border, half the size, makes it a full
                // circle.
                var initialsCircle = new Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new CornerRadius(18)
                };
                UseResource(initialsCircle, Border.BackgroundProperty, "PrimaryBrush");
                avatar.Children.Add(initialsCircle);

                var initials = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                initials.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.vco()));
                UseResource(initials, TextBlock.ForegroundProperty, "LegacyWhiteForegroundBrush");
                initialsCircle.Child = initials;

                // ClipToBounds makes the square image take the circle's rounded shape. This
                // border's visibility decides whether the photo or the initials show.
                var photoCircle = new Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new CornerRadius(18),
                    ClipToBounds = true
                };
                photoCircle.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.vcq()));
                avatar.Children.Add(photoCircle);

                var photo = new Image
                {
                    Stretch = Stretch.UniformToFill,
                    Width = 36,
                    Height = 36
                };
                // The converter is looked up once, when the row is built, through serviceProvider,
                // so a resource named Base64ToImage must be reachable from this point and must be
                // an IValueConverter.
                var base64ToImage = (IValueConverter)new StaticResourceExtension("Base64ToImage").ProvideValue(serviceProvider);
                photo.Bind(Image.SourceProperty, BindTo(XamlIlHelpers.vct(), base64ToImage));
                photoCircle.Child = photo;

                var details = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 8, 0)
                };
                Grid.SetColumn(details, 1);
                grid.Children.Add(details);

                // The name line has no empty check, so it keeps its height even when the bound
                // value is empty.
                var name = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                name.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.vcw()));
                details.Children.Add(name);

                var infoLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                details.Children.Add(infoLine);

                // The first info text hides when empty. The separator binds to the same property
                // with the same converter, so the dot appears only when that text does; the text
                // after it is always shown.
                infoLine.Children.Add(CreateBoundText(XamlIlHelpers.vcz(), 11, "TextSecondaryBrush", true, true));

                var separator = new TextBlock
                {
                    Text = "\u00b7",
                    FontSize = 11
                };
                UseResource(separator, TextBlock.ForegroundProperty, "TextSecondaryBrush");
                separator.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.vcz(), StringConverters.IsNotNullOrEmpty));
                infoLine.Children.Add(separator);

                infoLine.Children.Add(CreateBoundText(XamlIlHelpers.vdb(), 11, "TextSecondaryBrush", false, false));

                // Each of these two lines hides when its value is empty. The second uses the
                // primary brush instead of the secondary one.
                details.Children.Add(CreateBoundText(XamlIlHelpers.vde(), 11, "TextSecondaryBrush", true, true));
                details.Children.Add(CreateBoundText(XamlIlHelpers.vdh(), 11, "PrimaryBrush", true, true));

                var iconLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4
                };
                // Visibility is checked on the whole line rather than on the text inside it, so
                // the icon never shows by itself next to an empty value. That is why the inner
                // text is created with hideWhenEmpty false.
                iconLine.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.vdk(), StringConverters.IsNotNullOrEmpty));
                details.Children.Add(iconLine);

                var icon = new MaterialIcon
                {
                    Kind = (MaterialIconKind)1422,
                    Width = 12,
                    Height = 12
                };
                UseResource(icon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");
                iconLine.Children.Add(icon);

                iconLine.Children.Add(CreateBoundText(XamlIlHelpers.vdk(), 10, "TextSecondaryBrush", true, false));

                // The three badges occupy the same cell, each shown by its own bound flag. If more
                // than one flag is true, they are drawn on top of one another.
                var status = new Panel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(status, 2);
                grid.Children.Add(status);

                status.Children.Add(CreateBadge(XamlIlHelpers.vdm(), "StatusSuccessSolidBackgroundBrush", "Checked In", "StatusSuccessSolidForegroundBrush"));
                status.Children.Add(CreateBadge(XamlIlHelpers.vdo(), "StatusWarningSolidBackgroundBrush", "Checked Out", "StatusWarningSolidForegroundBrush"));
                status.Children.Add(CreateBadge(XamlIlHelpers.vdq(), "BackgroundSecondaryBrush", "Pre-Registered", "TextSecondaryBrush"));

                // The button is the root element of the row, so clicking anywhere in the row runs
                // the command.
                return button;
            }
        }
    }
}
