using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reactive.Linq;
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
}
