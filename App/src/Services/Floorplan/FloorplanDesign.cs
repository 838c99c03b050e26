using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// The one-form edit of a catalog entry's <c>floorplan</c> block.
///
/// A constructed value, never a blind merge of a JSON patch: every key the form does not
/// edit rides through from the element it was read off, so a key a newer catalog service
/// writes is not erased by saving here.
/// </summary>
public sealed partial class FloorplanDesign
{
    public const string Floor = "floor";

    public const string Wall = "wall";

    public const string Ceiling = "ceiling";

    /// <summary>The mounts a layout can ask for.</summary>
    public static readonly IReadOnlyList<string> Mounts = new[] { "floor", "wall", "ceiling" };

    public string? Group { get; set; }

    public string? Color { get; set; }

    public double? Width { get; set; }

    public double? Depth { get; set; }

    public double? Height { get; set; }

    /// <summary>"floor" | "wall" | "ceiling", or unset (floor).</summary>
    public string? Mount { get; set; }

    public double? Elevation { get; set; }

    public string? Shape { get; set; }

    public string? SourceBasis { get; set; }

    public string? SourceUrl { get; set; }

    public string? SourceNote { get; set; }

    /// <summary>The carried <c>model.base64</c>, glTF 2.0 binary.</summary>
    public string? ModelBase64 { get; set; }

    /// <summary>Whether a modeled mesh is carried.</summary>
    public bool HasModel => !string.IsNullOrEmpty(ModelBase64);

    /// <summary>
    /// The <c>floorplan</c> block's top-level keys this form has no control for (other than
    /// <c>schema</c>). Saving carries them forward, so opening and cancelling loses nothing.
    /// </summary>
    public IReadOnlyList<string> CarriedKeys
    {
        get
        {
            // A design built by hand has no element behind it, so it carries nothing.
            if (_original is not { ValueKind: JsonValueKind.Object } original)
            {
                return Array.Empty<string>();
            }

            // A source object may repeat a key, and Distinct lists such a key once.
            return original.EnumerateObject()
                .Select(property => property.Name)
                .Where(name => name != "schema" && !EditedKeys.Contains(name, StringComparer.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// Only these keys are rewritten from the form. Every other key, schema included, is copied raw
    /// by ToBlock.
    /// </summary>
    private static readonly string[] EditedKeys =
    {
        "group", "color", "width", "depth", "height", "mount",
        "elevation", "shape", "model", "source",
    };

    /// <summary>
    /// The field order the form writes when it ADDS a key the element does not carry:
    /// <c>schema</c> first, then each field in its reading order. Together with replacing
    /// in place, this makes the write idempotent -- an entry the form already wrote
    /// re-serializes to the same text.
    /// </summary>
    private static readonly string[] CanonicalOrder =
    {
        "schema", "group", "color",
        "width", "depth", "height", "mount", "elevation",
        "model", "shape", "source",
    };

    /// <summary>The values a design built by hand is compared against.</summary>
    private static readonly FloorplanDesign Blank = new();

    /// <summary>
    /// This is the cloned element the design was read from. It is null for a design built by hand
    /// or read from a non-object block.
    /// </summary>
    private JsonElement? _original;

    /// <summary>
    /// What the form READ (<see cref="FromBlock"/>), or <c>null</c> for a design built by hand.
    /// <see cref="WriteEdited"/> writes a field differently depending on whether the editor moved
    /// it off this.
    /// </summary>
    private FloorplanDesign? _asRead;

    /// <summary>The read baseline, with a by-hand design reading as <see cref="Blank"/>.</summary>
    private FloorplanDesign Baseline => _asRead ?? Blank;

    /// <summary>The pre-filled box a brand-new layout starts from.</summary>
    public static FloorplanDesign CreateDefault(string? group)
    {
        // The group is trimmed and kept only at 1 to 64 characters. For example, "  Sensors "
        // becomes "Sensors", while a blank or 65-character group becomes null.
        var trimmedGroup = (group ?? "").Trim();
        // A design built here has Blank as its baseline, so every field set below differs from it
        // and is written by ToBlock. Shape stays null and is left out.
        return new FloorplanDesign
        {
            Group = trimmedGroup.Length is > 0 and <= 64 ? trimmedGroup : null,
            Color = "#9AA3AD",
            Width = 0.4,
            Depth = 0.4,
            Height = 0.4,
            Mount = Floor,
        };
    }

    /// <summary>Reads a <c>floorplan</c> block (<c>null</c> reads as the blank form).</summary>
    public static FloorplanDesign FromBlock(JsonElement? block)
    {
        var design = new FloorplanDesign();
        // A non-object block, such as a string, reads as the blank form with no original. Saving
        // it then writes a fresh block with a schema.
        if (block is { ValueKind: JsonValueKind.Object } source)
        {
            // The clone lets the design outlive the document the block came from.
            var original = source.Clone();
            design._original = original;
            design.Group = TextOf(original, "group");
            design.Color = TextOf(original, "color");
            design.Width = NumberOf(original, "width");
            design.Depth = NumberOf(original, "depth");
            design.Height = NumberOf(original, "height");
            design.Mount = TextOf(original, "mount");
            design.Elevation = NumberOf(original, "elevation");
            design.Shape = TextOf(original, "shape");

            // A source or model that is not an object leaves its fields null.
            if (Present(original, "source", out var sourceBlock) && sourceBlock.ValueKind == JsonValueKind.Object)
            {
                design.SourceBasis = TextOf(sourceBlock, "basis");
                design.SourceUrl = TextOf(sourceBlock, "url");
                design.SourceNote = TextOf(sourceBlock, "note");
            }

            if (Present(original, "model", out var model) && model.ValueKind == JsonValueKind.Object)
            {
                design.ModelBase64 = TextOf(model, "base64");
            }
        }

        // The snapshot is taken after every field is read. Edits are measured against it, not
        // against the raw element.
        design._asRead = design.CloneValues();
        return design;
    }

    /// <summary>An independent copy, to carry one editing session's edits forward.</summary>
    public FloorplanDesign Clone()
    {
        var clone = CloneValues();
        // The copy shares the element and the read snapshot, so its edits are still measured
        // against what was first read.
        clone._original = _original;
        clone._asRead = _asRead;
        return clone;
    }

    private FloorplanDesign CloneValues() => new()
    {
        Group = Group,
        Color = Color,
        Width = Width,
        Depth = Depth,
        Height = Height,
        Mount = Mount,
        Elevation = Elevation,
        Shape = Shape,
        SourceBasis = SourceBasis,
        SourceUrl = SourceUrl,
        SourceNote = SourceNote,
        ModelBase64 = ModelBase64,
    };

    /// <summary>Whether a property is present and not an explicit <c>null</c>.</summary>
    private static bool Present(JsonElement owner, string name, out JsonElement value)
    {
        value = default;
        // An explicit null counts as absent, for reading and for the checks alike.
        return owner.ValueKind == JsonValueKind.Object &&
               owner.TryGetProperty(name, out value) &&
               value.ValueKind != JsonValueKind.Null;
    }

    /// <summary>
    /// A present value that is not a string reads as null. If the editor leaves it null, WriteText
    /// copies the original raw.
    /// </summary>
    private static string? TextOf(JsonElement owner, string name)
        => Present(owner, name, out var value) && value.ValueKind == JsonValueKind.String &&
           TryRead(() => value.GetString(), out var text)
            ? text
            : null;

    /// <summary>A finite number, or <c>null</c> (NaN and Infinity are rejected).</summary>
    private static double? NumberOf(JsonElement owner, string name)
        => Present(owner, name, out var value) && value.ValueKind == JsonValueKind.Number &&
           value.TryGetDouble(out var number) && double.IsFinite(number)
            ? number
            : null;

    /// <summary>
    /// Serializes the block. A key the form did not edit is copied byte for byte from
    /// the element it was read off, so an unknown field is preserved rather than dropped.
    /// </summary>
    public JsonElement ToBlock()
    {
        // The buffer starts large enough for the model text plus the other fields, so a large mesh
        // does not force repeated growth.
        var buffer = new ArrayBufferWriter<byte>(256 + (ModelBase64?.Length ?? 0));
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();

            // An edited key that appears twice in the element is written once, at its first
            // position. Repeated keys the form does not edit are all copied.
            var written = new HashSet<string>(StringComparer.Ordinal);

            if (_original is { ValueKind: JsonValueKind.Object } original)
            {
                // Walking the element in its own order keeps every existing key where it was.
                foreach (var property in original.EnumerateObject())
                {
                    if (!EditedKeys.Contains(property.Name, StringComparer.Ordinal))
                    {
                        writer.WritePropertyName(property.Name);
                        writer.WriteRawValue(property.Value.GetRawText());
                        written.Add(property.Name);
                    }
                    else if (written.Add(property.Name))
                    {
                        WriteEdited(writer, property.Name, property.Value);
                    }
                }
            }

            // Edited keys the element lacked are appended afterwards, in canonical order.
            foreach (var key in CanonicalOrder)
            {
                if (!written.Contains(key))
                {
                    if (key == "schema")
                    {
                        // Only a design with no element gets a schema. A read block that lacks one
                        // is not given one, and an existing schema is never replaced.
                        if (_original == null)
                        {
                            writer.WriteString("schema", "what.floorplan.device/1");
                        }

                        continue;
                    }

                    // With no old value, a field is written only if the editor moved it off the
                    // baseline.
                    WriteEdited(writer, key, old: null);
                }
            }

            writer.WriteEndObject();
        }

        // Re-parsing and cloning give the caller an element that does not depend on the buffer or
        // the document.
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    private void WriteEdited(Utf8JsonWriter writer, string key, JsonElement? old)
    {
        switch (key)
        {
            case "group":
                WriteText(writer, key, old, Group, Baseline.Group);
                break;
            case "color":
                WriteText(writer, key, old, Color, Baseline.Color);
                break;
            case "mount":
                WriteText(writer, key, old, Mount, Baseline.Mount);
                break;
            case "shape":
                // A layout with no shape key that is set to "box" still gets no key.
                WriteText(writer, key, old, Shape, Baseline.Shape, absentIs: "box");
                break;
            case "width":
                WriteNumber(writer, key, old, Width, Baseline.Width);
                break;
            case "depth":
                WriteNumber(writer, key, old, Depth, Baseline.Depth);
                break;
            case "height":
                WriteNumber(writer, key, old, Height, Baseline.Height);
                break;
            case "elevation":
                // A layout with no elevation key that is set to 0 still gets no key.
                WriteNumber(writer, key, old, Elevation, Baseline.Elevation, absentIs: 0);
                break;
            case "model":
                WriteModel(writer, old);
                break;
            case "source":
                WriteSource(writer, old);
                break;
        }
    }

    private void WriteText(Utf8JsonWriter writer, string key, JsonElement? old, string? value, string? read, string? absentIs = null)
    {
        // A key the form holds only the reading default for is NOT authored: writing the
        // default would silently name a value on a layout that named none.
        if (string.Equals(value, read, StringComparison.Ordinal) || (old == null && absentIs != null && string.Equals(value, absentIs, StringComparison.Ordinal)))
        {
            // An unchanged field keeps its old text byte for byte, even a value of the wrong kind
            // that read as null.
            if (old is { } kept)
            {
                writer.WritePropertyName(key);
                writer.WriteRawValue(kept.GetRawText());
            }

            return;
        }

        // A field changed to blank drops the key entirely.
        if (string.IsNullOrWhiteSpace(value))
        {
            return; // A cleared field is omitted.
        }

        // Only the group is trimmed on write. The other text fields are written as entered.
        writer.WriteString(key, key == "group" ? value.Trim() : value);
    }

    private void WriteNumber(Utf8JsonWriter writer, string key, JsonElement? old, double? value, double? read, double? absentIs = null)
    {
        // Equal, OR the element omits the key and the value is the reading default: the
        // element already says what was meant.
        if (value == read || (old == null && absentIs.HasValue && value == absentIs))
        {
            if (old is { } kept)
            {
                writer.WritePropertyName(key);
                writer.WriteRawValue(kept.GetRawText());
            }

            return;
        }

        // A null or non-finite value drops the key. Utf8JsonWriter throws on NaN or Infinity.
        if (value is not { } number || !double.IsFinite(number))
        {
            return;
        }

        writer.WriteNumber(key, number);
    }

    private void WriteModel(Utf8JsonWriter writer, JsonElement? old)
    {
        var read = Baseline.ModelBase64;
        // An unchanged model is copied raw, whatever keys it holds.
        if (string.Equals(ModelBase64, read, StringComparison.Ordinal))
        {
            if (old is { } kept)
            {
                writer.WritePropertyName("model");
                writer.WriteRawValue(kept.GetRawText());
            }

            return;
        }

        // A cleared model drops the whole model object.
        if (string.IsNullOrEmpty(ModelBase64))
        {
            return;
        }

        writer.WriteStartObject("model");
        var preservedFormat = false;
        var baseWritten = false;
        // The other keys of the old model stay in their places, and base64 is replaced at its
        // first position.
        if (old is { ValueKind: JsonValueKind.Object } model)
        {
            foreach (var property in model.EnumerateObject())
            {
                if (property.Name == "base64")
                {
                    if (!baseWritten)
                    {
                        writer.WriteString("base64", ModelBase64);
                        baseWritten = true;
                    }

                    continue;
                }

                if (property.Name == "format")
                {
                    preservedFormat = true;
                }

                writer.WritePropertyName(property.Name);
                writer.WriteRawValue(property.Value.GetRawText());
            }
        }

        // An existing format is kept as it stands. "glb" is added only when the old model had no
        // format.
        if (!preservedFormat)
        {
            writer.WriteString("format", "glb");
        }

        if (!baseWritten)
        {
            writer.WriteString("base64", ModelBase64);
        }

        writer.WriteEndObject();
    }

    private void WriteSource(Utf8JsonWriter writer, JsonElement? old)
    {
        var baseline = Baseline;
        // The source is compared as a whole. A change to any one of the three fields rewrites the
        // object.
        if (string.Equals(SourceBasis, baseline.SourceBasis, StringComparison.Ordinal) &&
            string.Equals(SourceUrl, baseline.SourceUrl, StringComparison.Ordinal) &&
            string.Equals(SourceNote, baseline.SourceNote, StringComparison.Ordinal))
        {
            if (old is { } kept)
            {
                writer.WritePropertyName("source");
                writer.WriteRawValue(kept.GetRawText());
            }

            return;
        }

        // Without a basis, the url and note are dropped along with the source.
        if (string.IsNullOrWhiteSpace(SourceBasis))
        {
            return; // No basis = no `source`.
        }

        writer.WriteStartObject("source");
        var written = new HashSet<string>(StringComparer.Ordinal);
        // An old source that is not an object is replaced outright, and none of its content is
        // kept.
        var oldObject = old is { ValueKind: JsonValueKind.Object } original ? original : (JsonElement?)null;

        if (oldObject is { } owner)
        {
            foreach (var property in owner.EnumerateObject())
            {
                switch (property.Name)
                {
                    case "basis":
                        if (!written.Add("basis"))
                        {
                            break;
                        }

                        writer.WriteString("basis", SourceBasis);
                        break;
                    case "url":
                        // A url cleared to blank is still marked as written, so it is not appended
                        // again below. The note works the same way.
                        if (!written.Add("url") || string.IsNullOrWhiteSpace(SourceUrl))
                        {
                            break;
                        }

                        writer.WriteString("url", SourceUrl);
                        break;
                    case "note":
                        if (!written.Add("note") || string.IsNullOrWhiteSpace(SourceNote))
                        {
                            break;
                        }

                        writer.WriteString("note", SourceNote);
                        break;
                    default:
                        writer.WritePropertyName(property.Name);
                        writer.WriteRawValue(property.Value.GetRawText());
                        break;
                }
            }
        }

        // Fields the old source lacked are appended after its own keys, in the order basis, url,
        // note.
        if (written.Add("basis"))
        {
            writer.WriteString("basis", SourceBasis);
        }

        if (written.Add("url") && !string.IsNullOrWhiteSpace(SourceUrl))
        {
            writer.WriteString("url", SourceUrl);
        }

        if (written.Add("note") && !string.IsNullOrWhiteSpace(SourceNote))
        {
            writer.WriteString("note", SourceNote);
        }

        writer.WriteEndObject();
    }

    // ------------------------------------------------------------------
    // Design checks
    // ------------------------------------------------------------------

    /// <summary>
    /// Classifies one device type's layout exactly as <c>FloorplanCatalog</c> resolves it.
    /// <c>null</c> block: the pre-filled default box (the same answer
    /// <see cref="FloorplanCatalog.DefaultBoxFor"/> gives).
    /// </summary>
    /// <remarks>
    /// <see cref="FloorplanCatalog.ValidateDescriptor"/> is the one rule book, and this
    /// reaches it through a descriptor built from the form, so the check cannot pass while
    /// the catalog refuses the layout.
    /// </remarks>
    /// <param name="block">The layout's carried block, or <c>null</c> for none.</param>
    /// <param name="deviceType">The device type the layout belongs to.</param>
    /// <param name="name">The catalog entry's display name.</param>
    /// <param name="category">The catalog entry's category.</param>
    /// <returns>What the catalog does with this type's layout.</returns>
    public static FloorplanDesignCheck Check(JsonElement? block, string deviceType, string? name, string? category)
    {
        // connectOnCreate is true: it changes nothing about what the box resolves to.
        var entry = new FloorplanCatalogEntry(
            PreviewId(deviceType),
            name,
            null,
            category,
            null,
            NormalizeBlock(block),
            null,
            null,
            true);

        // After normalizing, no layout means the default box. That counts as valid and is marked
        // as the default box.
        if (entry.Floorplan == null)
        {
            return new FloorplanDesignCheck(FloorplanCatalog.DefaultBoxFor(entry), Problem: null, Field: null, IsDefaultBox: true);
        }

        // If no asset comes back, the problem sentence decides which form field is flagged.
        var valid = FloorplanCatalog.ValidateDescriptor(entry, out var problem);
        return valid != null
            ? new FloorplanDesignCheck(valid, Problem: null, Field: null)
            : new FloorplanDesignCheck(null, problem, FieldOf(problem!));
    }

    /// <summary>
    /// An absent layout and an explicit <c>"floorplan": null</c> are the same answer -- no
    /// representative layout -- so both read as <c>null</c>.
    /// </summary>
    private static JsonElement? NormalizeBlock(JsonElement? block) =>
        block is { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } ? null : block;

    /// <summary>The catalog service's key for a layout: the block is keyed BY its type.</summary>
    /// <remarks>
    /// A device type that is not a valid node name (<see cref="FloorplanCatalog.IsNodeName"/>)
    /// is replaced by <see cref="PlaceholderId"/>.
    /// </remarks>
    public static string PreviewId(string deviceType) =>
        FloorplanCatalog.IsNodeName(deviceType) ? deviceType : PlaceholderId;

    /// <summary>
    /// This id stands in for any device type that is not a valid node name.
    /// </summary>
    public const string PlaceholderId = "ProductDesign";

    /// <summary>
    /// The pattern is anchored and matches letters only. For example, "floorplan.source.url ..."
    /// gives "source" and "floorplan.width ..." gives "width".
    /// </summary>
    [GeneratedRegex(@"^floorplan\.(?<field>[A-Za-z]+)", RegexOptions.CultureInvariant)]
    private static partial Regex FieldPattern();

    /// <summary>
    /// The form field a sentence names, or <c>null</c> (<see cref="FloorplanDesignCheck.Field"/>).
    /// </summary>
    public static string? FieldOf(string sentence)
    {
        if (string.IsNullOrEmpty(sentence))
        {
            return null;
        }

        var match = FieldPattern().Match(sentence);
        // A sentence with no floorplan prefix names the name field only if it starts with "name ".
        return match.Success ? match.Groups["field"].Value :
               sentence.StartsWith("name ", StringComparison.Ordinal) ? "name" :
               null;
    }

    /// <summary>A layout block's <c>group</c>, or <c>null</c>.</summary>
    public static string? GroupOf(JsonElement? block)
    {
        if (block is not { ValueKind: JsonValueKind.Object } owner || !Present(owner, "group", out var group) ||
            group.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // Unlike TextOf, this trims the group, so a whitespace-only group reads as null.
        return TryRead(() => group.GetString()?.Trim(), out var text) && !string.IsNullOrEmpty(text)
            ? text
            : null;
    }

    /// <summary>Whether a layout block carries a modeled mesh (the <c>model</c> object).</summary>
    public static bool HasModelIn(JsonElement? block)
        => block is { ValueKind: JsonValueKind.Object } owner &&
           Present(owner, "model", out var model) && model.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// A throw from the read becomes false with a null value, so a bad scalar reads as an unset
    /// field.
    /// </summary>
    private static bool TryRead(Func<string?> read, out string? value)
    {
        try
        {
            value = read();
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            value = null;
            return false;
        }
    }
}

/// <summary>
/// What the catalog does with a device type's layout.
///
/// <see cref="Asset"/> is what the layout becomes, or <c>null</c> with
/// <see cref="Problem"/> the refusal. <see cref="IsDefaultBox"/> marks a type with no layout at all,
/// which the catalog pre-fills with a default box, so it is not a refusal.
/// </summary>
public sealed record FloorplanDesignCheck(
    FloorplanAsset? Asset,
    string? Problem,
    string? Field,
    bool IsDefaultBox = false)
{
    /// <summary>Whether the layout resolves without a problem.</summary>
    public bool IsValid => Problem is null;
}
