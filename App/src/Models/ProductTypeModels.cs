/*
 * Models a product-catalogue device type for System.Text.Json, with JsonPropertyName fixing each
 * wire name. ProductType holds plain fields, list fields, free-form JSON schemas and a nested
 * ProductPassport, which nests one Dpp class per passport section. Every class here carries a
 * JsonExtensionData dictionary. On deserialization, any property that matches no declared member
 * lands in it, and on serialization it is written back beside the declared ones. A read, edit and
 * save round trip therefore keeps unknown fields at every depth. List fields are
 * ObservableCollection, so in-place adds and removes raise change notifications.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>
/// A device type of the product catalogue, read whole from deviceTypes/{type}/full and written
/// back whole. Fields this client does not know are kept in ExtraFields so a save returns them.
/// </summary>
public class ProductType
{
    /// <summary>
    /// Nullable strings stay null when the JSON lacks the property or sends null, so callers must
    /// handle null, not just empty text.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("deviceType")]
    public string? DeviceType { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("vendor")]
    public string? Vendor { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("deviceClass")]
    public string? DeviceClass { get; set; }

    [JsonPropertyName("productLine")]
    public string? ProductLine { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }

    /// <summary>
    /// A missing published property reads as false, and a JSON null here fails deserialization,
    /// since bool has no null state.
    /// </summary>
    [JsonPropertyName("published")]
    public bool Published { get; set; }

    /// <summary>
    /// Nullable, so an absent warranty stays distinct from zero months.
    /// </summary>
    [JsonPropertyName("warrantyMonths")]
    public int? WarrantyMonths { get; set; }

    /// <summary>
    /// Null when the property is absent or null in the JSON; an empty array gives an empty
    /// collection instead.
    /// </summary>
    [JsonPropertyName("certifications")]
    public ObservableCollection<string>? Certifications { get; set; }

    [JsonPropertyName("manuals")]
    public ObservableCollection<ManualLink>? Manuals { get; set; }

    /// <summary>
    /// Held as a mutable JsonNode, so schema content of any shape survives without a typed model
    /// and can be edited in place.
    /// </summary>
    [JsonPropertyName("deviceSchema")]
    public JsonNode? DeviceSchema { get; set; }

    [JsonPropertyName("deviceUiSchema")]
    public JsonNode? DeviceUiSchema { get; set; }

    [JsonPropertyName("dataExample")]
    public JsonNode? DataExample { get; set; }

    [JsonPropertyName("deviceScriptTriggers")]
    public ObservableCollection<string>? DeviceScriptTriggers { get; set; }

    /// <summary>Script text by trigger name.</summary>
    [JsonPropertyName("deviceScripts")]
    public Dictionary<string, string>? DeviceScripts { get; set; }

    /// <summary>
    /// Null when the device type has no passport.
    /// </summary>
    [JsonPropertyName("productPassport")]
    public ProductPassport? ProductPassport { get; set; }

    /// <summary>
    /// Starts as an empty dictionary, so reading it needs no null check unless code assigns null.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();

    /// <summary>A shallow copy that carries the given extra fields instead of these.</summary>
    public ProductType WithExtraFields(Dictionary<string, JsonElement> extraFields)
    {
        // MemberwiseClone copies references, so the copy shares the original's collections, JSON
        // nodes and passport. Changing Certifications in place on one shows on the other.
        var copy = (ProductType)MemberwiseClone();
        // The given dictionary is stored itself, not copied, so later changes to it also show on
        // the copy.
        copy.ExtraFields = extraFields;
        return copy;
    }
}

/// <summary>A manual linked from a device type.</summary>
public class ManualLink
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

/// <summary>The Digital Product Passport of a device type.</summary>
public class ProductPassport
{
    /// <summary>
    /// A section whose JSON shape differs from the declared one fails deserialization of the whole
    /// ProductType. Examples are an array where an object is declared, or an object where a
    /// collection is declared.
    /// </summary>
    [JsonPropertyName("productIdentification")]
    public DppProductIdentification? ProductIdentification { get; set; }

    [JsonPropertyName("materialComposition")]
    public DppMaterialComposition? MaterialComposition { get; set; }

    [JsonPropertyName("environmentalImpact")]
    public ObservableCollection<DppEnvironmentalImpact>? EnvironmentalImpact { get; set; }

    [JsonPropertyName("productLifespan")]
    public DppProductLifespan? ProductLifespan { get; set; }

    [JsonPropertyName("productDocumentation")]
    public ObservableCollection<DppDocument>? ProductDocumentation { get; set; }

    [JsonPropertyName("endOfLifeOptions")]
    public ObservableCollection<DppEndOfLifeOption>? EndOfLifeOptions { get; set; }

    [JsonPropertyName("supplyChainInformation")]
    public DppSupplyChain? SupplyChainInformation { get; set; }

    [JsonPropertyName("complianceAndCertifications")]
    public DppCompliance? ComplianceAndCertifications { get; set; }

    [JsonPropertyName("digitalMetadata")]
    public DppDigitalMetadata? DigitalMetadata { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

/// <summary>
/// Sku and Ean are strings, so codes with leading zeros keep them as long as they arrive as JSON
/// strings.
/// </summary>
public class DppProductIdentification
{
    [JsonPropertyName("productName")]
    public string? ProductName { get; set; }

    [JsonPropertyName("brand")]
    public string? Brand { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("ean")]
    public string? Ean { get; set; }

    [JsonPropertyName("manufacturer")]
    public DppManufacturer? Manufacturer { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppManufacturer
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("manufacturerID")]
    public string? ManufacturerID { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppMaterialComposition
{
    [JsonPropertyName("materialList")]
    public ObservableCollection<DppMaterial>? MaterialList { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppMaterial
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>Share of the product, in percent.</summary>
    [JsonPropertyName("proportion")]
    public double? Proportion { get; set; }

    /// <summary>
    /// A single string; this model does not split it into separate substances.
    /// </summary>
    [JsonPropertyName("hazardousSubstances")]
    public string? HazardousSubstances { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppEnvironmentalImpact
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// A string here, while DppMeasure uses double. Under default serializer options, numbers for
    /// this field must arrive as JSON strings.
    /// </summary>
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

/// <summary>
/// Separate from ProductType.WarrantyMonths; nothing in these classes keeps the two warranty values
/// in step.
/// </summary>
public class DppProductLifespan
{
    [JsonPropertyName("expectedLifespan")]
    public DppMeasure? ExpectedLifespan { get; set; }

    [JsonPropertyName("warrantyInformation")]
    public DppMeasure? WarrantyInformation { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

/// <summary>A quantity with its unit; a lifespan uses Value, a warranty Duration.</summary>
public class DppMeasure
{
    /// <summary>
    /// Doubles keep fractional amounts such as 2.5. A JSON string here fails deserialization under
    /// default options.
    /// </summary>
    [JsonPropertyName("value")]
    public double? Value { get; set; }

    [JsonPropertyName("duration")]
    public double? Duration { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

/// <summary>A document of the passport (manual, data sheet, certificate …).</summary>
public class DppDocument
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("language")]
    public string? Language { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppEndOfLifeOption
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppSupplyChain
{
    /// <summary>
    /// A list of supplier entries, while LogisticsData beside it is one free-text field.
    /// </summary>
    [JsonPropertyName("supplierDetails")]
    public ObservableCollection<DppSupplier>? SupplierDetails { get; set; }

    [JsonPropertyName("logisticsData")]
    public string? LogisticsData { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppSupplier
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("certificationStatus")]
    public string? CertificationStatus { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppCompliance
{
    /// <summary>
    /// Both lists share DppNamedItem, which declares both name fields. Each entry carries whichever
    /// name the JSON sent, and the other stays null.
    /// </summary>
    [JsonPropertyName("regulatoryCompliance")]
    public ObservableCollection<DppNamedItem>? RegulatoryCompliance { get; set; }

    [JsonPropertyName("qualityCertifications")]
    public ObservableCollection<DppNamedItem>? QualityCertifications { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

/// <summary>A compliance or certification entry; which name applies depends on its list.</summary>
public class DppNamedItem
{
    [JsonPropertyName("complianceName")]
    public string? ComplianceName { get; set; }

    [JsonPropertyName("certificationName")]
    public string? CertificationName { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}

public class DppDigitalMetadata
{
    /// <summary>
    /// Three free-text fields; none is parsed or checked by this class.
    /// </summary>
    [JsonPropertyName("dataStandards")]
    public string? DataStandards { get; set; }

    [JsonPropertyName("interoperability")]
    public string? Interoperability { get; set; }

    [JsonPropertyName("updatesAndVersionControl")]
    public string? UpdatesAndVersionControl { get; set; }

    /// <summary>
    /// Unknown metadata properties gather here and are written back on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}
