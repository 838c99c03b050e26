using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels;

/// <summary>
/// ViewModel for a single device detail page
/// </summary>
public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// Anchored at both ends, so only six hex digits with an optional leading '#' pass; "#abc" and
    /// "#aabbccdd" fail.
    /// </summary>
    static readonly Regex _hexSeed = new("^#?[0-9a-fA-F]{6}$", RegexOptions.Compiled);
    /// <summary>
    /// Reads property names in any case and writes them camelCase.
    /// </summary>
    static readonly JsonSerializerOptions _patchJson = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Matches by Id alone, not by instance.
    /// </summary>
    private bool IsBaselineZone(ZoneInfo z) => z.Id == _baselineZoneId;

    /// <summary>Picker entry that stands for "no template": applying it resets to the default.</summary>
    private const string ResetSentinelId = "__reset__";
    /// <summary>The "Platform default" logo entry; it is never sent to the server.</summary>
    private const string DefaultLogoId = "__default__";
    private const string Design3DLogTag = "Device3D";
    private const double SignageLatMin = -90, SignageLatMax = 90, SignageLonMin = -180, SignageLonMax = 180;
    private const string KioskLaunchToolTip = "Enter kiosk mode";
    private const string KioskLaunchUnsettledToolTip = "Enter kiosk mode — pick the kiosk product first";

    // Shared with the Devices page and the pages opened from here (linked devices).
    private readonly List<DeviceRecord> _allDevices;
    private readonly List<Store> _allStores;
    private readonly Dictionary<string, List<ZoneInfo>> _zonesByStore;

    // Server-read baselines the dirty checks compare against.
    private string? _baselineStoreId;
    private string? _baselineZoneId;
    private string? _baselineUiTemplateId;
    private string? _baselineLogoId;
    private string? _baselineSeedColor;
    private bool _baselineVibrationEnabled;
    private int _baselineVibrationSensitivity;
    private bool _baselineTwoFactor;

    private KioskKind? _kioskProductPick;
    /// <summary>The product is known, from the pick, the registry or the type.</summary>
    public bool IsKioskProductCertain => KioskProduct is not null;

    private bool _initializingStoreZone;
    private bool _design3DLoadStarted;
    private bool _signageLoadStarted;
    private bool _conciergeLoadStarted;
    private bool _visitationLoadStarted;
    private CancellationTokenSource? _nfcWriteCts;
    private IReadOnlyList<HeaderAction>? _headerActions;
    private HeaderAction? _enterKioskAction;
    private SignageScreen? _seededScreen;
    private string? _seededPlaylistId;
    private VisitationPolicy? _currentVisitationPolicy;
    private List<SignagePlaylist>? _conciergePlaylists;
    private string? _selectLayoutAfterRefresh;

    /// <summary>The scheme the typed seed would give; its accents fill the swatch strip.</summary>
    [ObservableProperty] private DesignPreviewResponse? _designPreviewResponse;

    partial void OnDesignPreviewResponseChanged(DesignPreviewResponse? value)
    {
        if (value is not null) new PreviewSwatchLoader { Owner = this, preview = value }.RefreshPreviewSwatches();
    }

    /// <summary>Installs a loaded logo catalog and applied design into the picker.</summary>
    private void ApplyDesignToControls(List<DesignLogo> logos, AppliedDesignResponse? applied) =>
        new DesignApplyState { Owner = this, logos = logos, applied = applied }.ApplyDesignLogos();
}
