namespace App.Services.DeviceServices;

/// <summary>
/// No-op camera service for platforms without camera support.
/// </summary>
public sealed class NullCameraService : ICameraService
{
    public bool IsSupported => false;

    /// <summary>
    /// Always completes with null, so callers must treat null as no photo.
    /// </summary>
    public Task<byte[]?> CapturePhotoAsync(bool showIdCardOverlay = false, CancellationToken ct = default)
        => Task.FromResult<byte[]?>(null);
}
