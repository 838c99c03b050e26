using System;

namespace App.Services.DeviceServices;

/// <summary>No-op <see cref="IHapticsService"/>.</summary>
public sealed class NullHapticsService : IHapticsService
{
    /// <inheritdoc />
    public bool IsSupported => false;

    /// <inheritdoc />
    public void PerformClick() { }

    /// <inheritdoc />
    public void PerformLongPress() { }

    /// <inheritdoc />
    public void Vibrate(TimeSpan duration) { }

    /// <inheritdoc />
    public void Cancel() { }
}
