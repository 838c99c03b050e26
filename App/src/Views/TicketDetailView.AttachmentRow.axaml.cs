/*
 * Loads the ticket detail view's XAML and builds, in code, the row shown for one attachment. The
 * factory's static method returns a flat button whose content is a horizontal panel holding an
 * icon and two stacked text lines. Every text binding reads from the DataContext the row inherits,
 * so that object should expose FileName, UploadedBy and FormattedSize. Colors come from dynamic
 * resources, so they follow theme changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class TicketDetailView : UserControl
{
    public TicketDetailView()
    {
        // Loading here means the XAML-defined content exists as soon as the view is constructed.
        AvaloniaXamlLoader.Load(this);
    }

    private partial class AttachmentItemFactory
    {
        private const MaterialIconKind AttachmentIconKind = (MaterialIconKind)2863;

        public static object BuildAttachmentItem(IServiceProvider serviceProvider)
        {
            // The ARGB value has alpha 00, so the button background is fully transparent and only
            // its content shows.
            var button = new Button
            {
                Name = "AttachmentItem",
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 1, 0, 1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                BorderThickness = new Thickness(0)
            };
            // A Binding with no path targets the DataContext itself, so Tag holds the attachment
            // object and a click handler can recover it from the sender.
            button.Bind(Control.TagProperty, new Binding());

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            button.Content = row;

            var icon = new MaterialIcon
            {
                Kind = AttachmentIconKind,
                Width = 16,
                Height = 16
            };
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            row.Children.Add(icon);

            var texts = new StackPanel
            {
                Spacing = 1
            };
            row.Children.Add(texts);

            var fileName = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                TextDecorations = TextDecorations.Underline
            };
            fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
            fileName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));
            texts.Children.Add(fileName);

            var details = new TextBlock
            {
                FontSize = 10
            };
            details.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            // With UploadedBy "Admin" and FormattedSize "2 KB" this shows "Admin · 2 KB"; if
            // UploadedBy cannot be resolved, its fallback gives "Unknown · 2 KB".
            var detailsBinding = new MultiBinding
            {
                StringFormat = "{0} · {1}"
            };
            detailsBinding.Bindings.Add(new Binding("UploadedBy") { FallbackValue = "Unknown" });
            detailsBinding.Bindings.Add(new Binding("FormattedSize") { FallbackValue = "" });
            details.Bind(TextBlock.TextProperty, detailsBinding);
            texts.Children.Add(details);

            // Callers receive only the root button; the inner panels and text blocks are reachable
            // through its Content.
            return button;
        }
    }
}
