/*
 * Builds a display description of a product's floorplan design from an optional JSON block.
 * FloorplanDesign.Check validates the block, and the result selects one of three outcomes: no
 * design, a refused design that reports the check's problem, or a localized summary of size,
 * mount, model and size basis together with a thumbnail spec.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using App.Localization;
using App.Services.Floorplan;

namespace App.ViewModels;

public sealed record ProductDesignDescription(
    FloorplanDesignCheck Check,
    bool HasDesign,
    bool IsRefused,
    string Summary,
    DesignThumbnailSpec Thumbnail)
{
    public static ProductDesignDescription Of(JsonElement? block, string deviceType, string name, string category)
    {
        // Null and Undefined JSON values reach the check as null, so they count as an absent
        // block.
        var check = FloorplanDesign.Check(block.HasValue && block.Value.ValueKind != JsonValueKind.Null && block.Value.ValueKind != JsonValueKind.Undefined
            ? block
            : null, deviceType, name, category);
        // Without a block, the check result is still kept, but the summary uses the 0.4 default
        // and the default thumbnail box.
        if (!block.HasValue || block.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return new ProductDesignDescription(check, false, false,
                F("ProductDesign_Summary_None", 0.4), DesignThumbnailSpec.DefaultBox);
        if (!check.IsValid)
            return new ProductDesignDescription(check, true, true,
                F("ProductDesign_Summary_Refused", check.Problem!), DesignThumbnailSpec.DefaultBox);

        var asset = check.Asset!;
        var design = FloorplanDesign.FromBlock(block);
        // Each axis falls back separately: a missing design width with an asset box W of 0.6 gives
        // 0.6, and with no box at all it gives 0.4.
        var width = design.Width ?? asset.Box?.W ?? 0.4;
        var depth = design.Depth ?? asset.Box?.D ?? 0.4;
        var height = design.Height ?? asset.Box?.H ?? 0.4;

        var parts = new List<string>
        {
            F("ProductDesign_Summary_Size", width, depth, height),
            MountText(design.Mount),
        };
        if (design.HasModel) parts.Add(L("ProductDesign_Summary_Model"));
        var basis = BasisText(asset.SizeBasis);
        if (basis != null) parts.Add(basis);

        var thumbnail = new DesignThumbnailSpec(width, depth, height, asset.Shape, design.HasModel, asset.Color, false)
        {
            ModelBase64 = design.ModelBase64,
        };
        return new ProductDesignDescription(check, true, false, string.Join(", ", parts), thumbnail);
    }

    /// <summary>
    /// Any mount other than "wall" or "ceiling", including an empty one, is summarized as floor.
    /// </summary>
    static string MountText(string mount) => mount switch
    {
        "wall" => L("ProductDesign_Summary_MountWall"),
        "ceiling" => L("ProductDesign_Summary_MountCeiling"),
        _ => L("ProductDesign_Summary_MountFloor"),
    };

    static string? BasisText(string? basis) => basis switch
    {
        "datasheet" => L("ProductDesign_Summary_BasisDatasheet"),
        "web" => L("ProductDesign_Summary_BasisWeb"),
        "estimate" => L("ProductDesign_Summary_BasisEstimate"),
        _ => null,
    };

    static string L(string key) => Localizer.Instance[key];

    static string F(string key, params object[] args) => Localizer.Instance.Format(key, args);
}

public sealed record DesignChoice(string Text, System.Windows.Input.ICommand Choose);
