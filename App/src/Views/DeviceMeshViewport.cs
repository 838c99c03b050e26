/*
 * Renders a DeviceMeshGeometry as depth-sorted, shaded triangles with no perspective, and turns
 * pointer gestures into view changes or index selections. Render and Pick both call Project with
 * the same yaw, pitch, zoom and Bounds, so a click is tested against the positions that are drawn.
 * DepthOrder gives the far-to-near drawing order and, walked backwards, the near-to-far hit order.
 * The press, move and release handlers share _pressAt, _lastDrag and _dragging to tell a click
 * from a drag. Only a click reaches Pick, which writes a found index back through the two-way
 * selection properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using App.Services.Floorplan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace App.Views;

/// <summary>
/// Draws a device mesh with flat-shaded faces: drag to rotate, scroll to zoom, click to pick a
/// vertex or face when <see cref="SelectionMode"/> is "vertex" or "face" and
/// <see cref="CanSelect"/> is true. Selections are list indices into the geometry.
/// </summary>
public class DeviceMeshViewport : Control
{
    public static readonly StyledProperty<DeviceMeshGeometry?> GeometryProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, DeviceMeshGeometry?>(nameof(Geometry));

    /// <summary>
    /// The default -1 matches no index, so nothing is highlighted. TwoWay by default, so a pick
    /// made here flows back to a bound view-model property.
    /// </summary>
    public static readonly StyledProperty<int> SelectedVertexIndexProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, int>(nameof(SelectedVertexIndex), -1, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<int> SelectedFaceIndexProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, int>(nameof(SelectedFaceIndex), -1, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Render and Pick compare this with the exact strings "vertex" and "face". Any other value,
    /// including the default "none", draws faces only and makes a click pick nothing.
    /// </summary>
    public static readonly StyledProperty<string?> SelectionModeProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, string?>(nameof(SelectionMode), "none");

    public static readonly StyledProperty<bool> CanSelectProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, bool>(nameof(CanSelect), true);

    public static readonly StyledProperty<IBrush?> EdgeBrushProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, IBrush?>(nameof(EdgeBrush), Brushes.Gray);

    public static readonly StyledProperty<IBrush?> VertexBrushProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, IBrush?>(nameof(VertexBrush), Brushes.Black);

    public static readonly StyledProperty<IBrush?> SelectionBrushProperty =
        AvaloniaProperty.Register<DeviceMeshViewport, IBrush?>(nameof(SelectionBrush), Brushes.DodgerBlue);

    /// <summary>
    /// Radians: the starting yaw about the vertical axis and pitch about the horizontal one, which
    /// ResetView restores.
    /// </summary>
    private const double DefaultYaw = -0.6, DefaultPitch = 0.45;
    /// <summary>
    /// _zoom multiplies the fit-to-view scale in Project. At 1 the mesh's bounding sphere spans 90%
    /// of the control's smaller side.
    /// </summary>
    private double _yaw = DefaultYaw, _pitch = DefaultPitch, _zoom = 1;
    /// <summary>
    /// _pressAt is non-null only between a press and its release. _lastDrag is where the previous
    /// rotation step ended. _dragging records that the pointer crossed the 4-pixel click threshold.
    /// </summary>
    private Point? _pressAt;
    private Point _lastDrag;
    private bool _dragging;

    static DeviceMeshViewport()
    {
        // Any change to these properties repaints the control. CanSelect is not listed because it
        // only gates picking and never changes what is drawn.
        AffectsRender<DeviceMeshViewport>(GeometryProperty, SelectedVertexIndexProperty, SelectedFaceIndexProperty,
            SelectionModeProperty, EdgeBrushProperty, VertexBrushProperty, SelectionBrushProperty);
    }

    public DeviceMeshGeometry? Geometry { get => GetValue(GeometryProperty); set => SetValue(GeometryProperty, value); }
    public int SelectedVertexIndex { get => GetValue(SelectedVertexIndexProperty); set => SetValue(SelectedVertexIndexProperty, value); }
    public int SelectedFaceIndex { get => GetValue(SelectedFaceIndexProperty); set => SetValue(SelectedFaceIndexProperty, value); }
    public string? SelectionMode { get => GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
    public bool CanSelect { get => GetValue(CanSelectProperty); set => SetValue(CanSelectProperty, value); }
    public IBrush? EdgeBrush { get => GetValue(EdgeBrushProperty); set => SetValue(EdgeBrushProperty, value); }
    public IBrush? VertexBrush { get => GetValue(VertexBrushProperty); set => SetValue(VertexBrushProperty, value); }
    public IBrush? SelectionBrush { get => GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }

    /// <summary>Back to the default angle and zoom.</summary>
    public void ResetView()
    {
        _yaw = DefaultYaw;
        _pitch = DefaultPitch;
        _zoom = 1;
        InvalidateVisual();
    }

    /// <summary>Screen position and depth (larger is nearer) of every vertex.</summary>
    private (Point[] Points, double[] Depth) Project(DeviceMeshGeometry geometry)
    {
        var vertices = geometry.Vertices;
        var points = new Point[vertices.Count];
        var depth = new double[vertices.Count];
        // An empty mesh returns empty arrays at once; otherwise the Aggregate seeds float.MaxValue
        // and float.MinValue would become the box.
        if (vertices.Count == 0) return (points, depth);
        // This is the axis-aligned bounding box of all vertex positions. The extreme seeds let the
        // first vertex set both corners.
        var min = vertices.Aggregate(new Vector3(float.MaxValue), (m, v) => Vector3.Min(m, v.Position));
        var max = vertices.Aggregate(new Vector3(float.MinValue), (m, v) => Vector3.Max(m, v.Position));
        var center = (min + max) / 2;
        // Half the box diagonal is the radius of a sphere that holds the mesh, so the mesh fits at
        // any rotation. The 1e-6 floor keeps a mesh whose vertices all coincide from dividing by
        // zero.
        var radius = Math.Max(1e-6, (max - min).Length() / 2);
        // At zoom 1 the radius maps to 45% of the smaller side. Example: a 400 by 300 control and
        // a diagonal of 2 units give radius 1 and scale 300 * 0.45 / 1 = 135 pixels per unit.
        var scale = Math.Min(Bounds.Width, Bounds.Height) * 0.45 / radius * _zoom;
        double cy = Math.Cos(_yaw), sy = Math.Sin(_yaw), cp = Math.Cos(_pitch), sp = Math.Sin(_pitch);
        for (var i = 0; i < vertices.Count; i++)
        {
            var p = vertices[i].Position - center;
            // The vertex is first shifted so the box center is the origin, and the model turns in
            // place. Yaw then turns it about the Y axis, mixing X and Z.
            var (x, z) = (p.X * cy - p.Z * sy, p.X * sy + p.Z * cy);
            // Pitch turns about the X axis, mixing Y with the yawed Z. z2 is the rotated depth,
            // and a larger value is nearer the viewer.
            var (y, z2) = (p.Y * cp - z * sp, p.Y * sp + z * cp);
            // There is no perspective divide. Y is subtracted because screen Y grows downward.
            points[i] = new Point(Bounds.Width / 2 + x * scale, Bounds.Height / 2 - y * scale);
            depth[i] = z2;
        }
        return (points, depth);
    }

    /// <summary>
    /// Applies the same yaw-then-pitch turn as Project to a direction, without centering or
    /// scaling. The two formulas must change together, or the shading stops matching the drawn
    /// pose.
    /// </summary>
    private Vector3 Rotate(Vector3 n)
    {
        double cy = Math.Cos(_yaw), sy = Math.Sin(_yaw), cp = Math.Cos(_pitch), sp = Math.Sin(_pitch);
        var z = n.X * sy + n.Z * cy;
        return new Vector3((float)(n.X * cy - n.Z * sy), (float)(n.Y * cp - z * sp), (float)(n.Y * sp + z * cp));
    }

    /// <summary>Faces whose corners all exist, farthest first.</summary>
    private static List<int> DepthOrder(DeviceMeshGeometry geometry, double[] depth)
    {
        // A face that names a vertex index outside 0..count-1 is dropped here. This lets Render
        // and Pick index points and depth without further checks.
        var count = depth.Length;
        var order = new List<int>();
        for (var i = 0; i < geometry.Faces.Count; i++)
        {
            var f = geometry.Faces[i];
            if (f.A >= 0 && f.B >= 0 && f.C >= 0 && f.A < count && f.B < count && f.C < count) order.Add(i);
        }
        // Sorting by ascending mean depth puts the farthest face first, so nearer faces paint over
        // farther ones. Pick walks the same list backwards to find the nearest hit.
        order.Sort((a, b) => Mean(geometry.Faces[a], depth).CompareTo(Mean(geometry.Faces[b], depth)));
        return order;
    }

    private static double Mean(DeviceMeshFace f, double[] depth) => (depth[f.A] + depth[f.B] + depth[f.C]) / 3;

    public override void Render(DrawingContext context)
    {
        // Transparent fill so the whole area takes pointer input.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // Without a mesh, or with no vertices, only the transparent hit area is drawn.
        if (Geometry is not { } geometry || geometry.Vertices.Count == 0) return;

        var (points, depth) = Project(geometry);
        // A null brush gives a null pen, and DrawGeometry then fills the face without an outline.
        var edgePen = EdgeBrush is { } edge ? new Pen(edge, 1) : null;
        var selectionPen = SelectionBrush is { } selection ? new Pen(selection, 2) : null;
        var mode = SelectionMode;
        foreach (var i in DepthOrder(geometry, depth))
        {
            var f = geometry.Faces[i];
            // |z| of the rotated normal is 1 for a face pointing at the viewer and 0 edge-on, so
            // light runs from 1.0 down to 0.45. The absolute value shades front and back sides
            // alike. Example: |z| = 0.5 gives 0.725, so a channel of 200 becomes 145.
            var light = 0.45 + 0.55 * Math.Abs(Rotate(f.Normal).Z);
            // A face color that does not parse falls back to gray. FromRgb below keeps only RGB,
            // so any alpha is dropped.
            var color = Color.TryParse(f.Color, out var c) ? c : Colors.Gray;
            var fill = new SolidColorBrush(Color.FromRgb((byte)(color.R * light), (byte)(color.G * light), (byte)(color.B * light)));
            var triangle = Triangle(points[f.A], points[f.B], points[f.C]);
            context.DrawGeometry(fill, edgePen, triangle);
            // The selected face gets a half-opacity wash of the selection brush and a 2-pixel
            // outline. It is drawn in its depth turn, so nearer faces drawn later can still cover
            // it.
            if (mode == "face" && i == SelectedFaceIndex && SelectionBrush is { } brush)
            {
                using (context.PushOpacity(0.5)) context.DrawGeometry(brush, null, triangle);
                context.DrawGeometry(null, selectionPen, triangle);
            }
        }

        // Vertex dots appear only in vertex mode. They are drawn after every face, so hidden
        // vertices still show, and Pick can hit them too.
        if (mode != "vertex") return;
        for (var i = 0; i < points.Length; i++)
        {
            var selected = i == SelectedVertexIndex;
            var brush = selected ? SelectionBrush : VertexBrush;
            // The selected vertex has radius 5 against 3 for the others. A null brush skips that
            // dot.
            if (brush is not null) context.DrawEllipse(brush, null, points[i], selected ? 5 : 3, selected ? 5 : 3);
        }
    }

    private static StreamGeometry Triangle(Point a, Point b, Point c)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        // true makes the figure filled, and EndFigure(true) closes the third edge back to a.
        ctx.BeginFigure(a, true);
        ctx.LineTo(b);
        ctx.LineTo(c);
        ctx.EndFigure(true);
        return geometry;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The press point is also the first drag origin. Capturing the pointer keeps move and
        // release events coming after it leaves the control. Handled stops the press from bubbling
        // further.
        _pressAt = _lastDrag = e.GetPosition(this);
        _dragging = false;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressAt is not { } start) return;
        var at = e.GetPosition(this);
        // Until the pointer moves 4 pixels (|dx| + |dy|) from the press, the gesture stays a click
        // and the view does not turn. Once past that, _dragging stays set until the next press.
        if (!_dragging && Math.Abs(at.X - start.X) + Math.Abs(at.Y - start.Y) < 4) return;
        _dragging = true;
        // On the first drag step _lastDrag still holds the press point, so the movement spent
        // crossing the threshold is applied. Each pixel turns 0.01 radian: a 100-pixel drag turns
        // 1 radian, about 57 degrees.
        _yaw += (at.X - _lastDrag.X) * 0.01;
        // Pitch is held within ±1.5 rad, just short of a quarter turn (about 1.571), so the model
        // cannot tip over the top. Yaw is unbounded.
        _pitch = Math.Clamp(_pitch + (at.Y - _lastDrag.Y) * 0.01, -1.5, 1.5);
        _lastDrag = at;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release counts as a click only if a press was recorded and the drag threshold was
        // never crossed.
        var clicked = _pressAt is not null && !_dragging;
        _pressAt = null;
        e.Pointer.Capture(null);
        // Picking also needs CanSelect and a mesh. The release position is tested, not the press
        // position.
        if (clicked && CanSelect && Geometry is { } geometry) Pick(geometry, e.GetPosition(this));
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel step scales zoom by 1.1, held between 0.2 and 20. Two steps up give 1.21; two
        // steps down give about 0.83.
        _zoom = Math.Clamp(_zoom * Math.Pow(1.1, e.Delta.Y), 0.2, 20);
        InvalidateVisual();
        e.Handled = true;
    }

    private void Pick(DeviceMeshGeometry geometry, Point at)
    {
        // This is the same projection Render uses, so hit tests run against the on-screen
        // positions.
        var (points, depth) = Project(geometry);
        if (SelectionMode == "vertex")
        {
            var best = -1;
            // Only a vertex within 12 pixels qualifies. Because of <=, the later of two equally
            // near vertices wins. A click near no vertex leaves the selection unchanged.
            var bestDistance = 12.0;
            for (var i = 0; i < points.Length; i++)
            {
                var d = Math.Sqrt(Math.Pow(points[i].X - at.X, 2) + Math.Pow(points[i].Y - at.Y, 2));
                if (d <= bestDistance) (best, bestDistance) = (i, d);
            }
            // SetCurrentValue changes the value without replacing a binding, so the two-way
            // binding carries the pick to the view model.
            if (best >= 0) SetCurrentValue(SelectedVertexIndexProperty, best);
        }
        else if (SelectionMode == "face")
        {
            var order = DepthOrder(geometry, depth);
            // Walking from the end of the depth order, the first face under the point is the
            // nearest one drawn there. If no face is hit, the face selection stays as it was.
            for (var k = order.Count - 1; k >= 0; k--)
            {
                var f = geometry.Faces[order[k]];
                if (!Inside(at, points[f.A], points[f.B], points[f.C])) continue;
                SetCurrentValue(SelectedFaceIndexProperty, order[k]);
                return;
            }
        }
    }

    private static bool Inside(Point p, Point a, Point b, Point c)
    {
        // Side is the 2D cross product; its sign tells which side of the line through q and r the
        // point p lies on.
        static double Side(Point p, Point q, Point r) => (p.X - r.X) * (q.Y - r.Y) - (q.X - r.X) * (p.Y - r.Y);
        double d1 = Side(p, a, b), d2 = Side(p, b, c), d3 = Side(p, c, a);
        // p is inside unless the signs disagree, that is, unless some are negative and others
        // positive. This works for either winding, and a point on an edge counts as inside.
        return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
    }
}
