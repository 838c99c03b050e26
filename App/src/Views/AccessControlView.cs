/*
 * Builds the access control screen in code. A static routine fills an AccessControlView with a
 * grid that holds an error banner, a loading line and three tabs. Bindings to the data context
 * (ErrorMessage, IsLoading, SelectedTab, AccessPoints, OneTimeCodes, AccessLogs,
 * OpenGenerateDialogCommand) drive everything shown after construction. Each tab lists its
 * collection through an item template that asks AccessControlViewBuilder for one control per row.
 * When a collection has no items, the tab shows an icon-and-text empty state instead. BeginInit
 * and EndInit bracket the construction, and the name scope is attached last.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using App.Helpers;
using App.Models;

namespace App.Views;

public partial class AccessControlView : UserControl
{
    private static void PopulateAccessControlView(IServiceProvider serviceProvider, AccessControlView view)
    {
        // Shared by the empty states for their centred grey captions; the brush is a dynamic
        // resource, so the text follows theme changes.
        TextBlock CreateSecondaryText(string text, double fontSize)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            return textBlock;
        }

        // The collectionPath must name a collection property on the data context, because
        // visibility is derived from its Count.
        StackPanel CreateEmptyState(string collectionPath, MaterialIconKind iconKind, string message)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 8,
                Margin = new Thickness(0, 40, 0, 40)
            };
            // The leading "!" negates the count as a boolean. For "AccessPoints" the path becomes
            // "!AccessPoints.Count": with 0 items the panel shows, and with 3 items it hides.
            panel.Bind(Visual.IsVisibleProperty, new Binding("!" + collectionPath + ".Count"));

            var icon = new MaterialIcon
            {
                Kind = iconKind,
                Width = 36,
                Height = 36,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            panel.Children.Add(icon);

            panel.Children.Add(CreateSecondaryText(message, 14));
            return panel;
        }

        // Batches property changes until EndInit at the end, so the view isn't treated as
        // initialized while half built.
        view.BeginInit();
        ResponsiveHelper.SetObserve(view, true);
        view.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BackgroundSecondaryBrush"));

        // The banner and loading text take only their own height, and the tab control fills the
        // remaining space.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        };
        view.Content = grid;

        // Error banner
        var errorBanner = new Border
        {
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(16, 0, 16, 8)
        };
        Grid.SetRow(errorBanner, 0);
        errorBanner.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ErrorBannerBackgroundBrush"));
        // The banner hides when ErrorMessage is null or empty, so the empty row collapses to zero
        // height.
        errorBanner.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        var errorText = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrorBannerForegroundBrush"));
        errorBanner.Child = errorText;
        grid.Children.Add(errorBanner);

        // Loading indicator
        var loadingText = new TextBlock
        {
            Text = "Loading access data...",
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(loadingText, 1);
        loadingText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
        // IsLoading is used directly as the visibility flag, so it must be a boolean.
        loadingText.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        grid.Children.Add(loadingText);

        // Tabs
        var tabControl = new TabControl();
        Grid.SetRow(tabControl, 2);
        // Two-way in effect with SelectedTab, so the view model picks the open tab and sees
        // user changes.
        tabControl.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTab"));
        grid.Children.Add(tabControl);

        // Access points tab
        var accessPointsTab = new TabItem { Header = "Access Points" };
        tabControl.Items.Add(accessPointsTab);

        var accessPointsScroll = new ScrollViewer { Margin = new Thickness(0, 8, 0, 0) };
        accessPointsTab.Content = accessPointsScroll;

        var accessPointsPanel = new StackPanel { Spacing = 4 };
        accessPointsScroll.Content = accessPointsPanel;

        // The template ignores both lambda arguments and builds a fresh control for each record.
        // That control gets the record as its data context from the item container.
        var accessPointsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AccessPointRecord>((_, _) =>
                (Control)AccessControlViewBuilder.BuildContent(serviceProvider))
        };
        accessPointsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AccessPoints"));
        accessPointsPanel.Children.Add(accessPointsList);
        // The list and the empty state sit in the same stack, and the Count binding keeps just one
        // of them visible.
        accessPointsPanel.Children.Add(CreateEmptyState("AccessPoints", MaterialIconKind.Door, "No access points found"));

        // One-time codes tab
        var oneTimeCodesTab = new TabItem { Header = "One-Time Codes" };
        tabControl.Items.Add(oneTimeCodesTab);

        // A plain Panel stacks its children in the same area. The floating button, added after the
        // scroll viewer, is drawn on top of the list instead of below it.
        var oneTimeCodesRoot = new Panel();
        oneTimeCodesTab.Content = oneTimeCodesRoot;

        var oneTimeCodesScroll = new ScrollViewer { Margin = new Thickness(0, 8, 0, 0) };
        oneTimeCodesRoot.Children.Add(oneTimeCodesScroll);

        var oneTimeCodesPanel = new StackPanel { Spacing = 2 };
        oneTimeCodesScroll.Content = oneTimeCodesPanel;

        var oneTimeCodesList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OneTimeCodeRecord>((_, _) =>
                (Control)AccessControlViewBuilder.Build(serviceProvider))
        };
        oneTimeCodesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("OneTimeCodes"));
        oneTimeCodesPanel.Children.Add(oneTimeCodesList);

        var oneTimeCodesEmpty = CreateEmptyState("OneTimeCodes", MaterialIconKind.KeyVariant, "No one-time codes found");
        // Appended after the icon and message, so the hint appears as a third, smaller line.
        oneTimeCodesEmpty.Children.Add(CreateSecondaryText("Tap + to generate a new code", 12));
        oneTimeCodesPanel.Children.Add(oneTimeCodesEmpty);

        // A radius of 28 is half of the 56-pixel button, which makes the container and its shadow
        // circular, pinned 16 pixels from the bottom-right corner.
        var fabContainer = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 16, 16),
            CornerRadius = new CornerRadius(28, 28, 28, 28)
        };
        fabContainer.Bind(Border.BoxShadowProperty, new DynamicResourceExtension("AccessControlFabShadow"));
        oneTimeCodesRoot.Children.Add(fabContainer);

        var generateButton = new Button
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28, 28, 28, 28),
            Padding = new Thickness(0, 0, 0, 0)
        };
        generateButton.Classes.Add("primary");
        // Tapping the button only invokes the view model's command; this view builds no dialog
        // itself.
        generateButton.Bind(Button.CommandProperty, new Binding("OpenGenerateDialogCommand"));
        fabContainer.Child = generateButton;

        var generateIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Plus,
            Width = 28,
            Height = 28
        };
        generateIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnPrimaryBrush"));
        generateButton.Content = generateIcon;

        // Access logs tab
        var accessLogsTab = new TabItem { Header = "Access Logs" };
        tabControl.Items.Add(accessLogsTab);

        var accessLogsScroll = new ScrollViewer { Margin = new Thickness(0, 8, 0, 0) };
        accessLogsTab.Content = accessLogsScroll;

        var accessLogsPanel = new StackPanel { Spacing = 2 };
        accessLogsScroll.Content = accessLogsPanel;

        // Same pattern as the other two lists, with the row control coming from Build2.
        var accessLogsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AccessLogRecord>((_, _) =>
                (Control)AccessControlViewBuilder.Build2(serviceProvider))
        };
        accessLogsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AccessLogs"));
        accessLogsPanel.Children.Add(accessLogsList);
        accessLogsPanel.Children.Add(CreateEmptyState("AccessLogs", MaterialIconKind.History, "No access log entries"));

        // Closes the BeginInit batch once every child and binding is in place.
        view.EndInit();

        // The view gets its own name scope, marked complete at once because none of the controls
        // built here are registered by name.
        var nameScope = new NameScope();
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }
}
