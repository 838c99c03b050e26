/*
 * Display rows that wrap catalog model objects for vendor, category and product lists, plus a flat
 * document entry. Each wrapper receives its model at initialisation and reads through to it,
 * adding derived text. That text includes a title that falls back from Title to Code to
 * "(unnamed)", count and link labels, and, for documents, an icon and a subtitle. All computed
 * properties are expression-bodied or getters, so they are re-evaluated on every read.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using App.Models;
using Material.Icons;

namespace App.ViewModels
{
// Thin wrappers that add a Title fallback on top of the model types.

public class CatalogVendorRow
{
    public CatalogVendor Model { get; init; } = new();
    public int ProductCount { get; init; }
    /// <summary>
    /// Whitespace-only titles count as missing: Title "  " with Code "V12" shows "V12", and with no
    /// Code it shows "(unnamed)".
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(Model.Title) ? Model.Title : (Model.Code ?? "(unnamed)");
    public string? Code => Model.Code;
    public string? Description => Model.Description;
    public bool Published => Model.Published;
    public string CountLabel => $"{ProductCount} products";
}

public class CatalogCategoryRow
{
    public CatalogCategory Model { get; init; } = new();
    /// <summary>
    /// Supplied by whoever builds the row; this class never counts products itself, so the label
    /// reflects only the value given at initialisation.
    /// </summary>
    public int ProductCount { get; init; }
    public string Title => !string.IsNullOrWhiteSpace(Model.Title) ? Model.Title : (Model.Code ?? "(unnamed)");
    public string? Code => Model.Code;
    public string? Description => Model.Description;
    public bool Published => Model.Published;
    public string CountLabel => $"{ProductCount} products";
}

public class CatalogProductRow
{
    public CatalogProduct Model { get; init; } = new();
    public string Title => !string.IsNullOrWhiteSpace(Model.Title) ? Model.Title : (Model.Code ?? "(unnamed)");
    public string? Code => Model.Code;
    public bool Published => Model.Published;

    /// <summary>The "Kind" of product, taken from MajorCategory
    /// ("Product"/"Accessory"/"Lock"/"Service"), or a "Product" fallback
    /// when it is not set.</summary>
    public string MajorCategory =>
        !string.IsNullOrWhiteSpace(Model.MajorCategory) ? Model.MajorCategory.Trim() : "Product";

    /// <summary>Operator-facing label for the row's links button.
    /// "{N} accessories" for Products, "{N} products" for
    /// Accessories/Locks, and empty for Services.</summary>
    public string LinkLabel
    {
        get
        {
            // Null becomes empty, and trimming plus lower-casing make " Lock " and "LOCK" both
            // take the first branch; anything unrecognised, including empty, falls through to the
            // accessory count.
            var major = (Model.MajorCategory ?? "").Trim().ToLowerInvariant();
            if (major == "accessory" || major == "lock")
            {
                // Accessories and locks count the product codes they fit, and a missing list
                // counts as zero.
                var n = Model.FitsProductCodes?.Count ?? 0;
                // Singular only for exactly one: 0 gives "0 products" and 3 gives "3 products".
                return n == 1 ? "1 product" : $"{n} products";
            }
            if (major == "service") return "";
            var n2 = Model.AccessoryCodes?.Count ?? 0;
            return n2 == 1 ? "1 accessory" : $"{n2} accessories";
        }
    }
}

public class CatalogDocument
{
    public string Kind { get; init; } = "Document";   // "Picture" | "Brochure" | "Manual" | "Document"
    public string Title { get; init; } = "";
    public string? Url { get; init; }
    public string Source { get; init; } = "Documentation";
    public string? Language { get; init; }
    public string? DeviceTypeKey { get; init; }
    public string? Category { get; init; }
    public string? Vendor { get; init; }
    public string ProductName { get; init; } = "";

    /// <summary>
    /// Matching is exact and case-sensitive, so "picture" or any unlisted kind gets the generic
    /// document icon.
    /// </summary>
    public MaterialIconKind Icon => Kind switch
    {
        "Picture"  => MaterialIconKind.ImageMultipleOutline,
        "Brochure" => MaterialIconKind.BookOpenPageVariantOutline,
        "Manual"   => MaterialIconKind.InformationOutline,
        _          => MaterialIconKind.FileDocumentOutline
    };

    /// <summary>
    /// Joins only the non-blank parts: Category "Locks" with no Vendor gives "Locks", and both
    /// blank give an empty string.
    /// </summary>
    public string ProductSubtitle => string.Join(" · ",
        new[] { Category, Vendor }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);
}
}
