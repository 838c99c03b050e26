using System;
using System.IO;
using SkiaSharp;

namespace App.Helpers;

/// <summary>
/// Re-encodes pictures before they are stored: scaled down to a bounded size, turned upright
/// from the camera's orientation tag. Bytes that do not decode as an image come back untouched.
/// </summary>
public static class ImageHelper
{
    private const int PhotoMaxSide = 1280;
    private const int PhotoQuality = 80;
    private const int DocumentMaxSide = 2000;

    /// <summary>A photo as JPEG, on white where it was transparent.</summary>
    public static byte[] CompressForStorage(byte[] bytes) =>
        Reencode(bytes, PhotoMaxSide, SKEncodedImageFormat.Jpeg, PhotoQuality, opaque: true);

    /// <summary>A document scan as PNG, so text edges stay sharp.</summary>
    public static byte[] CompressDocumentForStorage(byte[] bytes) =>
        Reencode(bytes, DocumentMaxSide, SKEncodedImageFormat.Png, 100, opaque: false);

    private static byte[] Reencode(byte[] bytes, int maxSide, SKEncodedImageFormat format, int quality, bool opaque)
    {
        if (bytes is not { Length: > 0 }) return bytes;
        using var stream = new MemoryStream(bytes);
        using var codec = SKCodec.Create(stream);
        if (codec is null) return bytes;
        using var source = SKBitmap.Decode(codec);
        if (source is null) return bytes;

        // Quarter turns clockwise that make the picture upright; mirrored origins are left as stored.
        var turns = codec.EncodedOrigin switch
        {
            SKEncodedOrigin.RightTop => 1,
            SKEncodedOrigin.BottomRight => 2,
            SKEncodedOrigin.LeftBottom => 3,
            _ => 0,
        };
        var (width, height) = turns % 2 == 1 ? (source.Height, source.Width) : (source.Width, source.Height);
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(width, height));
        var outWidth = Math.Max(1, (int)Math.Round(width * scale));
        var outHeight = Math.Max(1, (int)Math.Round(height * scale));

        using var target = new SKBitmap(new SKImageInfo(outWidth, outHeight, SKColorType.Rgba8888,
            opaque ? SKAlphaType.Opaque : SKAlphaType.Premul));
        using (var canvas = new SKCanvas(target))
        using (var image = SKImage.FromBitmap(source))
        {
            canvas.Clear(opaque ? SKColors.White : SKColors.Transparent);
            canvas.Translate(outWidth / 2f, outHeight / 2f);
            canvas.RotateDegrees(90 * turns);
            var (drawWidth, drawHeight) = turns % 2 == 1 ? (outHeight, outWidth) : (outWidth, outHeight);
            canvas.DrawImage(image, new SKRect(-drawWidth / 2f, -drawHeight / 2f, drawWidth / 2f, drawHeight / 2f),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        using var encoded = target.Encode(format, quality);
        return encoded?.ToArray() ?? bytes;
    }
}
