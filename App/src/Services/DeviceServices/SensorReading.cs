using System;

namespace App.Services.DeviceServices;

/// <summary>
/// One accelerometer sample, per axis.
/// </summary>
public record struct SensorReading(double X, double Y, double Z, DateTimeOffset Timestamp);

/// <summary>
/// One heading sample. <c>HeadingTrueNorth</c> is <c>null</c> when no true-north
/// heading is available.
/// </summary>
public record struct CompassReading(
    double HeadingMagneticNorth,
    double? HeadingTrueNorth,
    DateTimeOffset Timestamp);
