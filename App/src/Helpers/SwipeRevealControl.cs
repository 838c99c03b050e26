/*
 * Builds a list row whose content slides left over a strip of action buttons, and reports which
 * button was pressed. The control supplies its own template: a right-aligned button panel under a
 * Border that holds the content and carries the translate transform. Tunnel pointer handlers track
 * a press on that surface, capture the pointer once a mostly horizontal drag starts, and snap the
 * row open or shut on release. SetOffset keeps the transform, the panel's visibility and the
 * static set of open rows in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;

namespace App.Helpers;

/// <summary>One button behind a <see cref="SwipeRevealControl"/> row.</summary>
public sealed class SwipeAction
{
    public string? Text { get; init; }
    public MaterialIconKind Icon { get; init; }
    public IBrush? Background { get; init; }
    /// <summary>
    /// The control never reads this. Handlers get it back with the action through ActionInvoked, so
    /// they can tell actions apart.
    /// </summary>
    public string? Tag { get; init; }
    public bool IsEnabled { get; init; } = true;
}

public sealed class SwipeActionEventArgs(SwipeAction action) : EventArgs
{
    public SwipeAction Action { get; } = action;
}

/// <summary>
/// A list row whose content slides left under a horizontal pointer drag to reveal the
/// <see cref="Actions"/> behind it. Released past half the actions' width it stays open; a tap on
/// an open row closes it. Fill <see cref="Actions"/>, then call <see cref="RefreshActions"/>.
/// </summary>
public class SwipeRevealControl : ContentControl
{
    /// <summary>
    /// The width of each action button; multiplied by the button count, it is the farthest the
    /// surface may slide.
    /// </summary>
    private const double ActionWidth = 76;
    private const double DragThreshold = 8;

    /// <summary>
    /// Shared by every instance. Through SetOffset, a row is in it exactly while its offset is
    /// negative.
    /// </summary>
    private static readonly HashSet<SwipeRevealControl> OpenRows = new();

    private readonly StackPanel _actionsPanel = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, IsVisible = false };
    private readonly Border _surface = new();
    private readonly TranslateTransform _shift = new();
    /// <summary>
    /// Children draw in order, so the surface added last lies over the actions panel.
    /// </summary>
    private readonly Panel _root = new();
    private Point? _pressPoint;
    /// <summary>
    /// The offset at press time, so a drag on an already open row continues from where the row
    /// rests rather than from 0.
    /// </summary>
    private double _pressOffset;
    private bool _dragging;

    public SwipeRevealControl()
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.ContentProperty, this.GetObservable(ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, this.GetObservable(ContentTemplateProperty));
        _surface.Child = presenter;
        _surface.RenderTransform = _shift;
        // The surface carries the row's background, so closed it hides the actions behind it.
        _surface.Bind(Border.BackgroundProperty, this.GetObservable(BackgroundProperty));
        _root.Children.Add(_actionsPanel);
        _root.Children.Add(_surface);
        ClipToBounds = true;
        Template = new FuncControlTemplate<SwipeRevealControl>((_, _) => _root);

        // Tunnel routing with handledEventsToo lets the row see presses and moves before the
        // content's buttons mark them handled.
        AddHandler(PointerPressedEvent, OnPointerPressedTunnel, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnPointerMovedTunnel, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnPointerReleasedTunnel, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Only this control's own loss counts; the row's button losing the pointer to it bubbles here too.
        AddHandler(PointerCaptureLostEvent, (_, e) => { if (e.Source == this) EndDrag(); }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    public List<SwipeAction> Actions { get; } = new();

    public event EventHandler<SwipeActionEventArgs>? ActionInvoked;

    public bool IsOpen => _shift.X < 0;

    /// <summary>
    /// Counts the built buttons, not Actions. It stays 0 until RefreshActions runs, and drags are
    /// ignored until then. Three buttons give 228.
    /// </summary>
    private double RevealWidth => _actionsPanel.Children.Count * ActionWidth;

    public static void CloseAll()
    {
        // The set is copied first, because Close removes rows from it during the loop.
        foreach (var row in OpenRows.ToArray()) row.Close();
    }

    /// <summary>Rebuilds the action buttons from <see cref="Actions"/>.</summary>
    public void RefreshActions()
    {
        // Closed before the buttons are replaced, so no row is left open at the old width.
        Close();
        _actionsPanel.Children.Clear();
        foreach (var action in Actions)
        {
            var content = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new MaterialIcon { Kind = action.Icon, Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Center });
            if (!string.IsNullOrEmpty(action.Text))
                content.Children.Add(new TextBlock { Text = action.Text, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
            var button = new Button
            {
                Content = content,
                Width = ActionWidth,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = action.Background,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                IsEnabled = action.IsEnabled,
            };
            button.Click += (_, _) =>
            {
                Close();
                ActionInvoked?.Invoke(this, new SwipeActionEventArgs(action));
            };
            _actionsPanel.Children.Add(button);
        }
    }

    public void Close() => SetOffset(0);

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Leaving the visual tree takes the row out of OpenRows, so the static set does not keep a
        // removed row.
        Close();
    }

    private void SetOffset(double offset)
    {
        _shift.X = offset;
        _actionsPanel.IsVisible = offset < 0;
        if (offset < 0) OpenRows.Add(this);
        else OpenRows.Remove(this);
    }

    private bool OnSurface(RoutedEventArgs e) =>
        e.Source is Visual source && (source == _surface || _surface.IsVisualAncestorOf(source));

    private void OnPointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the revealed buttons lie outside the surface and start no gesture, so those
        // buttons still click normally.
        if (!OnSurface(e)) return;
        // Pressing one row's surface closes every other open row.
        foreach (var row in OpenRows.Where(r => r != this).ToArray()) row.Close();
        _pressPoint = e.GetPosition(this);
        _pressOffset = _shift.X;
        _dragging = false;
    }

    private void OnPointerMovedTunnel(object? sender, PointerEventArgs e)
    {
        if (_pressPoint is not { } start || RevealWidth <= 0) return;
        var delta = e.GetPosition(this) - start;
        if (!_dragging)
        {
            // A tie between horizontal and vertical movement does not start a drag.
            if (Math.Abs(delta.X) < DragThreshold || Math.Abs(delta.X) <= Math.Abs(delta.Y)) return;
            _dragging = true;
            // Taking the pointer from the row's own button keeps the drag from ending in a click.
            e.Pointer.Capture(this);
        }
        // With three buttons, an open row at -228 dragged +100 goes to -128. Dragged -50 it stays
        // at -228, and dragged +300 it stops at 0.
        SetOffset(Math.Clamp(_pressOffset + delta.X, -RevealWidth, 0));
        e.Handled = true;
    }

    private void OnPointerReleasedTunnel(object? sender, PointerReleasedEventArgs e)
    {
        if (_pressPoint is null) return;
        if (_dragging)
        {
            // Snaps at the halfway point: with 228 of actions, a release at -120 opens fully and
            // one at -100 closes. The snap comes before capture is released, so an EndDrag raised
            // by that release finds the offset already settled.
            SetOffset(_shift.X < -RevealWidth / 2 ? -RevealWidth : 0);
            e.Pointer.Capture(null);
            e.Handled = true;
        }
        else if (IsOpen)
        {
            // A tap on an open row closes it instead of activating its content.
            Close();
            e.Handled = true;
        }
        _pressPoint = null;
        _dragging = false;
    }

    private void EndDrag()
    {
        // A capture loss outside a drag, such as after a plain tap, changes nothing.
        if (!_dragging) return;
        _dragging = false;
        _pressPoint = null;
        // A drag cut short by a lost capture snaps by the same halfway rule as a release.
        SetOffset(_shift.X < -RevealWidth / 2 ? -RevealWidth : 0);
    }
}
