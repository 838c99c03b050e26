namespace App.Services.DeviceServices;

/// <summary>
/// No-op text recognition service for platforms without text recognition support.
/// </summary>
public sealed class NullTextRecognitionService : ITextRecognitionService
{
    public bool IsSupported => false;

    /// <summary>
    /// Returns an empty array, never null, so callers can iterate without a null check.
    /// </summary>
    public Task<string[]> RecognizeTextAsync(byte[] imageData, CancellationToken ct = default)
        => Task.FromResult(Array.Empty<string>());
}
