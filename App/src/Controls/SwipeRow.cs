/*
 * Turns a leftward horizontal pointer drag on a row into a command. Tunnel handlers see pointer
 * events before the row's content does. A press records the start point, and a move past the drag
 * threshold captures the pointer and shifts the render transform. The release then decides whether
 * the swipe went far enough. Reset returns the drag state to rest after a release or a lost
 * capture.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace App.Controls;

/// <summary>
/// A row whose content follows a horizontal pointer drag to the left; released past
/// <see cref="SwipeThreshold"/> it runs <see cref="SwipeCommand"/> with
/// <see cref="SwipeCommandParameter"/>, and the content slides back either way.
/// </summary>
public class SwipeRow : ContentControl
{
    public static readonly StyledProperty<ICommand?> SwipeCommandProperty =
        AvaloniaProperty.Register<SwipeRow, ICommand?>(nameof(SwipeCommand));

    public static readonly StyledProperty<object?> SwipeCommandParameterProperty =
        AvaloniaProperty.Register<SwipeRow, object?>(nameof(SwipeCommandParameter));

    /// <summary>
    /// The content must be shifted this far left, in device-independent pixels, at release for the
    /// command to run. Released at -100 it runs; at -60 it does not.
    /// </summary>
    private const double SwipeThreshold = 80;
    /// <summary>
    /// Horizontal movement needed before a drag starts, so a small jitter during a tap does not
    /// move the row.
    /// </summary>
    private const double DragThreshold = 8;

    private readonly TranslateTransform _shift = new();
    private Point? _pressPoint;
    private bool _dragging;

    public SwipeRow()
    {
        RenderTransform = _shift;
        // Tunnel routing with handledEventsToo lets the row see pointer events before its content
        // does, and even after the content has handled them.
        AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerCaptureLostEvent, (_, _) => Reset(), RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    public ICommand? SwipeCommand
    {
        get => GetValue(SwipeCommandProperty);
        set => SetValue(SwipeCommandProperty, value);
    }

    public object? SwipeCommandParameter
    {
        get => GetValue(SwipeCommandParameterProperty);
        set => SetValue(SwipeCommandParameterProperty, value);
    }

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        _pressPoint = e.GetPosition(this);
        _dragging = false;
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (_pressPoint is not { } press) return;
        var delta = e.GetPosition(this) - press;
        if (!_dragging)
        {
            // Only a mostly horizontal drag starts a swipe; a vertical one is left to the scroller.
            if (Math.Abs(delta.X) < DragThreshold || Math.Abs(delta.X) < Math.Abs(delta.Y)) return;
            _dragging = true;
            e.Pointer.Capture(this);
        }
        // Clamped so the content only moves left. A drag of -30 shows -30, and a drag to the right
        // stays at 0.
        _shift.X = Math.Min(0, delta.X);
        e.Handled = true;
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Read before capture is released, because the capture loss that follows runs Reset and
        // sets the shift back to 0.
        var swiped = _dragging && -_shift.X >= SwipeThreshold;
        if (_dragging)
        {
            e.Handled = true;
            e.Pointer.Capture(null);
        }
        Reset();
        if (swiped && SwipeCommand?.CanExecute(SwipeCommandParameter) == true)
            SwipeCommand.Execute(SwipeCommandParameter);
    }

    private void Reset()
    {
        _pressPoint = null;
        _dragging = false;
        _shift.X = 0;
    }
}
