using System.Text.Json;
using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// Reads a device-catalog answer into catalog entries. Pure logic only.
///
/// A device type's catalog entry carries its type's representative layout. An answer that
/// cannot be read is reported as error text, never replaced by a fallback.
/// </summary>
public static class FloorplanCatalogReader
{
    /// <summary>The catalog's representative-layout property (its JSON key).</summary>
    public const string FloorplanProperty = "floorplan";

    /// <summary>A leading byte-order mark some Windows services emit.</summary>
    private static ReadOnlySpan<byte> Utf8Bom => new byte[] { 0xEF, 0xBB, 0xBF };

    /// <summary>Parses a catalog answer from its raw bytes.</summary>
    /// <exception cref="InvalidOperationException">bytes that are not JSON, or not an array.</exception>
    public static FloorplanCatalogRead Parse(ReadOnlyMemory<byte> utf8Json)
    {
        // A leading UTF-8 byte-order mark is stripped before parsing.
        if (utf8Json.Span.StartsWith(Utf8Bom))
        {
            // The mark is not JSON itself, so without this slice the parse would fail on the
            // answer's first bytes.
            utf8Json = utf8Json[Utf8Bom.Length..];
        }

        JsonDocument document;
        try
        {
            // Default options refuse comments and trailing commas, and cap nesting at the
            // library's default depth of 64.
            document = JsonDocument.Parse(utf8Json, default);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("The device catalog answer is not valid JSON: " + exception.Message, exception);
        }

        // Parse disposes the document when it returns. TryRead cloned each floorplan, so the
        // entries stay readable after that.
        using (document)
        {
            var root = document.RootElement;
            // Any root other than an array refuses the whole answer. An empty array reads as no
            // entries and zero skipped.
            if (root.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidOperationException(
                    "The device catalog answer is not a JSON array (it is " + Kind(root.ValueKind) + ").");
            }

            var entries = new List<FloorplanCatalogEntry>();
            var skipped = 0;
            foreach (var element in root.EnumerateArray())
            {
                try
                {
                    if (TryRead(element, out var entry) == ReadOutcome.Read)
                    {
                        entries.Add(entry!);
                    }
                    else
                    {
                        skipped++;
                    }
                }
                catch (Exception exception)
                    when (exception is InvalidOperationException or ArgumentException or FormatException or JsonException)
                {
                    // A broken scalar inside one entry becomes a counted skip, not a batch that
                    // refuses to load.
                    skipped++;
                }
            }

            return new FloorplanCatalogRead(entries, skipped);
        }
    }

    private enum ReadOutcome { Skipped, Read }

    private static ReadOutcome TryRead(JsonElement element, out FloorplanCatalogEntry? entry)
    {
        entry = null;
        // A non-object element, such as a bare string or number, counts as skipped.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return ReadOutcome.Skipped;
        }

        if (!element.TryGetProperty("deviceType", out var deviceTypeValue) ||
            deviceTypeValue.ValueKind != JsonValueKind.String)
        {
            return ReadOutcome.Skipped;
        }

        var deviceType = deviceTypeValue.GetString();
        // A blank deviceType skips the entry the same way a missing one does. A non-blank value is
        // kept as it stands, untrimmed.
        if (string.IsNullOrWhiteSpace(deviceType))
        {
            return ReadOutcome.Skipped;
        }

        // An explicit null reads the same as an absent key. Any other kind, even a string, is kept
        // as given and is not checked here.
        JsonElement? floorplan = element.TryGetProperty(FloorplanProperty, out var floorplanValue) &&
                                 floorplanValue.ValueKind != JsonValueKind.Null
            ? floorplanValue.Clone()
            : null;

        // An entry without connectOnCreate connects; only an explicit false turns it off.
        entry = new FloorplanCatalogEntry(
            deviceType,
            OptionalString(element, "name"),
            OptionalString(element, "vendor"),
            OptionalString(element, "category"),
            OptionalString(element, "imageUrl"),
            floorplan,
            OptionalString(element, "productLine"),
            OptionalString(element, "model"),
            !element.TryGetProperty("connectOnCreate", out var connectOnCreateValue) ||
            connectOnCreateValue.ValueKind != JsonValueKind.False);

        return ReadOutcome.Read;
    }

    /// <summary>
    /// A field of the wrong kind reads as null and does not skip the entry.
    /// </summary>
    private static string? OptionalString(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Undefined is the only kind left, and it reads as "nothing".
    /// </summary>
    private static string Kind(JsonValueKind kind) => kind switch
    {
        JsonValueKind.Object => "an object",
        JsonValueKind.Array => "an array",
        JsonValueKind.String => "a string",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "a boolean",
        JsonValueKind.Null => "null",
        _ => "nothing",
    };
}
