namespace App.Services.DeviceServices;

/// <summary>Takes a photo with the device camera.</summary>
public interface ICameraService
{
    bool IsSupported { get; }

    /// <summary>
    /// The photo as encoded image bytes, or null when the user backed out.
    /// <paramref name="showIdCardOverlay"/> shows a card frame to line an ID card up in.
    /// </summary>
    Task<byte[]?> CapturePhotoAsync(bool showIdCardOverlay = false, CancellationToken ct = default);
}
