using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace App.Services.Floorplan;

/// <summary>
/// The single serialiser for <see cref="FloorplanAsset"/>: hand-written UTF-8 so the wire shape
/// is exact. <c>box</c> and <c>glbBase64</c> are alternatives, and an asset must carry exactly
/// one of them.
/// </summary>
internal static class FloorplanAssetPayload
{
    /// <summary>
    /// Entries per batch and serialised characters per batch: capped so one payload stays a
    /// bounded string, and fixed so 17 assets are 16 then 1.
    /// </summary>
    public const int MaxBatchEntries = 16;
    public const int MaxBatchChars = 400_000;

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // Relaxed escaping leaves characters such as '<' and '>' unescaped.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string SerializeEntry(FloorplanAsset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Throws when both are set or both are null, so later code can rely on exactly one being
        // present.
        if ((asset.Glb is null) == asset.Box is null)
        {
            throw new ArgumentException(
                $"Device type '{asset.Id}' must have exactly one of a model and a box.", nameof(asset));
        }
        // A null size basis is allowed and omitted; only a non-null value must be known.
        if (asset.SizeBasis is { } basis && !FloorplanAsset.SizeBases.Contains(basis))
        {
            throw new ArgumentException(
                $"Device type '{asset.Id}' has an unknown size basis '{basis}'.", nameof(asset));
        }
        // Shape is required even for model assets, which never write it.
        if (asset.Shape is null || !FloorplanAsset.Shapes.Contains(asset.Shape))
        {
            throw new ArgumentException(
                $"Device type '{asset.Id}' has an unknown shape '{asset.Shape}'.", nameof(asset));
        }

        // Base64 needs 4 characters per 3 bytes, so a 3000-byte model reserves 256 + 4000 bytes.
        // Truncation can under-reserve slightly; the buffer grows as needed.
        var buffer = new ArrayBufferWriter<byte>(256 + (asset.Glb?.Length ?? 0) / 3 * 4);
        using (var w = new Utf8JsonWriter(buffer, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteString("id", asset.Id);
            w.WriteString("node", asset.Node);
            w.WriteString("name", asset.Name);
            w.WriteString("category", asset.Category);
            w.WriteString("color", asset.Color);
            if (asset.Glb is byte[] glb)
            {
                w.WriteBase64String("glbBase64", glb);
            }
            else
            {
                // Safe to unwrap: the check above guarantees a box whenever there is no model.
                var box = asset.Box.Value;
                w.WriteStartObject("box");
                w.WriteNumber("w", box.W);
                w.WriteNumber("d", box.D);
                w.WriteNumber("h", box.H);
                w.WriteEndObject();
            }
            // Zero elevation and false hidden are omitted rather than written.
            if (asset.Elevation != 0)
            {
                w.WriteNumber("elevation", asset.Elevation);
            }
            if (asset.Aliases is { Count: > 0 } aliases)
            {
                w.WriteStartArray("aliases");
                foreach (var alias in aliases)
                {
                    w.WriteStringValue(alias);
                }
                w.WriteEndArray();
            }
            if (asset.Hidden)
            {
                w.WriteBoolean("hidden", true);
            }
            if (asset.SizeBasis is { } sizeBasis)
            {
                w.WriteString("sizeBasis", sizeBasis);
            }
            // Only box assets other than plain boxes write their shape.
            if (asset.Glb is null && !string.Equals(asset.Shape, "box", StringComparison.Ordinal))
            {
                w.WriteString("shape", asset.Shape);
            }
            if (asset.Opening is { } opening)
            {
                w.WriteStartObject("opening");
                w.WriteString("kind", opening.Kind);
                if (opening.Operation is { } operation)
                {
                    w.WriteString("operation", operation);
                }
                if (opening.Panels is { } panels)
                {
                    w.WriteNumber("panels", panels);
                }
                // A non-null but empty list still writes an empty sizes array.
                if (opening.Sizes is { } sizes)
                {
                    w.WriteStartArray("sizes");
                    foreach (var o in sizes)
                    {
                        w.WriteStartObject();
                        w.WriteString("id", o.Id);
                        w.WriteNumber("width", o.Width);
                        w.WriteNumber("height", o.Height);
                        w.WriteNumber("sill", o.Sill);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Packs the assets into batches bounded by <see cref="MaxBatchEntries"/> and
    /// <see cref="MaxBatchChars"/> (a single entry over the cap gets a batch of its own rather
    /// than being dropped). Entry order across batches is preserved. No assets is one empty
    /// batch.
    /// </summary>
    public static IReadOnlyList<AssetBatch> Batches(IReadOnlyList<FloorplanAsset> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        var batches = new List<AssetBatch>();
        var current = new StringBuilder();
        var count = 0;
        // Resets count so the next batch's first entry gets no leading comma.
        void Flush()
        {
            batches.Add(new AssetBatch("{\"assets\":[" + current + "]}", count));
            current.Clear();
            count = 0;
        }
        foreach (var asset in assets)
        {
            var entry = SerializeEntry(asset);
            // Counts the separating comma only when another entry precedes this one. With 100
            // characters buffered and a 50-character entry, the result is 151. Lengths are UTF-16
            // characters, and the 13-character wrapper is not included.
            var nextLength = current.Length + (count > 0 ? 1 : 0) + entry.Length;
            // The count > 0 guard stops an oversize entry from flushing an empty batch, so it
            // starts a batch of its own instead.
            if (count > 0 && (count >= MaxBatchEntries || nextLength > MaxBatchChars))
            {
                Flush();
            }
            if (count > 0) current.Append(',');
            current.Append(entry);
            count++;
        }
        // With no assets, this still emits one batch, {"assets":[]}.
        if (count > 0 || batches.Count == 0)
        {
            Flush();
        }
        return batches;
    }
}
