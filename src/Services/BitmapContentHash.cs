using Avalonia.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MultiTables.Services;

/// <summary>
/// Хеш содержимого Bitmap через быстрое копирование пикселей.
/// Кэширует результат по объекту — Bitmap считается неизменяемым.
/// RenderTargetBitmap каждый раз — новый объект → кэша не будет и это правильно.
/// </summary>
public static class BitmapContentHash
{
    private static readonly ConditionalWeakTable<Bitmap, Box> _cache = new();

    private sealed class Box
    {
        public readonly int Value;
        public Box(int value) => Value = value;
    }

    public static int Get(Bitmap? bitmap)
    {
        if (bitmap == null) return 0;

        if (_cache.TryGetValue(bitmap, out var box))
            return box.Value;

        int h = Compute(bitmap);
        _cache.AddOrUpdate(bitmap, new Box(h));
        return h;
    }

    private static int Compute(Bitmap bitmap)
    {
        int w = bitmap.PixelSize.Width;
        int h = bitmap.PixelSize.Height;
        int stride = w * 4; // BGRA, 4 байта на пиксель
        var buffer = new byte[stride * h];

        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new Avalonia.PixelRect(0, 0, w, h),
                              handle.AddrOfPinnedObject(), buffer.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        // 32-битный FNV-1a
        uint hash = 0x811C9DC5u;
        hash = (hash ^ (uint)w) * 0x01000193u;
        hash = (hash ^ (uint)h) * 0x01000193u;
        foreach (byte b in buffer)
            hash = (hash ^ b) * 0x01000193u;

        return (int)hash;
    }
}
