/*
 * Renders a triangle mesh into a straight-alpha RGBA8 image. Each triangle is projected, lit from
 * its face normal and filtered into a list of faces, while the extent of the projected points is
 * gathered. That extent is then scaled and centred inside the image with a margin. The faces are
 * drawn farthest first by barycentric coverage over their clamped bounding boxes, with a per-pixel
 * depth buffer and source-over blending. A running count of pixels tested caps the total work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Services.Floorplan;

/// <summary>
/// Draws a design thumbnail in software. It uses an axonometric projection, flat per-triangle
/// lighting, painter's ordering by depth and straight-alpha source-over compositing.
/// </summary>
internal static class DesignThumbnailRasterizer
{
    /// <summary>
    /// Renders the mesh as straight-alpha RGBA8 pixels, row by row.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="width"/> or
    /// <paramref name="height"/> lies outside 16 to 1,024 pixels.</exception>
    /// <exception cref="ArgumentException">the model has no visible triangle or an empty bounding
    /// box, or needs more than 32 million coverage tests</exception>
    public static byte[] Render(DesignThumbnailMesh mesh, int width, int height)
    {
        // Both sizes are checked, but the exception always names width.
        if (width is < 16 or > 1024 || height is < 16 or > 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                "Thumbnail dimensions must be between 16 and 1024 pixels.");
        }

        List<Face> faces = new(mesh.Triangles.Count);
        double minX = double.PositiveInfinity,
               minY = double.PositiveInfinity,
               maxX = double.NegativeInfinity,
               maxY = double.NegativeInfinity;
        foreach (ThumbnailTriangle triangle in mesh.Triangles)
        {
            Projected a = Project(triangle.A),
                      b = Project(triangle.B),
                      c = Project(triangle.C);

            double ux = triangle.B.X - triangle.A.X, uy = triangle.B.Y - triangle.A.Y,
                   uz = triangle.B.Z - triangle.A.Z;
            double vx = triangle.C.X - triangle.A.X, vy = triangle.C.Y - triangle.A.Y,
                   vz = triangle.C.Z - triangle.A.Z;
            // The cross product u × v is the normal, and its length is twice the triangle's area,
            // so zero-area triangles fall under the threshold below.
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length < 1e-14 || triangle.Color.A <= 0d)
            {
                continue;
            }

            // Back faces are dropped unless the triangle is double-sided.
            double toward = nx + ny + nz;
            // toward is the normal dotted with (1, 1, 1), which is Project's depth axis; a
            // positive value means the face turns toward the viewer, who sees larger depth as
            // nearer.
            if (!triangle.DoubleSided && toward <= 0d)
            {
                continue;
            }

            // A double-sided face is lit from whichever side faces the viewer.
            int side = toward >= 0d ? 1 : -1;
            // The light direction (-0.3, 0.8, 0.5) has length √0.98, so the quotient is a cosine
            // and light stays within 0.68 to 1; a normal of (0, 1, 0) gives 0.68 + 0.32 × 0.808 ≈
            // 0.939.
            double light = 0.68 + 0.32
                         * Math.Max(0d, side * (-0.3 * nx + 0.8 * ny + 0.5 * nz)
                                      / (length * Math.Sqrt(0.98)));
            faces.Add(new Face(a, b, c, triangle.Color, light));
            // The bounds use the unscaled projection and include only faces that were kept.
            foreach (Projected p in new[] { a, b, c })
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
        }
        // This also throws when every kept face projects onto a line, or when a coordinate is
        // infinite or NaN.
        if (faces.Count == 0 || !double.IsFinite(maxX - minX) || !double.IsFinite(maxY - minY)
            || maxX - minX <= 0d || maxY - minY <= 0d)
        {
            throw new ArgumentException("The model has no visible triangle surfaces.", nameof(mesh));
        }

        // The margin is a sixteenth of the shorter side; at 128 × 128 it is 8, so a 2 × 1 extent
        // gets scale min(112/2, 112/1) = 56.
        double margin = Math.Min(width, height) / 16d;
        double scale = Math.Min((width - margin * 2) / (maxX - minX),
                                (height - margin * 2) / (maxY - minY));
        double offsetX = (width - (maxX - minX) * scale) / 2d - minX * scale;
        double offsetY = (height - (maxY - minY) * scale) / 2d - minY * scale;

        // Only X and Y are scaled, so depth stays in projection units.
        Projected Place(Projected p)
            => new(p.X * scale + offsetX, p.Y * scale + offsetY, p.Z);

        byte[] pixels = new byte[width * height * 4];
        double[] depth = new double[width * height];
        // Starting at negative infinity lets the first covering face always pass, and the pixels
        // start as transparent black.
        Array.Fill(depth, double.NegativeInfinity);

        // Painter's order by mean depth; a pixel is repainted only by a strictly greater depth.
        long work = 0;
        foreach (Face face in faces.OrderBy(f => (f.A.Z + f.B.Z + f.C.Z) / 3d))
        {
            Projected a = Place(face.A), b = Place(face.B), c = Place(face.C);
            // This is twice the signed screen area, and its sign follows the winding. Dividing by
            // it makes the weights positive inside the triangle for either winding.
            double area = Edge(a, b, c.X, c.Y);
            if (Math.Abs(area) < 1e-10)
            {
                continue;
            }

            int left = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
            int right = Math.Min(width - 1,
                (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
            int top = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
            int bottom = Math.Min(height - 1,
                (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
            // A full 1024 × 1024 box costs about 1.05 million tests, so the 31st such face passes
            // the limit and throws.
            work += (long)(right - left + 1) * (bottom - top + 1);
            if (work > 32_000_000L)
            {
                throw new ArgumentException("The model is too complex for a thumbnail.", nameof(mesh));
            }

            // The colour is computed once per face.
            double rr = Srgb(face.Color.R * face.Light),
                   gg = Srgb(face.Color.G * face.Light),
                   bb = Srgb(face.Color.B * face.Light);
            // Alpha is above zero here because zero-alpha triangles were dropped, so resultA below
            // is never zero.
            double sa = Math.Clamp(face.Color.A, 0d, 1d);

            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    // Sampling at the pixel centre, u is the weight of a (edge bc lies opposite
                    // it), v is the weight of b, and w is the weight of c.
                    double u = Edge(b, c, x + 0.5, y + 0.5) / area;
                    double v = Edge(c, a, x + 0.5, y + 0.5) / area;
                    double w = 1 - u - v;
                    // The small tolerance keeps pixels on a shared edge from being lost to
                    // rounding; such a pixel may be covered by both faces, and the depth test then
                    // decides.
                    if (u < -1e-9 || v < -1e-9 || w < -1e-9)
                    {
                        continue;
                    }

                    double z = a.Z * u + b.Z * v + c.Z * w;
                    int pixel = y * width + x;
                    if (z <= depth[pixel])
                    {
                        continue;
                    }

                    depth[pixel] = z;

                    // Source-over compositing on straight alpha.
                    int offset = pixel * 4;
                    // For example, a source alpha of 0.5 over an opaque pixel gives da = 0.5 and
                    // resultA = 1, so the two colours are averaged. The blending works on
                    // sRGB-encoded values.
                    double da = pixels[offset + 3] / 255d * (1 - sa);
                    double resultA = sa + da;
                    pixels[offset] = Byte((rr * sa + pixels[offset] / 255d * da) / resultA);
                    pixels[offset + 1] = Byte((gg * sa + pixels[offset + 1] / 255d * da) / resultA);
                    pixels[offset + 2] = Byte((bb * sa + pixels[offset + 2] / 255d * da) / resultA);
                    pixels[offset + 3] = Byte(resultA);
                }
            }
        }

        return pixels;
    }

    private readonly record struct Projected(double X, double Y, double Z);

    private readonly record struct Face(
        Projected A, Projected B, Projected C, ThumbnailMaterial Color, double Light);

    /// <summary>
    /// The three axes are orthonormal, so lengths are preserved. Larger world Y gives a smaller
    /// row, which places it higher in the image.
    /// </summary>
    private static Projected Project(ThumbnailVertex p) =>

        // The axonometric projection: x is (x - z)/√2,
        // y is (x + z - 2y)/√6 and the depth (x + y + z)/√3.
        new((p.X - p.Z) / Math.Sqrt(2), (p.X + p.Z - 2 * p.Y) / Math.Sqrt(6),
            (p.X + p.Y + p.Z) / Math.Sqrt(3));

    /// <summary>
    /// This is the 2D cross product of b − a and p − a, and its sign tells which side of line ab
    /// the point lies on.
    /// </summary>
    private static double Edge(Projected a, Projected b, double x, double y)
        => (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);

    // The sRGB transfer function.
    private static double Srgb(double linear) => linear <= 0.0031308
        ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;

    /// <summary>
    /// For example, 0.5 gives 127.5, which Math.Round takes to the even value 128.
    /// </summary>
    private static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0d, 1d) * 255d);
}
