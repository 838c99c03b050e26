/*
 * Lets a left-button drag pan a ScrollViewer horizontally once the attached flag is set true,
 * except on mobile, where changes to the flag are ignored. Setting it true subscribes four pointer
 * handlers on that ScrollViewer, and setting it false removes them. A press records the start
 * point, the horizontal offset and the scroller, then captures the pointer. Moves shift the
 * offset, and a release or a capture loss ends the drag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;

namespace App.Helpers;

/// <summary>
/// Attached behavior for making ScrollViewer draggable with left mouse button.
/// </summary>
public static class DragScrollBehavior
{
    /// <summary>
    /// Attached property to enable drag scrolling.
    /// </summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>(
            "IsEnabled", typeof(DragScrollBehavior), false);

    /// <summary>
    /// These fields are static, so every enabled ScrollViewer shares them and only one drag is
    /// tracked at a time.
    /// </summary>
    private static bool _isDragging;
    private static Point _dragStart;
    private static double _scrollStart;
    private static ScrollViewer? _activeScroller;

    static DragScrollBehavior()
    {
        IsEnabledProperty.Changed.AddClassHandler<ScrollViewer>(OnIsEnabledChanged);
    }

    /// <summary>
    /// Gets whether drag scrolling is enabled.
    /// </summary>
    public static bool GetIsEnabled(ScrollViewer sv) => sv.GetValue(IsEnabledProperty);

    /// <summary>
    /// Sets whether drag scrolling is enabled.
    /// </summary>
    public static void SetIsEnabled(ScrollViewer sv, bool value) => sv.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(ScrollViewer sv, AvaloniaPropertyChangedEventArgs e)
    {
        if (PlatformHelper.IsMobile) return;

        if (e.NewValue is bool b && b)
        {
            sv.PointerPressed += OnPointerPressed;
            sv.PointerMoved += OnPointerMoved;
            sv.PointerReleased += OnPointerReleased;
            sv.PointerCaptureLost += OnPointerCaptureLost;
        }
        else
        {
            sv.PointerPressed -= OnPointerPressed;
            sv.PointerMoved -= OnPointerMoved;
            sv.PointerReleased -= OnPointerReleased;
            sv.PointerCaptureLost -= OnPointerCaptureLost;
        }
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;

        var point = e.GetCurrentPoint(sv);
        if (!point.Properties.IsLeftButtonPressed) return;

        _isDragging = true;
        _dragStart = e.GetPosition(sv);
        _scrollStart = sv.Offset.X;
        _activeScroller = sv;
        // Capture keeps move and release events coming to this ScrollViewer even after the pointer
        // leaves its bounds.
        e.Pointer.Capture(sv);
        sv.Cursor = new Cursor(StandardCursorType.SizeWestEast);
    }

    private static void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // The _activeScroller check drops moves that arrive from any ScrollViewer other than the
        // one where the drag began.
        if (!_isDragging || sender is not ScrollViewer sv || sv != _activeScroller) return;

        var current = e.GetPosition(sv);
        // Moving the pointer left gives a positive delta and scrolls forward: start x 100 and
        // current x 60 give delta 40, so the offset becomes _scrollStart + 40.
        var deltaX = _dragStart.X - current.X;

        // Movements of 4 pixels or less leave the offset alone and the event unhandled, so a plain
        // click still reaches child controls.
        if (Math.Abs(deltaX) > 4)
        {
            sv.Offset = sv.Offset.WithX(_scrollStart + deltaX);
            e.Handled = true;
        }
    }

    private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        StopDrag(sender as ScrollViewer);
    }

    private static void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        StopDrag(sender as ScrollViewer);
    }

    private static void StopDrag(ScrollViewer? sv)
    {
        // Both release and capture loss call this method, and the guard turns the second call into
        // a no-op.
        if (!_isDragging) return;

        _isDragging = false;
        _activeScroller = null;
        if (sv != null)
            sv.Cursor = Cursor.Default;
    }
}
