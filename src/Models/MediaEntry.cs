/*
 * Read-only holder for one image, stored as a bitmap or as SVG text with a flag marking which.
 * Disposing releases only the bitmap.
 */
using System;
using Avalonia.Media.Imaging;

namespace MultiTables.Models;

public class MediaEntry : IDisposable
{
    /// <summary>
    /// A shared instance with nothing set, so disposing it does nothing.
    /// </summary>
    public static readonly MediaEntry Empty = new MediaEntry(null, null, false);

    public Bitmap? Bitmap     { get; }
    public string? SvgContent { get; }
    public bool    IsSvg      { get; }

    public MediaEntry(Bitmap? bitmap, string? svgContent, bool isSvg)
    {
        Bitmap     = bitmap;
        SvgContent = svgContent;
        IsSvg      = isSvg;
    }

    public void Dispose()
    {
        Bitmap?.Dispose();
    }
}
