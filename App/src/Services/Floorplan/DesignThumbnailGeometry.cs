using System.Collections.Generic;

namespace App.Services.Floorplan;

/// <summary>The parts of a drawing that carry their own colours.</summary>
public enum ThumbPart
{
    Side,
    Front,
    Top,
    Door,
    Handle
}

/// <summary>A point on the drawing surface.</summary>
public readonly record struct ThumbPoint(double X, double Y);

/// <summary>One face of a drawing: a short, ordered ring of points with the part it belongs to.</summary>
public readonly record struct ThumbPolygon(ThumbPart Part, IReadOnlyList<ThumbPoint> Points);

/// <summary>The measures of one design the thumbnail needs.</summary>
public sealed record DesignThumbnailSpec(
   double Width,
   double Depth,
   double Height,
   string Shape,
   bool HasModel,
   string Color,
   bool IsDefault)
{
    /// <summary>A default sized box in the default colour.</summary>
    public static DesignThumbnailSpec DefaultBox { get; } = new(0.4, 0.4, 0.4, "box", false, "#9AA3AD", true);

    /// <summary>The base64 of the GLB attached to the design, when that attachment is viewable here; otherwise <c>null</c>.</summary>
    public string? ModelBase64 { get; init; }
}

/// <summary>
/// What to draw for a design's thumbnail: its faces as quads, whether to draw them as outlines only,
/// plus where its label sits.
/// </summary>
public sealed record ThumbnailDrawing(
   IReadOnlyList<ThumbPolygon> Polygons,
   bool OutlineOnly,
   ThumbPoint LabelCenter)
{
    /// <summary>Nothing to draw – a size unknown to the layout, or a canvas too small to lay it out on.</summary>
    public static ThumbnailDrawing Empty { get; } = new(System.Array.Empty<ThumbPolygon>(), false, default);

    /// <summary><c>false</c> if there is anything at all to draw.</summary>
    public bool IsEmpty => Polygons.Count == 0;
}

/// <summary>
/// Lays a design's box out on a canvas in an isometric view: the ground plane along
/// <c>(cos30, sin30)</c> and <c>(cos30, −sin30)</c>, +z up, fitted inside a margin; a safe also gets
/// a door and a handle on its front face.
/// </summary>
/// <remarks>
/// A measure the layout cannot draw (unset, or zero/negative) produces <see cref="ThumbnailDrawing.Empty" />
/// rather than a guess.
/// </remarks>
public static class DesignThumbnailGeometry
{
    /// <summary>The shortest side‑length drawn, in metres; shorter ones are drawn at this length.</summary>
    public const double MinMetres = 0.01;

    /// <summary>The longest side‑length drawn, in metres; longer ones are drawn at this length.</summary>
    public const double MaxMetres = 50.0;

    private const double Sin30 = 0.5;

    /// <summary>The padding kept clear of the canvas edge around the fitted drawing, in pixels.</summary>
    public const double Margin = 6.0;

    /// <summary>
    /// This is static readonly because Math.Sqrt is not a constant expression.
    /// </summary>
    private static readonly double Cos30 = System.Math.Sqrt(3) / 2.0;

    /// <summary>
    /// Lays a design's drawing out on the canvas: its side, front and top faces (and a safe's door and handle),
    /// or <see cref="ThumbnailDrawing.Empty" /> when the spec is null or has a GLB model or a size
    /// the layout cannot draw, or the canvas is too small to lay it out on.
    /// </summary>
    public static ThumbnailDrawing Compute(DesignThumbnailSpec? spec, double canvasWidth, double canvasHeight)
    {
        if (spec is null || spec.HasModel)
        {
            return ThumbnailDrawing.Empty;
        }

        if (!IsSize(spec.Width) || !IsSize(spec.Depth) || !IsSize(spec.Height))
        {
            return ThumbnailDrawing.Empty;
        }

        if (!double.IsFinite(canvasWidth) || !double.IsFinite(canvasHeight))
        {
            return ThumbnailDrawing.Empty;
        }

        var innerWidth = canvasWidth - (2.0 * Margin);
        var innerHeight = canvasHeight - (2.0 * Margin);
        // A canvas less than 16 px across leaves under 4 px inside the margins, which is treated
        // as too small.
        if (innerWidth < 4.0 || innerHeight < 4.0)
        {
            return ThumbnailDrawing.Empty;
        }

        // Sizes are already checked positive and finite here. Anything over 50 m is drawn at 50 m,
        // which flattens the proportions of very long items.
        var w = Clamp(spec.Width);
        var dep = Clamp(spec.Depth);
        var height = Clamp(spec.Height);

        // Ground corners (metres): origin, along +x, and the corner along both +x and +y; then the four top corners.
        var gridPoint = new ThumbPoint(0, 0);
        var toX = new ThumbPoint(Cos30 * w, Sin30 * w);
        // Depth runs up and to the right, so its y term is subtracted.
        var toXY = new ThumbPoint((Cos30 * w) + (Cos30 * dep), (Sin30 * w) - (Sin30 * dep));
        // Screen y grows downward, so height is subtracted to go up.
        var topBack = new ThumbPoint(0, -height);
        var topFront = new ThumbPoint(Cos30 * w, (Sin30 * w) - height);
        var topRight = new ThumbPoint((Cos30 * w) + (Cos30 * dep), (Sin30 * w) - (Sin30 * dep) - height);
        // This sits above the ground corner along +y alone. That corner can be left out of the
        // bounds because its top corner lies above it.
        var topLeft = new ThumbPoint(Cos30 * dep, -(Sin30 * dep) - height);

        var corners = new[] { gridPoint, toX, toXY, topBack, topFront, topRight, topLeft };
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var c in corners)
        {
            if (c.X < minX)
            {
                minX = c.X;
            }
            if (c.Y < minY)
            {
                minY = c.Y;
            }
            if (c.X > maxX)
            {
                maxX = c.X;
            }
            if (c.Y > maxY)
            {
                maxY = c.Y;
            }
        }

        var spanX = maxX - minX;
        var spanY = maxY - minY;
        // Keeps the divisions that set the scale from dividing by zero or NaN.
        if (!(spanX > 0) || !(spanY > 0))
        {
            return ThumbnailDrawing.Empty;
        }

        // The smaller ratio lets both spans fit, and one scale for both axes keeps the
        // proportions.
        var scale = System.Math.Min(innerWidth / spanX, innerHeight / spanY);
        // Centres the scaled drawing in the inner area and shifts its minimum corner to the
        // margin. For a 1×1×1 m box on a 100×100 canvas: spanX ≈ 1.732, spanY = 2, scale =
        // min(50.8, 44) = 44, offsetX ≈ 11.9 and offsetY = 6 + 1.5·44 = 72.
        var offsetX = Margin + ((innerWidth - (spanX * scale)) / 2.0) - (minX * scale);
        var offsetY = Margin + ((innerHeight - (spanY * scale)) / 2.0) - (minY * scale);

        ThumbPoint Place(ThumbPoint at) => new(offsetX + (at.X * scale), offsetY + (at.Y * scale));

        // A point on the front face: u along its width, v up its height, both 0…1.
        ThumbPoint OnFront(double u, double v) => Place(new ThumbPoint(Cos30 * w * u, (Sin30 * w * u) - (height * v)));

        var polygons = new List<ThumbPolygon>();
        polygons.Add(new ThumbPolygon(ThumbPart.Side, new[] { Place(toX), Place(toXY), Place(topRight), Place(topFront) }));
        polygons.Add(new ThumbPolygon(ThumbPart.Front, new[] { Place(gridPoint), Place(toX), Place(topFront), Place(topBack) }));
        polygons.Add(new ThumbPolygon(ThumbPart.Top, new[] { Place(topBack), Place(topFront), Place(topRight), Place(topLeft) }));
        // The comparison is ordinal and case-sensitive, so only the exact "safe" gets a door and
        // handle.
        if (spec.HasModel == false && string.Equals(spec.Shape, "safe", System.StringComparison.Ordinal))
        {
            // The door and handle follow the front face in the list, so painting in list order
            // draws them over it. The door is inset 12% at each side and 10% at top and bottom.
            polygons.Add(new ThumbPolygon(ThumbPart.Door, new[] { OnFront(0.12, 0.1), OnFront(0.88, 0.1), OnFront(0.88, 0.9), OnFront(0.12, 0.9) }));
            polygons.Add(new ThumbPolygon(ThumbPart.Handle, new[] { OnFront(0.7, 0.42), OnFront(0.76, 0.42), OnFront(0.76, 0.58), OnFront(0.7, 0.58) }));
        }

        // The label centre is the canvas centre, not the centre of the drawing.
        return new ThumbnailDrawing(polygons, spec.HasModel, new ThumbPoint(canvasWidth / 2.0, canvasHeight / 2.0));
    }

    /// <summary>
    /// This rejects NaN, infinities, zero and negatives.
    /// </summary>
    private static bool IsSize(double value) => double.IsFinite(value) && value > 0;

    private static double Clamp(double value) => System.Math.Min(MaxMetres, System.Math.Max(MinMetres, value));
}
