/*
 * Defines mesh records with size limits, a facade that routes vertex and face edits to
 * DeviceModelImport by operation keyword, and a catalog of starting device designs. The catalog is
 * read once, on first use, from an embedded JSON resource. It is checked for its schema string and
 * indexed by id into templates, raw recipes and named materials. Create looks up a recipe by id.
 * It then either builds a procedural shape from the template's dimensions or turns each encoded
 * box into a box part with its material, and validates the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace App.Services.Floorplan;

public sealed record DeviceMeshVertex(int Id, Vector3 Position);
public sealed record DeviceMeshFace(int Id, int A, int B, int C, Vector3 Normal, string Color);
public sealed record DeviceMeshGeometry(IReadOnlyList<DeviceMeshVertex> Vertices, IReadOnlyList<DeviceMeshFace> Faces)
{
    public const int MaxVertices = 32768;
    public const int MaxFaces = 32768;
}

/// <summary>
/// Every edit passes an operation keyword and an element id. Edits that take no vector pass
/// Vector3.Zero, and only extrude also passes a distance.
/// </summary>
public static class DeviceModelMeshEditor
{
    public static DeviceMeshGeometry Inspect(DeviceModelPart part) => DeviceModelImport.InspectGeometry(part);
    public static DeviceModelMaterial MaterialOf(DeviceModelPart part) => DeviceModelImport.PartMaterial(part);
    public static DeviceModelPart MoveVertex(DeviceModelPart part, int vertexId, Vector3 position) => DeviceModelImport.EditGeometry(part, "vertex", vertexId, position);
    public static DeviceModelPart MoveFace(DeviceModelPart part, int faceId, Vector3 offset) => DeviceModelImport.EditGeometry(part, "face", faceId, offset);
    public static DeviceModelPart ExtrudeFace(DeviceModelPart part, int faceId, double distance) => DeviceModelImport.EditGeometry(part, "extrude", faceId, Vector3.Zero, distance);
    public static DeviceModelPart DeleteFace(DeviceModelPart part, int faceId) => DeviceModelImport.EditGeometry(part, "delete", faceId, Vector3.Zero);
    public static DeviceModelPart SubdivideFace(DeviceModelPart part, int faceId) => DeviceModelImport.EditGeometry(part, "subdivide", faceId, Vector3.Zero);
}

public sealed record DeviceModelTemplate(
    string Id,
    string Name,
    double Width,
    double Depth,
    double Height,
    string Color,
    string Shape)
{
    /// <summary>
    /// A new part list is built through Create on every read, so callers that need it more than
    /// once should keep the result.
    /// </summary>
    public IReadOnlyList<DeviceModelPart> Parts => DeviceModelTemplates.Create(Id);
}

public static class DeviceModelTemplates
{
    /// <summary>
    /// Lazy defers parsing the embedded resource until All or Create is first used, and then shares
    /// one Library across all later calls.
    /// </summary>
    private static readonly Lazy<Library> Data = new(() => new Library());

    public static IReadOnlyList<DeviceModelTemplate> All => Data.Value.Templates;

    public static IReadOnlyList<DeviceModelPart> Create(string id)
    {
        // Both a null id and an id absent from the recipes throw ArgumentException, so the ById
        // lookup below cannot miss.
        if (id is null || !Data.Value.Recipes.TryGetValue(id, out JsonElement recipe))
            throw new ArgumentException("The selected starting design does not exist.", nameof(id));
        var template = Data.Value.ById[id];
        // Procedural recipes ignore any boxes and build from the template's width, depth, height,
        // shape and color.
        if (recipe.GetProperty("kind").GetString() == "procedural")
            return CreateShape(template.Shape, template.Width, template.Depth, template.Height, template.Color);
        var parts = new List<DeviceModelPart>();
        string root = recipe.GetProperty("root").GetString()!;
        foreach (JsonElement part in recipe.GetProperty("parts").EnumerateArray())
        {
            var material = Data.Value.Materials[part.GetProperty("material").GetString()!];
            var boxes = part.GetProperty("boxes");
            int boxIndex = 0;
            foreach (JsonElement encoded in boxes.EnumerateArray())
            {
                // Each box holds six numbers, min x, y, z and then max x, y, z. For example,
                // [0,0,0,2,1,4] gives width 2, depth 4 (third axis), height 1 (second axis) and
                // center (1, 0.5, 2).
                var values = encoded.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                string name = root + "_" + part.GetProperty("name").GetString();
                // A suffix is added only when the part has several boxes, counting from 1. Root
                // "desk", part "leg" and three boxes give desk_leg_1, desk_leg_2 and desk_leg_3,
                // while a single box stays desk_leg.
                if (boxes.GetArrayLength() > 1) name += "_" + (++boxIndex).ToString(System.Globalization.CultureInfo.InvariantCulture);
                parts.Add(new DeviceModelPart(name, "box",
                    values[3] - values[0], values[5] - values[2], values[4] - values[1],
                    (values[0] + values[3]) / 2, (values[1] + values[4]) / 2, (values[2] + values[5]) / 2,
                    0, 0, 0, material.Color) { Material = material.View });
            }
        }
        // The whole assembled list is validated before it is returned.
        DeviceModelBuilder.ValidateParts(parts);
        return parts.AsReadOnly();
    }

    public static IReadOnlyList<DeviceModelPart> CreateShape(string shape, double width, double depth, double height, string color)
        => DeviceModelImport.CreateProceduralShape(shape, width, depth, height, color);

    private sealed class Library
    {
        public Library()
        {
            using Stream stream = typeof(DeviceModelTemplates).Assembly.GetManifestResourceStream("App.DeviceModelTemplates.json")
                ?? throw new InvalidOperationException("The starting design library is missing.");
            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement root = document.RootElement;
            // Any other schema value stops loading, so fields read below are only trusted under
            // this exact format string.
            if (root.GetProperty("schema").GetString() != "what.device-model.templates/1")
                throw new InvalidOperationException("The starting design library has an unsupported format.");
            foreach (JsonProperty material in root.GetProperty("materials").EnumerateObject())
                Materials.Add(material.Name, (material.Value.GetProperty("color").GetString()!, new DeviceModelMaterial(
                    material.Value.GetProperty("roughness").GetDouble(), material.Value.GetProperty("metallic").GetDouble())));
            foreach (JsonElement template in root.GetProperty("templates").EnumerateArray())
            {
                string id = template.GetProperty("id").GetString()!;
                ById.Add(id, new DeviceModelTemplate(id,
                    template.GetProperty("name").GetString()!,
                    template.GetProperty("width").GetDouble(), template.GetProperty("depth").GetDouble(), template.GetProperty("height").GetDouble(),
                    template.GetProperty("color").GetString()!, template.GetProperty("shape").GetString()!));
                // Cloning keeps the recipe usable after the JsonDocument is disposed at the end of
                // this constructor. A repeated id makes Dictionary.Add throw, which fails the
                // whole load.
                Recipes.Add(id, template.Clone());
            }
            // Templates are listed by name, ignoring case, independent of file order.
            Templates = Array.AsReadOnly(ById.Values.OrderBy(template => template.Name, StringComparer.OrdinalIgnoreCase).ToArray());
        }

        public IReadOnlyList<DeviceModelTemplate> Templates { get; }
        public Dictionary<string, DeviceModelTemplate> ById { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, JsonElement> Recipes { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a material name to its color and to the roughness and metallic view attached to
        /// each box part.
        /// </summary>
        public Dictionary<string, (string Color, DeviceModelMaterial View)> Materials { get; } = new(StringComparer.Ordinal);
    }
}
