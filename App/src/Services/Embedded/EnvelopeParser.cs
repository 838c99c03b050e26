using System.Text.Json;

namespace App.Services.Embedded;

/// <summary>
/// The keys of the bridge's return convention: <c>{"ok":bool,"data":…}</c>
/// on success (not every success carries a <c>data</c>), plus <c>code</c> and <c>error</c>.
/// </summary>
public readonly record struct Envelope(bool Ok, JsonElement Data, string? Code, string? Error);

/// <summary>
/// Reads one call result as an envelope.
///
/// <para>The reader is tolerant of stringification: a quoted string is
/// unwrapped up to <see cref="MaxLayers"/> times, and anything that does not
/// look like an envelope is reported through the failure text so the caller
/// can take its unexpected-result branch.</para>
/// </summary>
public static class EnvelopeParser
{
    /// <summary>Unwrapping beyond this many quote layers is an unexpected shape.</summary>
    public const int MaxLayers = 2;

    /// <summary>
    /// Reads <paramref name="raw"/> as an envelope. On success
    /// <paramref name="failure"/> is empty; on failure it names what was found
    /// instead.
    /// </summary>
    public static bool TryParse(string? raw, out Envelope envelope, out string failure)
    {
        // Both out values are assigned before any return, so every failure path leaves a default
        // envelope.
        envelope = default;
        failure = "";

        if (string.IsNullOrWhiteSpace(raw))
        {
            failure = raw is null ? "the result was null" : "the result was empty";
            return false;
        }

        var text = raw.Trim();
        // Peels at most two quote layers. For example, "\"{\\\"ok\\\":true}\"" becomes
        // "{\"ok\":true}", which becomes {"ok":true}. A third layer stays quoted and is rejected
        // by the '{' check below.
        for (var layer = 0; layer < MaxLayers && text.Length > 0 && text[0] == '"'; layer++)
        {
            string? inner;
            try { inner = JsonSerializer.Deserialize<string>(text); }
            catch (JsonException ex)
            {
                failure = $"a quoted result was not a valid JSON string ({ex.Message})";
                return false;
            }
            text = (inner ?? "").Trim();
        }

        // This prefix check reports the offending first character instead of a parser message, and
        // it also catches an unwrapped layer that was empty.
        if (text.Length == 0 || text[0] != '{')
        {
            failure = $"the result is not an envelope (it starts with '{(text.Length == 0 ? "nothing" : text[0].ToString())}')";
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                failure = "the result is not a JSON object";
                return false;
            }
            // ok must be a JSON true or false. A string "true" or the number 1 is rejected.
            if (!root.TryGetProperty("ok", out var okProperty)
                || okProperty.ValueKind != JsonValueKind.True && okProperty.ValueKind != JsonValueKind.False)
            {
                failure = "the result has no boolean \"ok\" member";
                return false;
            }

            // Clone is required because the document is disposed when this block ends, and an
            // uncloned element would point into released memory. Absent data stays Undefined,
            // which is distinct from an explicit "data":null (Null).
            JsonElement data = root.TryGetProperty("data", out var dataProperty)
                ? dataProperty.Clone()
                : default; // default == JsonValueKind.Undefined: the member was absent
            envelope = new Envelope(
                okProperty.ValueKind == JsonValueKind.True,
                data,
                StringMember(root, "code"),
                StringMember(root, "error"));
            return true;
        }
        catch (JsonException ex)
        {
            failure = $"the result is not valid JSON ({ex.Message})";
            return false;
        }
    }

    /// <summary>
    /// A code or error member that is not a string becomes null rather than failing the whole
    /// parse.
    /// </summary>
    private static string? StringMember(JsonElement root, string name)
        => root.TryGetProperty(name, out var member) && member.ValueKind == JsonValueKind.String
            ? member.GetString()
            : null;
}
