using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// The result of resolving a device type against the catalogue.
/// </summary>
/// <remarks>The asset is set only when a design was found.</remarks>
public sealed record DeviceDesignMatch(
    DeviceDesignState State,
    string DeviceType,
    FloorplanCatalogEntry? Entry = null,
    FloorplanAsset? Asset = null,
    string? Reason = null)
{
    /// <summary>
    /// The device's catalogue name, the entry's type when that is unset, or the bare type when
    /// there is no entry.
    /// </summary>
    public string Name => Entry?.Name?.Trim() is { Length: > 0 } name ? name
        : Entry?.DeviceType ?? DeviceType;
}

/// <summary>
/// Resolves a device type to its catalogue design and decodes that design into the triangles
/// the device is drawn with.
///
/// A blank type is NoType. A visible design naming the type by its id or an alias is Design.
/// Otherwise a rejection for the type is Refused with its reason. A catalogue entry with
/// nothing drawing it is NoDesign. Anything else is NotInCatalog.
/// </summary>
public static class DeviceDesignPreview
{
    /// <exception cref="ArgumentNullException"><paramref name="read"/> is null</exception>
    public static DeviceDesignMatch Find(FloorplanCatalogRead read, string deviceType)
    {
        ArgumentNullException.ThrowIfNull(read);
        // A null or whitespace type becomes "" and yields NoType.
        string type = deviceType?.Trim() ?? "";
        if (type.Length == 0)
        {
            return new DeviceDesignMatch(DeviceDesignState.NoType, type);
        }

        FloorplanCatalogResult designs = FloorplanCatalog.Build(read.Entries, read.SkippedDocuments);
        // The first visible asset wins. Matching by id or alias is ordinal and case-sensitive, and
        // hidden assets never match.
        FloorplanAsset? asset = designs.Assets.FirstOrDefault(
            a => !a.Hidden && (a.Id == type
                || a.Aliases.Contains(type, StringComparer.Ordinal)));
        if (asset is not null)
        {
            // The entry is looked up by the asset's id, so an alias match reports that id's entry,
            // or null when it has none.
            return new DeviceDesignMatch(
                DeviceDesignState.Design, type, EntryOf(read, asset.Id), asset);
        }

        FloorplanCatalogEntry? entry = EntryOf(read, type);
        // Refused is reached only when no visible design matched. The entry is still passed so its
        // name can be shown.
        FloorplanRejection? rejection = designs.Rejected.FirstOrDefault(r => r.DeviceType == type);
        if (rejection is not null)
        {
            return new DeviceDesignMatch(DeviceDesignState.Refused, type, entry, null, rejection.Reason);
        }

        return entry is not null
            ? new DeviceDesignMatch(DeviceDesignState.NoDesign, type, entry)
            : new DeviceDesignMatch(DeviceDesignState.NotInCatalog, type);
    }

    /// <summary>
    /// One device's triangles from the design's GLB, or from its procedural shape when it has none.
    /// </summary>
    /// <exception cref="ArgumentException">the design has neither a model nor a size, or its
    /// geometry is unusable</exception>
    public static DeviceMeshGeometry Mesh(FloorplanAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // A model takes precedence over the box, and a procedural shape is built only when Glb is
        // null.
        byte[] glb = asset.Glb ?? (asset.Box is { } box
            ? DeviceModelImport.ProceduralShapeGlb(asset.Shape, box.W, box.D, box.H, asset.Color)
            : throw new ArgumentException("The design has neither a model nor a size.", nameof(asset)));
        DesignThumbnailMesh mesh;
        // Only argument exceptions carrying a string "Reason" are rethrown with that reason as the
        // message. All others propagate unchanged.
        try
        {
            mesh = DesignThumbnailMesh.Read(Convert.ToBase64String(glb));
        }
        catch (ArgumentException exception) when (exception.Data["Reason"] is string reason)
        {
            throw new ArgumentException(reason, exception);
        }
        return FromTriangles(mesh.Triangles);
    }

    /// <summary>
    /// The mesh for a set of triangles: only visible triangles, corners shared by exact
    /// position, each face normal unit length or zero when degenerate, and a colour given
    /// as #rrggbb.
    /// </summary>
    /// <exception cref="ArgumentException">no triangle is visible, or the mesh has more than
    /// 32,768 triangles or corners</exception>
    internal static DeviceMeshGeometry FromTriangles(
        IReadOnlyList<ThumbnailTriangle> triangles)
    {
        List<DeviceMeshVertex> vertices = [];
        Dictionary<Vector3, int> ids = [];
        int Id(ThumbnailVertex vertex)
        {
            // Corners merge after narrowing to float, so doubles that round to the same float
            // share one id.
            Vector3 controllerLocal = new((float)vertex.X, (float)vertex.Y, (float)vertex.Z);
            if (ids.TryGetValue(controllerLocal, out int known))
            {
                return known;
            }

            known = vertices.Count;
            vertices.Add(new DeviceMeshVertex(known, controllerLocal));
            ids.Add(controllerLocal, known);
            return known;
        }

        List<DeviceMeshFace> faces = new(triangles.Count);
        foreach (ThumbnailTriangle triangle in triangles)
        {
            if (triangle.Color.A <= 0d)
            {
                continue;
            }

            int a = Id(triangle.A), b = Id(triangle.B), c = Id(triangle.C);
            Vector3 normal = Vector3.Cross(
                vertices[b].Position - vertices[a].Position,
                vertices[c].Position - vertices[a].Position);
            // Triangles that collapse after float rounding get a zero normal rather than NaN.
            normal = normal.LengthSquared() > 0
                ? Vector3.Normalize(normal) : Vector3.Zero;
            faces.Add(new DeviceMeshFace(faces.Count, a, b, c, normal,
                Hex(triangle.Color)));
            // This is checked after each face, so the limit of 32,768 is inclusive and the error
            // comes as soon as it is passed.
            if (vertices.Count > 32768
                || faces.Count > 32768)
            {
                throw new ArgumentException(
                    "the model has more geometry than the 3D view draws"
                    + $" (at most {32768:N0} triangles and"
                    + $" {32768:N0} corners)");
            }
        }
        if (faces.Count == 0)
        {
            throw new ArgumentException("the model has no visible triangles");
        }
        return new DeviceMeshGeometry(vertices, faces);
    }

    private static FloorplanCatalogEntry? EntryOf(FloorplanCatalogRead read, string deviceType)
        => read.Entries.FirstOrDefault(e => e.DeviceType == deviceType);

    /// <summary>
    /// The colour as #rrggbb, with the linear channels taken back to sRGB.
    /// </summary>
    private static string Hex(ThumbnailMaterial color)
        => $"#{Channel(color.R):X2}{Channel(color.G):X2}{Channel(color.B):X2}";

    // The sRGB transfer function solved for the 8-bit channel.
    private static byte Channel(double linear) => (byte)Math.Clamp(Math.Round(
        (linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055) * 255),
        0, 255);
}
