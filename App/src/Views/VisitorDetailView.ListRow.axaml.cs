/*
 * Builds the visual tree in code for one list row: a bordered row with a round icon badge on the
 * left, a title over a subtitle in the middle and a time note on the right. The row's text comes
 * from bindings to Title, Subtitle and TimeText on the row's data context. Its colors come from
 * theme resource lookups.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Views;

public partial class VisitorDetailView : UserControl
{
    private partial class ButtonBuilder
    {
        public static object BuildLayout(IServiceProvider provider)
        {
            // A bottom-only border thickness draws a single divider line under each row.
            var root = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Binding to the resource observable, rather than reading the brush once, lets the
            // border follow later changes to the resource, such as a theme switch.
            root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("BorderBrush"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            root.Child = grid;

            var iconHost = new Panel
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(iconHost, 0);
            grid.Children.Add(iconHost);

            var iconCircle = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16)
            };
            iconCircle.Bind(Border.BackgroundProperty, iconCircle.GetResourceObservable("PrimaryBrush"));
            iconHost.Children.Add(iconCircle);

            var icon = new MaterialIcon
            {
                Kind = (MaterialIconKind)6730,
                Width = 16,
                Height = 16
            };
            icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("LegacyWhiteForegroundBrush"));
            iconCircle.Child = icon;

            var textStack = new StackPanel
            {
                Spacing = 2
            };
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            var titleText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            // A path-only binding resolves Title against the DataContext that the row inherits.
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextBrush"));
            textStack.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                FontSize = 11
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("TextSecondaryBrush"));
            textStack.Children.Add(subtitleText);

            var noteText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(noteText, 2);
            noteText.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            noteText.Bind(TextBlock.ForegroundProperty, noteText.GetResourceObservable("TextSecondaryBrush"));
            grid.Children.Add(noteText);

            return root;
        }
    }
}
