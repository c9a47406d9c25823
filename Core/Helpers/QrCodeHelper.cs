using QRCoder;

namespace ELTATOR.Core.Helpers;

public static class QrCodeHelper
{
    public static byte[] GeneratePng(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
