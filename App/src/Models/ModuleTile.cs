using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using App.Localization;

namespace App.Models;

/// <summary>
/// Value and Value2 stay null when the module has no count. Zero is a real count, so HasValue stays
/// true for it.
/// </summary>
public record ModuleTile(
    string Id,
    string Title,
    string Icon,
    string TileType,
    bool Enabled,
    int Badge,
    int? Value = null,
    int? Value2 = null,
    string? CurrentStatus = null,
    string? ExtraText = null,
    string? ValueLabel = null,
    string? Value2Label = null
) : IDashboardCard
{
    public bool IsAdd => TileType == "add";
    /// <summary>
    /// Zero or a negative badge hides the badge.
    /// </summary>
    public bool HasBadge => Badge > 0;
    public bool HasValue => Value != null;

    /// <summary>Localized title lookup — falls back to English if no translation exists.</summary>
    public string DisplayTitle => LocalizedTitle(Id, Title);

    /// <summary>
    /// Internal static, so a title can be localized without a tile. Id "floorplan" looks up
    /// "Module_floorplan_Title".
    /// </summary>
    internal static string LocalizedTitle(string id, string englishTitle)
        => Localized($"Module_{id}_Title", englishTitle);

    /// <summary>
    /// The key comes from Id, and a null English label yields null without any lookup.
    /// </summary>
    public string? DisplayValueLabel => ValueLabel != null
        ? Localized($"Module_{Id}_ValueLabel", ValueLabel)
        : null;

    public string? DisplayValue2Label => Value2Label != null
        ? Localized($"Module_{Id}_Value2Label", Value2Label)
        : null;

    /// <summary>
    /// A real translation that starts and ends with '!' is also treated as missing and replaced by
    /// the fallback.
    /// </summary>
    private static string Localized(string key, string fallback)
    {
        // The lookup runs on every getter read, so a language change shows on the next read.
        var v = Localizer.Instance[key];
        // Localizer returns "!Key!" for unknown keys → use English fallback
        return v.StartsWith('!') && v.EndsWith('!') ? fallback : v;
    }

    // ── Widget card display properties ────────────────────────────────────────

    /// <summary>True for module IDs that navigate without a data endpoint (rendered as NavCard).</summary>
    public bool IsNavOnly => Id is "myProfile" or "floorplan" or "userManagement"
                                 or "productManager" or "deviceManager" or "hardwareTest"
                                 or "dataManager" or "debugLog";

    /// <summary>True when this tile carries an operational count worth showing.</summary>
    public bool HasValueLabel => !string.IsNullOrEmpty(ValueLabel);

    /// <summary>Secondary label: ExtraText first, then status string.</summary>
    public string DisplaySubtitle => ExtraText ?? CurrentStatus ?? "";

    /// <summary>True when there is a secondary line to show in the widget body.</summary>
    public bool HasSubtitle => !string.IsNullOrEmpty(DisplaySubtitle);

    /// <summary>Value number, else the subtitle, else a dash.</summary>
    public string PrimaryDisplayValue =>
        Value?.ToString()
        ?? (string.IsNullOrWhiteSpace(DisplaySubtitle) ? "—" : DisplaySubtitle);

    /// <summary>Maps the icon string to a MaterialIconKind enum value.</summary>
    public MaterialIconKind IconKind => Icon switch
    {
        "profile"      => MaterialIconKind.Person,
        "management"   => MaterialIconKind.AccountGroup,
        "bell"         => MaterialIconKind.Bell,
        "camera"       => MaterialIconKind.Camera,
        "people"       => MaterialIconKind.AccountMultiple,
        "user"         => MaterialIconKind.AccountCircle,
        "thermometer"  => MaterialIconKind.Thermometer,
        "store"        => MaterialIconKind.Store,
        "gate"         => MaterialIconKind.Gate,
        "layers"       => MaterialIconKind.Layers,
        "floorplan"    => MaterialIconKind.FloorPlan,
        "inbox"        => MaterialIconKind.Inbox,
        "box"          => MaterialIconKind.PackageVariant,
        "bullets"      => MaterialIconKind.Bullets,
        "key"          => MaterialIconKind.Key,
        "cart"         => MaterialIconKind.Cart,
        "chart"        => MaterialIconKind.ChartBar,
        "file"         => MaterialIconKind.File,
        "car"          => MaterialIconKind.Car,
        "lock"         => MaterialIconKind.Lock,
        "safe"         => MaterialIconKind.Safe,
        "movie"        => MaterialIconKind.Movie,
        "display"      => MaterialIconKind.Monitor,
        "users"        => MaterialIconKind.AccountGroup,
        "device"       => MaterialIconKind.Devices,
        "hardware"     => MaterialIconKind.Chip,
        "ticket"       => MaterialIconKind.Ticket,
        "database"     => MaterialIconKind.Database,
        "plus"         => MaterialIconKind.Plus,
        _              => MaterialIconKind.ViewDashboard
    };
}
