/*
 * Builds device models as GLB files and edits the triangle meshes of their parts. A part's
 * triangles come from a builder primitive, or for a mesh part from its stored source GLB read by
 * Source; either way they lie in a unit box that the part's size stretches. InspectGeometry merges
 * the triangles' corners into shared vertices for the mesh editor, EditGeometry applies one
 * operation to that view, and Refit turns the result into a one-mesh GLB fitted to its new bounds.
 * Build writes all parts into one GLB through GlbWriter, sharing geometries, materials and meshes
 * where parts match, and refuses files above 75,000 bytes. Every refusal is an ArgumentException,
 * and Guard converts read errors from malformed imported data into one.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace App.Services.Floorplan;

/// <summary>
/// Device models beyond the three primitives: the procedural starting shapes, the triangles and
/// material of a part, the mesh editor's operations, and the GLB of a model with mesh parts.
/// </summary>
/// <remarks>
/// A mesh part keeps its triangles in <see cref="DeviceModelMesh"/>: mesh <c>MeshIndex</c> of the
/// GLB in <c>SourceBase64</c>, placed by <c>WorldMatrix</c> (and morphed by <c>Weights</c>).
/// <c>BoundsMin</c>/<c>BoundsMax</c> is the box of the placed mesh; like a primitive's unit shape,
/// that box is stretched to the part's width, height and depth.
/// </remarks>
public static class DeviceModelImport
{
    /// <summary>
    /// Cap on a built model's GLB size; Build checks it only after the whole file is assembled, so
    /// the part list in extras counts toward it.
    /// </summary>
    private const int MaxBytes = 75_000;
    /// <summary>
    /// Used by PartMaterial when neither the part nor its imported mesh names a material.
    /// </summary>
    private const double DefaultRoughness = .65, DefaultMetallic = 0;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The parts of a procedural shape: a box, or a box with a safe's door and handle on its front (+Z).</summary>
    public static IReadOnlyList<DeviceModelPart> CreateProceduralShape(string shape, double width, double depth, double height, string color)
    {
        // The body is centred at half its height, so its base rests at Y = 0.
        var body = new DeviceModelPart("body", DeviceModelBuilder.Box, width, depth, height, 0, height / 2, 0, 0, 0, 0, color);
        List<DeviceModelPart> parts;
        // Shapes are compared as exact strings against FloorplanAsset's constants; any other shape
        // throws below.
        if (shape == FloorplanAsset.BoxShape)
            parts = [body];
        else if (shape == FloorplanAsset.SafeShape)
        {
            // As the thumbnail draws it: the door inset 12% at each side and 10% at top and bottom,
            // the handle 70-76% across and 42-58% up.
            double t = Math.Clamp(depth * .05, .001, .02);
            // Door and handle are t thick, 5% of the depth clamped to 1–20 mm: a 0.6 m deep safe
            // gives 0.03, clamped to 0.02. The door's centre at depth/2 + t/2 puts its back on the
            // body's front face, and the handle's centre at depth/2 + 1.5t puts it on the door's
            // front. Shade darkens the door to 85% and the handle to 60% of the colour.
            parts =
            [
                body,
                new DeviceModelPart("door", DeviceModelBuilder.Box, width * .76, t, height * .8,
                    0, height / 2, depth / 2 + t / 2, 0, 0, 0, Shade(color, .85)),
                new DeviceModelPart("handle", DeviceModelBuilder.Box, width * .06, t, height * .16,
                    width * .23, height / 2, depth / 2 + t * 1.5, 0, 0, 0, Shade(color, .6)),
            ];
        }
        else
            throw new ArgumentException($"'{shape}' is not a procedural shape.", nameof(shape));
        // The finished list still goes through the builder's part checks before it is handed out
        // read-only.
        DeviceModelBuilder.ValidateParts(parts);
        return parts.AsReadOnly();
    }

    /// <summary>The GLB of a procedural shape.</summary>
    public static byte[] ProceduralShapeGlb(string shape, double width, double depth, double height, string color)
        => DeviceModelBuilder.Build(CreateProceduralShape(shape, width, depth, height, color)).Bytes;

    /// <summary>The part's own material, else its imported mesh's, else the builder's default.</summary>
    public static DeviceModelMaterial PartMaterial(DeviceModelPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        // A part's own material wins even when the part also has an imported mesh.
        if (part.Material is { } own) return own;
        // Source.Open and Material run inside Guard, so malformed source data throws
        // ArgumentException here instead of falling back; only a mesh whose primitives name no
        // material falls through to the default.
        if (part.Mesh is { } mesh && Guard(() => Source.Open(mesh).Material(mesh.MeshIndex)) is { } imported)
            return imported;
        return new DeviceModelMaterial(DefaultRoughness, DefaultMetallic);
    }

    /// <summary>
    /// The part's triangles in its own frame at its size (metres, before rotation and position),
    /// corners shared by position.
    /// </summary>
    public static DeviceMeshGeometry InspectGeometry(DeviceModelPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        var (positions, indices) = UnitTriangles(part);
        var size = new Vector3((float)part.Width, (float)part.Height, (float)part.Depth);
        var vertices = new List<DeviceMeshVertex>();
        // Positions are scaled to the part's size before lookup, and exact float equality decides
        // sharing: two triangles listing the unit corner (0.5, 0.5, 0.5) on a part of size 2 × 1 ×
        // 1 both map to (1, 0.5, 0.5) and get one id. Shared ids let a face move drag its
        // neighbours along and let subdivision find the faces across an edge.
        var ids = new Dictionary<Vector3, int>();
        int Id(Vector3 p)
        {
            p *= size;
            if (ids.TryGetValue(p, out var known)) return known;
            // Ids are handed out in first-seen order, so a vertex's id equals its index in
            // vertices.
            vertices.Add(new DeviceMeshVertex(vertices.Count, p));
            ids.Add(p, vertices.Count - 1);
            return vertices.Count - 1;
        }
        var faces = new List<DeviceMeshFace>(indices.Count / 3);
        for (var i = 0; i < indices.Count; i += 3)
        {
            int a = Id(positions[indices[i]]), b = Id(positions[indices[i + 1]]), c = Id(positions[indices[i + 2]]);
            // Every face takes the part's colour, and its normal comes from Normal, which is zero
            // for a collapsed triangle.
            faces.Add(new DeviceMeshFace(faces.Count, a, b, c, Normal(vertices[a].Position, vertices[b].Position, vertices[c].Position), part.Color));
        }
        // Checked after merging, so the limits count shared corners, not the source's per-triangle
        // ones.
        CheckLimits(vertices.Count, faces.Count);
        return new DeviceMeshGeometry(vertices, faces);
    }

    /// <summary>
    /// One mesh edit: "vertex" moves vertex <paramref name="id"/> to <paramref name="value"/>,
    /// "face" moves face <paramref name="id"/> by <paramref name="value"/>, "extrude" pushes it
    /// out along its normal by <paramref name="distance"/>, "subdivide" splits it in four and
    /// "delete" removes it. The result is a mesh part, re-fitted to the edited geometry.
    /// </summary>
    public static DeviceModelPart EditGeometry(DeviceModelPart part, string operation, int id, Vector3 value, double distance = 0)
    {
        // Edits start from the merged view, so ids mean what InspectGeometry gave the editor as
        // long as the part has not changed in between.
        var geometry = InspectGeometry(part);
        var points = geometry.Vertices.Select(v => v.Position).ToList();
        var faces = geometry.Faces.Select(f => (f.A, f.B, f.C)).ToList();
        // New corners are appended, so existing ids stay valid while an operation runs.
        int Add(Vector3 p) { points.Add(p); return points.Count - 1; }
        (int A, int B, int C) Face()
            => id >= 0 && id < faces.Count ? faces[id] : throw new ArgumentException("The selected face does not exist.");

        switch (operation)
        {
            case "vertex":
                if (id < 0 || id >= points.Count) throw new ArgumentException("The selected vertex does not exist.");
                // Only this corner moves; every face that uses it follows, since faces refer to it
                // by id.
                points[id] = value;
                break;
            case "face":
            {
                var (a, b, c) = Face();
                // Distinct keeps a face that repeats a corner from moving that corner twice.
                foreach (var v in new[] { a, b, c }.Distinct()) points[v] += value;
                break;
            }
            case "extrude":
            {
                var (a, b, c) = Face();
                var normal = geometry.Faces[id].Normal;
                // A collapsed face has no direction to extrude along, so it is refused.
                if (normal == Vector3.Zero) throw new ArgumentException("The selected face has no area to extrude.");
                var offset = normal * (float)distance;
                // Extrusion adds three corners at the offset positions and moves the face onto
                // them: a face with normal (0, 1, 0) and distance 0.2 rises 0.2 in Y. The old
                // corners stay, and the walls join them to the new ones; a negative distance
                // pushes the face inward.
                int a2 = Add(points[a] + offset), b2 = Add(points[b] + offset), c2 = Add(points[c] + offset);
                faces[id] = (a2, b2, c2);
                // One wall per edge; its winding faces away from the solid for either sign.
                foreach (var (u, v, u2, v2) in new[] { (a, b, a2, b2), (b, c, b2, c2), (c, a, c2, a2) })
                {
                    faces.Add((u, v, v2));
                    faces.Add((u, v2, u2));
                }
                break;
            }
            case "subdivide":
            {
                var (a, b, c) = Face();
                // Each edge gets a new midpoint corner; the face becomes the middle triangle and
                // the three corner triangles are appended after it.
                int ab = Add((points[a] + points[b]) / 2), bc = Add((points[b] + points[c]) / 2), ca = Add((points[c] + points[a]) / 2);
                faces[id] = (ab, bc, ca);
                faces.Add((a, ab, ca));
                faces.Add((ab, b, bc));
                faces.Add((ca, bc, c));
                // Faces across the three edges are split at the same midpoints, so the mesh stays closed.
                var fresh = new HashSet<int> { id, faces.Count - 3, faces.Count - 2, faces.Count - 1 };
                // For each split edge, every other face is checked in all three rotations, and one
                // holding the edge in either direction is cut at the midpoint into two triangles
                // with its own winding. Faces this loop appends are checked too, but they contain
                // the midpoint and so no longer hold the whole edge.
                foreach (var (u, v, m) in new[] { (a, b, ab), (b, c, bc), (c, a, ca) })
                    for (var j = 0; j < faces.Count; j++)
                    {
                        if (fresh.Contains(j)) continue;
                        var (p, q, r) = faces[j];
                        for (var k = 0; k < 3; k++, (p, q, r) = (q, r, p))
                        {
                            if ((p, q) != (u, v) && (p, q) != (v, u)) continue;
                            faces[j] = (p, m, r);
                            faces.Add((m, q, r));
                            break;
                        }
                    }
                break;
            }
            case "delete":
                // Face() is called only for its check that the id exists.
                Face();
                // Removing the last face is refused; any other deletion leaves a hole where the
                // face was.
                if (faces.Count == 1) throw new ArgumentException("A mesh needs at least one face.");
                faces.RemoveAt(id);
                break;
            default:
                throw new ArgumentException($"'{operation}' is not a mesh operation.", nameof(operation));
        }
        return Refit(part, points, faces);
    }

    /// <summary>
    /// The GLB of a model that has mesh parts, laid out like <see cref="DeviceModelBuilder.Build"/>:
    /// one node per part, standing on the floor and centred, with the parts in <c>extras</c>.
    /// </summary>
    public static DeviceModelBuild Build(IReadOnlyList<DeviceModelPart> parts)
    {
        // Parts are validated before any geometry is made.
        DeviceModelBuilder.ValidateParts(parts);
        // Primitives share one geometry per shape; every mesh part has its own.
        var keys = new string[parts.Count];
        var geometries = new Dictionary<string, DeviceModelBuilder.Geometry>();
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // Two box parts both get the key DeviceModelBuilder.Box and share one geometry, while
            // parts [box, mesh, box] give the mesh part the key "mesh:1".
            keys[i] = part.Shape == DeviceModelBuilder.MeshShape ? "mesh:" + i.ToString(CultureInfo.InvariantCulture) : part.Shape;
            if (!geometries.ContainsKey(keys[i]))
                geometries.Add(keys[i], part.Shape == DeviceModelBuilder.MeshShape ? Flat(UnitTriangles(part)) : DeviceModelBuilder.MakeGeometry(part.Shape));
        }

        // Each part's rotation is computed once and reused by both bounds passes and by its node.
        var rotations = parts.Select(DeviceModelBuilder.Rotation).ToArray();
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
        // The first pass, in double precision, finds the placed model's extent only to derive the
        // shifts.
        for (var i = 0; i < parts.Count; i++)
            foreach (var value in geometries[keys[i]].Positions)
            {
                var p = DeviceModelBuilder.Transform(value, parts[i], rotations[i]);
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
        // Stand the model on the floor, centred horizontally; sizes are measured at single precision.
        double shiftX = -(minX + maxX) / 2, shiftY = -minY, shiftZ = -(minZ + maxZ) / 2;
        // The second pass applies the shifts at float precision, as the GLB stores floats. For
        // example, placed points spanning X −0.3..0.5 and Y 0.2..1.2 give shiftX −0.1 and shiftY
        // −0.2, so the model spans X −0.4..0.4 and starts at Y 0.
        Vector3 lo = new(float.PositiveInfinity), hi = new(float.NegativeInfinity);
        for (var i = 0; i < parts.Count; i++)
            foreach (var value in geometries[keys[i]].Positions)
            {
                var p = DeviceModelBuilder.Transform(value, parts[i], rotations[i]);
                var f = new Vector3((float)(p.X + shiftX), (float)(p.Y + shiftY), (float)(p.Z + shiftZ));
                lo = Vector3.Min(lo, f);
                hi = Vector3.Max(hi, f);
            }
        // Width, depth and height come from the shifted float bounds through
        // DeviceModelBuilder.Side.
        double width = DeviceModelBuilder.Side(lo.X, hi.X), depth = DeviceModelBuilder.Side(lo.Z, hi.Z), height = DeviceModelBuilder.Side(lo.Y, hi.Y);

        var writer = new GlbWriter();
        // Every distinct geometry is written once into the shared buffer before any node refers to
        // it.
        var written = geometries.ToDictionary(g => g.Key, g => writer.Add(g.Value));
        var materials = new List<object>();
        var materialIndices = new Dictionary<(string Color, double Roughness, double Metallic), int>();
        var meshes = new List<object>();
        var meshIndices = new Dictionary<(string Key, int Material), int>();
        var nodes = new List<object>();
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var pbr = PartMaterial(part);
            // Colours are compared upper-cased, so "#aabbcc" and "#AABBCC" with equal roughness
            // and metallic share one material, which the first such part's spelling names.
            var key = (part.Color.ToUpperInvariant(), pbr.Roughness, pbr.Metallic);
            if (!materialIndices.TryGetValue(key, out var material))
            {
                material = materials.Count;
                materialIndices.Add(key, material);
                materials.Add(new { name = part.Color, pbrMetallicRoughness = new { baseColorFactor = DeviceModelBuilder.Color(part.Color),
                    metallicFactor = pbr.Metallic, roughnessFactor = pbr.Roughness } });
            }
            // A glTF mesh here is one geometry with one material, so parts that share both share a
            // mesh and differ only in their nodes.
            if (!meshIndices.TryGetValue((keys[i], material), out var mesh))
            {
                mesh = meshes.Count;
                meshIndices.Add((keys[i], material), mesh);
                meshes.Add(new { name = part.Shape, primitives = new[] { written[keys[i]].Primitive(material) } });
            }
            // Each node carries the part's position shifted like the bounds, its rotation, and its
            // size as scale, since the geometry itself is unit-sized.
            nodes.Add(new { name = part.Name, mesh, translation = new[] { part.X + shiftX, part.Y + shiftY, part.Z + shiftZ },
                rotation = rotations[i], scale = new[] { part.Width, part.Height, part.Depth } });
        }
        // The whole part list goes into extras under deviceModel with schema 1, so long part names
        // add bytes toward the cap.
        var glb = writer.Finish(nodes, meshes, materials, new { deviceModel = new { schema = 1, parts } });
        if (glb.Length > MaxBytes)
            throw new ArgumentException($"The device model exceeds {MaxBytes:N0} bytes. Shorten part names or remove some parts.", nameof(parts));
        return new DeviceModelBuild(glb, width, depth, height);
    }

    /// <summary>The part's triangles in unit space (its box spans ±0.5), as positions and corner indices.</summary>
    private static (List<Vector3> Positions, List<int> Indices) UnitTriangles(DeviceModelPart part)
    {
        if (part.Shape == DeviceModelBuilder.MeshShape)
        {
            // A mesh-shaped part without Mesh data is refused.
            var mesh = part.Mesh ?? throw new ArgumentException("The part has no imported mesh geometry.");
            return Guard(() => Source.Open(mesh).UnitTriangles(mesh));
        }
        // Only the three primitives and the mesh shape are accepted.
        if (part.Shape is not (DeviceModelBuilder.Box or DeviceModelBuilder.Cylinder or DeviceModelBuilder.Sphere))
            throw new ArgumentException($"'{part.Shape}' is not a device model shape.");
        var g = DeviceModelBuilder.MakeGeometry(part.Shape);
        // Builder positions are converted to floats and its indices to ints.
        return (g.Positions.Select(p => new Vector3((float)p.X, (float)p.Y, (float)p.Z)).ToList(), g.Indices.Select(i => (int)i).ToList());
    }

    /// <summary>The edited triangles as a mesh part fitted to their new bounds.</summary>
    private static DeviceModelPart Refit(DeviceModelPart part, List<Vector3> points, List<(int A, int B, int C)> faces)
    {
        // Only corners that some face uses count toward the limits and bounds, so corners orphaned
        // by a deletion are ignored.
        var used = faces.SelectMany(f => new[] { f.A, f.B, f.C }).Distinct().ToList();
        CheckLimits(used.Count, faces.Count);
        Vector3 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
        foreach (var i in used)
        {
            // A coordinate that is no longer finite, such as one from a huge move, is refused
            // before it reaches the bounds.
            if (!float.IsFinite(points[i].X) || !float.IsFinite(points[i].Y) || !float.IsFinite(points[i].Z))
                throw new ArgumentException("The edit moves a vertex out of range.");
            min = Vector3.Min(min, points[i]);
            max = Vector3.Max(max, points[i]);
        }
        var center = (min + max) / 2;
        // Each side is at least 1 mm, so a flat result still scales: a single face lying in Y = 0
        // gets height 0.001 instead of zero.
        var size = Vector3.Max(max - min, new Vector3(.001f));
        // Points become unit coordinates within ±0.5 of the new centre; where a side was floored
        // to 1 mm, the bounds below are nearer zero than ±0.5.
        var unit = points.Select(p => (p - center) / size).ToList();
        var indices = faces.SelectMany(f => new[] { f.A, f.B, f.C }).ToList();

        var writer = new GlbWriter();
        // Flat emits corners only for triangles, so orphaned points never reach the new GLB.
        var written = writer.Add(Flat((unit, indices)));
        // The new GLB holds one node using mesh 0 and no materials; the colour travels in
        // OriginalColor, kept from the old mesh when there was one.
        var glb = writer.Finish(new List<object> { new { mesh = 0 } }, new List<object> { new { primitives = new[] { written.Primitive(null) } } }, [], null);
        // Stored with mesh index 0 and an identity matrix, so Source reads these unit triangles
        // back without any further placement.
        var mesh = new DeviceModelMesh(Convert.ToBase64String(glb), 0, Matrix4x4.Identity,
            (min - center) / size, (max - center) / size, part.Mesh?.OriginalColor ?? part.Color);

        // The new box centre is in the part's frame; rotate it into the model's.
        var q = DeviceModelBuilder.Rotation(part);
        // Example: extruding the top face of a 1 m cube by 0.2 gives Y bounds −0.5..0.7, centre
        // 0.1 and height 1.2; unrotated, the part moves up 0.1, so its bottom stays where it was.
        // The rotation's four values are read in x, y, z, w order.
        var moved = Vector3.Transform(center, new Quaternion((float)q[0], (float)q[1], (float)q[2], (float)q[3]));
        return part with
        {
            Shape = DeviceModelBuilder.MeshShape,
            Width = size.X, Height = size.Y, Depth = size.Z,
            X = part.X + moved.X, Y = part.Y + moved.Y, Z = part.Z + moved.Z,
            Mesh = mesh,
        };
    }

    /// <summary>Flat-shaded geometry: three corners of its own per triangle, with the face normal.</summary>
    private static DeviceModelBuilder.Geometry Flat((List<Vector3> Positions, List<int> Indices) triangles)
    {
        var g = new DeviceModelBuilder.Geometry();
        for (var i = 0; i < triangles.Indices.Count; i += 3)
        {
            // Each triangle gets three corners of its own, so neighbouring faces never share a
            // normal and edges stay sharp; 1,000 triangles give 3,000 corners.
            Vector3 a = triangles.Positions[triangles.Indices[i]], b = triangles.Positions[triangles.Indices[i + 1]], c = triangles.Positions[triangles.Indices[i + 2]];
            var n = Normal(a, b, c);
            var normal = new DeviceModelBuilder.Point(n.X, n.Y, n.Z);
            var start = g.Positions.Count;
            foreach (var p in new[] { a, b, c }) g.Vertex(new DeviceModelBuilder.Point(p.X, p.Y, p.Z), normal);
            g.Triangle(start, start + 1, start + 2);
        }
        return g;
    }

    private static Vector3 Normal(Vector3 a, Vector3 b, Vector3 c)
    {
        // The cross product follows the right-hand rule, so corners listed counter-clockwise as
        // seen from outside give an outward normal.
        var n = Vector3.Cross(b - a, c - a);
        // Triangles that collapse get a zero normal rather than NaN.
        return n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.Zero;
    }

    private static void CheckLimits(int vertices, int faces)
    {
        if (vertices > DeviceMeshGeometry.MaxVertices || faces > DeviceMeshGeometry.MaxFaces)
            throw new ArgumentException($"The mesh has more geometry than the editor handles (at most {DeviceMeshGeometry.MaxFaces:N0} triangles and {DeviceMeshGeometry.MaxVertices:N0} corners).");
    }

    private static string Shade(string color, double factor)
    {
        // Only #RRGGBB strings are scaled; any other form comes back unchanged.
        if (color is not { Length: 7 } || color[0] != '#'
            || !int.TryParse(color.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return color;
        // Example: "#804020" at 0.5 gives channels 0x40, 0x20 and 0x10, that is "#402010".
        int Channel(int shift) => (int)Math.Round(((rgb >> shift) & 0xFF) * factor);
        return $"#{Channel(16):X2}{Channel(8):X2}{Channel(0):X2}";
    }

    /// <summary>Malformed imported data reads as an ArgumentException, like every other refusal here.</summary>
    private static T Guard<T>(Func<T> read)
    {
        // Only the listed exception types are converted; ArgumentExceptions that Source throws
        // itself pass through unchanged.
        try { return read(); }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or OverflowException
            or KeyNotFoundException or IndexOutOfRangeException or JsonException)
        {
            throw new ArgumentException("The imported mesh is malformed.", ex);
        }
    }

    /// <summary>The source GLB of a mesh part.</summary>
    private sealed class Source
    {
        private readonly JsonElement _root;
        private readonly byte[] _bytes;
        private readonly int _bin;

        private Source(JsonElement root, byte[] bytes, int bin) { _root = root; _bytes = bytes; _bin = bin; }

        public static Source Open(DeviceModelMesh mesh)
        {
            // Invalid Base64 throws FormatException here, which Guard turns into an
            // ArgumentException.
            var bytes = Convert.FromBase64String(mesh.SourceBase64);
            if (FloorplanGlb.Inspect(bytes) is { } problem)
                throw new ArgumentException($"The imported mesh cannot be read: {problem}.");
            // In the GLB layout, bytes 12–15 hold the JSON chunk's length, and the JSON starts at
            // byte 20, after the 12-byte header and the 8-byte chunk header; checked makes a
            // length above int.MaxValue throw.
            var jsonLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12, 4)));
            using var document = JsonDocument.Parse(bytes.AsMemory(20, jsonLength));
            // The root is cloned because the document is disposed on return; the binary data
            // begins after the JSON and the binary chunk's own 8-byte header.
            return new Source(document.RootElement.Clone(), bytes, 20 + jsonLength + 8);
        }

        public (List<Vector3> Positions, List<int> Indices) UnitTriangles(DeviceModelMesh mesh)
        {
            var positions = new List<Vector3>();
            var indices = new List<int>();
            // Placed positions are mapped into the unit box by the stored bounds, so a point at
            // BoundsMax lands at +0.5 on each axis.
            var center = (mesh.BoundsMin + mesh.BoundsMax) / 2;
            var size = Vector3.Max(mesh.BoundsMax - mesh.BoundsMin, new Vector3(1e-6f));
            // A mirroring placement reverses the winding, so two corners swap to keep faces outward.
            var mirrored = mesh.WorldMatrix.GetDeterminant() < 0;
            foreach (var primitive in _root.GetProperty("meshes")[mesh.MeshIndex].GetProperty("primitives").EnumerateArray())
            {
                // A primitive without a mode counts as triangles; any other explicit mode is
                // refused.
                if (primitive.TryGetProperty("mode", out var mode) && mode.GetInt32() != 4)
                    throw new ArgumentException("The imported mesh has primitives other than triangle lists.");
                var local = Vectors(primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32());
                // Morph targets add their POSITION deltas, scaled by the matching weight, before
                // placement; targets beyond Weights, zero weights and targets without POSITION are
                // skipped.
                if (primitive.TryGetProperty("targets", out var targets))
                    for (var t = 0; t < targets.GetArrayLength() && t < mesh.Weights.Length; t++)
                    {
                        if (mesh.Weights[t] == 0 || !targets[t].TryGetProperty("POSITION", out var target)) continue;
                        var delta = Vectors(target.GetInt32());
                        for (var i = 0; i < local.Length && i < delta.Length; i++) local[i] += delta[i] * mesh.Weights[t];
                    }
                var start = positions.Count;
                // Corners are offset by start, so several primitives share one position list.
                foreach (var p in local) positions.Add((Vector3.Transform(p, mesh.WorldMatrix) - center) / size);
                // Without an index accessor the positions are taken in order, three per triangle.
                var corners = primitive.TryGetProperty("indices", out var accessor)
                    ? Indices(accessor.GetInt32())
                    : Enumerable.Range(0, local.Length).Select(i => (uint)i).ToArray();
                if (corners.Length % 3 != 0 || corners.Any(i => i >= local.Length))
                    throw new ArgumentException("The imported mesh has a broken triangle list.");
                for (var i = 0; i < corners.Length; i += 3)
                {
                    indices.Add(start + (int)corners[i]);
                    // Example: corners (0, 1, 2) under a mirroring matrix are added as (0, 2, 1).
                    indices.Add(start + (int)corners[mirrored ? i + 2 : i + 1]);
                    indices.Add(start + (int)corners[mirrored ? i + 1 : i + 2]);
                }
            }
            if (indices.Count == 0) throw new ArgumentException("The imported mesh has no triangles.");
            return (positions, indices);
        }

        /// <summary>The material of the mesh's first primitive that names one; glTF's defaults for missing factors.</summary>
        public DeviceModelMaterial? Material(int meshIndex)
        {
            foreach (var primitive in _root.GetProperty("meshes")[meshIndex].GetProperty("primitives").EnumerateArray())
            {
                if (!primitive.TryGetProperty("material", out var index)) continue;
                var material = _root.GetProperty("materials")[index.GetInt32()];
                // Both start at 1, glTF's defaults, so a material that omits a factor reads as
                // fully rough or fully metallic.
                double roughness = 1, metallic = 1;
                if (material.TryGetProperty("pbrMetallicRoughness", out var pbr))
                {
                    if (pbr.TryGetProperty("roughnessFactor", out var r)) roughness = r.GetDouble();
                    if (pbr.TryGetProperty("metallicFactor", out var m)) metallic = m.GetDouble();
                }
                // Factors outside 0..1 are clamped rather than refused.
                return new DeviceModelMaterial(Math.Clamp(roughness, 0, 1), Math.Clamp(metallic, 0, 1));
            }
            return null;
        }

        private (int Offset, int Stride, int Count, int Type) Accessor(int index, int components)
        {
            var accessor = _root.GetProperty("accessors")[index];
            var type = accessor.GetProperty("componentType").GetInt32();
            var size = type switch { 5121 => 1, 5123 => 2, 5125 or 5126 => 4, _ => throw new ArgumentException("The imported mesh uses an unsupported component type.") };
            var count = accessor.GetProperty("count").GetInt32();
            var view = _root.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
            // Offsets are counted from the binary data that Open located at _bin; a missing
            // byteOffset counts as zero.
            var offset = _bin + Int(view, "byteOffset") + Int(accessor, "byteOffset");
            // Without byteStride the elements are packed, for example 12 bytes for three 4-byte
            // floats.
            var stride = view.TryGetProperty("byteStride", out var s) ? s.GetInt32() : size * components;
            // The last element must end inside the file: count 3, stride 12 and three 4-byte
            // components need offset + 24 + 12 ≤ length. Long arithmetic keeps a large count or
            // stride from wrapping, and more than 1,000,000 elements are refused.
            if (count < 0 || count > 1_000_000 || (long)offset + (long)stride * Math.Max(0, count - 1) + size * components > _bytes.Length)
                throw new ArgumentException("An accessor of the imported mesh reaches outside its buffer.");
            return (offset, stride, count, type);
        }

        private Vector3[] Vectors(int index)
        {
            var (offset, stride, count, type) = Accessor(index, 3);
            // Only float positions are read, three little-endian floats at each stride step.
            if (type != 5126) throw new ArgumentException("The imported mesh stores positions that are not floats.");
            var values = new Vector3[count];
            for (var i = 0; i < count; i++)
            {
                var at = _bytes.AsSpan(offset + i * stride);
                values[i] = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(at), BinaryPrimitives.ReadSingleLittleEndian(at[4..]), BinaryPrimitives.ReadSingleLittleEndian(at[8..]));
            }
            return values;
        }

        private uint[] Indices(int index)
        {
            var (offset, stride, count, type) = Accessor(index, 1);
            var values = new uint[count];
            for (var i = 0; i < count; i++)
            {
                var at = _bytes.AsSpan(offset + i * stride);
                // Each index is read at its component's size; a float accessor is refused here.
                values[i] = type switch
                {
                    5121 => at[0],
                    5123 => BinaryPrimitives.ReadUInt16LittleEndian(at),
                    5125 => BinaryPrimitives.ReadUInt32LittleEndian(at),
                    _ => throw new ArgumentException("The imported mesh stores indices that are not integers."),
                };
            }
            return values;
        }

        private static int Int(JsonElement element, string name) => element.TryGetProperty(name, out var v) ? v.GetInt32() : 0;
    }

    /// <summary>Writes geometries into one binary buffer and assembles the GLB around it.</summary>
    private sealed class GlbWriter
    {
        /// <summary>
        /// All geometries go into this one stream, which becomes buffer 0; views and accessors
        /// refer into it by offset.
        /// </summary>
        private readonly MemoryStream _binary = new();
        private readonly List<object> _views = [];
        private readonly List<object> _accessors = [];

        /// <summary>
        /// The accessor indices of one written geometry; Primitive adds an optional material and
        /// leaves the key out when there is none.
        /// </summary>
        public sealed record Written(int Position, int Normal, int Index)
        {
            public object Primitive(int? material) => material is { } m
                ? new { attributes = new Dictionary<string, int> { ["POSITION"] = Position, ["NORMAL"] = Normal }, indices = Index, material = m }
                : new { attributes = new Dictionary<string, int> { ["POSITION"] = Position, ["NORMAL"] = Normal }, indices = Index };
        }

        public Written Add(DeviceModelBuilder.Geometry geometry)
        {
            // Positions, normals and indices are written in that order; vertex data takes 12 bytes
            // per entry, so it keeps 4-byte alignment.
            var positions = Vectors(geometry.Positions, true);
            var normals = Vectors(geometry.Normals, false);
            // Flat shading gives three corners per triangle, so large meshes need 32-bit indices.
            var wide = geometry.Positions.Count > ushort.MaxValue;
            // Indices start where the normals ended, and start becomes the index view's
            // byteOffset.
            var start = (int)_binary.Position;
            Span<byte> buffer = stackalloc byte[4];
            var corners = wide ? FlatIndices(geometry) : geometry.Indices.Select(i => (int)i).ToList();
            foreach (var corner in corners)
            {
                if (wide) { BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)corner); _binary.Write(buffer); }
                else { BinaryPrimitives.WriteUInt16LittleEndian(buffer, (ushort)corner); _binary.Write(buffer[..2]); }
            }
            _views.Add(new { buffer = 0, byteOffset = start, byteLength = (int)_binary.Position - start, target = 34963 });
            // The accessor's component type follows wide, so it matches the 4- or 2-byte values
            // just written.
            _accessors.Add(new { bufferView = _views.Count - 1, componentType = wide ? 5125 : 5123, count = corners.Count, type = "SCALAR" });
            while (_binary.Position % 4 != 0) _binary.WriteByte(0);
            // The padding before this return keeps the next data 4-byte aligned after an odd
            // number of 16-bit indices: 3 indices end 6 bytes in and get 2 zero bytes.
            return new Written(positions, normals, _accessors.Count - 1);
        }

        // The builder's Geometry holds ushort indices; a flat mesh's corners are simply 0..n-1.
        private static List<int> FlatIndices(DeviceModelBuilder.Geometry geometry) => Enumerable.Range(0, geometry.Positions.Count).ToList();

        private int Vectors(List<DeviceModelBuilder.Point> values, bool positions)
        {
            var start = (int)_binary.Position;
            Span<byte> buffer = stackalloc byte[4];
            // Bounds are gathered while the values are written, for the min and max of the
            // accessor below.
            Vector3 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
            foreach (var value in values)
            {
                var v = new Vector3((float)value.X, (float)value.Y, (float)value.Z);
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
                foreach (var c in new[] { v.X, v.Y, v.Z }) { BinaryPrimitives.WriteSingleLittleEndian(buffer, c); _binary.Write(buffer); }
            }
            _views.Add(new { buffer = 0, byteOffset = start, byteLength = (int)_binary.Position - start, target = 34962 });
            // glTF requires min and max on POSITION accessors.
            _accessors.Add(positions
                ? new { bufferView = _views.Count - 1, componentType = 5126, count = values.Count, type = "VEC3", min = new[] { min.X, min.Y, min.Z }, max = new[] { max.X, max.Y, max.Z } }
                : new { bufferView = _views.Count - 1, componentType = 5126, count = values.Count, type = "VEC3" });
            return _accessors.Count - 1;
        }

        public byte[] Finish(List<object> nodes, List<object> meshes, List<object> materials, object? extras)
        {
            // Scene 0 lists every node as a root, in order.
            var root = new Dictionary<string, object>
            {
                ["asset"] = new { version = "2.0", generator = "What device model editor" },
                ["scene"] = 0,
                ["scenes"] = new[] { new { nodes = Enumerable.Range(0, nodes.Count).ToArray() } },
                ["nodes"] = nodes,
                ["meshes"] = meshes,
            };
            // glTF refuses empty arrays, so an uncoloured mesh has no materials key at all.
            if (materials.Count > 0) root["materials"] = materials;
            root["accessors"] = _accessors;
            root["bufferViews"] = _views;
            // The buffer's length is the stream's, which stays a multiple of 4 because each Add
            // ends padded.
            root["buffers"] = new[] { new { byteLength = (int)_binary.Length } };
            if (extras is not null) root["extras"] = extras;
            var json = JsonSerializer.SerializeToUtf8Bytes(root, JsonOptions);
            // The JSON is rounded up to a 4-byte boundary, so 45 bytes become 48, with the gap
            // filled with spaces below.
            var paddedJson = (json.Length + 3) & ~3;
            // Layout: 12-byte header, 8-byte JSON chunk header, padded JSON, 8-byte binary chunk
            // header, then the binary data.
            var glb = new byte[12 + 8 + paddedJson + 8 + _binary.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(0), 0x46546C67);
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(4), 2);
            // The header's length field is the size of the whole file, both chunks included.
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(8), (uint)glb.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(12), (uint)paddedJson);
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(16), 0x4E4F534A);
            json.CopyTo(glb, 20);
            glb.AsSpan(20 + json.Length, paddedJson - json.Length).Fill((byte)' ');
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(20 + paddedJson), (uint)_binary.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(24 + paddedJson), 0x004E4942);
            // GetBuffer's array may be longer than the stream, so only the first Length bytes are
            // copied.
            _binary.GetBuffer().AsSpan(0, (int)_binary.Length).CopyTo(glb.AsSpan(28 + paddedJson));
            return glb;
        }
    }
}
