using System.Text.Json;
using System.Text.Json.Nodes;

namespace App.Services.Floorplan;

/// <summary>
/// JSON merge patches (RFC 7386) for a record's floorplan block, so a write sends only what the
/// designer changed since the block was last read or written.
/// </summary>
public static class FloorplanMergePatch
{
    /// <summary>Whether two blocks hold the same JSON; two absent blocks are the same.</summary>
    public static bool SameJson(JsonElement? a, JsonElement? b)
        => a is { } x ? b is { } y && JsonElement.DeepEquals(x, y) : b is null;

    /// <summary>
    /// The patch that turns <paramref name="from"/> into <paramref name="to"/>: null when they are
    /// the same, JSON null when the block is removed.
    /// </summary>
    public static JsonElement? Between(JsonElement? from, JsonElement? to)
    {
        if (SameJson(from, to)) return null;
        if (to is not { } target)
        {
            using var removal = JsonDocument.Parse("null");
            return removal.RootElement.Clone();
        }
        return Diff(from, target) is { } patch
            ? JsonSerializer.SerializeToElement(patch)
            : target.Clone();
    }

    private static JsonNode? Diff(JsonElement? from, JsonElement to)
    {
        // Anything but object to object is replaced whole, arrays included.
        if (from is not { ValueKind: JsonValueKind.Object } source || to.ValueKind != JsonValueKind.Object)
            return JsonNode.Parse(to.GetRawText());
        var patch = new JsonObject();
        foreach (var property in to.EnumerateObject())
        {
            if (!source.TryGetProperty(property.Name, out var old))
                patch[property.Name] = JsonNode.Parse(property.Value.GetRawText());
            else if (!JsonElement.DeepEquals(old, property.Value))
                patch[property.Name] = Diff(old, property.Value);
        }
        // A key that is gone is written as null, which removes it.
        foreach (var property in source.EnumerateObject())
            if (!to.TryGetProperty(property.Name, out _))
                patch[property.Name] = null;
        return patch;
    }
}
