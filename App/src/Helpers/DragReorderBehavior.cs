using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using App.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace App.Helpers;

/// <summary>
/// Drag-to-reorder for items laid out in a wrapping grid, in the style of the Windows Start
/// screen.
///
/// <para>The grid is measured once, when the drag begins (<see cref="MeasureGrid"/>). The drop
/// index is then worked out from that snapshot (<see cref="GridGeometry"/>). Nothing is measured
/// again while the pointer moves.</para>
///
/// <para>Only render transforms are used. The dragged card follows the pointer through a
/// <see cref="TranslateTransform"/>, and the cards between its origin and the target slide one slot
/// to show where it will land. The bound list is reordered only on release. The surface is told
/// once when a gesture begins and once when it ends
/// (<see cref="IReorderableSurface.ReorderGestureStarted"/>/<see cref="IReorderableSurface.ReorderGestureEnded"/>),
/// so it can hold off rebuilding its rows while the drag is in progress.</para>
/// </summary>
public static class DragReorderBehavior
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<ItemsControl, bool>(
            "IsEnabled", typeof(DragReorderBehavior), false);

    public static readonly AttachedProperty<string?> RowKeyProperty =
        AvaloniaProperty.RegisterAttached<ItemsControl, string?>(
            "RowKey", typeof(DragReorderBehavior), null);

    public static readonly AttachedProperty<ICommand?> ReorderCommandProperty =
        AvaloniaProperty.RegisterAttached<ItemsControl, ICommand?>(
            "ReorderCommand", typeof(DragReorderBehavior), null);

    /// <summary>
    /// Travel distance, in pixels, that separates a click from a drag.
    /// </summary>
    private const double MouseDragThreshold = 6d;

    /// <summary>How long a touch contact must be held before it becomes a drag.</summary>
    private static readonly TimeSpan TouchHoldDuration = TimeSpan.FromMilliseconds(400);

    /// <summary>How far a still-held touch contact may drift before it stops being a hold.</summary>
    private const double TouchHoldSlop = 10d;

    /// <summary>
    /// Weakly keyed, so per-host state never keeps a host alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemsControl, DragState> States = new();

    private static readonly ConcurrentDictionary<Type, MethodInfo?> MoveMethods = new();

    static DragReorderBehavior()
    {
        IsEnabledProperty.Changed.AddClassHandler<ItemsControl>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(ItemsControl control) => control.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(ItemsControl control, bool value) => control.SetValue(IsEnabledProperty, value);

    public static string? GetRowKey(ItemsControl control) => control.GetValue(RowKeyProperty);

    public static void SetRowKey(ItemsControl control, string? value) => control.SetValue(RowKeyProperty, value);

    public static ICommand? GetReorderCommand(ItemsControl control) => control.GetValue(ReorderCommandProperty);

    public static void SetReorderCommand(ItemsControl control, ICommand? value) =>
        control.SetValue(ReorderCommandProperty, value);

    private static void OnIsEnabledChanged(ItemsControl host, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            // Tunnel routing with handledEventsToo lets the host see presses before child controls
            // such as buttons, even when a child marks them handled.
            host.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
            host.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, true);
            host.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel, true);
            host.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Direct, true);
            return;
        }

        host.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        host.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        host.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        host.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);

        // Disabling mid-gesture clears transforms and ends any surface gesture before the state is
        // dropped.
        if (States.TryGetValue(host, out var state))
        {
            state.Reset();
            States.Remove(host);
        }
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ItemsControl host || host.ItemsPanelRoot is null)
        {
            return;
        }

        // Every non-touch pointer needs the left button to arm a drag.
        var isTouch = e.Pointer.Type == PointerType.Touch;
        if (!isTouch && !e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var container = ContainerOf(host, e.Source as Visual);
        if (container is null)
        {
            return;
        }

        var index = host.IndexFromContainer(container);
        var id = IdAt(host, index);
        if (index < 0 || id is null)
        {
            return;
        }

        // One state per host is reused; Reset clears anything a previous gesture left behind,
        // including an unended surface gesture.
        var state = States.GetValue(host, _ => new DragState());
        state.Reset();
        state.Host = host;
        state.IsTouch = isTouch;
        state.IsArmed = true;
        state.OriginIndex = index;
        state.DraggedId = id;
        state.PressedInPanel = e.GetPosition(host.ItemsPanelRoot);
        // Example: pressed at (130,70) in a card laid out at (100,50) gives a grab offset of
        // (30,20).
        state.GrabOffsetInCard = state.PressedInPanel - container.Bounds.Position;

        if (!isTouch)
        {
            return;
        }

        // The pointer is kept for the tick, which runs after these event args are gone.
        var pointer = e.Pointer;
        var timer = new DispatcherTimer { Interval = TouchHoldDuration };
        timer.Tick += (_, _) =>
        {
            // A DispatcherTimer repeats until stopped, so it is stopped first to make the tick
            // fire once per press.
            state.StopHoldTimer();
            // Guards a tick queued before a release or drift reset the state.
            if (state.IsArmed && !state.IsDragging)
            {
                BeginDrag(state, pointer);
            }
        };
        state.HoldTimer = timer;
        timer.Start();
    }

    private static void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not ItemsControl host
            || !States.TryGetValue(host, out var state)
            || host.ItemsPanelRoot is null
            || (!state.IsArmed && !state.IsDragging))
        {
            return;
        }

        var position = e.GetPosition(host.ItemsPanelRoot);
        var distance = Distance(position, state.PressedInPanel);

        if (!state.IsDragging)
        {
            if (state.IsTouch)
            {
                // A touch contact that drifts past the slop before the hold elapses is not a hold;
                // the gesture is dropped and never becomes a drag.
                if (distance > TouchHoldSlop)
                {
                    state.Reset();
                }

                return;
            }

            if (distance < MouseDragThreshold)
            {
                return;
            }

            // Falls through so this same move already lifts the card and resolves a target.
            BeginDrag(state, e.Pointer);
        }

        // HasMoved uses the touch slop for both pointer kinds; it only matters for touch, where a
        // hold-started drag released within 10 px opens the menu instead of reordering.
        if (distance > TouchHoldSlop)
        {
            state.HasMoved = true;
        }

        // Keeps other gesture recognisers from taking this pointer while a drag is in flight.
        e.PreventGestureRecognition();
        e.Handled = true;

        // The dragged card is found by id on every move rather than through OriginIndex, so a list
        // changed under the drag is followed; if the card is gone the gesture is dropped.
        var currentIndex = IndexOfId(host, state.DraggedId);
        if (currentIndex < 0)
        {
            state.Reset();
            return;
        }

        // A target of -1 means the snapshot is unusable or there are no assignable slots; falling
        // back to the current index previews no shift at all.
        var target = state.Geometry.IndexAt(position, host.ItemCount, LockedTailIndex(host));
        if (target < 0)
        {
            target = currentIndex;
        }

        // Sibling transforms are recomputed only when the target slot changes, not on every move.
        if (target != state.ShownTarget)
        {
            state.ShownTarget = target;
            ShiftSiblings(host, state, currentIndex, target);
        }

        var dragged = host.ContainerFromIndex(currentIndex);
        if (dragged is null)
        {
            return;
        }

        // The offset is measured from the press point, so the grab point stays under the pointer.
        // Example: pressed at (130,70), now at (250,70), gives a (120,0) translation from the
        // card's laid-out slot.
        state.Lift(dragged, position - state.PressedInPanel);
    }

    private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not ItemsControl host || !States.TryGetValue(host, out var state))
        {
            return;
        }

        if (!state.IsDragging)
        {
            state.Reset();
            return;
        }

        // Read everything needed from the state before Reset clears it.
        var isHold = state.IsTouch && !state.HasMoved;
        var lifted = state.LiftedContainer;
        var from = IndexOfId(host, state.DraggedId);
        var to = state.ShownTarget;

        // Reset runs before capture is released and is idempotent, so a capture-lost notification
        // raised by releasing the capture finds nothing left to undo.
        state.Reset();
        e.Pointer.Capture(null);
        e.Handled = true;

        // A hold without movement opens the tile's menu and never reorders or runs the command.
        if (isHold)
        {
            OpenContextMenu(lifted);
            return;
        }

        var finalIndex = from;
        // Only an IList ItemsSource can be reordered; otherwise finalIndex stays equal to from and
        // no command runs.
        if (from >= 0 && to >= 0 && to != from && host.ItemsSource is IList list)
        {
            MoveItem(list, from, to);
            finalIndex = to;
        }

        if (finalIndex < 0 || finalIndex == from)
        {
            return;
        }

        var command = GetReorderCommand(host);
        var rowKey = GetRowKey(host);
        // The command receives the row key, not the indices; the list is already reordered when it
        // runs, so it sees the new order.
        if (command is not null && command.CanExecute(rowKey))
        {
            command.Execute(rowKey);
        }
    }

    private static void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (sender is not ItemsControl host || !States.TryGetValue(host, out var state))
        {
            return;
        }

        // Losing capture mid-drag cancels it: transforms are cleared and the list is left
        // untouched.
        state.Reset();
    }

    /// <summary>
    /// Measures the grid off the containers themselves, after a layout pass. Returns the default
    /// (unusable) geometry when no container has been realised yet or the first one is still
    /// zero-sized.
    ///
    /// <para>The column count is the length of the first run of tiles sharing one Y. A wrapping
    /// grid puts its second row at a strictly larger Y, so the run ends exactly where the second
    /// row begins — including the case of a single row, whose run is then the whole set. The
    /// length is clamped to at least 1 so a one-tile sequence still divides cleanly.</para>
    /// </summary>
    private static GridGeometry MeasureGrid(ItemsControl host)
    {
        var first = host.ContainerFromIndex(0);
        if (first is null || first.Bounds.Width <= 0 || first.Bounds.Height <= 0)
        {
            return default;
        }

        var firstBounds = first.Bounds;
        var columns = 0;
        for (var index = 0; index < host.ItemCount; index++)
        {
            // Stops at the first unrealised container, so only realised tiles are counted.
            if (host.ContainerFromIndex(index)?.Bounds is not { } bounds)
            {
                break;
            }

            // A strictly greater Y is the only thing that ends the first row.
            if (Math.Abs(bounds.Y - firstBounds.Y) > 0.5)
            {
                break;
            }

            columns++;
        }

        // Every cell is assumed to have the first tile's size.
        return new GridGeometry(
            Origin: firstBounds.Position,
            CellWidth: firstBounds.Width,
            CellHeight: firstBounds.Height,
            Columns: Math.Max(columns, 1));
    }

    /// <summary>
    /// Starts an in-flight drag. Runs at most once per gesture: either the pointer has travelled
    /// past the threshold with the button still down, or the touch contact has been held for
    /// <see cref="TouchHoldDuration"/>.
    ///
    /// <para>This is the single point where a gesture becomes a reorder, which makes it the single
    /// point where the surface is told — <see cref="IReorderableSurface.ReorderGestureStarted"/> —
    /// that its rows may no longer be rebuilt.</para>
    /// </summary>
    private static void BeginDrag(DragState state, IPointer pointer)
    {
        if (state.Host is null)
        {
            return;
        }

        state.IsDragging = true;
        state.StopHoldTimer();
        state.Geometry = MeasureGrid(state.Host);
        // Only a DataContext implementing IReorderableSurface is notified; any other gets no
        // calls.
        state.BeginSurfaceGesture(state.Host.DataContext as IReorderableSurface);

        // Capture pins every remaining pointer event (move and release) to this control, so the
        // drag survives the cursor leaving the tile and gets a single, guaranteed release.
        pointer.Capture(state.Host);
    }

    private sealed class DragState
    {
        public ItemsControl? Host;
        public int OriginIndex = -1;
        public string? DraggedId;
        public bool IsArmed;
        public bool IsDragging;
        public bool IsTouch;
        public bool HasMoved;
        public Point PressedInPanel;
        public Point GrabOffsetInCard;
        public DispatcherTimer? HoldTimer;
        /// <summary>The grid, measured once when the drag begins.</summary>
        public GridGeometry Geometry; // default when unmeasured
        /// <summary>The slot the dragged card will settle into. <c>-1</c> until the first pointer-move resolves one.</summary>
        public int ShownTarget = -1;

        private IReorderableSurface? _surface;

        public Control? LiftedContainer { get; private set; }

        public void Lift(Control container, Point offset)
        {
            // Switching to a different container puts the earlier one back before lifting the new
            // one.
            if (!ReferenceEquals(LiftedContainer, container))
            {
                Restore();
                LiftedContainer = container;
            }

            // Translate-only transform: no measure pass, no re-wrap.
            container.RenderTransform = new TranslateTransform(offset.X, offset.Y);
            // Draws the lifted card above its siblings.
            container.ZIndex = 1;
            container.Opacity = 0.92;
        }

        /// <summary>
        /// Tells the surface a gesture has begun, exactly once per gesture. Called from
        /// <see cref="BeginDrag"/>, so a gesture that never becomes a drag never reaches here.
        ///
        /// <para>Paired with <see cref="EndSurfaceGesture"/>: between the two calls a surface
        /// should not rebuild the rows its <see cref="ItemsControl.ItemsSource"/> is built from.</para>
        /// </summary>
        public void BeginSurfaceGesture(IReorderableSurface? surface)
        {
            if (_surface is not null || surface is null)
            {
                return;
            }

            _surface = surface;
            surface.ReorderGestureStarted();
        }

        private void EndSurfaceGesture()
        {
            // The field is cleared before the call, so a nested Reset cannot end the same gesture
            // twice.
            var surface = _surface;
            _surface = null;
            surface?.ReorderGestureEnded();
        }

        public void StopHoldTimer()
        {
            HoldTimer?.Stop();
            HoldTimer = null;
        }

        public void Reset()
        {
            // Restore reads Host, so Host is cleared only after it.
            StopHoldTimer();
            Restore();
            EndSurfaceGesture();

            Host = null;
            IsArmed = false;
            IsDragging = false;
            IsTouch = false;
            HasMoved = false;
            OriginIndex = -1;
            DraggedId = null;
            PressedInPanel = default;
            GrabOffsetInCard = default;
            Geometry = default;
            ShownTarget = -1;
        }

        /// <summary>
        /// Clears every transform this behaviour applied and puts the lifted card back.
        /// </summary>
        private void Restore()
        {
            if (Host is not null)
            {
                for (var index = 0; index < Host.ItemCount; index++)
                {
                    if (Host.ContainerFromIndex(index) is { } container)
                    {
                        container.RenderTransform = null;
                    }
                }
            }

            if (LiftedContainer is not null)
            {
                LiftedContainer.RenderTransform = null;
                LiftedContainer.ZIndex = 0;
                LiftedContainer.Opacity = 1;
                LiftedContainer = null;
            }
        }
    }

    /// <summary>
    /// A snapshot of the grid taken when the drag begins: the first cell's position, the cell size
    /// and the column count. Slot positions and the target slot are derived from it.
    /// </summary>
    internal readonly record struct GridGeometry(Point Origin, double CellWidth, double CellHeight, int Columns)
    {
        /// <summary>False until <see cref="MeasureGrid"/> has seen a non-zero-sized tile.</summary>
        internal bool IsUsable => CellWidth > 0 && CellHeight > 0 && Columns > 0;

        /// <summary>
        /// Where the <paramref name="index"/>-th cell sits in the measured grid.
        /// </summary>
        internal Point CellPositionOf(int index) =>
            new(Origin.X + (index % Columns) * CellWidth, Origin.Y + (index / Columns) * CellHeight);

        /// <summary>
        /// The slot the cell at <paramref name="index"/> shows in while the card from
        /// <paramref name="origin"/> is held over <paramref name="target"/>.
        ///
        /// <para>The dragged card takes the target slot. Every cell between the source and the
        /// target moves one slot toward the source; all others stay put.</para>
        /// </summary>
        internal static int DisplayIndexOf(int index, int origin, int target)
        {
            // Example: origin 1, target 4 shows cells 2, 3, 4 in slots 1, 2, 3; origin 4, target 1
            // shows cells 1, 2, 3 in slots 2, 3, 4.
            if (index == origin)
            {
                return target;
            }

            if (origin < target)
            {
                return index > origin && index <= target ? index - 1 : index;
            }

            return index >= target && index < origin ? index + 1 : index;
        }

        /// <summary>
        /// The slot under <paramref name="pointer"/>, never past the last assignable slot.
        ///
        /// <para><paramref name="lockedTailIndex"/> is where the list's non-assignable tail begins
        /// (the adder, on dashboards). Excluding it here means the drop index can never name it.</para>
        /// </summary>
        internal int IndexAt(Point pointer, int itemCount, int lockedTailIndex)
        {
            if (!IsUsable || itemCount <= 0)
            {
                return -1;
            }

            // Example: 8 items with the adder at 7 gives a last assignable slot of 6.
            var lastAssignable = (lockedTailIndex >= 0 ? lockedTailIndex : itemCount) - 1;
            if (lastAssignable < 0)
            {
                return -1;
            }

            // Floor keeps positions left of or above the origin negative, so they clamp to the
            // first column or row rather than truncating toward zero.
            var column = (int)Math.Floor((pointer.X - Origin.X) / CellWidth);
            var row = (int)Math.Floor((pointer.Y - Origin.Y) / CellHeight);
            // A pointer right of the grid maps to the last column instead of spilling into the
            // next row.
            column = Math.Clamp(column, 0, Columns - 1);

            // Example: 4 columns, row 2, column 1 gives slot 9, then clamped to the last
            // assignable slot.
            return Math.Clamp(Math.Max(row, 0) * Columns + column, 0, lastAssignable);
        }
    }

    /// <summary>
    /// Previews where the dragged card would settle.
    ///
    /// <para>Every container other than the dragged one is given a <see cref="TranslateTransform"/>
    /// from its own slot to its display slot (<see cref="GridGeometry.DisplayIndexOf"/>), computed
    /// from the <see cref="GridGeometry"/> snapshot. Containers that keep their slot have their
    /// transform cleared.</para>
    /// </summary>
    private static void ShiftSiblings(
        ItemsControl host,
        DragState state,
        int origin,
        int target)
    {
        for (var index = 0; index < host.ItemCount; index++)
        {
            if (index == origin || host.ContainerFromIndex(index) is not { } container)
            {
                continue;
            }

            var displayIndex = GridGeometry.DisplayIndexOf(index, origin, target);
            if (displayIndex == index)
            {
                container.RenderTransform = null;
                continue;
            }

            // Example: 4 columns of 100×80 cells, cell 4 shown in slot 3, gives an offset of
            // (300,-80).
            var offset =
                state.Geometry.CellPositionOf(displayIndex) - state.Geometry.CellPositionOf(index);
            container.RenderTransform = new TranslateTransform(offset.X, offset.Y);
        }
    }

    /// <summary>Reorders the bound list: Move when available, else Remove+Insert.</summary>
    private static void MoveItem(IList list, int from, int to)
    {
        if (from == to || from < 0 || to < 0 || from >= list.Count || to >= list.Count)
        {
            return;
        }

        // The Move lookup, including a null result, is cached per list type so reflection runs
        // once per type.
        var moveMethod =
            MoveMethods.GetOrAdd(list.GetType(),
                static type => type.GetMethod(
                    "Move",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    [typeof(int), typeof(int)],
                    null));

        if (moveMethod is not null)
        {
            moveMethod.Invoke(list, [from, to]);
            return;
        }

        // Removing first shifts later items down, so inserting at the original "to" lands the item
        // at final index "to" either way. Example: [A,B,C,D] from 0 to 2 gives [B,C,D], then
        // [B,C,A,D].
        var value = list[from];
        list.RemoveAt(from);
        list.Insert(to, value);
    }

    /// <summary>Opens the first <see cref="ContextMenu"/> on or beneath <paramref name="container"/>.</summary>
    private static void OpenContextMenu(Control? container)
    {
        if (container is null)
        {
            return;
        }

        foreach (var descendant in container.GetVisualDescendants())
        {
            if (descendant is Control { ContextMenu: { } menu } described)
            {
                menu.Open(described);
                return;
            }
        }
    }

    private static Control? ContainerOf(ItemsControl host, Visual? source)
    {
        var panel = host.ItemsPanelRoot;
        if (panel is null)
        {
            return null;
        }

        var visual = source;
        while (visual is not null)
        {
            // The container is the ancestor whose visual parent is the items panel.
            if (ReferenceEquals(visual.GetVisualParent(), panel) && visual is Control control)
            {
                return control;
            }

            visual = visual.GetVisualParent();
        }

        return null;
    }

    /// <summary>
    /// Index of the first non-assignable tile (the "Add a tile" adder), or -1. The adder lives in
    /// the same grid as everything else and must never be overtaken.
    /// </summary>
    private static int LockedTailIndex(ItemsControl host)
    {
        var tailIndex = host.ItemCount - 1;
        // Only the last item can be the locked tail.
        return tailIndex >= 0 && ItemAt(host, tailIndex) is IDashboardCard { IsAdd: true }
            ? tailIndex
            : -1;
    }

    private static string? IdAt(ItemsControl host, int index)
        => ItemAt(host, index) is IDashboardCard { IsAdd: false } card ? card.Id : null;

    private static int IndexOfId(ItemsControl host, string? id)
    {
        for (var index = 0; index < host.ItemCount; index++)
        {
            if (string.Equals(IdAt(host, index), id, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private static object? ItemAt(ItemsControl host, int index)
        => host.ItemsSource is IList list && index >= 0 && index < list.Count ? list[index] : null;

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;

        return Math.Sqrt(dx * dx + dy * dy);
    }
}
