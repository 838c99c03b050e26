using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>A standard's type-set as returned by the platform — the
/// read-only menu the Types browser offers (transport-foundation.md
/// §9). The server is the vocabulary's single source of truth
/// (`GET /control/types/sets`); this is a forward-compatible mirror —
/// unknown fields are ignored by the serializer, and every field has a
/// default so a sparsely-populated response still deserializes.</summary>
public record StandardTypeSet
{
    /// <summary>`multi_use_connection` | `single_use_qr` |
    /// `expiring_download` | `file_upload`.</summary>
    [JsonPropertyName("setId")]
    public string SetId { get; init; } = "";

    /// <summary>Human label.</summary>
    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    /// <summary>Extra sets the server will install along automatically
    /// (the `add` role rides `single_use_qr`).</summary>
    [JsonPropertyName("requires")]
    public List<string>? Requires { get; init; }

    /// <summary>The types in this set.</summary>
    [JsonPropertyName("types")]
    public List<StandardTypeSummary>? Types { get; init; }

    /// <summary>Every type in the set is installed already (UI hint; the
    /// server's install is idempotent regardless).</summary>
    [JsonIgnore]
    public bool FullyInstalled =>
        Types != null && Types.Count > 0 && Types.TrueForAll(t => t.Installed);

    /// <summary>The requires set ids rendered as labels — what the
    /// confirmation dialog names ("also installs: …"). Falls back to the
    /// raw ids until the sets response has arrived; ids that don't
    /// resolve (a platform set this build doesn't know) show as-is.</summary>
    [JsonIgnore]
    public List<string>? RequiresNames { get; init; }

    /// <summary>
    /// Caption for the confirmation dialog, derived only and never read from or written to JSON.
    /// Whether it shows is decided by Requires alone: a null or empty Requires gives "" (never
    /// null), even if RequiresNames is set. When Requires has entries, RequiresNames is used
    /// whenever it is non-null, and the raw ids only when it is null. For example, Requires ["x",
    /// "y"] with RequiresNames null gives "Also installs: x, y", and with RequiresNames ["X", "Y"]
    /// gives "Also installs: X, Y".
    /// </summary>
    [JsonIgnore] public string RequiresLabel =>
        Requires is { Count: > 0 }
            ? "Also installs: " + System.String.Join(", ", RequiresNames ?? Requires)
            : "";

    /// <summary>Button caption — "Install" until every type in the set is
    /// already installed (then "Installed", still clickable).</summary>
    [JsonIgnore] public string InstallLabel => FullyInstalled ? "Installed" : "Install";

    /// <summary>A one-line summary of the set's types.</summary>
    [JsonIgnore] public string TypesLabel =>
        Types is { Count: > 0 }
            ? System.String.Join("  ·  ", Types.ConvertAll(t => t.Heading))
            : "";
}

/// <summary>One type within a <see cref="StandardTypeSet"/>.</summary>
public record StandardTypeSummary
{
    /// <summary>Decamelized kind id (transport-foundation.md §8): what an
    /// access line carries in `kind:`, what the automation event-type
    /// field holds (`&lt;typeId&gt;.accessed`). Kind ids ARE access-type names
    /// with the role rule applied — there is no separate type-id concept.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>Human label.</summary>
    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    /// <summary>One-line gloss shown in the card.</summary>
    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    /// <summary>Already installed on this owner? The server's install is
    /// idempotent by key.</summary>
    [JsonPropertyName("installed")]
    public bool Installed { get; init; }

    /// <summary>`Label (id)` heading; a mono `kind: &lt;id&gt;` line renders
    /// below in the card.</summary>
    [JsonIgnore] public string Heading => $"{Label} ({Id})";
}

/// <summary>The install response: what was installed, and anything
/// skipped (nothing rides that yet — reserved for near-collision
/// refusals).</summary>
public record StandardTypeInstallResponse
{
    /// <summary>The set installed.</summary>
    [JsonPropertyName("setId")]
    public string? SetId { get; init; }

    /// <summary>Type ids created by this call.</summary>
    [JsonPropertyName("installed")]
    public List<string>? Installed { get; init; }

    /// <summary>Type ids that needed no install (already present).</summary>
    [JsonPropertyName("skipped")]
    public List<string>? Skipped { get; init; }
}

/// <summary>GET /control/types/sets.</summary>
public record StandardTypeSetsResponse
{
    /// <summary>The sets, in menu order.</summary>
    [JsonPropertyName("sets")]
    public List<StandardTypeSet>? Sets { get; init; }
}

/// <summary>One core (always-have) field of a kind's dependent set
/// (transport-foundation.md §11; wire-shapes.md "Kind registry").</summary>
public record KindCoreField
{
    /// <summary>The field path.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    /// <summary>Its format token (`email`, `integer`, …); "text" if
    /// absent.</summary>
    [JsonPropertyName("format")]
    public string Format { get; init; } = "text";

    /// <summary>Human label for the dependent-type chooser.</summary>
    [JsonPropertyName("label")]
    public string? Label { get; init; }

    /// <summary>Must the cited record carry this field?</summary>
    [JsonPropertyName("required")]
    public bool Required { get; init; }

    /// <summary>Allowed literals when the format is `enum`.</summary>
    [JsonPropertyName("enum")]
    public List<string>? Enum { get; init; }

    /// <summary>The dependency-supplied default, where one exists.</summary>
    [JsonPropertyName("default")]
    public string? Default { get; init; }
}

/// <summary>One record kind and its core (always-have) field set
/// (transport-foundation.md §8, §11).</summary>
public record KindInfo
{
    /// <summary>The kind id (an access-type name).</summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; init; } = "";

    /// <summary>A field that can serve as the record's title, if the
    /// publisher named one.</summary>
    [JsonPropertyName("titleField")]
    public string? TitleField { get; init; }

    /// <summary>The core fields a dependent type may name in `requires`.</summary>
    [JsonPropertyName("core")]
    public List<KindCoreField>? Core { get; init; }

    /// <summary>The core fields as a line, for the dependent-type chooser;
    /// empty when the kind has no core.</summary>
    [JsonIgnore]
    public string CoreSummary =>
        Core is { Count: > 0 }
            ? "Always has: " + System.String.Join(", ",
                Core.ConvertAll(f => System.String.IsNullOrWhiteSpace(f.Label) ? f.Name : f.Label))
            : "";

    /// <summary>The kind rendered as the chooser's noun —
    /// <c>Appointment</c> for the registered kind id <c>appointment</c>.</summary>
    [JsonIgnore] public string Label => DataVocabulary.KindLabel(Kind);
}

/// <summary>One format token (transport-foundation.md §11).</summary>
public record FormatInfo
{
    /// <summary>The format token, verbatim (`email`, `id_image`,
    /// `schema:PostalAddress`, …).</summary>
    [JsonPropertyName("format")]
    public string Format { get; init; } = "";

    /// <summary>The presentation widget name ("email", "image", "number"),
    /// or "" for plain text.</summary>
    [JsonPropertyName("widget")]
    public string? Widget { get; init; }
}

/// <summary>GET /control/vocabulary — the record-field vocabulary the
/// Types composer reads (transport-foundation.md §11). Authenticated,
/// but deliberately NOT audit-only: gating it would leave the composer
/// nothing to offer. Unknown fields are ignored.</summary>
public record VocabularyResponse
{
    /// <summary>The kind registry (an empty list is valid — the server's
    /// release ships kinds ahead of seeds).</summary>
    [JsonPropertyName("kinds")]
    public List<KindInfo>? Kinds { get; init; }

    /// <summary>The protected format tokens.</summary>
    [JsonPropertyName("formats")]
    public List<FormatInfo>? Formats { get; init; }
}
