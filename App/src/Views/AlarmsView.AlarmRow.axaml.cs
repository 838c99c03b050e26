/*
 * Builds one row of the alarms list in code and returns it as the row's root object. A
 * swipe-reveal control wraps a full-width button, and the button holds a bordered three-column
 * grid: a round icon, a stack of text lines, and two badges. Every data binding reads from the
 * row's DataContext (Title, Message, Timestamp, Source, Severity and Status), while theme colours
 * come from dynamic resources so they update when the resources change. Clicking the row runs the
 * list view model's SelectAlarmCommand with the row's item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using App.Converters;
using App.Helpers;
using App.ViewModels;

namespace App.Views;

public partial class AlarmsView : UserControl
{
    private partial class ViewBuilder
    {
        /// <summary>
        /// The service provider is used only to resolve the LocalDateTimeConverter static resource
        /// for the timestamp line. Each call builds a fresh, independent control tree for one row.
        /// </summary>
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var swipe = new SwipeRevealControl();
            swipe.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("WorkspaceBackgroundBrush"));

            // Row button: the command comes from the list's view model, the parameter is the alarm itself.
            var rowButton = new Button();
            swipe.Content = rowButton;
            // The path climbs to the nearest ItemsControl ancestor and reads SelectAlarmCommand
            // from that control's DataContext, not the row's. If the row is not hosted inside an
            // ItemsControl, the binding stays unresolved and the button has no command.
            rowButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectAlarmCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty Binding targets the DataContext itself, so the command receives the whole
            // alarm item rather than one of its properties.
            rowButton.Bind(Button.CommandParameterProperty, new Binding());
            rowButton.Classes.Add("alarm-row");
            // The top byte of this ARGB value is the alpha, and zero makes the brush fully
            // transparent, so the swipe control's background shows through the button.
            rowButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            rowButton.Padding = new Thickness(0);
            rowButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Stretching the content as well as the button lets the grid's star column take all
            // the remaining width.
            rowButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            rowButton.Cursor = new Cursor(StandardCursorType.Hand);

            var rowBorder = new Border();
            rowButton.Content = rowBorder;
            rowBorder.Padding = new Thickness(12, 10, 12, 10);
            rowBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("RowDividerBrush"));
            rowBorder.BorderThickness = new Thickness(0, 0, 0, 1);

            // Column 0 is fixed at 40 to fit the 36-wide icon circle, and column 2 sizes to its
            // badges. Column 1 gets whatever is left, so only the text column shrinks and trims
            // when the row is narrow.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,*,Auto")
            };
            rowBorder.Child = grid;

            // Icon column.
            var iconBorder = new Border();
            grid.Children.Add(iconBorder);
            Grid.SetColumn(iconBorder, 0);
            iconBorder.Width = 36;
            iconBorder.Height = 36;
            // A radius of 18 is half of the 36 width and height, so the border renders as a
            // circle.
            iconBorder.CornerRadius = new CornerRadius(18);
            iconBorder.VerticalAlignment = VerticalAlignment.Center;
            iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("StatusErrorSoftBackgroundBrush"));

            var icon = new MaterialIcon();
            iconBorder.Child = icon;
            icon.Kind = (MaterialIconKind)917;
            icon.Width = 18;
            icon.Height = 18;
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("StatusErrorSoftForegroundBrush"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;

            // Text column.
            var textPanel = new StackPanel();
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 1);
            textPanel.Spacing = 2;
            textPanel.VerticalAlignment = VerticalAlignment.Center;
            textPanel.Margin = new Thickness(4, 0, 8, 0);

            var titleText = new TextBlock();
            textPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontSize = 13;
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;

            var messageText = new TextBlock();
            textPanel.Children.Add(messageText);
            messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
            messageText.FontSize = 11;
            messageText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            messageText.TextTrimming = TextTrimming.CharacterEllipsis;

            var metaPanel = new StackPanel();
            textPanel.Children.Add(metaPanel);
            metaPanel.Orientation = Orientation.Horizontal;
            metaPanel.Spacing = 6;

            var timeText = new TextBlock();
            metaPanel.Children.Add(timeText);
            // The converter is resolved once, when the row is built. The explicit cast throws if
            // the resource exists but is not an IValueConverter.
            timeText.Bind(TextBlock.TextProperty, new Binding("Timestamp")
            {
                Converter = (IValueConverter?)new StaticResourceExtension("LocalDateTimeConverter").ProvideValue(serviceProvider)
            });
            timeText.FontSize = 10;
            timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));

            var separatorText = new TextBlock();
            metaPanel.Children.Add(separatorText);
            separatorText.Text = "·";
            separatorText.FontSize = 10;
            separatorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // The separator uses the same Source test as the source text, so the dot appears only
            // between a timestamp and a non-empty source. For example, a Source of "" or null
            // hides both and leaves the time on its own.
            separatorText.Bind(Visual.IsVisibleProperty, new Binding("Source")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            var sourceText = new TextBlock();
            metaPanel.Children.Add(sourceText);
            sourceText.Bind(TextBlock.TextProperty, new Binding("Source"));
            sourceText.FontSize = 10;
            sourceText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            sourceText.Bind(Visual.IsVisibleProperty, new Binding("Source")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            // Badge column.
            var badgePanel = new StackPanel();
            grid.Children.Add(badgePanel);
            Grid.SetColumn(badgePanel, 2);
            badgePanel.VerticalAlignment = VerticalAlignment.Center;
            badgePanel.Spacing = 4;

            var severityBadge = new Border();
            badgePanel.Children.Add(severityBadge);
            // Both badge brushes come from the same Severity value through the converter's
            // background and foreground instances, which keeps the badge fill and its text colour
            // paired.
            severityBadge.Bind(Border.BackgroundProperty, new Binding("Severity")
            {
                Converter = SemanticStatusBrushConverter.BackgroundInstance
            });
            severityBadge.CornerRadius = new CornerRadius(10);
            severityBadge.Padding = new Thickness(8, 3, 8, 3);

            var severityText = new TextBlock();
            severityBadge.Child = severityText;
            severityText.Bind(TextBlock.TextProperty, new Binding("Severity"));
            severityText.FontSize = 10;
            severityText.Bind(TextBlock.ForegroundProperty, new Binding("Severity")
            {
                Converter = SemanticStatusBrushConverter.ForegroundInstance
            });
            severityText.FontWeight = FontWeight.SemiBold;

            var statusBadge = new Border();
            badgePanel.Children.Add(statusBadge);
            statusBadge.CornerRadius = new CornerRadius(10);
            statusBadge.Padding = new Thickness(8, 3, 8, 3);
            // Unlike the severity badge, the status badge uses fixed success brushes, so its
            // colour does not change with the Status text.
            statusBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("StatusSuccessSoftBackgroundBrush"));

            var statusText = new TextBlock();
            statusBadge.Child = statusText;
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            statusText.FontSize = 10;
            statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("StatusSuccessSoftForegroundBrush"));
            statusText.FontWeight = FontWeight.SemiBold;

            // The swipe control is the outermost element, so it becomes the root of the generated
            // row.
            return swipe;
        }
    }
}
