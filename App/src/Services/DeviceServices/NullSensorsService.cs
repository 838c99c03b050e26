using System;

namespace App.Services.DeviceServices;

/// <summary>
/// No-op <see cref="ISensorsService"/> used by the Avalonia build and as
/// the design-time / fallback implementation. All <c>Start*</c> calls
/// are silently ignored.
/// </summary>
public sealed class NullSensorsService : ISensorsService
{
    /// <inheritdoc />
    public bool IsAccelerometerSupported => false;

    /// <inheritdoc />
    public bool IsGyroscopeSupported => false;

    /// <inheritdoc />
    public bool IsCompassSupported => false;

    /// <inheritdoc />
    public void StartAccelerometer(Action<SensorReading> onReading) { }

    /// <inheritdoc />
    public void StopAccelerometer() { }

    /// <inheritdoc />
    public void StartGyroscope(Action<SensorReading> onReading) { }

    /// <inheritdoc />
    public void StopGyroscope() { }

    /// <inheritdoc />
    public void StartCompass(Action<CompassReading> onReading) { }

    /// <inheritdoc />
    public void StopCompass() { }

    /// <inheritdoc />
    public BatteryInfo GetBatteryInfo()
        => new(0, BatteryState.Unknown, BatteryPowerSource.Unknown);

    /// <inheritdoc />
    public ConnectivityInfo GetConnectivity()
        => new(false, "Unknown");
}
