/*
 * Connects three pull-to-refresh gestures to refresh commands resolved from the current
 * DataContext, and builds in code the per-organization block of the account-deletion profile UI.
 * Each refresh handler takes a deferral from its event and hands both the resolved command and the
 * deferral's completion callback to PullToRefreshBridge. The builder returns a control tree whose
 * bindings use relative paths, so it shows data only once placed under a DataContext that exposes
 * the organization name, action options and successor properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using App.Helpers;
using App.Localization;
using App.Models;
using App.ViewModels;

namespace App.Views;

public partial class MyProfileView : UserControl
{
    private async void OnStoreGroupsRefreshRequested(object? sender, RefreshRequestedEventArgs e)
    {
        // The deferral keeps the RefreshContainer in its refreshing state after this async void
        // handler returns at the first await; deferral.Complete is passed on rather than called
        // here, so ending the refresh depends on the bridge invoking it.
        RefreshCompletionDeferral deferral = e.GetDeferral();
        await PullToRefreshBridge.ExecuteAsync(ResolveStoreGroupsRefreshCommand(DataContext), deferral.Complete);
    }

    /// <summary>
    /// Same deferral pattern as the store-group handler, with the stores command resolved from
    /// whatever DataContext is set when the gesture fires.
    /// </summary>
    private async void OnStoresRefreshRequested(object? sender, RefreshRequestedEventArgs e)
    {
        RefreshCompletionDeferral deferral = e.GetDeferral();
        await PullToRefreshBridge.ExecuteAsync(ResolveStoresRefreshCommand(DataContext), deferral.Complete);
    }

    private async void OnZonesRefreshRequested(object? sender, RefreshRequestedEventArgs e)
    {
        RefreshCompletionDeferral deferral = e.GetDeferral();
        await PullToRefreshBridge.ExecuteAsync(ResolveZonesRefreshCommand(DataContext), deferral.Complete);
    }

    private partial class ProfileLayoutBuilder
    {
        /// <summary>
        /// Builds one organization row: a separator, the organization name, an action chooser, and
        /// a successor chooser that ShowSuccessorSelection can hide. The serviceProvider is needed
        /// by the localization extension for the two label texts.
        /// </summary>
        public static object BuildProfileContent(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Spacing = 8 };

            var separator = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 4, 0, 4)
            };
            // DynamicResourceExtension re-resolves BorderBrush when resources change, so the
            // separator follows theme switches.
            separator.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BorderBrush"));
            root.Children.Add(separator);

            var organizationText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            organizationText.Bind(TextBlock.TextProperty, new Binding("OrganizationName"));
            organizationText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush"));
            root.Children.Add(organizationText);

            var actionPanel = new StackPanel { Spacing = 4 };
            root.Children.Add(actionPanel);

            var actionLabel = new TextBlock { FontSize = 12 };
            // ProvideValue with the serviceProvider turns the localization key into a value the
            // label's Text can bind to.
            actionLabel.Bind(TextBlock.TextProperty, new LocalizeExtension("AccountDeletion_Action").ProvideValue(serviceProvider));
            actionLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            actionPanel.Children.Add(actionLabel);

            var actionComboBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = new FuncDataTemplate<AccountDeletionActionOption>((_, _) => (Control)BuildLabelText(serviceProvider))
            };
            actionComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ActionOptions"));
            // TwoWay makes the user's pick write back to SelectedActionOption instead of only
            // reflecting it.
            actionComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedActionOption") { Mode = BindingMode.TwoWay });
            actionPanel.Children.Add(actionComboBox);

            var successorPanel = new StackPanel { Spacing = 4 };
            // One visibility binding on the panel hides the successor label and combo box
            // together, while their bindings stay attached.
            successorPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowSuccessorSelection"));
            root.Children.Add(successorPanel);

            var successorLabel = new TextBlock { FontSize = 12 };
            successorLabel.Bind(TextBlock.TextProperty, new LocalizeExtension("AccountDeletion_NewOwner").ProvideValue(serviceProvider));
            successorLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
            successorPanel.Children.Add(successorLabel);

            var successorComboBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = new FuncDataTemplate<AccountDeletionSuccessor>((_, _) => (Control)BuildDisplayNameText(serviceProvider))
            };
            successorComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("EligibleSuccessors"));
            // TwoWay writes the chosen AccountDeletionSuccessor back to SelectedSuccessor.
            successorComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSuccessor") { Mode = BindingMode.TwoWay });
            successorPanel.Children.Add(successorComboBox);

            return root;
        }

        /// <summary>
        /// Returns a new TextBlock on each call, so every rendered combo box item gets its own
        /// control.
        /// </summary>
        public static object BuildLabelText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            return textBlock;
        }

        public static object BuildDisplayNameText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return textBlock;
        }
    }
}
