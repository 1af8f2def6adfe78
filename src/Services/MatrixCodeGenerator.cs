/*
 * Renders text as a DataMatrix, EAN-13, Code 128 or QR code bitmap with ZXing.Net, and returns
 * null for null or empty text. The writer produces a BGRA pixel array, which is copied straight
 * into an Avalonia WriteableBitmap at 96 DPI.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Platform;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace MultiTables.Services;

public static class MatrixCodeGenerator
{
    public static Bitmap? GenerateCode(string text, Enums.MatrixCodeType? type, int size = 300)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var barcodeFormat = type switch
        {
            Enums.MatrixCodeType.DataMatrix => BarcodeFormat.DATA_MATRIX,
            Enums.MatrixCodeType.Barcode => BarcodeFormat.EAN_13,
            Enums.MatrixCodeType.Code128 => BarcodeFormat.CODE_128,
            Enums.MatrixCodeType.QRCode => BarcodeFormat.QR_CODE,
            _ => default
        };

        var writer = new BarcodeWriterPixelData
        {
            Format = barcodeFormat,
            Options = new EncodingOptions
            {
                Width = type is Enums.MatrixCodeType.Barcode or Enums.MatrixCodeType.Code128 ? size * 2 : size,
                Height = size,
                Margin = 2,
                Hints = { { EncodeHintType.CHARACTER_SET, "UTF-8" } }
            }
        };

        var pixelData = writer.Write(text);

        var renderTarget = new WriteableBitmap(
            new PixelSize(pixelData.Width, pixelData.Height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Opaque);

        // The lock is released when the method exits, which is after the copy and before the
        // caller receives the bitmap.
        using var frameBuffer = renderTarget.Lock();
        Marshal.Copy(pixelData.Pixels, 0, frameBuffer.Address, pixelData.Pixels.Length);

        return renderTarget;
    }
}
