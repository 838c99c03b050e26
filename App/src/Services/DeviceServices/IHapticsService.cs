using System;

namespace App.Services.DeviceServices;

/// <summary>
/// Haptic feedback and vibration. Used for EN execution confirmation, scan
/// acknowledgement, warning alerts. Design principle #4: glance-worthy at distance.
/// </summary>
public interface IHapticsService
{
    /// <summary>
    /// Callers should check this before calling the feedback methods on devices without haptics.
    /// </summary>
    bool IsSupported { get; }

    void PerformClick();

    void PerformLongPress();

    /// <summary>
    /// Duration-based vibration, distinct from the short click and long-press patterns.
    /// </summary>
    void Vibrate(TimeSpan duration);

    void Cancel();
}
