/*
 * Builds four small Avalonia control trees in code, each from a static method that returns a new
 * control as object: a title row with an optional badge, two bound text blocks, and a two-line
 * label stack. Text comes from compiled single-property bindings that read the control's data
 * context and update through property-change notification. Brushes use dynamic resources, so they
 * follow resource changes such as a theme switch. The methods share no state, and only the badge
 * text uses the service provider, to resolve a localized string.
 */
using System;
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using App.Localization;
using CompiledAvaloniaXaml;

namespace App.Views;

public partial class DeviceConciergeContentSection : UserControl
{
    private partial class ViewBuilder
    {
        public static object BuildGridContent(IServiceProvider serviceProvider)
        {
            // The star column takes the width left over, so a long title is trimmed with an
            // ellipsis, while the auto column sizes to the badge and keeps it whole.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var title = new TextBlock();
            grid.Children.Add(title);
            Grid.SetColumn(title, 0);
            // The path has one property step, so the text follows that single data-context
            // property and refreshes when it raises a change notification.
            title.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.GetLayoutDisplayTitleInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            title.FontSize = 12;
            title.FontWeight = FontWeight.SemiBold;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            title.VerticalAlignment = VerticalAlignment.Center;

            // When the binding below yields false, the badge is hidden and takes no layout space,
            // so the auto column shrinks to zero and the title gets the full row.
            var badge = new Border();
            grid.Children.Add(badge);
            Grid.SetColumn(badge, 1);
            // The margin sits on the left only, so it spaces the badge from the title and
            // disappears with the badge.
            badge.Margin = new Thickness(6, 0, 0, 0);
            badge.Padding = new Thickness(6, 1, 6, 1);
            badge.CornerRadius = new CornerRadius(8);
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Bind(Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.GetLayoutIsRunningHereInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush"));

            var badgeText = new TextBlock();
            badge.Child = badgeText;
            // The localization extension resolves its key through the given service provider; this
            // is the only place these methods use the provider.
            badgeText.Bind(TextBlock.TextProperty, new LocalizeExtension("ConciergeContent_RunningHere").ProvideValue(serviceProvider));
            badgeText.FontSize = 9;
            badgeText.FontWeight = FontWeight.SemiBold;
            // This brush is a separate resource from the badge's background, so the badge text
            // stays readable when either brush changes.
            badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));

            return grid;
        }

        /// <summary>
        /// Same as the variant below except for the property the text binds to.
        /// </summary>
        public static object BuildBoundTextBlock(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.ZoneAssignOptionLabelInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            text.FontSize = 12;
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            return text;
        }

        public static object BuildBoundTextBlockVariant(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.pqc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            text.FontSize = 12;
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            return text;
        }

        public static object BuildStatusStack(IServiceProvider serviceProvider)
        {
            var stack = new StackPanel();
            // A spacing of 1 keeps the bold label and the smaller description close together as
            // one visual unit.
            stack.Spacing = 1;

            var label = new TextBlock();
            stack.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.PageTemplateLabelInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            label.FontSize = 12;
            label.FontWeight = FontWeight.SemiBold;
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));

            var description = new TextBlock();
            stack.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.PageTemplateDescriptionInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            description.FontSize = 10;
            // The secondary brush and 10-point size rank the description below the 12-point
            // semibold label.
            description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));

            return stack;
        }
    }
}
