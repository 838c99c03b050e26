/*
 * Code-behind for a ticket detail view. When the template is applied, it loads the ticket details
 * through the view model, wires up the upload button and listens for button clicks anywhere in the
 * view so it can open attachments. Clicking an attachment downloads it through the view model and
 * opens the returned file path with the platform launcher. Uploading reads one picked file fully
 * into memory and passes its name and bytes to the view model. A nested factory builds, in code, a
 * bordered item showing author, date and text, bound by property name to its data context and
 * coloured with dynamic theme brushes.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using App.Models;
using App.ViewModels;

namespace App.Views;

public partial class TicketDetailView : UserControl
{
    private async void OnAttachmentClick(object? sender, RoutedEventArgs e)
    {
        // Every Button click in the view reaches this handler, so the pattern only acts on buttons
        // named "AttachmentItem" whose Tag holds the attachment, and ignores all other clicks.
        if (e.Source is Button { Name: "AttachmentItem", Tag: TicketAttachment attachment } &&
            DataContext is TicketDetailViewModel vm)
        {
            var path = await vm.DownloadAttachmentAsync(attachment);
            // A null path means there is no local file, so nothing is launched.
            if (path != null)
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.Launcher != null)
                    await topLevel.Launcher.LaunchFileInfoAsync(new FileInfo(path));
            }
        }
    }

    private async void OnUploadClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TicketDetailViewModel vm || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Select attachment", AllowMultiple = false });
        // Cancelling the picker returns an empty list, so nothing is uploaded.
        if (files.Count == 0) return;
        await using var stream = await files[0].OpenReadAsync();
        // The whole file is buffered, so memory use grows with the file's size.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        await vm.UploadAttachmentAsync(files[0].Name, buffer.ToArray());
    }

    protected override async void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        if (DataContext is TicketDetailViewModel vm)
            await vm.LoadDetailsAsync();
        var upload = this.FindControl<Button>("UploadAttachmentButton");
        if (upload != null)
            upload.Click += OnUploadClick;

        // The handler is registered on the view itself, so attachment buttons created from item
        // templates need no wiring of their own.
        AddHandler(Button.ClickEvent, OnAttachmentClick, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
    }

    private partial class AttachmentItemFactory
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var createdBy = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            // If CreatedBy is null, the item shows "Unknown" instead of a blank name.
            createdBy.Bind(TextBlock.TextProperty, new Binding("CreatedBy") { TargetNullValue = "Unknown" });
            createdBy.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryBrush"));

            var createdDate = new TextBlock
            {
                FontSize = 10
            };
            createdDate.Bind(TextBlock.TextProperty, new Binding("CreatedDate"));
            createdDate.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            header.Children.Add(createdBy);
            header.Children.Add(createdDate);

            var text = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));

            var content = new StackPanel
            {
                Spacing = 4
            };
            content.Children.Add(header);
            content.Children.Add(text);

            // Only the bottom edge has a thickness, which draws a separator line under each item.
            var border = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 2, 0, 2),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = content
            };
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
            return border;
        }
    }
}
