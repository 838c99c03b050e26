using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Models;

/// <summary>Which catalogue entity an editor page works on.</summary>
public enum CatalogEntityKind
{
    Vendor,
    Category,
}

/// <summary>A vendor of the product catalogue; Code is its key.</summary>
public class CatalogVendor
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("website")]
    public string? Website { get; set; }

    /// <summary>The logo's URL.</summary>
    [JsonPropertyName("logo")]
    public string? Logo { get; set; }

    [JsonPropertyName("published")]
    public bool Published { get; set; }
}

/// <summary>A product category of the catalogue; Code is its key.</summary>
public class CatalogCategory
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>The category picture's URL.</summary>
    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("published")]
    public bool Published { get; set; }
}

/// <summary>
/// A sellable catalogue entry. MajorCategory is Product, Accessory, Lock or Service; a product
/// lists what fits it (AccessoryCodes), an accessory or lock what it fits (FitsProductCodes).
/// Edited in place and written back whole, so unknown fields are kept.
/// </summary>
public class CatalogProduct
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("published")]
    public bool Published { get; set; }

    [JsonPropertyName("majorCategory")]
    public string? MajorCategory { get; set; }

    [JsonPropertyName("fitsProductCodes")]
    public ObservableCollection<string>? FitsProductCodes { get; set; }

    [JsonPropertyName("accessoryCodes")]
    public ObservableCollection<string>? AccessoryCodes { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtraFields { get; set; } = new();
}
