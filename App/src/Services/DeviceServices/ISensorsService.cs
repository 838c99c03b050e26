using System;

namespace App.Services.DeviceServices;

/// <summary>
/// Motion, orientation, battery, and connectivity sensors. Lower-priority
/// surface — accelerometer threshold flagging (e.g. "drop the pallet") and
/// shake-gesture patterns are the realistic WMS use cases.
/// </summary>
public interface ISensorsService
{
    bool IsAccelerometerSupported { get; }
    bool IsGyroscopeSupported { get; }
    bool IsCompassSupported { get; }

    /// <summary>
    /// Readings arrive through the callback until the matching Stop call; pair each Start with
    /// Stop.
    /// </summary>
    void StartAccelerometer(Action<SensorReading> onReading);

    void StopAccelerometer();

    void StartGyroscope(Action<SensorReading> onReading);

    void StopGyroscope();

    /// <summary>
    /// Compass uses its own reading type, unlike accelerometer and gyroscope.
    /// </summary>
    void StartCompass(Action<CompassReading> onReading);

    void StopCompass();

    /// <summary>
    /// Battery and connectivity are polled snapshots rather than streamed callbacks.
    /// </summary>
    BatteryInfo GetBatteryInfo();

    ConnectivityInfo GetConnectivity();
}
