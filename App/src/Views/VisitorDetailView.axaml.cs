/*
 * Builds, in code, the item template for the visitor's documents list. Each entry is a full-width
 * button showing a file icon, the document title, the file name and the upload date, plus a small
 * remove button. Both buttons get their commands from the data context of the nearest enclosing
 * ItemsControl and pass the item itself as the parameter. Colours, padding and corner radii come
 * from dynamic resource lookups, so they follow any change to those resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using App.Models;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class VisitorDetailView : UserControl
{
    public VisitorDetailView()
    {
        InitializeComponent();
        // The factory ignores both the item and the name scope it is given. Avalonia calls it once
        // per realised entry and then gives the returned control the item as its data context.
        // That is how the relative bindings below reach each VisitorDocumentItem.
        DocumentsList.ItemTemplate = new FuncDataTemplate<VisitorDocumentItem>((_, _) => (Control)ButtonBuilder.BuildButton(null!));
    }

    private partial class ButtonBuilder
    {
        public static object BuildButton(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The data context here is the document item, so the command is looked up on the
            // list's view model through the ancestor binding.
            button.Bind(Button.CommandProperty, ItemsControlCommand("ViewDocumentCommand"));
            // A binding with no path yields the data context itself, so the command receives the
            // whole VisitorDocumentItem.
            button.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(button, "View document");

            var border = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1)
            };
            BindResource(border, Border.PaddingProperty, "SpacingMedium");
            BindResource(border, Border.BackgroundProperty, "BackgroundSecondaryBrush");
            BindResource(border, Border.BorderBrushProperty, "BorderBrush");
            button.Content = border;

            // The columns are Auto, star and Auto: the icon takes 40 plus its 12 right margin, the
            // remove button takes 28, and the details fill the width between them.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            border.Child = grid;

            // File icon
            var iconBorder = new Border
            {
                Width = 40,
                Height = 40,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(iconBorder, 0);
            BindResource(iconBorder, Border.CornerRadiusProperty, "RadiusMedium");
            BindResource(iconBorder, Border.BackgroundProperty, "PrimaryBrush");
            grid.Children.Add(iconBorder);

            var fileIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.File,
                Width = 20,
                Height = 20
            };
            BindResource(fileIcon, MaterialIcon.ForegroundProperty, "LegacyWhiteForegroundBrush");
            iconBorder.Child = fileIcon;

            // File name / details
            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
            BindResource(title, TextBlock.ForegroundProperty, "TextBrush");
            details.Children.Add(title);

            var info = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            details.Children.Add(info);

            var fileName = new TextBlock
            {
                FontSize = 11
            };
            fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
            BindResource(fileName, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // Hiding an empty or null file name keeps the row's 10-unit spacing from leaving a gap
            // before the upload date.
            fileName.Bind(Visual.IsVisibleProperty, new Binding("FileName")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            info.Children.Add(fileName);

            var uploadedOn = new TextBlock
            {
                FontSize = 11
            };
            uploadedOn.Bind(TextBlock.TextProperty, new Binding("UploadedOnDisplay"));
            BindResource(uploadedOn, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            info.Children.Add(uploadedOn);

            // Delete button
            var deleteButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Top,
                Width = 28,
                Height = 28,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(deleteButton, 2);
            // The remove button sits inside the view button's content but binds its own command
            // and parameter the same way. A click on it invokes DeleteDocumentCommand for this
            // item.
            deleteButton.Bind(Button.CommandProperty, ItemsControlCommand("DeleteDocumentCommand"));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            BindResource(deleteButton, Button.CornerRadiusProperty, "RadiusMedium");
            BindResource(deleteButton, Button.BorderBrushProperty, "BorderBrush");
            ToolTip.SetTip(deleteButton, "Remove document");
            grid.Children.Add(deleteButton);

            var closeIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 15,
                Height = 15
            };
            BindResource(closeIcon, MaterialIcon.ForegroundProperty, "ErrorBrush");
            deleteButton.Content = closeIcon;

            return button;
        }

        /// <summary>
        /// FindAncestor with AncestorType ItemsControl walks up from the bound control to the first
        /// ItemsControl above it. The path then reads the named command from that control's
        /// DataContext. If no such ancestor exists, or its data context lacks the property, the
        /// binding yields no command.
        /// </summary>
        private static Binding ItemsControlCommand(string commandName) =>
            new Binding($"DataContext.{commandName}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };

        /// <summary>
        /// DynamicResourceExtension resolves the key through the control's resource lookup chain.
        /// It updates the property whenever the resource changes, for example on a theme switch,
        /// which a one-time lookup would not do.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string resourceKey) =>
            control.Bind(property, new DynamicResourceExtension(resourceKey));
    }
}
