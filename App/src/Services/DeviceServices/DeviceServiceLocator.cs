namespace App.Services.DeviceServices;

/// <summary>
/// The shared location for the device-service abstraction. The concrete
/// implementations are registered at startup; until they are, every service is a
/// no-op null implementation, so code depending on the abstraction is always usable.
/// </summary>
public static class DeviceServiceLocator
{
    /// <summary>
    /// Each field stays null until its getter first runs or Register sets it. A getter caches a new
    /// no-op instance, which a later Register then replaces. Callers that kept the earlier
    /// reference still hold the no-op one.
    /// </summary>
    private static ILocationService? _location;
    private static ISensorsService? _sensors;
    private static IHapticsService? _haptics;
    private static INfcService? _nfc;
    private static INfcIdCardService? _nfcIdCard;
    private static ICameraService? _camera;
    private static ITextRecognitionService? _textRecognition;

    /// <summary>Gets the registered location service, or a no-op <see cref="NullLocationService"/> when none is registered.</summary>
    public static ILocationService Location => _location ??= new NullLocationService();

    /// <summary>Gets the registered sensors service, or a no-op <see cref="NullSensorsService"/> when none is registered.</summary>
    public static ISensorsService Sensors => _sensors ??= new NullSensorsService();

    /// <summary>Gets the registered haptics service, or a no-op <see cref="NullHapticsService"/> when none is registered.</summary>
    public static IHapticsService Haptics => _haptics ??= new NullHapticsService();

    /// <summary>Gets the registered NDEF reader/writer, or a no-op <see cref="NullNfcService"/> when none is registered.</summary>
    public static INfcService Nfc => _nfc ??= new NullNfcService();

    /// <summary>Gets the registered ISO-DEP/APDU NFC service, or a no-op <see cref="NullNfcIdCardService"/> when none is registered.</summary>
    public static INfcIdCardService NfcIdCard => _nfcIdCard ??= new NullNfcIdCardService();

    /// <summary>Gets the registered camera capture service, or a no-op <see cref="NullCameraService"/> when none is registered.</summary>
    public static ICameraService Camera => _camera ??= new NullCameraService();

    /// <summary>Gets the registered text recognition service, or a no-op <see cref="NullTextRecognitionService"/> when none is registered.</summary>
    public static ITextRecognitionService TextRecognition => _textRecognition ??= new NullTextRecognitionService();

    /// <summary>
    /// Registers the concrete device-service implementations. A <c>null</c> argument
    /// leaves that abstraction on its current value.
    /// </summary>
    public static void Register(
        ILocationService? location = null,
        ISensorsService? sensors = null,
        IHapticsService? haptics = null,
        INfcService? nfc = null,
        INfcIdCardService? nfcIdCard = null,
        ICameraService? camera = null,
        ITextRecognitionService? textRecognition = null)
    {
        // A null argument is skipped, so Register can only install or replace a service and never
        // reset one to its no-op. Calling it again with some arguments leaves the other services
        // unchanged.
        if (location is not null) _location = location;
        if (sensors is not null)  _sensors = sensors;
        if (haptics is not null)  _haptics = haptics;
        if (nfc is not null)      _nfc = nfc;
        if (nfcIdCard is not null) _nfcIdCard = nfcIdCard;
        if (camera is not null)   _camera = camera;
        if (textRecognition is not null) _textRecognition = textRecognition;
    }
}
