/*
 * Gives each swipeable alarm row in the list a Resolve and a Delete action, and sends invoked
 * actions to the view model's commands. While the view is in the visual tree, every layout pass
 * scans for rows not yet wired, so rows created later still get actions. Scrolling the found
 * ScrollViewer closes every open swipe. Detaching removes both subscriptions.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Material.Icons;
using App.Helpers;
using App.ViewModels;

namespace App.Views;


public partial class AlarmsView : UserControl
{
    /// <summary>
    /// Held only between attach and detach so the ScrollChanged handler can be removed from the
    /// same instance.
    /// </summary>
    private ScrollViewer? _scrollViewer;

    public AlarmsView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Wire up controls again whenever layout changes
        LayoutUpdated += OnLayoutUpdated;
        WireSwipeControls();
        // Find and subscribe to scroll viewer events to close swipe open state
        _scrollViewer = this.FindDescendantOfType<ScrollViewer>();
        if (_scrollViewer != null)
        {
            _scrollViewer.ScrollChanged += OnScrollChanged;
        }
    }

    private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Without this, layout passes would keep rescanning after the view leaves the tree.
        LayoutUpdated -= OnLayoutUpdated;
        if (_scrollViewer != null)
        {
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer = null;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Close any open swipe when the list scrolls
        SwipeRevealControl.CloseAll();
    }

    private void OnLayoutUpdated(object? sender, System.EventArgs e)
    {
        WireSwipeControls();
    }

    private void WireSwipeControls()
    {
        // Any row whose Tag is already set is skipped, so wiring again on a later attach adds no
        // duplicate actions or handlers.
        foreach (var logical in LogicalExtensions.GetLogicalDescendants(this)) {
            if (logical is SwipeRevealControl swipe && swipe.Tag == null) {
                // Mark as wired to avoid duplicate subscriptions
                swipe.Tag = "wired";
                // Determine alarm status from DataContext to disable resolve when already resolved
                var isResolved = string.Equals((swipe.DataContext as Models.Alarm)?.Status, "Resolved", StringComparison.OrdinalIgnoreCase);
                // Add resolve action (disabled when alarm already resolved)
                swipe.Actions.Add(new SwipeAction {
                    Text = "Resolve",
                    Icon = MaterialIconKind.Check,
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#10B981")),
                    Tag = "resolve",
                    IsEnabled = !isResolved
                });
                // Add delete action
                swipe.Actions.Add(new SwipeAction
                {
                    Text = "Delete",
                    Icon = MaterialIconKind.Delete,
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#D32F2F")),
                    Tag = "delete"
                });
                // Refreshing after adding the actions lets the row show the two new actions.
                swipe.RefreshActions();
                swipe.ActionInvoked += OnSwipeAction;
            }
        }
    }

    private void OnSwipeAction(object? sender, SwipeActionEventArgs e)
    {
        if (sender is not SwipeRevealControl swipe) return;
        var vm = DataContext as AlarmsViewModel;
        var alarm = (swipe.DataContext as Models.Alarm);
        // Either a missing view model or a row without an Alarm ends the handler with no command
        // run.
        if (vm == null || alarm == null) return;

        // Resolve is enabled or disabled once, from the alarm status at wiring time, because wired
        // rows are never revisited.
        if (e.Action.Tag == "resolve") {
            vm.ResolveAlarmCommand.Execute(alarm);
        } else if (e.Action.Tag == "delete") {
            vm.DeleteAlarmCommand.Execute(alarm);
        }
    }
}
