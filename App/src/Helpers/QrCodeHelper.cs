using System.IO;
using Avalonia.Media.Imaging;
using QRCoder;

namespace App.Helpers;

public static class QrCodeHelper
{
    /// <summary>Draws <paramref name="text"/> as a QR code, <paramref name="pixelsPerModule"/> pixels per module.</summary>
    public static Bitmap Generate(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(pixelsPerModule);
        return new Bitmap(new MemoryStream(png));
    }
}
