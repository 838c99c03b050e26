namespace App.Services.DeviceServices;

/// <summary>On-device text recognition (OCR), used to read an ID card's MRZ lines.</summary>
public interface ITextRecognitionService
{
    bool IsSupported { get; }

    /// <summary>The recognised lines of text, top to bottom; empty when there is none.</summary>
    Task<string[]> RecognizeTextAsync(byte[] imageData, CancellationToken ct = default);
}
