using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Unicode;

namespace App.Services.Floorplan;

/// <summary>
/// Checks the floor plan's rendered model (a glTF binary file) and reads the layout its first scene
/// carries in <c>extras.layoutJson</c>.
///
/// <see cref="Inspect"/> checks the container — magic, version, declared length, a leading JSON chunk
/// and one optional BIN chunk — and its JSON: valid UTF-8, <c>asset.version</c> of "2.0", no
/// <c>images</c>, no <c>uri</c> or extension keys anywhere, and no buffer larger than the BIN chunk.
/// <see cref="TryReadLayoutJson"/> reads the layout and names why a model was refused.
/// </summary>
internal static class FloorplanGlb
{
	/// <summary>
	/// Each tag is its ASCII text read as a little-endian 32-bit value, matching ReadU32.
	/// </summary>
	private const uint Magic = 0x46546C67; // "glTF"
	private const uint JsonChunk = 0x4E4F534A; // "JSON"
	private const uint BinChunk = 0x004E4942; // "BIN\0"
	private const string NotUtf8Json = "its JSON chunk is not valid UTF-8 JSON";

	/// <summary>
	/// The largest JSON chunk this host reads scene extras from.
	/// </summary>
	public const int MaxLayoutJsonChunk = 2 * 1024 * 1024;

	/// <summary>
	/// Why this host would refuse the bytes as not being a usable model, or <c>null</c> when it would
	/// accept.
	///
	/// The header's declared length must equal the bytes present, and every chunk must fit inside them.
	/// </summary>
	public static string? Inspect(byte[] glb)
	{
		ArgumentNullException.ThrowIfNull(glb);
		// 20 bytes is the minimum: a 12-byte file header plus one 8-byte chunk header. This
		// minimum also keeps the reads at offsets 0, 4 and 8 in range.
		if (glb.Length < 12 + 8)
			return $"it is {glb.Length} bytes, too short to hold a header and a chunk";
		if (ReadU32(glb, 0) != Magic)
			return "it does not start with the glTF binary magic";
		var version = ReadU32(glb, 4);
		if (version != 2)
			return $"it is glTF binary version {version}, expected 2";
		var declared = ReadU32(glb, 8);
		// Here the declared length must match exactly. ReadLayoutJson accepts bytes beyond the
		// declared length and ignores them.
		if (declared != (ulong)glb.Length)
			return $"its header declares {declared} bytes but it holds {glb.Length}";

		var offset = 12;
		var chunkIndex = 0;
		var jsonOffset = 0;
		var jsonLength = 0;
		long binLength = 0;
		while (offset < glb.Length)
		{
			if (offset + 8 > glb.Length)
				return "a chunk header is cut off";
			var length = ReadU32(glb, offset);
			var type = ReadU32(glb, offset + 4);
			offset += 8;
			// The check is against the bytes remaining, as uint, rather than offset + length. That
			// keeps a declared length near uint.MaxValue from overflowing int.
			if (length > (uint)(glb.Length - offset))
				return "a chunk runs past the end of the file";
			if (length % 4 != 0)
				return "a chunk length is not a multiple of 4";
			if (chunkIndex == 0)
			{
				if (type != JsonChunk)
					return "the first chunk is not the JSON chunk";
				jsonOffset = offset;
				jsonLength = (int)length;
			}
			else if (chunkIndex == 1 && type == BinChunk)
			{
				// Without a BIN chunk, binLength stays 0, so any buffer claiming a positive
				// byteLength is refused.
				binLength = length;
			}
			else
			{
				return "it holds a chunk other than the JSON chunk and one optional BIN chunk";
			}
			// The cast is exact because length was already bounded by the bytes remaining.
			offset += (int)length;
			chunkIndex++;
		}
		if (chunkIndex == 0)
			return "it holds no chunk";

		return InspectJson(glb.AsMemory(jsonOffset, jsonLength), binLength);
	}

	private static string? InspectJson(ReadOnlyMemory<byte> json, long binLength)
	{
		if (!Utf8.IsValid(json.Span))
			return NotUtf8Json;

		JsonDocument document;
		try
		{
			document = JsonDocument.Parse(json);
		}
		catch (JsonException)
		{
			return NotUtf8Json;
		}

		using (document)
		{
			try
			{
				return InspectDocument(document.RootElement, binLength);
			}
			catch (InvalidOperationException)
			{
				// Reading a value whose text cannot be decoded counts as a damaged chunk.
				return NotUtf8Json;
			}
			catch (ArgumentException)
			{
				return NotUtf8Json;
			}
			catch (FormatException)
			{
				return NotUtf8Json;
			}
		}
	}

	private static string? InspectDocument(JsonElement root, long binLength)
	{
		if (root.ValueKind != JsonValueKind.Object)
			return "its JSON chunk is not an object";
		if (!root.TryGetProperty("asset", out var asset) || asset.ValueKind != JsonValueKind.Object
			|| !asset.TryGetProperty("version", out var version)
			|| version.ValueKind != JsonValueKind.String
			|| version.GetString() != "2.0")
		{
			return "its asset.version is not \"2.0\"";
		}

		// Any images key is refused, even an empty array.
		if (root.TryGetProperty("images", out _))
			return "it has images (the model must be self-contained)";
		{
			// The search starts at "$", so a refused key is reported by path, for example
			// "$.buffers[0].uri".
			var key = FindForbiddenKey(root, "$");
			if (key is not null)
				return $"{key} is not allowed (the model must be self-contained and use no extension)";
		}

		if (root.TryGetProperty("buffers", out var buffers) && buffers.ValueKind == JsonValueKind.Array)
		{
			var index = 0;
			foreach (var buffer in buffers.EnumerateArray())
			{
				// Only a byteLength that is a number and fits Int64 is compared. A buffer without
				// one passes this check.
				if (buffer.ValueKind == JsonValueKind.Object
					&& buffer.TryGetProperty("byteLength", out var byteLength)
					&& byteLength.ValueKind == JsonValueKind.Number
					&& byteLength.TryGetInt64(out var claimed)
					&& claimed > binLength)
				{
					return $"buffers[{index}] is larger than the BIN chunk";
				}
				index++;
			}
		}
		return null;
	}

	/// <summary>Recursive search for a <c>uri</c> or extension key anywhere in the document.</summary>
	private static string? FindForbiddenKey(JsonElement element, string path)
	{
		switch (element.ValueKind)
		{
			case JsonValueKind.Object:
				foreach (var property in element.EnumerateObject())
				{
					var where = path + "." + property.Name;
					if (property.NameEquals("uri")
						|| property.NameEquals("extensions")
						|| property.NameEquals("extensionsUsed")
						|| property.NameEquals("extensionsRequired"))
					{
						return where;
					}
					if (FindForbiddenKey(property.Value, where) is { } found)
						return found;
				}

				return null;
			case JsonValueKind.Array:
				var index = 0;
				foreach (var item in element.EnumerateArray())
				{
					if (FindForbiddenKey(item, $"{path}[{index}]") is { } found)
						return found;
					index++;
				}

				return null;
			default:
				return null;
		}
	}

	/// <summary>
	/// Reads the layout JSON the model's first scene carries in <c>extras.layoutJson</c>.
	///
	/// Returns <c>true</c> with the layout when the model is usable; otherwise <c>false</c> with a line
	/// saying why it was refused.
	/// </summary>
	public static bool TryReadLayoutJson(
		byte[] glb,
		[NotNullWhen(true)] out string? layoutJson,
		[NotNullWhen(false)] out string? problem)
	{
		ArgumentNullException.ThrowIfNull(glb);
		var outcome = ReadLayoutJson(glb, out layoutJson);
		problem = outcome == LayoutGlbProblem.None ? null : Describe(outcome);
		return outcome == LayoutGlbProblem.None;
	}

	/// <summary>
	/// Reads the layout JSON and reports why the model was refused, if it was.
	///
	/// Bytes beyond the header's declared length are ignored. Where a key occurs more than once in an
	/// object, the last one is used.
	/// </summary>
	internal static LayoutGlbProblem ReadLayoutJson(
		byte[] glb,
		out string? layoutJson)
	{
		ArgumentNullException.ThrowIfNull(glb);

		layoutJson = null;
		// This path does not call Inspect. It examines only the first chunk, and trailing bytes
		// are allowed.
		if (glb.Length < 12 + 8 || ReadU32(glb, 0) != Magic)
			return LayoutGlbProblem.NotGlb;
		if (ReadU32(glb, 4) != 2)
			return LayoutGlbProblem.BadVersion;
		var declared = ReadU32(glb, 8);
		// The declared length must cover at least one header and one chunk header, and must not
		// exceed the bytes present.
		if (declared < 12 + 8 || declared > (uint)glb.Length)
			return LayoutGlbProblem.BadChunk;

		// The JSON chunk must lead, and fit inside the declared file.
		var jsonLength = ReadU32(glb, 12);
		if (ReadU32(glb, 16) != JsonChunk)
			return LayoutGlbProblem.BadChunk;
		// The size cap is tested first, and short-circuits. So 20 + jsonLength is only computed
		// for lengths up to 2 MiB, where the sum cannot wrap and the cast below is exact.
		if (jsonLength is 0 or > MaxLayoutJsonChunk || 20 + jsonLength > declared)
			return LayoutGlbProblem.BadChunk;

		var jsonBytes = glb.AsMemory(20, (int)jsonLength);
		// A leading UTF-8 byte order mark is skipped.
		if (jsonBytes.Length >= 3 && jsonBytes.Span[0] == 0xEF && jsonBytes.Span[1] == 0xBB
			&& jsonBytes.Span[2] == 0xBF)
		{
			// A chunk holding only a byte order mark becomes empty here and fails to parse as
			// BadJson.
			jsonBytes = jsonBytes.Slice(3, jsonBytes.Length - 3);
		}

		if (!Utf8.IsValid(jsonBytes.Span))
			return LayoutGlbProblem.BadJson;

		JsonDocument document;
		try
		{
			document = JsonDocument.Parse(jsonBytes);
		}
		catch (JsonException)
		{
			return LayoutGlbProblem.BadJson;
		}

		using (document)
		{
			// A root that is not an object has no properties, so it reports NoLayout rather than
			// BadJson.
			if (!TryLastProperty(document.RootElement, "scenes", out var scenes)
				|| scenes.ValueKind != JsonValueKind.Array
				|| scenes.GetArrayLength() == 0)
			{
				return LayoutGlbProblem.NoLayout;
			}

			// Only the first scene is read; later scenes are ignored.
			if (!TryLastProperty(scenes[0], "extras", out var extras)
				|| !TryLastProperty(extras, "layoutJson", out var layout)
				|| layout.ValueKind != JsonValueKind.String)
			{
				return LayoutGlbProblem.NoLayout;
			}

			string? text;
			try
			{
				text = layout.GetString();
			}
			catch (InvalidOperationException)
			{
				// The layout string decodes to an unpaired surrogate.
				return LayoutGlbProblem.UnpairedSurrogate;
			}

			// An empty layout string counts as no layout.
			if (string.IsNullOrEmpty(text))
				return LayoutGlbProblem.NoLayout;

			layoutJson = text;
			return LayoutGlbProblem.None;
		}
	}

	/// <summary>Why a model file was refused, if it was.</summary>
	internal enum LayoutGlbProblem
	{
		/// <summary>The model is usable and carries a non-empty layout.</summary>
		None,

		/// <summary>The bytes are not a glb at all: shorter than one header and one chunk, or their magic is absent.</summary>
		NotGlb,

		/// <summary>A glb, but not a version 2 one.</summary>
		BadVersion,

		/// <summary>The declared length or the leading JSON chunk does not fit, the JSON chunk does not lead, or it is empty or larger than the host reads.</summary>
		BadChunk,

		/// <summary>The JSON chunk is not valid UTF-8 or does not parse.</summary>
		BadJson,

		/// <summary>The first scene carries no non-empty <c>extras.layoutJson</c> string.</summary>
		NoLayout,

		/// <summary>The layout string holds an unpaired surrogate character.</summary>
		UnpairedSurrogate,
	}

	/// <summary>The line describing each reason a model was refused.</summary>
	internal static string Describe(LayoutGlbProblem problem) => problem switch
	{
		LayoutGlbProblem.NotGlb => "the model is not a glb file",
		LayoutGlbProblem.BadVersion => "the model has an unsupported glb version",
		LayoutGlbProblem.BadChunk => "the model is damaged (bad chunk size)",
		LayoutGlbProblem.BadJson => "the model is damaged (its description cannot be read)",
		LayoutGlbProblem.NoLayout => "the model carries no floor plan layout",
		LayoutGlbProblem.UnpairedSurrogate =>
			"the layout holds text that cannot be passed on unchanged (an unpaired surrogate character)",
		_ => throw new ArgumentOutOfRangeException(nameof(problem), problem, null),
	};

	/// <summary>
	/// Finds the last property of <paramref name="owner"/> with the given name, so that a duplicated
	/// key resolves to its last occurrence.
	/// </summary>
	private static bool TryLastProperty(JsonElement owner, string name, out JsonElement value)
	{
		value = default;
		if (owner.ValueKind != JsonValueKind.Object)
			return false;
		var found = false;
		// The loop runs through every property and overwrites on each match, so the last duplicate
		// wins.
		foreach (var property in owner.EnumerateObject())
		{
			bool match;
			try
			{
				match = property.NameEquals(name);
			}

			catch (InvalidOperationException)
			{
				// A property name that cannot be decoded is a mismatch.
				match = false;
			}

			if (match)
			{
				value = property.Value;
				found = true;
			}
		}
		return found;
	}

	private static uint ReadU32(byte[] bytes, int offset) =>
		BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
}
