/*
 * Turns a base64-encoded GLB model into a flat list of world-space triangles for thumbnail
 * rendering. Read decodes the bytes, lets FloorplanGlb.Inspect vet them, parses the JSON chunk and
 * hands it with the raw bytes to a Reader. The Reader walks the default scene's node tree,
 * multiplying transforms down the hierarchy, and expands each mesh primitive's positions, indices
 * and sparse overrides into triangles with a flat material colour. Every unsupported feature,
 * broken reference or exceeded limit becomes an ArgumentException built by Invalid, so callers see
 * a single exception type.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace App.Services.Floorplan;

/// <summary>
/// Decodes a GLB model into triangles once <see cref="FloorplanGlb"/> has
/// inspected it. Malformed or unsupported models are rejected.
/// </summary>
internal sealed record DesignThumbnailMesh(IReadOnlyList<ThumbnailTriangle> Triangles)
{
    /// <summary>
    /// Cap on the total triangles emitted across the whole scene, checked before each triangle is
    /// added.
    /// </summary>
    private const int MaxTriangles = 20000;
    /// <summary>
    /// Upper bound on any single accessor's element count, applied by Count to positions, indices
    /// and sparse entries.
    /// </summary>
    private const int MaxElements = 300000;

    /// <summary>
    /// Returns the decoded mesh or throws an ArgumentException whose Data["Reason"] holds the short
    /// cause.
    /// </summary>
    public static DesignThumbnailMesh Read(string base64)
    {
        ArgumentNullException.ThrowIfNull(base64);
        // Rejects oversized input before any decoding work is done.
        if (base64.Length > 100_000)
        {
            throw Invalid("the encoded model exceeds the catalog size limit");
        }

        try
        {
            var bytes = Convert.FromBase64String(base64);
            var problem = FloorplanGlb.Inspect(bytes);
            if (problem != null)
            {
                throw Invalid(problem);
            }

            // GLB layout: the JSON chunk length sits at byte 12 and its data starts at byte 20,
            // after the 12-byte file header and the 8-byte chunk header; the checked cast turns a
            // length above int.MaxValue into an OverflowException.
            var jsonLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(12, 4)));
            using var document = JsonDocument.Parse(bytes.AsMemory(20, jsonLength));
            // Skips the JSON data and the 8-byte header of the following binary chunk, so
            // binOffset is the absolute position of the embedded buffer's first byte.
            var binOffset = 20 + jsonLength + 8;
            return new Reader(document.RootElement, bytes, binOffset).Read();
        }
        catch (Exception exc) when (exc is FormatException or InvalidOperationException
            or OverflowException or KeyNotFoundException or IndexOutOfRangeException or JsonException)
        {
            throw Invalid("the model contains malformed geometry or scene data", exc);
        }
    }

    /// <summary>
    /// The bare message goes into Data["Reason"] so callers can show the cause without the fixed
    /// prefix.
    /// </summary>
    private static ArgumentException Invalid(string message, Exception? inner = null)
    {
        var exc = new ArgumentException($"Cannot render the stored 3D model: {message}.", "base64", inner);
        exc.Data["Reason"] = message;
        return exc;
    }

    /// <summary>
    /// Holds the walk state for one model; create a new Reader per call to Read because the
    /// triangle list and counters are never reset.
    /// </summary>
    private sealed class Reader
    {
        private readonly JsonElement _root;
        private readonly byte[] _bytes;
        private readonly int _binOffset;
        private readonly List<ThumbnailTriangle> _triangles;
        /// <summary>
        /// Node indices on the current root-to-node path, used to detect cycles; a node is removed
        /// again once its subtree is done.
        /// </summary>
        private readonly HashSet<int> _path;
        /// <summary>
        /// Total node visits over the whole walk, so a node reached through several parents counts
        /// each time.
        /// </summary>
        private int _visited;
        /// <summary>
        /// Running sum of position counts over every mesh instance, including the same mesh reused
        /// by several nodes.
        /// </summary>
        private int _positionReads;

        public Reader(JsonElement root, byte[] bytes, int binOffset)
        {
            _root = root;
            _bytes = bytes;
            _binOffset = binOffset;
            _triangles = [];
            _path = [];
        }

        public DesignThumbnailMesh Read()
        {
            var buffers = _root.GetProperty("buffers");
            // The declared buffer length must fit in the bytes after binOffset; Range later keeps
            // every view inside this length, which keeps all reads inside _bytes.
            if (buffers.GetArrayLength() != 1 || Number(buffers[0], "byteLength")
                > _bytes.Length - _binOffset)
            {
                throw Invalid("the model must contain one valid embedded buffer");
            }

            // A missing "scene" selects scene 0.
            var scene = Item(_root.GetProperty("scenes"), Number(_root, "scene", 0), "scene");
            if (!scene.TryGetProperty("nodes", out var nodes))
            {
                throw Invalid("the scene has no nodes");
            }

            foreach (var node in nodes.EnumerateArray())
            {
                // Each root starts from the identity transform.
                Visit(node.GetInt32(), Matrix4x4.Identity);
            }

            if (_triangles.Count == 0)
            {
                throw Invalid("the selected scene contains no triangles");
            }
            return new DesignThumbnailMesh(_triangles);
        }

        private void Visit(int index, Matrix4x4 parent)
        {
            // Checks in order: depth of 128, then the global visit budget, then revisiting a node
            // already on the current path (a cycle); a node shared by separate branches is
            // allowed.
            if (_path.Count >= 128 || ++_visited > 4096 || !_path.Add(index))
            {
                throw Invalid("the scene hierarchy is cyclic or too complex");
            }

            var node = Item(_root.GetProperty("nodes"), index, "node");
            if (node.TryGetProperty("skin", out _))
            {
                throw Invalid("skinned models are not supported by the thumbnail renderer");
            }

            // System.Numerics uses row vectors, so local * parent applies the node's own transform
            // first and the parent's after it.
            var world = Transform(node) * parent;
            if (node.TryGetProperty("mesh", out var mesh))
            {
                ReadMesh(mesh.GetInt32(), world);
            }
            if (node.TryGetProperty("children", out var children))
            {
                foreach (var child in children.EnumerateArray())
                {
                    Visit(child.GetInt32(), world);
                }
            }
            // Only reached on success; an exception aborts the whole read, so a stale path is
            // never reused.
            _path.Remove(index);
        }

        private static Matrix4x4 Transform(JsonElement node)
        {
            // glTF stores the matrix column-major; loading it row by row into Matrix4x4 yields the
            // transpose, which is what the row-vector convention needs, so translation m[12..14]
            // lands in M41..M43.
            if (node.TryGetProperty("matrix", out var matrixElement))
            {
                if (node.TryGetProperty("translation", out _) || node.TryGetProperty("rotation", out _)
                    || node.TryGetProperty("scale", out _))
                {
                    throw Invalid("a node mixes matrix and TRS transforms");
                }
                var m = Values(matrixElement, 16);
                // In column-major order m[3], m[7], m[11] and m[15] form the bottom row, which
                // must be 0, 0, 0, 1 for an affine transform.
                if (m[3] != 0 || m[7] != 0 || m[11] != 0 || m[15] != 1)
                {
                    throw Invalid("a node matrix is not an affine transform");
                }
                return new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7],
                    m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
            }

            // Absent TRS parts default to unit scale, zero translation and the identity quaternion
            // stored x, y, z, w.
            var scale = node.TryGetProperty("scale", out var s) ? Values(s, 3) : [1f, 1f, 1f];
            var translation = node.TryGetProperty("translation", out var e) ? Values(e, 3) : [0f, 0f, 0f];
            var raw = node.TryGetProperty("rotation", out var r) ? Values(r, 4) : [0f, 0f, 0f, 1f];
            var rotation = new Quaternion(raw[0], raw[1], raw[2], raw[3]);
            // Allows a squared-length error of 0.001, so a quaternion with squared length 1.0005
            // passes and one with 1.01 is rejected.
            if (Math.Abs(rotation.LengthSquared() - 1f) > 0.001f)
            {
                throw Invalid("a node rotation is not a unit quaternion");
            }
            // In row-vector order this scales first, then rotates, then translates.
            return Matrix4x4.CreateScale(scale[0], scale[1], scale[2])
                * Matrix4x4.CreateFromQuaternion(rotation)
                * Matrix4x4.CreateTranslation(translation[0], translation[1], translation[2]);
        }

        private void ReadMesh(int index, Matrix4x4 world)
        {
            var mesh = Item(_root.GetProperty("meshes"), index, "mesh");
            foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
            {
                if (primitive.TryGetProperty("targets", out _))
                {
                    throw Invalid("morph targets are not supported by the thumbnail renderer");
                }
                var attributes = primitive.GetProperty("attributes");
                if (attributes.TryGetProperty("COLOR_0", out _))
                {
                    throw Invalid("vertex colors are not supported by the thumbnail renderer");
                }
                // ReadPositions returns a fresh array each call, so transforming it in place below
                // does not affect other instances of the same mesh.
                var positions = ReadPositions(Number(attributes, "POSITION"));
                _positionReads += positions.Length;
                if (_positionReads > 1_000_000)
                {
                    throw Invalid("the scene contains too many instanced vertices");
                }
                for (var i = 0; i < positions.Length; i++)
                {
                    positions[i] = Vector3.Transform(positions[i], world);
                    if (!Finite(positions[i]))
                    {
                        throw Invalid("a transformed vertex is not finite");
                    }
                }

                // Without indices, vertices are taken in order straight from the positions.
                var indices = primitive.TryGetProperty("indices", out var indicesIndex)
                    ? ReadIndices(indicesIndex.GetInt32()) : null;
                var vertexCount = indices?.Length ?? positions.Length;
                if (indices != null)
                {
                    // Validated up front so BuildVertex can index positions without further
                    // checks.
                    foreach (var value in indices)
                    {
                        if (value >= positions.Length)
                        {
                            throw Invalid("a triangle index is outside its position accessor");
                        }
                    }
                }

                var (color, doubleSided) = Material(primitive);
                // A negative determinant mirrors geometry and reverses winding; Add swaps two
                // corners to restore the original facing.
                var mirrored = world.GetDeterminant() < 0;
                var state = new PrimitiveState
                {
                    positions = positions,
                    indices = indices,
                    color = color,
                    doubleSided = doubleSided,
                    mirrored = mirrored,
                };
                // A missing mode means a triangle list.
                var mode = Number(primitive, "mode", 4);
                if (mode == 4)
                {
                    if (vertexCount % 3 != 0)
                    {
                        throw Invalid("a triangle primitive has an incomplete triangle");
                    }
                    // Example: six vertices give triangles (0,1,2) and (3,4,5).
                    for (var i = 0; i < vertexCount; i += 3)
                    {
                        Add(i, i + 1, i + 2, ref state);
                    }
                }
                else if (mode == 5)
                {
                    // Odd triangles swap their first two corners to keep a consistent winding;
                    // five vertices give (0,1,2), (2,1,3), (2,3,4). Fewer than three vertices
                    // yield no triangles and no error.
                    for (var i = 2; i < vertexCount; i++)
                    {
                        if (i % 2 == 0)
                        {
                            Add(i - 2, i - 1, i, ref state);
                        }
                        else
                        {
                            Add(i - 1, i - 2, i, ref state);
                        }
                    }
                }
                else if (mode == 6)
                {
                    // Every triangle shares vertex 0; five vertices give (0,1,2), (0,2,3),
                    // (0,3,4).
                    for (var i = 2; i < vertexCount; i++)
                    {
                        Add(0, i - 1, i, ref state);
                    }
                }
                else
                {
                    throw Invalid("point and line primitives are not supported by the thumbnail renderer");
                }
            }
        }

        /// <summary>
        /// A primitive without a material is drawn opaque white and single-sided.
        /// </summary>
        private (ThumbnailMaterial Color, bool DoubleSided) Material(JsonElement primitive)
        {
            if (!primitive.TryGetProperty("material", out var materialIndex))
            {
                return (new ThumbnailMaterial(1, 1, 1, 1), false);
            }

            var material = Item(_root.GetProperty("materials"), materialIndex.GetInt32(), "material");
            var color = new ThumbnailMaterial(1, 1, 1, 1);
            if (material.TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorTexture", out _))
                {
                    throw Invalid("textured materials are not supported by the thumbnail renderer");
                }
                if (pbr.TryGetProperty("baseColorFactor", out var factor))
                {
                    var values = Values(factor, 4);
                    foreach (var value in values)
                    {
                        // Each of the four factor components must lie in 0 to 1 inclusive.
                        if (value is < 0f or > 1f)
                        {
                            throw Invalid("a material color is outside the range 0 to 1");
                        }
                    }
                    color = new ThumbnailMaterial(values[0], values[1], values[2], values[3]);
                }
            }

            var alphaMode = material.TryGetProperty("alphaMode", out var alpha)
                ? alpha.GetString() : "OPAQUE";
            // OPAQUE forces full alpha and BLEND keeps the factor's alpha; a null or unknown
            // alphaMode string hits the default arm and throws.
            color = alphaMode switch
            {
                "OPAQUE" => color with { A = 1 },
                "BLEND" => color,
                "MASK" => color with
                {
                    A = color.A >= (material.TryGetProperty("alphaCutoff", out var cutoff) ? cutoff.GetDouble() : 0.5) ? 1 : 0,
                },
                _ => throw Invalid("a material has an invalid alpha mode"),
            };
            // Double-sided only when the flag is present and true.
            return (color, material.TryGetProperty("doubleSided", out var doubleSided) && doubleSided.GetBoolean());
        }

        /// <summary>
        /// Per-primitive inputs shared by Add and BuildVertex, passed by ref so the struct is not
        /// copied on each call.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct PrimitiveState
        {
            public Vector3[] positions;
            public uint[]? indices;
            public ThumbnailMaterial color;
            public bool doubleSided;
            public bool mirrored;
        }

        /// <summary>
        /// a, b and c are positions in the primitive's vertex sequence, not yet resolved through
        /// the index buffer.
        /// </summary>
        private void Add(int a, int b, int c, ref PrimitiveState state)
        {
            // Checked before adding, so the list stops at exactly MaxTriangles.
            if (_triangles.Count >= MaxTriangles)
            {
                throw Invalid("the scene contains too many triangles");
            }
            if (state.mirrored)
            {
                (b, c) = (c, b);
            }
            _triangles.Add(new ThumbnailTriangle(
                BuildVertex(a, ref state),
                BuildVertex(b, ref state),
                BuildVertex(c, ref state),
                state.color,
                state.doubleSided));
        }

        internal static ThumbnailVertex BuildVertex(int i, ref PrimitiveState state)
        {
            // Resolves through the index array when present; the checked cast cannot fail for
            // indices already bounded by positions.Length.
            var p = state.positions[state.indices == null ? i : checked((int)state.indices[i])];
            return new ThumbnailVertex(p.X, p.Y, p.Z);
        }

        private Vector3[] ReadPositions(int index)
        {
            // Positions are three little-endian singles, 12 bytes each, and are the only accessor
            // kind allowed a byte stride.
            var accessor = Accessor(index, "VEC3", 5126);
            var count = Count(accessor);
            var values = new Vector3[count];
            if (accessor.TryGetProperty("bufferView", out var viewIndex))
            {
                var (offset, stride) = Range(viewIndex.GetInt32(),
                    Number(accessor, "byteOffset", 0), count, 12, true);
                for (var i = 0; i < count; i++)
                {
                    // Each element starts stride bytes after the previous one, so interleaved
                    // attributes are skipped over.
                    values[i] = Position(offset + i * stride);
                }
            }
            else if (Number(accessor, "byteOffset", 0) != 0)
            {
                throw Invalid("an accessor without a buffer view has a byte offset");
            }

            // Sparse entries overwrite the base values after the dense read.
            Sparse(accessor, count, 12, (at, offset) => values[at] = Position(offset));
            return values;
        }

        private uint[] ReadIndices(int index)
        {
            // Index accessors accept three component codes, whose size IndexSize gives; stride is
            // refused by passing false to Range.
            var accessor = Accessor(index, "SCALAR");
            var component = Number(accessor, "componentType");
            var size = IndexSize(component);
            var count = Count(accessor);
            var values = new uint[count];
            if (accessor.TryGetProperty("bufferView", out var viewIndex))
            {
                var (offset, stride) = Range(viewIndex.GetInt32(),
                    Number(accessor, "byteOffset", 0), count, size, false);
                for (var i = 0; i < count; i++)
                {
                    values[i] = Index(offset + i * stride, component);
                }
            }
            else if (Number(accessor, "byteOffset", 0) != 0)
            {
                throw Invalid("an accessor without a buffer view has a byte offset");
            }

            Sparse(accessor, count, size, (at, offset) => values[at] = Index(offset, component));
            return values;
        }

        /// <summary>
        /// Applies sparse overrides by calling assign with each target element index and the
        /// absolute byte offset of its replacement value.
        /// </summary>
        private void Sparse(JsonElement accessor, int total, int elementSize, Action<int, int> assign)
        {
            if (!accessor.TryGetProperty("sparse", out var sparse))
            {
                return;
            }
            var count = Count(sparse);
            // No more overrides than elements; Count has already required at least one.
            if (count > total)
            {
                throw Invalid("a sparse accessor has too many entries");
            }
            var indices = sparse.GetProperty("indices");
            var indexComponent = Number(indices, "componentType");
            // Sparse index and value views are read tightly packed, so a declared byteStride is
            // rejected.
            var (indexOffset, indexStride) = Range(Number(indices, "bufferView"),
                Number(indices, "byteOffset", 0), count, IndexSize(indexComponent), false);
            var values = sparse.GetProperty("values");
            var (valueOffset, valueStride) = Range(Number(values, "bufferView"),
                Number(values, "byteOffset", 0), count, elementSize, false);
            // Starts at -1 so index 0 is valid; indices must then rise strictly, so [1,3] is
            // accepted and [3,1] or [1,1] is rejected.
            long previous = -1;
            for (var i = 0; i < count; i++)
            {
                var entry = Index(indexOffset + i * indexStride, indexComponent);
                if (entry >= total || entry <= previous)
                {
                    throw Invalid("sparse accessor indices are out of range or not increasing");
                }
                assign((int)entry, valueOffset + i * valueStride);
                previous = entry;
            }
        }

        private JsonElement Accessor(int index, string type, int? component = null)
        {
            var accessor = Item(_root.GetProperty("accessors"), index, "accessor");
            // The type must match exactly; the component code is compared only when the caller
            // supplies one.
            if (accessor.GetProperty("type").GetString() != type
                || (component.HasValue && Number(accessor, "componentType") != component))
            {
                throw Invalid("a geometry accessor has an unsupported type");
            }
            if (accessor.TryGetProperty("normalized", out var normalized) && normalized.GetBoolean())
            {
                throw Invalid("position and index accessors must not be normalized");
            }
            return accessor;
        }

        private static int Count(JsonElement accessor)
        {
            var count = Number(accessor, "count");
            // Requires 1 to MaxElements elements; zero, negative or larger counts are rejected.
            if (count is <= 0 or > MaxElements)
            {
                throw Invalid("an accessor count is empty or exceeds the geometry limit");
            }
            return count;
        }

        /// <summary>
        /// Returns the absolute byte offset of the first element in _bytes and the stride between
        /// elements, after bounds-checking the whole range.
        /// </summary>
        private (int Offset, int Stride) Range(int index, int relativeOffset, int count,
            int elementSize, bool allowStride)
        {
            var view = Item(_root.GetProperty("bufferViews"), index, "buffer view");
            if (Number(view, "buffer") != 0)
            {
                throw Invalid("a buffer view references a missing embedded buffer");
            }

            var viewOffset = Number(view, "byteOffset", 0);
            var length = Number(view, "byteLength");
            // A missing byteStride means tightly packed elements.
            var stride = Number(view, "byteStride", elementSize);
            if (viewOffset < 0 || length < 0 || relativeOffset < 0 || stride < elementSize
                || (!allowStride && view.TryGetProperty("byteStride", out _)))
            {
                throw Invalid("a buffer view has an invalid offset, length or stride");
            }
            var embedded = _root.GetProperty("buffers")[0];
            var embeddedLength = Number(embedded, "byteLength");
            // Done in long so large offsets cannot overflow; example: count 3, stride 12, element
            // 12, offset 0 needs 0 + 2*12 + 12 = 36 bytes, so the view must be at least 36 long.
            if ((long)viewOffset + length > embeddedLength
                || relativeOffset + ((long)count - 1) * stride + elementSize > length)
            {
                throw Invalid("an accessor reads outside its embedded buffer view");
            }
            // Adds binOffset to make the offset absolute within the file bytes.
            return (checked(_binOffset + viewOffset + relativeOffset), stride);
        }

        private Vector3 Position(int offset)
        {
            var value = new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(_bytes.AsSpan(offset, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(_bytes.AsSpan(offset + 4, 4)),
                BinaryPrimitives.ReadSingleLittleEndian(_bytes.AsSpan(offset + 8, 4)));
            // Rejects NaN and infinities before any transform is applied.
            if (!Finite(value))
            {
                throw Invalid("a position accessor contains a non-finite vertex");
            }
            return value;
        }

        /// <summary>
        /// Reads one little-endian index of the width matching the component code.
        /// </summary>
        private uint Index(int offset, int component) => component switch
        {
            5121 => _bytes[offset],
            5123 => BinaryPrimitives.ReadUInt16LittleEndian(_bytes.AsSpan(offset, 2)),
            5125 => BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(offset, 4)),
            _ => throw Invalid("an index accessor has an unsupported component type"),
        };

        private static int IndexSize(int component) => component switch
        {
            5121 => 1,
            5123 => 2,
            5125 => 4,
            _ => throw Invalid("an index accessor has an unsupported component type"),
        };

        /// <summary>
        /// Range-checks references so bad indices yield a named message instead of a JSON indexing
        /// error.
        /// </summary>
        private static JsonElement Item(JsonElement array, int index, string name)
        {
            if (index < 0 || index >= array.GetArrayLength())
            {
                throw Invalid($"a {name} reference is outside its array");
            }
            return array[index];
        }

        /// <summary>
        /// A missing property returns the default or throws when none is given; a present
        /// non-integer value throws from GetInt32, which Read converts.
        /// </summary>
        private static int Number(JsonElement element, string name, int? defaultValue = null)
        {
            if (!element.TryGetProperty(name, out var value))
            {
                return defaultValue ?? throw Invalid($"a required {name} is missing");
            }
            return value.GetInt32();
        }

        /// <summary>
        /// Requires exactly count entries, each a finite single.
        /// </summary>
        private static float[] Values(JsonElement element, int count)
        {
            if (element.GetArrayLength() != count)
            {
                throw Invalid("a transform or color has the wrong number of components");
            }
            var values = new float[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = element[i].GetSingle();
                if (!float.IsFinite(values[i]))
                {
                    throw Invalid("a transform or color is not finite");
                }
            }
            return values;
        }

        private static bool Finite(Vector3 value) => float.IsFinite(value.X)
            && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    }
}
