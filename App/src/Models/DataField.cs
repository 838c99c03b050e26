using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// A user-defined field of a record type, from the backend's
/// <c>merged_extensions.fields</c> seat feed. <see cref="Format"/> is the field kind:
/// <c>text</c>, <c>number</c>, <c>select</c>, <c>date</c>, <c>time</c>,
/// <c>datetime</c>, <c>list</c>, or <c>ref</c> (a link to another record type,
/// named by <see cref="RefType"/>). Additional properties are preserved
/// verbatim in <see cref="Extra"/> so newer backend fields round-trip without a
/// client update.
/// </summary>
public record DataField
{
    /// <summary>Stable field identifier (unique within its record type).</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    /// <summary>Field kind; see the type summary for the vocabulary.</summary>
    [JsonPropertyName("format")]
    public string Format { get; init; } = "text";

    /// <summary>Display caption (may be empty; fall back to <see cref="Name"/>).</summary>
    [JsonPropertyName("label")]
    public string? Label { get; init; }

    /// <summary>True when the field must have a value before the record saves.</summary>
    [JsonPropertyName("required")]
    public bool Required { get; init; }

    /// <summary>True when the field is private to its record.</summary>
    [JsonPropertyName("private")]
    public bool Private { get; init; }

    /// <summary>True when the platform ships the field by default.</summary>
    [JsonPropertyName("core")]
    public bool Core { get; init; }

    /// <summary>Allowed values for <c>select</c>/<c>list</c> fields.</summary>
    [JsonPropertyName("enum")]
    public List<string>? Enum { get; init; }

    /// <summary>Default value string for the field, when it declares one.</summary>
    [JsonPropertyName("default")]
    public string? Default { get; init; }

    /// <summary>Target record type of a <c>ref</c> field (for example
    /// <c>Person</c>, <c>Visitor</c>, <c>Building</c>).</summary>
    [JsonPropertyName("refType")]
    public string? RefType { get; init; }

    /// <summary>Sibling field that drives a cascading select's options.</summary>
    [JsonPropertyName("dependsOn")]
    public string? DependsOn { get; init; }

    /// <summary>Per-parent option sets for cascading selects, keyed by the
    /// parent field's current value.</summary>
    [JsonPropertyName("optionsBy")]
    public Dictionary<string, List<string>>? OptionsBy { get; init; }

    /// <summary>Label shown next to the field; falls back to the name.</summary>
    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(Label) ? Name : Label;

    /// <summary>Unrecognized backend properties, preserved verbatim (for
    /// example server-provided display styles) across edits.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
