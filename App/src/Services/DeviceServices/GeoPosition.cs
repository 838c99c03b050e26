using System;

namespace App.Services.DeviceServices;

/// <summary>
/// A timestamped device position in a platform-neutral shape.
/// </summary>
public record struct GeoPosition(
    double Latitude,
    double Longitude,
    double? Altitude,
    double? Accuracy,
    DateTimeOffset Timestamp);
