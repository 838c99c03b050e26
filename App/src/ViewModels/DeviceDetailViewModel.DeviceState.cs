/*
 * Holds the observable state behind the device detail screen: live status flags, forced-state and
 * connect progress, the connection string, kiosk screen registration, delete confirmation and a 3D
 * design preview. The CommunityToolkit generator turns each annotated field into a public property
 * that raises change notification. Its NotifyPropertyChangedFor and NotifyCanExecuteChangedFor
 * attributes also refresh dependent properties and command availability when the field changes.
 */
using App.Models;
using App.Navigation;
using App.Services;
using App.Services.Floorplan;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class DeviceDetailViewModel : ObservableObject,
    IConciergeContentHost,
    IRoutable,
    ISignalRPatchable,
    IHeaderActionHost,
    IAutoSaveHost,
    IHasUnsavedEdits
{
    [ObservableProperty]
    private bool _isCurrentlyOffline;

    [ObservableProperty]
    private bool _isCurrentlyError;

    [ObservableProperty]
    private bool _isCurrentlyMaintenance;

    [ObservableProperty]
    private bool _isCurrentlyNotConnected;

    [ObservableProperty]
    private bool _isForceStateLoading;

    [ObservableProperty]
    private string? _forceStateError;

    /// <summary>
    /// CanConnect depends on both this flag and IsConnecting, so each of them raises its change
    /// notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    private bool _isConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    private bool _isConnecting;

    [ObservableProperty]
    private string? _connectError;

    [ObservableProperty]
    private string? _ioTIdentity;

    /// <summary>
    /// The masked and presence properties derive from this value, so they are re-raised whenever
    /// the string is replaced or cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaskedConnectionString))]
    [NotifyPropertyChangedFor(nameof(HasConnectionString))]
    private string? _connectionString;

    [ObservableProperty]
    private string? _connectionStringStatus;

    [ObservableProperty]
    private string? _currentStatusRaw;

    [ObservableProperty]
    private bool _isCurrentlyAuto;

    [ObservableProperty]
    private bool _isSignageScreen;

    [ObservableProperty]
    private bool _isConciergeKiosk;

    /// <summary>
    /// Every kiosk-derived property and the three kiosk commands hang off this registration. A new
    /// property that reads it needs its own attribute here, or bindings keep showing the old value
    /// after the registration changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsKiosk))]
    [NotifyPropertyChangedFor(nameof(KioskProduct))]
    [NotifyPropertyChangedFor(nameof(ResolvedKioskProduct))]
    [NotifyPropertyChangedFor(nameof(SelectedKioskProduct))]
    [NotifyPropertyChangedFor(nameof(IsKioskProductCertain))]
    [NotifyPropertyChangedFor(nameof(KioskProductNote))]
    [NotifyPropertyChangedFor(nameof(KioskProductWarning))]
    [NotifyPropertyChangedFor(nameof(KioskUrl))]
    [NotifyPropertyChangedFor(nameof(HasKioskUrl))]
    [NotifyPropertyChangedFor(nameof(CanEnterKiosk))]
    [NotifyPropertyChangedFor(nameof(ShowsKioskLaunch))]
    [NotifyPropertyChangedFor(nameof(KioskEnterHint))]
    [NotifyCanExecuteChangedFor(nameof(EnterKioskCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyKioskUrlCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenKioskUrlInBrowserCommand))]
    private SignageScreen? _registeredScreen;

    /// <summary>
    /// A registry lookup failure affects only the warning text, not the rest of the kiosk state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KioskProductWarning))]
    private string? _screenRegistryError;

    [ObservableProperty]
    private bool _isConfirmingDelete;

    [ObservableProperty]
    private bool _isDeleting;

    [ObservableProperty]
    private string? _deleteError;

    [ObservableProperty]
    private string? _kioskUrlStatus;

    /// <summary>
    /// The message visibility depends on both the loading flag and the message text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDesign3DMessage))]
    private bool _isDesign3DLoading;

    /// <summary>
    /// Assigning or clearing the mesh is what toggles HasDesign3D.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDesign3D))]
    private DeviceMeshGeometry? _design3DGeometry;

    [ObservableProperty]
    private string? _design3DSummary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDesign3DMessage))]
    private string? _design3DMessage;

    [ObservableProperty]
    private string? _design3DHint;
}
