/*
 * Packs a list of device parts into a binary glTF (GLB) byte array, along with the model's rounded
 * width, depth and height. Build validates the parts first and sends any list containing an
 * imported mesh to DeviceModelImport. For all other lists, BuildPrimitives makes one unit geometry
 * per distinct shape and transforms every vertex to measure the whole model. It then shifts the
 * model so it rests on Y = 0 and is centred in X and Z. Each shape's data is written once,
 * materials and meshes are shared by key, and each part becomes a node that scales, rotates and
 * places the shared geometry.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;

namespace App.Services.Floorplan;

/// <summary>Builds a valid, bounded GLB: a closed mesh per part in one file, under 75 kB.</summary>
public static class DeviceModelBuilder
{
    public const int MaxParts = 128;
    /// <summary>
    /// These identifiers are also keys of the geometry and mesh dictionaries and the names of the
    /// glTF meshes.
    /// </summary>
    public const string Box = "box", Cylinder = "cylinder", Sphere = "sphere", MeshShape = "mesh";
    /// <summary>
    /// These are the GLB header magic and chunk type codes, which WriteU32 writes little-endian.
    /// </summary>
    private const uint Magic = 0x46546C67, JsonChunk = 0x4E4F534A, BinChunk = 0x004E4942;
    /// <summary>
    /// Camel case changes the property names of the DeviceModelPart objects serialized under
    /// extras; the anonymous glTF objects already use lower-case names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Positions and Normals are parallel lists indexed by vertex, and Indices holds triangle
    /// corners three at a time.
    /// </summary>
    internal sealed class Geometry
    {
        public List<Point> Positions { get; } = [];
        public List<Point> Normals { get; } = [];
        public List<ushort> Indices { get; } = [];
        public void Vertex(Point position, Point normal) { Positions.Add(position); Normals.Add(normal); }
        /// <summary>
        /// The cast to ushort limits a geometry to 65,536 vertices; the largest shape here, the
        /// sphere, has 266.
        /// </summary>
        public void Triangle(int a, int b, int c) { Indices.Add((ushort)a); Indices.Add((ushort)b); Indices.Add((ushort)c); }
    }

    internal readonly record struct Point(double X, double Y, double Z)
    {
        public static Point operator +(Point a, Point b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point operator *(Point p, double v) => new(p.X * v, p.Y * v, p.Z * v);
        /// <summary>
        /// Right-handed cross product: for example, Cross((1,0,0), (0,1,0)) gives (0,0,1).
        /// </summary>
        public static Point Cross(Point a, Point b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    private sealed class Bounds
    {
        /// <summary>
        /// Min starts at +infinity and Max at -infinity, so the first Include replaces both with
        /// that point.
        /// </summary>
        public Point Min { get; private set; } = new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        public Point Max { get; private set; } = new(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        public void Include(Point p)
        {
            Min = new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
    }
    public static DeviceModelBuild Build(IReadOnlyList<DeviceModelPart> parts)
    {
        ValidateParts(parts);
        return parts.Any(p => p.Shape == MeshShape)
            ? DeviceModelImport.Build(parts)
            : BuildPrimitives(parts);
    }

    internal static DeviceModelBuild BuildPrimitives(IReadOnlyList<DeviceModelPart> parts)
    {
        // Each distinct shape is generated once and reused by every part of that shape.
        Dictionary<string, Geometry> geometries = parts.Select(p => p.Shape).Distinct().ToDictionary(s => s, MakeGeometry);
        // One quaternion per part, in parts order, used both for measuring vertices and as the
        // node rotation.
        double[][] rotations = parts.Select(Rotation).ToArray();
        var raw = new Bounds();
        for (var i = 0; i < parts.Count; i++)
            foreach (Point value in geometries[parts[i].Shape].Positions) raw.Include(Transform(value, parts[i], rotations[i]));
        // Shift the root so the entire model stands on the floor and is centred horizontally.
        var shift = new Point(-(raw.Min.X + raw.Max.X) / 2, -raw.Min.Y, -(raw.Min.Z + raw.Max.Z) / 2);
        // The second pass applies the shift and rounds each coordinate through float, so the
        // bounds reflect the single-precision values the buffer stores.
        var bounds = new Bounds();
        for (var i = 0; i < parts.Count; i++)
            foreach (Point value in geometries[parts[i].Shape].Positions)
            { Point p = Transform(value, parts[i], rotations[i]) + shift; bounds.Include(new((float)p.X, (float)p.Y, (float)p.Z)); }
        // Side rejects any axis under 5 mm or over 50 m.
        double width = Side(bounds.Min.X, bounds.Max.X), depth = Side(bounds.Min.Z, bounds.Max.Z), height = Side(bounds.Min.Y, bounds.Max.Y);

        using var binary = new MemoryStream();
        using var writer = new BinaryWriter(binary);
        var views = new List<object>();
        var accessors = new List<object>();
        var shapes = new Dictionary<string, (int Position, int Normal, int Index)>();

        // Writes three 32-bit floats per vector, registers a buffer view over exactly those bytes
        // and an accessor over that view, and returns the accessor index; 34962 is the glTF
        // vertex-attribute target and 5126 the float component type.
        int WriteVectors(List<Point> values, bool positions)
        {
            int start = (int)binary.Position;
            foreach (Point value in values) { writer.Write((float)value.X); writer.Write((float)value.Y); writer.Write((float)value.Z); }
            int view = views.Count;
            views.Add(new { buffer = 0, byteOffset = start, byteLength = (int)binary.Position - start, target = 34962 });
            int accessor = accessors.Count;
            // glTF requires min and max on POSITION accessors; every unit shape lies within -0.5
            // to 0.5 on each axis.
            if (positions) accessors.Add(new { bufferView = view, componentType = 5126, count = values.Count, type = "VEC3", min = new[] { -.5, -.5, -.5 }, max = new[] { .5, .5, .5 } });
            else accessors.Add(new { bufferView = view, componentType = 5126, count = values.Count, type = "VEC3" });
            return accessor;
        }
        // Per shape the layout is positions, normals, then indices; vectors take 12 bytes each, so
        // only the 2-byte indices can end off a 4-byte boundary.
        foreach ((string shape, Geometry geometry) in geometries)
        {
            int positions = WriteVectors(geometry.Positions, true), normals = WriteVectors(geometry.Normals, false);
            int start = (int)binary.Position;
            foreach (ushort index in geometry.Indices) writer.Write(index);
            int view = views.Count;
            // 34963 is the glTF index target, and 5123 below is the unsigned-short type matching
            // the ushort writes.
            views.Add(new { buffer = 0, byteOffset = start, byteLength = (int)binary.Position - start, target = 34963 });
            int indices = accessors.Count;
            accessors.Add(new { bufferView = view, componentType = 5123, count = geometry.Indices.Count, type = "SCALAR" });
            while (binary.Position % 4 != 0) writer.Write((byte)0);
            shapes.Add(shape, (positions, normals, indices));
        }

        var materials = new List<object>();
        // The colour is upper-cased in the key, so #abcdef and #ABCDEF share one material, which
        // is named after the first part's colour text.
        var materialIndices = new Dictionary<(string Name, double Roughness, double Metallic), int>();
        var meshes = new List<object>();
        // Meshes are shared per shape and material, since each primitive binds exactly one
        // material.
        var meshIndices = new Dictionary<(string Shape, int Material), int>();
        var nodes = new List<object>();
        for (var i = 0; i < parts.Count; i++)
        {
            DeviceModelPart part = parts[i];
            (string Name, double Roughness, double Metallic) key = (part.Color.ToUpperInvariant(),
                part.Material?.Roughness ?? .65, part.Material?.Metallic ?? 0);
            // A part without a material gets roughness 0.65 and metallic 0.
            if (!materialIndices.TryGetValue(key, out int material))
            {
                material = materials.Count;
                materialIndices.Add(key, material);
                // baseColorFactor takes linear values, so Color converts the sRGB hex first.
                materials.Add(new { name = part.Color, pbrMetallicRoughness = new { baseColorFactor = Color(part.Color),
                    metallicFactor = key.Metallic, roughnessFactor = key.Roughness } });
            }
            if (!meshIndices.TryGetValue((part.Shape, material), out int mesh))
            {
                mesh = meshes.Count;
                meshIndices.Add((part.Shape, material), mesh);
                (int position, int normal, int index) = shapes[part.Shape];
                // The single primitive points at the shape's shared accessors, so equal shapes
                // reuse the same buffer bytes.
                meshes.Add(new { name = part.Shape, primitives = new[] { new { attributes = new Dictionary<string, int> { ["POSITION"] = position, ["NORMAL"] = normal }, indices = index, material } } });
            }
            // Scale, quaternion and shifted translation repeat what Transform applied while
            // measuring. Every node becomes a root of scene 0.
            nodes.Add(new { name = part.Name, mesh, translation = new[] { part.X + shift.X, part.Y + shift.Y, part.Z + shift.Z }, rotation = rotations[i], scale = new[] { part.Width, part.Height, part.Depth } });
        }
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new {
            asset = new { version = "2.0", generator = "What device model editor" }, scene = 0, scenes = new[] { new { nodes = Enumerable.Range(0, nodes.Count).ToArray() } },
            nodes, meshes, materials, accessors, bufferViews = views, buffers = new[] { new { byteLength = (int)binary.Length } }, extras = new { deviceModel = new { schema = 1, parts } }
        }, JsonOptions);
        // Adding 3 and clearing the low two bits rounds up to a multiple of 4: for example, 1,001
        // becomes 1,004.
        int paddedJson = (json.Length + 3) & ~3;
        // The total is the 12-byte header, two 8-byte chunk headers and both bodies; the size
        // limit is checked before anything is written.
        var glb = new byte[12 + 8 + paddedJson + 8 + binary.Length];
        if (glb.Length > 75_000) throw new ArgumentException($"The device model exceeds {75_000:N0} bytes. Shorten part names or remove some parts.", nameof(parts));
        WriteU32(glb, 0, Magic);
        WriteU32(glb, 4, 2);
        WriteU32(glb, 8, (uint)glb.Length);
        WriteU32(glb, 12, (uint)paddedJson);
        WriteU32(glb, 16, JsonChunk);
        json.CopyTo(glb, 20);
        // GLB pads the JSON chunk with spaces, so the chunk remains valid JSON text.
        glb.AsSpan(20 + json.Length, paddedJson - json.Length).Fill((byte)' ');
        // The binary chunk header sits right after the padded JSON; its body needs no padding
        // because the shape loop already aligned the stream.
        WriteU32(glb, 20 + paddedJson, (uint)binary.Length);
        WriteU32(glb, 24 + paddedJson, BinChunk);
        // GetBuffer can be longer than the written data, so only binary.Length bytes are copied.
        binary.GetBuffer().AsSpan(0, (int)binary.Length).CopyTo(glb.AsSpan(28 + paddedJson));
        return new DeviceModelBuild(glb, width, depth, height);
    }

    /// <summary>Checks that a model's parts can be rendered without lossy recomputation.</summary>
    internal static void ValidateParts(IReadOnlyList<DeviceModelPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        if (parts.Count is < 1 or > MaxParts)
            throw new ArgumentException($"A device model needs between 1 and {MaxParts} parts.", nameof(parts));
        for (var i = 0; i < parts.Count; i++)
        {
            DeviceModelPart part = parts[i];
            // Messages count parts from 1, so index 0 is reported as Part 1.
            string label = $"Part {i + 1}";
            if (part is null) throw new ArgumentException(label + " is missing.", nameof(parts));
            if (string.IsNullOrWhiteSpace(part.Name) || part.Name.Length > 80 || part.Name.Any(char.IsControl))
                throw new ArgumentException(label + " needs a name of 1 to 80 characters without control characters.", nameof(parts));
            if (part.Shape is not (Box or Cylinder or Sphere or MeshShape))
                throw new ArgumentException(label + " must be a box, cylinder, sphere or imported mesh.", nameof(parts));
            // A mesh part must carry Mesh data, and a primitive part must not.
            if ((part.Shape == MeshShape) != (part.Mesh is not null))
                throw new ArgumentException(label + " has no valid imported mesh geometry.", nameof(parts));
            // Sizes must be 0.001 to 50, positions within ±50 and rotations within ±360 degrees;
            // Check also rejects NaN and infinities.
            Check(part.Width, .001, 50, "width");
            Check(part.Depth, .001, 50, "depth");
            Check(part.Height, .001, 50, "height");
            Check(part.X, -50, 50, "X position");
            Check(part.Y, -50, 50, "Y position");
            Check(part.Z, -50, 50, "Z position");
            Check(part.RotationX, -360, 360, "X rotation");
            Check(part.RotationY, -360, 360, "Y rotation");
            Check(part.RotationZ, -360, 360, "Z rotation");
            // Requires exactly '#' followed by six hex digits, in either case.
            if (part.Color is null || part.Color.Length != 7 || part.Color[0] != '#' || part.Color.Skip(1).Any(c => !Uri.IsHexDigit(c)))
                throw new ArgumentException(label + " color must be a six-digit hex color, such as #64748B.", nameof(parts));
            // As a local function it can be called above its declaration; it captures label and
            // prints the bounds in invariant culture.
            void Check(double value, double min, double max, string field)
            {
                if (!double.IsFinite(value) || value < min || value > max)
                    throw new ArgumentException($"{label} {field} must be between {min.ToString(CultureInfo.InvariantCulture)} and {max.ToString(CultureInfo.InvariantCulture)}.", nameof(parts));
            }
            if (part.Material is { } material)
            {
                Check(material.Roughness, 0, 1, "roughness");
                Check(material.Metallic, 0, 1, "metallic");
            }
        }
    }

    /// <summary>Reads optional PBR properties without reinterpreting missing JSON as defaults.</summary>
    internal static DeviceModelMaterial? ReadMaterial(JsonElement part)
    {
        // A missing or JSON-null material returns null, so callers can tell an absent material
        // from explicit values.
        if (!part.TryGetProperty("material", out JsonElement material) || material.ValueKind == JsonValueKind.Null)
            return null;
        // Once a material object exists, both properties are required: GetProperty throws if one
        // is missing, and GetDouble throws if it is not a number.
        return new DeviceModelMaterial(material.GetProperty("roughness").GetDouble(), material.GetProperty("metallic").GetDouble());
    }

    internal static double Side(double min, double max)
    {
        // Round both bounds to 0.1 mm, then round the extent to whole centimetres.
        static double Round4(double value) => Math.Floor(value * 10_000 + 0.5) / 10_000;
        // The slack on both limits lets extents of exactly 5 mm or 50 m pass despite
        // floating-point error.
        if (max - min < .004_999_99 || max - min > 50.000_001)
            throw new ArgumentException("The complete device model must measure at least 5 mm and at most 50 m along each axis.");
        // For example, min -0.25 and max 0.3149 give 0.5649 after the 0.1 mm rounding and 0.56
        // after the centimetre rounding; anything below 0.01 is raised to 0.01.
        return Math.Max(.01, Math.Round(Round4(Round4(max) - Round4(min)), 2, MidpointRounding.AwayFromZero));
    }
    internal static double[] Color(string hex)
    {
        double Channel(int offset)
        {
            double c = int.Parse(hex.AsSpan(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255d;
            // This is the standard sRGB-to-linear curve: for example, 128/255 ≈ 0.502 becomes
            // about 0.216, and the returned array ends with alpha 1.
            return c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
        }
        return [Channel(1), Channel(3), Channel(5), 1];
    }

    internal static double[] Rotation(DeviceModelPart p)
    {
        // Degree order: X, then Y, then Z.
        double x = p.RotationX * Math.PI / 360, y = p.RotationY * Math.PI / 360, z = p.RotationZ * Math.PI / 360;
        // Dividing degrees by 360 rather than 180 gives the half-angles in radians that
        // quaternions need.
        double cx = Math.Cos(x), cy = Math.Cos(y), cz = Math.Cos(z);
        double sx = Math.Sin(x), sy = Math.Sin(y), sz = Math.Sin(z);
        // The terms equal the Hamilton product of the X, Y and Z single-axis quaternions in that
        // order, stored as (x, y, z, w). For example, RotationY = 90 alone gives (0, 0.7071, 0,
        // 0.7071).
        return [sx * cy * cz + cx * sy * sz, cx * sy * cz - sx * cy * sz, cx * cy * sz + sx * sy * cz, cx * cy * cz - sx * sy * sz];
    }

    internal static Point Transform(Point value, DeviceModelPart part, double[] q)
    {
        // Casting through float first makes the measured bounds use the same coordinates the
        // buffer stores.
        Point scaled = new((float)value.X * part.Width, (float)value.Y * part.Height, (float)value.Z * part.Depth);
        var normal = new Point(q[0], q[1], q[2]);
        Point first = Point.Cross(normal, scaled);
        // Rotates by the unit quaternion as v + 2w(q × v) + 2q × (q × v), without building a
        // matrix, then adds the part position.
        return scaled + first * (2 * q[3]) + Point.Cross(normal, first) * 2
            + new Point(part.X, part.Y, part.Z);
    }

    /// <summary>
    /// Every shape is centred on the origin, spans -0.5 to 0.5 per axis and has outward,
    /// counter-clockwise triangles; any shape other than box or cylinder yields the sphere.
    /// </summary>
    internal static Geometry MakeGeometry(string shape)
    {
        var geometry = new Geometry();
        if (shape == Box)
        {
            // Each face gets its own four vertices so its normal stays flat, giving 24 vertices
            // and 36 indices.
            Point[] normals = [new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1)];
            foreach (Point n in normals)
            {
                // a must be perpendicular to n, so Y is used unless the face itself points along
                // Y.
                Point a = n.Y == 0 ? new(0, 1, 0) : new(1, 0, 0);
                // With a perpendicular to n, a × b equals n, so the corner order below is
                // counter-clockwise seen from outside.
                Point b = Point.Cross(n, a);
                int start = geometry.Positions.Count;
                foreach ((int u, int v) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    geometry.Vertex((n + a * u + b * v) * .5, n);
                geometry.Triangle(start, start + 1, start + 2);
                geometry.Triangle(start, start + 2, start + 3);
            }
            return geometry;
        }
        if (shape == Cylinder)
        {
            const int sides = 24;
            for (var i = 0; i < sides; i++)
            {
                double angle = Math.PI * 2 * i / sides;
                Point n = new(Math.Cos(angle), 0, Math.Sin(angle));
                // Wall vertices come in bottom/top pairs at 2i and 2i + 1 with radial normals, so
                // the wall shades smoothly.
                geometry.Vertex(new(n.X / 2, -.5, n.Z / 2), n);
                geometry.Vertex(new(n.X / 2, .5, n.Z / 2), n);
            }
            for (var i = 0; i < sides; i++)
            {
                // b wraps to 0 after the last segment, which closes the wall.
                int a = i * 2, b = ((i + 1) % sides) * 2;
                geometry.Triangle(a, a + 1, b + 1);
                geometry.Triangle(a, b + 1, b);
            }
            // The caps repeat the rim points with flat ±Y normals to keep the edge sharp; each cap
            // adds a centre vertex and a 24-point ring, for 98 vertices in all.
            foreach (int side in new[] { -1, 1 })
            {
                int center = geometry.Positions.Count;
                Point normal = new(0, side, 0);
                geometry.Vertex(normal * .5, normal);
                for (var i = 0; i < sides; i++)
                {
                    double angle = Math.PI * 2 * i / sides;
                    geometry.Vertex(new(Math.Cos(angle) / 2, side * .5, Math.Sin(angle) / 2), normal);
                }
                for (var i = 0; i < sides; i++)
                {
                    int a = center + 1 + i, b = center + 1 + (i + 1) % sides;
                    // Winding is reversed between the two caps so both face outward.
                    if (side > 0) geometry.Triangle(center, b, a); else geometry.Triangle(center, a, b);
                }
            }
            return geometry;
        }
        // The sphere has a pole at each end and 11 rings of 24 vertices between them; each normal
        // equals the vertex direction, so shading is smooth.
        const int latitudes = 12, longitudes = 24;
        geometry.Vertex(new(0, .5, 0), new(0, 1, 0));
        for (var lat = 1; lat < latitudes; lat++)
        {
            double phi = Math.PI * lat / latitudes;
            for (var lon = 0; lon < longitudes; lon++)
            {
                double theta = Math.PI * 2 * lon / longitudes;
                Point n = new(Math.Sin(phi) * Math.Cos(theta), Math.Cos(phi), Math.Sin(phi) * Math.Sin(theta));
                geometry.Vertex(n * .5, n);
            }
        }
        int bottom = geometry.Positions.Count;
        geometry.Vertex(new(0, -.5, 0), new(0, -1, 0));
        for (var lon = 0; lon < longitudes; lon++)
        {
            int next = (lon + 1) % longitudes;
            geometry.Triangle(0, 1 + next, 1 + lon);
            for (var lat = 0; lat < latitudes - 2; lat++)
            {
                // Ring lat starts at index 1 + lat × 24, so adding 24 moves to the same longitude
                // on the next ring down.
                int a = 1 + lat * longitudes + lon, b = 1 + lat * longitudes + next;
                geometry.Triangle(a, b, a + longitudes);
                geometry.Triangle(b, b + longitudes, a + longitudes);
            }
            // bottom - 24 is the start of the last ring, which is fanned into the bottom pole.
            geometry.Triangle(bottom, bottom - longitudes + lon, bottom - longitudes + next);
        }
        return geometry;
    }
    /// <summary>
    /// GLB integers are little-endian whatever the host byte order.
    /// </summary>
    private static void WriteU32(byte[] bytes, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset, 4), value);
}
