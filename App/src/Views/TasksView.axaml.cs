/*
 * Adds two swipe actions, a status toggle and a delete, to each swipe-reveal row under the task
 * view and sends their taps to the view model's commands. While the view is attached, it rewires
 * on every layout pass so that rows created later also get actions. Any scroll closes all open
 * rows. Detaching unhooks the layout and scroll handlers and drops the stored scroll viewer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace App.Views;

public partial class TasksView : UserControl
{
    private ScrollViewer? _scrollViewer;

    public TasksView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        LayoutUpdated += OnLayoutUpdated;
        WireSwipeControls();
        // Only the first ScrollViewer found below the view is hooked; if there is none, scrolling
        // never closes rows.
        _scrollViewer = this.FindDescendantOfType<ScrollViewer>();
        if (_scrollViewer is not null)
            _scrollViewer.ScrollChanged += OnScrollChanged;
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        LayoutUpdated -= OnLayoutUpdated;
        if (_scrollViewer is not null)
        {
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer = null;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        => global::App.Helpers.SwipeRevealControl.CloseAll();

    /// <summary>
    /// Runs on every layout pass, which is safe to repeat because already wired rows are skipped.
    /// </summary>
    private void OnLayoutUpdated(object? sender, System.EventArgs e)
        => WireSwipeControls();

    private void WireSwipeControls()
    {
        foreach (var child in this.GetLogicalDescendants())
        {
            if (child is not global::App.Helpers.SwipeRevealControl swipe) continue;
            // Any non-null Tag counts as wired, so a row whose Tag is set elsewhere gets no
            // actions.
            if (swipe.Tag is not null) continue; // already wired
            swipe.Tag = "wired";
            // The status action is disabled when the task's status is "closed" in any letter case.
            // This is decided once, at wiring time.
            swipe.Actions.Add(new global::App.Helpers.SwipeAction { Text = "Status",  Icon = Material.Icons.MaterialIconKind.ToggleSwitchOutline, Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2196F3")), Tag = "toggle-status",
                IsEnabled = !string.Equals((swipe.DataContext as global::App.Models.TaskItem)?.Status, "closed", System.StringComparison.OrdinalIgnoreCase) });
            swipe.Actions.Add(new global::App.Helpers.SwipeAction { Text = "Delete",  Icon = Material.Icons.MaterialIconKind.TrashCanOutline, Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#D32F2F")), Tag = "delete" });
            swipe.RefreshActions();
            swipe.ActionInvoked += OnSwipeAction;
        }
    }

    private void OnSwipeAction(object? sender, global::App.Helpers.SwipeActionEventArgs e)
    {
        if (sender is not global::App.Helpers.SwipeRevealControl swipe) return;
        // The action is dropped if either data context is not of the expected type.
        if (DataContext is not ViewModels.TasksViewModel vm) return;
        if (swipe.DataContext is not Models.TaskItem task) return;

        switch (e.Action.Tag)
        {
            case "toggle-status": vm.ToggleTaskStatusCommand.Execute(task); break;
            case "delete":        vm.DeleteTaskCommand.Execute(task);       break;
        }
    }
}
