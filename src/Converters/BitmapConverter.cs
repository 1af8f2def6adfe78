/*
 * Turns an Avalonia bitmap into packed one-bit-per-pixel rows. Pixels are copied out as four bytes
 * each, read in blue, green, red, alpha order, and each pixel is set to black or white by
 * luminance. Eight pixels are packed per byte, with the leftmost pixel in the highest bit.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;

namespace MultiTables.Converters;
public static class BitmapConverter
{
    public static (byte[] PixelData, int Width, int Height) Convert(Bitmap source)
    {
        var width = source.PixelSize.Width;
        var height = source.PixelSize.Height;
        var stride = width * 4;
        var byteSize = stride * height;
        var rawBytes = new byte[byteSize];

        // Pinning keeps the array from moving while CopyPixels writes through its raw address.
        var rawHandle = GCHandle.Alloc(rawBytes, GCHandleType.Pinned);
        try
        {
            source.CopyPixels(new Avalonia.PixelRect(0, 0, width, height),
                              rawHandle.AddrOfPinnedObject(),
                              byteSize, stride);
        }
        finally
        {
            rawHandle.Free();
        }

        // Rows are padded to whole bytes: a width of 10 needs 2 bytes, and the last 6 bits of each
        // row stay 0.
        var strideBytes = (int)Math.Ceiling(width / 8.0);
        var packedData = new byte[strideBytes * height];
        var packedPos = 0;

        for (var y = 0; y < height; y++)
        {
            var x = 0;
            for (var byteInRow = 0; byteInRow < strideBytes; byteInRow++)
            {
                byte packed = 0;
                for (var bit = 0; bit < 8; bit++)
                {
                    var isBlack = 0;

                    if (x < width)
                    {
                        var idx = (y * stride) + (x * 4);
                        byte b = rawBytes[idx];
                        byte g = rawBytes[idx + 1];
                        byte r = rawBytes[idx + 2];
                        byte a = rawBytes[idx + 3];

                        // Fully transparent pixels stay white whatever their colour.
                        if (a > 0)
                        {
                            // Luminance uses the weights 0.299, 0.587 and 0.114, and anything up
                            // to 250 counts as black. So gray 250,250,250 is black, while
                            // 255,255,255 is white.
                            var luminance = (r * 0.299) + (g * 0.587) + (b * 0.114);
                            isBlack = (int)luminance <= 250 ? 1 : 0;
                        }
                    }

                    packed |= (byte)(isBlack << (7 - bit));
                    x++;
                }
                packedData[packedPos++] = packed;
            }
        }

        // The returned width is bytes per row, not pixels, so a 10-pixel-wide image returns 2.
        return (packedData, strideBytes, height);
    }
}
