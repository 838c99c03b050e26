/*
 * Holds bindable state for the device detail view: flags, messages, progress values and a QR
 * bitmap for design errors, NFC writing, history loading and saving, enrollment, firmware updates
 * and safe settings. The CommunityToolkit source generator turns each [ObservableProperty] field
 * into a public property that raises change notifications when its value changes.
 */
using System;
using App.Models;
using App.Navigation;
using App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

public partial class DeviceDetailViewModel : ObservableObject, IConciergeContentHost, IRoutable, ISignalRPatchable, IHeaderActionHost, IAutoSaveHost, IHasUnsavedEdits
{
    /// <summary>
    /// The generator names each property by dropping the leading underscore and capitalising, so
    /// this field becomes IsDesign3DError; bindings must use that generated name.
    /// </summary>
    [ObservableProperty]
    private bool _isDesign3DError;

    [ObservableProperty]
    private Bitmap? _dppQrCode;

    [ObservableProperty]
    private bool _isWritingNfc;

    [ObservableProperty]
    private string? _nfcStatusMessage;

    [ObservableProperty]
    private bool _isLoadingHistory;

    [ObservableProperty]
    private string? _historyError;

    [ObservableProperty]
    private bool _isLoggingService;

    [ObservableProperty]
    private bool _isSavingHistory;

    [ObservableProperty]
    private string? _historyStatusMessage;

    [ObservableProperty]
    private HistoryTypeOption _selectedHistoryType;

    [ObservableProperty]
    private bool _isSafeLoading;

    [ObservableProperty]
    private bool _isEnrolling;

    [ObservableProperty]
    private double _enrollProgress;

    /// <summary>
    /// Nullable, so bindings to Firmware must handle no value being set.
    /// </summary>
    [ObservableProperty]
    private SafeFirmware? _firmware;

    [ObservableProperty]
    private bool _isUpdatingFirmware;

    [ObservableProperty]
    private double _firmwareProgress;

    [ObservableProperty]
    private bool _isVibrationEditable;

    /// <summary>
    /// Shares a generated property-changed notification with each other field here, so views update
    /// when it is assigned through the property.
    /// </summary>
    [ObservableProperty]
    private string? _vibrationUnavailable;

    [ObservableProperty]
    private bool _twoFactorEnabled;

    [ObservableProperty]
    private bool _isSafeSettingsEditable;

    [ObservableProperty]
    private string? _safeSettingsUnavailable;

    [ObservableProperty]
    private string? _safeStatusMessage;
}
